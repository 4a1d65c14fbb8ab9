using System.Text.Json;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Control;
using PelvaLia.Core.Diagnostics;
using PelvaLia.Core.Json;
using PelvaLia.Core.Media;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.State;

// Media on Program — an image or video shown on the program in place of the active scene.
public partial class Studio
{
    public void ToggleMediaOnProgram(Guid id)
    {
        // Choosing the media already on program takes it off.
        if (_mediaOnProgramId == id) { ClearMediaOnProgram(); return; }
        var entry = Media.Find(id);
        if (entry is null) return;
        // One video player per program: starting another stops the current one.
        StopMediaVideo();
        CommandOverrideSourceId = null;
        _mediaOnProgramId = id;
        // The stamp goes into the image content key, so each selection of an image gets a fresh
        // key, even for the same file.
        _mediaStamp = Clock.Monotonic.Ticks;
        if (entry.IsVideo)
        {
            // The clip plays once, muted, at normal speed.
            var spec = new VideoPlayerSpec(id, entry.FilePath, VideoLoopMode.Once, LoopCrossfade: 0,
                                           PlayAudio: false, Volume: 0, LowCut: false, LowCutHz: 0, HighCut: false,
                                           HighCutHz: 0, Compressor: false, DeEsser: false, NoiseGate: false, NoiseGateDb: 0);
            VideoOverlays.EnsurePlaying(spec);
            // Trim in: skip to the set start point.
            if (entry.VideoStartTime is { } t and > 0) VideoOverlays.Seek(id, t);
        }
        Log.Info("Media", $@"Media override set: {entry.Name}");
        MediaOnProgramChanged?.Invoke();
    }

    public void ClearMediaOnProgram()
    {
        if (!_mediaOnProgramId.HasValue) return;
        StopMediaVideo();
        _mediaOnProgramId = null;
        MediaOnProgramChanged?.Invoke();
    }

    // Plays the currently overridden video again from its start point.
    public void RestartMediaVideo(Guid id)
    {
        if (_mediaOnProgramId != id || Media.Find(id) is not { IsVideo: true } entry) return;
        // Stop is called directly because once the id is cleared, StopMediaVideo inside the toggle
        // has nothing to stop.
        VideoOverlays.Stop(id);
        // The id must be cleared before the toggle call below, or the toggle would see the same id
        // and clear the media instead of restarting it.
        _mediaOnProgramId = null;
        ToggleMediaOnProgram(entry.Id);
    }

    private void StopMediaVideo()
    {
        if (_mediaOnProgramId is { } id)
        {
            if (_media?.Find(id) is { IsVideo: true }) VideoOverlays.Stop(id);
        }
    }

    public void DeleteMedia(Guid id)
    {
        // Clearing must come before removal, since StopMediaVideo finds the entry to tell whether
        // it is a video; once it is removed, a playing video would not be stopped.
        if (_mediaOnProgramId == id) ClearMediaOnProgram();
        Media.Remove(id);
    }

    // Capture the program to a library file via the wired snapshot hook.
    public MediaItem? CaptureProgramToMedia()
    {
        // The hook is copied so the delegate that was checked is the one called.
        var hook = CaptureProgramSnapshotHook;
        if (hook is null) return null;

        // Names have one-second resolution in local time.
        string name = $"Capture_{Clock.UtcNow.ToLocalTime():yyyy-MM-dd_HH-mm-ss}.png";
        var file = Media.PathForNew(name);
        if (file is null) return null;
        // The file is added to the library only when the hook reports success.
        return hook(file) ? Media.AddWritten(file, name) : null;
    }

    // Writes a snapshot of the program to the given path; returns whether it succeeded.
    public Func<string, bool>? CaptureProgramSnapshotHook { get; set; }

