using System.Runtime.InteropServices;
using PelvaLia.Media.Capture;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using WinRT;

namespace PelvaLia.Media.Graphics;

/// <summary>The D3D11 device every window capture shares, created on first use.</summary>
internal static class CaptureDevice
{
    private static readonly Lazy<ID3D11Device> Device = new(() =>
    {
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out ID3D11Device? device).CheckError();
        return device!;
    });

    public static ID3D11Device Get() => Device.Value;
}

public sealed partial class WindowGraphicsCapture
{
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint classId, in Guid iid, out nint factory);

    // IID of the GraphicsCaptureItem runtime class's default interface.
    private static readonly Guid CaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>Set when this captures a whole display: the handle is then an HMONITOR.</summary>
    private readonly bool _isMonitor;

    /// <summary>Captures a whole display through the same path as a window.</summary>
    internal WindowGraphicsCapture(DisplayMonitor monitor, double minIntervalSeconds)
        : this(new CaptureWindow(monitor.Handle, "display", monitor.Name, monitor.Id), minIntervalSeconds)
        => _isMonitor = true;

    /// <summary>A capture item for a window or a display, through IGraphicsCaptureItemInterop's
    /// CreateForWindow or CreateForMonitor.</summary>
    private unsafe GraphicsCaptureItem CreateItem(nint handle)
    {
        const string ClassName = "Windows.Graphics.Capture.GraphicsCaptureItem";
        WindowsCreateString(ClassName, ClassName.Length, out var name).ThrowIfFailed();
        nint interop = 0, item = 0;
        try
        {
            RoGetActivationFactory(name, in InteropIid, out interop).ThrowIfFailed();
            var iid = CaptureItemIid;
            // Slots 3 and 4, after IUnknown: CreateForWindow(HWND, REFIID, void**) and
            // CreateForMonitor(HMONITOR, REFIID, void**).
            var create = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(*(void***)interop + (_isMonitor ? 4 : 3)));
            create(interop, handle, &iid, &item).ThrowIfFailed();
            return GraphicsCaptureItem.FromAbi(item);
        }
        finally
        {
            if (item != 0) Marshal.Release(item);
            if (interop != 0) Marshal.Release(interop);
            WindowsDeleteString(name);
        }
    }

    /// <summary>One captured frame: throttled to the minimum interval, then copied to the CPU.</summary>
    private unsafe void OnFrame(Direct3D11CaptureFramePool sender, object args)
    {
        using var frame = sender.TryGetNextFrame();
        if (frame is null) return;
        double now = HostClock.Now;
        if (now - _lastPublish < _minInterval) return;
        _lastPublish = now;
        // The surface's DXGI interface access hands out the texture behind it.
        nint surface = MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface>.FromManaged(frame.Surface);
        nint access = 0, texture = 0;
        try
        {
            var accessIid = DxgiAccessIid;
            Marshal.QueryInterface(surface, in accessIid, out access).ThrowIfFailed();
            var textureIid = Texture2DIid;
            // Slot 3, after IUnknown: GetInterface(REFIID, void**).
            var get = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(*(void***)access + 3));
            get(access, &textureIid, &texture).ThrowIfFailed();
            using var tex = new ID3D11Texture2D(texture);
            texture = 0;   // the wrapper owns the reference now
            Publish(tex, frame.ContentSize.Width, frame.ContentSize.Height);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
        finally
        {
            if (texture != 0) Marshal.Release(texture);
            if (access != 0) Marshal.Release(access);
            Marshal.Release(surface);
        }
    }
}
