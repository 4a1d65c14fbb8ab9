/*
 * Builds the Telycam control panel as sections of toggles, pickers, sliders and buttons, and turns
 * each operator change into a VISCA command sent over a link the panel opens itself. Each toggle,
 * picker and slider handler updates its field, calls Send, then calls Build, which recreates every
 * section from the fields. Buttons only call Send. RefreshAsync reads settings back from the
 * camera into the same fields, but drops the whole read if any Send happened while it was in
 * flight. Dispose closes the link and clears both link and camera.
 */
using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// Telycam — VISCA-over-IP on UDP 52381, with an extended command
/// set that answers <b>queries</b>. So it gets its own VISCA link.
///
/// AI Tracking, Image, Exposure, Focus and the preset-recall speeds.
/// </summary>
public sealed class TelycamPanelViewModel : BrandPanelViewModel
{
    private readonly BrandContext _ctx;

    private PelvaLia.Core.Ptz.IViscaTransport? _link;
    private TelycamCamera? _camera;

    // Anything the operator sets beats a read that comes back.
    private int _userChanges;

    private bool _tracking;
    private TelycamTrackingMode _trackingMode;
    private TelycamWhiteBalance _wb;
    private TelycamExposure _exposure;
    // What the camera last said.
    private string? _wbWord;
    /// <summary>
    /// Build shows these two words as readouts only once a read has returned both of them.
    /// </summary>
    private string? _exposureWord;

    /// <summary>
    /// Build reads all five keys through the indexer, which throws on a missing key, so a new image
    /// slider needs an entry here as well.
    /// </summary>
    private readonly Dictionary<TelycamImageSetting, int> _image = new()
    {
        [TelycamImageSetting.Brightness] = 8,
        [TelycamImageSetting.Sharpness] = 8,
        [TelycamImageSetting.Saturation] = 8,
        [TelycamImageSetting.Contrast] = 8,
        [TelycamImageSetting.Gamma] = 10,
    };
    /// <summary>
    /// These starting values sit inside their slider ranges: 5600 in 1800–10000, preset speed 18 in
    /// 2–24, zoom speed 5 in 0–7. Readback never changes these three or the tracking fields.
    /// </summary>
    private int _kelvin = 5600;
    private bool _autoFocus = true;
    private int _presetSpeed = 18;
    private int _zoomSpeed = 5;

    public TelycamPanelViewModel(BrandContext ctx) : base(ctx.SourceId) { _ctx = ctx; Build(); }

    public override string Title => "Telycam";
    protected override double RefreshSeconds => _ctx.RefreshSeconds;

    /// <summary>The configured VISCA port, or the standard 52381.</summary>
    public int ViscaPort =>
        _ctx.Config is { ViscaHost.Length: > 0, Protocol: PtzProtocol.ViscaUdp } c
            ? c.ViscaPort : 52381;

    /// <summary>
    /// Creates the link and the camera together on the first get once a host is known. While the
    /// host is missing it returns null, and each later get tries again.
    /// </summary>
    private TelycamCamera? Camera
    {
        get
        {
            if (_camera is not null) return _camera;
            if (_ctx.Host is not { } host) return null;
            // The link is kept in _link so Dispose can close it.
            _link = BrandHub.ViscaFactory.Create(new ViscaEndpoint(host, ViscaPort, true), false);
            return _camera = new TelycamCamera(_link, _ctx.Client(PtzBrand.Telycam));
        }
    }

    /// <summary>
    /// The counter is raised before sending, so a refresh already in flight sees it move and
    /// discards its read. The send's result is not awaited.
    /// </summary>
    private void Send(byte[] bytes)
    {
        _userChanges++;
        Camera?.SendAsync(bytes);
    }

