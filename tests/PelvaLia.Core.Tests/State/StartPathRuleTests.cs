/*
 * Runs the studio's start-time watches without real time passing. ManualClock supplies the time
 * the studio reads, and ManualTimers records every timer the app creates so a test runs only the
 * callbacks it picks. Start builds an AppFixture over both, starts it, and wraps it in a Started
 * record. Started.Tick fires the single StudioHost.StartAsync timer with a given period. Most
 * tests set settings or cut sources, advance the clock, tick, and assert on the PTZ lock, the
 * low-FPS cut and fallback, the sports director, capability probes, stage-zone tiers or pack
 * actions. One test instead builds a SportsCameraDirector over a stub host.
 */
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.Core.Tests.State;

/// <summary>Time that moves only when a test moves it.</summary>
public sealed class ManualClock : IClock
{
    /// <summary>
    /// Both clocks start at fixed values, so a run never depends on the machine's clock.
    /// </summary>
    public DateTime UtcNow { get; set; } = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    public TimeSpan Monotonic { get; set; } = TimeSpan.FromSeconds(1000);
    /// <summary>
    /// Both clocks move by the same amount, so code reading either sees the same elapsed time;
    /// Advance(2.9) takes Monotonic from 1000 s to 1002.9 s.
    /// </summary>
    public void Advance(double seconds) { Monotonic += TimeSpan.FromSeconds(seconds); UtcNow += TimeSpan.FromSeconds(seconds); }
}

/// <summary>Timers that fire only when a test fires them, picked by where their callback was written and their period.</summary>
public sealed class ManualTimers : ITimerFactory
{
    /// <summary>
    /// Timers are never removed, even when stopped or disposed; Fire skips them through IsRunning,
    /// and both Create and Fire take this lock.
    /// </summary>
    private readonly List<Timer> _all = new();

    /// <summary>
    /// Nothing is scheduled here: the timer only records Start and Stop, and its callback runs only
    /// when Fire selects it.
    /// </summary>
    public IAppTimer Create(Action callback) { var t = new Timer(callback); lock (_all) _all.Add(t); return t; }

    /// <summary>Fires each running timer whose callback is in <paramref name="where"/> ("Type.Method", a lambda's enclosing method included) with that period.</summary>
    public int Fire(string where, double periodSeconds)
    {
        Timer[] due;
        // A timer matches only if it is running, its period equals the requested seconds exactly,
        // and its Where contains the text. A timer started without a period never matches. The
        // matches are copied to an array under the lock and run after the lock is released, so a
        // callback that creates a timer doesn't change the list while it is being read.
        lock (_all) due = _all.Where(t => t.IsRunning && t.Period == TimeSpan.FromSeconds(periodSeconds) && t.Where.Contains(where)).ToArray();
        foreach (var t in due) t.Callback();
        // Tick asserts that this count is exactly 1, so a filter that matches nothing or matches
        // two timers fails loudly.
        return due.Length;
    }

    private sealed class Timer(Action callback) : IAppTimer
    {
        public Action Callback { get; } = callback;
        /// <summary>
        /// Outer climbs DeclaringType to the outermost type, so a callback declared inside a nested
        /// type is still named by its outer type, as in "StudioHost.&lt;StartAsync&gt;".
        /// </summary>
        public string Where { get; } = Outer(callback.Method.DeclaringType) + "." + callback.Method.Name;
        public TimeSpan? Period { get; private set; }
        public bool IsRunning { get; private set; }
        /// <summary>
        /// dueTime is ignored, because only the running flag and the period matter to Fire; calling
        /// Start again replaces the period.
        /// </summary>
        public void Start(TimeSpan dueTime, TimeSpan? period = null) { IsRunning = true; Period = period; }
        public void Stop() => IsRunning = false;
        public void Dispose() => Stop();
        private static string Outer(Type? t) { while (t?.DeclaringType is { } d) t = d; return t?.Name ?? ""; }
    }
}

