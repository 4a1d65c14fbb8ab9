/*
 * Builds the control panel for one OBSBOT source and forwards each edit to the shared
 * PtzController under this panel's SourceId. Every setter follows the same path: it stores the
 * value in a private field, passes it to the controller, then calls Build. Build regenerates all
 * four sections (AI tracking, gimbal, image, camera) from those fields and from the readback state
 * returned by ObsbotClient. Readouts show that readback, while sliders, toggles and pickers show
 * the panel's own stored values. Which controls appear depends on the model and on the auto
 * exposure, white balance and focus switches.
 */
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// The panel for an OBSBOT camera (Tiny or Tail): AI tracking, gimbal, image and on-camera recording. The
/// position readouts come from the camera; the rest is as last sent.
/// </summary>
public sealed class ObsbotPanelViewModel : BrandPanelViewModel
{
    /// <summary>
    /// Every command and readback request goes through this controller, keyed by SourceId.
    /// </summary>
    private readonly PtzController _ptz;
    /// <summary>
    /// Asked on every read of TrackingIsOn rather than cached, so each Build picks up the court
    /// tracking state of that moment.
    /// </summary>
    private readonly Func<bool> _courtTrackingActive;
    private readonly ObsbotModel _model;

    public ObsbotPanelViewModel(
        PtzController ptz,
        Guid sourceId,
        ObsbotModel model,
        Func<bool>? courtTrackingActive = null) : base(sourceId)
    {
        _ptz = ptz;
        _model = model;
        // A missing callback becomes one that always returns false, so TrackingIsOn then equals
        // the stored switch.
        _courtTrackingActive = courtTrackingActive ?? (() => false);
        // Runs last, after the fields are assigned, so Sections is populated as soon as the panel
        // exists.
        Build();
    }

    public override string Title => ObsbotInfo.DisplayName(_model);
    public ObsbotModel Model => _model;
    /// <summary>
    /// Read from the controller's settings each time, so a change to the timing settings takes
    /// effect without rebuilding the panel.
    /// </summary>
    protected override double RefreshSeconds => _ptz.Settings.Timing.CameraStatusRefreshSeconds;

    /// <summary>
    /// These hold the panel's stored values, not readback: they start at the defaults below and
    /// change only through this panel's setters and control callbacks.
    /// </summary>
    private bool _tracking;
    private bool _onlyMe;
    private bool _recording;
    /// <summary>
    /// Nullable so the mode and speed pickers show "Not set" until a choice is made.
    /// </summary>
    private ObsbotTrackMode? _mode;
    private ObsbotTrackSpeed? _speed;
    private ObsbotAutoZoom _autoZoom;
    private int _pan, _pitch;
    private int _zoom;
    private double _ev;
    private bool _autoExposure = true;
    private bool _autoWhiteBalance = true;
    private bool _autoFocus = true;
    /// <summary>
    /// An index into ObsbotOsc.ShutterDenominators, not a denominator; the shutter picker's choice
    /// values are these indices.
    /// </summary>
    private int _shutterIndex = 11;
    private int _iso = 100;
    private int _kelvin = 5600;
    private int _focus = 50;

    /// <summary>
    /// What the panel shows for the tracking toggle, kept apart from <see cref="_tracking"/>: it reads off while
    /// court tracking is active, and the stored switch state comes back once court tracking stops.
    /// </summary>
    public bool TrackingIsOn => _tracking && !_courtTrackingActive();

    /// <summary>The tracking modes each model offers.</summary>
    public static IReadOnlyList<ObsbotTrackMode> ModesFor(ObsbotModel m) => m == ObsbotModel.Tail2
        ? [ObsbotTrackMode.SinglePerson, ObsbotTrackMode.MultiPerson]
        : [ObsbotTrackMode.Normal, ObsbotTrackMode.UpperBody, ObsbotTrackMode.CloseUp,
           ObsbotTrackMode.Animal, ObsbotTrackMode.Group];

    /// <summary>The tracking speeds each model offers (Tail's five; the other models' three).</summary>
    public static IReadOnlyList<ObsbotTrackSpeed> SpeedsFor(ObsbotModel m) => m == ObsbotModel.Tail2
        ? [ObsbotTrackSpeed.SuperLazy, ObsbotTrackSpeed.Lazy, ObsbotTrackSpeed.Slow,
           ObsbotTrackSpeed.Fast, ObsbotTrackSpeed.Crazy]
        : [ObsbotTrackSpeed.Slow, ObsbotTrackSpeed.Standard, ObsbotTrackSpeed.Fast];

