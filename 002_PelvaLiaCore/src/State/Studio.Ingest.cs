using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Sports;
using System.Text.Json;

namespace PelvaLia.Core.State;

public partial class Studio
{
    /// <summary>Manual starts use the same configured recording folder as hotkeys and hardware buttons.</summary>
    public bool StartRecording(bool skipDiskCheck = false)
    {
        // Nothing starts without a recording controller and a resolvable folder. Returning false
        // here leaves loudness and the controller untouched.
        if (Recording is null ||
            RecordingConfigFactory.ResolveDirectory(Settings) is not { } directory)
            return false;

        // The Creators context is read per start, so the request always
        // reflects the live bindings and feature flags.
        var context = RecordingContext?.Invoke() ?? new RecordingArmContext();
        var config = RecordingConfigFactory.From(
            Settings,
            directory,
            proResUnlocked: context.ProResUnlocked,
            dualProgramActive: context.DualProgramActive,
            cleanFeedEnabled: context.CleanFeedEnabled,
            feedNames: context.FeedNames,
            registeredCompanionIds: context.RegisteredCompanionIds,
            sourceNames: context.SourceNames);
        // Loudness is reset before the controller starts, so the new take begins from a cleared
        // loudness state.
        AudioEngine?.Mixer.ResetLoudness();
        Recording.StartRecording(config, skipDiskCheck);
        // The result is read back from the controller rather than assumed, so a start it refused,
        // for example after the disk check, reports false.
        return Recording.IsRecording;
    }

