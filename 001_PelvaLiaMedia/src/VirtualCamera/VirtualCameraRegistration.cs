/*
 * Holds the virtual camera's identifiers and manages its lifecycle through Media Foundation on
 * Windows. IsDllRegistered and RegisterDllAsync check and change the COM registration of the
 * source DLL under SourceClsid. Start requires that registration and a supported OS; it acquires
 * the shared MF runtime, then creates and starts a software camera under FriendlyName. Stop undoes
 * Start and releases the runtime, so each successful Start pairs with one Release.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using PelvaLia.Media.Capture;
using Vortice.MediaFoundation;

namespace PelvaLia.Media.VirtualCamera;

public static class VirtualCameraIds
{
    public const string FriendlyName = "PelvaLia Output";
    public const int Width = 1920;
    public const int Height = 1080;
    public const int FramesPerSecond = 30;
    public static readonly Guid SourceClsid = new("6035e704-7915-47ca-8686-538998418fd7");
    /// <summary>
    /// Lives under CommonApplicationData, so the path does not depend on which user runs the
    /// process.
    /// </summary>
    public static string RingPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PelvaLia", "VirtualCamera", "ring.bin");
    public static string DefaultDllPath => Path.Combine(AppContext.BaseDirectory, "PelvaLiaVCam.dll");
}

public sealed class VirtualCameraRegistration : IDisposable
{
    // KSCATEGORY_VIDEO_CAMERA / KSCATEGORY_VIDEO / KSCATEGORY_CAPTURE.
    private static readonly Guid KsCategoryVideoCamera = new("E5323777-F976-4F5B-9B55-B94699C46E44");
    private static readonly Guid KsCategoryVideo = new("6994AD05-93EF-11D0-A3CC-00A0C9223196");
    private static readonly Guid KsCategoryCapture = new("65E8773D-8F56-11D0-A3B9-00A0C9223196");

    private IMFVirtualCamera? _camera;

    /// <summary>
    /// Build 22000 is the lower bound checked; earlier Windows 10 builds report false.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0);
    public bool IsRunning => _camera is not null;

    public static bool IsDllRegistered(string? dllPath = null)
    {
        dllPath ??= VirtualCameraIds.DefaultDllPath;
        // Reads the default value of the InprocServer32 key for SourceClsid, written in braces; a
        // missing key gives false.
        using var key = Registry.LocalMachine.OpenSubKey(
            $@"SOFTWARE\Classes\CLSID\{{{VirtualCameraIds.SourceClsid}}}\InprocServer32");
        // Both paths are made absolute and compared ignoring case, so a relative dllPath still
        // matches the stored full path.
        return key?.GetValue(null) is string path &&
            string.Equals(Path.GetFullPath(path), Path.GetFullPath(dllPath), StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<bool> RegisterDllAsync(string? dllPath = null, bool unregister = false)
    {
        dllPath ??= VirtualCameraIds.DefaultDllPath;
        if (!File.Exists(dllPath)) return false;
        // /s suppresses regsvr32 dialogs and /u switches to unregistering; the runas verb, used
        // with shell execute, asks for elevation.
        var info = new ProcessStartInfo("regsvr32.exe", $"/s {(unregister ? "/u " : "")}\"{dllPath}\"")
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        try
        {
            using var process = Process.Start(info);
            if (process is null) return false;
            // A nonzero exit code from regsvr32 is reported as false.
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public void Start()
    {
        // Calling Start while the camera is already running does nothing.
        if (_camera is not null) return;
        if (!IsSupported)
            throw new PlatformNotSupportedException("The virtual camera needs Windows 11.");
        if (!IsDllRegistered())
            throw new InvalidOperationException(
                "The PelvaLia virtual camera driver is not registered. Run RegisterDllAsync once.");

        // Acquired before the camera is created and released only in Stop.
        MfRuntimeScope.Acquire();
        var categories = new[] { KsCategoryVideoCamera, KsCategoryVideo, KsCategoryCapture };
        // Session lifetime, current-user access and the three KS categories are fixed here; the
        // source is named by its CLSID string in braces.
        MediaFactory.MFCreateVirtualCamera(VirtualCameraType.SoftwareCameraSource,
            VirtualCameraLifetime.Session, VirtualCameraAccess.CurrentUser,
            VirtualCameraIds.FriendlyName, $"{{{VirtualCameraIds.SourceClsid}}}",
            categories, (uint)categories.Length, out var camera);
        camera.Start(null);
        // _camera is set only after camera.Start succeeds, and IsRunning reports exactly this
        // field.
        _camera = camera;
    }

    public void Stop()
    {
        var camera = _camera;
        // Cleared first, so a second Stop, or Dispose after Stop, returns early.
        _camera = null;
        if (camera is null) return;
        try
        {
            camera.Stop();
            camera.Remove();
        }
        finally
        {
            camera.Dispose();
            MfRuntimeScope.Release();
        }
    }

    public void Dispose() => Stop();
}

internal static class MfRuntimeScope
{
    public static void Acquire() => MfRuntime.Acquire();
    public static void Release() => MfRuntime.Release();
}
