/*
 * Forwards every member of the Ptz channel interface to the Cameras channel it wraps, one call to
 * one call with the arguments unchanged, and keeps no state beyond that wrapped channel.
 */
namespace PelvaLia.Core.Ptz;

// Bridges a Cameras.INdiPtzChannel to the Ptz seam the mapper drives; the two
// interfaces have the same shape.
public sealed class NdiPtzChannelAdapter : INdiPtzChannel
{
    private readonly PelvaLia.Core.Cameras.INdiPtzChannel _inner;

    public NdiPtzChannelAdapter(PelvaLia.Core.Cameras.INdiPtzChannel inner) { _inner = inner; }

    /// <summary>
    /// Read from the wrapped channel on every access, never cached here.
    /// </summary>
    public bool IsSupported => _inner.IsSupported;

    public void PanTiltSpeed(float pan, float tilt) => _inner.PanTiltSpeed(pan, tilt);
    public void ZoomSpeed(float speed) => _inner.ZoomSpeed(speed);
    public void FocusSpeed(float speed) => _inner.FocusSpeed(speed);
    public void AutoFocus() => _inner.AutoFocus();
    public void StorePreset(int index) => _inner.StorePreset(index);
    public void RecallPreset(int index, float speed) => _inner.RecallPreset(index, speed);
    public void ExposureAuto() => _inner.ExposureAuto();
    public void WhiteBalanceAuto() => _inner.WhiteBalanceAuto();
}
