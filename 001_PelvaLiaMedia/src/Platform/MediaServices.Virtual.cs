using PelvaLia.Media.Compositor;
using PelvaLia.Media.VirtualCamera;
using System;
using System.Threading.Tasks;

namespace PelvaLia.Media.Platform;

/// <summary>
/// The MediaServices partial covering the virtual camera: registering its filter when needed, and feeding the
/// landscape programme to it.
/// </summary>
public sealed partial class MediaServices
{
    /// <summary>Turns the virtual camera on or off and reports whether it is now running. Registers the output
    /// filter first if it is not installed; false when there is no compositor, the platform does not support it,
    /// registration fails or the camera could not start.</summary>
    public async Task<bool> SetVirtualCameraAsync(bool on)
    {
        var compositor = Compositor;
        if (compositor is null) return false;
        // Turning off always reports false, even when nothing was running.
        if (!on)
        {
            if (VirtualCameraSink is { } sink)
            {
                compositor.RemoveSink(sink);
                sink.Stop();
            }
            VirtualCamera?.Stop();
            _studio.IsVirtualCameraEnabled = false;
            return false;
        }
        if (!VirtualCameraRegistration.IsSupported) return false;
        try
        {
            // Registers the filter only when it is not installed already. A failed registration
            // returns false before anything is created.
            if (!VirtualCameraRegistration.IsDllRegistered(null)
                && !await VirtualCameraRegistration.RegisterDllAsync(null, false).ConfigureAwait(false))
                return false;
            // Created once and reused on later toggles, so each is registered for disposal only
            // once.
            VirtualCameraSink ??= Own(new VirtualCameraSink(compositor, null));
            VirtualCamera ??= Own(new VirtualCameraRegistration());
            // The sink starts before it is attached, and the camera starts only once frames can
            // reach it.
            VirtualCameraSink.Start();
            compositor.AddSink(VirtualCameraSink, ProgramTarget.Landscape);
            VirtualCamera.Start();
            _studio.IsVirtualCameraEnabled = true;
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("VirtualCamera", "The virtual camera could not start: " + ex.Message, ex);
            return false;
        }
    }
}
