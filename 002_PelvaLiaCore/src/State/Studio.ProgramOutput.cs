using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Audio;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Models;
using PelvaLia.Core.Net.Protocols;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Profiles;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Sports;
using PelvaLia.Core.Sports.Graphics;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Cinematic;

namespace PelvaLia.Core.State;

/// <summary>
/// The switcher: observable state plus the operations the UI and remote control call.
/// </summary>
public partial class Studio : ObservableObject, IDisposable
{
    [ObservableProperty] private Profile? _activeProfile;
    [ObservableProperty] private Guid? _activeSceneId;
    [ObservableProperty] private Guid? _selectedSceneId;
    [ObservableProperty] private string? _audioHealthWarning;
    [ObservableProperty] private Guid? _commandOverrideSourceId;
    [ObservableProperty] private bool _isNdiOutputEnabled;
    [ObservableProperty] private bool _isVirtualCameraEnabled;
    [ObservableProperty] private Guid? _stillOverrideSourceId;
    [ObservableProperty] private string? _scriptureRecognizedReference;
    [ObservableProperty] private string? _scriptureOnScreenReference;

    // ---- sports program ----------------------------------------------------

    /// <summary>
    /// Sports layers for one program target: the cut feed (or its commercial corner), then
    /// each on-air graphics layer in plan order, prepared as a full-canvas overlay.
    /// </summary>
    internal List<RenderLayer> SportsProgramLayers(
        PelvaLia.Core.Models.ProgrammeTarget target, double canvasW, double canvasH, double now,
        RenderLayer? video, IReadOnlyList<MultiStripTile> tiles)
    {
        SportsGraphicsFrame frame = SportsFrame(now, tiles);

        // These hooks read this call's frame. Each later call replaces them, so they always
        // reflect the most recent build.
        OverlayEnv.CommercialCover = () => SportsLayerPlan.CommercialCover(frame);
        OverlayEnv.GameFlowCardOpacity = () => frame.Flow?.Card?.Opacity ?? 0;

        var slots = new HashSet<string>();
        var layers = new List<RenderLayer>();
        var m = OverlayEnv.Measurer;
        var imgs = new GameFlowDraw.ImageSize(p => SportsImageSize?.Invoke(p));
        // The suffix keeps the two targets' overlays apart. The landscape scorebug keys as
        // SportsSlotPrefix + "L:scorebug" and the portrait one as SportsSlotPrefix + "P:scorebug".
        string suffix = target == PelvaLia.Core.Models.ProgrammeTarget.Portrait ? "P" : "L";
        // The cut feed leads so it lands beneath every overlay.
        if (video is not null && !frame.CommercialPlaying) layers.Add(video);
        foreach (SportsLayerPlan.Entry entry in SportsLayerPlan.Order(frame))
        {
            if (entry.Kind == SportsLayerKind.Commercial)
            {
                // The commercial's corner PiP replaces the slot-0 feed placement.
                if (video is not null)
                {
                    RectD? frameNorm = frame.CommercialCorner;
                    // The corner is normalised to the canvas. (0.7, 0.05, 0.25, 0.25) on 1920x1080
                    // becomes (1344, 54, 480, 270). With no corner, the feed layer is added
                    // unchanged at its own frame.
                    layers.Add(frameNorm is { } f
                        ? new RenderLayer
                        {
                            Kind = video.Kind, ContentKey = video.ContentKey,
                            Frame = new RectD(f.X * canvasW, f.Y * canvasH,
                                              f.Width * canvasW, f.Height * canvasH),
                            Fit = video.Fit,
                        }
                        : video);
                }
                // The commercial entry adds no overlay slot.
                continue;
            }
            DrawList? list;
            string name;
            try
            {
                (name, list) = entry.Kind switch
                {
                    SportsLayerKind.Event => ($"event{entry.Index}",
                        EventGraphicsDraw.Canvas(m, frame.Events!.Layers[entry.Index].Content,
                            frame.Events.Theme, frame.Events.AccentHex, canvasW, canvasH)),
                    SportsLayerKind.Player => ("player",
                        PlayerGraphicDraw.Canvas(m, frame.Player!, frame.Theme, canvasW, canvasH,
                            AssetExists)),
                    SportsLayerKind.SponsorBug => ("bug",
                        GameFlowDraw.SponsorBug(m, frame.Flow!.Bug, canvasW, canvasH,
                            AssetExists, imgs)),
                    SportsLayerKind.FlowCard => ("card",
                        GameFlowDraw.Card(m, frame.Flow!.Card, canvasW, canvasH,
                            AssetExists, imgs)),
                    SportsLayerKind.ReplayBadge => ("replay",
                        ReplayBadgeDraw.Canvas(m, frame.Replay!, canvasW, canvasH,
                            p => SportsImageSize?.Invoke(p))),
                    SportsLayerKind.Scorebug => ("scorebug",
                        ScorebugDraw.Canvas(m, frame.Scorebug!, canvasW, canvasH)),
                    SportsLayerKind.TileScorebugs => ("tiles",
                        ScorebugDraw.Tiles(m, frame.TileScorebugs!, canvasW, canvasH)),
                    SportsLayerKind.BreakScreen => ("break",
                        GameFlowDraw.BreakScreen(
                            m, frame.Flow!.BreakScreen, canvasW, canvasH,
                            AssetExists, imgs)),
                    _ => ("", null),
                };
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or ArgumentException or NullReferenceException or IndexOutOfRangeException)
            {
                // A malformed payload (bad palette, null list, out-of-range tile/anchor
                // index): skip this overlay rather than fail the whole composite.
                continue;
            }
            if (list is null) continue; // not on air this frame
            string contentKey = SportsSlotPrefix + suffix + ":" + name;
            slots.Add(contentKey);
            // The draw list is held in a non-null local for the content factory.
            DrawList captured = list;
            OverlayRasterizer.Prepare(new OverlayContent(
                contentKey, SportsPaint.Fingerprint(captured), OverlayTimings.TextureDensity, () => captured));
            layers.Add(new RenderLayer
            {
                Kind = LayerKind.Overlay,
                ContentKey = contentKey,
                Frame = new RectD(0, 0, canvasW, canvasH),
                Fit = FitMode.Stretch,
                Opacity = entry.Opacity,
            });
        }

        // Record this target's overlay slots.
        lock (_sportsSlots) _sportsSlots[target] = slots;
        return layers;
    }

