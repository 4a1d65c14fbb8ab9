using PelvaLia.Core.Audio;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.Suite;
using PelvaLia.Core.ViewModels.Audio;
using PelvaLia.Core.ViewModels.Streaming;
using PelvaLia.Media.Audio;
using PelvaLia.Media.Capture;
using PelvaLia.Media.Compositor;
using PelvaLia.Media.Decode;
using PelvaLia.Media.Encode;
using PelvaLia.Media.Graphics;
using PelvaLia.Media.Jpeg;
using PelvaLia.Media.Ndi;
using PelvaLia.Media.Ptz;
using PelvaLia.Media.Recording;
using PelvaLia.Media.Rtmp;
using PelvaLia.Media.Secrets;
using PelvaLia.Media.Speech;
using PelvaLia.Media.Sports;
using PelvaLia.Media.VirtualCamera;
using PelvaLia.Media.Vision;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using StudioModel = PelvaLia.Core.State.Studio;

namespace PelvaLia.Media.Platform
{
    /// <summary>The Windows engine behind the portable Studio — this is what turns it into PelvaLia. The Core
    /// package holds the state, commands and view models; this holds the things that touch the machine (cameras, NDI, the GPU,
    /// audio) and plugs them in. Once bound, every module, command and screen works against the real engine.</summary>
    public sealed partial class MediaServices : IDisposable
    {
        /// <summary>
        /// Sample rate in Hz shared by the WASAPI audio engine and the slate beep's tone generator.
        /// </summary>
        const int Rate = 48000;

        readonly IAppPaths _paths;
        readonly ILog _log;
        readonly DpapiVault? _vault;

        LatestProgramFrame _latest;
        HttpClient _http;
        BroadcastCoordinator _coordinator;
        StreamSyncHost _sync;
        DWriteTextMeasurer _overlayText;
        ProgramRecordingSink _recordingSink;
        ProgramRecordingSink _verticalSink;
        BroadcastProgramSink _broadcastLandscape;
        BroadcastProgramSink _broadcastPortrait;
        ProgramTarget? _recordingTarget;
        bool _portraitSinks;

        public ModelStore Models { get; } = new();

        public MediaServices(IAppPaths paths, ILog log)
        {
            _paths = paths;
            _log = log;
            // A vault that cannot open leaves _vault null, so Secrets, SuiteSecrets and the
            // companion secret store are all null.
            _vault = Try("Secret vault", () => new DpapiVault(System.IO.Path.Combine(paths.AppDataDirectory, "secrets.json")));
            Secrets = _vault is null ? null : new DpapiSecretStore(_vault);
        }

        public ISecretStore Secrets { get; }

        /// <summary>One wallet across every suite member. Null when the vault is unavailable — the preferences then
        /// read with nothing stored, exactly like <see cref="Secrets"/>.</summary>
        public ISuiteSecretStore SuiteSecrets => _vault is null ? null : new DpapiSuiteSecretStore(_vault);

        /// <summary>The pack's own shared preferences, in the app data directory. Every member opens this same file,
        /// so whichever app wrote them last, the next one reads the same answer.</summary>
        public JsonStringFile SuitePreferencesFile =>
            new(System.IO.Path.Combine(_paths.AppDataDirectory, "suite-preferences.json"));

        public ISecretStore PtzPasswords { get; private set; }

        public WindowsVideoSourceProvider Sources { get; private set; }

        public ProgramCompositor Compositor { get; private set; }
        public OverlayRasterizer Rasterizer { get; private set; }
        public SourceTextureResolver SourceTextures { get; private set; }

        public WasapiAudioEngine Audio { get; private set; }
        public CameraAudioFeeds CameraAudio { get; private set; }
        public SourceAudioRecorderFeed SourceAudioFeed { get; private set; }

        public RecordingService Recording { get; private set; }
        public BroadcastService BroadcastService { get; private set; }

        public WhisperSpeechEngine Speech { get; private set; }
        public OnnxVisionAnalyzer Vision { get; private set; }

        public ProgramPreviewSource ProgramPreview { get; private set; }
        public SwapChainPreviewFactory Previews { get; private set; }
        public MediaFoundationCompanionVideoDecoder CompanionDecoder { get; private set; }
        public WalkieTalkieAudio WalkieAudio { get; private set; }
        public VirtualCameraSink VirtualCameraSink { get; private set; }
        public VirtualCameraRegistration VirtualCamera { get; private set; }
        public MfVideoOverlayHost VideoOverlays { get; private set; }
        public OverlayFeedHost OverlayFeeds { get; private set; }
        public ProgramImageLayer ProgramImage { get; private set; }
        public WasapiAppAudioCapture AppAudio { get; private set; }

        public StreamingService Streaming { get; private set; }
        public SnapSplashClient SnapSplash { get; private set; }

        /// <summary>
        /// Logs the failure and returns null. Every service built through it may be null, which is
        /// why each caller null-checks before use.
        /// </summary>
        T Try<T>(string what, Func<T> make) where T : class
        {
            try { return make(); }
            catch (Exception ex) { _log.Error("Media", what + " is not available: " + ex.Message, ex); return null; }
        }

        /// <summary>Things we own that need disposing when the window closes.</summary>
        readonly List<IDisposable> _owned = new();
        /// <summary>
        /// Returns the item so it can wrap a constructor call. Dispose tears these down in reverse
        /// order of registration.
        /// </summary>
        T Own<T>(T item) where T : IDisposable { _owned.Add(item); return item; }

