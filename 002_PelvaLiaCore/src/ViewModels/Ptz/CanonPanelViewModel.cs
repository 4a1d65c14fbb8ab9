/*
 * Turns the last reading of a Canon camera into sections of panel controls, and turns edits to
 * those controls back into camera requests. RefreshAsync reads the camera's info and tracking
 * settings, then calls Build, which rebuilds every section from the cached `_info` and
 * `_tracking`. Most control callbacks go through Send, which applies the queries to the cached
 * info, queues them on the camera and rebuilds at once. Tracking and standby changes instead call
 * the camera directly and start a refresh. Requested tally states live in `_programOn` and
 * `_previewOn` until the next refresh clears them.
 */
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// The Canon model's controls, laid out the way its own panel is — read from the
/// camera, changed through one cgi request, the firmware's own answer read back.
/// </summary>
public sealed class CanonPanelViewModel : BrandPanelViewModel
{
    /// <summary>
    /// Supplies the source id, the refresh interval and the HTTP client used to reach the camera.
    /// </summary>
    private readonly BrandContext _ctx;
    /// <summary>
    /// Created lazily by the Camera property; it stays null while the context has no Canon client.
    /// </summary>
    private CanonCamera? _camera;

    /// <summary>
    /// The last successful reading. A failed refresh does not clear it, so controls built from an
    /// older answer stay on screen.
    /// </summary>
    private CanonInfo? _info;
    private CanonTrackingConfig? _tracking;
    /// <summary>
    /// `_read` becomes true after the first refresh attempt, and `_answered` records whether that
    /// attempt got info back. Together they let Build tell "still reading" apart from "did not
    /// answer".
    /// </summary>
    private bool _answered;
    private bool _read;

    //  What we asked for, until the camera's answer reads back.
    private bool? _programOn, _previewOn;

    /// <summary>
    /// Build runs here so the panel shows the reading note straight away, since `_read` is still
    /// false.
    /// </summary>
    public CanonPanelViewModel(BrandContext ctx) : base(ctx.SourceId)
    {
        _ctx = ctx;
        Build();
    }

    public override string Title => _info?.ModelType ?? "Canon";

    protected override double RefreshSeconds => _ctx.RefreshSeconds;

    /// <summary>
    /// If Client returns null, `_camera` stays null and the lookup is tried again on the next
    /// access.
    /// </summary>
    private CanonCamera? Camera
        => _camera ??= _ctx.Client(PtzBrand.Canon) is { } http ? new(http) : null;

    /// <summary>
    /// Null until a model type string has been read; later code then falls back to the camera's own
    /// lists or to defaults.
    /// </summary>
    private CanonSeries? Series => _info?.ModelType is { } name
        ? CanonSeriesInfo.FromTypeString(name)
        : null;

    // ── The feedback loop ──