    // The program-top media layer — the media fit to the whole canvas, letterboxed in black.
    private RenderLayer? MediaProgramLayer(double width, double height)
    {
        var item = MediaOnProgram;
        if (item is null) return null;
        // Trim out: a playing video is held at its end point, as a clip that ends of itself holds its last frame.
        if (item.IsVideo && item.VideoEndTime is { } end && VideoOverlays.State(item.Id) is { IsPlaying: true } state
            && state.PositionSeconds >= end)
            VideoOverlays.TogglePause(item.Id);

        // Videos are keyed by id; images by path plus selection stamp.
        string key = item.IsVideo ? IVideoOverlayHost.Key(item.Id)
                                  : OverlayKeys.Image(item.FilePath, _mediaStamp);
        return new RenderLayer
        {
            Kind = LayerKind.Overlay, ContentKey = key,
            Frame = new RectD(0, 0, width, height),
            Fit = FitMode.Fit, Letterbox = LetterboxStyle.Black,
        };
    }

    // Stream health sampling: bitrate, dropped frames, loudness and recording disk space.
    public MetricsSampler Metrics => _metrics ??= new MetricsSampler(Preferences, Clock, Timers,
        new MetricsSources
        {
            BitrateKbps = () => Broadcast?.CurrentBitrateKbps ?? 0,
            DroppedFramesTotal = () => Broadcast?.DroppedFrames ?? 0L,
            ShortTermLoudness = () => AudioEngine is { } audio
                ? audio.Mixer.Loudness.ShortTerm
                : double.NegativeInfinity,
            DiskFreeGb = RecordingDiskFreeGb,
        },
        Dispatcher.Post);

    // Free space on the drive that holds recordings (the app data folder when none is set).
    private double RecordingDiskFreeGb()
    {
        // A blank or whitespace directory falls back to the app data folder.
        var directory = string.IsNullOrWhiteSpace(Settings.RecordingDirectory)
            ? Paths.AppDataDirectory
            : Settings.RecordingDirectory;
        string? root = Path.GetPathRoot(Path.GetFullPath(directory));
        // The result is NaN when no root or ready drive can be found.
        if (string.IsNullOrEmpty(root)) return double.NaN;
        var drive = new DriveInfo(root);
        if (!drive.IsReady) return double.NaN;
        // Decimal gigabytes: 250,000,000,000 free bytes gives 250.
        return drive.AvailableFreeSpace / 1e9;
    }

    // Remote Control session monitor, set by the host.
    public ControlSessionMonitor? ControlMonitor { get; set; }

    // Music Awareness — the concert-mode beat tracker's host. The detector is fed by an input
    // tap on the audio pipeline and polled on a timer.

    // The detector, created on first use.
    public ConcertDetector Concert => _concert ??= CreateConcert();

    private ConcertDetector CreateConcert()
    {
        var d = new ConcertDetector(timings: Engine.Concert);
        // Beats ask for a tight shot and vocal onsets for a wide one. Both are marshalled to the
        // dispatcher and do nothing when no auto switcher exists.
        d.OnBeatSwitch += () => Dispatcher.Post(() => ProgramAutoSwitcher?.TriggerConcertSwitch(phraseStart: false));
        d.OnVocalSwitch += () => Dispatcher.Post(() => ProgramAutoSwitcher?.TriggerConcertSwitch(phraseStart: true));
        // Settings are copied before the detector is returned, so its first use already has the
        // saved values.
        CopyConcertSettings(d);
        return d;
    }

    // Copy the saved concert settings (cadence, shot lengths, energy pacing, cut lead,
    // sensitivity, phrase detection, lead mic channel) into the detector.
    private void CopyConcertSettings(ConcertDetector d)
    {
        var s = Settings;
        var t = d.Settings;
        t.BeatsPerSwitch = s.ConcertBeatsPerSwitch;
        t.MinShotBeats = s.ConcertMinShotBeats;
        t.MaxShotBeats = s.ConcertMaxShotBeats;
        t.VaryShotLength = s.ConcertVaryShotLength;
        t.PairBeats = s.ConcertPairBeats;
        t.EnergyPacingEnabled = s.ConcertEnergyPacingEnabled;
        t.MidEnergyScale = s.ConcertEnergyMidScale;
        t.HighEnergyScale = s.ConcertEnergyHighScale;
        t.CutLeadFrames = s.ConcertCutLeadFrames;
        t.ProgramFrameRate = s.StreamFrameRate.Fps();
        t.HoldThroughBuilds = s.ConcertHoldThroughBuilds;
        t.BeatSensitivity = s.ConcertBeatSensitivity;
        t.VocalOnsetEnabled = s.ConcertPhraseDetectionEnabled;
        t.SoloMicChannel = ConcertMicChannelInfo.Parse(s.ConcertLeadMicChannel);
        // This runs after every field is written, so the detector's cached copy reflects all of
        // them.
        d.SyncCachedSettings();
    }

