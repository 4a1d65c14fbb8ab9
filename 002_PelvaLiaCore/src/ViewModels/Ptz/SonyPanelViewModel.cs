/*
 * Reads a Sony camera's settings and turns them into sections of editable controls for a brand
 * panel. RefreshAsync asks SonyCamera for every value, records whether the camera answered, merges
 * the answers into a string-keyed map, and rebuilds. Each control's callback writes its new value
 * into the same map at once, queues a matching write on the camera, and rebuilds, so the panel
 * shows the edit before the camera confirms it. Build reads only the map: a section appears only
 * when its anchor key is present, and the current mode values decide which controls it holds.
 * Dispose cancels any writes still queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// The Sony tab. Reads the camera's settings and groups its answers:
/// Exposure, White Balance, Picture, Focus, PTZ Auto Framing, Tally and Power.
/// </summary>
public sealed class SonyPanelViewModel : BrandPanelViewModel
{
    /// <summary>
    /// Supplies the source id, the refresh interval and the lookup for the Sony client connection.
    /// </summary>
    private readonly BrandContext _ctx;
    private SonyCamera? _camera;
    /// <summary>
    /// Null until the first refresh finishes, then whether the last read reported success; Build
    /// uses it only to pick the status text while no values are known.
    /// </summary>
    private bool? _answered;
    // The polling loop merges reads on a pool thread while edits write on the UI thread.
    private readonly ConcurrentDictionary<string, string> _values = new();

    /// <summary>
    /// Building here means the panel starts with the "Reading camera settings…" note, because the
    /// map is empty and _answered is still null.
    /// </summary>
    public SonyPanelViewModel(BrandContext ctx) : base(ctx.SourceId) { _ctx = ctx; Build(); }

    public override string Title => "Sony";
    protected override double RefreshSeconds => _ctx.RefreshSeconds;

    /// <summary>
    /// Created on first use when the context has a Sony client; if it has none, the field stays
    /// null and the lookup is tried again on the next access.
    /// </summary>
    private SonyCamera? Camera
        => _camera ??= _ctx.Client(PtzBrand.Sony) is { } h ? new SonyCamera(h) : null;

    public override async Task RefreshAsync(CancellationToken ct = default)
    {
        var camera = Camera;
        if (camera is null) return;
        (bool ok, Dictionary<string, string> values) read;
        // Any failure other than cancellation counts as an unanswered read with no values, while
        // cancellation leaves RefreshAsync by propagating.
        try { read = await camera.ReadAllAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { read = (false, new Dictionary<string, string>()); }
        _answered = read.ok;
        // Values are merged and never removed, so a key missing from a later read keeps its last
        // known value.
        if (!camera.QueueBusy)                   // a read never overwrites a change in flight
            foreach (var (name, value) in read.values) _values[name] = value;
        // Runs after failed reads too; values from earlier reads keep their sections, and only an
        // empty map shows the failure note.
        Build();
    }

    // ------------------------------------------------------------------ reading

    private string? Get(string key) => _values.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Null for a missing key or text that is not a plain integer: "12" gives 12 and "-3" gives -3,
    /// but " 4" or "4.0" give null.
    /// </summary>
    private int? GetInt(string key)
        => int.TryParse(Get(key), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Only the exact lowercase strings "on" and "off" count; any other text reads as unknown.
    /// </summary>
    private bool? GetFlag(string key) => Get(key) switch { "on" => true, "off" => false, _ => null };

    /// <summary>
    /// The key is both the parameter name sent to the camera and the name the queued write is filed
    /// under, and cgi selects the command group such as "imaging" or "tally".
    /// </summary>
    private void Set(string cgi, string key, string value)
    {
        _values[key] = value;                    // reflect the edit before the camera answers
        Camera?.Queue(key, cgi, [(key, value)]);
        Build();
    }

    /// <summary>
    /// Auto framing edits go out as a full command path built by SonyCamera, not through the
    /// per-key cgi queue.
    /// </summary>
    private void SetAutoFraming(string key, string value)
    {
        _values[key] = value;
        Camera?.QueuePath(SonyCamera.AutoFramingSetPath([(key, value)]));
        Build();
    }

    /// <summary>
    /// Fixed commands leave the map untouched, so their effect shows only after the next refresh.
    /// </summary>
    private void Fire(string path) => Camera?.QueuePath(path);

    // ------------------------------------------------------------------ controls

    private BrandPicker Picker(string cgi, string key, string id, string label,
        IReadOnlyList<(string Value, string Label)> options) => new(
        id, label, options.Select(o => new BrandChoice(o.Value, o.Label)).ToList(),
        Get(key) is { } now && options.Any(o => o.Value == now) ? now : null,
        v => Set(cgi, key, v));

    /// <summary>
    /// A missing value falls back to the low end but hides the slider. The label comes from text
    /// when given, otherwise the plain number, so a gain of 7 shows GainDecibels(7) followed by "
    /// dB".
    /// </summary>
    private BrandSlider Slider(string cgi, string key, string label, int low, int high,
        Func<int, string>? text = null)
    {
        int level = GetInt(key) ?? low;
        return new BrandSlider(key, label, low, high, 1, level, text?.Invoke(level) ?? level.ToString(CultureInfo.InvariantCulture),
                               v => Set(cgi, key, ((int)v).ToString(CultureInfo.InvariantCulture)))
        { Visible = Get(key) is not null };
    }

    /// <summary>
    /// A missing or unrecognised flag shows as off, and the toggle stays hidden until the camera
    /// reports the key.
    /// </summary>
    private BrandToggle Toggle(string cgi, string key, string label, bool enabled = true)
        => new(key, label, GetFlag(key) ?? false, on => Set(cgi, key, SonyCamera.OnOff(on)))
        { Enabled = enabled, Visible = Get(key) is not null };

    /// <summary>
    /// Replaces StatusNote and Sections in full on every call, rebuilding each control from the
    /// current map.
    /// </summary>
    private void Build()
    {
        if (_values.Count == 0)
        {
            StatusNote = _answered switch
            {
                null => PtzText.Get("Reading camera settings…"),
                false => PtzText.Get("The camera did not answer."),
                _ => PtzText.Get("The camera returned no settings."),
            };
            Sections = Array.Empty<BrandSection>();
            return;
        }
        StatusNote = "";
        var sections = new List<BrandSection>();
        // The Resolution value decides between the 50 Hz and 60 Hz shutter label sets used below.
        bool fifty = SonyCamera.IsFiftyHertz(Get("Resolution"));

        // ------------------------------------------------ exposure ------------
        if (Get("ExposureMode") is { } exposure)
        {
            var modes = new List<(string, string)>
            {
                ("auto", PtzText.Get("Auto")), ("shutter", PtzText.Get("Shutter Priority")),
            };
            // Iris priority is offered only when the camera reports an iris value.
            if (Get("ExposureIris") is not null) modes.Add(("iris", PtzText.Get("Iris Priority")));
            modes.Add(("manual", PtzText.Get("Manual")));
            var controls = new List<BrandControl> { Picker("imaging", "ExposureMode", "exposure", PtzText.Get("Mode"), modes) };
            // Manual exposure shows editable shutter, gain and iris sliders. The other modes show
            // the priority value read-only, plus compensation and backlight.
            if (exposure == "manual")
            {
                controls.Add(Slider("imaging", "ExposureExposureTime", PtzText.Get("Shutter"), 0, 21,
                    i => SonyCamera.ShutterLabel(i, fifty)));
                controls.Add(Slider("imaging", "ExposureGain", PtzText.Get("Gain"), 1, 16,
                    i => $"{SonyCamera.GainDecibels(i)} dB"));
                if (Get("ExposureIris") is not null)
                    controls.Add(Slider("imaging", "ExposureIris", PtzText.Get("Iris"), 0, 15,
                        SonyCamera.IrisLabel));
            }
            else
            {
                if (exposure == "shutter" && GetInt("ExposureExposureTimePri") is { } shutter)
                    controls.Add(new BrandReadout("shutterpri", PtzText.Get("Shutter"), SonyCamera.ShutterLabel(shutter, fifty)));
                if (exposure == "iris" && GetInt("ExposureIrisPri") is { } iris)
                    controls.Add(new BrandReadout("irispri", PtzText.Get("Iris"), SonyCamera.IrisLabel(iris)));
                // The stored range 0–10 is centred on 5, which is also the default when the value
                // is missing. The label shows the offset: a stored 7 displays Signed(2). Because
                // the slider is built directly and not through the Slider helper, it is always
                // visible.
                int comp = GetInt("ExposureCompensation") ?? 5;
                controls.Add(new BrandSlider("compensation", PtzText.Get("Compensation"), 0, 10, 1, comp,
                    SonyCamera.Signed(comp - 5),
                    v => Set("imaging", "ExposureCompensation", ((int)v).ToString(CultureInfo.InvariantCulture))));
                controls.Add(new BrandToggle("backlight", PtzText.Get("Backlight"),
                    GetFlag("BacklightCompensationMode") ?? false,
                    on => Set("imaging", "BacklightCompensationMode", SonyCamera.OnOff(on))));
            }
            sections.Add(new BrandSection(PtzText.Get("Exposure"), controls));
        }

        // ------------------------------------------------ white balance -------
        if (Get("WhiteBalanceMode") is { } whiteBalance)
        {
            var controls = new List<BrandControl>
            {
                Picker("imaging", "WhiteBalanceMode", "wb", PtzText.Get("Mode"),
                    [("auto", PtzText.Get("Auto")), ("atw", "ATW"), ("indoor", PtzText.Get("Indoor")),
                     ("outdoor", PtzText.Get("Outdoor")), ("onepushwb", PtzText.Get("One Push")),
                     ("sodiumlamp", PtzText.Get("Sodium Lamp")), ("manual", PtzText.Get("Manual"))]),
            };
            // Red and blue gain sliders matter only in manual white balance, so they are added
            // just for that mode.
            if (whiteBalance == "manual")
            {
                controls.Add(Slider("imaging", "WhiteBalanceCrGain", PtzText.Get("R Gain"), 0, 128));
                controls.Add(Slider("imaging", "WhiteBalanceCbGain", PtzText.Get("B Gain"), 0, 128));
            }
            // The button sends the one-push trigger without changing the stored mode.
            if (whiteBalance == "onepushwb")
                controls.Add(new BrandButton("setwhite", PtzText.Get("Set White"), "",
                    () => Fire("/command/imaging.cgi?WhiteBalanceOnePushTrg=on")));
            sections.Add(new BrandSection(PtzText.Get("White Balance"), controls));
        }

        // ------------------------------------------------ picture -------------
        if (Get("DetailLevel") is not null)
        {
            var controls = new List<BrandControl>
            {
                Slider("imaging", "DetailLevel", PtzText.Get("Detail"), 0, 14),
                Slider("imaging", "DigitalBrightLevel", PtzText.Get("Brightness"), 0, 15),
                Slider("imaging", "GammaLevel", PtzText.Get("Gamma"), 0, 3),
                Slider("imaging", "NoiseReduction2DLevel", PtzText.Get("2D Noise Reduction"), 0, 3),
                Slider("imaging", "NoiseReduction3DLevel", PtzText.Get("3D Noise Reduction"), 0, 3),
                Toggle("imaging", "ColorMatrixEnable", PtzText.Get("Color Matrix"), true),
            };
            // Saturation and hue appear only while the colour matrix is on. Toggling it calls Set,
            // which rebuilds, so they appear or vanish at once.
            if (GetFlag("ColorMatrixEnable") == true)
            {
                controls.Add(Slider("imaging", "ColorSaturation", PtzText.Get("Saturation"), 0, 15));
                controls.Add(Slider("imaging", "ColorHue", PtzText.Get("Hue"), 0, 15));
            }
            controls.Add(Picker("imaging", "FlickerReduction", "flicker", PtzText.Get("Flicker"),
                [("off", PtzText.Get("Off")), ("50hz", "50 Hz"), ("60hz", "60 Hz")]));
            sections.Add(new BrandSection(PtzText.Get("Picture"), controls));
        }

        // ------------------------------------------------ focus ---------------
        if (Get("FocusMode") is not null)
        {
            // Focus mode writes go to the "camera" group rather than "imaging". The one-push AF
            // button fires a fixed ptzf command.
            sections.Add(new BrandSection(PtzText.Get("Focus"), new BrandControl[]
            {
                Picker("camera", "FocusMode", "focus", PtzText.Get("Mode"),
                    [("auto", PtzText.Get("Auto")), ("manual", PtzText.Get("Manual"))]),
                new BrandButton("onepushaf", PtzText.Get("One Push AF"), "",
                    () => Fire("/command/ptzf.cgi?Move=onepush,0")),
            }));
        }

        // ------------------------------------------------ PTZ Auto Framing -----
        if (Get("PtzAutoFraming") is not null)
        {
            string? pmt = Get("PtzAutoFramingPmt");
            // Tracking controls stay enabled when the PMT value is missing or "enable"; any other
            // value shows them disabled.
            bool active = pmt is null || pmt == "enable";
            var controls = new List<BrandControl>
            {
                new BrandToggle("tracking", PtzText.Get("Tracking"), GetFlag("PtzAutoFraming") ?? false,
                    on => SetAutoFraming("PtzAutoFraming", SonyCamera.OnOff(on))) { Enabled = active },
            };
            // When the camera reports the feature as uninitialized, a note is shown alongside the
            // controls.
            if (Get("PtzAutoFramingInitialSetup") == "uninitialized")
                controls.Add(new BrandNote("setup", PtzText.Get("Finish the initial setup in the camera's web app."), true));
            controls.Add(new BrandToggle("multi", PtzText.Get("Multiple People"),
                GetFlag("PtzAutoFramingMultiTrackingEnable") ?? false,
                on => SetAutoFraming("PtzAutoFramingMultiTrackingEnable", SonyCamera.OnOff(on))) { Enabled = active });
            if (GetFlag("PtzAutoFramingMultiTrackingEnable") == true)
            {
                var (low, high) = SonyCamera.MultiTrackingTargetRange;
                // A missing count starts at the low bound, and a reported count outside the range
                // is clamped into it.
                int people = SonyCamera.Clamp(GetInt("PtzAutoFramingMultiTrackingTargetNum") ?? low, low, high);
                controls.Add(new BrandSlider("people", PtzText.Get("People"), low, high, 1, people,
                    people.ToString(CultureInfo.InvariantCulture),
                    v => SetAutoFraming("PtzAutoFramingMultiTrackingTargetNum",
                        ((int)v).ToString(CultureInfo.InvariantCulture))));
            }
            // Unlike the Picker helper, the current value is passed on without checking it against
            // the options.
            string? lead = Get("PtzAutoFramingLeadRoomLevel");
            controls.Add(new BrandPicker("lead", PtzText.Get("Lead Room"),
                [new("off", PtzText.Get("Off")), new("low", PtzText.Get("Low")),
                 new("middle", PtzText.Get("Medium")), new("high", PtzText.Get("High"))], lead,
                v => SetAutoFraming("PtzAutoFramingLeadRoomLevel", v)));
            controls.Add(new BrandPicker("target", PtzText.Get("Target"),
                [new("auto", PtzText.Get("Auto")), new("manual", PtzText.Get("Manual"))],
                Get("PtzAutoFramingTriggerType"), v => SetAutoFraming("PtzAutoFramingTriggerType", v)));
            sections.Add(new BrandSection(PtzText.Get("PTZ Auto Framing"), controls));
        }

        // ------------------------------------------------ tally ---------------
        if (Get("TallyControl") is not null)
        {
            // The tally section is anchored on TallyControl, and its level picker writes to the
            // same tally group.
            sections.Add(new BrandSection(PtzText.Get("Tally"), new BrandControl[]
            {
                Toggle("tally", "TallyControl", PtzText.Get("Tally Light"), true),
                Picker("tally", "TallyLevel", "tallylevel", PtzText.Get("Brightness"),
                    [("off", PtzText.Get("Off")), ("low", PtzText.Get("Low")), ("high", PtzText.Get("High"))]),
            }));
        }

        // ------------------------------------------------ power ---------------
        if (Get("Power") is { } power)
        {
            // Standby offers only Wake. Any other power value offers Standby, which asks for
            // confirmation first because the camera then ignores pan, tilt and zoom.
            sections.Add(new BrandSection(PtzText.Get("Power"), new BrandControl[]
            {
                power == "standby"
                    ? new BrandButton("wake", PtzText.Get("Wake"), "", () => Fire("/command/main.cgi?System=on"))
                    : new BrandButton("standby", PtzText.Get("Standby"), "",
                        () => Fire("/command/main.cgi?System=standby"))
                      { Confirm = new BrandConfirmation(PtzText.Get("Put this camera in standby?"),
                                    PtzText.Get("The camera stops responding to pan, tilt and zoom until it is woken."),
                                    PtzText.Get("Standby"), true) },
            }));
        }

        // Assigned only after every section is built, so the list is replaced in a single step.
        Sections = sections;
    }

    /// <summary>
    /// Pending writes are cancelled after the base cleanup; nothing happens if the camera was never
    /// created.
    /// </summary>
    public override void Dispose() { base.Dispose(); _camera?.CancelQueue(); }
}
