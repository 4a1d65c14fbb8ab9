using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.Recording;

namespace PelvaLia.Core.State;

public partial class Studio
{
    // ------------------------------------------------------------------
    // Program output — what reaches recording, streaming and Virtual Camera.
    // ------------------------------------------------------------------

    /// <summary>
    /// The source the programme carries: a direct override first, then the auto
    /// scene's pick, else the topmost visible source of the active scene that
    /// has a live frame. Null when nothing qualifies.
    /// </summary>
    public Guid? ProgramSourceId
    {
        get
        {
            if (CommandOverrideSourceId is { } overrideId) return overrideId;
            var scene = ActiveScene;
            if (scene is null) return null;
            if (scene.IsAutoScene) return AutoSceneSourceId();
            var top = scene.Sources
                .Where(s => s.IsVisible)
                .OrderByDescending(s => s.ZIndex)
                .Select(ResolveSourceId)
                .FirstOrDefault(id => HasFrame(id));
            // FirstOrDefault yields Guid.Empty when no visible source has a frame; that becomes
            // null.
            return top != Guid.Empty ? top : null;
        }
    }

    /// <summary>
    /// Every source currently on air: the override alone, the auto scene's pick,
    /// or all visible sources of the active scene.
    /// </summary>
    public IReadOnlyList<Guid> OnAirSourceIds()
    {
        if (CommandOverrideSourceId is { } overrideId) return [overrideId];
        var scene = ActiveScene;
        if (scene is null) return [];
        if (scene.IsAutoScene)
        {
            if (AutoSceneSourceId() is { } autoId) return [autoId];
            return [];
        }
        // Unlike ProgramSourceId, this includes visible sources that have no frame yet.
        return scene.Sources.Where(s => s.IsVisible).Select(ResolveSourceId).ToList();
    }