    /// <summary>Name catalog for separate audio files: main/app plus every
    /// input of the selected input set and every camera, keyed by the
    /// upper-case id.</summary>
    public IReadOnlyDictionary<string, string> SeparateAudioSourceNames()
    {
        // Keys are compared ordinally, so lookups must use the same upper-case "D" Guid form. The
        // fixed "main" and "app" keys stay lower-case.
        var names = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["main"] = L10n.Get("Main Input"),
            ["app"] = L10n.Get("App audio")
        };
        // Without a selected chain, or when it has no named inputs, only main, app and cameras are
        // listed.
        var chain = AudioEngine?.SelectedName;
        if (!string.IsNullOrEmpty(chain) && NamedInputs(chain) is { } active)
            foreach (var input in active.Inputs)
                names[input.Id.ToString("D").ToUpperInvariant()] = input.Name;
        // Cameras record under their configured display name.
        foreach (var camera in Cameras)
            names[camera.Id.ToString("D").ToUpperInvariant()]
                = Settings.CameraDisplayName(camera.Id);
        // Later writes replace earlier ones, so a camera whose id matches an input id ends up with
        // the camera's display name.
        return names;
    }

    /// <summary>
    /// Stop + finalize — unless the Cinematic Slate holds the stop of a live take.
    /// </summary>
    public void StopRecording()
    {
        // The slate can hold the stop only while a take is recording. When nothing is recording,
        // Stop is still forwarded.
        if (Recording is { IsRecording: true } && CinematicSlate.HoldsStop())
            return;
        Recording?.Stop();
    }

    public void PauseRecording() => Recording?.Pause();

    public void ResumeRecording() => Recording?.Resume();

    // MARK: - Scenes/Overlays

    public StudioScene? SceneById(Guid id) => Scenes.FirstOrDefault(scene => scene.Id == id);
    public Overlay? OverlayById(Guid id) => Overlays.FirstOrDefault(overlay => overlay.Id == id);
    public StudioScene? ActiveScene => ActiveSceneId is { } id ? SceneById(id) : null;

    public StudioScene AddScene(string name = "New Scene")
    {
        var scene = StudioScene.Create(name);
        Scenes.Add(scene);
        TriggerAutosave();
        return scene;
    }

    public StudioScene? DuplicateScene(Guid id)
    {
        if (SceneById(id) is not { } source) return null;
        var copy = source.Duplicate();
        // The copy goes directly after its source in the scene order.
        Scenes.Insert(Scenes.IndexOf(source) + 1, copy);
        TriggerAutosave();
        return copy;
    }

    public bool RemoveScene(Guid id)
    {
        // Delete-protected scenes are never removed, and an unknown id changes nothing.
        if (SceneById(id) is not { } scene || scene.IsDeleteProtected) return false;
        Scenes.Remove(scene);
        // Fallback, next and paired links to the removed scene are cleared so no scene keeps an id
        // that no longer resolves.
        foreach (var other in Scenes)
        {
            if (other.FallbackSceneId == id) other.FallbackSceneId = null;
            if (other.NextSceneId == id) other.NextSceneId = null;
            if (other.PairedSceneId == id) other.PairedSceneId = null;
        }
        // A removed active scene hands over to the first auto scene.
        if (ActiveSceneId == id)
            ActivateScene(Scenes.First(s => s.IsAutoScene).Id);
        // Selection follows the active scene, so this must run after the reactivation above.
        if (SelectedSceneId == id) SelectedSceneId = ActiveSceneId;
        TriggerAutosave();
        return true;
    }

    /// <summary>
    /// Activation is persisted through Settings and SettingsChanged, not the scene autosave.
    /// </summary>
    public bool ActivateScene(Guid id)
    {
        if (SceneById(id) is null) return false;
        ActiveSceneId = id;
        Settings.ActiveSceneId = id;
        SettingsChanged();
        return true;
    }

    public Overlay AddOverlay(Overlay overlay)
    {
        Overlays.Add(overlay);
        TriggerAutosave();
        return overlay;
    }

    public bool RemoveOverlay(Guid id)
    {
        // The default auto-switcher overlay is never removed. Every placement of a removed overlay
        // is dropped from all scenes.
        if (OverlayById(id) is not { } overlay || overlay.IsDefaultAutoSwitcher) return false;
        Overlays.Remove(overlay);
        foreach (var scene in Scenes)
            scene.Overlays.RemoveAll(placement => placement.OverlayId == id);
        TriggerAutosave();
        return true;
    }

    // MARK: - Scripture detection

    /// <summary>Bible text loader, reading documents from the app data folder.</summary>
    public BibleLoader Bibles => _bibles ??= new BibleLoader(
        bundledResourceFolder: null,
        bundledDocumentFolder: Path.Combine(Paths.AppDataDirectory, "Bibles"));

    /// <summary>Detector settings, bound from the app settings on first use.</summary>
    public ScriptureDetectorSettings ScriptureSettings
        => _scriptureSettings ??= ApplyTiming(ScriptureSettingsBinding.Create(Settings));

    private ScriptureDetectorSettings ApplyTiming(ScriptureDetectorSettings s)
    {
        return s;
    }

    /// <summary>Scripture metrics recorder, created together with the detector.</summary>
    public ScriptureMetricsRecorder? ScriptureMetrics { get; private set; }

    public ScriptureAutoDetector ScriptureDetector => _scriptureDetector ??= CreateScriptureDetector();

    /// <summary>The call-out coordinator, created together with the detector.</summary>
    public ScriptureCalloutCoordinator ScriptureCallouts
    {
        get
        {
            // Reading the detector creates it on first use, and that creation is what assigns the
            // call-out coordinator returned below.
            _ = ScriptureDetector;
            return _scriptureCallouts;
        }
    }

    /// <summary>
    /// The host is built first because the detector and call-outs share it along with the same
    /// settings and clock. Metrics come after the detector, since its pending-word callback reads
    /// that detector.
    /// </summary>
    private ScriptureAutoDetector CreateScriptureDetector()
    {
        _scriptureHost = new ScriptureHost(this);
        var detector = new ScriptureAutoDetector(_scriptureHost, ScriptureSettings, MonotonicSeconds);
        _scriptureCallouts = new ScriptureCalloutCoordinator(_scriptureHost, detector, ScriptureSettings, MonotonicSeconds);
        ScriptureSettingsBinding.Apply(_scriptureCallouts, Settings);

        ScriptureMetrics = new ScriptureMetricsRecorder(
            () => Clock.UtcNow,
            Path.Combine(Paths.AppDataDirectory, "ScriptureMetrics"),
            null)
        {
            CurrentSettings = () => new ScriptureMetricsSettings(
                ScriptureSettings.AutoMinWords, ScriptureSettings.AutoArmedMinWords,
                ScriptureSettings.AutoRequireDistinctive,
                ScriptureSettings.AutoFastReferenceDisplay,
                ScriptureSettings.AutoDwellSeconds, ScriptureSettings.StickyCallOuts,
                ScriptureSettings.AutoDisplayEnabled),
            PendingSegmentWords = () => detector.SegmentMaxWords,
            // Reports are analysed against the detector's index and the verses it was built from;
            // until that index is ready a finished session has no lookup and is not written.
            MakeLookup = _ => detector.Index is { } index
                ? ScriptureMetricsLookup.FromIndex(index, Bibles.LoadVerses("KJV")) : null,
        };
        detector.Metrics = ScriptureMetrics;

        return detector;
    }

    /// <summary>Pushes the saved settings into the live detector, call-outs and tick timer.</summary>
    private void ApplyScriptureSettings()
    {
        // Only objects that already exist are updated. Anything created later binds from Settings
        // itself.
        if (_scriptureSettings is { } settings)
            ScriptureSettingsBinding.Apply(settings, Settings);
        if (_scriptureCallouts is { } callouts)
            ScriptureSettingsBinding.Apply(callouts, Settings);
        _scriptureDetector?.ApplyEnabledState(ModuleUnlocked.Invoke("ministry"));
        // A running timer is restarted so a changed interval applies. A stopped timer stays
        // stopped.
        if (_scriptureTimer is { IsRunning: true })
            StartScriptureTimer();
    }

    public void AttachScriptureTranscript(IScriptureTranscriptSource source)
    {
        // The transcript is attached first and ticking starts last. The index build starts before
        // the enabled state is applied: with auto-detect on, applying it marks the index as
        // building, and a build starts only from idle.
        ScriptureDetector.Attach(source);
        ScriptureDetector.EnsureIndexAsync(Bibles);
        ScriptureDetector.ApplyEnabledState(ModuleUnlocked.Invoke("ministry"));
        StartScriptureTimer();
    }

    private void StartScriptureTimer()
    {
        // The timer is created once. A tick does nothing while no detector exists.
        _scriptureTimer ??= Timers.Create(() => _scriptureDetector?.Tick(SecondsSinceAudibleSpeech.Invoke()));
        // The interval has a floor of 0.05 s: a setting of 0 or below ticks every 50 ms.
        var interval = TimeSpan.FromSeconds(Math.Max(0.05, Settings.ScriptureProcessIntervalSeconds));
        _scriptureTimer.Start(interval, interval);
    }

    public void StopScripture()
    {
        // Metrics are finished before the timer stops and the transcript detaches. The detector
        // instance itself is kept.
        ScriptureMetrics?.Finish();
        _scriptureTimer?.Stop();
        _scriptureDetector?.Detach();
    }

    public string QuickScriptureVersion
    {
        // A missing or empty preference falls back to "KJV".
        get => Preferences.GetString(PrefQuickVersion) is { Length: > 0 } version ? version : "KJV";
        set => Preferences.SetString(PrefQuickVersion, value);
    }

    public Guid? ScriptureDisplaySceneId
    {
        // A missing or unparseable value reads as no scene. Ids are stored as upper-case "D"
        // strings.
        get => Guid.TryParse(Preferences.GetString(PrefDisplaySceneId), out var id) ? id : null;
        set => Preferences.SetString(PrefDisplaySceneId, value?.ToString("D").ToUpperInvariant());
    }

    public string RecentScriptureReferencesJson
    {
        // Only a missing value falls back to an empty JSON array. A stored empty string is
        // returned as is.
        get => Preferences.GetString(PrefRecentReferences) ?? "[]";
        set => Preferences.SetString(PrefRecentReferences, value);
    }

    public string PreparedScripturesJson
    {
        get => Preferences.GetString(PrefPreparedScriptures) ?? "[]";
        set => Preferences.SetString(PrefPreparedScriptures, value);
    }

    /// <summary>The first scripture overlay placed in the active scene.</summary>
    public (Overlay Overlay, SceneOverlay SceneEntry)? PlacedScriptureOverlay()
    {
        // Only the active scene is searched, in placement order, and the first scripture overlay
        // wins.
        if (ActiveScene is not { } scene) return null;
        foreach (var placement in scene.Overlays)
            if (OverlayById(placement.OverlayId) is { Type: OverlayType.Scripture } overlay)
                return (overlay, placement);
        return null;
    }

    /// <summary>Makes sure the active scene holds a scripture overlay — the
    /// automatic one first, then any scripture overlay, else a new one.</summary>
    public bool PreparePlacedScriptureOverlay()
    {
        if (ActiveScene is not { } scene) return false;
        // An already placed scripture overlay means nothing is added.
        if (PlacedScriptureOverlay() is not null) return true;
        var overlay = Overlays.FirstOrDefault(o => o.Type == OverlayType.Scripture && o.IsAutoScripture)
            ?? Overlays.FirstOrDefault(o => o.Type == OverlayType.Scripture);
        if (overlay is null)
        {
            // The new overlay is marked automatic so later searches prefer it.
            overlay = OverlayFactory.Scripture("Scripture");
            overlay.IsAutoScripture = true;
            AddOverlay(overlay);
        }
        AddOverlayToScene(scene, overlay, false);
        return true;
    }

    public void ShowScriptureVerse(ScriptureVerseDisplay verse)
    {
        // Placement is looked up again after preparing, because preparing may just have added it.
        if (!PreparePlacedScriptureOverlay() || PlacedScriptureOverlay() is not { } placed) return;
        var (overlay, placement) = placed;
        overlay.ScriptureReference = verse.Reference;
        overlay.ScriptureText = verse.Text;
        overlay.ScriptureVersion = verse.Version;
        overlay.ScriptureBookAbbreviation = verse.BookAbbreviation;
        overlay.ScriptureChapter = verse.Chapter;
        // A heard verse is a single verse, so start and end are the same.
        overlay.ScriptureStartVerse = verse.Verse;
        overlay.ScriptureEndVerse = verse.Verse;
        overlay.Name = verse.Reference;
        // Visibility is changed only when the placement is hidden.
        if (!placement.IsVisible)
            SetPlacementVisible(placement, overlay, true);
        TriggerAutosave();
    }

    public void HideScriptureOverlay()
    {
        if (PlacedScriptureOverlay() is { } placed && placed.SceneEntry.IsVisible)
            SetPlacementVisible(placed.SceneEntry, placed.Overlay, false);
    }

    public bool CaptionsRunning { get; set; }

    public bool SnapPresenterOnMesh { get; set; }

    public Action<ScriptureVerseDisplay>? ScriptureHeardAnnounce { get; set; }

    public Func<bool>? PresenterRecognizingScripture { get; set; }

    /// <summary>Heard verses go to peers only when enabled, not driven by a
    /// call-out, and while the presenter isn't recognizing itself.</summary>
    public static bool ShouldAnnounceHeard(bool enabled, bool calloutDriven, bool presenterRecognizing)
        => enabled && !calloutDriven && !presenterRecognizing;

    internal void AnnounceHeardScripture(ScriptureVerseDisplay verse)
    {
        // Without an announcer nothing is sent. A missing presenter check counts as not
        // recognizing.
        if (ScriptureHeardAnnounce is not { } announce) return;
        if (!ShouldAnnounceHeard(Settings.ScriptureSendHeardToPeers, ScriptureDetector.CalloutDriven,
                PresenterRecognizingScripture?.Invoke() ?? false))
            return;
        announce(verse);
    }

    public string? ScriptureIntegratedReference { get; private set; }

    public Action<string, Guid, string>? ScriptureAnnounce { get; set; }

    // MARK: - Sports

    /// <summary>State announcements, wired by the UI's announcements
    /// publisher.</summary>
    public Action<string>? SportsMessage { get; set; }

    /// <summary>The stop-on-time replay window.</summary>
    public ReplayController? SportsReplay { get; private set; }

    /// <summary>The recognized-verb vocabulary + its outcomes.</summary>
    public GameFlowController? SportsFlow { get; private set; }

    /// <summary>The play-review machine.</summary>
    public PlayReviewController? SportsReview { get; private set; }

    /// <summary>The commentary queue.</summary>
    public CommentaryController? SportsCommentary { get; private set; }

    /// <summary>The companion subsystem — null before the wiring runs.</summary>
    public SportsCompanionBridge? SportsCompanion => _sportsCompanion;

    /// <summary>The studio sound-pad player. Null until the pads are wired.</summary>
    public ViewModels.Audio.ISoundPadPlayer? SoundPads { get; set; }

    /// <summary>
    /// Sports timing uses the monotonic clock, so wall-clock changes don't move game time.
    /// </summary>
    private double SportsNow => Clock.Monotonic.TotalSeconds;

    /// <summary>Typed settings accessors, cached per key. Unknown or missing
    /// blobs yield the defaults.</summary>
    private T SportsSettingsOf<T>(string key, JsonElement? source) where T : class, new()
    {
        // The first read of a key caches its instance under the lock, and later reads return that
        // same instance even if the Settings blob changes. Edits to it reach Settings only through
        // FlushSportsSettings.
        lock (_sportsSettings)
        {
            // The cast relies on each key always being used with one type.
            if (_sportsSettings.TryGetValue(key, out var cached)) return (T)cached;
            var value = TolerantJson.Read<T>(source);
            _sportsSettings[key] = value;
            return value;
        }
    }

    public SportsScoreboardSettings SportsScoreboardSettings
        => SportsSettingsOf<SportsScoreboardSettings>("scoreboard", Settings.SportsScoreboard);

    public SportsReplaySettings SportsReplaySettings
        => SportsSettingsOf<SportsReplaySettings>("replay", Settings.SportsReplay);

    public PlayReviewSettings SportsReviewSettings
        => SportsSettingsOf<PlayReviewSettings>("review", Settings.SportsReview);

    public SportsBoardReaderSettings SportsBoardReaderSettings
        => SportsSettingsOf<SportsBoardReaderSettings>("boardReader", Settings.SportsBoardReader);

    public SportsGameFlowSettings SportsGameFlowSettings
        => SportsSettingsOf<SportsGameFlowSettings>("gameFlow", Settings.SportsGameFlow);

    public SportsCameraSettings SportsCameraSettings
        => SportsSettingsOf<SportsCameraSettings>("cameras", Settings.SportsCameras);

    public SportsCleanFeedSettings SportsCleanFeedSettings
        => SportsSettingsOf<SportsCleanFeedSettings>("cleanFeed", Settings.SportsCleanFeed);

    public SportsMultiStripSettings SportsMultiStripSettings
        => SportsSettingsOf<SportsMultiStripSettings>("multiStrip", Settings.SportsMultiStrip);

    public SportsCommentarySettings SportsCommentarySettings
        => SportsSettingsOf<SportsCommentarySettings>("commentary", Settings.SportsCommentary);

    public SportsEventSettings SportsEventSettings
    {
        get
        {
            lock (_sportsSettings)
            {
                // Event settings use their own FromJson but share the cache and lock.
                if (_sportsSettings.TryGetValue("event", out var cached))
                    return (SportsEventSettings)cached;
                var value = SportsEventSettings.FromJson(Settings.SportsEvent);
                _sportsSettings["event"] = value;
                return value;
            }
        }
    }

    /// <summary>Serialize the cached sports blobs back into Settings before a
    /// save.</summary>
    public void FlushSportsSettings()
    {
        lock (_sportsSettings)
        {
            // Only keys read at least once are written back. Blobs never read are left as loaded.
            foreach (var (key, value) in _sportsSettings)
            {
                // Review settings are written in clamped form. The others serialize as they are.
                var element = value is SportsEventSettings ev ? ev.ToJson()
                    : value is PlayReviewSettings pr ? pr.Clamped().ToJson()
                    : TolerantJson.ToJson(value);
                // Any other key is left out of Settings.
                switch (key)
                {
                    case "scoreboard": Settings.SportsScoreboard = element; break;
                    case "replay": Settings.SportsReplay = element; break;
                    case "review": Settings.SportsReview = element; break;
                    case "boardReader": Settings.SportsBoardReader = element; break;
                    case "gameFlow": Settings.SportsGameFlow = element; break;
                    case "cameras": Settings.SportsCameras = element; break;
                    case "cleanFeed": Settings.SportsCleanFeed = element; break;
                    case "multiStrip": Settings.SportsMultiStrip = element; break;
                    case "commentary": Settings.SportsCommentary = element; break;
                    case "event": Settings.SportsEvent = element; break;
                }
            }
        }
    }

    /// <summary>Explicit sports save point: flush the settings panes, save,
    /// and push the machines so a committed edit takes effect on its
    /// commit.</summary>
    public void SportsSettingsChanged()
    {
        // The flush must come before the save so cached edits are included. The machines sync
        // afterwards from the saved values.
        FlushSportsSettings();
        SettingsChanged();
        _sportsMachines?.Sync();
    }

    /// <summary>
    /// The scoreboard / game-time subsystem, created on first use.
    /// </summary>
    public ScoreboardController SportsScoreboard
        => _sportsScoreboard ?? (_sportsScoreboard = new ScoreboardController(
            () => SportsNow,
            () => SportsScoreboardSettings,
            () => SportsReplaySettings,
            new ScoreboardHooks(this),
            // flag-read-on-call: OFF if cameras toggle off mid-game
            () => SportsCameraSettings.StartShotOnMachineStart));

    /// <summary>The completed-game history.</summary>
    public GameArchive SportsArchive
        => _sportsArchive ?? (_sportsArchive = new GameArchive(
            new GameArchiveStore(GameArchiveStore.DefaultFolder(Paths.AppDataDirectory)),
            () => Clock.UtcNow,
            () => SportsScoreboardSettings,
            () => SportsRecordingStart()));
}