    public override async Task RefreshAsync(CancellationToken ct = default)
    {
        // With no client the refresh returns early, `_read` stays false, and the note keeps saying
        // the camera is being read.
        if (Camera is not { } camera) { return; }

        CanonInfo? info = null;
        // Any failure other than cancellation counts as no answer. A cancellation propagates, so
        // Build is skipped.
        try { info = await camera.ReadInfoAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }

        _read = true;
        _answered = info is not null;
        // Requested tally states are dropped on every refresh, even a failed one, so the
        // firmware's report wins from then on.
        _programOn = _previewOn = null;
        if (info is not null)
        {
            _info = info;
            try
            {
                // Tracking is read only after the info read succeeds.
                var tracking = await camera.ReadTrackingAsync(ct).ConfigureAwait(false);
                _tracking = tracking ?? _tracking;   // keep the last reading on a failure
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        Build();
    }

    private void Send(params string[] queries)
    {
        if (Camera is not { } camera) { return; }
        foreach (var query in queries) { _info?.Apply(query); }   // see what we set, before the next poll answers
        // The queries are queued rather than awaited. The next poll brings back the camera's
        // actual values.
        camera.Queue(queries);
        Build();
    }

    /// <summary>
    /// Iris values are hundredths of an f-number. For example, 400 gives "f4" and 280 gives "f2.8".
    /// </summary>
    private static string FNumber(int hundredths)
        => hundredths % 100 == 0
            ? $"f{hundredths / 100}"
            : $"f{hundredths / 100.0:0.0}";

    private static string Dash(string? v) => string.IsNullOrEmpty(v) ? "—" : v;

    /// <summary>Each control sits where its model's own panel keeps it.</summary>
    private void Build()
    {
        if (_info is not { } info)
        {
            // The failure message appears only after a completed attempt that got no info back.
            StatusNote = _read && !_answered
                ? PtzText.Get("The camera did not answer. Check its address and login.")
                : PtzText.Get("Reading the camera…");
            Sections = Array.Empty<BrandSection>();
            return;
        }
        StatusNote = "";
        var series = Series;

        // The camera reads what it is; it does not expose the values to let
        // you set them here.
        List<BrandControl> camera =
        [
            new BrandReadout("zoom", PtzText.Get("Zoom"), Dash(info.Zoom.HasValue ? $"{info.Zoom}" : null)),
            new BrandReadout("focus", PtzText.Get("Focus"), Dash(info.FocusValue.HasValue ? $"{info.FocusValue}" : null)),
            new BrandReadout("preset", PtzText.Get("Preset"), Dash(info.LastPreset.HasValue ? $"{info.LastPreset}" : null)),
        ];

        // ── Exposure ──
        List<BrandControl> exposure = [];
        // May be null. The mode picker then has no selection, and the shutter, iris and gain
        // controls are left out.
        var modes = CanonEnums.ExposureFrom(info.ExposureShooting, info.ExposureMode);
        var reported = info.ExposureList;
        // A model whose series is unknown is assumed to support Tv and Av.
        var hasTvAv = series is { } s ? CanonSeriesInfo.HasTvAv(s) : true;
        var offered = new List<(CanonExposure Exposure, string Label)>
        {
            (CanonExposure.FullAuto, PtzText.Get("Full Auto")),
            (CanonExposure.Program,  "P"),
        };
        // A non-empty list reported by the camera overrides the series table.
        if (reported.Count > 0 ? reported.Contains("tv") : hasTvAv)
        { offered.Add((CanonExposure.Tv, "Tv")); }
        if (reported.Count > 0 ? reported.Contains("av") : hasTvAv)
        { offered.Add((CanonExposure.Av, "Av")); }
        offered.Add((CanonExposure.Manual, PtzText.Get("Manual")));

        // Each choice id is the enum name, which the callback parses back into the value.
        exposure.Add(new BrandPicker("exposure", PtzText.Get("Mode"),
            offered.Select(m => new BrandChoice(m.Exposure.ToString(), m.Label)).ToList(), modes?.ToString(),
            v => Send(CanonCamera.ExposureQueries(Enum.Parse<CanonExposure>(v)).ToArray())));

        if (modes is not (null or CanonExposure.FullAuto))
        {
            // Entries that are not integers are dropped. If none remain, the built-in denominators
            // are used.
            var shutters = info.ShutterList
                .Select(s => int.TryParse(s, out var d) ? d : (int?)null)
                .OfType<int>().ToList();
            if (shutters.Count == 0) { shutters = CanonCamera.ShutterDenominators.ToList(); }

            // The reported shutter is snapped to the nearest offered denominator so the picker can
            // show it as selected.
            var shutter = info.ShutterMode == "auto"
                ? "auto"
                : (int.TryParse(info.Shutter, out var denom)
                    ? CanonCamera.Nearest(denom, shutters)?.ToString() : null);
            exposure.Add(new BrandPicker("shutter", PtzText.Get("Shutter"),
                new List<BrandChoice> { new("auto", PtzText.Get("Auto")) }
                    .Concat(shutters.Select(d => new BrandChoice(d.ToString(), $"1/{d}"))).ToList(), shutter,
                v => Send(CanonCamera.ShutterQueries(v == "auto" ? null : int.Parse(v)).ToArray())));

            var irises = info.IrisList
                .Select(s => int.TryParse(s, out var i) ? i : (int?)null)
                .OfType<int>().ToList();
            if (irises.Count == 0) { irises = CanonCamera.IrisValues.ToList(); }
            // Sorted with the largest value first, so the menu runs from the highest f-number
            // down.
            irises = irises.OrderByDescending(i => i).ToList();

            var iris = info.IrisMode == "auto"
                ? "auto"
                : (int.TryParse(info.Iris, out var num)
                    ? CanonCamera.Nearest(num, irises)?.ToString() : null);
            exposure.Add(new BrandPicker("iris", PtzText.Get("Iris"),
                new List<BrandChoice> { new("auto", PtzText.Get("Auto")) }
                    .Concat(irises.Select(i => new BrandChoice(i.ToString(), FNumber(i)))).ToList(), iris,
                v => Send(CanonCamera.IrisQueries(v == "auto" ? null : int.Parse(v)).ToArray())));

            // The series table takes precedence over the ceiling the camera reports, and 360
            // tenths is the last fallback. With 360 the list runs 0, 5, …, 360 (73 steps),
            // labelled "0.0 dB" to "36.0 dB".
            var maxGain = series is { } gainSeries
                ? CanonSeriesInfo.MaxGainTenths(gainSeries)
                : info.MaxGainTenths ?? 360;
            var gains = Enumerable.Range(0, maxGain / 5 + 1).Select(i => i * 5).ToList();
            // The current gain snaps to the closest step, and a tie keeps the lower one. For
            // example, 12 gives 10.
            var gain = info.GainMode == "auto"
                ? "auto"
                : (int.TryParse(info.Gain, out var g)
                    ? $"{gains.OrderBy(x => Math.Abs(x - g)).First()}" : null);
            exposure.Add(new BrandPicker("gain", PtzText.Get("Gain"),
                new List<BrandChoice> { new("auto", PtzText.Get("Auto")) }
                    .Concat(gains.Select(x => new BrandChoice(x.ToString(), $"{x / 10.0:0.0} dB"))).ToList(),
                gain, v => Send(CanonCamera.GainQueries(v == "auto" ? null : int.Parse(v)).ToArray())));
        }

        // ND controls appear only when the model's series is known.
        if (series is { } model)
        {
            // On these models the filter itself is only shown. What can be set is whether ND runs
            // in assist or fixed mode.
            if (CanonSeriesInfo.NdIsReadOnly(model))
            {
                exposure.Add(new BrandPicker("ndmode", PtzText.Get("ND Mode"),
                    new List<BrandChoice>
                    {
                        new("assist", PtzText.Get("Assist")),
                        new("fixed", PtzText.Get("Fixed")),
                    }, info.NdMode,
                    v => Send(CanonCamera.NdModeQuery(v))));
                exposure.Add(new BrandReadout("nd", PtzText.Get("ND Filter"), NdLabel(info.NdFilter)));
            }
            else
            {
                exposure.Add(new BrandPicker("nd", PtzText.Get("ND Filter"),
                    CanonSeriesInfo.NdChoices(model).Select(c => new BrandChoice(c, NdLabel(c))).ToList(), info.NdFilter,
                    v => Send(CanonCamera.NdFilterQuery(v))));
            }
        }

        // ── White Balance ──
        var wbOrder = new[]
        {
            (CanonWhiteBalance.Auto,   PtzText.Get("Auto")),
            (CanonWhiteBalance.Manual, PtzText.Get("Manual")),
            (CanonWhiteBalance.WbA,    "WB A"),
            (CanonWhiteBalance.WbB,    "WB B"),
            (CanonWhiteBalance.Daylight, PtzText.Get("Daylight")),
            (CanonWhiteBalance.Tungsten, PtzText.Get("Tungsten")),
            (CanonWhiteBalance.Kelvin,   PtzText.Get("Kelvin")),
        };

        var wbList = info.WhiteBalanceList;
        // An empty list from the camera means every mode in wbOrder is offered.
        var wbAvailable = wbOrder
            .Where(m => wbList.Count == 0 || wbList.Contains(CanonEnums.RawValue(m.Item1))).ToList();

        // A mode is selected only when the raw value matches a known mode; otherwise the picker
        // shows nothing selected.
        List<BrandControl> wb = new()
        {
            new BrandPicker("wb", PtzText.Get("Mode"),
                wbAvailable.Select(m => new BrandChoice(m.Item1.ToString(), m.Item2)).ToList(),
                info.WhiteBalance is not null && wbOrder.Any(m => CanonEnums.RawValue(m.Item1) == info.WhiteBalance)
                    ? wbOrder.First(m => CanonEnums.RawValue(m.Item1) == info.WhiteBalance).Item1.ToString()
                    : null,
                v => Send(CanonCamera.WhiteBalanceQuery(Enum.Parse<CanonWhiteBalance>(v)))),
        };

        // The slider moves over list positions, not kelvin values, and the callback maps the
        // position back into the list.
        if (info.WhiteBalance == "kelvin")
        {
            var kelvins = info.KelvinList
                .Select(k => int.TryParse(k, out var t) ? t : (int?)null)
                .OfType<int>().ToList();
            if (kelvins.Count == 0) { kelvins = CanonCamera.KelvinValues.ToList(); }
            // A missing reading is treated as 5600. If Nearest gives nothing, the first listed
            // temperature is used.
            var current = CanonCamera.Nearest(info.Kelvin ?? 5600, kelvins) ?? kelvins[0];
            wb.Add(new BrandSlider("kelvin", PtzText.Get("Color Temperature"), 0, kelvins.Count - 1, 1,
                kelvins.IndexOf(current), $"{current} K",
                v => Send(CanonCamera.KelvinQuery(kelvins[(int)v]))));
        }

        // ── Focus ──
        var auto = info.FocusMode != "manual";
        // Any focus mode other than "manual", including none at all, counts as auto.
        List<BrandControl> focus =
        [
            new BrandToggle("af", PtzText.Get("Auto Focus"), auto, v => Send(CanonCamera.FocusModeQuery(v))),
        ];
        if (!auto)
        {
            // One-shot AF exists only while AF is off.
            focus.Add(new BrandButton("oneshot", PtzText.Get("One-Shot AF"), "\uE7B3",
                () => Send("c.1.focus.action=one_shot")));
        }
        else if (info.FocusDetect is { } detect)
        {
            // Offered only while AF is on and the camera reports a detection value.
            focus.Add(new BrandPicker("detect", PtzText.Get("Face Detection"),
                new List<BrandChoice>
                {
                    new("off", PtzText.Get("Off")),
                    new("faceonly", PtzText.Get("Face Only")),
                    new("facecatch", PtzText.Get("Face Catch")),
                }, detect,
                v => Send(CanonCamera.FocusDetectQuery(v))));
        }

        // The sections always appear in this order, with the tracking and camera sections appended
        // after them.
        List<BrandSection> sections =
        [
            new(info.ModelType ?? "Canon", camera),
            new(PtzText.Get("Exposure"), exposure),
            new(PtzText.Get("White Balance"), wb),
            new(PtzText.Get("Focus"), focus),
        ];

        // ── Auto Tracking ──
        if (_tracking is { } track)
        {
            // Shown only once a tracking reading has succeeded. Each change goes straight to the
            // camera and a refresh follows, with no local update first.
            sections.Add(new(PtzText.Get("Auto Tracking"), new BrandControl[]
            {
                new BrandToggle("track", PtzText.Get("Tracking"), track.TrackingEnable,
                    v => SetTracking("tracking_enable", v ? 1 : 0)),
                new BrandToggle("autozoom", PtzText.Get("Auto Zoom"), track.AutoZoomEnable,
                    v => SetTracking("autozoom_enable", v ? 1 : 0)),
                new BrandToggle("target", PtzText.Get("Auto Select Target"), track.TargetSelection,
                    v => SetTracking("target_selection", v ? 1 : 0)),
                new BrandToggle("tilt", PtzText.Get("Fix Tilt"), track.TiltFixed,
                    v => SetTracking("tilt_fixed", v ? 1 : 0)),
                new BrandSlider("sens", PtzText.Get("Sensitivity"), 1, 10, 1,
                    track.Sensitivity, $"{track.Sensitivity}",
                    v => SetTracking("sensitivity", (int)v)),
            }));
        }

        // ── Camera ──
        // Tally: what the firmware itself reports. Until it reads back, what we
        // asked for.
        bool program = _programOn ?? (info.TallyOn && info.TallyMode == "program");
        // A role counts as lit only when tally is on and the mode names that role, unless a
        // request is still pending.
        bool preview = _previewOn ?? (info.TallyOn && info.TallyMode == "preview");

        // Each toggle passes its own new value and the other role's current value, so both pending
        // states are recorded.
        sections.Add(new(PtzText.Get("Camera"), new BrandControl[]
        {
            new BrandToggle("tallyProgram", PtzText.Get("Program Tally"), program,
                v => SetTally(CanonTally.Program, v, program: v, preview: preview)),
            new BrandToggle("tallyPreview", PtzText.Get("Preview Tally"), preview,
                v => SetTally(CanonTally.Preview, v, program: program, preview: v)),
            !info.IsStandby
                ? new BrandButton("standby", PtzText.Get("Standby"), "\uE7E8", () =>
                {
                    // Neither the standby call nor the refresh is awaited. The refresh then
                    // rebuilds the panel, so the button flips only once the camera reports the new
                    // state.
                    Camera?.SetStandbyAsync(true);    // put the head to sleep
                    _ = RefreshAsync();
                })
                  {
                      // The confirmation appears only for entering standby, because waking needs
                      // none.
                      Confirm = new BrandConfirmation(
                          PtzText.Get("Put this camera in standby?"),
                          PtzText.Get("The camera stops sending video until it is woken again."),
                          PtzText.Get("Standby"), Destructive: true),
                  }
                : new BrandButton("wake", PtzText.Get("Wake"), "\uE7E8", () =>
                {
                    Camera?.SetStandbyAsync(false);   // wake it
                    _ = RefreshAsync();
                }),
        }));

        // Sections is assigned once, after every list is complete.
        Sections = sections;
    }

    private void SetTracking(string key, int value)
    {
        // The call is not awaited. The refresh that follows reads the tracking settings back.
        Camera?.SetTrackingAsync(key, value);
        _ = RefreshAsync();
    }

    private void SetTally(CanonTally role, bool on, bool program, bool preview)
    {
        // These pending states win over the firmware's report in Build until the next refresh.
        _programOn = program;
        _previewOn = preview;

        // Switching one role off while the other is on sends the other one on.
        var other = role == CanonTally.Program ? CanonTally.Preview : CanonTally.Program;
        // This is true when the other role is currently on. For example, if program and preview
        // are both lit and program is switched off, the request sent turns preview on, not program
        // off. If only program is lit, switching it off sends program off.
        var turningOffOne = role == CanonTally.Program ? preview : program;

        Send(on
            ? CanonCamera.TallyQuery(role, true)
            : turningOffOne ? CanonCamera.TallyQuery(other, true) : CanonCamera.TallyQuery(role, false));
    }

    /// <summary>An ND filter is labelled as the light it lets through.</summary>
    private static string NdLabel(string? value) => value switch
    {
        null => "—",
        "0" => PtzText.Get("Off"),
        "1" => PtzText.Get("On"),
        "400" => "1/4",
        "1600" => "1/16",
        "6400" => "1/64",
        _ => value,
    };
}
