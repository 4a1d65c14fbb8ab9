using PelvaLia.Core.Audio;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Companion.Director;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Control;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Producers;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Companion;

namespace PelvaLia.Core.State;

/// <summary>
/// Wires a Studio to its platform (capture, audio, PTZ) and runs the
/// production services: sources, the audio pipeline + talker follow,
/// the companion, sports data, control server + remote producers, PTZ,
/// scripture.
/// 
/// Ownership note: the control server and the remote-producer services
/// are StudioHost-owned and are closed by <see cref="DisposeAsync"/>.
/// </summary>
public sealed class StudioHost : IAsyncDisposable
{
    /// <summary>
    /// Supplies the optional sources, audio engine, PTZ, transcript and companion; each service
    /// below starts only when its part is present.
    /// </summary>
    private readonly StudioPlatform _platform;
    private bool _started;
    private IAppTimer? _sportsTimer;
    private IAppTimer? _talkerTimer;
    private IAppTimer? _programTimer;
    private IAppTimer? _sportsCameraTimer;
    private IAppTimer? _lowFpsTimer;
    private IAppTimer? _stageZoneTimer;
    private IAppTimer? _directorTimer;
    private IAppTimer? _promptTimer;
    private PrompterBroadcaster? _prompter;
    private StageDirectionBroadcaster? _stageDirection;

    public StudioHost(Studio studio, StudioPlatform? platform = null)
    {
        Studio = studio;
        _platform = platform ?? new StudioPlatform();
        Commands = new StudioCommands(studio);
        // These hooks are set in the constructor, so they work before StartAsync has run.
        studio.CameraShortcutLabel = Commands.ShortcutLabelForCamera;
        studio.CaptureProgramSnapshotHook = path => Commands.CaptureProgramSnapshot?.Invoke(path) == true;
        studio.StageZoneNames = Commands.ZoneNames;
        studio.StageZoneLabel = (camera, zone) => Commands.ZoneNames(camera).FirstOrDefault(z => z.Id == zone).Name;
        // A scheduled zone cut moves the camera to the zone's preset before the take.
        studio.ScheduleHost.PrepareZoneCut = (zone, camera) => Commands.RecallStageZoneById(camera, zone);
    }

    public Studio Studio { get; }
    public StudioCommands Commands { get; }
    public ControlServer? Control { get; private set; }
    public ControlSessions? ControlSessions { get; private set; }
    public RemoteProducerService? RemoteProducers { get; private set; }
    public RemoteStudioControlClient? RemoteStudioControl { get; private set; }
    public AIDirector? Director { get; private set; }

    public async Task StartAsync()
    {
        // _started is set before the first await, so a second call made while the first is still
        // starting returns at once.
        if (_started) return;
        _started = true;
        var s = Studio;
        s.Start();
        // Camera health runs only when sources are attached; frame health always runs.
        if (_platform.Sources is { } sources)
        {
            s.AttachSources(sources);
            s.StartCameraHealth();
        }
        s.StartFrameHealth();
        s.StartAudioSilenceWatch();
        s.WireAutoSwitcherInputs();
        s.AutoSwitcherCut += OnAutoSwitcherCut;
        s.AutoSwitcherFallback += _ =>
            s.Fallback.ShowFallbackScreen(s.HasProducedFrame, s.Clock.Monotonic.TotalSeconds);
        s.RegisterAutoSwitchersForActiveScene();

        // Talker follow needs the audio engine, so it starts only when the platform has one.
        if (_platform.Audio is { } audio)
        {
            s.AttachAudioEngine(audio);
            s.ApplyVoiceEffect();
            StartTalkerFollow(audio);
        }
        s.StartMusicAwareness();
        if (_platform.Ptz is { } ptz) s.CreatePtz(ptz);
        // The profile's saved action schedule is armed again; items that came due while away are dropped.
        s.Schedule.Restore(PelvaLia.Core.ActionSchedule.ScheduleCodec.Decode(s.ActionSchedule));
        if (_platform.Transcript is { } transcript) s.AttachScriptureTranscript(transcript);

        // The companion must be started before pack actions are enabled and before the sports
        // bridge is wired, which happens only when a companion exists.
        if (_platform.StartCompanion)
            await s.StartCompanionAsync(_platform.Companion);
        s.EnablePackActions();
        s.RefreshAutoDirect();
        if (s.Companion is { } companion) { WireSportsCompanion(companion); WireCompanionDirector(companion); }
        // Program Output raises no event, so a poll keeps the PTZ live lock and the companions'
        // on-air tally in step with it. These passes read the document, so they run on the
        // studio's dispatcher.
        _programTimer ??= s.Timers.Create(() => s.Dispatcher.Post(SyncProgramOutput));
        _programTimer.Start(TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(0.1));
        // The sports camera director's ~0.2 s production tick.
        _sportsCameraTimer ??= s.Timers.Create(() => s.Dispatcher.Post(() => s.SportsCameraDirector.Update(s.Clock.Monotonic.TotalSeconds)));
        _sportsCameraTimer.Start(TimeSpan.FromSeconds(0.2), TimeSpan.FromSeconds(0.2));
        // The low-FPS watch on the live camera, twice a second.
        _lowFpsTimer ??= s.Timers.Create(() => s.Dispatcher.Post(s.SweepLowFps));
        _lowFpsTimer.Start(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(0.5));
        // Stage-zone occupancy, at the detector's default two passes a second.
        _stageZoneTimer ??= s.Timers.Create(s.SweepStageZones);
        _stageZoneTimer.Start(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(0.5));

        // The control server starts last because the director and remote producers are built on
        // it.
        if (_platform.StartControlServer)
            await StartControlAsync();
    }