    public override async Task RefreshAsync(CancellationToken ct = default)
    {
        if (Camera is not { } cam) return;
        // Snapshot of the change counter for comparison once the read returns.
        var before = _userChanges;
        TelycamReadback? read = null;
        // Any failure other than cancellation is swallowed and leaves read null, so the fields
        // keep their current values.
        try { read = await cam.ReadAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        // Example: before is 3, and the operator moves a slider during the read, so the counter
        // becomes 4. The read is then dropped rather than putting an older camera value back over
        // the operator's change.
        if (read is null || before != _userChanges) return;

        foreach (var setting in Enum.GetValues<TelycamImageSetting>())
        {
            // Only settings the camera reported are overwritten; the others keep their current
            // value.
            if (read.Value(setting) is { } v) _image[setting] = v;
        }
        if (read.WhiteBalanceMode is { } wb)
        {
            _wbWord = wb;
            // The raw word is kept even when it maps to no known mode, so the readout shows it
            // while the picker keeps its last mode.
            if (TelycamCamera.WhiteBalanceFromReadback(wb) is { } m) _wb = m;
        }
        if (read.ExposureMode is { } em)
        {
            _exposureWord = em;
            if (TelycamCamera.ExposureFromReadback(em) is { } m) _exposure = m;
        }
        // The focus flag changes only when the reply maps to a definite on or off.
        if (read.FocusMode is { } f && TelycamCamera.IsAutoFocusFromReadback(f) is { } af) _autoFocus = af;
        Build();
    }

    /// <summary>
    /// Any mode not listed, such as Temperature, falls to the Temperature label.
    /// </summary>
    private static string WbLabel(TelycamWhiteBalance m) => m switch
    {
        TelycamWhiteBalance.Auto => PtzText.Get("Auto"),
        TelycamWhiteBalance.Indoor => PtzText.Get("Indoor"),
        TelycamWhiteBalance.Outdoor => PtzText.Get("Outdoor"),
        TelycamWhiteBalance.OnePush => PtzText.Get("One Push"),
        TelycamWhiteBalance.Atw => "ATW",
        TelycamWhiteBalance.Manual => PtzText.Get("Manual"),
        _ => PtzText.Get("Temperature"),
    };

    private static string ExposureLabel(TelycamExposure m) => m switch
    {
        TelycamExposure.FullAuto => PtzText.Get("Full Auto"),
        TelycamExposure.Manual => PtzText.Get("Manual"),
        TelycamExposure.ShutterPriority => PtzText.Get("Shutter Priority"),
        TelycamExposure.IrisPriority => PtzText.Get("Iris Priority"),
        _ => PtzText.Get("Bright"),
    };

    private static string TrackLabel(TelycamTrackingMode m) => m switch
    {
        TelycamTrackingMode.OnlyTracking => PtzText.Get("Only Tracking"),
        TelycamTrackingMode.HeadFraming => PtzText.Get("Head Framing"),
        _ => PtzText.Get("Body Framing"),
    };

    /// <summary>
    /// With no host it shows only a note and empty sections, so no control can reach Send before a
    /// link could exist.
    /// </summary>
    private void Build()
    {
        if (_ctx.Host is null)
        {
            StatusNote = PtzText.Get("Enter the camera's IP address to use the Telycam controls.");
            Sections = [];
            return;
        }
        StatusNote = "";

        var tracking = new List<BrandControl>
        {
            new BrandToggle("tracking", PtzText.Get("Tracking"), _tracking, on =>
            {
                _tracking = on;
                Send(TelycamCamera.Tracking(on));
                Build();
            }),
            new BrandPicker("trackmode", PtzText.Get("Mode"),
                Enum.GetValues<TelycamTrackingMode>().Select(m => new BrandChoice(m.ToString(), TrackLabel(m))).ToList(),
                _trackingMode.ToString(), v =>
            {
                // The picker's value is the enum name set as the choice id, so Parse reverses
                // ToString.
                _trackingMode = Enum.Parse<TelycamTrackingMode>(v);
                Send(TelycamCamera.TrackingModeBytes(_trackingMode));
                Build();
            }),
        };

        // Local factory for the 0–15 image sliders. Each slider's id is the setting name in lower
        // case.
        BrandSlider Image(TelycamImageSetting s, string label) => new(
            s.ToString().ToLowerInvariant(), PtzText.Get(label),
            0, 15, 1, _image[s], _image[s].ToString(), v =>
            {
                _image[s] = (int)v;
                Send(TelycamCamera.Image(s, (int)v));
                Build();
            });

        var image = new List<BrandControl>
        {
            Image(TelycamImageSetting.Brightness, "Brightness"),
            Image(TelycamImageSetting.Sharpness, "Sharpness"),
            Image(TelycamImageSetting.Saturation, "Saturation"),
            Image(TelycamImageSetting.Contrast, "Contrast"),
            Image(TelycamImageSetting.Gamma, "Gamma"),
            new BrandPicker("wb", PtzText.Get("White Balance"),
                Enum.GetValues<TelycamWhiteBalance>().Select(m => new BrandChoice(m.ToString(), WbLabel(m))).ToList(),
                _wb.ToString(), v =>
            {
                _wb = Enum.Parse<TelycamWhiteBalance>(v);
                Send(TelycamCamera.WhiteBalance(_wb));
                Build();
            }),
        };
        // The one-push button and the kelvin slider appear only in their matching white balance
        // mode. The picker handler calls Build, so changing mode adds or removes them at once.
        if (_wb == TelycamWhiteBalance.OnePush)
            image.Add(new BrandButton("onepushwb", PtzText.Get("Set White Balance"), "",
                () => Send(TelycamCamera.WhiteBalanceOnePushTrigger)));
        if (_wb == TelycamWhiteBalance.Temperature)
            image.Add(new BrandSlider("kelvin", PtzText.Get("Color Temperature"), 1800, 10000, 100, _kelvin, $"{_kelvin}K",
                v =>
                {
                    _kelvin = (int)v;
                    Send(TelycamCamera.ColorTemperature(_kelvin));
                    Build();
                }));

        var exposure = new List<BrandControl>
        {
            new BrandPicker("exposure", PtzText.Get("Mode"),
                Enum.GetValues<TelycamExposure>().Select(m => new BrandChoice(m.ToString(), ExposureLabel(m))).ToList(),
                _exposure.ToString(), v =>
            {
                _exposure = Enum.Parse<TelycamExposure>(v);
                Send(TelycamCamera.Exposure(_exposure));
                Build();
            }),
        };
        // The words the camera answered with.
        if (_wbWord is not null && _exposureWord is not null)
        {
            // Shown only after a refresh has stored both words the camera answered with.
            exposure.Add(new BrandReadout("wbword", PtzText.Get("White Balance"), _wbWord));
            exposure.Add(new BrandReadout("expword", PtzText.Get("Exposure"), _exposureWord));
        }

        var focus = new List<BrandControl>
        {
            new BrandToggle("af", PtzText.Get("Auto Focus"), _autoFocus, on =>
            {
                _autoFocus = on;
                Send(TelycamCamera.AutoFocus(on));
                Build();
            }),
            new BrandButton("onepushaf", PtzText.Get("One Push AF"), "",
                () => Send(TelycamCamera.OnePushFocus)),
        };

        var preset = new List<BrandControl>
        {
            new BrandSlider("presetspeed", PtzText.Get("Speed"), 2, 24, 1, _presetSpeed,
                _presetSpeed.ToString(), v =>
            {
                // The slider's steps are whole numbers, so the cast to int loses nothing within
                // 2–24.
                _presetSpeed = (int)v;
                Send(TelycamCamera.PresetRecallSpeed(_presetSpeed));
                Build();
            }),
            new BrandSlider("zoomspeed", PtzText.Get("Zoom Speed"), 0, 7, 1, _zoomSpeed,
                _zoomSpeed.ToString(), v =>
            {
                _zoomSpeed = (int)v;
                Send(TelycamCamera.PresetZoomSpeed(_zoomSpeed));
                Build();
            }),
        };

        // The section order here is the order in which the panel lists them.
        Sections = new BrandSection[]
        {
            new(PtzText.Get("AI Tracking"), tracking),
            new(PtzText.Get("Image"), image),
            new(PtzText.Get("Exposure"), exposure),
            new(PtzText.Get("Focus"), focus),
            new(PtzText.Get("Preset Recall"), preset),
        };
    }

    public override void Dispose()
    {
        base.Dispose();
        _link?.Dispose();  // Telycam's own link, not the hub's shared one
        _link = null;
        // Clearing the camera as well means a later get of Camera would open a new link instead of
        // using the closed one.
        _camera = null;
    }
}
