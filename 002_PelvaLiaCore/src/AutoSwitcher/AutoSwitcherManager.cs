/*
 * Keeps at most one AutoSwitcherEngine per overlay id. Each engine is built from its own clone of
 * the shared Inputs, with the source-changed and fallback callbacks rewritten so they report the
 * overlay id through this class's events. Tunable parameters are stored here, pushed to every live
 * engine when set, and copied into each new engine at creation, so later engines match earlier
 * ones. A hard-stop flag, raised by HardStopAll and lowered only by ClearHardStop, makes
 * registration, start, pause, resume, skip, tick and health checks do nothing. Stopping and
 * unregistering still work while it is raised.
 */
using PelvaLia.Core.Platform;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Multi-instance Auto Switcher controller: at most one engine per overlay, fed by shared input
/// callbacks. All tunable parameter broadcasts and operator lifecycle actions live here.
/// </summary>
public sealed class AutoSwitcherManager
{
    private readonly IRandomSource _random;
    /// <summary>
    /// Clock in seconds handed to every engine; the default reads the monotonic system clock.
    /// </summary>
    private readonly Func<double> _now;
    /// <summary>
    /// May stay null; passed to each engine unchanged.
    /// </summary>
    private readonly ITimerFactory? _timers;

    /// <summary>
    /// Keyed by overlay id, so one overlay never has two engines.
    /// </summary>
    private readonly Dictionary<Guid, AutoSwitcherEngine> _instances = new();
    private double _autoDrop;
    /// <summary>
    /// Read by EffectiveSettings before an overlay's persisted settings; changed only through
    /// SetRuntimeOverrides.
    /// </summary>
    private readonly Dictionary<Guid, AutoSwitcherOverlaySettings> _runtimeOverrides = new(); // Test/Preview, NOT persisted
    private bool _performanceMode;
    private bool _requireRecording;

    public IReadOnlyDictionary<Guid, AutoSwitcherEngine> Instances => _instances;
    /// <summary>
    /// Template callbacks: Create gives each engine a Clone of it, while PoolHasHealthyCamera calls
    /// GetAllSourceIds and GetFps on this template directly.
    /// </summary>
    public AutoSwitcherInputs Inputs { get; set; } = new();
    /// <summary>
    /// Set only by HardStopAll and cleared only by ClearHardStop.
    /// </summary>
    public bool IsHardStopped { get; private set; }
    /// <summary>
    /// Read only when an engine is created, so reassigning it does not reach existing engines.
    /// </summary>
    public AutoSwitcherTimings Timings { get; set; }

    /// <summary>(overlayId, sourceId, bypass).</summary>
    public event Action<Guid, Guid, bool>? SourceChanged;
    /// <summary>(overlayId).</summary>
    public event Action<Guid>? FallbackNeeded;
    /// <summary>
    /// Raised by PauseAll after every engine is paused; never by the per-instance Pause or while
    /// hard stopped.
    /// </summary>
    public event Action? PausedAll;

    /// <summary>
    /// Every argument is optional: random and clock fall back to system sources, timings to a fresh
    /// default, and timers stays null.
    /// </summary>
    public AutoSwitcherManager(IRandomSource? random = null, Func<double>? now = null, ITimerFactory? timers = null, AutoSwitcherTimings? timings = null)
    {
        _random = random ?? SystemRandomSource.Instance;
        _now = now ?? (() => SystemClock.Instance.Monotonic.TotalSeconds);
        _timers = timers;
        Timings = timings ?? new AutoSwitcherTimings();
    }

    // ---- Broadcastable parameters mirrored to every running instance ----
    private double _minimumFps = 24.0;
    /// <summary>
    /// Each broadcast setter stores the value before pushing it to existing engines, so Create can
    /// copy the stored value into engines made later.
    /// </summary>
    public double MinimumFps { get => _minimumFps; set { _minimumFps = value; Each(e => e.MinimumFps = value); } }

    private double _handoffCooldown = 2.0;
    public double HandoffCooldown { get => _handoffCooldown; set { _handoffCooldown = value; Each(e => e.HandoffCooldown = value); } }

    private int _engineRateHz = 4;
    public int EngineRateHz { get => _engineRateHz; set { _engineRateHz = value; Each(e => e.EngineRateHz = value); } }

