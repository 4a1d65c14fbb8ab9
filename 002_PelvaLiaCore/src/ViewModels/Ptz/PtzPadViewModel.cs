/*
 * Drives the PTZ control pad for one source through PtzController. Direction buttons, the joystick
 * and the focus buttons each hand a start action and a stop action to their own HoldRepeater, and
 * Release on that repeater ends the hold. Pad speed is kept in studio settings and shown on a
 * logarithmic 0..1 slider, while default speed is kept in the source's connection state. Auto lens
 * buttons send a command and show an in-progress label until LensConfirmSeconds pass or another
 * lens action replaces it. Movement calls end with RaiseState so stop availability and restricted
 * dimming refresh.
 */
namespace PelvaLia.Core.ViewModels.Ptz;

using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.State;

public sealed partial class PtzPadViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Bounds of the pad speed, whose ratio of 250 sets the slider's logarithmic scale.
    /// </summary>
    public const double MinPadSpeed = 0.002;
    public const double MaxPadSpeed = 0.5;

    /// <summary>
    /// Joystick offsets are clamped to this many units per axis, so a 45-unit deflection gives the
    /// full default speed.
    /// </summary>
    public const double JoystickRadius = 45;

    /// <summary>
    /// Focus hold magnitude; FocusPress gives it a sign to pick near or far.
    /// </summary>
    public const float FocusHoldSpeed = 0.3f;

    public const string LensConfirmSecondsKey = "ptzLensConfirmSeconds";

    public const double DefaultLensConfirmSeconds = 1.5;

    private readonly Studio _studio;

    private readonly PtzController _ptz;

    private readonly IPtzClock _clock;

    private readonly HoldRepeater _joystick;

    private readonly HoldRepeater _focusHold;

    /// <summary>
    /// Belongs to the newest lens confirmation, so a later lens action can cancel the older timer.
    /// </summary>
    private CancellationTokenSource? _confirmCts;

    /// <summary>
    /// Latest joystick pan/tilt speeds. The held joystick's start action reads this field, so later
    /// moves change what it sends.
    /// </summary>
    private (float P, float T) _joystickVector;

    /// <summary>
    /// Filled for every PadDirection in the constructor, so _holds[d] lookups always find an entry.
    /// </summary>
    private readonly Dictionary<PadDirection, HoldRepeater> _holds = new();

    /// <summary>Which auto-lens action is currently confirming.</summary>
    [ObservablePropertyAttribute]
    public partial LensConfirmation LensConfirming { get; set; }

    public PtzPadViewModel(Studio studio, PtzController ptz, Guid sourceId, IPtzClock? clock = null)
    {
        _studio = studio;
        _ptz = ptz;
        SourceId = sourceId;
        // Without an injected clock, the controller's clock drives delays and hold timing.
        _clock = clock ?? ptz.Clock;
        foreach (PadDirection d in Enum.GetValues<PadDirection>())
        {
            _holds[d] = new HoldRepeater(_clock, ptz.Settings);
        }
        _joystick = new HoldRepeater(_clock, ptz.Settings);
        _focusHold = new HoldRepeater(_clock, ptz.Settings);
    }

    public Guid SourceId { get; }


    /// <summary>
    /// Exponential map with t clamped to 0..1: t=0 gives 0.002, t=0.5 gives 0.002*250^0.5 ≈ 0.0316,
    /// and t=1 gives 0.5.
    /// </summary>
    public static double SpeedFromPosition(double t) => MinPadSpeed * Math.Pow(MaxPadSpeed / MinPadSpeed, Math.Clamp(t, 0, 1));

    /// <summary>
    /// Inverse of SpeedFromPosition: log(speed/0.002)/log(250), so 0.0316 maps back to about 0.5.
    /// Speeds outside the range are clamped first, so 1.0 maps to 1.
    /// </summary>
    public static double PositionFromSpeed(double speed) => Math.Log(Math.Clamp(speed, MinPadSpeed, MaxPadSpeed) / MinPadSpeed) / Math.Log(MaxPadSpeed / MinPadSpeed);

    public double PadSpeed
    {
        // The stored value is clamped on read as well, so the slider stays in range even if
        // settings hold an out-of-range speed.
        get => Math.Clamp(_studio.Settings.PtzPadSpeed, MinPadSpeed, MaxPadSpeed);
        set
        {
            _studio.Settings.PtzPadSpeed = Math.Clamp(value, MinPadSpeed, MaxPadSpeed);
            _studio.SettingsChanged();
            // Both properties are raised because SpeedPosition is derived from PadSpeed.
            OnPropertyChanged(nameof(PadSpeed));
            OnPropertyChanged(nameof(SpeedPosition));
        }
    }

    public double SpeedPosition
    {
        get => PositionFromSpeed(PadSpeed);
        set => PadSpeed = SpeedFromPosition(value);
    }

    public double DefaultSpeed
    {
        // Falls back to 0.5 when the controller has no state for this source.
        get => _ptz.State(SourceId)?.Connection.DefaultSpeed ?? 0.5f;
        set
        {
            PtzSourceState? state = _ptz.State(SourceId);
            if (state is null)
            {
                // Without source state the setter changes nothing and raises no notifications.
                return;
            }
            // The value is clamped to 0.01..1 and rounded to hundredths, so 0.237 becomes 0.24 and
            // 0 becomes 0.01. Connection is replaced with a copy rather than edited in place.
            state.Connection = state.Connection with { DefaultSpeed = (float)(Math.Round(Math.Clamp(value, 0.01, 1) / 0.01) * 0.01) };
            _studio.TriggerAutosave();
            OnPropertyChanged(nameof(DefaultSpeed));
            OnPropertyChanged(nameof(DefaultSpeedText));
        }
    }

    /// <summary>
    /// A default speed of 0.24 shows as "24%".
    /// </summary>
    public string DefaultSpeedText => $"{(int)Math.Round(DefaultSpeed * 100)}%";

    public bool IsCapable => _ptz.IsPtzCapable(SourceId);

    public bool HasControls => _ptz.HasPtzControls(SourceId);

    public bool IsRestricted => _ptz.IsRestricted(SourceId);

    public double PadOpacity => IsRestricted ? 0.3 : 1.0;

    public double ColumnsOpacity => IsRestricted ? 0.45 : 1.0;

    public bool StopEnabled => _ptz.IsAutoMoving(SourceId);

    public bool IsMotor => !IsDigital;

    public bool IsDigital => _studio.Settings.DigitalPadSources.Contains(SourceId);

    public bool ShowsPadDrive => IsCapable;

    public bool CanDriveDigitally => _ptz.VirtualPtz.CanCropHead(SourceId);

    public string PadDriveTooltip => !CanDriveDigitally ? PtzText.PadDrivesDisabledTip : PtzText.PadDrivesMotorTip;

    public void SetDigital(bool digital)
    {
        // Turning digital drive on needs CanCropHead to succeed; turning it off is always allowed.
        if (digital && !CanDriveDigitally)
        {
            return;
        }
        if (digital)
        {
            _studio.Settings.DigitalPadSources.Add(SourceId);
        }
        else
        {
            _studio.Settings.DigitalPadSources.Remove(SourceId);
        }
        _studio.SettingsChanged();
        OnPropertyChanged(nameof(IsDigital));
        OnPropertyChanged(nameof(IsMotor));
    }

    public static string Tooltip(PadDirection d) => d switch
    {
        PadDirection.Left => PtzText.PanLeftTip,
        PadDirection.Right => PtzText.PanRightTip,
        PadDirection.Up => PtzText.TiltUpTip,
        PadDirection.Down => PtzText.TiltDownTip,
        PadDirection.ZoomIn => PtzText.ZoomInTip,
        _ => PtzText.ZoomOutTip,
    };

    /// <summary>
    /// Only one axis is nonzero. Left, Up and ZoomIn are positive, and the default arm gives
    /// ZoomOut a negative zoom.
    /// </summary>
    public static (float P, float T, float Z) Vector(PadDirection d, float speed) => d switch
    {
        PadDirection.Left => (speed, 0, 0),
        PadDirection.Right => (-speed, 0, 0),
        PadDirection.Up => (0, speed, 0),
        PadDirection.Down => (0, -speed, 0),
        PadDirection.ZoomIn => (0, 0, speed),
        _ => (0, 0, -speed),
    };

    private static bool IsZoom(PadDirection d) => d is PadDirection.ZoomIn or PadDirection.ZoomOut;

    public void Press(PadDirection d)
    {
        // When manual movement is refused, no hold starts and no state is raised.
        if (!_ptz.CanMove(SourceId, false, PtzCommandSource.Manual))
        {
            return;
        }
        (float pan, float tilt, float zoom) = Vector(d, (float)PadSpeed);
        // Speeds are captured at press time, so a PadSpeed change mid-hold has no effect. Zoom
        // directions stop by sending zero zoom speed, while pan/tilt directions send a full Stop.
        _holds[d].Press(
            () =>
            {
                if (IsZoom(d))
                {
                    _ptz.ZoomSpeed(SourceId, zoom, PtzCommandSource.Manual);
                }
                else
                {
                    _ptz.PanTiltSpeed(SourceId, pan, tilt, PtzCommandSource.Manual);
                }
            },
            () =>
            {
                if (IsZoom(d))
                {
                    _ptz.ZoomSpeed(SourceId, 0, PtzCommandSource.Manual);
                }
                else
                {
                    _ptz.Stop(SourceId);
                }
            });
        RaiseState();
    }

    public void Release(PadDirection d)
    {
        _holds[d].Release();
        RaiseState();
    }

    /// <summary>
    /// Zoom directions are ignored. Pan/tilt moves at half the default speed (0.25 when the default
    /// is 0.5) for ArrowNudgeSeconds.
    /// </summary>
    public async Task NudgeAsync(PadDirection d, CancellationToken ct = default)
    {
        if (IsZoom(d))
        {
            return;
        }
        (float pan, float tilt, _) = Vector(d, 0.5f * (float)DefaultSpeed);
        _ptz.PanTiltSpeed(SourceId, pan, tilt, PtzCommandSource.Manual);
        try
        {
            await _clock.DelayAsync(TimeSpan.FromSeconds(_ptz.Settings.Timing.ArrowNudgeSeconds), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        // Stop is sent even when the wait was cancelled, so a cancelled nudge still halts the
        // camera.
        _ptz.Stop(SourceId);
    }

    public static (float P, float T) JoystickSpeeds(double dx, double dy, double defaultSpeed)
    {
        // With a default of 0.5, dx=22.5 gives pan -0.25, and dx=90 clamps to 45 and gives -0.5.
        // Both axes are negated.
        double jx = Math.Clamp(dx, -JoystickRadius, JoystickRadius);
        double jy = Math.Clamp(dy, -JoystickRadius, JoystickRadius);
        return ((float)(-(jx / JoystickRadius) * defaultSpeed), (float)(-(jy / JoystickRadius) * defaultSpeed));
    }

    public void JoystickMove(double dx, double dy)
    {
        if (!_ptz.CanMove(SourceId, false, PtzCommandSource.Manual))
        {
            return;
        }
        _joystickVector = JoystickSpeeds(dx, dy, DefaultSpeed);
        // When the joystick is already held, only the new speeds are sent and the hold is not
        // restarted.
        if (_joystick.IsHeld)
        {
            _ptz.PanTiltSpeed(SourceId, _joystickVector.P, _joystickVector.T, PtzCommandSource.Manual);
            return;
        }
        _joystick.Press(() => _ptz.PanTiltSpeed(SourceId, _joystickVector.P, _joystickVector.T, PtzCommandSource.Manual), () => _ptz.Stop(SourceId));
        RaiseState();
    }

    public void JoystickEnd()
    {
        _joystick.Release();
        RaiseState();
    }

    public void FocusPress(bool far)
    {
        // Raw-speed commands must be signed: near is negative.
        float speed = far ? FocusHoldSpeed : -FocusHoldSpeed;
        // Focus(0) is sent as the stop action to end the focus drive.
        _focusHold.Press(() => _ptz.SendCommand(new PtzCommand.Focus(speed), SourceId), () => _ptz.SendCommand(new PtzCommand.Focus(0), SourceId));
    }

    public void FocusRelease() => _focusHold.Release();

    public void AutoFocus() => Lens(LensConfirmation.Focus, () => _ptz.AutoFocus(SourceId));

    public void AutoExposure() => Lens(LensConfirmation.Exposure, () => _ptz.SendCommand(new PtzCommand.ExposureAuto(), SourceId));

    public void AutoWhiteBalance() => Lens(LensConfirmation.WhiteBalance, () => _ptz.SendCommand(new PtzCommand.WhiteBalanceAuto(), SourceId));

    public double LensConfirmSeconds
    {
        get => _studio.Preferences.GetDouble(LensConfirmSecondsKey, DefaultLensConfirmSeconds);
        // Stored values are clamped to 0.2..10 seconds; the getter returns whatever is stored,
        // with 1.5 as the default.
        set => _studio.Preferences.SetDouble(LensConfirmSecondsKey, Math.Clamp(value, 0.2, 10));
    }

    /// <summary>
    /// Only the action that is currently confirming shows its in-progress text; the others show
    /// their normal label.
    /// </summary>
    public string LensLabel(LensConfirmation which) => which switch
    {
        LensConfirmation.Focus => LensConfirming == which ? PtzText.Get("Focusing…") : PtzText.Get("Auto Focus"),
        LensConfirmation.Exposure => LensConfirming == which ? PtzText.Get("Adjusting…") : PtzText.Get("Auto Exposure"),
        _ => LensConfirming == which ? PtzText.Get("Balancing…") : PtzText.Get("Auto WB"),
    };

    public static string LensTooltip(LensConfirmation which) => which switch
    {
        LensConfirmation.Focus => PtzText.Get("Trigger auto focus"),
        LensConfirmation.Exposure => PtzText.Get("Trigger auto exposure"),
        _ => PtzText.Get("Trigger auto white balance"),
    };

    /// <summary>
    /// The command is sent first. Then the previous timer is cancelled before the new source
    /// replaces it, so only the newest confirmation can clear the label.
    /// </summary>
    private void Lens(LensConfirmation which, Action send)
    {
        send();
        _confirmCts?.Cancel();
        var cts = _confirmCts = new CancellationTokenSource();
        LensConfirming = which;
        // The clearing task is not awaited, so the button returns at once.
        _ = ClearConfirmationAsync(which, cts);
    }

    private async Task ClearConfirmationAsync(LensConfirmation which, CancellationTokenSource cts)
    {
        try
        {
            await _clock.DelayAsync(TimeSpan.FromSeconds(LensConfirmSeconds), cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // The label is cleared only if it still shows this action, so an older timer cannot wipe a
        // newer action's label.
        if (!cts.IsCancellationRequested && LensConfirming == which)
        {
            LensConfirming = LensConfirmation.None;
        }
    }

    public void StartCrawl(PadDirection d)
    {
        (float pan, float tilt, float zoom) = Vector(d, 1);
        if (IsZoom(d))
        {
            _ptz.StartZoomCrawl(SourceId, zoom);
        }
        else
        {
            _ptz.StartCrawl(SourceId, pan, tilt);
        }
        RaiseState();
    }

    public static string CrawlTooltip(PadDirection d) => d switch
    {
        PadDirection.Left => PtzText.Get("Start continuous slow pan left"),
        PadDirection.Right => PtzText.Get("Start continuous slow pan right"),
        PadDirection.Up => PtzText.Get("Start continuous slow tilt up"),
        PadDirection.Down => PtzText.Get("Start continuous slow tilt down"),
        PadDirection.ZoomIn => PtzText.Get("Start continuous slow zoom in"),
        _ => PtzText.Get("Start continuous slow zoom out"),
    };

    /// <summary>
    /// Releases every direction hold and the joystick, then sends an explicit Stop; the focus hold
    /// is left as it is.
    /// </summary>
    public void Stop()
    {
        foreach (HoldRepeater hold in _holds.Values)
        {
            hold.Release();
        }
        _joystick.Release();
        _ptz.Stop(SourceId);
        RaiseState();
    }

    /// <summary>
    /// Releases every hold, including focus, and cancels any pending confirmation clear.
    /// </summary>
    public void Dispose()
    {
        _confirmCts?.Cancel();
        foreach (HoldRepeater hold in _holds.Values)
        {
            hold.Release();
        }
        _joystick.Release();
        _focusHold.Release();
    }

    private void RaiseState()
    {
        // These properties depend on controller state, so they are raised again after every
        // movement change.
        OnPropertyChanged(nameof(StopEnabled));
        OnPropertyChanged(nameof(IsRestricted));
        OnPropertyChanged(nameof(PadOpacity));
    }

    /// <summary>
    /// Lets callers raise the controller-dependent properties again when state changes outside this
    /// view model.
    /// </summary>
    public void Refresh() => RaiseState();
}