        // The running studio.
        StudioModel _studio;

        /// <summary>Wires the module commands to the Core registry.</summary>
        public StudioPlatform Bind(StudioModel studio)
        {
            _studio = studio;
            // Every PTZ credential is stored under this prefix in Windows Credential Manager.
            PtzPasswords = Try("Credential Manager", () => (ISecretStore)new CredentialManagerSecretStore("PelvaLia/"));

            // Own runs inside Try, so a constructor that throws never registers a half-built
            // object for disposal.
            Sources = Try("Video sources", () => Own(new WindowsVideoSourceProvider(studio.Engine.Ndi, 1.0, _log)));
            Audio = Try("Audio engine", () => Own(new WasapiAudioEngine(studio.Settings, studio.SettingsChanged, studio.Clock, studio.Engine.Audio, Rate)));
            if (Audio is not null)
            {
                Audio.CameraBackupChanged += (_, engaged) => studio.Dispatcher.Post(() => studio.CameraBackupEngaged = engaged);
                CameraAudio = Try("Camera audio", () => Own(new CameraAudioFeeds(
                    Audio.Mixer,
                    isRunning: () => Audio.IsRunning,
                    dispatch: a => studio.Dispatcher.Post(a),
                    applyLevel: studio.ApplyCameraAudio)));
                // Recording is read through a lambda because BuildRecording has not run yet, and
                // the feed must see the service once it exists.
                var srcRecorderFeed = SourceAudioFeed = new SourceAudioRecorderFeed(() => Recording);
                // WireCrowdAudio later replaces this single sink with a tee that still includes
                // this feed.
                Audio.Pipeline.SetIso(srcRecorderFeed);
                if (CameraAudio is { } feeds)
                {
                    // The recorder's copy of each camera channel.
                    feeds.RecordTap = srcRecorderFeed.SubmitCamera;
                    if (Sources is { } provider)
                        feeds.Watch(provider);
                    studio.CameraAudio = feeds;
                }
            }

            // Overlay layouts measure text whether or not the GPU compositor comes up.
            _overlayText = Try("Text measurer", () => Own(new DWriteTextMeasurer()));
            studio.OverlayEnv.Measurer = _overlayText;

            // Order matters. Recording, broadcast, outputs, RTSP and sports all read Compositor.
            // The programme audio tap and the clean recording sink need Recording. Sports needs
            // VideoOverlays. WireCreators hooks events on Speech.
            BuildCompositor(studio);
            BuildRecording(studio);
            BuildBroadcast(studio);
            BuildOutputs(studio);
            BuildRtspOutput(studio);
            BuildRecordingTools(studio);
            BuildSports(studio);
            BuildSpeech(studio);
            WireCreators(studio);
            // Built after the compositor. Those lambdas read Vision through the field, so they
            // still see this assignment. BuildPtz, below, reads it directly and so must come
            // later.
            Vision = Try("Vision analyzer", () => Own(new OnnxVisionAnalyzer(Models)));

            // App audio capture is per-app and user-initiated — no reason to defer it behind the engine start.
            if (Audio is { } eng)
                AppAudio = Try("App audio capture", () => Own(new WasapiAppAudioCapture(eng.Mixer.SampleRate)));

            // Null when the camera has no BGRA frame or the encode fails.
            studio.CameraThumbnailBase64 = id => CaptureThumbnail(id) is { } jpeg ? Convert.ToBase64String(jpeg) : null;

            WalkieAudio = Try("Walkie-talkie audio", () => Own(new WalkieTalkieAudio()));
            CompanionDecoder = Try("Companion video decoder", () => Own(new MediaFoundationCompanionVideoDecoder()));
            if (CompanionDecoder is not null)
                CompanionDecoder.DecodeFailed += (id, ex) => _log.Warn("Companion", $"Video decode failed for {id}: {ex.Message}");

            // Each engine-settings change re-syncs the compositor's programme sinks.
            studio.EngineSettingsChanged += _ => UpdateSinks();

            WireVisionTriggers(studio);

            // The Core reasons about "pads", the platform knows what the sound engine can do with one, and where a
            // built-in effect's audio file is.
            if (Audio is { } audio)
                studio.SoundPads = new SoundPadAdapter(audio.Pads, audio.PadDeck,
                    () => studio.SportsAudio,
                    p => ResolvePadPath(p));

            return new StudioPlatform
            {
                Sources = Sources,
                Audio = Audio,
                Transcript = Speech,
                Companion = new CompanionPlatform
                {
                    Secrets = _vault is null ? null : new DpapiCompanionSecretStore(_vault),
                    ReadyStore = new JsonCompanionReadyStore(new JsonStringFile(System.IO.Path.Combine(_paths.AppDataDirectory, "companion-ready.json"))),
                    VideoDecoder = CompanionDecoder,
                    WalkieAudio = WalkieAudio is null ? null : new WalkieAudioAdapter(WalkieAudio),
                    // Phones find the studio by the companion link's mDNS advert.
                    ControlOptions = () => new CompanionControlServerOptions
                    {
                        AdvertiserFactory = (_, name, port, txt) => new PelvaLia.Core.Net.MdnsAdvertiser(
                            PelvaLia.Core.Companion.Policy.CompanionTlsWire.ServiceType, name, port, txt),
                    },
                },
                Ptz = BuildPtz(studio),
                // The control sessions' audit lines go to the app's log on disk.
                AuditSink = line => _log.Info("Control", line),
            };
        }