    public bool PerformanceMode { get => _performanceMode; set { _performanceMode = value; Each(e => e.PerformanceMode = value); } }

    /// <summary>
    /// Backing field starts at zero, which new engines receive until this is set.
    /// </summary>
    public double AutoDropAfterSeconds { get => _autoDrop; set { _autoDrop = value; Each(e => e.AutoDropAfterSeconds = value); } }

    private int _noRevisit = 2;
    public int ConcertNoRevisitCuts { get => _noRevisit; set { _noRevisit = value; Each(e => e.ConcertNoRevisitCuts = value); } }

    private int _wideReturn = 4;
    public int ConcertWideReturnAfterShots { get => _wideReturn; set { _wideReturn = value; Each(e => e.ConcertWideReturnAfterShots = value); } }

    public bool RequireRecordingForGroupCD { get => _requireRecording; set { _requireRecording = value; Each(e => e.RequireRecordingForGroupCD = value); } }

    private double _phraseBias = 1.5;
    public double ConcertPhraseStartBias { get => _phraseBias; set { _phraseBias = value; Each(e => e.ConcertPhraseStartBias = value); } }

    /// <summary>
    /// Enumerates the live dictionary without a copy, so the action must not register or unregister
    /// engines or the enumeration throws.
    /// </summary>
    private void Each(Action<AutoSwitcherEngine> a) { foreach (var e in _instances.Values) a(e); }

    public void ApplyAppSettings(AppSettings s)
    {
        // Assigns through the public setters, so running engines are updated along with the stored
        // values.
        MinimumFps = s.MinimumFPS; HandoffCooldown = s.CameraHandoffCooldownSeconds; EngineRateHz = s.EngineRateHz;
        PerformanceMode = s.PerformanceMode; AutoDropAfterSeconds = s.AutoDropToSlowTickAfterSeconds;
        ConcertNoRevisitCuts = s.ConcertNoRevisitCuts; ConcertWideReturnAfterShots = s.ConcertWideReturnAfterShots;
        ConcertPhraseStartBias = s.ConcertPhraseStartBias; RequireRecordingForGroupCD = s.RequireRecordingForGroupCD;
    }

    /// <summary>
    /// Does not start the engine; callers decide whether to Start it.
    /// </summary>
    private AutoSwitcherEngine Create(Guid overlayId, AutoSwitcherOverlaySettings settings)
    {
        var inputs = Inputs.Clone();
        // The lambda captures overlayId and reads the event at call time, so subscribers added
        // after creation still hear this engine.
        inputs.OnSourceChanged = (idv, bypass) => SourceChanged?.Invoke(overlayId, idv, bypass);
        inputs.OnFallbackNeeded = () => FallbackNeeded?.Invoke(overlayId);

        // The initializer copies the current broadcast values, because Each only reached engines
        // that existed when they were set.
        var engine = new AutoSwitcherEngine(overlayId, settings, inputs, _random, _now, _timers, Timings)
        {
            MinimumFps = _minimumFps, HandoffCooldown = _handoffCooldown,
            ConcertNoRevisitCuts = _noRevisit, ConcertWideReturnAfterShots = _wideReturn,
            ConcertPhraseStartBias = _phraseBias, AutoDropAfterSeconds = _autoDrop,
            RequireRecordingForGroupCD = _requireRecording, EngineRateHz = _engineRateHz,
            PerformanceMode = _performanceMode,
        };
        _instances[overlayId] = engine;
        return engine;
    }

    /// <summary>Runtime test overrides win over persisted settings.</summary>
    public AutoSwitcherOverlaySettings? EffectiveSettings(Overlay overlay) =>
        _runtimeOverrides.TryGetValue(overlay.Id, out var rt) ? rt : overlay.AutoSwitcherSettings;

    /// <summary>
    /// A null argument removes the override so EffectiveSettings falls back to the persisted
    /// settings; existing engines are not updated here.
    /// </summary>
    public void SetRuntimeOverrides(Guid overlayId, AutoSwitcherOverlaySettings? settings)
    {
        if (settings is null) _runtimeOverrides.Remove(overlayId);
        else _runtimeOverrides[overlayId] = settings;
    }