    // Push the saved values into the live detector, if one exists.
    private void ApplyConcertSettings()
    {
        // With no detector yet, nothing is done; CreateConcert copies the settings when it first
        // builds one.
        if (_concert is { } d) CopyConcertSettings(d);
    }

    public void StartMusicAwareness()
    {
        var detector = Concert;
        // How long concert mode will hold a shot before a beat switch is due
        // (null while the detector is idle).
        AutoSwitcher.Inputs.ConcertMaxHoldSeconds = () => detector.IsActive ? detector.MaxHoldSeconds : null;
        // The tap is added only once. StopMusicAwareness leaves it in place, so a restart does not
        // add a second tap. With no audio engine, the timer still runs but no tap is added.
        if (AudioEngine is { } audio && _concertTap is null)
        {
            _concertTap = new ConcertInputTap(detector, () => Clock.Monotonic.TotalSeconds);
            audio.Pipeline.AddTap(_concertTap);
        }
        // The timer is created once and restarted on later calls.
        _concertTimer ??= Timers.Create(ConcertTick);
        _concertTimer.Start(ConcertPollPeriod, ConcertPollPeriod);
    }

    public void StopMusicAwareness()
    {
        _concertTimer?.Stop();
        _concert?.Stop();
    }

    private void ConcertTick()
    {
        Concert.Poll(Clock.Monotonic.TotalSeconds);
        // Every 12th tick, keep the detector aligned with the auto switcher's state,
        // on the dispatcher.
        if (++_concertTicks % 12 == 0) Dispatcher.Post(SyncMusicAwarenessActive);
    }

    // Run the tracker only while the auto switcher runs unpaused with music awareness on.
    public void SyncMusicAwarenessActive()
    {
        var engine = ProgramAutoSwitcher;
        // A null auto switcher counts as inactive.
        bool active = engine is { IsRunning: true, IsPaused: false, MusicAwarenessActive: true };
        var detector = Concert;
        switch (active)
        {
            // Only a change of state starts or stops the detector; repeated syncs are no-ops.
            case true when !detector.IsActive: detector.Start(); break;
            case false when detector.IsActive: detector.Stop(); break;
        }
    }

    // The transition length for the current tempo, from the tempo-transition settings;
    // null when tempo transitions are off or no beat is tracked.
    public double? MusicTransitionSeconds()
    {
        var s = Settings;
        if (!s.ConcertTempoTransitionsEnabled) return null;
        // The BeatPeriod > 0 guard keeps 60 / BeatPeriod finite; a period of 0.5 s gives 120 BPM.
        if (_concert is not { IsActive: true, BeatPeriod: > 0 } d) return null;
        return MusicCutPlanner.TempoTransitionSeconds(
            60d / d.BeatPeriod, s.ConcertDissolveBelowBPM, s.ConcertShortestDissolve,
            s.ConcertLongestDissolve, new BeatTracker.Tuning().MinBpm);
    }