    /// <summary>The on-air multi-strip's tiles for this canvas, or null when no strip is on
    /// air, it has no tiles, or building them fails.</summary>
    private IReadOnlyList<MultiStripTile>? SportsStripTiles(double canvasW, double canvasH)
    {
        var strips = _sportsStrips;
        // Read once into a local, so one reference is used for the whole call. A null or off-air
        // strip gives null.
        if (strips is not { IsOnAir: true }) return null;
        try
        {
            // A throw falls through to the caller's fallback — never let building cross
            // this boundary.
            var tiles = strips.Tiles(canvasW, canvasH, SportsMultiStripSettings, SportsNow);
            // An empty tile list is reported as null, the same as no strip.
            return tiles is not null && tiles.Count > 0 ? tiles : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Wrap built tiles in the grid scene the cut arrangement expects.</summary>
    private static StudioScene SportsStripScene(IReadOnlyList<MultiStripTile> tiles) => new()
    {
        Id = MultiViewSceneId,
        Name = Localization.L10n.Get("Multi-View"),
        Sources = tiles.Select(t => new SceneSource
        {
            SourceId = t.CameraId,
            Frame = t.Frame,
            ZIndex = t.ZIndex,
        }).ToList(),
    };

    // ---- broadcast coordinator --------------------------------------------

    /// <summary>The broadcast coordinator, attached by the program window; null until then.</summary>
    public BroadcastCoordinator? Broadcast { get; private set; }

    /// <summary>Attach the coordinator: forward its changes, and raise a clock change when it
    /// goes live or stops.</summary>
    public void AttachBroadcast(BroadcastCoordinator coordinator)
    {
        Broadcast = coordinator;
        coordinator.Changed += Changed;

        // A clock base flips between wall time (ticking) and run-remaining (static)
        // when the coordinator goes hot or cold — converge observers on the flip.
        bool wasLive = coordinator.IsBroadcasting;
        // wasLive is captured by the handler, so clocks are raised only on a change of
        // broadcasting state. Ordinary changes do not raise them. This handler is added after the
        // plain forward, so it runs after it.
        coordinator.Changed += () =>
        {
            if (coordinator.IsBroadcasting == wasLive) return;
            wasLive = coordinator.IsBroadcasting;
            // Scheduled items anchored to going live count from this moment.
            if (wasLive) Schedule.BroadcastDidStart(); else Schedule.BroadcastDidStop();
            RaiseClocksChanged();
        };
    }

    /// <summary>The saved streaming destinations.</summary>
    public DestinationStore Destinations =>
        _destinations ??= new DestinationStore(
            Path.Combine(Paths.AppDataDirectory, "broadcast-destinations.json"), Secrets);

    public List<StreamingDestination> LoadDestinations() => Destinations.Load();

    public void SaveDestinations(IReadOnlyList<StreamingDestination> list) => Destinations.Save(list);

    /// <summary>Start broadcasting through the attached coordinator, resetting the loudness
    /// meter first. Does nothing when no coordinator is attached.</summary>
    public async Task StartBroadcastAsync(CancellationToken ct = default)
    {
        if (Broadcast is null) return;
        // The meter is reset before start so loudness covers only the broadcast.
        AudioEngine?.Mixer.ResetLoudness();
        await Broadcast.StartAsync(ct);
    }

    /// <summary>
    /// With no coordinator these complete at once.
    /// </summary>
    public Task StopBroadcastAsync(CancellationToken ct = default) =>
        Broadcast?.StopAsync(ct) ?? Task.CompletedTask;

    public Task StopBroadcastWithFadeAsync(CancellationToken ct = default) =>
        Broadcast?.StopWithFadeAsync(ct) ?? Task.CompletedTask;

    // ---- tally -------------------------------------------------------------

    /// <summary>The tally protocols (TSL UMD), created on first use.</summary>
    public BaseProtocols Protocols =>
        _protocols ??= new BaseProtocols(Preferences, new TslUmdSender(Timers, null));

    /// <summary>Push the current on-air and next sources to NDI tally and the tally protocols.</summary>
    public void SyncNdiTally()
    {
        if (_sources is null) return;
        // Next sources come from every auto-switcher instance. OfType drops instances with no next
        // source.
        var next = this.AutoSwitcher.Instances.Values
            .Select(e => e.NextSourceId).OfType<Guid>().ToHashSet();
        var onAir = OnAirSourceIds().ToHashSet();
        // NDI tally is sent only when the sources support it. The tally protocols are updated in
        // every case.
        if (_sources is INdiTallySink sink)
        {
            var (onAirNames, nextNames) = NdiTally.Compute(
                _sources.NdiSources.Select(n => (n.Id, n.Name)), onAir, next);
            sink.SetTally(onAirNames, nextNames);
        }
        Protocols.UpdateTally(TallyCameras(), onAir, next);
    }

    /// <summary>Assigned cameras that have a source (or a companion), with their number and
    /// display name.</summary>
    private IEnumerable<(int Number, string Name, Guid Id)> TallyCameras()
    {
        IReadOnlyCollection<Guid> companions = CompanionSourceIds?.Invoke() ?? Array.Empty<Guid>();
        // A companion lets a camera with no source still get tally. Its name falls back from the
        // source name, to the camera name, to the display name.
        return Cameras
            .Where(c => c.Group.IsAssigned() && (Source(c.Id) is not null || companions.Contains(c.Id)))
            .Select(c => (c.Number, Source(c.Id)?.Name ?? c.Name ?? c.DisplayName, c.Id))
            .ToList();
    }

    private void StartTally()
    {
        // Called more than once, this keeps a single timer.
        if (_tallyTimer is not null) return;
        // The tick is posted to the dispatcher, so SyncNdiTally runs there rather than on the
        // timer's thread.
        _tallyTimer = Timers.Create(() => Dispatcher.Post(SyncNdiTally));
        _tallyTimer.Start(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    // ---- program transition -------------------------------------------------

    /// <summary>
    /// Platform hooks that capture the current program frame as a snapshot id (0 = none)
    /// and release a captured one.
    /// </summary>
    public Func<long>? CaptureProgramSnapshot { get; set; }
    public Action<long>? ReleaseProgramSnapshot { get; set; }

    /// <summary>Begin a top-level program transition. The FROM frame is captured on the next
    /// render pass.</summary>
    public void StartProgramTransition(
        ProgramTransitionType type, double seconds, string? dipColorHex = null)
    {
        // Written as !(seconds > 0) so that NaN is rejected along with zero and negative
        // durations.
        if (!(seconds > 0) || type == ProgramTransitionType.Cut) return;
        lock (_transitionGate)
        {
            // Only one request is held. A second call before the next render pass replaces the
            // first.
            _pendingTransition = (type, seconds, dipColorHex);
        }
    }

    /// <summary>True while a program transition is pending or in flight.</summary>
    public bool IsProgramTransitionRunning
    {
        get
        {
            // Both fields are read under the gate so a capture cannot land between the two checks.
            lock (_transitionGate) return _pendingTransition is not null || _transitionClock.IsRunning;
        }
    }

    /// <summary>
    /// Advance the transition clock (capturing the frozen snapshot if one is pending) and
    /// return the current eased state, or null if no transition is in flight. Called once at
    /// the top of the program composite pass.
    /// </summary>
    public RenderTransition? CurrentProgramTransition(double now)
    {
        lock (_transitionGate)
        {
            if (_pendingTransition is { } pending)
            {
                _pendingTransition = null;
                // Any earlier snapshot is released before a new capture, so a transition requested
                // mid-flight does not leave the old one held.
                FreeTransitionSnapshot();
                long snap = CaptureProgramSnapshot?.Invoke() ?? 0L;
                // A zero id, whether from no hook or from a failed capture, drops the pending
                // transition without starting the clock. A transition never starts without a FROM
                // frame.
                if (snap != 0)
                {
                    _transitionSnapshot = snap;
                    _transitionType = pending.Type;
                    _transitionDip = pending.Dip;
                    _transitionClock.Start(now, pending.Seconds);
                }
            }
            if (!_transitionClock.IsRunning) return null;

            double p = _transitionClock.Progress(now);
            // Progress can end the clock on the pass that reaches the end. The recheck releases
            // the frozen snapshot on that same pass and returns null, so the last frame renders
            // the plain program rather than a transition at full progress.
            if (!_transitionClock.IsRunning)
            {
                FreeTransitionSnapshot();
                return null;
            }
            return new RenderTransition
            {
                Type = _transitionType,
                Progress = p,
                DipColorHex = _transitionDip,
                FromSnapshotId = _transitionSnapshot,
            };
        }
    }

    private void FreeTransitionSnapshot()
    {
        // Zero means no snapshot. Resetting to zero keeps a later call from releasing the same id
        // twice.
        if (_transitionSnapshot != 0) ReleaseProgramSnapshot?.Invoke(_transitionSnapshot);
        _transitionSnapshot = 0;
    }

    // MARK: TalkerFollow
    public TalkerFollow? TalkerFollow { get; internal set; }
    /// <summary>Zone naming: layout zone id → (sourceId, name).</summary>
    public Func<Guid, IReadOnlyList<(Guid SourceId, string Name)>>? StageZoneNames { get; set; }

    // ---- creator effects ---------------------------------------------------

    /// <summary>The overlay audio output, bridged to the audio engine's mixer.</summary>
    public IOverlayAudioOutput OverlayAudioOutput =>
        _overlayAudio ??= new OverlayAudioMixerBridge(() => AudioEngine?.Mixer);

    /// <summary>The voice effect applied to the mic. Any effect but None needs the
    /// creator-effects module.</summary>
    public VoiceEffect VoiceEffect => _voiceEffect;

    public bool SetVoiceEffect(VoiceEffect effect)
    {
        // Only the identity — "Natural" — is free. Anything that colours the mic is the
        // paid effect.
        if (effect is not VoiceEffect.Off
            && !ModuleUnlocked("creatorEffects")) return false;
        // Store, apply, then notify, so observers see the effect already running on the mic.
        _voiceEffect = effect;
        ApplyVoiceEffect();
        Changed();
        return true;
    }

    public void ApplyVoiceEffect()
    {
        // With no audio engine nothing is pushed now. The stored effect is applied on a later
        // call.
        var targets = AudioEngine?.Mixer.VoiceTargets;
        if (targets is null) return;
        var ce = CreatorEffectsTuning.Parse(Settings.CreatorEffectsTuning);
        targets.Strength = (float)ce.VoiceEffectStrength;
        targets.EchoSeconds = (float)ce.VoiceEchoSeconds;
        targets.Effect = _voiceEffect;
    }

    public void SetCreatorTuning(string key, System.Text.Json.Nodes.JsonNode value)
    {
        // Store the tuning edit in settings; the voice strengths apply live.
        Settings.CreatorEffectsTuning = JsonSettingPath.Set(Settings.CreatorEffectsTuning, key, value);
        SettingsChanged();
        ApplyVoiceEffect();
    }

    // ---- live engine settings (NDI / virtual-camera) ----------------------

    /// <summary>The resolved NDI/virtual-camera settings snapshot (consumers can't see AppSettings).</summary>
    public EngineSettingsSnapshot Engine =>
        _engine ??= EngineSettingsSnapshot.From(Settings, Preferences);

    /// <summary>Fired after the snapshot/AutoSwitcher are rebuilt from changed settings.</summary>
    public event Action<EngineSettingsSnapshot>? EngineSettingsChanged;

    /// <summary>The live PTZ settings surface engines read their bus routing / ramp policy through
    /// (constructed once; backed by the current engine settings snapshot).</summary>
    public IPtzSettings PtzSettings =>
        _ptzSettings ??= new LivePtzSettings(() => Engine);

    /// <summary>
    /// Rebuild the settings-derived immutable snapshot from the current <see cref="Settings"/> and
    /// push timings/flags into live engines.
    /// </summary>
    public void ApplySettingsToEngines()
    {
        var snap = EngineSettingsSnapshot.From(Settings, Preferences);
        // PtzSettings reads Engine through a delegate, so replacing the snapshot here reaches PTZ
        // without rebuilding it.
        _engine = snap;
        if (_autoSwitcher is not null)
        {
            _autoSwitcher.Timings = snap.AutoSwitcher;
            _autoSwitcher.ApplyAppSettings(Settings);
        }
        ApplyScriptureSettings();
        ApplyConcertSettings();
        // Raised last, after the auto-switcher, scripture and concert settings have taken the new
        // values.
        EngineSettingsChanged?.Invoke(snap);
    }

    // ---- Court-tracking -----------------------------------------------------
    /// <summary>
    /// The Court-tracking service — built once on first use. The detector factory is
    /// late-bound through <see cref="CourtDetectorFactory"/>.
    /// </summary>
    public PelvaLia.Core.Ptz.CourtTracking.CourtTrackingService CourtTracking =>
        _courtTracking ??= new PelvaLia.Core.Ptz.CourtTracking.CourtTrackingService(
            new StudioCourtHost(this), () => CourtDetectorFactory(),
            () => Settings.CourtTrackingConfig, PtzSettings,
            new PelvaLia.Core.Ptz.SystemPtzClock());
}