        StudioModel.PtzPlatform BuildPtz(StudioModel studio)
        {
            var virtualPtz = new WindowVirtualPtz(WindowVirtualPtz.StudioHooks(studio,
                id => studio.Ptz?.IsPtzCapable(id) == true,
                id => studio.ProgramSources is { } ps && ps.TryGetFrameSize(id, out var w, out var h) ? ((double, double)?)(w, h) : null,
                () => HostClock.Now));
            // The programme adjustment per source: the virtual PTZ's air crop composed with the camera shake crop,
            // plus the shake's roll.
            studio.ProgramSourceAdjust = id =>
            {
                // When there is no shake for this source, its crop is null and its roll is 0.
                var frame = studio.Effects.ShakeFor(id, StudioModel.EffectsNow);
                return (SourceEffectsController.Compose(virtualPtz.AirCropRect(id), frame?.Crop),
                    frame?.RollDegrees ?? 0);
            };
            return PtzPlatform(studio, virtualPtz);
        }

        StudioModel.PtzPlatform PtzPlatform(StudioModel studio, IVirtualPtz virtualPtz)
        {
            return new StudioModel.PtzPlatform
            {
                VirtualPtz = virtualPtz,
                Visca = new DefaultViscaTransportFactory(),
                Http = (host, port) => new CameraHttpClient(host, port, null, TimeSpan.FromSeconds(studio.Preferences.GetDouble("ptz.httpTimeoutSeconds", 5))),
                Serial = new SerialLinkFactory(),
                Ndi = new NdiChannels(() => Sources),
                Frames = new SourceFrames(studio),
                Registration = Vision is not null ? new VisionFrameRegistration(Vision) : null,
                Uvc = id => (Sources?.ActiveSources.FirstOrDefault(s => s.Id == id) as MfCameraCapture)?.Uvc
            };
        }

        void BuildCompositor(StudioModel studio)
        {
            // A render stage names a feed before its texture exists — a feed you have no right to yet, a camera
            // that has not produced a frame, a set that did not resolve. The token stands for it from the first
            // frame and becomes the real texture once the source has one; until then the stage renders clear.
            var late = new LateTextureResolver();
            Compositor = Try("Program compositor (GPU)", () =>
            {
                var program = new ProgramCompositor(late,
                    new StudioFrameProvider(studio, beginTick: () => _sync?.BeginTick()),
                    CompositorOptionsFactory.FromSettings(studio.Settings),
                    new HostMonotonicClock());
                program.RenderFailed += ex => _log.Error("Compositor", "Render failed: " + ex.Message, ex);
                program.Start();
                return Own(program);
            });

            // Without a GPU compositor, nothing that depends on it is built: the source textures,
            // overlays, previews, snapshots and face finder all stay unset.
            var compositor = Compositor;
            if (compositor is null)
                return;
            // The studio keeps the moment its readback was taken and asks afterwards for the matching image.
            studio.CaptureProgramSnapshot = compositor.CaptureSnapshot;
            studio.ReleaseProgramSnapshot = compositor.ReleaseSnapshot;
            // The health charts' frame rate is the rendered ticks over each sample.
            studio.Metrics.Sources.FramesRendered = () => compositor.TicksRendered;

            SourceTextures = new SourceTextureResolver(() => compositor.Device, HeldFrameOf);
            // May be null. The resolver at the end of this method then falls back to an empty
            // LateTextureResolver.
            var rasterizer = Try("Overlay rendering", () =>
            {
                var overlayImages = Own(new ImageStore());
                var overlayText = _overlayText ?? Own(new DWriteTextMeasurer());
                VideoOverlays = Try("Video overlays", () => Own(new MfVideoOverlayHost(studio.OverlayAudioOutput)));
                OverlayFeeds = Try("NDI and window overlays", () => Own(new OverlayFeedHost(OpenNdi, CloseNdi)));
                var liveOverlays = new List<ILiveTextureSource>();
                if (VideoOverlays is not null) liveOverlays.Add(VideoOverlays);
                if (OverlayFeeds is not null) liveOverlays.Add(OverlayFeeds);
                ProgramImage = Own(new ProgramImageLayer());
                liveOverlays.Add(ProgramImage);
                var overlays = Own(new OverlayRasterizer(compositor.Device, overlayText, overlayImages, liveOverlays));
                Rasterizer = overlays;
                studio.OverlayRasterizer = overlays;
                studio.SportsImageSize = path => overlayImages.Decode(path) is { } decoded ? (decoded.Width, decoded.Height) : null;
                // Overlay video audio rides the master volume.
                if (VideoOverlays is { } video)
                {
                    studio.VideoOverlays = video;
                    video.MasterVolume = () => studio.MasterVolume;
                }
                if (OverlayFeeds is { } feeds) studio.OverlaySources = feeds;
                // The music bed lives in the Core (credits are its screen) and the player lives here.
                studio.CreditsMusic = Own(new CreditsMusicPlayer(null));
                return overlays;
            });

            // Face framing must see the same pixels the Camera Guard and the AutoSwitcher see. Those ask the
            // studio, and the studio asks this. Without a detector every camera stays full-frame.
            studio.AutoFrameVision = () => Vision;
            // Picks the largest face by box area. Example: a 40×50 face beats a 30×60 face, 2000
            // against 1800. Null when there is no analyzer, no frame or no face.
            studio.EffectsFaceFinder = id => Vision is { } analyzer
                && HeldFrameOf(id)?.ReadCpuCopy() is { } snapshot
                && analyzer.DetectFaces(snapshot) is { Count: > 0 } faces
                    ? faces.OrderByDescending(f => f.Box.Width * f.Box.Height).First().Box : null;

            var picture = Own(new PictureTextures(() => compositor.Device));
            var matteStore = new MatteStore(() => Vision?.Matte);
            var effectedSources = Own(new EffectedSourceResolver(SourceTextures, studio.Effects,
                () => compositor.Device, HeldFrameOf, matteStore, () => PelvaLia.Media.Capture.HostClock.Now, picture.Lookup, rasterizer));
            // Each dolly record needs the still it was set against, by the generation that produced it.
            studio.DollyFrameSequence = id => FrameOf(id)?.Sequence ?? 0;
            // ...and the source's frame period, from its measured rate (0 while unknown).
            studio.DollyFramePeriod = id => studio.SourceFps(id) is > 0 and var fps ? 1.0 / fps : 0;
            // A matte counts as ready once its version is above 0.
            studio.DollyMatteReady = id => matteStore.VersionOf(id) > 0;
            late.Inner = new CompositeTextureResolver(effectedSources, rasterizer as ICompositorTextureResolver ?? new LateTextureResolver());

            ProgramPreview = Try("Program preview", () =>
            {
                var preview = Own(new ProgramPreviewSource(compositor));
                compositor.AddSink(preview, ProgramTarget.Landscape);
                return preview;
            });
            // Only the landscape programme is kept for snapshots.
            _latest = new LatestProgramFrame();
            compositor.AddSink(_latest, ProgramTarget.Landscape);
            Previews = Try("Camera previews", () => Own(new SwapChainPreviewFactory(() => compositor, id => FrameOf(id)?.ReadCpuCopy(),
                id => FrameOf(id)?.Sequence ?? -1, () => PreviewPowerModes.FrameRate(studio.Settings.CameraPowerMode))));
        }