    /// <summary>
    /// Skips overlays that are not AutoSwitcher or have no effective settings; an existing engine
    /// just gets the new settings, and a new one is created but not started.
    /// </summary>
    public void RegisterOverlay(Overlay overlay)
    {
        if (IsHardStopped) return;
        if (overlay.Type != OverlayType.AutoSwitcher || EffectiveSettings(overlay) is not { } settings) return;
        if (_instances.TryGetValue(overlay.Id, out var existing)) { existing.UpdateSettings(settings); return; }
        Create(overlay.Id, settings);
    }

    /// <summary>
    /// Stops the engine and detaches its callbacks before removal, so anything it reports
    /// afterwards reaches no subscriber.
    /// </summary>
    public void UnregisterOverlay(Guid overlayId)
    {
        if (!_instances.TryGetValue(overlayId, out var engine)) return;
        engine.Stop();
        engine.Inputs.OnSourceChanged = null;
        engine.Inputs.OnFallbackNeeded = null;
        _instances.Remove(overlayId);
    }

    /// <summary>
    /// Runs even while hard stopped.
    /// </summary>
    public void UnregisterAllOverlays()
    {
        foreach (var e in _instances.Values) e.Stop();
        _instances.Clear();
    }

    /// <summary>
    /// Reconciles engines with a scene: each AutoSwitcher placement's effective settings, with the
    /// placement's own overrides applied when present, update the existing engine or create and
    /// start a new one.
    /// </summary>
    public void RegisterOverlaysForScene(StudioScene scene, IReadOnlyList<Overlay> allOverlays)
    {
        if (IsHardStopped) return;
        foreach (var placement in scene.Overlays)
        {
            // A placement whose overlay id is not in allOverlays is skipped.
            var overlay = allOverlays.FirstOrDefault(o => o.Id == placement.OverlayId);
            if (overlay is null || overlay.Type != OverlayType.AutoSwitcher || EffectiveSettings(overlay) is not { } settings) continue;
            var effective = placement.AutoSwitcherOverrides is { } ov ? AutoSwitcherSettingsOps.Applying(settings, ov) : settings;
            if (_instances.TryGetValue(overlay.Id, out var existing)) existing.UpdateSettings(effective);
            else Create(overlay.Id, effective).Start();
        }
        // Drop engines whose overlays no longer exist.
        var ids = allOverlays.Select(o => o.Id).ToHashSet();
        // Compares against allOverlays, not the scene, so engines for existing overlays outside
        // this scene survive; ToList snapshots the keys because UnregisterOverlay removes entries.
        foreach (var id in _instances.Keys.Where(k => !ids.Contains(k)).ToList()) UnregisterOverlay(id);
    }

    /// <summary>
    /// Null for an unknown id, which makes the per-instance calls below no-ops.
    /// </summary>
    public AutoSwitcherEngine? Instance(Guid overlayId) => _instances.GetValueOrDefault(overlayId);
    public Guid? CurrentSourceId(Guid overlayId) => _instances.GetValueOrDefault(overlayId)?.CurrentSourceId;

    public void StartAll() { if (!IsHardStopped) Each(e => e.Start()); }
    public void StopAll() => Each(e => e.Stop());
    /// <summary>
    /// Raises the flag, then stops every engine; ClearHardStop lowers the flag but restarts
    /// nothing.
    /// </summary>
    public void HardStopAll() { IsHardStopped = true; StopAll(); }
    public void ClearHardStop() => IsHardStopped = false;

    public void PauseAll() { if (IsHardStopped) return; Each(e => e.Pause()); PausedAll?.Invoke(); }
    public void ResumeAll() { if (IsHardStopped) return; Each(e => e.Resume()); }
    public void ForceSkipAll() { if (IsHardStopped) return; Each(e => e.ForceSkipToNext(reason: "the operator forced Next Camera")); }
    public void TriggerConcertSwitch(bool phraseStart = false) { if (IsHardStopped) return; Each(e => e.TriggerConcertSwitch(phraseStart)); }