    /// <summary>
    /// Build the programme frame for <paramref name="target"/>. Null means
    /// "send nothing new" — the outputs hold what they last showed.
    /// </summary>
    public RenderList? BuildProgramRenderList(ProgrammeTarget target, double now)
    {
        // Half of int.MaxValue (1073741823) puts the override above ordinary scene z-orders while
        // leaving headroom, so MediaZ (1073741824) cannot overflow and media always lands one step
        // above the override.
        const int OverrideZ = int.MaxValue / 2;
        const int MediaZ = OverrideZ + 1;

        var size = ProgrammeTargetInfo.CanvasSize(target);

        if (target == ProgrammeTarget.Landscape)
        {
            // Reporting live content before the tick lets the fallback leave the default screen on
            // this same frame rather than one tick later.
            if (_fallback.Phase == FallbackPhase.DefaultScreen && OnAirSourceIds().Any(HasFrame))
                _fallback.LiveContentReturned();

            var decision = _fallback.OnOutputTick(
                now,
                CommandOverrideSourceId.HasValue || _mediaOnProgramId.HasValue,
                _hasLastGoodFrame,
                DefaultScreenLayers != null,
                Settings.FallbackGraceSeconds,
                Settings.FallbackCrossfadeSeconds);

            if (decision.Action == FallbackAction.SendDefaultScreen)
                return new RenderList
                {
                    CanvasWidth = size.Width,
                    CanvasHeight = size.Height,
                    Layers = DefaultScreenLayers?.Invoke(target) ?? Array.Empty<RenderLayer>(),
                };
            StopDefaultScreenVideo();
            // Any action other than RenderScene returns null, so the outputs keep what they last
            // showed.
            if (decision.Action != FallbackAction.RenderScene) return null;
        }

        // Portrait may carry the active scene's paired vertical scene.
        var scene = ActiveScene;
        // The paired vertical scene is used only when its id still resolves; otherwise portrait
        // falls back to the active scene.
        if (scene is not null && target == ProgrammeTarget.Portrait
            && scene.PairedSceneId is { } pairedId && SceneById(pairedId) is { } paired)
            scene = paired;

        // Sports strip tiles exist only for landscape and, when present, replace the scene in
        // full; null tiles leave the scene as chosen.
        var tiles = target == ProgrammeTarget.Landscape ? SportsStripTiles(size.Width, size.Height) : null;
        if (tiles is not null) scene = SportsStripScene(tiles);
        if (scene is null) return null;

        var fullFrame = new RectD(0, 0, size.Width, size.Height);
        var groups = new List<(int Z, int Order, IReadOnlyList<RenderLayer> Layers)>();
        int order = 0;
        bool hasLive = false;

        if (scene.IsAutoScene)
        {
            if (AutoSceneSourceId() is { } autoId
                && SourceLayer(autoId, fullFrame, null, null, null, null, 0, null, target) is { } autoLayer)
            {
                // int.MinValue keeps the auto scene's pick beneath every other group, scene
                // overlays and the guest stage included.
                groups.Add((int.MinValue, order++, [autoLayer]));
                hasLive = true;
            }
        }
        else
        {
            var visible = scene.Sources.Where(s => s.IsVisible).ToList();
            foreach (var source in visible)
            {
                var id = ResolveSourceId(source);
                if (!HasFrame(id)) continue;
                var fx = OverlayEffects.Spec(source.VisualEffects, null);
                if (SourceLayer(id, source.Frame, source.CropRect, source.Perspective, source.BlendMode,
                        fx, source.ZIndex, source, target) is { } layer)
                {
                    groups.Add((source.ZIndex, order++, [layer]));
                    hasLive = true;
                }
            }
            // Sources exist but none has a frame yet: hold the last good frame, unless an override
            // with a frame can show instead.
            if (visible.Count > 0 && !hasLive && _hasLastGoodFrame && !_mediaOnProgramId.HasValue
                && !(CommandOverrideSourceId is { } held && HasFrame(held)))
                return null;
        }

        // The override is added only when no group already shows it, which keeps it from being
        // drawn twice; an auto scene already picks its own source, so it never gets one.
        if (CommandOverrideSourceId is { } ov && !scene.IsAutoScene
            && !groups.Any(g => g.Layers.Any(l => l.ContentKey == ContentKey(ov)))
            && SourceLayer(ov, fullFrame, null, null, null, null, 0, null, target) is { } overrideLayer)
        {
            groups.Add((OverrideZ, order++, [overrideLayer]));
            hasLive = true;
        }

        if (target == ProgrammeTarget.Landscape && MediaProgramLayer(size.Width, size.Height) is { } mediaLayer)
        {
            groups.Add((MediaZ, order++, [mediaLayer]));
            hasLive = true;
        }

        // Overlays follow the scene chosen above, which may be the paired or sports strip scene
        // rather than ActiveScene.
        var overlays = BuildOverlayLayers(scene, size.Width, size.Height, now);
        foreach (var z in overlays.Scene)
            groups.Add((z.ZIndex, order++, z.Layers));

        var guestStage = BuildGuestStageLayers(scene, size.Width, size.Height, now);
        if (guestStage is { } stage)
            groups.Add((stage.Item1, order++, stage.Item2));

        // With no live layer, no overlays and no guest stage there is nothing to draw, so the last
        // picture is held.
        if (!hasLive && overlays.Scene.Count == 0 && overlays.Top.Count == 0 && !guestStage.HasValue)
            return null;

        // Groups sort by z, then by the order they were added, so groups with equal z draw in
        // build order.
        var layers = groups
            .OrderBy(g => g.Z)
            .ThenBy(g => g.Order)
            .SelectMany(g => g.Layers)
            .ToList();

        // Replays reach only the landscape programme.
        var replayKey = target == ProgrammeTarget.Landscape ? ReplayContentKey?.Invoke() : null;
        RenderLayer? replayLayer = replayKey is null
            ? null
            : new RenderLayer
            {
                Kind = LayerKind.Overlay,
                ContentKey = replayKey,
                Frame = fullFrame,
                Fit = FitMode.Stretch,
            };

        layers.AddRange(SportsProgramLayers(target, size.Width, size.Height, now, replayLayer, tiles));
        layers.AddRange(overlays.Top);

        // Reached only after a frame has been built, even one made only of overlays; the
        // hold-last-frame paths above depend on this flag.
        _hasLastGoodFrame = true;
        if (hasLive) _fallback.LiveContentReturned();

        if (target == ProgrammeTarget.Landscape)
            layers.AddRange(ProgramHighlightLayers(size.Width, size.Height));

        var (impact, postImpactLayers) = ApplyCinematicFreeze(Effects.ImpactFor(now), now, size.Width, size.Height);

        return new RenderList
        {
            CanvasWidth = size.Width,
            CanvasHeight = size.Height,
            BackgroundFill = overlays.BackgroundFill,
            PictureRect = overlays.PictureRect,
            Layers = layers,
            SceneEffects = OverlayEffects.Spec(scene.VisualEffects, null),
            Impact = impact,
            PostImpactLayers = postImpactLayers,
            Transition = target == ProgrammeTarget.Landscape ? CurrentProgramTransition(now) : null,
        };
    }