        /// <summary>
        /// Reuses a source that is already running. Otherwise it starts a receiver from the
        /// discovery list. Returns null when the feed is neither running nor discovered.
        /// </summary>
        IVideoSource OpenNdi(Guid id)
        {
            var studio = _studio;
            var provider = Sources;
            if (provider is null) return null;
            var live = provider.GetSource(id);
            if (live is not null) return live;
            var discovered = provider.NdiSources.FirstOrDefault(n => n.Id == id);
            return discovered is null ? null : provider.StartNdiReceiver(discovered.Name, discovered.UrlAddress,
                studio.Settings.SourceLowBandwidth.GetValueOrDefault(id));
        }
        /// <summary>
        /// Leaves running any receiver that is a configured NDI source, so closing an overlay feed
        /// does not stop a camera in use.
        /// </summary>
        void CloseNdi(Guid id) { if (!_studio.Settings.ActiveNDISources.Contains(id)) Sources?.Stop(id); }

        /// <summary>The frame for a configured camera, whatever kind of source it is.</summary>
        IVideoFrame FrameOf(Guid id)
        {
            var studio = _studio;
            if (studio is null) return null;
            var frame = studio.Source(id)?.LatestFrame ?? studio.GuestFrameOf(id);
            if (frame is null)
                frame = studio.Companion?.Manager?.RegisteredCameras.FirstOrDefault(c => c.StableSourceId == id || c.DeviceId == id)?.LatestFrame as IVideoFrame;
            return frame;
        }

        public byte[] CaptureThumbnail(Guid id, int width = 320)
        {
            // Only BGRA frames with a nonzero width are encoded. Anything else yields null.
            if (FrameOf(id)?.ReadCpuCopy() is not { Order: PixelOrder.Bgra } src || src.Width == 0) return null;
            var data = src.Data;
            // Example: width 1918 with stride 7680. Each row copies 7672 bytes and drops the 8
            // bytes of padding.
            if (src.Stride != src.Width * 4)
            {
                // Strip padding into tight BGRA.
                var tight = new byte[src.Width * src.Height * 4];
                for (int y = 0; y < src.Height; y++)
                    data.Slice(y * src.Stride, src.Width * 4).CopyTo(tight.AsMemory(y * src.Width * 4));
                data = tight;
            }
            // Keeps the aspect ratio. Example: 1920×1080 at width 320 gives height 180. Max keeps
            // a very wide frame at least 1 pixel high.
            var height = Math.Max(1, (int)Math.Round(width * (double)src.Height / src.Width));
            // The encode runs on the thread pool, so blocking on it here does not wait on the
            // caller's synchronization context.
            try { return Task.Run(() => WicJpeg.EncodeAsync(data, src.Width, src.Height, width, height, 0.5)).GetAwaiter().GetResult(); }
            catch (Exception ex) { _log.Warn("Media", "Thumbnail failed: " + ex.Message); return null; }
        }