/// <summary>The watches StudioHost starts: the PTZ live lock, the low-FPS cut, the sports camera
/// director, stage zones and pack cards, driven by the studio's own timers on a test clock.</summary>
public class StartPathRuleTests
{
    sealed record Started(AppFixture App, ManualClock Clock, ManualTimers Timers) : IAsyncDisposable
    {
        public Studio S => App.Studio;
        /// <summary>
        /// The null-forgiving access means a started studio must have a program auto switcher, or
        /// every test using Engine throws.
        /// </summary>
        public AutoSwitcherEngine Engine => S.ProgramAutoSwitcher!;
        /// <summary>The program-output poll (0.1 s), the sports tick (0.2 s) or the low-FPS watch (0.5 s).</summary>
        public void Tick(double period) => Assert.Equal(1, Timers.Fire("StudioHost.<StartAsync>", period));
        /// <summary>
        /// The id is fresh each call. With usable set the camera is marked always available, which
        /// is what lets it serve as a cut target in the low-FPS and sports tests; otherwise the
        /// setting is left alone.
        /// </summary>
        public Guid Camera(CameraGroup group, bool usable = false)
        {
            var id = Guid.NewGuid();
            S.AssignCamera(id, group);
            if (usable) S.Settings.AlwaysAvailableSources[id] = true;
            return id;
        }
        public ValueTask DisposeAsync() => App.DisposeAsync();
    }

    static async Task<Started> Start(Studio.PtzPlatform? ptz = null)
    {
        var clock = new ManualClock();
        var timers = new ManualTimers();
        // Without a given platform the fixture gets a default PtzPlatform, whose heads answer
        // nothing.
        var app = new AppFixture(clock, timers, ptz ?? new Studio.PtzPlatform());
        await app.StartAsync();
        return new Started(app, clock, timers);
    }

    [Fact]
    public async Task The_live_lock_holds_the_on_air_camera_only_among_several_and_spares_an_allowed_override()
    {
        await using var t = await Start();
        t.S.Settings.PtzRestrictionEnabled = true;
        t.S.Settings.PtzRestrictionAllowOverride = true;
        var live = t.Camera(CameraGroup.GroupA);
        t.Engine.CutTo(live);
        // Each rule change is applied only on the next 0.1 s program poll, which is why every step
        // ticks before asserting; with one camera the on-air one is not locked.
        t.Tick(0.1);
        Assert.False(t.S.Ptz.IsRestricted(live));

        var other = t.Camera(CameraGroup.GroupB);
        t.Tick(0.1);
        // Once a second camera exists, only the on-air camera is locked and manual moves on it are
        // refused.
        Assert.True(t.S.Ptz.IsRestricted(live));
        Assert.False(t.S.Ptz.IsRestricted(other));
        Assert.False(t.S.Ptz.CanMove(live, fromDetailWindow: false, PtzCommandSource.Manual));

        // With overrides allowed, pointing the command override at the other camera leaves neither
        // camera locked; disallowing overrides then locks that camera, and turning the restriction
        // off frees it.
        t.S.CommandOverrideSourceId = other;
        t.Tick(0.1);
        Assert.False(t.S.Ptz.IsRestricted(other));
        Assert.False(t.S.Ptz.IsRestricted(live));
        t.S.Settings.PtzRestrictionAllowOverride = false;
        t.Tick(0.1);
        Assert.True(t.S.Ptz.IsRestricted(other));
        t.S.Settings.PtzRestrictionEnabled = false;
        t.Tick(0.1);
        Assert.False(t.S.Ptz.IsRestricted(other));
    }