    /// <summary>
    /// One source as a programme layer, or null while the source has no frame
    /// size yet. Letterboxes when the source's orientation does not match the
    /// target's.
    /// </summary>
    private RenderLayer? SourceLayer(
        Guid id, RectD frame, RectD? crop, PerspectiveCorners? perspective, LayerBlendMode? blend,
        VisualEffectsSpec? fx, int z, SceneSource? scene, ProgrammeTarget target)
    {
        var views = ProgramSources;
        if (views is null || !views.TryGetFrameSize(id, out var width, out var height))
            return null;

        var adjust = ProgramSourceAdjust?.Invoke(id);
        bool wideTarget = !ProgrammeTargetInfo.IsVertical(target);
        // A source forced into portrait mode counts as not landscape whatever the view reports.
        bool? isLandscape = Settings.SourcePortraitMode.GetValueOrDefault(id) ? false : views.IsLandscape(id);

        var style = Settings.LetterboxStyle;
        // A default LetterboxStyle setting counts as no letterbox.
        var letterbox = LayerGeometry.NeedsLetterbox(width, height, isLandscape, wideTarget)
            ? (style == default ? LetterboxStyle.None : style)
            : LetterboxStyle.None;

        return new RenderLayer
        {
            Kind = LayerKind.Source,
            ContentKey = ContentKey(id),
            Frame = frame,
            Crop = adjust?.Item1 ?? AutoFrameCrop(id) ?? crop,
            Fit = letterbox == default ? FitMode.Stretch : FitMode.Fit,
            Letterbox = letterbox,
            Perspective = perspective,
            RollDegrees = adjust?.Item2 ?? 0,
            Blend = blend ?? default,
            PrivacyRects = ProgramPrivacyRects?.Invoke(id) ?? Array.Empty<RectD>(),
            Effects = fx,
        };
    }

    /// <summary>Raised with a brief non-modal message and how long to show it.</summary>
    public event Action<string, double>? TransientMessageRaised;

    /// <summary>Brief non-modal message (the app shows it transiently).</summary>
    public void ShowTransientMessage(string text, double seconds) =>
        TransientMessageRaised?.Invoke(text, seconds);

    // ------------------------------------------------------------------
    // PTZ — the control plane.
    // ------------------------------------------------------------------

    /// <summary>The PTZ controller, or null before CreatePtz (tests).</summary>
    public PtzController Ptz => _ptz!;

    /// <summary>
    /// Virtual PTZ movements, seeded from the carried settings on first use.
    /// </summary>
    public MovementStore Movements => _movements ??=
        new MovementStore(Settings.CameraMovementEdits, Settings.CameraMovementEndpointMap);

