/*
 * Drives a USB camera's controls by querying its Media Foundation source for the DirectShow
 * IAMCameraControl interface and, when present, IAMVideoProcAmp. Absolute moves and mode changes
 * are applied directly. Speed commands only store per-axis speeds under a lock and arm a timer;
 * each tick reads the speeds and nudges every moving axis by a step derived from its range. Device
 * calls report failure through negative HRESULTs, and the code skips the action in that case
 * rather than throwing.
 */
using System.Runtime.InteropServices;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Media.Capture;

/// <summary>
/// A USB camera's pan, tilt, zoom, focus, exposure and white balance through the DirectShow
/// camera-control and video-proc-amp interfaces its Media Foundation source exposes. Speeds move
/// the absolute positions a step every tick until <see cref="Stop"/>.
/// </summary>
internal sealed class UvcCameraControl : IUvcControl, IDisposable
{
    /// <summary>
    /// PreserveSig makes failures come back as negative HRESULT return values instead of
    /// exceptions.
    /// </summary>
    [ComImport, Guid("C6E13370-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMCameraControl
    {
        [PreserveSig] int GetRange(int property, out int min, out int max, out int step, out int defaultValue, out int flags);
        [PreserveSig] int Set(int property, int value, int flags);
        [PreserveSig] int Get(int property, out int value, out int flags);
    }

    [ComImport, Guid("C6E13360-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMVideoProcAmp
    {
        [PreserveSig] int GetRange(int property, out int min, out int max, out int step, out int defaultValue, out int flags);
        [PreserveSig] int Set(int property, int value, int flags);
        [PreserveSig] int Get(int property, out int value, out int flags);
    }

    // CameraControlProperty and VideoProcAmpProperty values, and the auto/manual flags.
    private const int PanProperty = 0, TiltProperty = 1, ZoomProperty = 3, ExposureProperty = 4, FocusProperty = 6;
    private const int WhiteBalanceProperty = 7;
    private const int FlagAuto = 1, FlagManual = 2;
    private const int TickMilliseconds = 50;

    private readonly IAMCameraControl _camera;
    private readonly IAMVideoProcAmp? _amp;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private float _panSpeed, _tiltSpeed, _zoomSpeed, _focusSpeed;

    private UvcCameraControl(IAMCameraControl camera, IAMVideoProcAmp? amp)
    {
        _camera = camera;
        _amp = amp;
        // The timer is created disarmed; Arm starts it only while some speed is non-zero.
        _timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>The controls of the media source behind this pointer, or null when it has none.</summary>
    public static UvcCameraControl? TryOpen(nint mediaSource)
    {
        if (mediaSource == 0) return null;
        try
        {
            // The type tests query the COM object for the interfaces. A source without
            // IAMCameraControl yields null, and one without IAMVideoProcAmp leaves white balance
            // unavailable.
            var unknown = Marshal.GetObjectForIUnknown(mediaSource);
            if (unknown is not IAMCameraControl camera) return null;
            // A camera without pan or tilt has nothing to steer.
            if (camera.GetRange(PanProperty, out _, out _, out _, out _, out _) < 0 &&
                camera.GetRange(TiltProperty, out _, out _, out _, out _, out _) < 0 &&
                camera.GetRange(ZoomProperty, out _, out _, out _, out _, out _) < 0) return null;
            return new UvcCameraControl(camera, unknown as IAMVideoProcAmp);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or PlatformNotSupportedException) { return null; }
    }

    public void PanTilt(float pan, float tilt) { lock (_gate) { _panSpeed = pan; _tiltSpeed = tilt; } Arm(); }
    public void Zoom(float speed) { lock (_gate) _zoomSpeed = speed; Arm(); }
    public void Focus(float speed)
    {
        lock (_gate) _focusSpeed = speed;
        // Any non-zero focus speed switches focus to manual before the timer moves it. A zero
        // speed leaves the focus mode as it is.
        if (speed != 0) AutoFocus(false);
        Arm();
    }

    public void Stop()
    {
        lock (_gate) _panSpeed = _tiltSpeed = _zoomSpeed = _focusSpeed = 0;
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    public void AutoFocus(bool on)
    {
        // The current value is written back with only the flag changed, so the mode switches
        // without setting a new position.
        if (_camera.Get(FocusProperty, out var value, out _) >= 0)
            _camera.Set(FocusProperty, value, on ? FlagAuto : FlagManual);
    }

    public void AutoExposure()
    {
        if (_camera.Get(ExposureProperty, out var value, out _) >= 0)
            _camera.Set(ExposureProperty, value, FlagAuto);
    }

    public void AutoWhiteBalance(bool on)
    {
        if (_amp is not null && _amp.Get(WhiteBalanceProperty, out var value, out _) >= 0)
            _amp.Set(WhiteBalanceProperty, value, on ? FlagAuto : FlagManual);
    }

    public UvcPosition? CurrentPosition()
    {
        if (_camera.Get(PanProperty, out var pan, out _) < 0 || _camera.Get(TiltProperty, out var tilt, out _) < 0) return null;
        // Pan and tilt are required; a device that fails to report zoom gets zero for it.
        if (_camera.Get(ZoomProperty, out var zoom, out _) < 0) zoom = 0;
        return new UvcPosition(pan, tilt, zoom);
    }

    public void MoveTo(UvcPosition position)
    {
        // Any running speed movement is stopped first so the timer cannot step the axes away from
        // the target.
        Stop();
        SetClamped(PanProperty, position.Pan);
        SetClamped(TiltProperty, position.Tilt);
        SetClamped(ZoomProperty, position.Zoom);
    }

    private void Arm()
    {
        bool moving;
        lock (_gate) moving = _panSpeed != 0 || _tiltSpeed != 0 || _zoomSpeed != 0 || _focusSpeed != 0;
        // A due time of 0 runs the first step at once, then every 50 ms. When all speeds are zero,
        // the timer is disarmed.
        _timer.Change(moving ? 0 : Timeout.Infinite, moving ? TickMilliseconds : Timeout.Infinite);
    }

    /// <summary>One step: each moving axis advances by its speed (−1..1) times a tenth of its range
    /// per second.</summary>
    private void Tick()
    {
        float pan, tilt, zoom, focus;
        lock (_gate) (pan, tilt, zoom, focus) = (_panSpeed, _tiltSpeed, _zoomSpeed, _focusSpeed);
        Step(PanProperty, pan);
        Step(TiltProperty, tilt);
        Step(ZoomProperty, zoom);
        Step(FocusProperty, focus);
    }

    private void Step(int property, float speed)
    {
        if (speed == 0) return;
        if (_camera.GetRange(property, out var min, out var max, out var step, out _, out _) < 0) return;
        if (_camera.Get(property, out var value, out _) < 0) return;
        // With a 0..1000 range and speed 0.5: 1000 / 10 × 0.05 s × 0.5 = 2.5 per tick, which
        // Math.Round turns into 2 (round half to even). Speeds beyond ±1 are clamped.
        double perTick = (max - min) / 10.0 * TickMilliseconds / 1000.0 * Math.Clamp(speed, -1f, 1f);
        int delta = (int)Math.Round(perTick);
        // At least one device step, so slow speeds still move.
        if (delta == 0) delta = Math.Sign(speed) * Math.Max(1, step);
        // The new value is clamped into the device range and written with the manual flag.
        _camera.Set(property, Math.Clamp(value + delta, min, max), FlagManual);
    }

    private void SetClamped(int property, int value)
    {
        if (_camera.GetRange(property, out var min, out var max, out _, out _, out _) < 0) return;
        _camera.Set(property, Math.Clamp(value, min, max), FlagManual);
    }

    public void Dispose()
    {
        // Disposing the timer stops further scheduled ticks before the COM wrapper is released.
        _timer.Dispose();
        Marshal.ReleaseComObject(_camera);
    }
}