        void BuildRecording(StudioModel studio)
        {
            Recording = Try("Recording", () =>
            {
                var svc = new RecordingService(new RecordingWriterFactory(Compositor, _log), new DiskInfoProvider(), studio.Clock, studio.Timers, _log, null, new RecordingRecovery(new FfmpegRemuxer(), _log), studio.Engine.Recording);
                studio.AttachRecording(svc);
                // Built fresh on every call, so arming reads the current unlocks, names and
                // companion ids. Ids are uppercase "D" format.
                studio.RecordingContext = () => new RecordingArmContext
                {
                    ProResUnlocked = studio.ModuleUnlocked("isoRecording"),
                    DualProgramActive = studio.Settings.PortraitBroadcastMode,
                    CleanFeedEnabled = CleanFeedUnlocked(studio) && studio.SportsCleanFeedSettings.RecordEnabled,
                    FeedNames = studio.Cameras.ToDictionary(c => c.Id.ToString("D").ToUpperInvariant(), c => studio.Settings.CameraDisplayName(c.Id)),
                    SourceNames = studio.SeparateAudioSourceNames(),
                    RegisteredCompanionIds = (studio.CompanionSourceIds?.Invoke() ?? Array.Empty<Guid>()).Select(g => g.ToString("D").ToUpperInvariant()).ToList()
                };
                if (Compositor is { } cmp)
                {
                    // These are created but not attached here. UpdateSinks adds and removes them.
                    _recordingSink = new ProgramRecordingSink(cmp, svc, ProgramRecordingSink.Kind.Program);
                    _verticalSink = new ProgramRecordingSink(cmp, svc, ProgramRecordingSink.Kind.Vertical);
                }
                // The audio engine treats paused as still recording.
                svc.StateChanged += state => Audio?.SetRecording(state is RecordingState.Recording or RecordingState.Paused);
                return svc;
            });
        }

        void BuildBroadcast(StudioModel studio)
        {
            BroadcastService = Try("Streaming", () =>
            {
                // Shared by the streaming service, SnapSplash and the upload speed test.
                _http = new HttpClient();
                // One service, one network identity, for both surfaces: the Streaming module and SnapSplash share
                // the same OAuth and HttpClient.
                var service = Streaming = new StreamingService(_http, LoadOAuth(), studio.Engine.Streaming, studio.Clock, _log);
                SnapSplash = new SnapSplashClient(new ApiClient(_http));
                StreamingHub.Service = service;
                StreamingHub.SnapSplash = SnapSplash;
                var rtmp = new FfmpegStreamEncoderFactory();
                var broadcast = new BroadcastService(rtmp, null, studio.Clock, studio.Timers, _log, null, new FfmpegStreamPublisherFactory(() => studio.Protocols.Settings.SrtLatencyMilliseconds, _log));
                // The stream-only mute: the recording's tap below keeps its sound.
                broadcast.IsAudioMuted = studio.Settings.StreamAudioMuted;
                studio.EngineSettingsChanged += _ => broadcast.IsAudioMuted = studio.Settings.StreamAudioMuted;
                _coordinator = new BroadcastCoordinator(broadcast, service, () => studio.Settings,
                    // One book for every surface: the module, the landing's readiness check and the coordinator
                    // all get the same list instance the screen renders, enables and edits.
                    () => StreamingHub.BookFor(studio).Items,
                    new StudioBroadcastHost(studio), studio.Clock, SnapSplash,
                    () => studio.Secrets.Get("snapsplash.token"), new StreamingPreferences(studio.Preferences),
                    links => studio.SaveDestinations(links), _log);
                studio.AttachBroadcast(_coordinator);
                BuildStreamSync(studio, broadcast, _coordinator);
                WireStreamingHubs(studio, service, _coordinator);

                StreamingHub.Live = new LiveInfo(broadcast);
                AdaptiveBitrateEvent lastAdaptive = null;
                // The closure keeps only the most recent event. It is null until the first one
                // arrives.
                broadcast.Adaptive += e => lastAdaptive = e;
                StreamingHub.LastAdaptive = () => lastAdaptive;

                var compositor = Compositor;
                if (compositor is not null)
                {
                    _broadcastLandscape = new BroadcastProgramSink(compositor, broadcast, PelvaLia.Core.Models.ProgrammeTarget.Landscape);
                    _broadcastPortrait = new BroadcastProgramSink(compositor, broadcast, PelvaLia.Core.Models.ProgrammeTarget.Portrait);
                    compositor.AddSink(_broadcastLandscape, ProgramTarget.Landscape);
                    // Portrait is wired only when a programme switch puts it on air.
                }
                return broadcast;
            });

            var audio = Audio;
            // Recording always gets programme audio directly. Broadcast audio goes through the
            // stream-sync hold when there is one, so it stays aligned with the held frames.
            if (audio is not null && (Recording is not null || BroadcastService is not null))
                audio.Mixer.AddTap(new ProgramTapAdapter(buffer =>
                {
                    Recording?.SubmitProgramAudio(buffer);
                    if (_sync is { } hold) hold.Audio(buffer);
                    else BroadcastService?.SubmitAudio(buffer);
                }));

            // Attaches the programme recording and portrait sinks now, rather than waiting for the
            // first settings change.
            UpdateSinks();
        }

        OAuthCredentials LoadOAuth()
        {
            // The bundled config is baked at build time. A user-supplied streaming-oauth.json in the app data folder
            // fills any gap and overrides any bundled value per field.
            return OAuthCredentials
                .Load(System.IO.Path.Combine(AppContext.BaseDirectory, "streaming-oauth.json"))
                .OverriddenBy(OAuthCredentials.Load(System.IO.Path.Combine(_paths.AppDataDirectory, "streaming-oauth.json")));
        }