    [Fact]
    public async Task A_starved_live_camera_is_cut_after_the_grace_a_pause_restarts_the_wait_and_with_none_left_the_fallback_shows()
    {
        await using var t = await Start();
        t.S.Settings.LowFPSGraceSeconds = 3;
        var starved = t.Camera(CameraGroup.GroupA);
        var spare = t.Camera(CameraGroup.GroupB, usable: true);
        t.Engine.CutTo(starved);

        // The first 0.5 s tick starts the starved camera's wait at monotonic 1000 s.
        t.Tick(0.5);
        t.Clock.Advance(2);
        // The pause discards the 2 s already waited. The wait restarts at the first tick after
        // resume, at 1004 s, so with a 3 s grace the cut is due at 1007 s. At 1006.9 s the starved
        // camera is still live; at 1007.0 s the spare takes over.
        t.S.AutoSwitcherPause();
        t.Tick(0.5);
        t.S.AutoSwitcherResume();
        t.Clock.Advance(2);
        t.Tick(0.5);
        t.Clock.Advance(2.9);
        t.Tick(0.5);
        Assert.Equal(starved, t.Engine.CurrentSourceId);
        t.Clock.Advance(0.1);
        t.Tick(0.5);
        Assert.Equal(spare, t.Engine.CurrentSourceId);

        // The spare is usable though below its minimum: it is held, however long.
        t.Clock.Advance(60);
        t.Tick(0.5);
        t.Clock.Advance(60);
        t.Tick(0.5);
        Assert.Equal(spare, t.Engine.CurrentSourceId);

        // Once the spare is no longer always available, the next tick still reports Live. After
        // another full 3 s grace the fallback leaves Live, while the program source stays on the
        // spare.
        t.S.Settings.AlwaysAvailableSources[spare] = false;
        t.Tick(0.5);
        Assert.Equal(FallbackPhase.Live, t.S.Fallback.Phase);
        t.Clock.Advance(3);
        t.Tick(0.5);
        Assert.Equal(spare, t.Engine.CurrentSourceId);
        Assert.NotEqual(FallbackPhase.Live, t.S.Fallback.Phase);
    }

    [Fact]
    public async Task The_sports_director_releases_a_left_start_shot_and_without_the_pack_leaves_cuts_alone()
    {
        await using var t = await Start();
        var a = t.Camera(CameraGroup.GroupA, usable: true);
        var c = t.Camera(CameraGroup.GroupC, usable: true);
        t.S.SportsCameraSettings.IsEnabled = true;
        t.S.SportsScoreboard.Board.ClockRunning = true;
        t.Engine.CutTo(a);
        // The start shot is kept while its camera stays on air through a 0.2 s sports tick.
        t.S.SportsCameraDirector.StartShotCameraId = a;
        t.Tick(0.2);
        Assert.Equal(a, t.S.SportsCameraDirector.StartShotCameraId);

        // Cutting away from the start-shot camera clears StartShotCameraId on the next tick, and
        // the decision stays a Normal cut.
        t.Engine.CutTo(c);
        t.Tick(0.2);
        Assert.Null(t.S.SportsCameraDirector.StartShotCameraId);
        Assert.Equal(SportsCutKind.Normal, t.S.SportsCameraDirector.Decision.Kind);
    }

    [Fact]
    public void A_running_board_clock_before_the_start_is_live_play_only_for_a_sport_with_a_clock()
    {
        var host = new DirectorHost();
        host.Settings.IsEnabled = true;
        host.Board.ClockRunning = true;
        var director = new SportsCameraDirector(host);

        // Assert.Same shows the decision reuses the settings' own group collection. Baseball with
        // a running clock before the start gets the stoppage groups; Basketball gets the live-play
        // groups.
        host.Scoreboard.Sport = SportKind.Baseball;
        director.Update(0);
        Assert.Same(host.Settings.StoppageGroups, director.Decision.Groups);
        host.Scoreboard.Sport = SportKind.Basketball;
        director.Update(0.2);
        Assert.Same(host.Settings.LivePlayGroups, director.Decision.Groups);
    }

