/*
 * Builds a JVC camera's control panel as sections of pickers, toggles, steppers, readouts and
 * buttons from the last status read off the camera. The camera client is created on first use from
 * the context's host, port and credentials, and kept until Dispose. RefreshAsync reads the status,
 * and the model name once, records whether the read failed, and rebuilds the sections. Each
 * control's action sends its command on a background task and then refreshes, so the panel shows
 * what the camera reports after the change. Tracking mode is remembered locally because it is
 * never read back; tally is also remembered locally, as a fallback for when the camera does not
 * report it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// JVC: picture and studio state read straight off the camera, so this matches a dedicated operator panel
/// rather than catalogue guesswork.
/// </summary>
public sealed partial class JvcPanelViewModel : BrandPanelViewModel
{
    /// <summary>
    /// Supplies the host, port, credentials, timeout, refresh interval and source id.
    /// </summary>
    private readonly BrandContext _ctx;

    /// <summary>
    /// Created on first access to Camera, then closed and cleared in Dispose.
    /// </summary>
    private JvcCamera? _camera;
    /// <summary>
    /// The last successful status read; a failed refresh leaves it in place, so the panel keeps its
    /// last known controls.
    /// </summary>
    private JvcStatus? _status;
    private string? _model;
    /// <summary>
    /// Set by a failed status read or failed command, and cleared by the next refresh that fully
    /// succeeds.
    /// </summary>
    private bool _failed;

    // Remembered locally: the tracking mode is never read back, and the tally only when the camera reports it.
    private JvcTrackingMode? _trackingMode;
    private JvcTally? _localTally;

    public JvcPanelViewModel(BrandContext ctx) : base(ctx.SourceId)
    {
        _ctx = ctx;
        Build();
    }

    /// <summary>
    /// Falls back to plain "JVC" while the model is unknown or empty.
    /// </summary>
    public override string Title => _model is { Length: > 0 } ? $"JVC {_model}" : "JVC";
    protected override double RefreshSeconds => _ctx.RefreshSeconds;

    private JvcCamera? Camera
    {
        get
        {
            if (_camera != null) return _camera;
            var host = _ctx.Host;
            // With no host there is no client, and every caller then returns without doing
            // anything.
            if (host == null) return null;
            // Uses the camera's default credentials when the context gives none.
            var credentials = _ctx.Credentials ?? JvcCamera.DefaultCredentials;
            var target = new BrandCameraTarget(host, _ctx.Port(PtzBrand.Jvc), credentials);
            return _camera = new JvcCamera(BrandHub.JvcHttp(target, credentials, _ctx.Timeout));
        }
    }

    public override async Task RefreshAsync(CancellationToken ct = default)
    {
        var camera = Camera;
        if (camera == null) return;
        try
        {
            _status = await camera.StatusAsync(ct).ConfigureAwait(false);
            // The model is read once.
            if (_model == null)
            {
                // If this call throws, the status fetched above is kept but the panel is marked
                // failed; the model is asked for again on the next refresh.
                var info = await camera.SendAsync(JvcCommand.SystemInfo, ct).ConfigureAwait(false);
                _model = BrandJson.AsString(info.Data["Model"]);
            }
            _failed = false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates and skips Build; any other error only sets the "Not
            // connected" note.
            _failed = true;
        }
        Build();
    }

    private void Command(JvcCommand command)
    {
        var camera = Camera;
        if (camera == null) return;
        // Runs on the thread pool so a control does not wait on the network. A failed send sets
        // _failed, but the refresh that follows clears it again if the status read succeeds.
        _ = Task.Run(async () =>
        {
            try { await camera.SendAsync(command).ConfigureAwait(false); }
            catch (Exception) { _failed = true; }
            await RefreshAsync().ConfigureAwait(false);
        });
    }

    /// <summary>All of the panel's pickers speak one shape, so the C# enum is the single source of truth for both
    /// what is offered and what a raw reply means.</summary>
    private BrandPicker Mode<T>(string id, string label,
        IEnumerable<(T Mode, string Label)> options, string? selected, Action<T> set,
        string? unknown = null)
        where T : struct, Enum
    {
        // Each choice's id is the enum member's name, so the picked id parses straight back to the
        // enum; selected must therefore be a member name, which Match and the local fields
        // provide.
        var choices = options.ToList();
        return new BrandPicker(id, label, choices.Select(o => new BrandChoice(o.Mode.ToString(), o.Label)).ToList(),
            selected, v => set(Enum.Parse<T>(v)))
        { Unknown = unknown ?? PtzText.Get("Not set") };
    }

    /// <summary>
    /// Returns the name of the first enum member whose raw value equals the camera's string, or
    /// null when raw is null or nothing matches.
    /// </summary>
    private static string? Match<T>(string? raw, Func<T, string> rawOf) where T : struct, Enum =>
        raw == null ? null : Enum.GetValues<T>().Where(v => rawOf(v) == raw).Select(v => v.ToString()).FirstOrDefault();

    private void Build()
    {
        // Without a host there is no note and no sections at all, not even "Not connected".
        if (_ctx.Host == null) { StatusNote = ""; Sections = Array.Empty<BrandSection>(); return; }
        StatusNote = _failed ? PtzText.Get("Not connected") : "";

        // Before any status arrives the panel has no controls, though the note can still show a
        // failed connection.
        if (_status is not { } s) { Sections = Array.Empty<BrandSection>(); return; }
        var sections = new List<BrandSection>();

        // Added only when the status carries tracking information. Picking a mode stores it
        // locally, sends it and rebuilds at once, so the picker shows the choice before the
        // follow-up refresh.
        if (s.Tracking != null)
            sections.Add(new BrandSection(PtzText.Get("Auto Tracking"),
            [
                new BrandToggle("tracking", PtzText.Get("Tracking"), s.IsTracking, on => Command(JvcCommand.Tracking(on))),
                Mode("trackmode", PtzText.Get("Mode"),
                    [
                        (JvcTrackingMode.Standard, PtzText.Get("Standard")),
                        (JvcTrackingMode.Stage, PtzText.Get("Stage")),
                        (JvcTrackingMode.Area, PtzText.Get("Area")),
                        (JvcTrackingMode.WideArea, PtzText.Get("Wide Area")),
                        (JvcTrackingMode.FineAdjustment, PtzText.Get("Fine Adjustment")),
                    ],
                    _trackingMode?.ToString(),
                    m => { _trackingMode = m; Command(JvcCommand.TrackingModeCommand(m)); Build(); }),
            ]));

        // Steppers show "—" when the camera reports no value.
        sections.Add(new BrandSection(PtzText.Get("Exposure"),
        [
            Mode("exposure", PtzText.Get("Mode"), [
                (JvcExposureMode.Auto, PtzText.Get("Auto")),
                (JvcExposureMode.Manual, PtzText.Get("Manual")),
                (JvcExposureMode.IrisPriority, PtzText.Get("Iris Priority")),
                (JvcExposureMode.ShutterPriority, PtzText.Get("Shutter Priority")),
            ], Match<JvcExposureMode>(s.Exposure, JvcEnums.RawValue),
                m => Command(JvcCommand.Exposure(m))),
            new BrandStepper("iris", PtzText.Get("Iris"), s.Iris.Value ?? "—",
                () => Command(JvcCommand.Iris(false)), () => Command(JvcCommand.Iris(true))),
            new BrandStepper("gain", PtzText.Get("Gain"), s.Gain.Value ?? "—",
                () => Command(JvcCommand.Gain(false)), () => Command(JvcCommand.Gain(true))),
            // JVC shutter steps run the other way up.
            new BrandStepper("shutter", PtzText.Get("Shutter"), s.Shutter.Value ?? "—",
                () => Command(JvcCommand.Shutter(true)), () => Command(JvcCommand.Shutter(false))),
        ]));

        var wb = new List<BrandControl>
        {
            Mode("wb", PtzText.Get("Mode"), [
                (JvcWhiteBalanceMode.Auto, PtzText.Get("Auto")),
                (JvcWhiteBalanceMode.Indoor, PtzText.Get("Indoor")),
                (JvcWhiteBalanceMode.Outdoor, PtzText.Get("Outdoor")),
                (JvcWhiteBalanceMode.OnePush, PtzText.Get("One Push")),
                (JvcWhiteBalanceMode.Manual, PtzText.Get("Manual")),
            ], Match<JvcWhiteBalanceMode>(s.WhiteBalance.Status, JvcEnums.RawValue),
                m => Command(JvcCommand.WhiteBalance(m))),
        };
        // The readout is added only when the camera reports a non-empty value.
        if (s.WhiteBalance.Value is { Length: > 0 } value) wb.Add(new BrandReadout("wbvalue", PtzText.Get("Mode"), value));
        // Only one-push white balance takes a measurement, so only it offers one.
        if (s.WhiteBalance.Status == "OnePush")
            wb.Add(new BrandButton("measure", PtzText.Get("Measure White"), "",
                () => Command(JvcCommand.WhiteBalanceTrigger)));
        sections.Add(new BrandSection(PtzText.Get("White Balance"), wb));

        // Auto focus reads as on only when the focus status is exactly "Auto".
        sections.Add(new BrandSection(PtzText.Get("Focus"),
        [
            new BrandToggle("af", PtzText.Get("Auto Focus"), s.Focus.Status == "Auto", on => Command(JvcCommand.Focus(on))),
            new BrandButton("onepushaf", PtzText.Get("One Push Focus"), "", () => Command(JvcCommand.FocusPushAuto)),
        ]));

        // The camera's reported tally wins; the locally remembered one is used only when the
        // status has none or it matches no member.
        var tally = Match<JvcTally>(s.StudioTally, JvcEnums.RawValue) ?? _localTally?.ToString();
        var camera = new List<BrandControl>
        {
            Mode("tally", PtzText.Get("Tally"), [
                (JvcTally.Off, PtzText.Get("Off")),
                (JvcTally.Program, PtzText.Get("Program")),
                (JvcTally.Preview, PtzText.Get("Preview")),
            ], tally, t => { _localTally = t; Command(JvcCommand.StudioTally(t)); Build(); }),
            new BrandToggle("streaming", PtzText.Get("Streaming"), s.IsStreaming, on => Command(JvcCommand.Streaming(on))),
        };
        // Recording is the camera's own recorder, which a camera without one does not have.
        if (s.CanRecord)
            camera.Add(new BrandToggle("record", PtzText.Get("Record on Camera"), s.IsRecording, on => Command(JvcCommand.Recording(on))));
        sections.Add(new BrandSection(PtzText.Get("Camera"), camera));

        // The whole list is replaced in one assignment rather than edited in place.
        Sections = sections;
    }

    public override void Dispose()
    {
        base.Dispose();
        // Closed after the base class has done its own cleanup.
        _camera?.Close();
        _camera = null;
    }
}
