/*
 * Drives a BirdDog camera settings panel by pairing a lazily created BirdDogCamera client with a
 * locally held BirdDogState. RefreshAsync reads the model once, then reads the state on each
 * refresh, and records whether the camera answered. Build turns the current state, model and link
 * status into sections of pickers, sliders, toggles and readouts. Each control's callback goes
 * through Write, which updates the local state at once, queues the camera write and calls Build
 * again, so Build is the one place where Sections are produced.
 */
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>BirdDog camera settings panel: camera name, firmware when it reports one, and exposure | white balance | picture | tally | NDI sections. Controls appear only where the model's capability set allows.</summary>
public sealed class BirdDogPanelViewModel : BrandPanelViewModel
{
    private readonly BrandContext _ctx;
    private BirdDogCamera? _camera;
    private string? _modelText;
    private BirdDogModel? _model;
    /// <summary>
    /// Starts as Probing, so no controls appear until the first refresh succeeds.
    /// </summary>
    private BirdDogLink _link = BirdDogLink.Probing;
    /// <summary>
    /// Starts empty, so every nullable field is null and the controls keyed on them stay hidden or
    /// absent until a read fills them.
    /// </summary>
    private BirdDogState _state = new();

    /// <summary>
    /// Build runs at once so the panel has sections before the first refresh.
    /// </summary>
    public BirdDogPanelViewModel(BrandContext ctx) : base(ctx.SourceId)
    {
        _ctx = ctx;
        Build();
    }

    /// <summary>
    /// Falls back in order from the known model's display name, to the raw model text when it is
    /// non-empty, to "BirdDog"; a null display name also falls through.
    /// </summary>
    public override string Title => (_model is { } m ? BirdDogModelInfo.DisplayName(m) : null) ?? (_modelText is { Length: > 0 } t ? t : "BirdDog");

    public BirdDogLink Link => _link;

    protected override double RefreshSeconds => _ctx.RefreshSeconds;

    /// <summary>
    /// Created on first use against port 8080 with the context's credentials and timeout, then
    /// cached, so later changes to Host do not replace it; while Host is null this stays null and
    /// nothing is created.
    /// </summary>
    private BirdDogCamera? Camera => _camera ?? (_ctx.Host is { } host
        ? _camera = new BirdDogCamera(BrandHub.HttpClient!(new(host, 8080, _ctx.Credentials), _ctx.Timeout))
        : null);