    /// <summary>"Group" rather than "Multi Person" on Tail.</summary>
    public static string ModeLabel(ObsbotModel m, ObsbotTrackMode mode) =>
        PtzText.Get(m == ObsbotModel.Tail2 && mode == ObsbotTrackMode.MultiPerson ? "Group" : ObsbotInfo.DisplayName(mode));

    /// <summary>
    /// Any speed not named above, Crazy included, falls to the last arm.
    /// </summary>
    public static string SpeedLabel(ObsbotTrackSpeed s) => PtzText.Get(s switch
    {
        ObsbotTrackSpeed.SuperLazy => "Super lazy",
        ObsbotTrackSpeed.Lazy => "Lazy",
        ObsbotTrackSpeed.Slow => "Slow",
        ObsbotTrackSpeed.Standard => "Standard",
        ObsbotTrackSpeed.Fast => "Fast",
        _ => "Crazy"
    });

    /// <summary>
    /// Any value not named above, LongShot2 included, falls to the last arm.
    /// </summary>
    public static string AutoZoomLabel(ObsbotAutoZoom z) => PtzText.Get(z switch
    {
        ObsbotAutoZoom.None => "None",
        ObsbotAutoZoom.CloseUp => "Close up",
        ObsbotAutoZoom.HalfBody => "Half body",
        ObsbotAutoZoom.AboveTheKnees => "Above the knees",
        ObsbotAutoZoom.NineHeadPortrait => "Nine-head portrait",
        ObsbotAutoZoom.FullBody => "Full body",
        ObsbotAutoZoom.LongShot1 => "Long shot 1",
        _ => "Long shot 2"
    });

    public void SetTracking(bool on)
    {
        // Stored before sending, so the following Build shows the new switch, unless court
        // tracking is active, in which case TrackingIsOn still reads off.
        _tracking = on;
        _ptz.SetAiTracking(SourceId, on);
        Build();
    }

    public void SetMode(ObsbotTrackMode mode)
    {
        _mode = mode;
        _ptz.SetAiTrackingMode(SourceId, mode);
        // Auto Zoom's "Close up" is single-person only, so switching to a group mode parks auto zoom on None.
        if (mode == ObsbotTrackMode.MultiPerson && _autoZoom == ObsbotAutoZoom.CloseUp) _autoZoom = ObsbotAutoZoom.None;
        Build();
    }

    public void SetSpeed(ObsbotTrackSpeed speed)
    {
        _speed = speed;
        _ptz.SetAiTrackingSpeed(SourceId, speed);
        Build();
    }

    public void SetAutoZoom(ObsbotAutoZoom z)
    {
        _autoZoom = z;
        _ptz.SetObsbotAutoZoom(SourceId, z);
        Build();
    }

    public void SetOnlyMe(bool on)
    {
        _onlyMe = on;
        _ptz.SetObsbotOnlyMe(SourceId, on);
        Build();
    }

    /// <summary>The connection's 0-1 drive speed, scaled for the gimbal move.</summary>
    private int GimbalSpeed => (int)((_ptz.State(SourceId)?.Connection.DefaultSpeed ?? 0.5f) * 90f);

    public void SetPan(int degrees)
    {
        // Only the pan limit applies here; if the limit were 150, a request of 500 would be stored
        // and sent as 150, and -500 as -150.
        var (maxPan, _) = ObsbotOsc.GimbalLimits(_model);
        _pan = Math.Clamp(degrees, -maxPan, maxPan);
        // The gimbal command carries both axes, so the stored pitch goes along unchanged. With no
        // state for the source the speed falls back to 0.5, giving (int)(0.5 × 90) = 45; a
        // DefaultSpeed of 1 gives 90.
        _ptz.SetObsbotGimbal(SourceId, _pan, _pitch, GimbalSpeed);
        Build();
    }

    public void SetPitch(int degrees)
    {
        var (_, maxPitch) = ObsbotOsc.GimbalLimits(_model);
        _pitch = Math.Clamp(degrees, -maxPitch, maxPitch);
        _ptz.SetObsbotGimbal(SourceId, _pan, _pitch, GimbalSpeed);
        Build();
    }