    /// <summary>
    /// The ToList snapshot fixes which engines match before ForceSkipToNext changes their
    /// CurrentSourceId.
    /// </summary>
    public void ForceSkipForSource(Guid sourceId, string reason = "the operator forced Next Camera")
    {
        if (IsHardStopped) return;
        foreach (var inst in _instances.Values.Where(i => i.CurrentSourceId == sourceId).ToList()) inst.ForceSkipToNext(reason: reason);
    }

    /// <summary>
    /// Fires only engines whose next source is this one and that are holding for it to become
    /// motion ready.
    /// </summary>
    public void ReleaseHeldSwitchForSource(Guid sourceId)
    {
        if (IsHardStopped) return;
        foreach (var inst in _instances.Values.Where(i => i.NextSourceId == sourceId && i.HoldingForMotionReady).ToList())
            inst.TriggerHeldSwitch();
    }

    // Per-instance
    public void Start(Guid id) { if (!IsHardStopped) Instance(id)?.Start(); }
    /// <summary>
    /// Not guarded, so one engine can still be stopped while hard stopped.
    /// </summary>
    public void Stop(Guid id) => Instance(id)?.Stop();
    public void Pause(Guid id) { if (!IsHardStopped) Instance(id)?.Pause(); }
    public void Resume(Guid id) { if (!IsHardStopped) Instance(id)?.Resume(); }
    public void SkipToNext(Guid id) { if (!IsHardStopped) Instance(id)?.SkipToNext(false); }
    /// <summary>
    /// False when hard stopped or when no engine exists for the id.
    /// </summary>
    public bool SwapOnDeckToDifferentCamera(Guid id) => !IsHardStopped && (Instance(id)?.SwapOnDeckToDifferentCamera() ?? false);

    /// <summary>
    /// Takes settings directly rather than through EffectiveSettings, and creates an unstarted
    /// engine when none exists.
    /// </summary>
    public void UpdateSettings(Guid overlayId, AutoSwitcherOverlaySettings settings)
    {
        if (IsHardStopped) return;
        if (_instances.TryGetValue(overlayId, out var e)) e.UpdateSettings(settings);
        else Create(overlayId, settings);
    }

    public void UpdateAvailableSources()
    {
        if (IsHardStopped) return;
        foreach (var e in _instances.Values.ToList()) e.UpdateAvailableSources();
    }

    public void TickAll()
    {
        if (IsHardStopped) return;
        // Ticks only running engines, over a snapshot of the values.
        foreach (var e in _instances.Values.ToList()) if (e.IsRunning) e.Tick();
    }

    /// <summary>
    /// False when hard stopped or when the overlay has no engine; otherwise checks that engine's
    /// pool.
    /// </summary>
    public bool HasHealthyCamera(Guid overlayId) => !IsHardStopped
        && _instances.TryGetValue(overlayId, out var e) && PoolHasHealthyCamera(e.EffectiveSettings);

    public bool AnyInstanceHasHealthyCamera() => !IsHardStopped && _instances.Values.Any(e => PoolHasHealthyCamera(e.EffectiveSettings));

    /// <summary>
    /// An empty SourcePool means every source from Inputs.GetAllSourceIds, and a missing callback
    /// gives an empty pool and so false. A source counts when GetFps returns above zero, or exactly
    /// zero in the all-sources case; a null reading never counts. Example: pool {A, B} with fps 0
    /// and 30 returns true at B, while the same readings with an empty pool return true already at
    /// A.
    /// </summary>
    private bool PoolHasHealthyCamera(AutoSwitcherOverlaySettings settings)
    {
        var usesAllSources = settings.SourcePool.Count == 0;
        IEnumerable<Guid> pool = usesAllSources ? Inputs.GetAllSourceIds?.Invoke() ?? Array.Empty<Guid>() : settings.SourcePool;
        foreach (var id in pool)
        {
            if (Inputs.GetFps?.Invoke(id) is { } fps && (fps > 0 || (fps == 0 && usesAllSources))) return true;
        }
        return false;
    }

    /// <summary>
    /// Decides from the first engine's pause state alone: if it is paused, all are resumed,
    /// otherwise all are paused. With no engines it does nothing, and both branches do nothing
    /// while hard stopped.
    /// </summary>
    public void TogglePauseAll()
    {
        var any = _instances.Values.FirstOrDefault();
        if (any is null) return;
        if (any.IsPaused) ResumeAll(); else PauseAll();
    }
}