    public override async Task RefreshAsync(CancellationToken ct = default)
    {
        // With no host there is no camera, so the refresh does nothing and does not call Build.
        if (Camera is not { } camera) return;
        var generation = camera.WriteGeneration;
        try
        {
            if (_modelText is null)
            {
                // The model is read only while _modelText is null; a non-cancellation failure
                // leaves it null, so the read is retried on the next refresh.
                try { (_modelText, _model) = await camera.ReadModelAsync(ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            var next = await camera.ReadAsync(_model, _state, ct).ConfigureAwait(false);
            // The read result replaces _state only when WriteGeneration did not change during the
            // read and is even; otherwise the locally applied values stay until a later refresh.
            // The link is marked Connected in either case.
            if (generation == camera.WriteGeneration && generation % 2 == 0) _state = next;
            _link = BirdDogLink.Connected;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { _link = BirdDogLink.Failed; }
        Build();
    }

    /// <summary>Applies the local value right away (when given), queues the write to the camera, and re-renders.</summary>
    private void Write(string key, BirdDogWrite write, Func<BirdDogState, BirdDogState>? local = null)
    {
        // The local value is applied before Build so the control shows the new value without
        // waiting for the camera.
        if (local is not null) _state = local(_state);
        Camera?.QueueWrite(key, write);
        Build();
    }

    /// <summary>
    /// Uses the invariant culture so picker ids round-trip through the int.Parse in Steps.
    /// </summary>
    private static string N(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Selects the current value only when it matches a step id; with step ids 0, 1, 2 and a
    /// current value of 5, the picker shows with no selection. It is hidden when the value is
    /// unknown or the model has no steps.
    /// </summary>
    private BrandPicker Steps(string id, string label, IReadOnlyList<BirdDogStep> steps, int? current, Action<int> set) =>
        new(id, label, [.. steps.Select(s => new BrandChoice(N(s.Id), s.Label))],
            current is { } c && steps.Any(s => s.Id == c) ? N(c) : null, v => set(int.Parse(v, System.Globalization.CultureInfo.InvariantCulture)))
        { Visible = current is not null && steps.Count > 0 };

    /// <summary>
    /// A null value places the slider at range.Lower but hides it. The slider's double value is
    /// cast to int, which truncates it.
    /// </summary>
    private BrandSlider Range(string id, string label, IntRange range, int? value, int step, Func<int, string> text, Action<int> set) =>
        new(id, label, range.Lower, range.Upper, step, value ?? range.Lower, text(value ?? range.Lower), v => set((int)v))
        { Visible = value is not null };

    private void Build()
    {
        // Without a host the panel is cleared rather than showing stale sections.
        if (_ctx.Host is not { } host) { StatusNote = ""; Sections = Array.Empty<BrandSection>(); return; }
        var s = _state;
        StatusNote = _link == BirdDogLink.Failed ? PtzText.Get("Not responding") : "";

        var sections = new List<BrandSection>();
        var info = new List<BrandControl>();
        if (s.HostName is { Length: > 0 } name) info.Add(new BrandReadout("name", PtzText.Get("Name"), name));
        if (s.Firmware is { Length: > 0 } fw) info.Add(new BrandReadout("firmware", PtzText.Get("Firmware"), fw));
        // This section is titled with the panel Title and is shown in every link state, from the
        // last known state.
        if (info.Count > 0) sections.Add(new BrandSection(Title, info));

        // Adjustable controls appear only while connected; in Probing or Failed only the info
        // section remains.
        if (_link == BirdDogLink.Connected)
        {
            if (_model is { } model)
            {
                // Exposure
                var exposure = new List<BrandControl>();
                var modes = BirdDogModelInfo.ExposureModes(model);
                if (modes.Count > 0 && s.ExposureMode is not null)
                    exposure.Add(new BrandPicker("exposure", PtzText.Get("Mode"), [.. modes.Select(x => new BrandChoice(x, x))], s.ExposureMode,
                        v => Write("exposure", BirdDogCamera.ExposureMode(v), x => x with { ExposureMode = v })));
                exposure.Add(Steps("iris", PtzText.Get("Iris"), BirdDogModelInfo.IrisSteps(model), s.Iris, v =>
                    Write("iris", BirdDogCamera.Iris(v), x => x with { Iris = v })));
                exposure.Add(Steps("gain", PtzText.Get("Gain"), BirdDogModelInfo.GainSteps(model), s.Gain, v =>
                    Write("gain", BirdDogCamera.Gain(v), x => x with { Gain = v })));
                // The shutter steps depend on the frame rate; a null list becomes empty, which
                // hides the picker.
                exposure.Add(Steps("shutter", PtzText.Get("Shutter"), BirdDogModelInfo.ShutterSteps(model, s.FrameRate) ?? [], s.Shutter, v =>
                    Write("shutter", BirdDogCamera.Shutter(v), x => x with { Shutter = v })));
                if (s.ExposureCompEnabled is { } comp)
                {
                    exposure.Add(new BrandToggle("expcomp", PtzText.Get("Exposure Comp"), comp, on =>
                        Write("expcomp", BirdDogCamera.ExposureCompEnabled(on), x => x with { ExposureCompEnabled = on })));
                    // The level slider is added only while exposure compensation is on.
                    if (comp)
                        exposure.Add(Range("explevel", PtzText.Get("Level"), BirdDogModelInfo.ExposureCompRange(model), s.ExposureCompLevel, 1, N, v =>
                            Write("explevel", BirdDogCamera.ExposureCompLevel(v), x => x with { ExposureCompLevel = v })));
                }
                // The Exposure section is added whenever the model is known, even if all its
                // controls are hidden.
                sections.Add(new BrandSection(PtzText.Get("Exposure"), exposure));

                // White balance
                if (s.WhiteBalanceMode is { } wb)
                {
                    var whiteBalance = new List<BrandControl>
                    {
                        new BrandPicker("wb", PtzText.Get("Mode"),
                            [.. BirdDogModelInfo.WhiteBalanceModes(model).Select(x => new BrandChoice(x.Value, PtzText.Get(x.Title)))], wb,
                            v => Write("wb", BirdDogCamera.WhiteBalanceMode(v), x => x with { WhiteBalanceMode = v }))
                    };
                    if (BirdDogModelInfo.ColorTemperatureRange(model) is { } kelvin)
                        whiteBalance.Add(Range("colortemp", PtzText.Get("Color Temperature"), kelvin, s.ColorTemperature, 100, v => $"{v} K",
                            v => Write("colortemp", BirdDogCamera.ColorTemperature(v), x => x with { ColorTemperature = v })));
                    // The firmware major version is captured for the red and blue gain writes,
                    // which take it as an argument.
                    var major = s.FirmwareMajor;
                    whiteBalance.Add(Range("redgain", PtzText.Get("Red Gain"), new IntRange(0, 255), s.RedGain, 1, N, v =>
                        Write("redgain", BirdDogCamera.RedGain(v, major), x => x with { RedGain = v })));
                    whiteBalance.Add(Range("bluegain", PtzText.Get("Blue Gain"), new IntRange(0, 255), s.BlueGain, 1, N, v =>
                        Write("bluegain", BirdDogCamera.BlueGain(v, major), x => x with { BlueGain = v })));
                    // The One Push button is offered only when the firmware major version is 6.
                    if (major == 6)
                        whiteBalance.Add(new BrandButton("onepush", PtzText.Get("One Push"), "", () => Write("onepush", BirdDogCamera.OnePush)));
                    sections.Add(new BrandSection(PtzText.Get("White Balance"), whiteBalance));
                }

                // Picture
                var picture = new List<BrandControl>();
                // The model and the firmware major version select both the brightness range and
                // the endpoint its write uses.
                if (BirdDogModelInfo.Brightness(model, s.FirmwareMajor) is { } brightness)
                    picture.Add(Range("brightness", PtzText.Get("Brightness"), brightness.Range, s.Brightness, 1, N,
                        v => Write("brightness", BirdDogCamera.Brightness(v, brightness.Endpoint), x => x with { Brightness = v })));
                if (BirdDogModelInfo.ContrastRange(model) is { } contrast)
                    picture.Add(Range("contrast", PtzText.Get("Contrast"), contrast, s.Contrast, 1, N,
                        v => Write("contrast", BirdDogCamera.Contrast(v), x => x with { Contrast = v })));
                if (BirdDogModelInfo.SaturationRange(model) is { } saturation)
                    picture.Add(Range("saturation", PtzText.Get("Saturation"), saturation, s.Saturation, 1, N,
                        v => Write("saturation", BirdDogCamera.Saturation(v), x => x with { Saturation = v })));
                if (BirdDogModelInfo.SharpnessRange(model) is { } sharpness)
                    picture.Add(Range("sharpness", PtzText.Get("Sharpness"), sharpness, s.Sharpness, 1, N,
                        v => Write("sharpness", BirdDogCamera.Sharpness(v), x => x with { Sharpness = v })));
                // Picture is left out entirely when the model has no picture ranges.
                if (picture.Count > 0) sections.Add(new BrandSection(PtzText.Get("Picture"), picture));

                // Tally
                if (BirdDogModelInfo.TallyKind(model) is { } tallyKind)
                {
                    var tally = new List<BrandControl>();
                    // The two tally kinds show different controls. EncodeMode shows one toggle,
                    // and Onboard shows a toggle plus an idle-light picker. Both toggles use the
                    // id "tally" but never appear together.
                    if (tallyKind == BirdDogTallyKind.EncodeMode && s.TallyModeOn is { } on)
                        tally.Add(new BrandToggle("tally", PtzText.Get("Tally Light"), on, v => Write("tally", BirdDogCamera.TallyMode(v), x => x with { TallyModeOn = v })));
                    if (tallyKind == BirdDogTallyKind.Onboard)
                    {
                        if (s.OnboardTallyOn is { } onboard)
                            tally.Add(new BrandToggle("tally", PtzText.Get("Tally Light"), onboard, v =>
                                Write("tally", BirdDogCamera.OnboardTally(v), x => x with { OnboardTallyOn = v })));
                        if (s.TallyRestWhite is { } rest)
                            tally.Add(new BrandPicker("idle", PtzText.Get("Idle Light"),
                                [new BrandChoice("true", PtzText.Get("White")), new BrandChoice("false", PtzText.Get("Off"))],
                                rest ? "true" : "false", v => Write("idle", BirdDogCamera.TallyRest(v == "true"),
                                    x => x with { TallyRestWhite = v == "true" })));
                    }
                    if (tally.Count > 0) sections.Add(new BrandSection(PtzText.Get("Tally"), tally));
                }
            }
            else
            {
                // An unrecognised model gets a note in place of controls, though the NDI section
                // can still follow.
                sections.Add(new BrandSection(PtzText.Get("Exposure"),
                    [new BrandNote("nomodel", PtzText.Get("This BirdDog model has no controls here yet"), false)]));
            }

            // NDI
            if (s.NdiAudioAnalog is { } analog)
                sections.Add(new BrandSection(PtzText.Get("NDI"),
                    [new BrandPicker("ndiaudio", PtzText.Get("NDI Audio"),
                        [new BrandChoice("analog", PtzText.Get("Analog")), new BrandChoice("mute", PtzText.Get("Mute"))],
                        analog ? "analog" : "mute", v => Write("ndiaudio", BirdDogCamera.NdiAudio(v == "analog"), x => x with { NdiAudioAnalog = v == "analog" }))]));
        }

        Sections = sections;
    }

    public override void Dispose()
    {
        base.Dispose();
        // Queued writes are cancelled only if a camera client was ever created.
        _camera?.CancelWrites();
    }
}