    public void SetZoom(int percent)
    {
        // Out-of-range input is pinned, so -5 becomes 0 and 130 becomes 100.
        _zoom = Math.Clamp(percent, 0, 100);
        _ptz.SetObsbotZoom(SourceId, _zoom);
        Build();
    }

    public void ResetGimbal()
    {
        // Only the slider positions are zeroed locally; the pan, pitch and zoom readouts come from
        // readback and change only when new readback arrives.
        _pan = 0; _pitch = 0;
        _ptz.ResetObsbotGimbal(SourceId);
        Build();
    }

    public override Task RefreshAsync(CancellationToken ct = default)
    {
        // Requests readback, then rebuilds at once from whatever state the controller holds now;
        // nothing is awaited, so the task is already complete on return.
        _ptz.RefreshObsbotReadback(SourceId);
        Build();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A missing value shows as a dash, and 12 shows as "12°".
    /// </summary>
    private static string Deg(int? v) => v is { } d ? $"{d}°" : "—";

    private void Build()
    {
        // Null until the camera has answered, and every readout below guards for that case.
        var state = _ptz.ObsbotClient(SourceId);
        var (maxPan, maxPitch) = ObsbotOsc.GimbalLimits(_model);
        // Passed to IsAvailable so the Auto Zoom list offers only the entries allowed for the
        // current mode.
        var multi = _mode == ObsbotTrackMode.MultiPerson;

        // Each Build makes fresh lists whose callbacks call the setters, and each setter calls
        // Build again, so the panel is rebuilt after every edit.
        var tracking = new List<BrandControl>
        {
            new BrandToggle("tracking", PtzText.Get("Tracking"), TrackingIsOn, SetTracking),
            new BrandPicker("mode", PtzText.Get("Mode"),
                ModesFor(_model).Select(m => new BrandChoice(m.ToString(), ModeLabel(_model, m))).ToList(),
                _mode?.ToString(), v => SetMode(Enum.Parse<ObsbotTrackMode>(v))) { Unknown = PtzText.Get("Not set") },
            new BrandPicker("speed", PtzText.Get("Speed"),
                SpeedsFor(_model).Select(s => new BrandChoice(s.ToString(), SpeedLabel(s))).ToList(),
                _speed?.ToString(), v => SetSpeed(Enum.Parse<ObsbotTrackSpeed>(v))) { Unknown = PtzText.Get("Not set") },
        };
        // Tail adds Auto Zoom and Only Me.
        if (_model == ObsbotModel.Tail2)
        {
            // Choice values are enum names from ToString, so Enum.Parse in the callback maps a
            // selection back to the same member.
            tracking.Add(new BrandPicker("autoZoom", PtzText.Get("Auto Zoom"),
                Enum.GetValues<ObsbotAutoZoom>().Where(z => ObsbotInfo.IsAvailable(z, multi))
                    .Select(z => new BrandChoice(z.ToString(), AutoZoomLabel(z))).ToList(),
                _autoZoom.ToString(), v => SetAutoZoom(Enum.Parse<ObsbotAutoZoom>(v))));
            tracking.Add(new BrandToggle("onlyMe", PtzText.Get("Only Me"), _onlyMe, SetOnlyMe));
        }

        var gimbal = new List<BrandControl>
        {
            // Position is read back from the camera; until the first answer comes back there is nothing to show.
            new BrandReadout("panNow", PtzText.Get("Pan"), Deg(state?.PanDegrees)),
            new BrandReadout("pitchNow", PtzText.Get("Pitch"), Deg(state?.PitchDegrees)),
            new BrandReadout("zoomNow", PtzText.Get("Zoom"), state?.ZoomPercent is { } z ? $"{z}%" : "—"),
            new BrandReadout("fov", PtzText.Get("FOV"), state?.FieldOfView is { } f ? $"{ObsbotFieldOfViewInfo.Degrees(f)}°" : "—"),
            new BrandSlider("pan", PtzText.Get("Pan"), -maxPan, maxPan, 1, _pan, $"{_pan}°", v => SetPan((int)v)),
            new BrandSlider("pitch", PtzText.Get("Pitch"), -maxPitch, maxPitch, 1, _pitch, $"{_pitch}°", v => SetPitch((int)v)),
            new BrandSlider("zoom", PtzText.Get("Zoom"), 0, 100, 1, _zoom, $"{_zoom}%", v => SetZoom((int)v)),
            new BrandButton("reset", PtzText.Get("Reset Gimbal"), "\uE777", ResetGimbal),
        };

        // The shutter picker shows each entry as "1/denominator" but uses its position as the
        // choice value, and the callback looks the denominator up again by that index.
        var shutters = ObsbotOsc.ShutterDenominators;
        var image = new List<BrandControl>
        {
            new BrandToggle("ae", PtzText.Get("Auto Exposure"), _autoExposure, on => { _autoExposure = on; _ptz.SetObsbotAutoExposure(SourceId, on); Build(); }),
            new BrandSlider("ev", PtzText.Get("Exposure"), -3, 3, 0.1, _ev, $"{_ev:+0.0;-0.0;+0.0} EV", v =>
            {
                // The slider steps in tenths from -3 to 3; rounding keeps the stored value on that
                // grid, so 1.26 is stored as 1.3.
                _ev = Math.Round(v, 1);
                // The value is sent in tenths, so 1.3 goes out as 13 and -0.5 as -5.
                _ptz.SetObsbotExposureCompensation(SourceId, (int)Math.Round(_ev * 10));
                Build();
            }),
        };
        // These controls exist only while auto exposure is off; since the toggle's callback
        // rebuilds, switching it adds or removes them at once.
        if (!_autoExposure)
        {
            // Manual exposure is shutter + ISO.
            image.Add(new BrandPicker("shutter", PtzText.Get("Shutter"),
                shutters.Select((d, i) => new BrandChoice(i.ToString(), $"1/{d}")).ToList(),
                _shutterIndex.ToString(), v => { _shutterIndex = int.Parse(v); _ptz.SetObsbotShutter(SourceId, shutters[_shutterIndex]); Build(); }));
            // ISO runs from 100 to 6400 in steps of 100, and the slider value is truncated to an
            // int before storing.
            image.Add(new BrandSlider("iso", PtzText.Get("ISO"), 100, 6400, 100, _iso, $"{_iso}",
                v => { _iso = (int)v; _ptz.SetObsbotIso(SourceId, _iso); Build(); }));
        }
        // With auto white balance off, the colour temperature is set by hand.
        image.Add(new BrandToggle("awb", PtzText.Get("Auto White Balance"), _autoWhiteBalance, on => { _autoWhiteBalance = on; _ptz.SetObsbotAutoWhiteBalance(SourceId, on); Build(); }));
        // Colour temperature runs from 2000 K to 10000 K in steps of 100 and appears only while
        // auto white balance is off.
        if (!_autoWhiteBalance)
            image.Add(new BrandSlider("kelvin", PtzText.Get("Color Temperature"), 2000, 10000, 100, _kelvin, $"{_kelvin}K", v =>
            { _kelvin = (int)v; _ptz.SetObsbotColorTemperature(SourceId, _kelvin); Build(); }));
        image.Add(new BrandToggle("af", PtzText.Get("Auto Focus"), _autoFocus, on => { _autoFocus = on; _ptz.SetObsbotAutoFocus(SourceId, on); Build(); }));
        // The manual focus slider (0 to 100) appears only while auto focus is off.
        if (!_autoFocus)
            image.Add(new BrandSlider("focus", PtzText.Get("Focus"), 0, 100, 1, _focus, $"{_focus}",
                v => { _focus = (int)v; _ptz.SetObsbotManualFocus(SourceId, _focus); Build(); }));

        // Snapshot changes no stored state, so unlike the other controls its callback does not
        // rebuild the panel.
        var camera = new List<BrandControl>
        {
            new BrandToggle("record", PtzText.Get("Record on Camera"), _recording, on => { _recording = on; _ptz.SetObsbotRecording(SourceId, on); Build(); }),
            new BrandButton("snapshot", PtzText.Get("Snapshot"), "\uE722", () => _ptz.TakeObsbotSnapshot(SourceId)),
        };

        // Sections is replaced as a whole on every call, always in this order of four sections.
        Sections =
        [
            new BrandSection(PtzText.Get("AI Tracking"), tracking),
            new BrandSection(PtzText.Get("Gimbal"), gimbal),
            new BrandSection(PtzText.Get("Image"), image),
            new BrandSection(PtzText.Get("Camera"), camera),
        ];
    }
}