        /// <summary>Turns the compositor's programme sinks on and off to match the settings and the recorder: the
        /// clean feed, the programme recording at its resolution target, and the portrait recording and broadcast
        /// sinks. Adding sinks to a started compositor is safe.</summary>
        void UpdateSinks()
        {
            var compositor = Compositor;
            var studio = _studio;
            if (compositor is null || studio is null) return;
            // Settings events may call this repeatedly. The lock keeps the attached flags and the
            // compositor's sink set changing together.
            lock (this)
            {
                UpdateCleanFeed(studio, compositor);

                var watcher = _recordingSink;
                if (watcher is not null)
                {
                    // 2160p records at the 4K target. Every other setting records the 1080p final.
                    var target = watcher.Target(studio.Settings.ProgramRecordingResolution == ProgramRecordingResolution.Uhd2160
                        ? ProgramRecordingResolutionKind.FourK : ProgramRecordingResolutionKind.Hd);
                    // While recording, a resolution change is left pending and applies on the
                    // first call after recording stops.
                    if (_recordingTarget != target && Recording?.IsRecording != true)
                    {
                        // A running watcher is never replaced; when the target changes the old one leaves first,
                        // and on first attach nothing is there.
                        if (_recordingTarget.HasValue) compositor.RemoveSink(watcher);
                        compositor.AddSink(watcher, target, SinkRole.Recording);
                        _recordingTarget = target;
                    }
                }

                // Portrait sinks require portrait broadcast mode in both cases. Beyond that,
                // either vertical recording is on or a broadcast service exists.
                var wantsPortrait = (studio.Settings.RecordVerticalProgramme && studio.Settings.PortraitBroadcastMode)
                    // A portrait destination must still get the portrait programme.
                    || (studio.Settings.PortraitBroadcastMode && BroadcastService is not null);
                // Acts only on a change, so each portrait sink is added or removed exactly once
                // per transition.
                if (wantsPortrait != _portraitSinks)
                {
                    if (wantsPortrait)
                    {
                        if (_verticalSink is { } vertical) compositor.AddSink(vertical, ProgramTarget.Portrait);
                        if (_broadcastPortrait is { } portrait) compositor.AddSink(portrait, ProgramTarget.Portrait);
                    }
                    else
                    {
                        if (_verticalSink is { } vertical) compositor.RemoveSink(vertical);
                        if (_broadcastPortrait is { } portrait) compositor.RemoveSink(portrait);
                    }
                    _portraitSinks = wantsPortrait;
                }
            }
        }

        void BuildSpeech(StudioModel studio)
        {
            Speech = Try("Speech recognition", () => Own(new WhisperSpeechEngine(Models, null, null, "en")));
            var speech = Speech;
            if (speech is null) return;
            // Captions count as running only while the engine is Listening; a failed start is logged with its cause.
            speech.StateChanged += (state, _) => studio.CaptionsRunning = state == SpeechEngineState.Listening;
            speech.StateChanged += (state, _) => { if (state == SpeechEngineState.Failed) _log.Warn("Captions", "Speech recognition could not start: " + speech.Failure?.Message, speech.Failure); };
            // The auto-slate holds until its speaker goes quiet.
            studio.SecondsSinceAudibleSpeech = () => speech.SecondsSinceAudible;
            Audio?.Mixer.AddTap(speech.Tap);
            // The scripture settings' recognizer and audio tests run against this engine.
            PelvaLia.Core.ViewModels.Scripture.ScriptureAutoDisplaySettingsViewModel.Diagnostics = new WhisperSpeechDiagnostics(speech);
            WireCaptions(studio, speech);
        }