    /// <summary>The director's host with no game flow attached (Pregame), no replay and no cameras.</summary>
    sealed class DirectorHost : ICameraDirectorHost
    {
        public SportsCameraSettings Settings { get; } = new();
        public bool SportsScoreboardUnlocked => true;
        public Scoreboard Board { get; } = new();
        public SportsScoreboardSettings Scoreboard { get; } = new();
        /// <summary>
        /// The flow is fixed at Pregame, so every director update in that test runs as before the
        /// start.
        /// </summary>
        public GameState FlowState => GameState.Pregame;
        public double? LatestActionStartTime => null;
        public Guid? CurrentAutoSwitcherSourceId => null;
        public IEnumerable<Guid> ObsbotCameraIds => [];
        public void SetAiTracking(Guid cameraId, bool on) { }
        public void SetAutoFrameEnabled(bool enabled, Guid sourceId) { }
    }

    [Fact]
    public async Task A_queued_capability_probe_runs_on_the_program_poll_and_waits_while_its_camera_is_on_air()
    {
        await using var t = await Start();
        var live = t.Camera(CameraGroup.GroupA);
        var idle = t.Camera(CameraGroup.GroupB);
        t.Engine.CutTo(live);
        // Both cameras are queued. Each 0.1 s poll runs probes only for cameras that are off air:
        // the idle camera's probe is refused, logged and dropped, while the live camera's waits.
        // After cutting to the idle camera, the live camera's probe runs and the queue empties.
        t.S.Ptz.NoteCameraForCapabilityTest(live, "Live Cam");
        t.S.Ptz.NoteCameraForCapabilityTest(idle, "Idle Cam");

        // No head answers here, so the probe that runs is refused and leaves the queue.
        t.Tick(0.1);
        Assert.Equal([live], t.S.Ptz.PendingCapabilityProbes);
        Assert.Contains(t.App.Log.Lines, l => l.Contains("probe failed for Idle Cam"));
        t.Engine.CutTo(idle);
        t.Tick(0.1);
        Assert.Empty(t.S.Ptz.PendingCapabilityProbes);
    }

    [Fact]
    public async Task An_NDI_head_whose_PTZ_answer_comes_after_its_receiver_starts_is_found_capable_on_a_later_poll()
    {
        var head = new NdiHead();
        await using var t = await Start(new Studio.PtzPlatform { Ndi = head });
        var ndi = new DiscoveredNdiSource("STAGE (Pulpit)", "");
        t.S.AttachSources(new CameraSwitchingRuleTests.FakeSources { NdiSources = [ndi] });
        t.S.MarkNdiSourceActive(ndi.Id);
        // Marking the receiver active does not make it capable while the head still says PTZ is
        // unsupported.
        Assert.False(t.S.Ptz.IsPtzCapable(ndi.Id));

        // The answer arrives with the connection's metadata; it is taken once the reprobe wait
        // (on the PTZ engine's own clock) is over.
        head.IsSupported = true;
        // The head now answers yes, but this poll still reports not capable, because the reprobe
        // wait has not passed.
        t.Tick(0.1);
        Assert.False(t.S.Ptz.IsPtzCapable(ndi.Id));
        // A zero reprobe wait, announced through SettingsChanged, lets the very next poll take the
        // answer.
        t.S.Settings.PtzCapabilityReprobeSeconds = 0;
        t.S.SettingsChanged();
        t.Tick(0.1);
        Assert.True(t.S.Ptz.IsPtzCapable(ndi.Id));
    }

    /// <summary>An NDI receiver's PTZ channel whose answer the test sets.</summary>
    sealed class NdiHead : INdiPtzChannelProvider, PelvaLia.Core.Ptz.INdiPtzChannel
    {
        public bool IsSupported { get; set; }
        /// <summary>
        /// Every source id gets this same channel, so the single IsSupported flag answers for all
        /// receivers.
        /// </summary>
        public PelvaLia.Core.Ptz.INdiPtzChannel? ChannelFor(Guid sourceId) => this;
        public void PanTiltSpeed(float pan, float tilt) { }
        public void ZoomSpeed(float speed) { }
        public void FocusSpeed(float speed) { }
        public void AutoFocus() { }
        public void StorePreset(int index) { }
        public void RecallPreset(int index, float speed) { }
        public void ExposureAuto() { }
        public void WhiteBalanceAuto() { }
    }

