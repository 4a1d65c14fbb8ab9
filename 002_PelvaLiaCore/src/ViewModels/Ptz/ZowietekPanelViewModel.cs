/*
 * Builds the control panel for a Zowietek camera source. RefreshAsync reads nine kinds of device
 * state over HTTP, one after another, and stores the parsed results in fields. It then calls
 * Build, which regenerates Sections entirely from those fields. Toggles and sliders change their
 * field straight away, pass the change to Write and rebuild at once; buttons only call Write.
 * Write runs the request in the background and counts it in _writesInFlight. RefreshAsync skips
 * its work while that count is above zero, and the last write to finish starts a fresh read.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.Ptz;
using static PelvaLia.Core.Ptz.Brands.ZowietekCamera;
using Stream = PelvaLia.Core.Ptz.Brands.ZowietekCamera.Stream;

namespace PelvaLia.Core.ViewModels.Ptz;

public sealed class ZowietekPanelViewModel : BrandPanelViewModel
{
    /// <summary>
    /// Supplies the host, the HTTP client for this brand, the refresh interval and the source id.
    /// </summary>
    private readonly BrandContext _ctx;

    /// <summary>
    /// Counts writes that have been sent but have not finished. It is changed only through
    /// Interlocked in Write and is read as a plain int in RefreshAsync.
    /// </summary>
    private int _writesInFlight;

    public ZowietekPanelViewModel(BrandContext ctx) : base(ctx.SourceId)
    {
        _ctx = ctx;
        // Runs before any read. With a host set, _read is still false, so the page shows a Device
        // section reading "No signal" and a Streaming section with the "No streams configured"
        // note, and no warning.
        Build();
    }

    protected override double RoundTripFactor => 4.0;

    public override string Title => "Zowietek";
    public override bool RequiresFullLevel => false;
    protected override double RefreshSeconds => _ctx.RefreshSeconds;

    private async Task<JsonObject?> Send(
        Request request, CancellationToken ct = default)
    {
        // If the context has no client for the brand, the result is null, which is handled the
        // same way as a failed request.
        var http = _ctx.Client(PtzBrand.Zowietek);
        if (http == null) return null;
        // Any failure other than cancellation becomes null, so one bad read leaves its own field
        // null instead of aborting the whole refresh. Cancellation still propagates.
        try { return await SendAsync(http, request, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    public override async Task RefreshAsync(CancellationToken ct = default)
    {
        // A skipped refresh is deferred rather than lost, because the write that brings the
        // counter to zero calls RefreshAsync again.
        if (_ctx.Host == null || _writesInFlight > 0) return;

        // Each read is awaited before the next is sent, so a slow unit costs the sum of all nine
        // round trips. All parsing happens only after every read has returned.
        var output = await Send(GetOutputInfo, ct).ConfigureAwait(false);
        var input = await Send(GetInputSignal, ct).ConfigureAwait(false);
        var audio = await Send(GetAudio, ct).ConfigureAwait(false);
        var tally = await Send(GetTally, ct).ConfigureAwait(false);
        var ndi = await Send(GetNdiConfig, ct).ConfigureAwait(false);
        var streams = await Send(GetStreams, ct).ConfigureAwait(false);
        var tasks = await Send(GetRecordingTasks, ct).ConfigureAwait(false);
        var exposure = await Send(GetExposure, ct).ConfigureAwait(false);
        var image = await Send(GetImage, ct).ConfigureAwait(false);

        // A write may have gone out while these reads were in flight; building
        // now would reconcile the controls against a snapshot taken before that
        // write resolved.
        if (_writesInFlight > 0) return;

        // Judged on the first read rather than all of them: an optional one
        // failing must not blank the page on a unit that is answering.
        _read = true;
        // A reply that arrives but fails ParseOutputInfo also counts as unreachable.
        _reachable = output != null && ParseOutputInfo(output) != null;

        _output = output is null ? null : ParseOutputInfo(output);
        _input = input is null ? null : ParseInputSignal(input);
        _audio = audio is null ? null : ParseAudio(audio);
        _tally = tally is null ? null : ParseTally(tally);
        _ndi = ndi is null ? null : NdiOn(ndi);
        // An empty list is stored instead of null, so Build can iterate the list and check its
        // Count without a null test.
        _streams = streams is null ? Array.Empty<Stream>() : Streams(streams);
        _tasks = tasks is null ? Array.Empty<RecordingTask>() : RecordingTasks(tasks);
        _exposure = exposure is null ? null : ExposureData(exposure);
        // The raw data object is kept only from a reply that passes IsSuccess, because SetImage
        // sends it back.
        _imageData = image is not null && IsSuccess(image) ? image["data"] as JsonObject : null;
        _imageValues = _imageData is null ? null : ParseImage(_imageData);
        _bias = _exposure is null ? null : ExposureBias(_exposure);
        // The three local slider values are replaced only when image values parse. If the image
        // read fails, the previous values stay.
        if (_imageValues is { } v)
        {
            _brightness = v.Brightness;
            _contrast = v.Contrast;
            _sharpness = v.Sharpness;
        }

        Build();
    }

    // Fire and forget, then a read once the last pending write has finished.
    private void Write(Request? request)
    {
        // A request builder that returns null sends nothing, and no refresh follows.
        if (request is null) return;
        // The counter is incremented before the task starts, so a RefreshAsync already underway
        // sees the pending write when it finishes its reads.
        Interlocked.Increment(ref _writesInFlight);

        _ = Task.Run(async () =>
        {
            try { await Send(request).ConfigureAwait(false); }
            finally
            {
                // Only the decrement that reaches zero triggers a refresh. For example, three
                // quick slider moves raise the count to 3, then it falls back through 2 and 1 to
                // 0, and only the last write causes a single read.
                if (Interlocked.Decrement(ref _writesInFlight) == 0)
                    await RefreshAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Stays false until a refresh completes its reads, which keeps the "Not responding" warning
    /// hidden before the first answer.
    /// </summary>
    private bool _read;
    private bool _reachable;

    private OutputInfo? _output;
    private InputSignal? _input;
    private AudioState? _audio;
    private Tally? _tally;
    /// <summary>
    /// Null means the NDI state is unknown, so Build shows no NDI toggle.
    /// </summary>
    private bool? _ndi;
    private IReadOnlyList<Stream> _streams = Array.Empty<Stream>();
    private IReadOnlyList<RecordingTask> _tasks = Array.Empty<RecordingTask>();
    private JsonObject? _exposure;
    private ImageValues? _imageValues;
    /// Kept whole so a single adjustment can go back as the object it came
    /// from.
    private JsonObject? _imageData;
    /// <summary>
    /// Null hides the exposure slider.
    /// </summary>
    private int? _bias;

    // Held locally so a slider does not snap back to the old value between one
    // reading and the next.
    private int _brightness, _contrast, _sharpness;

    /// <summary>
    /// Formats with the invariant culture, so slider labels do not change with the user's locale.
    /// </summary>
    private static string Number(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private void Build()
    {
        // Without an address there is nothing to query, so the panel shows only the note and no
        // sections.
        if (_ctx.Host == null)
        {
            StatusNote = PtzText.Get("No camera address for this source.");
            Sections = Array.Empty<BrandSection>();
            return;
        }

        StatusNote = "";
        var sections = new List<BrandSection>();

        {
            var controls = new List<BrandControl>();
            // The warning appears only after a completed read judged the unit unreachable.
            if (_read && !_reachable)
                controls.Add(new BrandNote("down", PtzText.Get("Not responding"), IsWarning: true));

            // A unit with a signal reads, for example, "1920x1080 @ 60".
            controls.Add(new BrandReadout("input", PtzText.Get("Input"),
                _input is { HasSignal: true } i ? $"{i.Width}x{i.Height} @ {i.FrameRate}"
                                                : PtzText.Get("No signal")));
            sections.Add(new BrandSection(PtzText.Get("Device"), controls));
        }

        if (_tally is { } tally)
        {
            // The callback builds a new _tally from the tally captured in this build, sends the
            // change and rebuilds the panel.
            var controls = new List<BrandControl>
            {
                new BrandToggle("tally", PtzText.Get("Tally Light"), tally.On,
                    on => { _tally = tally with { On = on }; Write(SetTally(on)); Build(); }),
            };
            // The colour readout is shown only while the light is on and the colour string is not
            // empty.
            if (tally.On && tally.Color.Length > 0)
                controls.Add(new BrandReadout("tallycolor", PtzText.Get("Color"), tally.Color));
            sections.Add(new BrandSection(PtzText.Get("Tally"), controls));
        }

        if (_output is { } o)
            sections.Add(new BrandSection(PtzText.Get("Output"), new[]
            {
                new BrandReadout("resolution", PtzText.Get("Resolution"), o.Format),
                new BrandReadout("loopout", PtzText.Get("Loop Out"),
                    o.LoopOut ? PtzText.Get("On") : PtzText.Get("Off")),
            }));

        {
            var controls = new List<BrandControl>();

            if (_ndi is { } live)
                controls.Add(new BrandToggle("ndi", PtzText.Get("NDI"), live,
                    on => { _ndi = on; Write(SetNdi(on)); Build(); }));

            foreach (var s in _streams)
            {
                // A stream named "Main" using "RTMP" shows as "Main (RTMP)". If the protocol is
                // empty or matches the name, only the name is shown.
                string detail = s.ProtocolName.Length > 0 && s.ProtocolName != s.Name
                    ? s.Name + " (" + s.ProtocolName + ")"
                    : s.Name;
                controls.Add(new BrandReadout($"stream{s.Index}", detail,
                    s.On ? PtzText.Get("Live") : PtzText.Get("Off")));
                // A live stream gets a Stop button that asks for confirmation, and an idle stream
                // gets Start with no confirmation. The stream's state is not changed locally; it
                // updates on the refresh that follows the write.
                controls.Add(s.On
                    ? new BrandButton($"stop{s.Index}", PtzText.Get("Stop"),
                        "", () => Write(SetStream(s.Index, false)))
                    {
                        Confirm = new BrandConfirmation(
                            PtzText.Get("Stop this stream?"),
                            PtzText.Get("%@ will go offline.", s.Name),
                            PtzText.Get("Stop Stream"),
                            true),
                    }
                    : new BrandButton($"start{s.Index}", PtzText.Get("Start"),
                        "", () => Write(SetStream(s.Index, true))));
            }

            if (_streams.Count == 0)
                controls.Add(new BrandNote("nostreams", PtzText.Get("No streams configured")));

            sections.Add(new BrandSection(PtzText.Get("Streaming"), controls));
        }

        // Control ids include task.Id, so they stay distinct when there are several tasks.
        if (_tasks.Count > 0)
        {
            var controls = new List<BrandControl>();
            foreach (var task in _tasks)
            {
                // An active or paused task gets three controls: a readout, Pause or Resume, and
                // Stop. An idle task gets a readout with an empty value and a Record button.
                if (task.IsRecording || task.IsPaused)
                {
                    controls.Add(new BrandReadout("rec" + task.Id, task.Name,
                        task.IsPaused ? PtzText.Get("Paused") : PtzText.Get("Recording")));
                    controls.Add(task.IsPaused
                        ? new BrandButton("resume" + task.Id, PtzText.Get("Resume"),
                            "", () => Write(SetRecording(RecordingCommand.Resume, task.Id)))
                        : new BrandButton("pause" + task.Id, PtzText.Get("Pause"),
                            "", () => Write(SetRecording(RecordingCommand.Pause, task.Id))));
                    controls.Add(new BrandButton("stoprec" + task.Id, PtzText.Get("Stop"),
                        "", () => Write(SetRecording(RecordingCommand.Stop, task.Id))));
                }
                else
                {
                    controls.Add(new BrandReadout("rec" + task.Id, task.Name, ""));
                    controls.Add(new BrandButton("record" + task.Id, PtzText.Get("Record"),
                        "", () => Write(SetRecording(RecordingCommand.Start, task.Id))));
                }
            }
            sections.Add(new BrandSection(PtzText.Get("Recording"), controls));
        }

        // The volume slider spans 0 to 100. Its callback truncates the value to int and sends the
        // All flag from the snapshot taken when this section was built.
        if (_audio is { } a)
            sections.Add(new BrandSection(PtzText.Get("Audio"), new BrandControl[]
            {
                new BrandToggle("audio", PtzText.Get("Audio On"), a.On,
                    on => { _audio = a with { On = on }; Write(SetAudioSwitch(on)); Build(); }),
                new BrandSlider("volume", PtzText.Get("Volume"), 0, 100, 1, a.Volume, Number(a.Volume),
                    v => { _audio = a with { Volume = (int)v }; Write(SetAudioVolume((int)v, a.All)); Build(); }),
            }));

        // This section can be added with no controls, for example when exposure data exists but no
        // bias could be read from it.
        if (_exposure != null || _imageValues != null)
        {
            var controls = new List<BrandControl>();
            // The object is captured in a local, so the callback sends the exposure from this
            // build even if a later refresh has replaced the field.
            JsonObject? exposure = _exposure;

            // The bias runs from -3 to 3, and its label reads "+2 EV", "-1 EV" or "0 EV".
            if (exposure != null && _bias is { } bias)
                controls.Add(new BrandSlider("bias", PtzText.Get("Exposure"), -3, 3, 1, bias,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:+0;-0;0} EV", bias),
                    v => { _bias = (int)v; Write(SetExposureBias((int)v, exposure)); Build(); }));

            if (_imageValues != null)
            {
                JsonObject? data = _imageData;
                // Every change to one slider resends all three current values together with the
                // kept data object.
                void Image()
                {
                    Write(SetImage(_brightness, _contrast, _sharpness, data));
                    Build();
                }
                if (data != null)
                {
                    // Brightness runs from 0 to 8, contrast from 0 to 15 and sharpness from 0 to
                    // 10, each in steps of 1.
                    controls.Add(new BrandSlider("brightness", PtzText.Get("Brightness"), 0, 8, 1, _brightness, Number(_brightness),
                        v => { _brightness = (int)v; Image(); }));
                    controls.Add(new BrandSlider("contrast", PtzText.Get("Contrast"), 0, 15, 1, _contrast, Number(_contrast),
                        v => { _contrast = (int)v; Image(); }));
                    controls.Add(new BrandSlider("sharpness", PtzText.Get("Sharpness"), 0, 10, 1, _sharpness, Number(_sharpness),
                        v => { _sharpness = (int)v; Image(); }));
                }
            }
            sections.Add(new BrandSection(PtzText.Get("Image"), controls));
        }

        // Sections is assigned once, at the end, so the list is replaced whole rather than changed
        // piece by piece.
        Sections = sections;
    }
}