    /// <summary>
    /// Wire and start PTZ: build the controller with Studio as seam, load the
    /// carried configs, and persist with the project.
    /// </summary>
    public PtzController CreatePtz(PtzPlatform? platform = null)
    {
        platform ??= new PtzPlatform(); // control-plane-only host (tests)
        // The old controller is disposed before a rebuild, so two controllers never run against
        // the same devices.
        _ptz?.Dispose();
        var opts = new PtzControllerOptions
        {
            Settings = PtzSettings,
            SourceName = id => Settings.SavedSourceNames.GetValueOrDefault(id),
            CrawlSpeed = () => (float)Settings.PtzPadSpeed,
            ZoomPollIntervalSeconds = () =>
                Settings.PtzPreviewFrameRate > 0 ? 1.0 / Settings.PtzPreviewFrameRate : 0,
            Announce = ShowTransientMessage,
            // A camera's label is the same curated name the panel shows, so a
            // trace works in the operator's vocabulary too.
            CameraLabel = id => Settings.CameraDisplayName(id),
            IsCameraVisible = id => OnAirSourceIds().Contains(id),
            DigitalActionModeFor = id =>
                Settings.DigitalActionModes.TryGetValue(id, out var action)
                    ? (DigitalActionMode)action
                    : DigitalActionMode.Auto,
            IsDigitalPadSource = id => Settings.DigitalPadSources.Contains(id),
            Movements = Movements,
            // Which optional modules this build may load, answered through the seam.
            Modules = new StudioPtzModuleGate(this),
            // Brand I/O — Studio is the composition root for device I/O
            // (factories injected).
            ViscaFactory = platform.Visca,
            HttpFactory = platform.Http,
            Serial = platform.Serial,
            Ndi = platform.Ndi,
            Log = line => Log.Debug("PTZ", line),
            // Camera web credentials live in the secret store, never the carried
            // PTZ config JSON. Null = none.
            Credentials = id =>
            {
                var user = PelvaLia.Core.ViewModels.Ptz.PtzConfigFields.GetString(this, id, "cameraUsername") ?? "";
                var pass = Secrets.Get(PelvaLia.Core.ViewModels.Ptz.PtzConfigFields.PasswordKey(id)) ?? "";
                // Both user and password empty means no credentials (null); either one present
                // gives a credential pair, with the missing part as an empty string.
                return user.Length == 0 && pass.Length == 0
                    ? null
                    : new CameraCredentials(user, pass);
            },
            // Autosave on config change (name/address/secrets).
            ConfigChanged = _ => Dispatcher.Post(TriggerAutosave),
        };
        if (platform.Uvc is not null) opts.Uvc = platform.Uvc;
        if (platform.VirtualPtz is not null)
        {
            opts.VirtualPtz = platform.VirtualPtz;
            _ptzVirtual = platform.VirtualPtz;   // read where the WORLD model is seated
        }
        opts.RunDollyZoom = RunDollyZoomAsync;
        opts.TriggerCrashZoom = id =>
            Effects.TriggerCrashZoom(id, FaceBottomLeft(id), EffectsNow);
        if (platform.Frames is not null) opts.Frames = platform.Frames;
        if (platform.Registration is not null) opts.Registration = platform.Registration;
        var ptz = new PtzController(opts)
        {
            // Document-side reads and writes go through the controller's gate.
            Studio = new StudioPtzStatus(this),
        };
        ptz.LoadCapabilityProfiles(Settings.PtzCapabilities);
        ptz.CapabilityProfilesChanged += () =>
        {
            // Settings get a copy of the profiles rather than the controller's own collection.
            Settings.PtzCapabilities = ptz.CapabilityProfiles.ToDictionary(p => p.Key, p => p.Value);
            SettingsChanged();
        };
        // Movement store edits (record / apply / set end / clear) autosave.
        Movements.Changed += () =>
        {
            // Both maps are copied into settings on every edit, so the carried settings always
            // match the store.
            Settings.CameraMovementEdits = Movements.Edits.ToDictionary(p => p.Key, p => p.Value);
            Settings.CameraMovementEndpointMap = Movements.Endpoints.ToDictionary(p => p.Key, p => p.Value);
            SettingsChanged();
        };
        _ptz = ptz;
        _ptzNdi = platform.Ndi;
        // CreatePtz may run more than once, so only the first build hooks the
        // profile loader; later builds keep that one subscription.
        if (!_ptzProfileHooked)
        {
            _ptzProfileHooked = true;
            ProfileLoaded += _ => RestorePtzFromProfile();
        }
        // Applies the profile that is already loaded; the subscription above covers profiles
        // loaded later.
        RestorePtzFromProfile();
        // Receivers started before this controller existed are detected now.
        DetectRunningNdiPtz();
        return ptz;
    }

