namespace PelvaLia.Core.Ptz;

/// <summary>
/// Protocol-agnostic PTZ command.  Concrete camera drivers translate these
/// into whatever wire format their camera speaks.
///
/// Speed conventions:
///   * <see cref="PanTilt"/> Pan / Tilt are normalised signed values in
///     [-1, +1].  -1 means full reverse, +1 means full forward.  0 means
///     stop.  Drivers convert to the device's native range (e.g. ONVIF
///     uses radians/sec; VISCA uses 0–24).
///   * <see cref="Zoom"/> Speed is signed [-1, +1].  Negative = zoom out,
///     positive = zoom in.
///   * <see cref="Focus"/> Speed is signed [-1, +1].  Negative = far,
///     positive = near.  Most cameras prefer discrete jogs rather than
///     continuous focus moves; expect drivers to send a one-shot pulse.
///
/// Every driver MUST tolerate the <see cref="Stop"/> command being sent
/// independently for any subsystem (pan/tilt, zoom, focus).  ONVIF works
/// best when stops are sent ASAP.
/// </summary>
public abstract record PtzCommand
{
    /// <summary>
    /// True when the command represents any "stop" semantics — used by drivers
    /// to decide whether to set a cooldown timer that suppresses rapid
    /// start/stop UI bouncing.
    /// </summary>
    public bool IsStopClass =>
        this is Stop
        || (this is PanTilt pt && pt.Pan == 0f && pt.Tilt == 0f)
        || (this is Zoom z && z.Speed == 0f)
        || (this is Focus f && f.Speed == 0f);

    /// <summary>True when the command moves the mechanism (i.e. not a no-op stop).</summary>
    public bool IsMotion =>
        (this is PanTilt pt && (pt.Pan != 0f || pt.Tilt != 0f))
        || (this is Zoom z && z.Speed != 0f)
        || (this is Focus f && f.Speed != 0f);

    /// <summary>Continuous pan / tilt.  Sign convention: Pan +1 = "look left",
    /// Tilt +1 = "look up" (standard FOV orientation).</summary>
    public sealed record PanTilt(float Pan, float Tilt) : PtzCommand;

    /// <summary>Continuous zoom.  +1 = full tele, -1 = full wide.</summary>
    public sealed record Zoom(float Speed) : PtzCommand;

    /// <summary>Continuous focus.  Sign convention: +1 = near, -1 = far.</summary>
    public sealed record Focus(float Speed) : PtzCommand;

    /// <summary>Switch to continuous AF (if the camera supports it).</summary>
    public sealed record AutoFocus : PtzCommand;

    /// <summary>Switch to manual focus mode (if the camera supports it).</summary>
    public sealed record ManualFocus : PtzCommand;

    /// <summary>Save current pan/tilt/zoom into slot <c>Index</c>.</summary>
    public sealed record StorePreset(int Index) : PtzCommand;

    /// <summary>Recall slot <c>Index</c>.
    /// <para>
    /// <see cref="Speed"/> is normalized [0..1] where 1.0 is "as fast as the
    /// arm can get there" and 0.0 is effectively still (won't move).  Drivers
    /// map it to their native velocity units; the kiosk doesn't need to know
    /// whether the camera speaks rad/s, deg/s, DPS, or RPM.
    /// </para>
    /// </summary>
    public sealed record RecallPreset(int Index, float Speed = 0.5f) : PtzCommand;

    /// <summary>Emergency / explicit stop.  Drivers may issue this on any
    /// input source release (Loupedeck button up, HTTP "release" event, etc.)
    /// rather than relying on the caller to remember which axis is currently
    /// driving.</summary>
    public sealed record Stop : PtzCommand;

    /// <summary>
    /// Switch the camera to auto-exposure mode.  Distinct from variable gain
    /// or shutter (which set a specific exposure value) — auto mode lets the
    /// camera pick based on scene luminance.  No-op on cameras without
    /// auto-exposure support.
    /// </summary>
    public sealed record ExposureAuto : PtzCommand;

    /// <summary>
    /// Switch to automatic white balance.  The camera continuously adapts
    /// to colour temperature changes.  No-op on cameras without AWB.
    /// </summary>
    public sealed record WhiteBalanceAuto : PtzCommand;

    /// <summary>
    /// Lock white balance to its current trimmed value.  The camera stops
    /// adjusting colour temperature — useful after AWB has settled, or to
    /// match colour across cameras before a production.  No-op on cameras
    /// without AWB.
    /// </summary>
    public sealed record WhiteBalanceLock : PtzCommand;

    /// <summary>Enable / disable AI auto-tracking (camera-side).</summary>
    public sealed record AiTrackingEnabled(bool On) : PtzCommand;

    /// <summary>Set the tracking mode.</summary>
    public sealed record AiTrackingMode(ObsbotTrackMode Mode) : PtzCommand;

    /// <summary>Set the tracking speed.</summary>
    public sealed record AiTrackingSpeed(ObsbotTrackSpeed Speed) : PtzCommand;

    /// <summary>Set the auto-zoom (framing) level.</summary>
    public sealed record AiAutoZoom(ObsbotAutoZoom Framing) : PtzCommand;

    /// <summary>Enable / disable "only track me" filter.</summary>
    public sealed record AiOnlyMe(bool On) : PtzCommand;

    /// <summary>
    /// Toggle camera-side recording (HTTP PUT <c>recording?save=N</c>).
    /// Distinct from PelvaLia source recording — this records on the
    /// OBSBOT hardware's own SD card / USB drive.
    /// </summary>
    public sealed record CameraRecording(bool On) : PtzCommand;
}
