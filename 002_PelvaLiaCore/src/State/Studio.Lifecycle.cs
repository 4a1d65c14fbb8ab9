/*
 * Lazily builds the Creators engines (slate, takes, teleprompter, cue targets and the cue
 * executor) on first read, holds the live collections and state sets the editor changes, and runs
 * the start, profile load and save lifecycle. The constructor stores the injected platform
 * services and hands Capture to the profile store as its capture source. Start runs once: it loads
 * settings and profiles, loads the initial profile, rebuilds cameras and applies settings to the
 * engines. LoadProfile swaps in a profile's scenes, overlays and data and then raises
 * ProfileLoaded, which the teleprompter subscribes to when it is created. Pack card actions are
 * registered as keyed run and ready delegates that act on this shared state.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.ActionSchedule;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Diagnostics;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Ministry;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Profiles;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.CourtTracking;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;
using PelvaLia.Core.Suite;

namespace PelvaLia.Core.State;

/// <summary>The whole studio, as data. Holds every live collection the editor
/// mutates, wires the engines to it, and drives persist/profile lifecycle.</summary>
/// <remarks>Platform services are injected so host feeds stay testable.</remarks>
public partial class Studio : ObservableObject, IDisposable
{
    // —— Creators engines ————————————————————————————————————————————

    public CinematicSlate CinematicSlate => _cinematicSlate ??= new CinematicSlate(
        Movie,
        CinematicSlateHost,
        id => ModuleUnlocked(id),
        () => CinematicSlateSettingsLive,
        () => CinematicSlateTuning.From(Settings.CinematicStageTuning),
        () => SettingsChanged());

    /// <summary>
    /// Built from Settings.CinematicStage on first read and cached after that; the slate reads it
    /// through a delegate, so it always gets this cached instance.
    /// </summary>
    public CinematicSlateSettings CinematicSlateSettingsLive =>
        _cinematicSlateSettings ??= CinematicSlateSettings.From(Settings.CinematicStage);

    /// <summary>
    /// Reading Takes also creates CinematicSlate, because it is passed in directly. CreatorsTiming
    /// is read through a delegate, so assigning a new CreatorsTiming later still reaches the take
    /// control.
    /// </summary>
    public TakeControl Takes => _takes ??= new TakeControl(
        Movie,
        id => ModuleUnlocked(id),
        CinematicSlate,
        () => CreatorsTiming);

    public TeleprompterEngine Teleprompter => _teleprompter ??= CreateTeleprompter();

    /// <summary>
    /// Reading this creates the teleprompter engine if needed, so its ProfileLoaded handler is also
    /// subscribed at that point.
    /// </summary>
    public TeleprompterPrompterSource PrompterSource => _prompterSource ??= new TeleprompterPrompterSource(Teleprompter);

    /// <summary>
    /// The script library is kept in teleprompter-scripts.json in the app data directory.
    /// </summary>
    public TeleprompterScriptStore TeleprompterScripts => _teleprompterScripts ??= new TeleprompterScriptStore(
        Path.Combine(Paths.AppDataDirectory, "teleprompter-scripts.json"), Log, true);

    /// <summary>
    /// Uses the same engine instance as PrompterSource, so a take and the prompter follow one
    /// script.
    /// </summary>
    public TeleprompterTake TeleprompterTake => _teleprompterTake ??= new TeleprompterTake(Teleprompter, TeleprompterTakeHost, Timers);

    public CueTargetTracker CueTargets => _cueTargets ??= CreateCueTargets();

    public StudioIntelligence Intelligence => _intelligence ??= new StudioIntelligence(Preferences, null);

    private TeleprompterEngine CreateTeleprompter()
    {
        // Timings are read from preferences only once, when the engine is created. Math.Max sets
        // floors: a stored handback of -2 becomes 0, and an off-script value of 0.5 becomes 1.
        // With no stored values the defaults are 4 and 12.
        var engine = new TeleprompterEngine(Clock, Timers, new TeleprompterTimings
        {
            HandbackSeconds = Math.Max(0d, Preferences.GetDouble("teleprompter.handbackSeconds", 4d)),
            OffScriptSeconds = Math.Max(1d, Preferences.GetDouble("teleprompter.offScriptSeconds", 12d)),
        });
        // Only profile loads raised after the engine exists reach this handler. A restored script
        // is loaded but not started and not autosaved.
        ProfileLoaded += loaded =>
        {
            // When the profile has no script JSON, or the JSON does not parse, the engine keeps
            // whatever script it already had.
            if (loaded.TeleprompterScript is { } json && Creators.TeleprompterScript.FromJson(json) is { } script)
                RestoreTeleprompterScript(script);
        };
        return engine;
    }

    private CueTargetTracker CreateCueTargets()
    {
        // These host delegates read Settings on every call, so later settings edits take effect
        // without rebuilding the tracker. They are assigned before the tracker is constructed. The
        // host's camera, take and fallback members are set only in CreateCues.
        CueTargetHost.EvaluationSeconds = () => Settings.CueTargetEvaluationSeconds;
        CueTargetHost.MinimumShotSeconds = () => Settings.CueTargetMinimumShotSeconds;
        CueTargetHost.LossGraceSeconds = () => Settings.CueTargetLossGraceSeconds;
        CueTargetHost.Label = id => Settings.CameraDisplayName(id);
        CueTargetHost.ResumeAutoSwitchers = () => AutoSwitcher.ResumeAll();
        return new CueTargetTracker(CueTargetHost, Clock, Timers);
    }

    /// <summary>
    /// The script is loaded before Start, so the engine starts on the new script. It is recorded in
    /// the library and kept as JSON so the next Capture writes it into the profile, and then an
    /// autosave is triggered.
    /// </summary>
    public void LoadTeleprompterScript(TeleprompterScript script)
    {
        Teleprompter.Load(script);
        Teleprompter.Start();
        TeleprompterScripts.Record(script);
        TeleprompterScript = script.ToJson();
        TriggerAutosave();
    }

    /// <summary>
    /// Unlike LoadTeleprompterScript, this does not start the engine, does not set
    /// TeleprompterScript and does not trigger an autosave, so a profile restore does not mark the
    /// profile edited.
    /// </summary>
    public void RestoreTeleprompterScript(TeleprompterScript script)
    {
        Teleprompter.Load(script);
        TeleprompterScripts.Record(script);
    }

    /// <summary>
    /// Speech recognition is needed only while the prompter runs with speech advance switched on;
    /// if either is off, this is false.
    /// </summary>
    public bool TeleprompterNeedsRecognizer => Teleprompter.IsRunning && Teleprompter.SpeechAdvanceEnabled;

    public void IngestSpeechForTeleprompter(string text) => Teleprompter.Ingest(text);

    public string CueSheetText(IReadOnlyList<CameraMovement> movements, CueSheetBuilder.NdiSourceName? ndiName = null)
    {
        // Builds the sections from snapshots of the current scenes and overlays. The header uses
        // the active profile's name, which is null when no profile is active, and the local time
        // now.
        var sections = CueSheetBuilder.Sections(Scenes.ToList(), Overlays.ToList(), movements, ndiName);
        return CueSheetBuilder.Text(ActiveProfile?.Name, DateTime.Now, sections);
    }

    /// <summary>
    /// Pairs each resolved movement's id with its name.
    /// </summary>
    private IReadOnlyList<(string, string)> PackMovements() =>
        Movements.Resolved().Select(m => (m.Id, m.Name)).ToList();

    /// <summary>
    /// Routes Creators pack actions — teleprompter, prompter speed, take marks,
    /// slate, messages, countdown and timer controls, ministry text slots and
    /// clip marks — into the studio.
    /// </summary>
    private void RegisterCreatorPackActions(PackActionRegistry r)
    {
        // Every key gets a "creators." prefix, so "teleprompter" is registered as
        // "creators.teleprompter". Ready is left null when a card has no on state.
        void Add(string key, Action<string, Action<string>> run, Func<string, bool>? ready = null) => r.Register("creators." + key, run, ready);
        // The card takes no param: a bare press plays or pauses the loaded script; a named script is loaded and played.
        Add("teleprompter", (arg, c) => { var s = (arg ?? "").Trim();
            // An empty argument toggles only when a script is already loaded. With no script
            // loaded and no name, the lookup is skipped, and the press warns and reports "Missing
            // script".
            if (s.Length == 0 && Teleprompter.Script is not null) { if (Teleprompter.IsRunning) Teleprompter.Stop(); else Teleprompter.Start(); return; }
            var script = s.Length == 0 ? null : TeleprompterScripts.Script(s);
            if (script == null) { PelvaLia.Core.Platform.LogExtensions.Warn(Log, Category, $"Cue: teleprompter script \"{s}\" is not in the script library."); c("Missing script"); return; }
            // A named script is loaded and started, and SettingsChanged then applies settings. The
            // card shows as on while the prompter runs.
            LoadTeleprompterScript(script); SettingsChanged(); }, _ => Teleprompter.IsRunning);
        // Each press moves the offset by 0.10, and Changed both saves settings and autosaves.
        // After three presses the offset is 0.30.
        Add("prompterFaster", (id, c) => { Teleprompter.Opts.SpeedOffset += 0.10; Changed(); });
        // Nothing here bounds the offset, so two presses from 0 leave it at -0.20.
        Add("prompterSlower", (id, c) => { Teleprompter.Opts.SpeedOffset -= 0.10; Changed(); });
        // Starts a take, or ends the one rolling, as the take log's controls do; on while a take rolls.
        Add("markTake", (id, c) => Takes.ToggleTake(), c => Takes.IsTakeRolling);
        // Only Preview toggles to Off; any other requested mode becomes Preview. Tick runs at once
        // so the change applies without waiting.
        Add("slate", (id, c) => { CinematicSlate.Requested = CinematicSlate.Requested == CinematicSlateMode.Preview ? CinematicSlateMode.Off : CinematicSlateMode.Preview;
            CinematicSlate.Tick(); }, _ => CinematicSlate.Requested == CinematicSlateMode.Preview);
        // The argument text is shown as the message, with a completion callback that does nothing.
        Add("message", (arg, c) => ShowMessage(arg, 10, () => { }));
        // The effect cards act on the camera on program, as the control API's effect verbs do; only a
        // refusal is reported back.
        void OnLive(Action<string> c, Action<Guid> act) { if (ProgramSourceId is { } id) act(id); else c("No camera is live."); }
        // Punch-in and crash zoom aim at the live camera's bottom-left face point. All effect
        // triggers are stamped with EffectsNow.
        Add("punchIn", (_, c) => OnLive(c, id => Effects.TriggerPunchIn(id, FaceBottomLeft(id), EffectsNow)));
        Add("crashZoom", (_, c) => OnLive(c, id => Effects.TriggerCrashZoom(id, FaceBottomLeft(id), EffectsNow)));
        Add("heroShot", (_, c) => OnLive(c, id => Effects.TriggerHeroShot(id, EffectsNow)));
        Add("lightLeak", (_, c) => OnLive(c, id => Effects.TriggerLightLeak(id, null, EffectsNow)));
        // FireCinematicDollyZoom returns a refusal text or null, and only a non-null text is
        // reported.
        Add("dollyZoom", (_, c) => OnLive(c, id => { if (FireCinematicDollyZoom(id) is { } refusal) c(refusal); }));
        // The async lambda runs as a fire-and-forget delegate, so the refusal reaches the callback
        // only after the await completes, once the press handler has returned.
        Add("speedRamp", (_, c) => OnLive(c, async id => { if (await FireSpeedRampAsync(id) is { } refusal) c(refusal); }));
        // The argument is ignored and nothing is reported. The card is on while the cinematic
        // freeze is active.
        Add("freezeFrame", (_, _) => ToggleCinematicFreeze(), _ => CinematicFreezeIsActive);
        Add("impactFlash", (_, _) => Effects.Impact.Hit(Compositing.Effects.ImpactKind.Flash, EffectsNow));
        Add("impactShake", (_, _) => Effects.Impact.Hit(Compositing.Effects.ImpactKind.Shake, EffectsNow));
        // Of the three impact cards, only Freeze has an on state.
        Add("impactFreeze", (_, _) => Effects.Impact.Hit(Compositing.Effects.ImpactKind.Freeze, EffectsNow),
            _ => Effects.Impact.IsOn(Compositing.Effects.ImpactKind.Freeze));
        // The background and title cards change the live camera's creator effects, as the Creator
        // Effects module does for the camera it has picked; a second press turns the card's mode off.
        void Backdrop(string key, Func<CreatorBackgroundMode, bool> isOn, Func<ViewModels.Creators.CreatorEffectsViewModel, CreatorBackgroundMode> on) =>
            Add(key, (_, c) => OnLive(c, id => { var fx = LiveCreatorEffects(id); fx.Background = isOn(fx.Background) ? CreatorBackgroundMode.Off : on(fx); }),
                _ => ProgramSourceId is { } id && isOn(LiveCreatorEffects(id).Background));
        // Pressing while Bokeh is on sets Off. Pressing in any other mode, ColorPop included,
        // switches the background to Bokeh.
        Backdrop("portraitBlur", m => m == CreatorBackgroundMode.Bokeh, _ => CreatorBackgroundMode.Bokeh);
        Backdrop("colorPop", m => m == CreatorBackgroundMode.ColorPop, _ => CreatorBackgroundMode.ColorPop);
        // Replacing puts the chosen picture behind the person, or the solid color when no picture is chosen.
        Backdrop("backgroundReplace", m => m is CreatorBackgroundMode.Color or CreatorBackgroundMode.Gradient or CreatorBackgroundMode.Image,
            fx => fx.BackgroundImagePath is null ? CreatorBackgroundMode.Color : CreatorBackgroundMode.Image);
        // A blank title blocks only turning the text on. Turning it off is always allowed.
        Add("textBehind", (_, c) => OnLive(c, id => { var fx = LiveCreatorEffects(id);
            if (!fx.BehindTextOn && string.IsNullOrWhiteSpace(fx.BehindText)) c("Type the title behind the person first."); else fx.BehindTextOn = !fx.BehindTextOn; }),
            _ => ProgramSourceId is { } id && LiveCreatorEffects(id).BehindTextOn);
        // The Creators break is the game flow's commercial break, as on the Creators rail's Breaks card.
        Add("commercialBreak", CommercialBreakAction, CommercialBreakActionAccepts);
        // ISO recording is the record-each-camera setting the control API's recording_iso_feeds sets.
        Add("isoRecord", (_, _) => { Settings.RecordIndividualFeeds = !Settings.RecordIndividualFeeds; SettingsChanged(); }, _ => Settings.RecordIndividualFeeds);
        // The movement runs on the live camera as the control API's movement_run runs it, unforced.
        Add("movement", (arg, c) => OnLive(c, async id =>
        {
            // The press needs both a PTZ controller and a movement found by the argument. If
            // either is missing, the same message is reported.
            if (Ptz is not { } ptz || Movements.Get(arg) is not { } mov) { c("That movement is not available."); return; }
            var result = await ptz.RunMovementAsync(Movements.On(mov, id)!, id, false, true);
            if (result.IsRefused) c(result.Reason ?? "That movement was refused.");
        }));
        // The countdown and timer actions are registered twice with identical handlers, once under
        // "creators." and once under "ministry.", so cards of either pack drive the same overlay
        // timers.
        foreach (var p in new[] { "creators", "ministry" })
        {
            // The param is the chosen Clock & Timer overlay: shown with its timer started, or hidden; on while shown.
            r.Register($"{p}.countdown", (arg, c) => { if (ClockOverlay(arg) is not { } o) c("That Clock & Timer overlay is gone."); else if (IsOverlayVisible(o)) SetOverlayVisible(o, false); else Countdown.Start(o); },
                arg => ClockOverlay(arg) is { } o && IsOverlayVisible(o));
            // On while the chosen overlay's timer runs.
            r.Register($"{p}.timerStartStop", (arg, c) => { if (StudioTimer(arg) is not { } t) c("That Clock & Timer overlay is gone."); else if (t.Running) t.Stop(); else t.Start(); }, arg => StudioTimer(arg)?.Running == true);
            // Reset has no on state, so its ready delegate is null.
            r.Register($"{p}.timerReset", (arg, c) => { if (StudioTimer(arg) is { } t) t.Reset(); else c("That Clock & Timer overlay is gone."); }, null);
        }
        // The param is the overlay the phone picked: a press shows it, a second hides it; on while shown.
        foreach (var slot in new[] { "ministry.speakerName", "ministry.giving", "ministry.announcements", "ministry.prayerRequest" })
            r.Register(slot, (arg, c) => { if (PackOverlay(arg) is { } o) SetOverlayVisible(o, !IsOverlayVisible(o)); else c("That overlay is gone."); },
                arg => PackOverlay(arg) is { } o && IsOverlayVisible(o));
        // The clip is a Clip marker in the recording; with nothing recording the action says so.
        // Auto-detect is the saved setting, applied to the detector by SettingsChanged, as scripture_auto_detect sets it.
        r.Register("ministry.scriptureAutoDetect", (_, _) => { Settings.ScriptureAutoDetectEnabled = !Settings.ScriptureAutoDetectEnabled; SettingsChanged(); },
            _ => Settings.ScriptureAutoDetectEnabled);
        // Lyrics go to air through the SnapPresenter bridge's switch; with no bridge running the saved
        // switch is flipped, as the SnapPresenter settings page does.
        r.Register("ministry.lyrics", (_, _) => { var on = !Preferences.GetBool(SnapPresenterEvents.LyricsToProgramKey, false);
            // The new value is always the inverse of the saved preference, even when a bridge is
            // running. With a bridge, only its LyricsToProgram is set here; without one, the
            // preference is written directly.
            if (ViewModels.SettingsViews.SnapPresenterHub.Events is { } e) e.LyricsToProgram = on; else Preferences.SetBool(SnapPresenterEvents.LyricsToProgramKey, on); },
            _ => Preferences.GetBool(SnapPresenterEvents.LyricsToProgramKey, false));
        // The first Live Captions overlay, shown or hidden as overlay_visibility shows it.
        Overlay? Captions() => Overlays.FirstOrDefault(o => o.Type == OverlayType.LiveCaptions);
        // Only the first Live Captions overlay is toggled; any others are left as they are.
        r.Register("ministry.liveCaptions", (_, c) => { if (Captions() is { } o) SetOverlayVisible(o, !IsOverlayVisible(o)); else c("Add a Live Captions overlay first."); },
            _ => Captions() is { } o && IsOverlayVisible(o));
        // The param is the companion's device id; a press talks to it, a second press stops.
        r.Register("ministry.walkie", (arg, c) =>
        {
            // A missing walkie and an argument that is not a GUID get the same message.
            if (Companion?.Walkie is not { } walkie || !Guid.TryParse(arg, out var device)) { c("The walkie-talkie is not available."); return; }
            // The press stops only when it is already transmitting to this same device. A press
            // for any other device calls StartTransmitting for that device.
            if (walkie.TransmittingTo == device) walkie.StopTransmitting(); else walkie.StartTransmitting(device);
        }, arg => Guid.TryParse(arg, out var device) && Companion?.Walkie?.TransmittingTo == device);
        // A blank argument gives the label "Sermon clip"; otherwise the trimmed text is used. A
        // null result from Mark is reported as "Not recording".
        r.Register("ministry.markClip", (arg, c) => { if (Movie.Mark(PelvaLia.Core.Recording.MarkerKind.Clip, string.IsNullOrWhiteSpace(arg) ? "Sermon clip" : arg.Trim(), null) is null) c("Not recording"); }, null);
    }

    /// <summary>
    /// Sports clocks read the injected clock's monotonic time in seconds, so a test IClock controls
    /// them.
    /// </summary>
    private double SportsNowForClocks => Clock.Monotonic.TotalSeconds;

    // —— Live state ——————————————————————————————————————————————————

    public ActionScheduleHost ScheduleHost { get; } = new ActionScheduleHost();

    private readonly NoAudioWatch _noAudio = new NoAudioWatch();
    private readonly ProgramMuteModel _programMute = new ProgramMuteModel();
    private readonly MainInputMute _mainInputMute = new MainInputMute();
    private readonly HashSet<Guid> _sceneMutedSources = new HashSet<Guid>();
    private readonly HashSet<Guid> _stripFollowMutedSources = new HashSet<Guid>();

    public ReasonHost AutoSwitcherReasonHost { get; } = new ReasonHost();
    public CameraReliabilityTracker AutoSwitcherReliability { get; } = new CameraReliabilityTracker();
    public ObservableCollection<CameraEntry> Cameras { get; } = new ObservableCollection<CameraEntry>();

    private readonly LowFpsMonitor _lowFps = new LowFpsMonitor();
    private readonly Dictionary<Guid, SourceStatus> _lastStatus = new Dictionary<Guid, SourceStatus>();
    private readonly HashSet<Guid> _offeredNdiSources = new HashSet<Guid>();
    private readonly HashSet<string> _stageSlots = new HashSet<string>();
    private IVirtualPtz _ptzVirtual = new NoVirtualPtz();
    private INdiPtzChannelProvider? _ptzNdi;

    /// <summary>
    /// By default every module counts as unlocked. The slate and takes call through a lambda, so
    /// assigning this after they are built still takes effect.
    /// </summary>
    public Func<string, bool> ModuleUnlocked { get; set; } = _ => true;
    public MovieHost Movie { get; } = new MovieHost();
    public CinematicSlateHost CinematicSlateHost { get; } = new CinematicSlateHost();
    public TeleprompterTakeHost TeleprompterTakeHost { get; } = new TeleprompterTakeHost();
    public CueTargetHost CueTargetHost { get; } = new CueTargetHost();
    /// <summary>
    /// Can be replaced at any time; Takes reads the current value through its delegate.
    /// </summary>
    public CreatorsTiming CreatorsTiming { get; set; } = new CreatorsTiming(2d, 3d);

    [ObservableProperty]
    private AutoLevels _autoLevels = new AutoLevels();

    public ObservableCollection<StudioScene> Scenes { get; } = new ObservableCollection<StudioScene>();
    public ObservableCollection<Overlay> Overlays { get; } = new ObservableCollection<Overlay>();
    /// <summary>
    /// The setter is private. LoadProfile replaces this dictionary as a whole rather than merging
    /// into it.
    /// </summary>
    public Dictionary<Guid, JsonElement> PtzConfigs { get; private set; } = new Dictionary<Guid, JsonElement>();
    /// <summary>
    /// Replaced as a whole by LoadProfile, and copied with ToList by Capture.
    /// </summary>
    public List<JsonElement> ActionSchedule { get; private set; } = new List<JsonElement>();
    public CueLog CueLog { get; } = new CueLog(200, null);
    public HashSet<Guid> CueHeldCameraIds { get; } = new HashSet<Guid>();
    public HashSet<Guid> CueGroupHeldCameraIds { get; } = new HashSet<Guid>();

    private readonly Dictionary<Guid, (JsonElement Payload, GuestStageSection Section)> _stageCache = new Dictionary<Guid, (JsonElement Payload, GuestStageSection Section)>();
    private readonly HashSet<string> _guestSlots = new HashSet<string>();
    private readonly Dictionary<Guid, NetworkCameraStatus> _networkCameraStatuses = new Dictionary<Guid, NetworkCameraStatus>();
    private readonly HashSet<Guid> _hiddenByHideAll = new HashSet<Guid>();
    private readonly Dictionary<Guid, GuestScheduleRunner> _guestRunners = new Dictionary<Guid, GuestScheduleRunner>();

    public OverlayEnvironment OverlayEnv { get; } = new OverlayEnvironment();
    /// <summary>
    /// These hosts start as the Null implementations, so the studio can be built without a
    /// platform; a host assigns its own.
    /// </summary>
    public IOverlayRasterizer OverlayRasterizer { get; set; } = new NullOverlayRasterizer();
    public IVideoOverlayHost VideoOverlays { get; set; } = new NullVideoOverlayHost();
    public IOverlaySourceHost OverlaySources { get; set; } = new NullOverlaySourceHost();
    public ICreditsMusicHost CreditsMusic { get; set; } = new NullCreditsMusicHost();

    private readonly Compositing.FallbackStateMachine _fallback = new Compositing.FallbackStateMachine();

    /// <summary>
    /// The default returns null, meaning no speech timing is known.
    /// </summary>
    public Func<double?> SecondsSinceAudibleSpeech { get; set; } = () => null;

    [ObservableProperty]
    private string _scriptureIndexStatus = "";

    [ObservableProperty]
    private string _scriptureDebugHeardText = "";

    private readonly Dictionary<string, object> _sportsSettings = new Dictionary<string, object>();

    public Func<DateTime?> SportsRecordingStart { get; set; } = () => null;
    public ReplaySelfTestRun SportsReplaySelfTest { get; } = new ReplaySelfTestRun();

    private readonly Dictionary<ProgrammeTarget, HashSet<string>> _sportsSlots = new Dictionary<ProgrammeTarget, HashSet<string>>();
    private readonly object _transitionGate = new object();
    private readonly ProgramTransitionClock _transitionClock = new ProgramTransitionClock();

    /// <summary>
    /// The default factory returns null, so no court detector exists until a host supplies one.
    /// </summary>
    public Func<ICourtDetector?> CourtDetectorFactory { get; set; } = () => null;

    // —— Construction and platform services ———————————————————————————

    public Studio(IAppPaths paths, IPreferences preferences, ILog? log = null, IClock? clock = null,
        ITimerFactory? timers = null, IDispatcher? dispatcher = null, INotifier? notifier = null, ISecretStore? secrets = null)
    {
        // Optional services fall back to the default instances when not passed. The stores are
        // created last because they take Log and Timers, so those must already be resolved.
        Paths = paths;
        Preferences = preferences;
        Log = log ?? NullLog.Instance;
        Clock = clock ?? SystemClock.Instance;
        Timers = timers ?? SystemTimerFactory.Instance;
        Dispatcher = dispatcher ?? ImmediateDispatcher.Instance;
        Notifier = notifier ?? NullNotifier.Instance;
        Secrets = secrets ?? new InMemorySecretStore();
        SettingsStore = new SettingsStore(paths, Log, Timers);
        // The autosave delay is read from Settings through a delegate at each use, so later
        // settings edits change the delay.
        Profiles = new ProfileStore(paths, preferences, Log, Timers, () => Settings.ProfileAutosaveDelaySeconds);
        // Gives the profile store a way to take a fresh snapshot of studio state whenever it
        // saves.
        Profiles.CaptureSource = Capture;
    }

    public IAppPaths Paths { get; }
    public IPreferences Preferences { get; }
    public ILog Log { get; }
    public IClock Clock { get; }
    public ITimerFactory Timers { get; }
    public IDispatcher Dispatcher { get; }
    public INotifier Notifier { get; }
    public ISecretStore Secrets { get; }
    public SettingsStore SettingsStore { get; }
    public ProfileStore Profiles { get; }
    /// <summary>
    /// Always the store's current object, so code should not keep an old reference to it across a
    /// settings reload.
    /// </summary>
    public AppSettings Settings => SettingsStore.Current;
    public JsonElement? TeleprompterScript { get; set; }

    public event Action<LoadedProfile>? ProfileLoaded;

    public bool IsStarted { get; private set; }

    public void Start()
    {
        // IsStarted is set before any loading, so if a later step throws, a second Start returns
        // at once and does not retry.
        if (IsStarted) return;
        IsStarted = true;
        // Settings are loaded first because ProfileLoader reads them. The profile list is loaded
        // before the initial profile is resolved from it.
        SettingsStore.Load();
        Profiles.LoadProfiles();
        LoadProfile(Profiles.ResolveInitialProfile(), isLaunchRestore: true);
        // LoadProfile has already rebuilt the cameras; this second rebuild happens after the load
        // has finished.
        RebuildCameras();
        ApplySettingsToEngines();
        // Frame sizes come from the engine's own sources, companions and guests unless a host set its own view.
        ProgramSources ??= new ProviderSourceView(this);
        DefaultScreenLayers ??= DefaultScreenPicture;
    }

    public LoadedProfile LoadProfile(Profile profile, bool isLaunchRestore = false)
    {
        // The loader gets the live Settings and is told whether this is the restore at launch.
        var loaded = ProfileLoader.Load(profile, Settings, isLaunchRestore);
        // The same collection instances are kept, so bindings survive. Observers see a clear
        // followed by one add per item.
        ReplaceAll(Scenes, loaded.Scenes);
        ReplaceAll(Overlays, loaded.Overlays);
        PtzConfigs = loaded.PtzConfigs;
        ActionSchedule = loaded.ActionSchedule;
        TeleprompterScript = loaded.TeleprompterScript;
        AutoLevels = loaded.AutoLevels;
        // The loaded active scene id is written to ActiveSceneId, SelectedSceneId and
        // Settings.ActiveSceneId, so all three agree.
        ActiveSceneId = loaded.ActiveSceneId;
        SelectedSceneId = loaded.ActiveSceneId;
        Settings.ActiveSceneId = loaded.ActiveSceneId;
        Profiles.MarkLoaded(profile);
        ActiveProfile = profile;
        RebuildCameras();
        // A settings save is requested because Settings.ActiveSceneId was just changed.
        SettingsStore.RequestSave();
        Log.Info(Category, $"Loaded profile '{profile.Name}' ({Scenes.Count} scenes, {Overlays.Count} overlays).");
        // Raised last, so handlers such as the teleprompter's see the new scenes, overlays and
        // cameras.
        ProfileLoaded?.Invoke(loaded);
        return loaded;
    }

    public ProfileCapture Capture()
    {
        // PTZ configs are synced before the snapshot so the capture holds current values.
        SyncPtzConfigsToProfile();
        // Collections are copied with ToList, while Settings, AutoLevels and the script are passed
        // as they are. PTZ keys use the "D" format in upper case, such as
        // "1B4E28BA-2FA1-11D2-883F-0016D3CCA427".
        return new ProfileCapture
        {
            Scenes = Scenes.ToList(),
            Overlays = Overlays.ToList(),
            Settings = Settings,
            TeleprompterScript = TeleprompterScript,
            AutoLevels = AutoLevels,
            PtzConfigs = PtzConfigs.ToDictionary(p => p.Key.ToString("D").ToUpperInvariant(), p => p.Value),
            ActionSchedule = ActionSchedule.ToList(),
        };
    }

    public Profile? SaveProfile()
    {
        // Sports settings are flushed before the capture so they are part of it. If SaveCurrent
        // returns null, ActiveProfile stays as it was, but settings are still saved.
        FlushSportsSettings();
        var saved = Profiles.SaveCurrent(Capture());
        if (saved != null) ActiveProfile = saved;
        SettingsStore.Save();
        return saved;
    }

    public Profile SaveProfileAs(string name)
    {
        // Unlike SaveProfile, this calls neither FlushSportsSettings nor SettingsStore.Save; it
        // captures and saves under the new name, then makes that profile active.
        var saved = Profiles.SaveCurrentAs(name, Capture());
        ActiveProfile = saved;
        return saved;
    }

    /// <summary>Raised on every edit the profile autosave picks up, an overlay shown or hidden among them.</summary>
    public event Action? AutosaveTriggered;

    public void TriggerAutosave()
    {
        // The store's autosave is scheduled before listeners hear of the edit.
        Profiles.TriggerAutosave();
        AutosaveTriggered?.Invoke();
    }

    public void SettingsChanged()
    {
        // Sports settings are flushed into settings first, so the requested save and the engines
        // both see them.
        FlushSportsSettings();
        SettingsStore.RequestSave();
        ApplySettingsToEngines();
    }

    public void Changed()
    {
        // Used for edits that are both a settings change and a profile edit: it applies and saves
        // settings, then triggers an autosave.
        SettingsChanged();
        TriggerAutosave();
    }

    private static void ReplaceAll<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // The target is cleared before adding, so duplicates from the old content cannot remain.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    public virtual void Dispose()
    {
        // The sports machines and metrics are disposed only if they were created; the stores are
        // disposed last.
        _sportsMachines?.Dispose();
        _metrics?.Dispose();
        Profiles.Dispose();
        SettingsStore.Dispose();
    }

    // —— Cues ————————————————————————————————————————————————————————

    public Guid? CuePreviewSourceId { get; set; }

    /// <summary>
    /// Null means no zone occupancy source is wired, and a null result means occupancy is unknown
    /// for that camera.
    /// </summary>
    public Func<Guid, bool?>? CueZoneOccupied { get; set; }

    public bool IsCueHeld(Guid id) => CueHeldCameraIds.Contains(id);

    private StudioCueHost CueHost => _cueHost ??= new StudioCueHost(this);

    public CueExecutor Cues => _cues ??= CreateCues();

    public CueDispatcher CueDispatcher => _cueDispatcher ??= new CueDispatcher(Cues, CueLog);

    private CueExecutor CreateCues()
    {
        // The saved cue audio profile and detail are restored. Empty strings count as unset, and
        // AudioChanged writes any change back, storing a null name as "".
        var executor = new CueExecutor(CueHost, CueLog);
        var profileName = Preferences.GetString(CueAudioProfileKey);
        if (!string.IsNullOrEmpty(profileName))
            executor.ActiveCueAudioProfile = profileName;
        var detail = Preferences.GetString(CueAudioDetailKey);
        if (!string.IsNullOrEmpty(detail))
            CueLog.Audio = detail;
        executor.AudioChanged += (name, text) =>
        {
            Preferences.SetString(CueAudioProfileKey, name ?? "");
            Preferences.SetString(CueAudioDetailKey, text);
        };
        // The tracker's cameras, program source, takes and fallbacks are wired here to this
        // executor and its scheduler. Until Cues is first read, those host members are not set by
        // this code.
        CueTargetHost.Cameras = CueHost.CameraFacts;
        CueTargetHost.ProgramSourceId = () => ProgramSourceId;
        // The reason delegate ignores its argument and always returns the tracker's reason text.
        CueTargetHost.Take = (id, reason) => executor.Scheduler.Take(id, _ => reason, true);
        CueTargetHost.CancelPendingTakes = executor.Scheduler.CancelPending;
        CueTargetHost.ResolveFallback = name => executor.Resolve(name).SourceId;
        return executor;
    }

    public event Action? ClocksChanged;

    private void RaiseClocksChanged() => ClocksChanged?.Invoke();

    public int ReleaseCueCameraGroup() => Cues.ReleaseCameraGroup();

    /// <summary>
    /// Leaves out graphic content and any source that is not usable, and labels each remaining
    /// camera with its display name from settings.
    /// </summary>
    public IReadOnlyList<(Guid, string)> LiveSources() =>
        [.. Cameras
            .Where(c => !c.IsGraphicContent && IsSourceUsable(c.Id))
            .Select(c => (c.Id, Settings.CameraDisplayName(c.Id)))];

    /// <summary>
    /// Seconds from Stopwatch ticks, independent of the injected Clock and shared by all studios.
    /// For example, a timestamp of 30,000,000 at a frequency of 10,000,000 gives 3.0.
    /// </summary>
    public static double EffectsNow => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
}