    /// <summary>A talker change reaches the switcher within one poll of
    /// this timer.</summary>
    private void StartTalkerFollow(IAudioEngineControl audio)
    {
        var s = Studio;
        var follow = new TalkerFollow(new TalkerFollowHost
        {
            Settings = () => s.Settings,
            NamedInputs = () => audio.SelectedName is { } name ? (s.NamedInputs(name)?.Inputs
                                                                  ?? (IReadOnlyList<NamedInput>)[])
                                                               : [],
            Voice = id => audio.Pipeline.NamedVoice(id),
            Engine = () => s.ProgramAutoSwitcher,
            ActiveZone = camera =>
                s.Settings.ActiveStageZoneIdsBySource.TryGetValue(camera, out var z) ? z : null,
            IsOnProgram = camera => s.OnAirSourceIds().Contains(camera),
            RecallZone = Commands.RecallZoneById,
            FollowToZone = Commands.FollowTalkerToZone,
        });
        s.TalkerFollow = follow;
        // ??= reuses the timer across restarts instead of creating a second one. Due time and
        // period are both 0.1 s, so about ten polls a second.
        _talkerTimer ??= s.Timers.Create(() => s.TalkerFollow?.Update(s.Clock.Monotonic.TotalSeconds));
        _talkerTimer.Start(TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(0.1));
    }

    /// <summary>
    /// "Block PTZ while camera is live on Program Output": the live cameras are restricted when
    /// more than one camera is available, less the override camera when its exception is allowed.
    /// The companion manager sends on-air changes only.
    /// </summary>
    private void SyncProgramOutput()
    {
        var s = Studio;
        IEnumerable<Guid> live = s.Settings.PtzRestrictionEnabled && s.CameraPool().Count > 1 ? s.OnAirSourceIds() : [];
        if (s.Settings.PtzRestrictionAllowOverride && s.CommandOverrideSourceId is { } held)
            live = live.Where(id => id != held);
        s.Ptz?.LiveLock.Restrict(live);
        s.Companion?.Manager.UpdateOnAirStatus(s.ProgramSourceId);
        // A queued capability probe runs on this poll once the controller finds its camera idle.
        _ = s.Ptz?.RunPendingCapabilityProbeIfIdleAsync();
        // A receiver's PTZ answer can come after it starts, so the running receivers are asked again.
        s.DetectRunningNdiPtz();
    }