        /// <summary>Runs when the user turns something on that only speech recognition can serve.</summary>
        public void EnsureSpeech()
        {
            var engine = Speech;
            var studio = _studio;
            if (engine is null || studio is null) return;
            // The recognizer starts only when scripture auto-display, the prompter's speech advance or a visible
            // caption overlay is actually using it.
            if (!studio.Settings.ScriptureAutoDisplayEnabled
                && studio.Teleprompter is not { IsRunning: true, SpeechAdvanceEnabled: true }
                && !studio.Overlays.Any(o => o.Type == OverlayType.LiveCaptions && studio.IsOverlayVisible(o))) return;
            // A missing model or runtime is logged from the engine's Failed state (BuildSpeech); what the engine
            // does not catch surfaces here, which stops a faulted task from going unobserved.
            engine.StartAsync(default).ContinueWith(t =>
            {
                if (t.Exception is { } failure)
                    _log.Error("Speech", "The recognizer could not start: " + failure.GetBaseException().Message, failure);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>Fetches and initializes the object and face models before the feature relies on them.
        /// <paramref name="matte"/> also prepares the foreground matte interpreter.</summary>
        public Task PrepareVisionAsync(bool matte = false,
            IProgress<(string Name, double Fraction)> progress = null) =>
            Vision is null ? Task.CompletedTask
                : Vision.PrepareAsync(objects: true, faces: true, matte: matte, progress, default);

        /// <summary>Called once the main window is up: starting the audio engine is what actually opens the device.</summary>
        public void Started(StudioModel studio)
        {
            // An audio start failure is logged, and the companion wiring below still runs.
            try { Audio?.Start(); }
            catch (Exception ex) { _log.Error("Audio", "The audio engine could not start: " + ex.Message, ex); }

            if (studio.Companion is { } companion)
            {
                CompanionDecoder?.Attach(companion.Manager);
                if (ProgramPreview is not null) companion.Manager.ProgramPreviewSource = ProgramPreview;
                // A walkie channel needs a microphone only while it is actually being spoken on.
                if (companion.Walkie is { } walkie && WalkieAudio is { } mic)
                {
                    walkie.TransmitStarted += device =>
                    {
                        try { mic.StartTransmit(device, packet => companion.Manager.SendWalkieAudio(packet, device)); }
                        catch (Exception ex) { _log.Warn("Walkie", "The microphone could not start: " + ex.Message); }
                    };
                    walkie.TransmitStopped += mic.StopTransmit;
                }
            }

            // Re-checked on every engine-settings change and every edit (a caption overlay shown from any pane, key or
            // command autosaves), plus once now for the settings loaded at startup.
            studio.EngineSettingsChanged += _ => EnsureSpeech();
            studio.AutosaveTriggered += EnsureSpeech;
            EnsureSpeech();
        }

        /// <summary>Hands the platform's commands to the studio.</summary>
        public void Configure(StudioCommands commands)
        {
            commands.SetVirtualCamera = SetVirtualCameraAsync;
            commands.SetNdiOutput = SetNdiOutput;
            commands.PurgeCaches = () =>
            {
                // Finalizers are awaited after the collection so that objects released by
                // finalization are freed too.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            };
            commands.CaptureProgramSnapshot = SaveProgramSnapshot;
            commands.CaptureCameraSnapshot = SaveCameraSnapshot;
        }

        /// <summary>Saves a camera's latest BGRA frame as a PNG in the Pictures folder under its name and a time
        /// stamp. False when the camera has no frame or the write fails.</summary>
        bool SaveCameraSnapshot(Guid id)
        {
            if (FrameOf(id)?.ReadCpuCopy() is not { Order: PixelOrder.Bgra } src || src.Width == 0) return false;
            var tight = PelvaLia.Media.Producers.ProducerMedia.Repack(src);
            var name = string.Concat((_studio?.Settings.CameraDisplayName(id) ?? "Camera").Split(System.IO.Path.GetInvalidFileNameChars()));
            var file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                $"PelvaLia {name} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
            try { StillImages.WritePngAsync(file, tight, src.Width, src.Height).GetAwaiter().GetResult(); return true; }
            catch (Exception ex) { _log.Error("Media", "Camera snapshot failed: " + ex.Message, ex); return false; }
        }

        /// <summary>Saves the latest landscape programme frame as a PNG. With a path it is written there; with null
        /// it lands in the Pictures folder under a time-stamped name.</summary>
        bool SaveProgramSnapshot(string path)
        {
            var compositor = Compositor;
            if (compositor is null) return false;
            // Take adds a reference. The finally releases it on every path after this point.
            var frame = _latest?.Take();
            if (frame is null) return false;
            try
            {
                var bytes = compositor.ReadBack(frame, null);
                var file = path ?? System.IO.Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.MyPictures), $"PelvaLia {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
                StillImages.WritePngAsync(file, bytes, frame.Width, frame.Height).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Media", "Program snapshot failed: " + ex.Message, ex); return false;
            }
            finally { frame.Release(); }
        }

        /// <summary>The text on the latest landscape programme frame, one word per recognised line in
        /// reading order, for the highlighter to snap to. Empty without a frame or text recognition.</summary>
        public IReadOnlyList<PelvaLia.Core.Creators.HighlightWord> ProgramWords()
        {
            var compositor = Compositor;
            if (compositor is null || _studio?.SportsBoardOcr is not { } ocr) return [];
            var frame = _latest?.Take();
            if (frame is null) return [];
            try
            {
                var image = new BgraFrame(compositor.ReadBack(frame, null), frame.Width, frame.Height, frame.Width * 4);
                return ocr.Recognize(image, null).Select((line, i) => new PelvaLia.Core.Creators.HighlightWord(
                    line.Candidates.FirstOrDefault().value ?? "", line.Box, i)).ToList();
            }
            finally { frame.Release(); }
        }

        /// <summary>The virtual camera's actual state, for the status readout.</summary>
        public bool VirtualCameraOn => VirtualCamera?.IsRunning == true;

        /// <summary>The pad's assigned file, or a built-in effect's shipped one.</summary>
        string ResolvePadPath(PelvaLia.Core.Audio.SoundPad pad)
        {
            // A custom pad whose file has gone resolves to null.
            if (!pad.IsBuiltIn)
                return System.IO.File.Exists(pad.Path) ? pad.Path : null;
            var file = PelvaLia.Core.Audio.SoundPadLibrary.BuiltIn(pad.BuiltInID)?.File;
            var folder = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds");
            // A built-in effect resolves to the first file in Assets/Sounds with the effect's name
            // and any extension. Null when the folder or the effect is missing.
            return file is null || !System.IO.Directory.Exists(folder)
                ? null : System.IO.Directory.EnumerateFiles(folder, file + ".*").FirstOrDefault();
        }

        public void Dispose()
        {
            // Reverse order releases later objects, which may use earlier ones, first. A throwing
            // Dispose is swallowed so the rest still run. Clearing the list makes a second call do
            // nothing.
            foreach (var item in _owned.AsEnumerable().Reverse())
                try { item.Dispose(); } catch (Exception) { }
            _owned.Clear();
        }

        sealed class LiveInfo : IBroadcastLiveInfo
        {
            readonly BroadcastService _service;

            public LiveInfo(BroadcastService service)
            {
                _service = service;
            }

            public IReadOnlySet<Guid> ConnectedIds => _service.LiveDestinationIds.ToHashSet();
            /// <summary>
            /// Always reports an empty set.
            /// </summary>
            public IReadOnlySet<Guid> ReconnectingIds => new HashSet<Guid>();
            public IReadOnlyDictionary<Guid, string> Errors => _service.DestinationErrors;
            public long DroppedFrames => _service.DroppedFrames;
        }

        sealed class HostMonotonicClock : IMonotonicClock
        {
            public double Now => HostClock.Now;
        }

        sealed class StudioFrameProvider : IProgramFrameProvider
        {
            readonly StudioModel _studio;
            readonly Action _beginTick;

            public StudioFrameProvider(StudioModel studio, Action beginTick)
            {
                _studio = studio;
                _beginTick = beginTick;
            }

            public RenderList BuildRenderList(ProgramTarget target, double timestamp)
            {
                // Only the landscape build starts a stream-sync tick, so the portrait and clean
                // builds do not start extra ones.
                if (target == ProgramTarget.Landscape)
                    _beginTick();
                // Any target other than Portrait, including Clean, builds the landscape render
                // list.
                return _studio.BuildProgramRenderList(target == ProgramTarget.Portrait
                    ? PelvaLia.Core.Models.ProgrammeTarget.Portrait
                    : PelvaLia.Core.Models.ProgrammeTarget.Landscape, timestamp);
            }

            public FrameDecor Decor(SinkRole role, double timestamp) => _studio.DecorFor(role, timestamp);
        }

        /// <summary>Holds a reference to the newest landscape programme frame, for snapshots.</summary>
        sealed class LatestProgramFrame : IProgramFrameSink
        {
            readonly object _gate = new();
            ProgramFrame _latest;

            public void OnProgramFrame(ProgramFrame frame)
            {
                // Referenced before it is published. The frame it replaces is released outside the
                // lock.
                frame.AddRef();
                ProgramFrame previous;
                lock (_gate)
                {
                    previous = _latest;
                    _latest = frame;
                }
                previous?.Release();
            }

            public ProgramFrame Take()
            {
                lock (_gate)
                {
                    // The caller receives an added reference and must Release it.
                    _latest?.AddRef();
                    return _latest;
                }
            }
        }

        sealed class NdiChannels : INdiPtzChannelProvider
        {
            readonly Func<WindowsVideoSourceProvider> _sources;

            public NdiChannels(Func<WindowsVideoSourceProvider> sources)
            {
                _sources = sources;
            }

            public PelvaLia.Core.Ptz.INdiPtzChannel ChannelFor(Guid sourceId) =>
                (_sources()?.GetSource(sourceId) as NdiReceiver)?.Ptz is { } ptz ? new Channel(ptz) : null;

            /// <summary>
            /// Adapts the camera-side NDI PTZ channel to the PTZ module's interface, one call to
            /// one call.
            /// </summary>
            sealed class Channel : PelvaLia.Core.Ptz.INdiPtzChannel
            {
                readonly PelvaLia.Core.Cameras.INdiPtzChannel _inner;

                public Channel(PelvaLia.Core.Cameras.INdiPtzChannel inner)
                {
                    _inner = inner;
                }

                public bool IsSupported => _inner.IsSupported;
                public void PanTiltSpeed(float pan, float tilt) => _inner.PanTiltSpeed(pan, tilt);
                public void ZoomSpeed(float speed) => _inner.ZoomSpeed(speed);
                public void FocusSpeed(float speed) => _inner.FocusSpeed(speed);
                public void AutoFocus() => _inner.AutoFocus();
                public void StorePreset(int index) => _inner.StorePreset(index);
                public void RecallPreset(int index, float speed) => _inner.RecallPreset(index, speed);
                public void ExposureAuto() => _inner.ExposureAuto();
                public void WhiteBalanceAuto() => _inner.WhiteBalanceAuto();
            }
        }

        sealed class SourceFrames : IPtzFrameProvider
        {
            readonly StudioModel _studio;

            public SourceFrames(StudioModel studio)
            {
                _studio = studio;
            }

            public BgraFrame? RawFrame(Guid sourceId) => _studio.Source(sourceId)?.LatestFrame?.ReadCpuCopy();
        }

        sealed class WalkieAudioAdapter : IWalkieAudio
        {
            readonly WalkieTalkieAudio _audio;

            public WalkieAudioAdapter(WalkieTalkieAudio audio)
            {
                _audio = audio;
            }

            public void Play(Guid fromDevice, uint sampleRate, float[] samples) =>
                _audio.OnReceive(fromDevice, PelvaLia.Core.Audio.WalkiePacket.Encode(sampleRate, samples));

            public void StopPlaying(Guid fromDevice) => _audio.ReceiveStopped(fromDevice);
        }

        sealed class SoundPadAdapter : ISoundPadPlayer
        {
            readonly SoundPadPlayer _player;
            readonly SoundPadDeck _deck;
            readonly Func<SportsAudioSettings> _settings;
            readonly Func<SoundPad, string> _resolve;

            public SoundPadAdapter(SoundPadPlayer player, SoundPadDeck deck, Func<SportsAudioSettings> settings, Func<SoundPad, string> resolve)
            {
                _player = player;
                _deck = deck;
                _settings = settings;
                _resolve = resolve;
            }

            /// <summary>
            /// The first pad whose key matches wins.
            /// </summary>
            SoundPad Find(string key) => _settings().Pads.FirstOrDefault(p => p.Key == key);

            public bool IsPlaying(string padKey) => Find(padKey) is { } pad && _deck.IsPlaying(pad.Id);

            /// <summary>
            /// Always 0.
            /// </summary>
            public double Progress(string padKey) => 0;

            public string Toggle(SoundPad pad) => _player.Toggle(pad, _resolve);
        }
    }
}