    // Concert mode: a dissolve sized to the tempo, or a plain cut.
    private void ApplyMusicTransition()
    {
        if (MusicTransitionSeconds() is not { } seconds) return;
        Log.Debug("AutoSwitcher",
            seconds > 0
                ? $"Music Awareness transition: {(int)Math.Round(60 / Concert.BeatPeriod)} BPM → {seconds:0.0} s dissolve"
                : $"Music Awareness transition: {(int)Math.Round(60 / Concert.BeatPeriod)} BPM → cut");
        // A result of zero or less means a plain cut, so no transition is started; a null result
        // returns earlier and leaves the transition untouched.
        if (seconds > 0)
            StartProgramTransition(ProgramTransitionType.Crossfade, seconds);
    }

    // Network cameras: camera feeds with a per-camera status, stored in settings with the
    // password in the secret store.
    public NetworkCameraStatus NetworkCameraStatus(Guid sourceId)
        => _networkCameraStatuses.GetValueOrDefault(sourceId) ?? new NetworkCameraStatus.Stopped();
    public event Action<Guid>? NetworkCameraStatusChanged;
    /// <summary>
    /// A missing secret reads as an empty string.
    /// </summary>
    public string NetworkCameraPassword(SavedNetworkCamera camera)
        => Secrets.Get(camera.SecretKey) ?? "";

    // Save (add/update) a network camera and (re)start its feed; empty password clears
    // the secret; returns the camera's source id.
    public Guid SaveNetworkCamera(SavedNetworkCamera camera, string password)
    {
        // The secret is written before SyncNetworkCameras, which reads it back through
        // NetworkCameraPassword, so the host receives the new password.
        if (password.Length == 0) Secrets.Remove(camera.SecretKey);
        else Secrets.Set(camera.SecretKey, password);
        var s = Settings;
        // This is an upsert by Id; an existing entry keeps its position in the list.
        int i = s.NetworkCameras.FindIndex(c => c.Id == camera.Id);
        if (i >= 0) s.NetworkCameras[i] = camera;
        else s.NetworkCameras.Add(camera);
        var id = camera.SourceId;
        // The camera becomes active, with no duplicate ids.
        if (!s.ActiveLocalCameraIds.Contains(id)) s.ActiveLocalCameraIds.Add(id);
        AddAutoSceneRow(id);
        SettingsChanged();
        // Restart the feed so it picks up the change.
        _sources?.Stop(id);
        SyncNetworkCameras();
        (_sources as ISourceRefresh)?.RefreshLocalCameras();
        StartActiveSources();
        return id;
    }

    public void RemoveNetworkCamera(string id)
    {
        var s = Settings;
        // An unknown id changes nothing.
        if (s.NetworkCameras.FirstOrDefault(c => c.Id == id) is not { } camera) return;
        var sourceId = camera.SourceId;
        _sources?.Stop(sourceId);
        s.ActiveLocalCameraIds.Remove(sourceId);
        s.NetworkCameras.RemoveAll(c => c.Id == id);
        Secrets.Remove(camera.SecretKey);
        SettingsChanged();
        // Dropping the status makes NetworkCameraStatus report Stopped; the event is raised last,
        // after all state is updated.
        _networkCameraStatuses.Remove(sourceId);
        SyncNetworkCameras();
        (_sources as ISourceRefresh)?.RefreshLocalCameras();
        NetworkCameraStatusChanged?.Invoke(sourceId);
    }

    // Call into the source host whenever the saved list or the shared timings
    // change.
    public void SyncNetworkCameras()
    {
        if (_sources is not INetworkCameraHost host) return;
        // The flag is set once and never reset, so the host handler is attached only once, however
        // often this runs.
        if (!_networkStatusWired)
        {
            _networkStatusWired = true;
            // The host raises on feed threads: marshal & track statuses for the UI.
            host.NetworkCameraStatusChanged += (sourceId, status) => Dispatcher.Post(() =>
            {
                // An unchanged status raises nothing, so repeated reports from a feed do not spam
                // the UI.
                if (_networkCameraStatuses.GetValueOrDefault(sourceId) == status) return;
                _networkCameraStatuses[sourceId] = status;
                NetworkCameraStatusChanged?.Invoke(sourceId);
            });
        }
        // The timings go over as delegates that read Settings on each call, so the host sees
        // current values without another sync.
        host.SetNetworkCameras(
            Settings.NetworkCameras.Select(c => new NetworkCameraEntry(c, NetworkCameraPassword(c))).ToList(),
            () => Settings.NetworkCameraReconnectSeconds,
            () => Settings.NetworkCameraRequestTimeoutSeconds);
    }