    /// <summary>
    /// The teleprompter window and the stage direction go out to the companions on the studio's
    /// timers, at the broadcasters' default cadences; a phone's prompter seek anchors the prompter.
    /// </summary>
    private void WireCompanionDirector(CompanionHost companion)
    {
        var s = Studio;
        Action<Exception> failed = ex => s.Log.Warn("Companion", "Director send failed: " + ex.Message);
        var prompterOptions = new PrompterBroadcastOptions();
        var prompter = _prompter = new PrompterBroadcaster(companion.Server, companion.Manager, companion.Modes,
            new FuncModuleGate(id => s.ModuleUnlocked(id)), s.PrompterSource, prompterOptions) { SendFailed = failed };
        companion.Manager.PrompterSeekRequested += prompter.HandleSeek;
        _stageDirection = new StageDirectionBroadcaster(companion.Server, companion.Manager,
            () => StudioDirectorState.Build(s)) { SendFailed = failed };
        _promptTimer ??= s.Timers.Create(() => s.Dispatcher.Post(() => _prompter?.Tick()));
        _promptTimer.Start(TimeSpan.Zero, TimeSpan.FromSeconds(Math.Max(0.05, prompterOptions.UpdateSeconds())));
        var stage = TimeSpan.FromSeconds(Math.Max(0.05, new StageDirectionOptions().TickSeconds));
        _directorTimer ??= s.Timers.Create(() => s.Dispatcher.Post(() => _stageDirection?.BroadcastIfChanged()));
        _directorTimer.Start(stage, stage);
    }

    private void WireSportsCompanion(CompanionHost companion)
    {
        var s = Studio;
        var bridge = s.AttachSportsCompanion(companion.Manager,
            (device, type, payload) => companion.Manager.SendMessageToDevice(device, type, payload),
            // The devices behind the camera the program switcher will cut to next.
            () => s.ProgramAutoSwitcher?.NextSourceId is { } next
                ? companion.Manager.RegisteredCameras.Where(c => c.StableSourceId == next).Select(c => c.DeviceId).ToList()
                : [],
            null);
        s.PackActionFailed = (device, reason) => companion.Master.ReportCommandFailure("packAction", reason, device);
        // Reused across restarts like the talker timer. The null-conditional skips the broadcast
        // when no sports companion is attached.
        _sportsTimer ??= s.Timers.Create(() => s.SportsCompanion?.BroadcastIfChanged());
        // Floored at 0.1 s: an IntervalSeconds of 0 or less polls every 0.1 s, and 2 polls every 2
        // s.
        var interval = TimeSpan.FromSeconds(Math.Max(0.1, bridge.IntervalSeconds));
        _sportsTimer.Start(interval, interval);
    }

    /// <summary>
    /// A cut to air clears the fallback screen and tells PTZ the camera
    /// went live.
    /// </summary>
    private void OnAutoSwitcherCut(Guid overlayId, Guid source, bool bypass)
    {
        Studio.Fallback.SetLive();
        Studio.Ptz?.CameraDidGoLive(source);
        // The cut source isn't running yet: start the active sources.
        if (Studio.Source(source) == null)
            Studio.StartActiveSources();
    }

    private async Task StartControlAsync()
    {
        var s = Studio;
        var options = new ControlServerOptions
        {
            Version = BuildInfo.Version, Build = BuildInfo.Build.ToString(),
            DiagnosticsLogPath = _platform.DiagnosticsLogPath,
            DiagnosticsLogPathProvider = _platform.DiagnosticsLogPath is null
                ? () => Path.Combine(s.Paths.LogsDirectory, $"PelvaLia-{DateTime.Now:yyyyMMdd}.log")
                : null,
            AuditSink = _platform.AuditSink,
        };
        var monitor = s.ControlMonitor = new ControlSessionMonitor(_platform.ControlHost);
        IControlKeyStore keys = _platform.ControlKeys ?? new SecretStoreControlKeys(s.Secrets);
        var settings = new AppSettingsControlSettings(
            () => s.Settings,
            () => s.Preferences.GetBool("control.panel.onAir", true),
            v => s.Preferences.SetBool("control.panel.onAir", v));
        var sessions = new ControlSessions(options, monitor, settings, keys);
        var server = new ControlServer(Commands, sessions, settings, monitor, options);
        ControlSessions = sessions; Control = server;

        // Set before the server starts. Until the server listens, IssueWatchKey returns null.
        s.IssueWatchKeyFields = () => IssueWatchKey(sessions, settings, server);
        await server.StartAsync();
        Director = CreateDirector(server, sessions);
        StartRemoteProducers(server);
    }