    /// <summary>
    /// Hand the LOADED profile's PTZ configurations to the controller. The seam for a
    /// profile that arrives after <see cref="CreatePtz"/> — the replace-the-working-document
    /// case where the controller already exists.
    ///
    /// A FRESH PROFILE STARTS WITH NO CAMERAS: this is what makes that true. Without it an
    /// imported camera would sit in the table the profile had just displaced.
    /// </summary>
    private void RestorePtzFromProfile() =>
        _ptz?.RestoreConfigs(PtzConfigs.Select(p => PtzConfigCodec.Decode(p.Key, p.Value)));

    /// <summary>
    /// Mirror the controller's state into the document before the project file is
    /// written, so PTZ edits travel in the scene JSON. The previously stored entry is
    /// handed to the encoder alongside the state.
    /// </summary>
    public void SyncPtzConfigsToProfile()
    {
        if (_ptz is null) return;
        // Only sources the controller holds state for are rewritten; entries for other sources are
        // left as they are.
        foreach (var s in _ptz.States())
            PtzConfigs[s.SourceId] = PtzConfigCodec.Encode(
                s, PtzConfigs.TryGetValue(s.SourceId, out var old) ? old : null);
    }

    // ------------------------------------------------------------------
    // Recording
    // ------------------------------------------------------------------

    /// <summary>The recording service, or null on hosts without one — the studio
    /// itself never constructs it; it is handed in through <see cref="AttachRecording"/>.</summary>
    public PelvaLia.Core.Recording.RecordingService? Recording { get; private set; }

    /// <summary>
    /// How a recording is built — the paths and the recording options. The App
    /// supplies the deployment's directories.
    /// </summary>
    public Func<RecordingArmContext>? RecordingContext { get; set; }

    /// <summary>
    /// Wire the recording service to the studio: state changes flow out through
    /// Changed and the clocks.
    /// </summary>
    public void AttachRecording(PelvaLia.Core.Recording.RecordingService recording)
    {
        Recording = recording;
        // The game archive stamps a game with the running recording's start.
        SportsRecordingStart = () => recording.IsRecording ? recording.StartTime : null;
        // This flag is captured once per attach and shared by every later state change.
        bool wasRecording = false;
        recording.StateChanged += state =>
        {
            // The slate starts when the state first crosses into Recording.
            if (state == PelvaLia.Core.Recording.RecordingState.Recording && !wasRecording)
                CinematicSlate.RecordingStarted();

            // Stopping still counts as recording, so going from Stopping back to Recording does
            // not start the slate again.
            wasRecording = state is PelvaLia.Core.Recording.RecordingState.Recording
                or PelvaLia.Core.Recording.RecordingState.Stopping;
            Changed();
            // Clocks are raised on every state change, including ones that are not a start or a
            // stop.
            RaiseClocksChanged();
        };
    }

    /// <summary>
    /// A final recognised line. While a recording runs and a shown Live Captions overlay saves its
    /// transcript, it becomes a row of the session folder's Transcript-{program}.txt, the first row
    /// after the file's header; a row is stamped with the recording's own elapsed time.
    /// </summary>
    public void WriteTranscriptLine(string text)
    {
        if (Recording is not { IsRecording: true, SessionFolder: { } folder, ProgramPath: { } program } recording
            || text.Trim().Length == 0
            || !Overlays.Any(o => o.Type == OverlayType.LiveCaptions && IsOverlayVisible(o) && o.LiveCaptionsSettings is { } json
                && PelvaLia.Core.Captions.LiveCaptionsSettings.FromJson(json.GetRawText()).SaveTranscriptToDisk))
            return;
        var path = Path.Combine(folder, RecordingNaming.Transcript(Path.GetFileNameWithoutExtension(program)));
        var row = PelvaLia.Core.Captions.TranscriptRecorder.Row(recording.Duration.TotalSeconds, text.Trim());
        try
        {
            File.AppendAllText(path, File.Exists(path) ? row
                : PelvaLia.Core.Captions.TranscriptRecorder.Header(Path.GetFileName(program), recording.StartTime.ToLocalTime()) + row);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Captions", "The transcript could not be written: " + e.Message);
        }
    }

    /// <summary>True when the carried settings resolve to a recording folder.</summary>
    public bool HasRecordingDirectory =>
        RecordingConfigFactory.ResolveDirectory(Settings) != null;
}