    // The detector is made on the first stage-zone pass, after the program switcher took its copy
    // of the inputs at start.
    [Fact]
    public async Task Stage_zone_readings_reach_the_running_program_switcher_and_the_cue_host()
    {
        await using var t = await Start();
        // A vision factory is set before the sweep, because the detector is only created over an
        // analyzer.
        t.S.AutoFrameVision = () => new BlindVision();
        var camera = t.Camera(CameraGroup.GroupA);
        // Fires the 0.5 s stage-zone sweep directly, which creates the detector after start.
        Assert.Equal(1, t.Timers.Fire("Studio.SweepStageZones", 0.5));
        var detector = t.S.StageZoneDetector!;
        detector.CommitOccupancy(true, camera);

        // One committed reading must show both in the cue host's check and in the switcher's
        // inputs as the Person tier.
        Assert.True(t.S.CueZoneOccupied!(camera));
        Assert.Equal(ZoneTier.Person, t.Engine.Inputs.ZoneTier?.Invoke(camera));
    }

    [Fact]
    public async Task A_face_whose_person_left_the_zone_is_dropped_so_the_zone_reads_empty()
    {
        await using var t = await Start();
        t.S.AutoFrameVision = () => new BlindVision();
        var camera = t.Camera(CameraGroup.GroupA);
        Assert.Equal(1, t.Timers.Fire("Studio.SweepStageZones", 0.5));
        var detector = t.S.StageZoneDetector!;
        // Two passes of the rectangle and facing hysteresis are enough to raise the camera to the
        // Face tier.
        for (var i = 0; i < 2; i++) { detector.ApplyFaceRectHysteresis(true, camera); detector.ApplyFaceFrontHysteresis(true, camera); }
        Assert.Equal(ZoneTier.Face, t.Engine.Inputs.ZoneTier?.Invoke(camera));
        detector.CommitOccupancy(false, camera);

        var zone = new StageZone([new(0, 0), new(1, 0), new(1, 1)]);
        // Four analyses of a black 8×8 frame, where the analyzer finds no one, are needed before
        // the zone reads Empty.
        for (var i = 0; i < 4; i++) detector.Analyze(camera, BgraFrame.Solid(8, 8, 0, 0, 0), zone, usePersonDetection: true);
        Assert.Equal(ZoneTier.Empty, t.Engine.Inputs.ZoneTier?.Invoke(camera));
    }

    [Fact]
    public async Task Pack_cards_from_a_phone_are_refused_in_the_trial_before_any_handler_runs()
    {
        await using var t = await Start();
        var speed = t.S.Teleprompter.Opts.SpeedOffset;
        var failures = new List<string>();
        // Any refusal routed through the failure callback would land here; the test expects none.
        t.S.PackActionFailed = (_, reason) => failures.Add(reason);

        // Both pack actions return false before any handler runs, so the teleprompter speed is
        // unchanged and no failure is reported.
        Assert.False(t.S.PackActionRunner!("creators.prompterFaster", Guid.NewGuid()));
        Assert.False(t.S.PackActionRunner!("sports.soundPad:horn.wav", Guid.NewGuid()));
        Assert.Equal(speed, t.S.Teleprompter.Opts.SpeedOffset);
        Assert.Empty(failures);
    }

    /// <summary>A vision analyzer that sees nothing; the detector is only created over one.</summary>
    sealed class BlindVision : IVisionAnalyzer
    {
        public IReadOnlyList<RectD> DetectPersons(BgraFrame frame) => [];
        public IReadOnlyList<FaceObservation> DetectFaces(BgraFrame frame) => [];
    }
}
