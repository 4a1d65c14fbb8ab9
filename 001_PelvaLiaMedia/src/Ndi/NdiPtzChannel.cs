/*
 * Forwards pan, tilt, zoom, focus, preset, exposure and white-balance commands to the native
 * handle of one NDI receiver. Every call goes through the receiver's WithHandle, so it runs under
 * the handle lock and does nothing while no receiver exists; in that state IsSupported reads
 * false. Speeds are clamped to -1..1, and preset recall speed is clamped to 0..1.
 */
using PelvaLia.Core.Cameras;

namespace PelvaLia.Media.Ndi;

public sealed class NdiPtzChannel : INdiPtzChannel
{
    private readonly NdiReceiver _rx;

    internal NdiPtzChannel(NdiReceiver rx) => _rx = rx;

    public bool IsSupported
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_is_supported(h));

    /// <summary>
    /// For example, a joystick value of 1.4 is sent as 1; the native call's result is discarded.
    /// </summary>
    public void PanTiltSpeed(float pan, float tilt)
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_pan_tilt_speed(h,
            Math.Clamp(pan, -1, 1), Math.Clamp(tilt, -1, 1)));

    public void ZoomSpeed(float zoom)
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_zoom_speed(h, Math.Clamp(zoom, -1, 1)));

    public void FocusSpeed(float focus)
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_focus_speed(h, Math.Clamp(focus, -1, 1)));

    public void AutoFocus()
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_auto_focus(h));

    public void StorePreset(int index)
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_store_preset(h, index));

    public void RecallPreset(int index, float speed)
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_recall_preset(h, index, Math.Clamp(speed, 0, 1)));

    public void ExposureAuto()
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_exposure_auto(h));

    public void WhiteBalanceAuto()
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_white_balance_auto(h));

    public void WhiteBalanceOneShot()
        => _rx.WithHandle(h => NdiNative.NDIlib_recv_ptz_white_balance_oneshot(h));
}
