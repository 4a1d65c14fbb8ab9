using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Control;
using PelvaLia.Core.Models;
using PelvaLia.Core.Profiles;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Companion.Security;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Companion.Video;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.State
{
    /// <summary>App state: cross-platform implementation of Studio.cs's app-state partial. Platform implementations of the
    /// Service contracts are injected; the state itself contains no platform code.</summary>
    public partial class Studio : ObservableObject, IDisposable
    {
        // ===== monitor decor & speed ramp =====

        /// <summary>The monitor aids of the live source's cinematic look, or null when none are showing.</summary>
        public FrameDecor MonitorDecor()
        {
            // Nothing is drawn unless the Movie Pack is unlocked, a source is live, and that
            // source has a cinematic look entry.
            if (!CinematicUnlocked || ProgramSourceId is not { } id || !Settings.CinematicLook.TryGetValue(id, out var look))
                return null;
            var aids = MonitorAidsSpec.Parse(J.Obj(look, "monitor"));
            // Aids that are not showing yield no decor, so the monitor sink draws nothing.
            if (!aids.IsShowing) return null;
            return new FrameDecor { Aids = aids };
        }

        /// <summary>The decor drawn on a sink of the given role.</summary>
        public FrameDecor DecorFor(SinkRole role, double now) => role switch
        {
            SinkRole.Recording => RecordingDecor(now),
            SinkRole.Monitor => MonitorDecor(),
            _ => null,
        };

        /// <summary>Renders a written clip into its ramped version.</summary>
        public SpeedRampRender SpeedRampRenderer { get; set; }

        /// <summary>
        /// The ramp counts as busy from the first fire, through writing and rendering, until the
        /// ramp is finished, not only while the clip is playing.
        /// </summary>
        public bool IsSpeedRampBusy => _ramp != null;

        /// <summary>Whether any source's cinematic look has Speed Ramp switched on.</summary>
        public bool SpeedRampWanted => CinematicUnlocked
            && Settings.CinematicLook.Values.Any(e => J.Bool(J.Obj(e, "speedRamp"), "isOn", false));

        public void AttachSpeedRamp(IReplayHost host, SportsMediaHooks media)
        {
            _rampHost = host;
            _rampMedia = media;
        }

        /// <summary>Fire a speed ramp of a source's latest buffered seconds — a second fire while one runs stops it.
        /// Returns a refusal message, or null when the ramp starts or stops.</summary>
        public async Task<string> FireSpeedRampAsync(Guid? sourceId)
        {
            if (!CinematicUnlocked) return L10n.Get("Speed Ramp is part of the Movie Pack.");
            // A second fire stops the running ramp and reports no message.
            if (_ramp != null) { FinishSpeedRamp(); return null; }
            if ((sourceId ?? ProgramSourceId) is not { } id) return L10n.Get("No camera is live.");
            var replay = SportsReplay;
            if (replay == null || _rampHost is not { } host || _rampMedia is not { } media || SpeedRampRenderer is not { } render)
                return L10n.Get("The replay buffer is not running.");
            if (replay.IsPlaying || replay.IsPreparing || replay.IsHoldingFrame)
                return L10n.Get("A replay is already on program.");
            replay.Sync(null, 0);
            // IsRunning is read only after the sync, so the check sees the buffer's refreshed
            // state.
            if (!replay.IsRunning) return L10n.Get("The replay buffer is not running.");
            var name = Settings.CameraDisplayName(id);
            var tuning = CinematicStageTuning.From(Settings.CinematicStageTuning);
            // A source missing from the buffer status counts as 0 s, so it is refused by the
            // one-second check.
            var buffered = media.Buffer.Status().TryGetValue(id, out var status) ? status.SpanSeconds : 0.0;
            if (buffered < 1.0)
                return L10n.Get("%@ has under a second buffered. Arm Speed Ramp and give it a few seconds.", name);
            if (media.Buffer.NewestTime(id) is not { } newest)
                return L10n.Get("%@ has nothing in the replay buffer yet.", name);
            // The clip never asks for more than is buffered. For example, tuning of 6 s with 4.2 s
            // buffered gives a 4.2 s clip.
            var seconds = Math.Min(tuning.SpeedRampClipSeconds, buffered);
            var run = new RampRun { SourceId = id };
            // _ramp is set before any await, so a second fire while the clip is still being
            // written or rendered goes to FinishSpeedRamp, which cancels run.Cts and stops this
            // run.
            _ramp = run;
            var folder = host.ReplaysFolder();
            var stamp = DateTime.Now.ToString("HH-mm-ss");
            // Characters that are invalid in file names become '-', so "Cam 1/2" is written as
            // "Cam 1-2". The raw and ramped files share the stamp and camera name.
            var safeName = string.Concat(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
            var raw = System.IO.Path.Combine(folder, $"Speed Ramp {stamp} {safeName}.mov");
            var ramped = System.IO.Path.Combine(folder, $"Speed Ramp {stamp} {safeName} ramped.mov");
            try
            {
                // The span ends at the newest buffered time and reaches back by the clip length.
                var written = await media.WriteClip(id, new ReplaySpan(newest - seconds, newest), raw, run.Cts.Token).ConfigureAwait(false);
                if (run.Cts.IsCancellationRequested) return null;
                // Use the written length when it is positive, capped at the requested span. For
                // example, asking for 5 s when 4.6 s were written gives 4.6 s. A null or zero
                // result falls back to 5 s.
                var clipSeconds = written is { } w && w > 0 ? Math.Min(w, seconds) : seconds;
                var profile = SpeedRampProfile.From(tuning, clipSeconds);
                var fps = Settings.StreamFrameRate == default ? 25.0 : 30.0;
                await render(raw, ramped, profile, fps, run.Cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or OperationCanceledException or UnauthorizedAccessException)
            {
                // Only clear the slot if it still holds this run, because a stop may already have
                // cleared it or a newer run may own it. Cancellation returns null like a normal
                // stop; other listed failures return their message.
                if (_ramp == run) _ramp = null;
                return ex is OperationCanceledException ? null : ex.Message;
            }
            // A stop or a newer fire during rendering means this run must not reach the player.
            if (_ramp != run || run.Cts.IsCancellationRequested) return null;
            var overlayId = Guid.NewGuid();
            run.OverlayId = overlayId;
            // The command override is saved now so FinishSpeedRamp can restore it afterwards.
            run.RestoreOverride = CommandOverrideSourceId;
            media.Player.Start(overlayId, name, ramped, 0.0, 1.0, 0.0, false);
            // The player's own duration is used when it is known. Otherwise the profile's output
            // length for the requested seconds is used.
            var length = media.Player.Duration(overlayId) ?? SpeedRampProfile.From(tuning, seconds).OutputSeconds;
            // This timer ends the ramp once playback has had its length. A stop cancels the delay
            // so the task exits, and the _ramp check keeps it from ending a newer run.
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.0, length)), run.Cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                if (_ramp == run) FinishSpeedRamp();
            });
            return null;
        }

        private void FinishSpeedRamp()
        {
            var run = _ramp;
            if (run == null) return;
            // _ramp is cleared before anything else, so callers that check IsSpeedRampBusy or
            // _ramp during cleanup already see the ramp as idle.
            _ramp = null;
            run.Cts.Cancel();
            // The player is ended only when playback was actually started, meaning an overlay id
            // was assigned.
            if (run.OverlayId.HasValue) _rampMedia?.Player.End();
            // The saved override is put back only if nobody has set a new one while the ramp
            // played.
            if (run.RestoreOverride is { } restore && !CommandOverrideSourceId.HasValue)
                CommandOverrideSourceId = restore;
            Changed();
        }

        // ===== dolly zoom =====

        /// <summary>The cinematic Dolly Zoom engine — one per process, created on first use and shared by every caller.</summary>
        public DollyZoomRunner Dolly => _dollyRunner ??= CreateDollyRunner();

        /// <summary>A source's current monotonic frame count and the nominal frame period.</summary>
        public Func<Guid, long> DollyFrameSequence { get; set; }
        public Func<Guid, double> DollyFramePeriod { get; set; }

        /// <summary>Whether a source's face matte exists yet; unwired counts as ready.</summary>
        public Func<Guid, bool> DollyMatteReady { get; set; }

        /// <summary>
        /// These are the fallbacks for unwired hooks: frame sequence and period become 0, the matte
        /// counts as ready, and a lens without zoom support reports null.
        /// </summary>
        private DollyZoomRunner CreateDollyRunner() => new DollyZoomRunner(Effects)
        {
            Subject = id => EffectsFaceFinder?.Invoke(id),
            FrameSequence = id => DollyFrameSequence?.Invoke(id) ?? 0,
            FramePeriod = id => DollyFramePeriod?.Invoke(id) ?? 0,
            HasMatte = id => DollyMatteReady?.Invoke(id) ?? true,
            LensFactor = id => Companion?.Manager.Camera(id)?.ZoomState is { IsSupported: true } z ? z.Factor : null,
            SetLens = (id, factor, seconds) => Companion?.Manager.SetZoom(id, factor, seconds),
            IsCompanion = id => Companion?.Manager.Camera(id) != null,
            HasOpticalZoomHead = id => _ptz is { } h && h.IsPtzCapable(id) && !_ptzVirtual.IsFixedActive(id),
            HeadZoom = (id, speed) => _ptz?.ZoomSpeed(id, speed, PtzCommandSource.CameraAction),
            Say = ShowTransientMessage,
            CameraLabel = id => Settings.CameraDisplayName(id),
            Now = () => EffectsNow,
            MatteSampleSeconds = () => Effects.MatteSampleSeconds,
            NoticeSeconds = () => Preferences.GetDouble("effects.noticeSeconds", 4.0),
        };

        /// <summary>Run a dolly zoom movement on a source through the shared engine.</summary>
        private Task<MovementResult> RunDollyZoomAsync(CameraMovement movement, Guid id, CancellationToken ct)
            => Dolly.RunAsync(movement, id, ct);

        /// <summary>Fire the cinematic dolly zoom for a source (live camera or replay slot) — the manual Cinematic button
        /// and the scene key both go through here. Returns a refusal message, or null when the move starts or stops.</summary>
        public string FireCinematicDollyZoom(Guid? sourceId)
        {
            if (!CinematicUnlocked) return L10n.Get("Dolly Zoom is part of the Movie Pack.");
            if ((sourceId ?? ProgramSourceId) is not { } id) return L10n.Get("No camera is live.");
            var ptz = _ptz;
            if (ptz == null) return L10n.Get("No camera is live.");
            // Running again stops it — the same tap toggles the move.
            if (ptz.IsRunningMovement(id)) { ptz.CancelMovement(id); return null; }
            // The move carries this source's own look: direction, strength and duration from Cinematic — Look.
            var look = CinematicLookSpec.Parse(Settings.CinematicLook.TryGetValue(id, out var value) ? value : null);
            // A stand-alone dolly_zoom movement is used when the catalogue has none. The with
            // expression builds a new movement carrying this source's look, so the built movement
            // is left as it is.
            var built = Movements.Get("dolly_zoom") ?? new CameraMovement { Id = "dolly_zoom", Name = L10n.Get("Dolly Zoom"), Pack = MovementPack.Movie, Shape = MovementShape.DollyZoom };
            var movement = built with
            {
                DollyDirection = look.DollyRushIn ? DollyZoomDirection.RushIn : DollyZoomDirection.Push,
                DollyStrength = look.DollyStrength,
                Seconds = look.DollySeconds,
            };
            // The move runs in the background so the caller returns at once. A refusal reaches the
            // operator only as a transient message.
            _ = Task.Run(async () =>
            {
                var result = await ptz.RunMovementAsync(movement, id).ConfigureAwait(false);
                if (result.IsRefused && result.Reason is { } why) ShowTransientMessage(why, Preferences.GetDouble("effects.noticeSeconds", 4.0));
            });
            return null;
        }

        // ===== Wi-Fi camera link =====

        /// <summary>The shared Wi-Fi camera link; null until <see cref="StartCompanionAsync"/> has run.</summary>
        public CompanionHost Companion => _companion;

        /// <summary>The base64 thumbnail for a source, when one is known.</summary>
        public Func<Guid, string> CameraThumbnailBase64 { get; set; }

        /// <summary>The command-deck editing seam over this state — available after
        /// <see cref="StartCompanionAsync"/>.</summary>
        public ICommandDeckStudio DeckStudio { get; private set; }

        /// <summary>The built-in camera-action catalogue and the per-source action invoker — wired by the app; null until
        /// then.</summary>
        public IPackActionCatalog PackActions { get; set; }
        public Func<string, Guid, bool> PackActionRunner { get; set; }

        /// <summary>AI Director: the prompt-based instruction hook — the app wires it to the real agent. Null until
        /// wired.</summary>
        public Action<string, double> AiDirectorInstruction { get; set; }

        /// <summary>Stage-preset recall: switch the program to the camera's named stage zone. The app wires it; null until
        /// wired.</summary>
        public Action<Guid, Guid> RecallStageZone { get; set; }

        /// <summary>The zone name a stage-zone verb echoes — the app wires the camera's own zone table.</summary>
        public Func<Guid, Guid, string> StageZoneLabel { get; set; }

        /// <summary>The score-state values a pack state source can read — the app wires the score model here.</summary>
        public Func<IReadOnlyDictionary<string, string>> ScoreStateFields { get; set; }

        /// <summary>The issue-watch monitor's key-state values — the app wires the stream's telemetry here.</summary>
        public Func<IReadOnlyDictionary<string, string>> IssueWatchKeyFields { get; set; }

        /// <summary>Start the shared Wi-Fi camera link: key store, LAN TLS identity, camera roster, phone control channel,
        /// command decks, video receiver and — when the platform supplies audio — the walkie-talkie service.</summary>
        public async System.Threading.Tasks.Task<CompanionHost> StartCompanionAsync(CompanionPlatform platform = null)
        {
            platform ??= new CompanionPlatform();
            // The secret store backs the device keys AND the TLS key. A null store opts into the in-memory one so the
            // identity always exists.
            var secretStore = platform.Secrets ?? new InMemoryCompanionSecretStore();
            // Device keys and the TLS identity share one secret store. The TLS identity reads the
            // studio id through a callback, so it sees the key store's current value.
            var keys = new CompanionKeyStore(secretStore);
            var tls = new CompanionTlsIdentity(secretStore, () => keys.StudioId);
            var settings = new AppSettingsCompanionSettings(() => Settings);
            var manager = new CompanionCameraManager(settings, keys, platform.ReadyStore,
                log: line => Log.Debug("Companion", line));
            // Hooks and audio are wired before the server exists, so no camera event can arrive on
            // an unwired manager.
            WireManagerHooks(manager);
            WireCompanionAudio(manager);
            var opts = platform.ControlOptions?.Invoke() ?? new CompanionControlServerOptions();
            // The machine name always replaces any studio name supplied in the platform's options.
            opts.StudioName = System.Environment.MachineName;
            var server = new CompanionControlServer(opts, settings, manager, keys, tls: tls,
                log: line => Log.Debug("Companion", line));
            var bridge = new CompanionBridge(this, manager);
            // Registration asks the bridge which modes the licence offers.
            manager.ModuleGate = bridge;
            DeckStudio = bridge;
            // The shooting-modes service.
            var modesStore = new AppSettingsModeStore(() => Settings, SettingsChanged);
            var modes = new CompanionModesManager(modesStore, bridge, manager, server, manager);
            manager.Attach(server, server.Liveness, modes);
            var decks = new CommandDeckStore();
            // Decks are loaded before the Changed handler is attached, so this first load does not
            // go through the save handler.
            CommandDeckPersistence.Load(decks, Settings);
            decks.Changed += () => { CommandDeckPersistence.Save(decks, Settings); SettingsChanged(); };
            var deckBuilder = new CommandDeckBuilder(bridge, decks, bridge);
            var master = new MasterModeController(manager, server, bridge, bridge, settings, bridge, deckBuilder);
            // An edited deck reaches its phone while that phone holds Master Mode.
            decks.DeckChanged += id => master.SendCommandDeck(id, onlyIfChanged: true);
            CompanionVideoReceiver video = null;
            // The retry ceiling and the unencrypted switch are read on every use. The handshake
            // timeout is read once here, so changing it takes effect only when the link is started
            // again.
            if (platform.VideoDecoder is { } decoder)
                video = new CompanionVideoReceiver(new CompanionVideoReceiverOptions
                {
                    RetryCeilingSeconds = () => Settings.CompanionVideoListenerRetryMaxSeconds,
                    // Read from the live settings on every use, so a settings reload takes effect without a restart.
                    AllowUnencrypted = () => Settings.AllowUnencryptedCompanions,
                    TlsHandshakeTimeout = TimeSpan.FromSeconds(Settings.CompanionTlsHandshakeTimeoutSeconds),
                }, new CompanionVideoSinkAdapter(manager, decoder),
                admit: (device, from) => server.Liveness.VideoHandshakeAllowed(device, from), tls: tls.Server(),
                log: line => Log.Debug("Companion", line));
            WalkieTalkieService walkie = null;
            if (platform.WalkieAudio is { } walkieAudio)
            {
                walkie = new WalkieTalkieService(manager, walkieAudio, 1000, 20);
                walkie.Attach();
            }
            var policyStore = new AppSettingsPolicyStore(() => Settings, SettingsChanged);
            var host = new CompanionHost
            {
                Keys = keys, Tls = tls, Manager = manager, Server = server, Modes = modes,
                Master = master, Decks = decks, DeckBuilder = deckBuilder, Video = video,
                Commands = new CompanionControlCommands(manager, master, policyStore),
                Walkie = walkie
            };
            // The host is published before the servers start, so Companion is already non-null
            // while StartAsync is being awaited.
            _companion = host;
            // A different profile loaded on top brings its own command decks.
            ProfileLoaded += _ =>
            {
                CommandDeckPersistence.Load(decks, Settings);
            };
            // The source's current frame size — the last video dimensions of its connected camera. Null when there are none.
            CompanionFrameSize = id =>
            {
                // Frame size comes only from a connected camera. Fps below is taken from any
                // registered camera with that source id.
                var camera = manager.RegisteredCameras.FirstOrDefault(c => c.StableSourceId == id && c.IsConnected);
                return camera?.LastVideoDimensions is { } d ? (d.Item1, d.Item2) : ((double, double)?)null;
            };
            CompanionFps = id => manager.RegisteredCameras.FirstOrDefault(c => c.StableSourceId == id)?.CurrentFps(MonotonicSeconds());
            CompanionSourceIds = () => manager.CameraSourceIds;
            // Order matters here: the control server starts first, then the optional video
            // receiver, then clock sync, then master updates.
            await server.StartAsync();
            if (video != null) await video.StartAsync();
            manager.StartClockSync();
            master.StartUpdates();
            return host;
        }

        public async System.Threading.Tasks.Task StopCompanionAsync()
        {
            var host = _companion;
            // Companion keeps returning the host until its disposal has finished.
            if (host != null) await host.DisposeAsync();
            _companion = null;
        }

        private void WireCompanionAudio(CompanionCameraManager m)
        {
            m.AudioReceived += (bytes, device) =>
            {
                var sink = CameraAudio;
                if (sink == null || m.Camera(device) is not { } camera) return;
                // Audio that does not decode, or that comes from an unknown device, is dropped.
                // Decoded audio goes to the sink as one 48 kHz buffer.
                if (CompanionAudioFormat.Decode(bytes) is { } pcm)
                    sink.Write(camera.StableSourceId, SourceKind.CompanionCamera, new[] { pcm }, pcm.Length, 48000);
            };
            // Release the source's audio when its clip audio goes away.
            m.AudioSourceRemoved += device =>
            {
                if (m.Camera(device) is { } cam) CameraAudio?.Release(cam.StableSourceId);
            };
            // Release the source's audio when the camera disconnects.
            m.CameraDisconnected += camera => CameraAudio?.Release(camera.StableSourceId);
        }

        private void WireManagerHooks(CompanionCameraManager m)
        {
            m.IdentityProvider = (id, _) =>
                (Settings.GroupFor(id).Letter(), Settings.SourceCameraNumbers.GetValueOrDefault(id));
            m.AssignGroup = (id, deviceName, groupLetter) => {
                // Record the friendly name for the camera list.
                Settings.CompanionDeviceNames[id] = deviceName;
                NoteCameraSeen(id, deviceName);
                // The device name is recorded and marked as seen on every call, but a camera that
                // already has a group keeps it.
                if (Settings.GroupFor(id).IsAssigned()) return;
                AssignCamera(id, CameraGroupExtensions.FromLetter(groupLetter));
            };
            // A new policy store is built on each call so it reads the current Settings.
            m.CapturePolicyProvider = id => new AppSettingsPolicyStore(() => Settings, SettingsChanged).Get(id);
            m.AlwaysAvailableProvider = id => Settings.AlwaysAvailableSources.GetValueOrDefault(id);
            m.IncomingClipsDirectory = () =>
            {
                var dir = RecordingConfigFactory.ResolveDirectory(Settings);
                // Null when no recording directory resolves. Otherwise clips go to a "Companion
                // Clips" subfolder.
                return dir == null ? null : System.IO.Path.Combine(dir, "Companion Clips");
            };
            m.ClipFrameRate = () => (int)Engine.ProgramFps;
            // Companion families: a child camera's parent is kept in the settings.
            m.IsCompanionChild = (child, parent) => Settings.CompanionParentIds.TryGetValue(child, out var p) && p == parent;
            m.CompanionParent = id => Settings.CompanionParentIds.TryGetValue(id, out var p) ? p : null;
            m.CompanionChildren = id => Settings.CompanionParentIds.Where(p => p.Value == id).Select(p => p.Key).ToList();
            m.LinkCompanionFamily = (child, parent) =>
            {
                Settings.CompanionParentIds[child] = parent;
                SettingsChanged();
            };
            m.IsDeviceInAutoPool = id => CameraPool().Contains(id);
            m.AlertOperatorHook = (key, title, body) => Notifier.Notify(title, body);
            m.ShootingStateChanged += (_, _) => ApplySettingsToEngines();
            m.PhotoReceived += OnCompanionPhoto;
        }

        // ===== creators timing & slate =====

        public void LoadCreatorsTiming()
        {
            // Both timings are floored at 0.5 s, so a stored value of 0 still gives half a second.
            CreatorsTiming = new CreatorsTiming(
                Math.Max(0.5, Preferences.GetDouble("creators.noticeSeconds", 2.0)),
                Math.Max(0.5, Preferences.GetDouble("creators.warningSeconds", 3.0)));
        }

        /// <summary>
        /// Created on first use and then reused for every later call.
        /// </summary>
        public SlateController Slate => _slate ??= new SlateController(Movie, id => ModuleUnlocked(id), () => CreatorsTiming);
    }
}
