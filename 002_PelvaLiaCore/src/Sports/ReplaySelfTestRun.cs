/*
 * Runs a fixed series of replay-desk scenarios and records a pass or fail for each one. Every
 * scenario gets a fresh ReplayController wired to a fake host, and that host's clock moves only
 * when DelayAsync is awaited. RunAsync lets one run happen at a time by checking under _gate, then
 * walks Scenarios() in order. It turns a CheckFailed into that check's own text and any other
 * exception into its type name and message. It can then read a real buffer's status. Results are
 * read through Cases, a locked copy, and formatted by Report, TextReport and Summary.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The replay desk checks itself. Each scenario gets its own controller on test cameras,
/// a virtual clock and a recording player, and presses Replay Start and Replay End, Next
/// Angle, Pause, scrub, speed, the dial, Mark Start, Mark End, Stop, Replay the Score and
/// the photo finish; it never touches the program. When given the desk's ring, it also
/// reads how much each camera holds.
/// </summary>
public sealed class ReplaySelfTestRun {
    /// <summary>The checks as they finished, for the screen to draw in order.</summary>
    public IReadOnlyList<Case> Cases { get { lock (_gate) return _cases.ToList(); } }
    /// <summary>
    /// Set under _gate at the start of a run and cleared in RunAsync's finally block, so it drops
    /// back to false even when the live-buffer check throws.
    /// </summary>
    public bool IsRunning { get; private set; }
    public DateTime? StartedAt { get; private set; }
    public DateTime? FinishedAt { get; private set; }
    /// <summary>
    /// Passed and Failed each take their own snapshot through Cases. A case whose Passed is null
    /// counts in neither.
    /// </summary>
    public int Passed => Cases.Count(c => c.Passed == true);
    public int Failed => Cases.Count(c => c.Passed == false);

    /// <summary>
    /// Runs every scenario on a rig of its own, then, when given, checks the desk's ring.
    /// The live-ring check only reads the ring's sizes and what it holds; it changes
    /// nothing in it.
    /// </summary>
    public async Task<bool> RunAsync(IReplayBuffer? liveBuffer = null, IReadOnlyList<ReplayCamera>? liveCameras = null,
        Func<double>? liveNow = null) {
        // The check and the set happen together under the lock, so a second concurrent call
        // returns false and leaves the running call's cases alone. Clearing here drops the
        // previous run's results as soon as a new run starts.
        lock (_gate) {
            if (IsRunning) return false;
            IsRunning = true;
            _cases.Clear();
        }
        StartedAt = DateTime.UtcNow;
        // Cleared so that a report taken during the run shows no finish time.
        FinishedAt = null;
        Setup = "Two test cameras on a virtual clock, a recording player; program untouched.";
        try {
            // A new Rig per scenario means the virtual clock, the written-clip list and the cut
            // count never carry over from one scenario to the next.
            foreach (var (name, run) in Scenarios()) {
                try { await run(new Rig()).ConfigureAwait(false); Add(name, true, "ok"); }
                catch (CheckFailed f) { Add(name, false, f.Message); }
                catch (Exception ex) { Add(name, false, ex.GetType().Name + ": " + ex.Message); }
            }
            // The live check runs only after every scenario has finished. Null cameras become an
            // empty list, which records a single passing "no cameras" case.
            if (liveBuffer != null)
                LiveBufferHealth(liveBuffer, liveCameras ?? [], liveNow);
        }
        finally { FinishedAt = DateTime.UtcNow; IsRunning = false; }
        // True only means a run took place, not that every check passed; Failed tells that.
        return true;
    }

    /// <summary>
    /// A case with a null Passed is reported as "running". The literal Z in the time format matches
    /// StartedAt and FinishedAt, because both come from UtcNow. "folder" is always null.
    /// </summary>
    public JsonObject Report() {
        var cases = new JsonArray();
        foreach (var c in Cases)
            cases.Add(new JsonObject { ["name"] = c.Name, ["result"] = c.Passed is bool b ? (b ? "pass" : "fail") : "running", ["detail"] = c.Detail });
        return new JsonObject {
            ["running"] = IsRunning, ["passed"] = Passed, ["failed"] = Failed,
            ["startedAt"] = StartedAt?.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), ["finishedAt"] = FinishedAt?.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["folder"] = null, ["setup"] = Setup, ["cases"] = cases
        };
    }

    /// <summary>
    /// Produces one line per case, such as "[FAIL] Next Angle: it did not come round again", with
    /// the trailing newline trimmed. With no cases it returns an empty string.
    /// </summary>
    public string TextReport() {
        var sb = new StringBuilder();
        foreach (var c in Cases) sb.Append('[').Append(c.Passed is bool b ? (b ? "PASS" : "FAIL") : "....").Append("] ").Append(c.Name)
            .Append(": ").Append(c.Detail).Append('\n');
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// The %@ placeholders are filled in argument order, and the counts are formatted in the
    /// current culture. Failed and Cases.Count come from separate snapshots.
    /// </summary>
    public string Summary() => Failed == 0
        ? L10n.Get("Replay self-test passed: %@ checks.", Cases.Count.ToString(CultureInfo.CurrentCulture))
        : L10n.Get("Replay self-test: %@ of %@ checks failed. See the log.", Failed.ToString(CultureInfo.CurrentCulture), Cases.Count.ToString(CultureInfo.CurrentCulture));

    private void Add(string name, bool ok, string detail) { lock (_gate) _cases.Add(new Case(name, ok, detail)); }

    /// <summary>One check of the desk's real ring, read-only.</summary>
    private void LiveBufferHealth(IReplayBuffer buffer, IReadOnlyList<ReplayCamera> cameras, Func<double>? now) {
        // Status is read once, so every camera is judged against one snapshot, while NewestTime is
        // asked for each camera separately.
        var status = buffer.Status();
        if (cameras.Count == 0) { Add("Live buffer", true, "no cameras are set to buffer"); return; }
        foreach (var cam in cameras) {
            var name = "Live buffer: " + cam.Name;
            // A camera missing from the status fails as "not buffering". A camera with a non-null
            // Refusal fails with that reason, and neither case goes on to the freshness test.
            if (!status.TryGetValue(cam.SourceId, out var s)) { Add(name, false, "not buffering"); continue; }
            if (s.Refusal is { } refusal) { Add(name, false, "refused (" + refusal + ")"); continue; }
            // With no clock, every camera that got this far passes. Otherwise its newest frame
            // must be under 2 s old, and a null NewestTime fails. For example, if now is 500.0, a
            // newest frame at 498.5 gives 1.5 and passes, while one at 497.9 gives 2.1 and fails.
            var moving = now == null || buffer.NewestTime(cam.SourceId) is { } t && now() - t < 2.0;
            // MB comes from integer division by 1,048,576, so 3,500,000 bytes shows as 3 MB and
            // anything under that divisor shows as 0. The seconds are formatted with one decimal
            // in the current culture.
            Add(name, moving, $"{s.SpanSeconds:0.0} s buffered, {s.Bytes / 1_048_576} MB" + (moving ? "" : ", no new frames for 2 s"));
        }
    }

    private sealed class Rig {
        public readonly ReplayController C;
        public readonly SelfTestHost H = new();
        public int Cuts;

        public Rig() {
            // Cuts counts each call the controller makes to the StartShotCut delegate, and the
            // delegate always reports success. Scenarios compare the count with 0 or 1.
            C = new ReplayController(H) { ArchivesMarks = false, StartShotCut = () => { Cuts++; return true; } };
            C.Sync(null, 0);
        }

        /// <summary>One Mark Start ... Mark End press, and its whole save, so a scenario
        /// has a take to replay.</summary>
        public async Task SaveOne(double seconds) {
            // The virtual clock moves by the given number of seconds between the two presses. The
            // null-forgiving await assumes MarkEnd has set CaptureTask, so the take's clips are
            // written before SaveOne returns.
            C.MarkStart(GameEventSource.OperatorDesk, false);
            await H.DelayAsync(seconds);
            C.MarkEnd(GameEventSource.OperatorDesk);
            await C.CaptureTask!;
        }
    }

    /// <summary>
    /// RunAsync turns the thrown CheckFailed into a failed case whose detail is this text, so each
    /// text describes the failure, not the expectation.
    /// </summary>
    private static void Check(bool ok, string what) { if (!ok) throw new CheckFailed(what); }
    /// <summary>
    /// An absolute tolerance of 1e-6, suited to spans built from the same virtual-clock values.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) < 1e-6;

    private sealed class CheckFailed(string message) : Exception(message);

    /// <summary>
    /// The order of the yields is the order of the cases in every report.
    /// </summary>
    private static IEnumerable<(string Name, Func<Rig, Task> Run)> Scenarios() {
        // Checks one at a time, and each states what it proves in the report.
        yield return ("Replay Start with nothing saved", async r => {
            await r.C.ReplayAsync(ReplayWhich.Start);
            Check(!r.C.IsPlaying, "a replay started");
            Check(r.C.Problem == ReplayProblem.NoReplaySaved, "it did not say no replay is saved");
        });
        yield return ("Replay End with nothing saved", async r => {
            // With nothing saved, Replay End is expected to save and play anyway. The first
            // written span must be BeforeEnd long, within 0.01, and must not end before the press
            // time.
            var w = r.C.MarkWindow();
            var pressed = r.H.T;
            await r.C.ReplayAsync(ReplayWhich.End);
            Check(r.C.IsPlaying, "nothing played");
            // Two clips match the host's two buffered cameras and its AngleCount of 2.
            Check(r.C.LatestTake?.Clips.Count == 2, "it did not save every camera");
            var span = r.H.Written[0].Item2;
            Check(Math.Abs(span.End - span.Start - w.BeforeEnd) < 0.01 && span.End >= pressed,
                "the clip is not the last seconds before the press");
            r.C.Stop();
            Check(!r.C.IsPlaying && r.H.PlayerImpl.Current is null, "Stop left it playing");
        });
        yield return ("Mark Start without the cut", async r => {
            r.C.MarkStart(GameEventSource.OperatorDesk, false);
            Check(r.Cuts == 0, "it cut to the start shot");
            // Both lights are read at the current virtual time, right after the press.
            Check(r.C.IsStartLit(r.H.T) && !r.C.IsEndLit(r.H.T), "the lights are wrong");
            Check(r.H.PlayerImpl.Current is null, "program changed");
            await Task.CompletedTask;
        });
        yield return ("Mark Start, Mark End and Replay End", async r => {
            var w = r.C.MarkWindow();
            var start = r.C.MarkStart(GameEventSource.OperatorDesk).Time;
            Check(r.Cuts == 1, "the start-shot cut did not happen once");
            // The wait is 2 s longer than BeforeEnd. For example, if MarkStart returned 1000 with
            // BeforeStart 3, BeforeEnd 4 and AfterEnd 1, the end mark lands at 1006 and the
            // expected span runs from 997 to 1007.
            await r.H.DelayAsync(w.BeforeEnd + 2);
            var end = r.C.MarkEnd(GameEventSource.OperatorDesk).Time;
            await r.C.CaptureTask!;
            Check(r.H.Written.Count == 2, "it did not save every camera");
            Check(r.H.Written.All(x => Near(x.Item2.Start, start - w.BeforeStart) && Near(x.Item2.End, end + w.AfterEnd)),
                "the saved span is wrong");
            // Replay End on an already saved take must reuse it, so the written count must stay
            // the same.
            var written = r.H.Written.Count;
            await r.C.ReplayAsync(ReplayWhich.End);
            Check(r.C.IsPlaying && r.H.Written.Count == written, "Replay End wrote again or did not play");
            var item = r.H.PlayerImpl.Current!;
            // The clip's Duration comes from the span that WriteClipAsync recorded, so the offset
            // must sit BeforeEnd plus AfterEnd seconds before the clip's end.
            Check(Near(item.Offset, item.Duration - (w.BeforeEnd + w.AfterEnd)), "it did not start the end seconds from the end");
        });
        yield return ("Replay Start plays from the beginning", async r => {
            await r.SaveOne(8);
            await r.C.ReplayAsync(ReplayWhich.Start);
            Check(r.C.IsPlaying && Near(r.H.PlayerImpl.Current!.Offset, 0), "it did not play from the start");
        });
        yield return ("Slow while a replay plays", async r => {
            await r.C.ReplayAsync(ReplayWhich.End);
            r.C.TogglePill(ReplayPill.Slow);
            // Slow is expected to set exactly the settings' SlowMotionRate, and a second toggle
            // must put the rate back to 1.0.
            Check(Near(r.H.PlayerImpl.Current!.Rate, r.C.Settings().SlowMotionRate), "the speed did not change");
            r.C.TogglePill(ReplayPill.Slow);
            Check(Near(r.H.PlayerImpl.Current!.Rate, 1.0), "the speed did not come back");
        });
        yield return ("Next Angle", async r => {
            await r.C.ReplayAsync(ReplayWhich.End);
            var first = r.H.PlayerImpl.Current!.Path;
            // With two clips, Next Angle is expected to move to the second clip and then wrap back
            // to the first.
            r.C.NextAngle();
            Check(r.H.PlayerImpl.Current!.Path == r.C.LatestTake!.Clips[1].Path, "it did not go to the other camera");
            r.C.NextAngle();
            Check(r.H.PlayerImpl.Current!.Path == first, "it did not come round again");
        });
        yield return ("Scrub, pause and stop", async r => {
            await r.C.ReplayAsync(ReplayWhich.End);
            await r.H.DelayAsync(1);
            // A backward scrub is expected to pause the clip. The next two toggles must resume it
            // and then pause it again without leaving replay.
            r.C.Scrub(-0.5);
            Check(!r.C.IsClipRunning, "scrubbing did not pause");
            r.C.TogglePause();
            Check(r.C.IsClipRunning, "play did not resume");
            r.C.TogglePause();
            Check(!r.C.IsClipRunning && r.C.IsPlaying, "pause did not hold");
            r.C.Stop();
            Check(!r.C.IsPlaying, "stop did not return to live");
        });
        yield return ("Holding the dial", async r => {
            await r.SaveOne(6);
            await r.C.LoadLatestPausedAsync();
            Check(r.C.IsPlaying && !r.C.IsClipRunning && Near(r.H.PlayerImpl.Current!.Offset, 0),
                "it did not load paused on the first frame");
            // Loaded paused, the clip's remaining share must be above 0.97. After 2 s of play it
            // must drop below that.
            Check(r.C.RemainingFraction() > 0.97, "the remaining ring is not full");
            r.C.TogglePause();
            await r.H.DelayAsync(2);
            Check(r.C.RemainingFraction() < 0.97, "it did not play on");
        });
        yield return ("Stop beside a lit Mark Start", async r => {
            var w = r.C.MarkWindow();
            r.C.MarkStart(GameEventSource.OperatorDesk, false);
            await r.H.DelayAsync(1);
            // Stop while Mark Start is lit must save nothing. The later Mark End is then expected
            // to save the usual last-seconds span around its own time, as if there had been no
            // start mark.
            r.C.StopRecording(GameEventSource.OperatorDesk);
            Check(r.C.LatestTake is null && r.H.Written.Count == 0, "Stop saved something");
            await r.H.DelayAsync(1);
            var end = r.C.MarkEnd(GameEventSource.OperatorDesk).Time;
            await r.C.CaptureTask!;
            Check(Near(r.H.Written[0].Item2.Start, end - w.BeforeEnd) && Near(r.H.Written[0].Item2.End, end + w.AfterEnd),
                "the later Mark End did not save the last seconds");
        });
        yield return ("Replay the Score", async r => {
            // The score span runs from 8 s to 1 s before the current virtual time, and only one
            // camera is expected to be written.
            var start = r.H.T - 8.0; var end = r.H.T - 1.0;
            await r.C.ReplayScoreAsync(start, end);
            Check(r.C.IsPlaying && r.C.LastWritten.Count == 1, "it did not play one camera");
            Check(Near(r.H.Written[0].Item2.Start, start) && Near(r.H.Written[0].Item2.End, end),
                "the span is not start to the end of the score");
            r.C.Stop();
            Check(!r.C.IsPlaying, "stop did not return to live");
        });
        yield return ("Photo finish held frame", async r => {
            await r.SaveOne(3);
            await r.C.ToggleHeldFrameAsync(HeldFrameKind.PhotoFinish);
            // Held rises when the host starts a held image and falls when it clears one, so 1 and
            // then 0 show a single hold and its release.
            Check(r.C.IsHoldingFrame && r.H.Held == 1, "the frame was not held");
            // A replay while the held frame is up, and it says so instead of cutting.
            await r.C.ReplayAsync(ReplayWhich.End);
            Check(r.C.Problem == ReplayProblem.HeldFrameOnProgram, "a replay was allowed over the held frame");
            r.C.ReleaseHeldFrame();
            Check(!r.C.IsHoldingFrame && r.H.Held == 0, "release did not return to live");
        });
        yield return ("Replay End again while it plays", async r => {
            await r.SaveOne(8);
            await r.C.ReplayAsync(ReplayWhich.End);
            // Playing for 2 s before the second press shows that the press restarts the end window
            // rather than carrying on or writing a new clip.
            await r.H.DelayAsync(2);
            var written = r.H.Written.Count;
            await r.C.ReplayAsync(ReplayWhich.End);
            var w = r.C.MarkWindow();
            var item = r.H.PlayerImpl.Current!;
            Check(r.C.IsPlaying && r.H.Written.Count == written, "it wrote again or stopped");
            Check(Near(item.Offset, item.Duration - (w.BeforeEnd + w.AfterEnd)), "it did not start over");
        });
    }

    /// <summary>A ring that reports every test camera as buffered up to the virtual clock.</summary>
    private sealed class SelfTestBuffer(Func<double> now, Guid[] cameras) : IReplayBuffer {
        /// <summary>
        /// Every listed camera reports the same fixed status with no refusal. NewestTime is the
        /// virtual now for those cameras and null for any other id.
        /// </summary>
        public IReadOnlyDictionary<Guid, ReplayCameraStatus> Status() =>
            cameras.ToDictionary(c => c, _ => new ReplayCameraStatus(100, 1000, null));
        public double? OldestTime(Guid cameraId) => now() - 100;
        public double? NewestTime(Guid cameraId) => cameras.Contains(cameraId) ? now() : null;
        /// <summary>
        /// Video is always reported present at a fixed size. Update and RemoveAll do nothing.
        /// </summary>
        public bool HasVideo(Guid cameraId, double start, double end) => true;
        public long VideoBytes(Guid cameraId, double start, double end) => 1000;
        public void Update(ReplayBufferConfig config) { }
        public void RemoveAll() { }
    }

    private sealed class SelfTestPlayer(Func<double> now) : IReplayPlayer {
        /// <summary>
        /// Filled by the host's WriteClipAsync and keyed by path. An unknown path plays as 10 s
        /// long.
        /// </summary>
        public readonly Dictionary<string, double> Durations = [];
        /// <summary>
        /// Only one item plays at a time. Start replaces it, End clears it, and every id-taking
        /// method acts only when the id matches Current.
        /// </summary>
        public Item? Current;
        public sealed class Item { public Guid Id; public string Path = ""; public double Rate, StartedAt, Offset, Duration; public bool Paused; }

        public void Start(Guid id, string name, string path, double volume, double rate, double startAt, bool paused) =>
            Current = new Item { Id = id, Path = path, Rate = rate, StartedAt = now(), Offset = startAt, Paused = paused,
                Duration = Durations.GetValueOrDefault(path, 10) };
        public void End() => Current = null;
        /// <summary>
        /// Roll runs before the rate changes, so the time already played at the old rate is folded
        /// into Offset. For example, with offset 2, rate 0.5, start 1000 and now 1004, Roll makes
        /// the offset 3 and restarts the timing at 1004.
        /// </summary>
        public void SetRate(Guid id, double rate) { if (Current is { } i && i.Id == id) { Roll(); i.Rate = rate; } }
        public void SetVolume(Guid id, double volume) { }
        public void SetPlaybackEnd(double? seconds, Guid id) { }
        public void TogglePlayback(Guid id) { if (Current is { } i && i.Id == id) { Roll(); i.Paused = !i.Paused; } }
        /// <summary>
        /// The seek starts from the rolled-forward position and is clamped to between 0 and
        /// Duration.
        /// </summary>
        public void SeekBy(Guid id, double seconds) { if (Current is { } i && i.Id == id) { Roll(); i.Offset = Math.Clamp(i.Offset + seconds, 0, i.Duration); } }
        public bool IsPlaying(Guid id) => Current is { } i && i.Id == id && !i.Paused;
        public bool IsStarting(Guid id) => false;
        public double? Duration(Guid id) => Current is { } i && i.Id == id ? i.Duration : null;
        public double CurrentTime(Guid id) => Current is { } i && i.Id == id ? Position() : 0;
        public double? Rate(Guid id) => Current is { } i && i.Id == id ? i.Rate : null;

        private void Roll() { if (Current is { } i && !i.Paused) { i.Offset = Position(); i.StartedAt = now(); } }
        /// <summary>
        /// A paused item adds no elapsed time, and the position never passes Duration. For example,
        /// with offset 1, rate 1, start 1000, now 1012 and duration 10, the position is min(10,
        /// 13), which is 10.
        /// </summary>
        private double Position() => Current is { } i ? Math.Min(i.Duration, i.Offset + (i.Paused ? 0 : (now() - i.StartedAt) * i.Rate)) : 0;
    }

    private sealed class SelfTestHost : IReplayHost {
        private readonly SelfTestBuffer _buffer;
        public readonly SelfTestPlayer PlayerImpl;
        /// <summary>
        /// The one virtual clock, read by Now, the buffer and the player. Only DelayAsync moves it.
        /// </summary>
        public double T = 1000.0;
        public int Held;
        /// <summary>
        /// New ids for each host. _a is the live camera and is named "Test 1".
        /// </summary>
        private readonly Guid _a = Guid.NewGuid(), _b = Guid.NewGuid();
        private readonly SportsReplaySettings _settings = new() { AngleCount = 2 };
        public readonly List<(Guid, ReplaySpan)> Written = [];

        public SelfTestHost() {
            _buffer = new SelfTestBuffer(() => T, [_a, _b]);
            PlayerImpl = new SelfTestPlayer(() => T);
        }

        public double Now => T;
        /// <summary>
        /// Every delay moves the clock by at least 1 ms, even for zero or negative input, and
        /// completes at once. The token is ignored.
        /// </summary>
        public Task DelayAsync(double seconds, CancellationToken ct = default) { T += Math.Max(seconds, 0.001); return Task.CompletedTask; }
        public IReplayBuffer Buffer => _buffer;
        public IReplayPlayer Player => PlayerImpl;
        public SportsReplaySettings ReplaySettings => _settings;
        public void SettingsChanged() { }
        public SportKind Sport => SportKind.Basketball;
        public bool ReplayUnlocked => true;
        public bool SpeedRampWanted => false;
        public IReadOnlyList<ReplayCamera> BufferedCameras() => [new(_a, "Test 1", 1), new(_b, "Test 2", 2)];
        public int ConnectedCameraCount => 2;
        /// <summary>
        /// Any id other than _a is named "Test 2".
        /// </summary>
        public string CameraName(Guid id) => id == _a ? "Test 1" : "Test 2";
        public Guid? LiveCameraId => _a;
        public Guid? CommandOverrideSourceId => null;
        public void ToggleCameraOverride(Guid id) { }
        public string ReplaysFolder() => Path.GetTempPath();
        public bool CutToStartShot() => true;
        public void NoteMarker(SportsMarker marker) { }
        public void NoteClip(SavedReplay clip) { }
        /// <summary>
        /// No file is written. The span is only recorded, and its duration is handed to the player
        /// so that playback length matches the saved span.
        /// </summary>
        public Task<double?> WriteClipAsync(Guid cameraId, ReplaySpan span, string path, CancellationToken ct) {
            Written.Add((cameraId, span));
            PlayerImpl.Durations[path] = span.Duration;
            return Task.FromResult<double?>(span.Duration);
        }
        public bool FileExists(string path) => true;
        public string? RemoveFile(string path) => null;
        public DateTime LocalNow => DateTime.Now;
        /// <summary>
        /// Returns a bare object as the image, at the requested time.
        /// </summary>
        public Task<HeldStill> BuildHeldStillAsync(HeldFrameKind kind, Guid cameraId, double time) => Task.FromResult(new HeldStill(new object(), time, null));
        public void StartHeldImage(Guid id, object image) => Held++;
        public void UpdateHeldImage(Guid id, object image) { }
        public void ClearHeld(Guid id) => Held--;
        public void ShowMessage(string text) { }
    }

    /// <summary>
    /// Guarded by _gate. Cases hands out copies.
    /// </summary>
    private readonly List<Case> _cases = [];
    private readonly object _gate = new();
    /// <summary>What was set up, for the report.</summary>
    public string Setup { get; private set; } = "";
    /// <summary>
    /// Passed is null only for a check still running. Add always gives true or false.
    /// </summary>
    public sealed record Case(string Name, bool? Passed, string Detail);
}