    // Overlays: the engine, the settings → timings mappings, and activation effects
    // (scene switches) on the state thread.

    // Raised before an auto-switcher overlay is hidden: the confirm callback carries out
    // the hide.
    public event Action<IReadOnlyList<Overlay>, Action>? AutoSwitcherHideRequested;

    public OverlayEngine OverlayEngine => _overlayEngine ??= CreateOverlayEngine();

    private OverlayEngine CreateOverlayEngine()
    {
        // The environment hooks are set before the engine is built from them.
        OverlayEnv.ExtraActiveSlots = ExtraActiveSlots;
        OverlayEnv.StreamFps = () => Settings.StreamFrameRate.Fps();
        OverlayEnv.Slate = _ => Slate.OverlayState;
        OverlayEnv.IsModuleUnlocked = id => ModuleUnlocked(id);
        // A ticker's score and sponsor lines: the scoreboard's score, period and clock, and the
        // sponsors that are on. The engine adds each only while its pack is unlocked.
        OverlayEnv.ScoreLine = () => SportsScoreboard.Snapshot(SportsNow, ModuleUnlocked("sportsScoreboard"), ignoringVisibility: true) is { } s
            ? TickerEngine.ScoreLine(s.FirstLabel, s.FirstScore, s.SecondLabel, s.SecondScore, $"{s.PeriodText} {s.ClockText}".Trim())
            : null;
        OverlayEnv.SponsorLines = () => SportsFlow?.Sponsors.Sponsors.Where(s => s.IsActive)
            .Select(s => TickerEngine.SponsorLine(s.Name, s.Tagline)).ToList() ?? [];
        // OverlayTimings builds a new object on each read, so the engine sees changed settings.
        var engine = new OverlayEngine(OverlayEnv, OverlayRasterizer, VideoOverlays,
                                       OverlaySources, CreditsMusic, () => OverlayTimings)
        {
            Raise = action => Dispatcher.Post(() => HandleOverlayAction(action)),
        };
        // These handlers are attached once, because the engine is created only once.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ActiveScene))
                Dispatcher.Post(OnOverlaySceneChanged);
        };
        ProfileLoaded += _ => Dispatcher.Post(OnOverlaySceneChanged);
        return engine;
    }

    public OverlayTimings OverlayTimings => new()
    {
        Reveal = new GlyphRevealTiming(Settings.LowerThirdGlyphStagger, Settings.LowerThirdGlyphDuration,
                                       Settings.LowerThirdRevealBudget),
        // Read from the settings' unknown keys, with defaults.
        ClockCoarseStepSeconds = ExtraNumber("overlayClockCoarseStepSeconds", 1),
        CreditsFadeSeconds = ExtraNumber("overlayCreditsFadeSeconds", 2),
        AutoDisplayHoldSeconds = ExtraNumber("overlayAutoDisplayHoldSeconds", 10),
        TextureDensity = ExtraNumber("overlayTextureDensity", 1),
        PosterSeconds = ExtraNumber("overlayPosterSeconds", 0.1),
        // Forward / back leap size.
        VideoSeekSeconds = ExtraNumber("overlayVideoSeekSeconds", 5),
    };

    // Reached through unknownKeys (no typed member).
    private double ExtraNumber(string key, double fallback)
    {
        var extras = Settings.UnknownKeys;
        // A missing key, a non-numeric value or a numeric string all yield the fallback.
        return extras is not null && extras.TryGetValue(key, out var e)
            && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out double v) ? v : fallback;
    }

    // Stores an overlay timing in the settings' unknown keys.
    public void SetOverlayTiming(string key, double value)
    {
        var s = Settings;
        (s.UnknownKeys ??= [])[key] = JsonSerializer.SerializeToElement(value);
        SettingsChanged();
    }

    public GuestLowerThird.Timings GuestTimings => new(
        Settings.GuestLowerThirdShortSeconds,
        Settings.GuestLowerThirdLongSeconds,
        Settings.GuestLowerThirdRepeatSeconds,
        Settings.GuestLowerThirdRepeatPauseSeconds,
        Settings.GuestLowerThirdOccasionalSeconds,
        Settings.GuestLowerThirdOccasionalPauseSeconds);

    // The program-composition entry point: the overlay layers above a canvas.
    public OverlayLayerSet BuildOverlayLayers(StudioScene? scene, double canvasWidth,
                                              double canvasHeight, double now)
        => OverlayEngine.Build(Overlays, scene, canvasWidth, canvasHeight, now);

    private void OnOverlaySceneChanged() => OverlayEngine.Fade.Clear();

    // Activation effects on the state thread.
    private void HandleOverlayAction(OverlayAction action)
    {
        if (action is OverlayAction.ActivateScene activate) { ActivateScene(activate.SceneId); return; }
        if (action is not OverlayAction.SetPlacementVisible s) return;
        // The placement is looked up in the scene that is active when the action is handled; if it
        // is gone, the action is ignored.
        var placement = ActiveScene?.Overlays.FirstOrDefault(p => p.Id == s.PlacementId);
        if (placement is not null && OverlayById(placement.OverlayId) is { } o)
            SetPlacementVisible(placement, o, s.Visible);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. A network logo with no logo settings counts as scene-wide.
    /// </summary>
    public static bool IsSceneWideOverlay(Overlay o)
        => o.Type == OverlayType.Ticker
           || o.Type == OverlayType.NetworkLogo && (o.NetworkLogoSettings?.EveryScene ?? true);

    // The active scene's placements of this item (several when the same overlay sits
    // twice in a scene); empty when it has none.
    public IEnumerable<SceneOverlay> ActivePlacements(Overlay o)
        => ActiveScene?.Overlays.Where(p => p.OverlayId == o.Id) ?? [];

    /// <summary>
    /// The first placement stands for all of them; an overlay that is not placed falls back to its
    /// global flag.
    /// </summary>
    public bool IsOverlayVisible(Overlay o)
        => IsSceneWideOverlay(o) ? o.IsVisible
           : ActivePlacements(o).FirstOrDefault()?.IsVisible ?? o.IsVisible;

    // The overlay as one placement dresses it: the shared item with that placement's
    // visual overrides merged over it.
    public Overlay EffectiveOverlay(Overlay o, SceneOverlay? p)
    {
        // With no overrides, the shared instance itself is returned, not a copy.
        if (p?.VisualOverrides is null) return o;
        // If the merged JSON will not deserialize, the unmodified overlay is used.
        try
        {
            return JsonSerializer.Deserialize<Overlay>(MergedOverrideJson(o, p),
                       SwiftJson.SettingsOptions) ?? o;
        }
        catch (JsonException) { return o; }
    }

    private static string MergedOverrideJson(Overlay o, SceneOverlay p)
    {
        var merged = System.Text.Json.Nodes.JsonNode.Parse(
            OverlayOverrides.Serialize(o))!.AsObject();
        // Overrides replace top-level properties whole. A nested object in the overrides replaces
        // the base object; it is not merged into it.
        if (p.VisualOverrides is { ValueKind: JsonValueKind.Object } ov)
            foreach (var prop in ov.EnumerateObject())
                merged[prop.Name] = System.Text.Json.Nodes.JsonNode.Parse(prop.Value.GetRawText());
        return merged.ToJsonString();
    }

    // Hide/show one placement (one scene's panel), starting that placement's own exit/entry
    // transition.
    public void SetPlacementVisible(SceneOverlay placement, Overlay overlay, bool visible)
    {
        var eff = EffectiveOverlay(overlay, placement);
        OverlayEngine.Transitions.Begin(placement.Id, eff.Transition,
                                        eff.EffectiveTransitionDuration, visible, OverlayEnv.Now());
        placement.IsVisible = visible;
        TriggerAutosave();
    }

    // Toggle an overlay's visibility in the active scene — per placement when placed.
    // Scene-wide overlays (ticker, network logo) use the global flag.
    public OverlayToggleResult ToggleOverlayInActiveScene(Overlay o)
    {
        if (IsSceneWideOverlay(o))
        {
            o.IsVisible = !o.IsVisible;
            TriggerAutosave();
            return new OverlayToggleResult(o.IsVisible, false);
        }
        // The list is snapshotted so a deferred confirmation hides the same placements counted
        // here.
        var placements = ActivePlacements(o).ToList();
        if (placements.Count == 0)
            return new OverlayToggleResult(null, false);     // unplaced: no-op
        // Every placement moves together as one.
        bool visible = !placements[0].IsVisible;

        // Hiding an auto-switcher overlay asks for confirmation first.
        if (!visible && o.Type == OverlayType.AutoSwitcher)
        {
            RequestAutoSwitcherHide([o], () =>
            {
                foreach (var p in placements) SetPlacementVisible(p, o, false);
            });
            // The hide may still be pending, so visibility is reported as true. The second flag is
            // set only when a handler was attached to ask.
            return new OverlayToggleResult(true, AutoSwitcherHideRequested is not null);
        }

        foreach (var p in placements) SetPlacementVisible(p, o, visible);
        return new OverlayToggleResult(visible, false);
    }

    // Ask before hiding an auto-switcher overlay; with no handler attached the hide goes
    // ahead at once.
    private void RequestAutoSwitcherHide(IReadOnlyList<Overlay> overlays, Action confirmed)
    {
        if (AutoSwitcherHideRequested is { } handler) handler(overlays, confirmed);
        else confirmed();
    }

    // Set a placement's state outright (cue playback), animating the change; scene-wide and
    // unplaced overlays use the global flag. The returned flag marks an unconfirmed
    // auto-switcher hide.
    public OverlayToggleResult SetOverlayVisible(Overlay o, bool visible)
    {
        if (IsSceneWideOverlay(o))
        {
            o.IsVisible = visible;
            TriggerAutosave();
            return new OverlayToggleResult(visible, false);
        }
        // An overlay that is not placed uses its global flag here, whereas a toggle leaves it
        // unchanged.
        if (!ActivePlacements(o).Any())
        {
            o.IsVisible = visible;
            TriggerAutosave();
            return new OverlayToggleResult(visible, false);
        }
        // If the overlay is already in the requested state, nothing happens; otherwise the toggle
        // runs, so hiding an auto-switcher overlay may still ask first.
        return IsOverlayVisible(o) == visible
            ? new OverlayToggleResult(visible, false)
            : ToggleOverlayInActiveScene(o);
    }

    // Overlay keyboard shortcut: scene matches win (switch scene); overlays then toggle
    // in the active scene. Returns whether the key was handled.
    public bool ToggleOverlayByShortcut(string key)
    {
        string? k = OverlayShortcuts.Normalize(key);
        if (k is null) return false;
        // A scene shortcut wins over an overlay with the same key; the first match in list order
        // is used.
        var sceneMatch = Scenes.FirstOrDefault(s => OverlayShortcuts.Normalize(s.KeyboardShortcut) == k);
        if (sceneMatch is not null) return ActivateScene(sceneMatch.Id);
        var overlayMatch = Overlays.FirstOrDefault(o => OverlayShortcuts.Normalize(o.KeyboardShortcut) == k);
        if (overlayMatch is null) return false;
        // A null IsVisible means the overlay has no placement in the active scene.
        if (ToggleOverlayInActiveScene(overlayMatch).IsVisible is null)
        {
            // Not placed in the active scene: fall back to the global toggle.
            overlayMatch.IsVisible = !overlayMatch.IsVisible;
            TriggerAutosave();
        }
        return true;
    }
}