    /// <summary>The AI director cuts through the same control surface a
    /// phone would.</summary>
    private AIDirector CreateDirector(ControlServer server, ControlSessions sessions)
    {
        var s = Studio;
        var director = new AIDirector(
            new DirectorControl(server, sessions),
            _platform.Anthropic ?? new HttpAnthropicClient(),
            s.Secrets, new StudioChoreographyRig(s, Commands),
            () => s.Clock.Monotonic.TotalSeconds)
        {
            Settings = s.Engine.AIDirector,
        };
        director.AttachPreferences(s.Preferences);
        director.ReloadSkills(AIDirector.SkillsFolder(s.Paths));
        s.EngineSettingsChanged += snapshot => director.Settings = snapshot.AIDirector;
        // Fire-and-forget: the task is discarded and the confidence is narrowed to float.
        s.AiDirectorInstruction = (text, confidence) =>
            _ = director.InstructAsync(text, (float)confidence);
        return director;
    }

    /// <summary>Creates the remote-producer services; the producer service
    /// only starts when a producer room factory is attached.</summary>
    private void StartRemoteProducers(ControlServer server)
    {
        var s = Studio;
        var bridge = new StudioProducerBridge(s, Commands, server);
        RemoteProducers = new RemoteProducerService(
            s.Preferences, s.Secrets, s.Dispatcher, s.Clock, s.NewProducerRoom,
            bridge, () => s.Guests.StudioKey, () => s.Guests.BrokerBaseUrl,
            s.GuestHttp);
        RemoteStudioControl = new RemoteStudioControlClient(
            s.Preferences, s.Secrets, s.Dispatcher, s.Clock, s.NewProducerRoom,
            () => s.Guests.BrokerBaseUrl, () => RemoteProducers?.StudioId,
            http: s.GuestHttp);
        // A studio number entered on the producer service pairs the remote control client.
        RemoteProducers.StudioNumberEntered += number => RemoteStudioControl.Pair(number);
        if (s.ProducerRoomFactory is not null) RemoteProducers.StartIfEnabled();
    }

    // MARK: - Watch-only issuance

    /// <summary>A watch-only key with the host and port to reach the
    /// server. Refused when the server isn't listening. The host is the
    /// LAN address only when the server allows LAN access.</summary>
    private static IReadOnlyDictionary<string, string>? IssueWatchKey(
        ControlSessions sessions, IControlSettings settings, ControlServer server)
    {
        if (!server.IsListening) return null;
        var key = sessions.IssueWatchKey();
        var host = "127.0.0.1";
        if (settings.AllowsLan)
            host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString() ?? host;
        return new Dictionary<string, string>
        {
            ["key"] = key, ["host"] = host,
            ["port"] = server.BoundPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["lan"] = settings.AllowsLan ? "true" : "false",
        };
    }

    public async ValueTask DisposeAsync()
    {
        // Does nothing unless started. Clearing _started lets a later StartAsync run again.
        if (!_started) return;
        _started = false;
        // An edit still waiting for its profile autosave is saved before anything is torn down.
        if (Studio.Profiles.AutosavePending) Studio.SaveProfile();
        // Timers stop first so their callbacks don't fire into services being torn down.
        _sportsTimer?.Stop();
        _talkerTimer?.Stop();
        _programTimer?.Stop();
        _sportsCameraTimer?.Stop();
        _lowFpsTimer?.Stop();
        _stageZoneTimer?.Stop();
        _promptTimer?.Stop();
        _directorTimer?.Stop();
        _prompter = null; _stageDirection = null;
        Studio.StopCameraHealth();
        // Re-armed by StartFrameHealth on every Start — a window reopen.
        // Without stopping it, each close/reopen would leak a live timer
        // whose stale closures keep firing.
        Studio.StopFrameHealth();
        Studio.StopScripture();
        // The remote control client is torn down before the producer service, because it reads the
        // producer service's StudioId.
        if (RemoteStudioControl is { } subscription) { await subscription.LeaveAsync(); subscription.Dispose(); }
        if (RemoteProducers is { } producers) { await producers.DisconnectAsync(); producers.Dispose(); }
        // The server is disposed before the sessions it was built on.
        if (Control is not null) await Control.DisposeAsync();
        ControlSessions?.Dispose();
        await Studio.StopCompanionAsync();
        Studio.Ptz?.Dispose();
        Studio.Sources?.Dispose();
    }
}
