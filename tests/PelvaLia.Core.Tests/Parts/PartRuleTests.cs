/*
 * Rule tests for many separate parts of the core, from recording and overlays to PTZ, audio,
 * scripture, settings and the action schedule. Most tests call a static helper or a small engine
 * directly with hand-built inputs. The rest use AppFixture, started when they go through the
 * control API. Private stubs stand in for whatever a test must steer: a writer factory that
 * records its writers, a roomy disk, a fixed-width text measurer, a gated SOAP handler, a
 * one-frame provider and a command sink that is slow to stop.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using PelvaLia.Core.Recording;
using PelvaLia.Core.ViewModels.Help;
using static PelvaLia.Core.Tests.AppFixture;

namespace PelvaLia.Core.Tests.Parts;

/// <summary>Recording: the disk limit a take starts and stops by, where a feed's audio lands, a
/// restarted delayed start, and where an EDL's last clip ends.</summary>
public class RecordingRuleTests
{
    /// <summary>
    /// 45 GB free of 1000 GB leaves 955 GB used, 95.5 %, floored to 95. Getting to one percent
    /// under a 90 % limit means 890 GB used, so 955 − 890 = 65 GB must go. A disk already at 10 %
    /// needs nothing freed, and a zero-size disk reports 0 % rather than dividing by zero.
    /// </summary>
    [Fact]
    public void Disk_usage_is_floored_and_the_space_to_free_lands_a_percent_under_the_limit()
    {
        var disk = new DiskInfo(TotalBytes: 1_000_000_000_000, AvailableBytes: 45_000_000_000);
        Assert.Equal(95, DiskSpacePolicy.UsagePercent(disk));
        Assert.Equal(65_000_000_000, DiskSpacePolicy.BytesToFree(disk, 90));
        Assert.Equal(0, DiskSpacePolicy.BytesToFree(new DiskInfo(100, 90), 90));
        Assert.Equal(0, DiskSpacePolicy.UsagePercent(new DiskInfo(0, 0)));
        Assert.Contains("65 GB", DiskSpacePolicy.StartFailureMessage(95, 90, DiskSpacePolicy.BytesToFree(disk, 90)));
    }

    /// <summary>
    /// At 48 kHz a 480-sample packet is 10 ms, stamped n/100 s. Packets 4 to 8 are left out, and
    /// the SelectMany index gives the rest consecutive ids. Flush drains what is still held, and
    /// exactly one release may carry silence for the gap.
    /// </summary>
    [Fact]
    public void A_gap_in_a_feeds_audio_is_filled_with_silence_once()
    {
        // 10 ms packets arrive on time, five are lost, then the rest arrive on time again.
        var alignment = new IsoAudioAlignment(48000, 0);
        var releases = Enumerable.Range(1, 40).Where(n => n is < 4 or > 8)
            .SelectMany((n, id) => alignment.Add(id, 480, n / 100.0)).ToList();
        releases.AddRange(alignment.Flush());
        Assert.Single(releases, r => r.Silence > 0);
    }

    /// <summary>
    /// The stub factory records every writer it opens. A second Prepare must finish the writer from
    /// the first, so no file is left open.
    /// </summary>
    [Fact]
    public async Task Preparing_again_finishes_the_files_the_waiting_prepare_opened()
    {
        await using var app = new AppFixture();
        var writers = new Writers();
        var service = new RecordingService(writers, new RoomyDisk(), app.Studio.Clock, app.Studio.Timers, app.Log);
        var config = RecordingConfigFactory.From(app.Studio.Settings, Path.Combine(app.Dir, "Takes"), false, false, false,
            new Dictionary<string, string>(), [], new Dictionary<string, string>());
        service.Prepare(config, skipDiskCheck: true);
        var first = writers.Opened.Single();
        service.Prepare(config, skipDiskCheck: true);
        Assert.True(first.Finished);
    }

    /// <summary>
    /// Cues at frames 0 and 1500 are stamped at frame/30 s, so the second falls 50 s in. The
    /// sidecar ends at 70 s, so its clip must run 20 s of timecode past frame 1500. This holds at
    /// both 30 and 29.97 fps.
    /// </summary>
    [Fact]
    public void An_edl_whose_last_marker_is_a_cue_keeps_the_last_clip_to_the_recordings_end()
    {
        foreach (var rate in new[] { PelvaLia.Core.Settings.TimecodeRate.Fps30, PelvaLia.Core.Settings.TimecodeRate.Fps29_97 })
        {
            var start = ProgrammeClock.StartForHour(1, rate);
            var at = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            RecordingMarker Cue(int frame, string label) =>
                new(Guid.NewGuid(), MarkerKind.Cue, frame, start.Adding(frame).Label, 0, at.AddSeconds(frame / 30.0), label, new Dictionary<string, string>());
            var sidecar = new RecordingSidecar { TimecodeRate = rate, StartedAt = at, StartTimecode = start.Label, EndedAt = at.AddSeconds(70) };
            sidecar.Markers.AddRange([Cue(0, "Intro"), Cue(1500, "Talk")]);
            var cuts = CutListExport.Cuts(sidecar.Markers, CutListExport.EndTimecodeFor(sidecar));
            Assert.Equal(2, cuts.Count);
            // The last cue's wall clock is 50 s in, so its clip runs 20 s more to the end stamp.
            Assert.Equal(start.Adding(1500 + Timecode.FromSeconds(20, rate).Frames).Label, cuts[1].EndTimecode);
        }
    }

    /// <summary>
    /// Records each writer it creates so a test can inspect it; every codec reports available.
    /// </summary>
    private sealed class Writers : IRecordingWriterFactory
    {
        public List<Writer> Opened { get; } = [];
        public IRecordingFileWriter Create(WriterSpec spec) { var w = new Writer(spec.Path); Opened.Add(w); return w; }
        public bool IsCodecAvailable(VideoCodec codec, int width, int height) => true;
    }

    /// <summary>
    /// Accepts every frame and buffer; Finish only flips Finished and returns true.
    /// </summary>
    private sealed class Writer(string path) : IRecordingFileWriter
    {
        public bool Finished { get; private set; }
        public string Path => path;
        public WriterStatus Status => WriterStatus.Healthy;
        public string? Error => null;
        public bool AppendVideo(IVideoFrameHandle frame, long pts90k) => true;
        public void AppendAudio(AudioBuffer buffer, long ptsSamples) { }
        public bool Finish(TimeSpan timeout) => Finished = true;
    }

    /// <summary>
    /// Reports 2^40 bytes total with half free, so the disk check never blocks a take.
    /// </summary>
    private sealed class RoomyDisk : IDiskInfo
    {
        public DiskInfo Query(string path) => new(1L << 40, 1L << 39);
        public bool IsExternal(string path) => false;
    }
}

/// <summary>Overlays: text set from outside, and the rolling credits' rows.</summary>
public class OverlayRuleTests
{
    /// <summary>
    /// The first call names the overlay by the lower-case fragment "speak" and sends no secondary,
    /// so the secondary stays. The second call names it by id and sends an empty secondary, which
    /// clears it but leaves the primary set by the first call.
    /// </summary>
    [Fact]
    public async Task An_empty_secondary_line_clears_it_and_a_missing_one_keeps_it()
    {
        await using var app = await StartedAsync();
        var lower = app.Studio.AddOverlay(PelvaLia.Core.Models.OverlayFactory.LowerThird("Speaker", "Ada", "Engineer"));
        await app.Call("overlay_text", new JsonObject { ["overlay"] = "speak", ["primary"] = "Grace" });
        Assert.Equal("Engineer", lower.SecondaryText);
        await app.Call("overlay_text", new JsonObject { ["overlay"] = lower.Id.ToString(), ["secondary"] = "" });
        Assert.Null(lower.SecondaryText);
        Assert.Equal("Grace", lower.PrimaryText);
    }

    [Fact]
    public void Two_long_names_side_by_side_keep_a_dual_column_row_inside_its_column()
    {
        var name = new string('N', 40);  // 960 wide at 48: wider than an 810 cell, narrower than the 1920 column
        var content = new PelvaLia.Core.Overlays.CreditsContent
        {
            Layout = "dualColumnList",
            Entries = [new() { Name = name }, new() { Name = name }],
        };
        // At size 48 the half-em measurer makes each 40-character name 960 wide. The row must
        // still fit within the 1920 column.
        var column = PelvaLia.Core.Overlays.CreditsEngine.Layout(new HalfEmMeasurer(), content, 1920);
        Assert.InRange(column.Frag.W, 0, 1920);
    }

    /// <summary>Every character is half the font size wide; a line is the font size tall.</summary>
    private sealed class HalfEmMeasurer : PelvaLia.Core.Overlays.ITextMeasurer
    {
        /// <summary>
        /// Width is characters × size / 2; the metrics are 0.8 and 0.2 of the size with a zero
        /// third value.
        /// </summary>
        public double Width(string text, PelvaLia.Core.Overlays.FontSpec font) => text.Length * font.Size / 2;
        public PelvaLia.Core.Overlays.FontMetricsPts Metrics(PelvaLia.Core.Overlays.FontSpec font) => new(font.Size * 0.8, font.Size * 0.2, 0);
    }
}

/// <summary>Help: search and in-help links.</summary>
public class HelpRuleTests
{
    /// <summary>
    /// An unknown link returns false and leaves the topic selected. A query with no matches shows
    /// the no-results state with nothing selected, and a whitespace query is not a search. Surface
    /// ids map to a topic by their suffix, except help.default, which maps to none.
    /// </summary>
    [Fact]
    public void An_unknown_link_keeps_the_topic_and_a_search_without_matches_says_so()
    {
        var help = new HelpViewModel();
        var start = help.Selected;
        Assert.False(help.Navigate("no-such-topic"));
        Assert.Same(start, help.Selected);

        help.Query = "zzqqxxnomatch";
        Assert.True(help.ShowsNoResults);
        Assert.Null(help.Selected);
        help.Query = "   ";
        Assert.False(help.IsSearching);
        Assert.Equal("camera", HelpViewModel.TopicFromSurfaceId("help.camera"));
        Assert.Null(HelpViewModel.TopicFromSurfaceId("help.default"));
    }
}

/// <summary>Ministry: the run sheet written into a service's notes.</summary>
public class MinistryRuleTests
{
    /// <summary>
    /// A single chapter gives no notes body. For chapters at 0, 100 and 400, a total of 50 falls
    /// before the last start, so the last segment takes a median, 300 here. With a total of 1000,
    /// the last of chapters at 0 and 100 runs 1000 − 100 = 900, and the notes end with the total.
    /// </summary>
    [Fact]
    public void The_last_segment_runs_to_the_end_or_takes_the_median_and_a_lone_one_leaves_the_notes_alone()
    {
        var one = PelvaLia.Core.Ministry.ServiceRunSheet.Segments(new[] { new ServiceChapter(0, "All") }, null);
        Assert.Null(PelvaLia.Core.Ministry.ServiceRunSheet.NotesBody(one));
        var noTotal = PelvaLia.Core.Ministry.ServiceRunSheet.Segments(
            new[] { new ServiceChapter(0, "A"), new ServiceChapter(100, "B"), new ServiceChapter(400, "C") }, 50);
        Assert.Equal(new[] { 100.0, 300.0, 300.0 }, noTotal.Select(s => s.Duration));
        var toTheEnd = PelvaLia.Core.Ministry.ServiceRunSheet.Segments(
            new[] { new ServiceChapter(0, "A"), new ServiceChapter(100, "B") }, 1000);
        Assert.Equal(900, toTheEnd[^1].Duration);
        Assert.EndsWith("Total: " + PelvaLia.Core.Ministry.ServiceRunSheet.Length(1000), PelvaLia.Core.Ministry.ServiceRunSheet.NotesBody(toTheEnd));
    }
}

/// <summary>Health: a paused chart series is not read, and with all paused nothing is recorded.</summary>
public class HealthRuleTests
{
    /// <summary>
    /// Pausing memory stores "memory" under the paused-series key. The next tick records a sample
    /// with NaN memory. With every series paused, a further tick adds no sample, so the count stays
    /// at one.
    /// </summary>
    [Fact]
    public async Task Paused_series_are_stored_and_skipped_by_the_sampler()
    {
        await using var app = new AppFixture();
        var charts = new PelvaLia.Core.ViewModels.Diagnostics.MetricsChartsViewModel(app.Studio.Metrics, app.Preferences);
        charts.TogglePause(PelvaLia.Core.Diagnostics.MetricsSeries.Memory);
        Assert.Equal("memory", app.Preferences.GetString(PelvaLia.Core.Diagnostics.MetricsHistory.PausedSeriesKey));

        app.Studio.Metrics.Tick();
        Assert.True(double.IsNaN(app.Studio.Metrics.History.Samples.Single().MemoryMb));
        app.Preferences.SetString(PelvaLia.Core.Diagnostics.MetricsHistory.PausedSeriesKey,
            PelvaLia.Core.Diagnostics.MetricsHistory.RawPausedSeries(Enum.GetValues<PelvaLia.Core.Diagnostics.MetricsSeries>()));
        app.Studio.Metrics.Tick();
        Assert.Single(app.Studio.Metrics.History.Samples);
    }
}

/// <summary>Remote producers: only a Sr. Producer changes setup.</summary>
public class ProducerRuleTests
{
    /// <summary>
    /// A caller holding settings_patch in its permission set is still refused settings_patch.
    /// setup_patch with null in place of the set and no handler is unavailable. With a handler, the
    /// handler's reply is returned as given.
    /// </summary>
    [Fact]
    public async Task Setup_changes_need_a_sr_producer_and_a_handler()
    {
        await using var app = await StartedAsync();
        var server = app.Host.Control!;
        var contributor = new HashSet<string> { "settings_patch" };
        Assert.Equal("not_permitted", Error(await server.ExecuteRemoteProducerAsync("settings_patch", new JsonObject(), "Kim", contributor)));
        Assert.Equal("unavailable", Error(await server.ExecuteRemoteProducerAsync("setup_patch", new JsonObject(), "Lee", null)));
        var handled = await server.ExecuteRemoteProducerAsync("setup_patch", new JsonObject(), "Lee", null,
            (method, _) => PelvaLia.Core.Control.ControlEnvelope.Success(new JsonObject { ["did"] = method }));
        Assert.Equal("setup_patch", (string?)Result(handled, "did"));
    }
}

/// <summary>Companion: a command naming a phone that is not registered.</summary>
public class CompanionRuleTests
{
    /// <summary>
    /// A phone name that is not registered is refused by the policy and settings methods, while
    /// walkie_clear succeeds.
    /// </summary>
    [Fact]
    public async Task An_unknown_phone_is_refused_and_stop_commands_are_harmless()
    {
        await using var app = await StartedAsync();
        Assert.Equal("unknown_companion", Error(await app.Call("companion_policy_get", new JsonObject { ["camera"] = "Pixel" })));
        Assert.Equal("unknown_companion", Error(await app.Call("companion_settings", new JsonObject { ["camera"] = "Pixel" })));
        Assert.True(Ok(await app.Call("walkie_clear")));
    }
}

/// <summary>Captions: results from an old recognizer session and the silence fade.</summary>
public class CaptionRuleTests
{
    /// <summary>
    /// Beginning a second session makes results from the first stale, so they are rejected and
    /// nothing is committed. After a final line at t = 2, the fade fires at 2 + the silence
    /// setting, not half a second earlier. It clears the lines and then does not fire again, even
    /// at t = 100.
    /// </summary>
    [Fact]
    public void A_stale_session_is_dropped_and_silence_clears_the_lines_once()
    {
        var captions = new PelvaLia.Core.Captions.CaptionsEngineCore();
        var old = captions.BeginSession();
        var current = captions.BeginSession();
        Assert.False(captions.OnRecognition(old, "late words", null, isFinal: true, now: 1).Accepted);
        Assert.Empty(captions.CommittedLines);

        captions.OnRecognition(current, "hello there", null, isFinal: true, now: 2);
        Assert.False(captions.OnSilenceFade(2 + captions.Settings.AutoFadeAfterSilenceSeconds - 0.5));
        Assert.True(captions.OnSilenceFade(2 + captions.Settings.AutoFadeAfterSilenceSeconds));
        Assert.Empty(captions.CommittedLines);
        Assert.False(captions.OnSilenceFade(100));
    }
}

/// <summary>Cameras: the one label a camera answers to, number clashes, stale memory and a network camera's profiles.</summary>
public class CameraRuleTests
{
    /// <summary>
    /// Label precedence: a custom name, then group letter plus number ("B2"), then the saved source
    /// name. Failing all of these, the label is the first 8 characters of the upper-case id.
    /// </summary>
    [Fact]
    public async Task A_camera_is_named_by_choice_then_group_number_then_source_name_then_id()
    {
        await using var app = new AppFixture();
        var s = app.Studio.Settings;
        Guid chosen = Guid.NewGuid(), numbered = Guid.NewGuid(), found = Guid.NewGuid(), bare = Guid.NewGuid();
        s.SourceCustomNames[chosen] = "Pulpit";
        s.SourceGroups[numbered] = PelvaLia.Core.Models.CameraGroup.GroupB;
        s.SourceCameraNumbers[numbered] = 2;
        s.SavedSourceNames[found] = "USB Camera";

        Assert.Equal("Pulpit", app.Commands.CameraLabel(chosen));
        Assert.Equal("B2", app.Commands.CameraLabel(numbered));
        Assert.Equal("USB Camera", app.Commands.CameraLabel(found));
        Assert.Equal(bare.ToString("D").ToUpperInvariant()[..8], app.Commands.CameraLabel(bare));
    }

    /// <summary>
    /// In group A, "Beta" and "alpha" both hold 1. alpha sorts first ignoring case and keeps 1, so
    /// Beta moves to 3, the next number after gamma's 2. solo is in group B, so it does not clash,
    /// and only one slot is returned.
    /// </summary>
    [Fact]
    public void Clashing_numbers_in_a_group_renumber_all_but_the_first_by_name()
    {
        var slots = new[]
        {
            new PelvaLia.Core.Cameras.CameraNumbering.Slot(Guid.NewGuid(), "Beta", PelvaLia.Core.Cameras.CameraGroups.A, 1),
            new PelvaLia.Core.Cameras.CameraNumbering.Slot(Guid.NewGuid(), "alpha", PelvaLia.Core.Cameras.CameraGroups.A, 1),
            new PelvaLia.Core.Cameras.CameraNumbering.Slot(Guid.NewGuid(), "gamma", PelvaLia.Core.Cameras.CameraGroups.A, 2),
            new PelvaLia.Core.Cameras.CameraNumbering.Slot(Guid.NewGuid(), "solo", PelvaLia.Core.Cameras.CameraGroups.B, 1),
        };
        var moved = Assert.Single(PelvaLia.Core.Cameras.CameraNumbering.ResolveDuplicates(slots));
        Assert.Equal(("Beta", 3), (moved.Name, moved.Number));
    }

    /// <summary>
    /// With a 7-day threshold, 9.5 days unseen is stale and reported as 9 days. A camera exactly 7
    /// days unseen is not stale, and a camera in the live set is not stale however old. A threshold
    /// of −1 yields none, even with a null live set.
    /// </summary>
    [Fact]
    public void Only_cameras_unseen_past_the_threshold_and_not_live_are_stale()
    {
        var s = new PelvaLia.Core.Settings.AppSettings { StaleCameraMemoryDays = 7 };
        var now = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        Guid old = Guid.NewGuid(), live = Guid.NewGuid(), edge = Guid.NewGuid();
        s.SourceLastSeen[old] = now.AddDays(-9.5);
        s.SourceLastSeen[live] = now.AddDays(-30);
        s.SourceLastSeen[edge] = now.AddDays(-7);

        var stale = Assert.Single(s.StaleCameraMemoryCandidates(new HashSet<Guid> { live }, now));
        Assert.Equal((old, 9), (stale.Id, stale.DaysUnseen));
        s.StaleCameraMemoryDays = -1;
        Assert.Empty(s.StaleCameraMemoryCandidates(null, now));
    }

    /// <summary>
    /// The ONVIF client's handler holds every reply until answer completes. The profile read for
    /// "front" is still waiting when "back" is chosen, so its reply must be dropped.
    /// </summary>
    [Fact]
    public async Task Profiles_that_arrive_after_another_camera_is_chosen_are_dropped()
    {
        await using var app = new AppFixture();
        var answer = new TaskCompletionSource();
        var vm = new PelvaLia.Core.ViewModels.Cameras.NetworkCamerasViewModel(app.Studio, makeClient: (cam, _, _, _) =>
            new PelvaLia.Core.Ptz.OnvifClient(cam.Host, cam.Port, null, TimeSpan.FromSeconds(5), new SoapReply(answer.Task)));
        static PelvaLia.Core.Cameras.Network.OnvifDiscoveredCamera Camera(string host) => new([], [], host, "", host, 80, "");

        vm.Choose(Camera("front"));
        var read = vm.ReadProfiles();
        vm.Choose(Camera("back"));
        answer.SetResult();
        await read;
        Assert.Empty(vm.Profiles);
    }

    /// <summary>Answers every ONVIF call, once let through, with one profile.</summary>
    sealed class SoapReply(Task letThrough) : HttpMessageHandler
    {
        /// <summary>
        /// Waits for the gate, then answers with one profile for any request.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            await letThrough;
            return new(System.Net.HttpStatusCode.OK) { Content = new StringContent("<Envelope><Body><Profiles token=\"front-main\"><Name>Main</Name></Profiles></Body></Envelope>") };
        }
    }
}

/// <summary>PTZ: the Pelco-D bytes a brand protocol sends a camera.</summary>
public class PelcoDRuleTests
{
    /// <summary>
    /// Address 300 is clamped to 0xFF. The checksum is the sum of bytes 1 to 5 kept to 8 bits: 0xFF
    /// + 0xFF + 0xFF + 0x10 = 781, and 781 &amp; 0xFF = 13. Address 0 becomes 1, a zero pan-tilt is
    /// the stop frame, and preset 0 is sent as 1.
    /// </summary>
    [Fact]
    public void Frames_are_seven_bytes_with_a_wrapped_checksum_and_a_clamped_address()
    {
        var frame = PelvaLia.Core.Ptz.PelcoD.Frame(300, 0x00, 0xFF, 0xFF, 0x10);
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0xFF, 0xFF, 0x10, (0xFF + 0xFF + 0xFF + 0x10) & 0xFF }, frame);
        Assert.Equal(1, PelvaLia.Core.Ptz.PelcoD.Frame(0)[1]);
        Assert.Equal(PelvaLia.Core.Ptz.PelcoD.Stop(1), PelvaLia.Core.Ptz.PelcoD.PanTilt(1, 0, 0));
        Assert.Equal(1, PelvaLia.Core.Ptz.PelcoD.RecallPreset(1, 0)[5]);
    }

    /// <summary>
    /// Zero gives 0, but any nonzero magnitude gives at least 1. −0.5 gives 32, half of the 63
    /// maximum, with the sign ignored, and 2 is capped at 63.
    /// </summary>
    [Fact]
    public void Any_nonzero_speed_moves_and_speeds_cap_at_the_maximum()
    {
        Assert.Equal(0, PelvaLia.Core.Ptz.PelcoD.SpeedByte(0));
        Assert.Equal(1, PelvaLia.Core.Ptz.PelcoD.SpeedByte(0.005f));
        Assert.Equal(32, PelvaLia.Core.Ptz.PelcoD.SpeedByte(-0.5f));
        Assert.Equal(63, PelvaLia.Core.Ptz.PelcoD.SpeedByte(2));
    }
}

/// <summary>PTZ: the TLS link to a Mevo camera, which presents a self-signed certificate.</summary>
public class MevoRuleTests
{
    /// <summary>
    /// A loopback listener with a self-signed certificate, valid from yesterday to tomorrow, plays
    /// the camera and writes one byte. The transport must accept that certificate and deliver the
    /// byte.
    /// </summary>
    [Fact]
    public async Task A_camera_with_a_self_signed_certificate_is_connected()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=Mevo", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var camera = Task.Run(async () =>
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(tcp.GetStream());
            await tls.AuthenticateAsServerAsync(cert);
            await tls.WriteAsync(new byte[] { 7 });
        });
        var target = new PelvaLia.Core.Ptz.Brands.MevoTarget("localhost", ((IPEndPoint)listener.LocalEndpoint).Port);
        using var link = await new PelvaLia.Core.Ptz.Brands.MevoTlsTransport().OpenAsync(target, CancellationToken.None);
        Assert.Equal(new byte[] { 7 }, await link.ReceiveAsync(CancellationToken.None));
        await camera;
        listener.Stop();
    }
}

/// <summary>PTZ: a brand's readback request, a held button let go mid-repeat and the calibration's response time.</summary>
public class PtzRuleTests
{
    /// <summary>
    /// The readback query has func=get as its first parameter. The second parameter is URL-encoded
    /// JSON that opens an image object with WB_mode.
    /// </summary>
    [Fact]
    public void A_telycam_readback_sends_func_and_the_image_fields_as_separate_query_parameters()
    {
        var query = PelvaLia.Core.Ptz.Brands.TelycamCamera.ReadbackPath().Split('?')[1].Split('&');
        Assert.Equal("func=get", query[0]);
        Assert.StartsWith("{\"image\":{\"WB_mode\":true,", Uri.UnescapeDataString(query[1]));
    }

    /// <summary>
    /// The second move, the first repeat, blocks until the stop callback runs or 500 ms pass. A
    /// stop sent at once on Release would land before that move; the expected order move, move,
    /// stop shows Release waits for the repeat in flight.
    /// </summary>
    [Fact]
    public async Task A_release_while_a_repeat_is_being_sent_stops_the_camera_after_that_repeat()
    {
        var clock = new PelvaLia.Core.Ptz.ManualPtzClock();
        var hold = new PelvaLia.Core.ViewModels.Ptz.HoldRepeater(clock, new PelvaLia.Core.Ptz.StaticPtzSettings());
        var sent = new List<string>();
        using var repeating = new ManualResetEventSlim();
        using var stopped = new ManualResetEventSlim();
        int moves = 0;
        // The repeat's move reaches the camera as its send returns, a moment after the button is let go.
        hold.Press(() =>
        {
            if (++moves == 2) { repeating.Set(); stopped.Wait(TimeSpan.FromMilliseconds(500)); }
            lock (sent) sent.Add("move");
        }, () => { lock (sent) sent.Add("stop"); stopped.Set(); });
        var repeat = Task.Run(() => clock.Advance(hold.Interval));
        Assert.True(repeating.Wait(TimeSpan.FromSeconds(5)));
        await Task.Run(hold.Release);
        await repeat;
        Assert.Equal(new[] { "move", "move", "stop" }, sent);
    }

    /// <summary>
    /// One response sample and a short settle keep the run brief. The stub sink takes 300 ms to
    /// answer a stop. Once the first calibration step passes, the probe is cancelled, which
    /// surfaces as a ProbeException. The step's detail must start with a time of at least 300 ms.
    /// </summary>
    [Fact]
    public async Task The_response_time_is_how_long_the_camera_takes_to_answer_a_stop()
    {
        var settings = new PelvaLia.Core.Ptz.StaticPtzSettings { Timing = new() { ZoneSettleTimeoutSeconds = 0.1, Probe = new() { ResponseSamples = 1, ScratchSettleSeconds = 0 } } };
        using var ptz = new PelvaLia.Core.Ptz.PtzController(new()
        {
            Settings = settings,
            Frames = new OneFrame(new PelvaLia.Core.Cameras.BgraFrame(new byte[16 * 16 * 4], 16, 16, 64)),
            SinkFactory = _ => new SlowToStop(),
        });
        var camera = Guid.NewGuid();
        ptz.ConfigureVisca(camera, "camera", 52381, PelvaLia.Core.Ptz.PtzProtocol.ViscaUdp);
        var probe = new PelvaLia.Core.Ptz.PtzCapabilityProbe(ptz);
        // The run is ended once the response time is shown.
        ptz.CalibrationStepsChanged += () =>
        {
            if (ptz.CalibrationSteps is [{ Outcome: PelvaLia.Core.Ptz.CalibrationOutcome.Passed }, ..]) probe.Cancel();
        };
        await Assert.ThrowsAsync<PelvaLia.Core.Ptz.ProbeException>(() => probe.RunAsync(camera, "camera"));
        Assert.True(int.Parse(ptz.CalibrationSteps[0].Detail.Split(' ')[0]) >= 300, ptz.CalibrationSteps[0].Detail);
    }

    /// <summary>
    /// Returns the same frame for any source.
    /// </summary>
    sealed class OneFrame(PelvaLia.Core.Cameras.BgraFrame frame) : PelvaLia.Core.Ptz.IPtzFrameProvider
    {
        public PelvaLia.Core.Cameras.BgraFrame? RawFrame(Guid sourceId) => frame;
    }

    /// <summary>A camera that takes 300 ms to answer a stop and answers everything else at once.</summary>
    sealed class SlowToStop : PelvaLia.Core.Ptz.IPtzCommandSink
    {
        /// <summary>
        /// Delays only Stop, by 300 ms, and honours cancellation.
        /// </summary>
        public Task SendAsync(PelvaLia.Core.Ptz.PtzCommand command, CancellationToken ct = default)
            => command is PelvaLia.Core.Ptz.PtzCommand.Stop ? Task.Delay(300, ct) : Task.CompletedTask;
    }
}

/// <summary>Audio: the fader's above-unity scale and the walkie wire format.</summary>
public class AudioRuleTests
{
    /// <summary>
    /// With a maximum of 4, unity sits at 0.75, and the range above it is linear to 1. So 2.5 is
    /// (2.5 − 1)/(4 − 1) = 0.5 of the way, giving 0.875, and Volume inverts that. With a maximum of
    /// 1, a level of 9 sits at the top. A maximum below unity has no unity tick.
    /// </summary>
    [Fact]
    public void Unity_sits_three_quarters_up_an_above_unity_fader_and_the_scale_inverts()
    {
        Assert.Equal(0.75, PelvaLia.Core.Audio.FaderMath.Position(1f, 4f), 6);
        Assert.Equal(0.875, PelvaLia.Core.Audio.FaderMath.Position(2.5f, 4f), 6);
        Assert.Equal(2.5f, PelvaLia.Core.Audio.FaderMath.Volume(0.875, 4f), 4);
        Assert.Equal(1.0, PelvaLia.Core.Audio.FaderMath.Position(9f, 1f), 6);
        Assert.Null(PelvaLia.Core.Audio.FaderMath.UnityTick(0.5f));
    }

    /// <summary>
    /// Two samples at 48 kHz round-trip exactly. A one-sample packet, and a packet with rate 0, do
    /// not decode as audio.
    /// </summary>
    [Fact]
    public void A_walkie_packet_round_trips_and_a_keep_alive_or_zero_rate_is_not_audio()
    {
        var packet = PelvaLia.Core.Audio.WalkiePacket.Encode(48000, new[] { 0.25f, -0.5f });
        Assert.True(PelvaLia.Core.Audio.WalkiePacket.TryDecode(packet, out var rate, out var mono));
        Assert.Equal(48000u, rate);
        Assert.Equal(new[] { 0.25f, -0.5f }, mono);
        Assert.False(PelvaLia.Core.Audio.WalkiePacket.TryDecode(PelvaLia.Core.Audio.WalkiePacket.Encode(48000, new[] { 1f }), out _, out _));
        Assert.False(PelvaLia.Core.Audio.WalkiePacket.TryDecode(PelvaLia.Core.Audio.WalkiePacket.Encode(0, new[] { 1f, 2f }), out _, out _));
    }
}

/// <summary>Auto switcher: spoken director commands mapped onto control methods.</summary>
public class DirectorCommandRuleTests
{
    /// <summary>
    /// "two" is read as camera "2". Cancel before override yields cancel, override alone yields
    /// set, and "stay right there" pauses. A sentence that only mentions a camera, or bare
    /// punctuation, yields no command.
    /// </summary>
    [Fact]
    public void Spoken_numbers_and_cancel_before_override_are_read_and_unclear_text_is_not()
    {
        var cut = PelvaLia.Core.AutoSwitcher.DirectorCommandParser.Parse("Switch to camera two!")!;
        Assert.Equal(("switch_camera", "2"), (cut.Method, cut.Parameters["camera"]));
        Assert.Equal("cancel", PelvaLia.Core.AutoSwitcher.DirectorCommandParser.Parse("cancel override camera 3")!.Parameters["action"]);
        Assert.Equal("set", PelvaLia.Core.AutoSwitcher.DirectorCommandParser.Parse("override camera 3")!.Parameters["action"]);
        Assert.Equal("pause", PelvaLia.Core.AutoSwitcher.DirectorCommandParser.Parse("stay right there")!.Parameters["action"]);
        Assert.Null(PelvaLia.Core.AutoSwitcher.DirectorCommandParser.Parse("camera 2 is nice"));
        Assert.Null(PelvaLia.Core.AutoSwitcher.DirectorCommandParser.Parse("?!"));
    }

    /// <summary>
    /// A preset recall maps to the ptz method with the preset action and camera 2.
    /// </summary>
    [Fact]
    public void A_preset_recall_on_one_camera_moves_that_camera_only()
    {
        var recall = PelvaLia.Core.AutoSwitcher.DirectorCommandParser.Parse("Recall camera 2 preset 3")!;
        Assert.Equal(("ptz", "preset", "2"), (recall.Method, recall.Parameters["action"], recall.Parameters["camera"]));
    }
}

/// <summary>Switching: the fallback decision the compositor is handed on each output tick.</summary>
public class FallbackRuleTests
{
    /// <summary>
    /// Lost at t = 10 with a 2 s grace and a 1 s crossfade: at 11 the last good frame is held, and
    /// at 12 the crossfade starts. By 13.5, past 12 + 1, the default screen is sent and the phase
    /// is DefaultScreen.
    /// </summary>
    [Fact]
    public void A_lost_camera_freezes_through_the_grace_then_crossfades_to_the_default_screen()
    {
        var fallback = new PelvaLia.Core.Compositing.FallbackStateMachine();
        fallback.ShowFallbackScreen(hasLastGoodFrame: true, now: 10);
        PelvaLia.Core.Compositing.FallbackDecision Tick(double now, bool lastGood = true, bool overrideOn = false) =>
            fallback.OnOutputTick(now, overrideOn, lastGood, hasDefaultScreenFrame: true, gracePeriod: 2, crossfadeSeconds: 1);

        Assert.Equal(PelvaLia.Core.Compositing.FallbackAction.SendLastGood, Tick(11).Action);
        Assert.Equal(PelvaLia.Core.Compositing.FallbackAction.Crossfade, Tick(12).Action);
        Assert.Equal(PelvaLia.Core.Compositing.FallbackAction.SendDefaultScreen, Tick(13.5).Action);
        Assert.Equal(PelvaLia.Core.Compositing.FallbackPhase.DefaultScreen, fallback.Phase);
    }

    /// <summary>
    /// An override during the freeze renders the scene again. After a fresh loss at t = 1, losing
    /// the last good frame at 1.5 starts the crossfade before the grace would end at 3. Showing the
    /// fallback again while crossfading leaves the phase unchanged.
    /// </summary>
    [Fact]
    public void An_override_ends_a_freeze_and_losing_the_last_frame_ends_the_grace_early()
    {
        var fallback = new PelvaLia.Core.Compositing.FallbackStateMachine();
        fallback.ShowFallbackScreen(true, 0);
        Assert.Equal(PelvaLia.Core.Compositing.FallbackAction.RenderScene,
            fallback.OnOutputTick(0.5, true, true, true, 2, 1).Action);

        fallback.ShowFallbackScreen(true, 1);
        Assert.Equal(PelvaLia.Core.Compositing.FallbackAction.Crossfade,
            fallback.OnOutputTick(1.5, false, hasLastGoodFrame: false, true, 2, 1).Action);
        fallback.ShowFallbackScreen(false, 5);
        Assert.Equal(PelvaLia.Core.Compositing.FallbackPhase.Crossfading, fallback.Phase);
    }
}

/// <summary>Scripture detection: a reference heard in the sermon's words.</summary>
public class SpokenReferenceRuleTests
{
    /// <summary>
    /// Splits the words on spaces and keeps the latest reference heard.
    /// </summary>
    static PelvaLia.Core.Scripture.SpokenReferenceParser.Parsed? Heard(string words) =>
        new PelvaLia.Core.Scripture.SpokenReferenceParser().ParseLatest(words.Split(' '));

    /// <summary>
    /// "three sixteen" reads as 3:16, and "verse to" as verse 2. Jude has one chapter, so "jude
    /// three" is 1:3. Psalm 200 is past the last psalm and is refused, and of two references the
    /// later, Romans, wins.
    /// </summary>
    [Fact]
    public void Spoken_numbers_homophones_after_verse_and_one_chapter_books_are_read_and_impossible_ones_are_not()
    {
        var john = Heard("turn with me to John three sixteen")!;
        Assert.Equal(("John", 3, 16), (john.Book.Name, john.Chapter, john.Verse));
        Assert.Equal(2, Heard("john chapter 3 verse to")!.Verse);
        var jude = Heard("jude three")!;
        Assert.Equal((1, 3), (jude.Chapter, jude.Verse));
        Assert.Null(Heard("psalm 200"));
        Assert.Equal("Romans", Heard("john 3:16 and then romans 8:28")!.Book.Name);
    }
}

/// <summary>Scripture display: a stepped verse through a change of translation.</summary>
public class ScriptureDisplayRuleTests
{
    /// <summary>
    /// Two three-verse files are written under the fixture's Bibles folder. John 3:16–17 is shown
    /// in KJV, stepped back to 3:15, and switched to "ylt" in lower case. The overlay must then
    /// show only y15.
    /// </summary>
    [Fact]
    public async Task A_translation_change_after_stepping_shows_only_the_current_verse()
    {
        await using var app = await StartedAsync();
        var bibles = Directory.CreateDirectory(Path.Combine(app.Dir, "Bibles")).FullName;
        File.WriteAllText(Path.Combine(bibles, "KJV.txt"), "Joh 3:15|k15\nJoh 3:16|k16\nJoh 3:17|k17\n");
        File.WriteAllText(Path.Combine(bibles, "YLT.txt"), "Joh 3:15|y15\nJoh 3:16|y16\nJoh 3:17|y17\n");
        var john = PelvaLia.Core.Scripture.BibleData.BookByAbbreviation("Joh")!;
        Assert.True(new PelvaLia.Core.ViewModels.Scripture.ScriptureService(app.Studio, app.Studio.Bibles).ShowNow(john, 3, 16, 17, "KJV", null));

        Assert.True(Ok(await app.Call("scripture_previous")));
        Assert.True(Ok(await app.Call("scripture_version", new JsonObject { ["version"] = "ylt" })));
        Assert.Equal("y15", app.Studio.PlacedScriptureOverlay()!.Value.Overlay.ScriptureText);
    }
}

/// <summary>Settings: the file is read leniently and written back whole.</summary>
public class SettingsFileRuleTests
{
    /// <summary>
    /// The JSON has a trailing comma, an unreadable boolean, an unknown key and an upper-case id
    /// mapped to "Camera Group C". The bad field falls back to false with a warning, and the other
    /// fields still load. Both the unknown key and the group survive an encode and decode.
    /// </summary>
    [Fact]
    public void A_bad_field_takes_its_default_with_a_warning_and_unknown_keys_survive_a_round_trip()
    {
        var warnings = new List<string>();
        var id = Guid.NewGuid();
        var s = PelvaLia.Core.Settings.AppSettings.Decode($$"""
            { "performanceMode": "yes please", "controlServerPort": 9000, "fromANewerStudio": {"x": 1},
              "sourceGroups": { "{{id.ToString().ToUpperInvariant()}}": "Camera Group C" }, }
            """, warnings.Add);

        Assert.False(s.PerformanceMode);
        Assert.NotEmpty(warnings);
        Assert.Equal(9000, s.ControlServerPort);
        Assert.Equal(PelvaLia.Core.Models.CameraGroup.GroupC, s.GroupFor(id));
        var again = PelvaLia.Core.Settings.AppSettings.Decode(s.Encode());
        Assert.Contains("fromANewerStudio", again.ToJson());
        Assert.Equal(PelvaLia.Core.Models.CameraGroup.GroupC, again.GroupFor(id));
    }
}

/// <summary>Scenes: the scene builder's undo history.</summary>
public class SceneUndoRuleTests
{
    /// <summary>
    /// Undo takes the current state and returns the one before it, which is null on an empty
    /// history. After pushing "one" and "two", Undo("three") returns "two" and Redo("two") gives
    /// back "three". Pushing "edited" after another undo drops the redo branch, so undoing then
    /// walks back through "edited" to "one".
    /// </summary>
    [Fact]
    public void Undo_and_redo_walk_the_history_and_a_fresh_edit_drops_the_redo_branch()
    {
        var history = new PelvaLia.Core.ViewModels.Scenes.UndoStack<string>();
        Assert.Null(history.Undo("now"));
        Assert.False(history.CanRedo);

        history.Push("one");
        history.Push("two");
        Assert.Equal("two", history.Undo("three"));
        Assert.Equal("three", history.Redo("two"));
        history.Undo("three");
        history.Push("edited");
        Assert.False(history.CanRedo);
        Assert.Equal("edited", history.Undo("latest"));
        Assert.Equal("one", history.Undo("edited"));
    }
}

/// <summary>Scene templates: the ops a template's frame is drawn with, bottom first.</summary>
public class SceneTemplateRuleTests
{
    /// <summary>
    /// The shadowed polygon must come before the first white card, so it is drawn beneath it.
    /// </summary>
    [Fact]
    public void A_polaroid_cards_shadow_is_drawn_behind_the_card()
    {
        var t = PelvaLia.Core.Scenes.Templates.TemplateCatalog.ById("creators.polaroid")!;
        var ops = PelvaLia.Core.Scenes.Templates.TemplateComposer.Compose(t, "", "", "", t.ResolvedShapes(),
            PelvaLia.Core.Scenes.Templates.TemplateLayer.Frame).Layer.ToList();
        var shadow = ops.FindIndex(o => o is PelvaLia.Core.Scenes.Templates.ArtPolygon { ShadowRadius: > 0 });
        var card = ops.FindIndex(o => o is PelvaLia.Core.Scenes.Templates.ArtRoundRect { Fill: { } f } && f == PelvaLia.Core.Overlays.OverlayColor.White);
        Assert.InRange(shadow, 0, card - 1);
    }

    /// <summary>
    /// The frame holds three white cards, and the op right after each is a clearing polygon that
    /// cuts its camera slot open.
    /// </summary>
    [Fact]
    public void A_polaroid_card_leaves_its_camera_slot_open()
    {
        var t = PelvaLia.Core.Scenes.Templates.TemplateCatalog.ById("creators.polaroid")!;
        var ops = PelvaLia.Core.Scenes.Templates.TemplateComposer.Compose(t, "", "", "", t.ResolvedShapes(),
            PelvaLia.Core.Scenes.Templates.TemplateLayer.Frame).Layer.ToList();
        var cards = Enumerable.Range(0, ops.Count)
            .Where(i => ops[i] is PelvaLia.Core.Scenes.Templates.ArtRoundRect { Fill: { } f } && f == PelvaLia.Core.Overlays.OverlayColor.White).ToList();
        Assert.Equal(3, cards.Count);
        Assert.All(cards, i => Assert.True(ops[i + 1] is PelvaLia.Core.Scenes.Templates.ArtPolygon { Clear: true }));
    }
}

/// <summary>Camera actions: the action schedule across a restart and go-live.</summary>
public class ActionScheduleRuleTests
{
    /// <summary>
    /// The overdue move is dropped. The move due in two hours is kept, and so is the one with a
    /// go-live offset, though its time has passed, because it waits on go-live. The expected order
    /// puts that one first. A cut scheduled in the past for after go-live gets offset 0, and Clear
    /// empties the shared schedule afterwards.
    /// </summary>
    [Fact]
    public async Task A_restart_drops_moves_that_came_due_and_keeps_those_waiting_on_go_live()
    {
        await using var app = new AppFixture();
        var schedule = app.Studio.Schedule;
        var camera = Guid.NewGuid();
        var overdue = new PelvaLia.Core.ActionSchedule.ScheduledMovement { MovementId = "m", SourceId = camera, FireAt = DateTime.UtcNow.AddMinutes(-5) };
        var later = new PelvaLia.Core.ActionSchedule.ScheduledMovement { MovementId = "m", SourceId = camera, FireAt = DateTime.UtcNow.AddHours(2) };
        var onAir = new PelvaLia.Core.ActionSchedule.ScheduledMovement { SourceId = camera, FireAt = DateTime.UtcNow.AddHours(-1), GoLiveOffset = 30 };

        schedule.Restore(new[] { overdue, later, onAir });
        Assert.Equal(new[] { onAir.Id, later.Id }, schedule.Items.Select(i => i.Id));
        Assert.True(schedule.IsWaitingForGoLive(onAir));
        Assert.Equal(0, schedule.ScheduleCut(camera, DateTime.UtcNow.AddHours(-1), afterGoLive: true).GoLiveOffset);
        schedule.Clear();
    }
}
