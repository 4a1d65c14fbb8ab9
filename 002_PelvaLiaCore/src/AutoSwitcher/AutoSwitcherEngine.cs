/*
 * Decides which camera source goes to program and when, for one overlay. The host drives Tick
 * every BaseTickSeconds, either through the injected timer factory or by calling it directly. Each
 * tick can release a dwell-blocked cut and, when fast ticks are wanted, restage the on-deck camera
 * and check face-aware handoffs. Every EffectiveRateHz ticks, a logical second runs emergency
 * cuts, Speech Pause, replacement of an ineligible current source, fallback grace, the countdown
 * and the due cut. Cut paths read the filtered list from GetAvailableCameraSourceIds, choose
 * through SelectNextSourceId, then call RecordSuccessfulCut and Inputs.OnSourceChanged. The dwell,
 * Speech Pause, low-FPS and Concert fields are shared state across all of these paths, and Start
 * must run before ticks produce automatic cuts.
 */
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// The framework-free camera auto switcher: the countdown, the fallback grace period, group-weighted
/// and face-aware selection, the on-deck preview, motion-readiness holds, low-FPS filtering, and the
/// operator-facing manual cuts.
///
/// Decisions read injected state readers (<see cref="AutoSwitcherInputs"/>) and time (a monotonic
/// seconds clock), and actions are injected callbacks, so the whole engine runs on any host and under
/// test. Concert Mode's grammar rides on the abstract music signals: the host calls
/// <see cref="TriggerConcertSwitch"/> on the beat, and a phrase start can steer the next pick
/// toward a favored shot.
/// </summary>
public sealed class AutoSwitcherEngine
{
    /// <summary>
    /// Source of every random choice in the engine: the group roll, the pick inside a group,
    /// interval jitter, the talker preference and phrase-start steering. Injecting a deterministic
    /// source makes the selection reproducible under test.
    /// </summary>
    private readonly IRandomSource _random;
    /// <summary>
    /// Every timestamp the engine stores (cut times, grace start, low-FPS windows, handoff times)
    /// is a reading of this clock, so those values are only compared with each other.
    /// </summary>
    private readonly Func<double> _now;      // monotonic seconds
    /// <summary>
    /// When null, UpdateTimer creates no timer, and the countdown advances only as fast as the host
    /// calls Tick.
    /// </summary>
    private readonly ITimerFactory? _timers; // optional — Tick() can also be driven manually
    /// <summary>
    /// Created lazily on the first UpdateTimer that has a factory, then reused. Each UpdateTimer
    /// stops and restarts it with the current tick period.
    /// </summary>
    private IAppTimer? _timer;

    /// <summary>
    /// The outcome of SpeechGapDecision. The logical-second handler returns on Hold, and otherwise
    /// performs the due cut.
    /// </summary>
    private enum GapKind
    {
        /// <summary>Keep deferring the cut.</summary>
        Hold,
        /// <summary>This specific trigger found its moment — fire now.</summary>
        Release,
        /// <summary>Speech Pause is not holding anything; proceed normally.</summary>
        NotHolding,
    }

    /// <summary>
    /// Only Release carries a Reason, which becomes the cut's reason text in place of "the
    /// countdown ended".
    /// </summary>
    private readonly record struct GapDecision(GapKind Kind, string? Reason = null);

    /// <summary>
    /// Assigned only from AutoSwitcherSettingsOps.Clone, in the constructor and in UpdateSettings.
    /// Every decision reads the settings through this field.
    /// </summary>
    private AutoSwitcherOverlaySettings _settings;

    /// <summary>
    /// Counts ticks since the last UpdateTimer. A tick is a logical second when the counter is a
    /// multiple of _logicalSecondTicks; at 4Hz that is ticks 4, 8, 12. Resetting it in UpdateTimer
    /// puts the first countdown decrement a full second after a restart.
    /// </summary>
    private int _subTickCounter;
    /// <summary>
    /// Time of the last cut that went through RecordSuccessfulCut, and the reference for the
    /// minimum-dwell window and the Concert maximum hold. LastSwitchTime differs: PerformSwitch
    /// stamps it even when no cut happens.
    /// </summary>
    private double? _lastCameraSwitchAt;
    /// <summary>
    /// A cut blocked by minimum dwell is remembered here instead of being dropped.
    /// FireDeferredCutIfReady performs it on the first tick after the window closes.
    /// </summary>
    private Guid? _deferredCutTarget;
    /// <summary>
    /// Zone tier of the deferred target when it was stored. A later blocked cut replaces the target
    /// only if its tier's Zone Mix weight is higher. Reset to Unknown whenever the target is
    /// cleared.
    /// </summary>
    private ZoneTier _deferredCutTier;
    /// <summary>
    /// End of the post-fallback warmup set by ClearFallbackGrace. Until then WithinDwellWindow
    /// reports true, even when the minimum dwell is zero.
    /// </summary>
    private double? _fallbackResumeWarmupUntil;
    /// <summary>
    /// Quiet time counted since Speech Pause armed, in LogicalSecondSeconds steps. Once it reaches
    /// SpeechPauseDuration, a silence cut fires.
    /// </summary>
    private double _silenceSeconds;
    /// <summary>
    /// Set once the audio reaches the threshold. Silence is only counted after that, so a room that
    /// has been quiet from the start doesn't produce a silence cut.
    /// </summary>
    private bool _speechPauseArmed;
    /// <summary>
    /// Reason for the next cut, set just before a cut path runs. CommitCurrentSourceReason consumes
    /// and clears it, and it outranks the on-deck reason.
    /// </summary>
    private string? _pendingCutReasonText;
    /// <summary>
    /// Makes PrepareSourceForSwitch fire at most once per countdown. Cleared on each cut attempt
    /// and on Stop.
    /// </summary>
    private bool _prePositionFired;
    /// <summary>
    /// When Speech Pause began holding a due cut. A non-null value is what HoldingForSpeechGap
    /// reports.
    /// </summary>
    private double? _deferredCutSince;
    /// <summary>
    /// Quiet seconds counted during the current hold, compared against SpeechPauseDeferGap. Any
    /// loud second resets it.
    /// </summary>
    private double _deferredCutQuietSeconds;
    /// <summary>
    /// Set by ApplyHandoff so that the face-aware cut it stages skips the Speech Pause hold once.
    /// </summary>
    private bool _bypassSpeechGapOnce;
    /// <summary>
    /// The bypassFpsCheck value of a cut parked for motion readiness. TriggerHeldSwitch replays the
    /// cut with it.
    /// </summary>
    private bool _pendingBypassFps;
    /// <summary>
    /// Concert cuts since the last wide shot. Once MusicCutPlanner.ShouldReturnToWide accepts it
    /// against ConcertWideReturnAfterShots, ApplyConcertGrammar limits the pick to wide cameras.
    /// </summary>
    private int _concertShotsSinceWide;
    /// <summary>
    /// Set when a phrase start was steered. ApplyConcertGrammar then prefers favored shots, and the
    /// next recorded cut clears the flag.
    /// </summary>
    private bool _concertPhraseStartPending;
    /// <summary>
    /// Time of the last Resume. The low-FPS emergency cut stays suppressed for SwitchGracePeriod
    /// after it.
    /// </summary>
    private double? _resumeTime;
    /// <summary>
    /// Tier of the current source at the previous tick, so ObserveCurrentTierForAutoDrop can detect
    /// a change.
    /// </summary>
    private ZoneTier? _lastObservedCurrentTier;
    /// <summary>
    /// When the current source's tier last changed. Once this is older than AutoDropAfterSeconds,
    /// the fast sub-tick work is skipped.
    /// </summary>
    private double? _lastTierChangeAt;
    /// <summary>
    /// Pool size at which the stale-pool fallback was last logged, so the log repeats only when the
    /// size changes. A non-null value also makes IsUsingCamerasOutsidePool true.
    /// </summary>
    private int? _lastStalePoolFallbackCount;
    /// <summary>
    /// Count of widened cameras last logged, with the same log-once rule. Cleared once the explicit
    /// pool has a usable camera again.
    /// </summary>
    private int? _lastWidenedPoolCount;

    /// <summary>
    /// Per-group tally of cuts for Targeted Group Mix, used by TargetedGroup to compute each
    /// group's deficit. Cleared on Stop and whenever the mode or a group percentage changes.
    /// </summary>
    private readonly Dictionary<CameraGroup, int> _targetedCounts = new();
    /// <summary>
    /// The group each source was last picked under. For a source in several groups, this lets the
    /// reason text, the percentage-driven interval and the targeted tally use the group that won
    /// the roll rather than the primary one.
    /// </summary>
    private readonly Dictionary<Guid, CameraGroup> _pickGroups = new();
    /// <summary>
    /// Number of distinct bump windows in which the source read below its minimum FPS. Reaching
    /// Timings.LowFpsStreakThreshold holds the camera.
    /// </summary>
    private readonly Dictionary<Guid, int> _lowFpsStreak = new();
    /// <summary>
    /// Index of the window that last bumped the streak, computed as floor(Now /
    /// LowFpsStreakBumpSeconds). Several low readings in one window count once.
    /// </summary>
    private readonly Dictionary<Guid, long> _lowFpsStreakLastBump = new();
    /// <summary>
    /// Sources held for low FPS. PassesFilter rejects them until the recovery rule releases them.
    /// </summary>
    private readonly HashSet<Guid> _lowFpsHeld = new();
    /// <summary>
    /// Start of the current run of good FPS readings for a held source. Any low reading removes the
    /// entry.
    /// </summary>
    private readonly Dictionary<Guid, double> _lowFpsRecoveringSince = new();
    /// <summary>
    /// The minimum FPS in force when the source was held. If the minimum later falls below this
    /// value, the hold is released without waiting for recovery.
    /// </summary>
    private readonly Dictionary<Guid, double> _lowFpsHeldAtMinimum = new();
    /// <summary>
    /// Cooldown after the last face-aware handoff, scaled by the target's tier in CooldownForCut.
    /// It is only read once LastHandoffTime has a value.
    /// </summary>
    private double _lastHandoffEffectiveCooldown = 2.0;
    /// <summary>
    /// Sources of the most recent Concert cuts, oldest first and trimmed to
    /// max(ConcertNoRevisitCuts, 1) entries. MusicCutPlanner.WithoutRecent filters candidates
    /// against it.
    /// </summary>
    private readonly List<Guid> _concertRecentPicks = new();

    /// <summary>The overlay this engine serves.</summary>
    public Guid OverlayId { get; }

    /// <summary>
    /// The host callbacks. Each use checks for an unset delegate and falls back to a default, so a
    /// host supplies only the signals it has.
    /// </summary>
    public AutoSwitcherInputs Inputs { get; }
    /// <summary>
    /// Thresholds and steps such as the low-FPS streak threshold and bump window, the
    /// logical-second length for the silence counters, and the pre-position lead.
    /// </summary>
    public AutoSwitcherTimings Timings { get; }

    /// <summary>Fires after every state mutation — the host refreshes its panel here.</summary>
    public event Action? StateChanged;

    /// <summary>
    /// Rewritten by CommitCurrentSourceReason on each cut, and by the first pick in Start.
    /// </summary>
    public string CurrentSourceReasonText { get; private set; } = "Selected as the active camera.";

    /// <summary>
    /// App-wide minimum. Inputs.MinimumFpsForSource overrides it per source, both in the filter and
    /// in the emergency cut.
    /// </summary>
    public double MinimumFps { get; set; } = 24.0;
    /// <summary>
    /// Base value for CooldownForCut, and the default SwitchGracePeriod when the host supplies no
    /// grace.
    /// </summary>
    public double HandoffCooldown { get; set; } = 2.0;

    // Concert Mode knobs; the host refreshes them from its settings.
    public int ConcertNoRevisitCuts { get; set; } = 2;
    /// <summary>
    /// Compared with _concertShotsSinceWide through MusicCutPlanner.ShouldReturnToWide.
    /// </summary>
    public int ConcertWideReturnAfterShots { get; set; } = 4;
    /// <summary>
    /// Passed to MusicCutPlanner.SteerPhraseStart together with a fresh random unit, which decides
    /// whether a phrase start steers the pick.
    /// </summary>
    public double ConcertPhraseStartBias { get; set; } = 1.5;

    /// <summary>
    /// Only overlayId and settings are required. Missing inputs become an empty AutoSwitcherInputs,
    /// a missing clock reads the system monotonic clock, and missing timers leave Tick to the host.
    /// The cached tick rate is computed at once, so BaseTickSeconds is valid before any property is
    /// set.
    /// </summary>
    public AutoSwitcherEngine(
        Guid overlayId,
        AutoSwitcherOverlaySettings settings,
        AutoSwitcherInputs? inputs = null,
        IRandomSource? random = null,
        Func<double>? now = null,
        ITimerFactory? timers = null,
        AutoSwitcherTimings? timings = null)
    {
        OverlayId = overlayId;
        _settings = AutoSwitcherSettingsOps.Clone(settings);
        Inputs = inputs ?? new AutoSwitcherInputs();
        _random = random ?? SystemRandomSource.Instance;
        _now = now ?? (() => SystemClock.Instance.Monotonic.TotalSeconds);
        _timers = timers;
        Timings = timings ?? new AutoSwitcherTimings();
        RecomputeTickRate();
    }

    /// <summary>
    /// Set by Start and cleared by Stop. Most public cut methods return false while it is false.
    /// </summary>
    public bool IsRunning { get; private set; }
    /// <summary>
    /// While set, Tick returns at once and the timer is stopped. CutTo still works.
    /// </summary>
    public bool IsPaused { get; private set; }
    /// <summary>
    /// The source on program. Null before the first pick and after EnterFallback.
    /// </summary>
    public Guid? CurrentSourceId { get; private set; }
    /// <summary>
    /// The staged next camera. PerformSwitch uses it when it is still eligible and differs from the
    /// current source.
    /// </summary>
    public Guid? NextSourceId { get; private set; }
    public string? NextSourceReasonText { get; private set; }
    /// <summary>
    /// Why nothing is on deck, shown when NextSourceReasonText is cleared.
    /// </summary>
    public string? NoOnDeckReasonText { get; private set; }
    /// <summary>
    /// Whole seconds until the due cut. Each logical second decrements it while above 1, and once
    /// it is 1 or less the due cut is attempted; zero also means paused, stopped, Manual or a
    /// staged handoff.
    /// </summary>
    public int CountdownSeconds { get; private set; }
    /// <summary>
    /// True when the current source is the only eligible camera, so the countdown has nothing to
    /// cut to.
    /// </summary>
    public bool WaitingForMoreCameras { get; private set; }
    /// <summary>
    /// Stamped by every PerformSwitch that reaches the cut stage and by manual cuts, even when the
    /// camera doesn't change. It starts the emergency-cut grace.
    /// </summary>
    public double? LastSwitchTime { get; private set; }
    /// <summary>
    /// Becomes true only when a recorded cut changes from one recorded source to another. The very
    /// first pick doesn't set it.
    /// </summary>
    public bool HasPerformedAnyCut { get; private set; }
    /// <summary>
    /// Set by EnterFallback or a failed Start. Cleared through ClearFallbackGrace, which starts the
    /// warmup, or directly on a successful Start.
    /// </summary>
    public bool FallbackTriggered { get; private set; }
    /// <summary>
    /// Start of the no-candidate grace period. RequestFallbackWithGrace compares it with
    /// NoCandidateGracePeriod.
    /// </summary>
    public double? NoCandidateSince { get; private set; }
    /// <summary>
    /// Set when a recovery clears a fallback that had fired.
    /// </summary>
    public double? LastFallbackResumeAt { get; private set; }
    /// <summary>
    /// Replaced only when the new diagnostics differ from the last ones, so the object stays the
    /// same while the filter result is unchanged.
    /// </summary>
    public FilterDiagnostics? LastFilterDiagnostics { get; private set; }
    /// <summary>
    /// Stamped on every top-level filter pass, whether or not the diagnostics changed.
    /// </summary>
    public double? LastFilterDiagnosticsAt { get; private set; }
    public double? LastHandoffTime { get; private set; }
    /// <summary>
    /// Stamped by each operator cut, start-shot cut and skip.
    /// </summary>
    public double? LastUserSkipTime { get; private set; }
    /// <summary>
    /// Time of the last silence cut. SpeechPauseCooldown counts from here.
    /// </summary>
    public double? LastSilenceSwitchTime { get; private set; }
    /// <summary>
    /// Set when the staged camera is still pre-rolling. TriggerHeldSwitch or ForceSkipToNext
    /// completes the cut.
    /// </summary>
    public bool HoldingForMotionReady { get; private set; }

    /// <summary>Whether Speech Pause is currently deferring a due cut.</summary>
    public bool HoldingForSpeechGap => _deferredCutSince.HasValue;

    /// <summary>
    /// The settings as last applied by the constructor or UpdateSettings.
    /// </summary>
    public AutoSwitcherOverlaySettings EffectiveSettings => _settings;

    /// <summary>Whether the explicit pool had no usable camera and the engine fell back to cameras outside it.</summary>
    public bool IsUsingCamerasOutsidePool => _lastStalePoolFallbackCount.HasValue || _lastWidenedPoolCount.HasValue;

    /// <summary>
    /// When positive, fast sub-ticks stop once the current source's zone tier has stayed the same
    /// for this many seconds. Zero disables the rule.
    /// </summary>
    public double AutoDropAfterSeconds { get; set; }
    /// <summary>
    /// When set and the host reports recording state, sources whose primary group is C or D and
    /// that aren't recording are filtered out.
    /// </summary>
    public bool RequireRecordingForGroupCD { get; set; }

    // ── Performance ──────────────────────────────────────────────────────────────────────────
    // The tick loop runs at 4Hz by default. Performance Mode halves the effective rate (see
    // EffectiveRateHz) — both the fast sub-tick and the once-per-logical-second logic.

    private int _engineRateHz = 4;
    private double _baseTickSeconds = 0.25;  // 1.0 / EffectiveRateHz — cached, not live-recomputed.
    private int _logicalSecondTicks = 4;     // EffectiveRateHz — cached, same reason.

    /// <summary>
    /// The engine's tick-loop rate in Hz. Faster ticks mean quicker reactions to face appearance,
    /// silence, and deferred-cut release conditions; a lower rate trades a fraction of a second of
    /// precision for idle CPU, and is what <see cref="PerformanceMode"/> does by halving this
    /// value's effect (see <see cref="EffectiveRateHz"/>).
    /// </summary>
    public int EngineRateHz
    {
        get { return _engineRateHz; }
        // Recomputes the cached period and ticks per second. A running timer keeps its old period
        // until the next UpdateTimer.
        set { _engineRateHz = value; RecomputeTickRate(); }
    }

    /// <summary>
    /// Performance Mode — halves the effective tick rate (see <see cref="EffectiveRateHz"/>).
    /// </summary>
    public bool PerformanceMode
    {
        get { return _performanceMode; }
        // As with EngineRateHz, the new rate reaches the timer only at the next UpdateTimer.
        set { _performanceMode = value; RecomputeTickRate(); }
    }
    private bool _performanceMode = false;

    /// <summary>The tick-loop wakeup interval — <c>1.0 / EffectiveRateHz</c>, cached.</summary>
    public double BaseTickSeconds => _baseTickSeconds;

    /// <summary>
    /// The rate <see cref="EngineRateHz"/> and <see cref="PerformanceMode"/> actually resolve to
    /// — <c>max(1, EngineRateHz / 2)</c> when Performance Mode is on, <c>EngineRateHz</c>
    /// otherwise. Tests and read-only UI both go through this rather than reimplementing the
    /// rule.
    /// </summary>
    public int EffectiveRateHz => Math.Max(1, _performanceMode ? _engineRateHz / 2 : _engineRateHz);

    /// <summary>
    /// Refreshes the cached period and ticks per second. At 4Hz with Performance Mode the rate is
    /// 2, so ticks come every 0.5s and every second tick is a logical second. At 1Hz, 1/2 is 0 and
    /// the Max(1, …) keeps the rate at 1.
    /// </summary>
    private void RecomputeTickRate()
    {
        int rate = EffectiveRateHz;
        _baseTickSeconds = 1.0 / rate;
        // With N ticks of 1/N seconds each, every Nth tick falls on a whole second, which is what
        // the countdown needs.
        _logicalSecondTicks = rate;
    }

    /// <summary>
    /// Reads the injected clock on each access. Methods that compare several times capture it once
    /// in a local so the comparisons agree.
    /// </summary>
    private double Now => _now();

    private void Changed() => StateChanged?.Invoke();

    /// <summary>
    /// Does nothing when the host supplies no Log callback.
    /// </summary>
    private void Log(string s) => Inputs.Log?.Invoke(s);

    /// <summary>
    /// Without a host name, falls back to the first eight characters of the Guid's "N" format.
    /// </summary>
    private string NameOf(Guid id) => Inputs.GetSourceName?.Invoke(id) ?? id.ToString("N")[..8];

    /// <summary>
    /// The group a source was last picked under, or <c>null</c> when no pick recorded one.
    /// </summary>
    public CameraGroup? SelectedGroup(Guid id) => _pickGroups.TryGetValue(id, out CameraGroup g) ? g : null;

    /// <summary>
    /// The group a source belongs to from the live model (<see cref="GroupFor"/>). Unlike
    /// <see cref="SelectedGroup"/>, which is only set once a source has been picked, this answers
    /// for any source.
    /// </summary>
    public CameraGroup CameraGroupFor(Guid id) => GroupFor(id);

    /// <summary>
    /// AutoSwitcherSettingsOps.ResolveGroup gets the settings and a deferred fallback. That
    /// fallback asks the host and returns Unassigned when the host has no group callback.
    /// </summary>
    private CameraGroup GroupFor(Guid id) => AutoSwitcherSettingsOps.ResolveGroup(_settings, id, () =>
        Inputs.GetGroupForSource?.Invoke(id) ?? CameraGroup.Unassigned);

    /// <summary>Every group a source pools under — always its primary group (<see cref="GroupFor"/>), plus any additional group memberships the host reports.</summary>
    private HashSet<CameraGroup> MemberGroups(Guid id)
    {
        // The primary group goes in first. The set removes an extra membership that repeats it.
        HashSet<CameraGroup> groups = new() { GroupFor(id) };
        IReadOnlyCollection<CameraGroup>? extra = Inputs.ExtraGroupsForSource?.Invoke(id);
        if (extra != null)
        {
            groups.UnionWith(extra);
        }
        return groups;
    }

    /// <summary>
    /// The group a pick counts under — the group recorded at pick time
    /// (<see cref="RecordPick"/>) when one exists, otherwise the primary group (<see cref="GroupFor"/>).
    /// </summary>
    private CameraGroup GroupInEffect(Guid id) =>
        _pickGroups.TryGetValue(id, out CameraGroup g) ? g : GroupFor(id);

    /// <summary>
    /// Records the group a pick counts under, or clears it when no group is given. Returns
    /// <paramref name="id"/> unchanged so a call site can wrap a return value inline.
    /// </summary>
    private Guid? RecordPick(Guid? id, CameraGroup? group)
    {
        // A null id passes through untouched. A pick with no group (talker preference, a
        // cross-group Zone Mix pick, a plain first pick) removes any old record, so GroupInEffect
        // falls back to the primary group.
        if (id.HasValue)
        {
            if (group.HasValue) _pickGroups[id.Value] = group.Value;
            else _pickGroups.Remove(id.Value);
        }
        return id;
    }

    private int Percentage(CameraGroup g) => AutoSwitcherSettingsOps.PercentageFor(_settings, g);

    /// <summary>
    /// The effective Concert Mode switch: the settings flag, gated on the host's unlock
    /// signal (unlocked when the host supplies none).
    /// </summary>
    private bool ConcertModeEnabled =>
        _settings.ConcertModeEnabled && (Inputs.IsMusicAwarenessUnlocked?.Invoke() ?? true);

    /// <summary>
    /// Whether the Concert Mode music awareness is effectively on. Same rule as
    /// <see cref="ConcertModeEnabled"/>, exposed by name for the host.
    /// </summary>
    public bool MusicAwarenessActive => ConcertModeEnabled;

    /// <summary>How long after a resume or a switch the low-FPS emergency cut stays suppressed. Defaults to <see cref="HandoffCooldown"/>.</summary>
    private double SwitchGracePeriod => Inputs.SwitchGraceSeconds?.Invoke() ?? HandoffCooldown;

    /// <summary>
    /// The Speech Pause suffix for the countdown display — or <c>null</c> when Speech Pause
    /// isn't involved at all.
    /// </summary>
    public string? CountdownSpeechPauseSuffix
    {
        get
        {
            // An active hold wins over the configured-state suffix.
            if (HoldingForSpeechGap) return "- Waiting on Speech Pause";
            if (!_settings.SpeechPauseEnabled || !_settings.SpeechPauseDeferEnabled) return null;
            return "then waiting on speech pause";
        }
    }

    /// <summary>
    /// The host's display string for the current countdown — <c>"0s"</c> while
    /// <see cref="HoldingForSpeechGap"/>, otherwise <c>"{N}s"</c>, with the Speech Pause suffix
    /// appended when one is in play.
    /// </summary>
    public string CountdownText
    {
        get
        {
            // While a hold is active, the countdown has already ended, so it shows 0. For example,
            // with CountdownSeconds 7 and deferral enabled, the text is "7s then waiting on speech
            // pause".
            int displayed = HoldingForSpeechGap ? 0 : CountdownSeconds;
            string? suffix = CountdownSpeechPauseSuffix;
            return suffix == null ? $"{displayed}s" : $"{displayed}s {suffix}";
        }
    }

    /// <summary>The grace window's remaining seconds while no camera is eligible and fallback has not fired yet; <c>null</c> otherwise.</summary>
    public double? GraceCountdownSeconds =>
        NoCandidateSince is double since && !FallbackTriggered
            ? Math.Max(0, NoCandidateGracePeriod - (Now - since))
            : null;

    /// <summary>
    /// Null until a recovery has cleared a fired fallback.
    /// </summary>
    public double? SecondsSinceFallbackResume =>
        LastFallbackResumeAt is double last ? Now - last : null;

    /// <summary>Parses the settings' dropdown string into a number of seconds; <c>null</c> is Manual/Random (Random resolves separately — see <see cref="CalculateSwitchInterval"/>).</summary>
    public static double? IntervalToSeconds(string raw) => raw switch
    {
        "Manual" or "Random" => null,
        "3" => 3, "5" => 5, "7" => 7, "10" => 10, "15" => 15,
        "20" => 20, "30" => 30, "45" => 45, "60" => 60,
        _ => double.TryParse(raw,
            System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent,
            System.Globalization.CultureInfo.InvariantCulture, out double seconds) ? seconds : null,
    };

    /// <summary>
    /// The Zone Mix weight for a zone tier — 0 means the tier is not requested.
    /// </summary>
    private int ZoneMixWeight(ZoneTier tier) => tier switch
    {
        ZoneTier.Face => _settings.ZoneMixFacePercentage,
        ZoneTier.Person => _settings.ZoneMixPersonPercentage,
        ZoneTier.Motion => _settings.ZoneMixMotionPercentage,
        ZoneTier.Unknown => _settings.ZoneMixNoZonePercentage,
        _ => 0,
    };

    /// <summary>
    /// With no Zone Mix weight set, zone-aware selection skips the Zone Mix roll and falls to the
    /// Empty-then-best-tier rule.
    /// </summary>
    private bool AnyZoneMixWeightSet =>
        _settings.ZoneMixFacePercentage > 0 || _settings.ZoneMixPersonPercentage > 0
        || _settings.ZoneMixMotionPercentage > 0 || _settings.ZoneMixNoZonePercentage > 0;

    /// <summary>The effective minimum-dwell floor — a per-source override wins over the app-wide setting.</summary>
    private double EffectiveMinimumDwell()
    {
        // A per-source override applies only to the source on program. With nothing on program,
        // the app-wide value is used.
        if (CurrentSourceId is { } currentId) return Inputs.MinimumDwellOverrideForSource?.Invoke(currentId) ?? _settings.MinimumDwellSeconds;
        return _settings.MinimumDwellSeconds;
    }

    /// <summary>Hard minimum-dwell floor: within the fallback resume warmup, or before the effective minimum dwell has passed since the last cut.</summary>
    private bool WithinDwellWindow()
    {
        double now = Now;
        // The post-fallback warmup counts as dwell even when the minimum dwell is zero.
        if (_fallbackResumeWarmupUntil is double warmupUntil && now < warmupUntil) return true;
        double minimumDwellSeconds = EffectiveMinimumDwell();
        // For example, with a 4s minimum and the last cut at 100.0, a call at 102.5 is inside the
        // window and one at 104.0 is not. A zero or negative minimum, or no recorded cut, is never
        // inside.
        return minimumDwellSeconds > 0.0 && _lastCameraSwitchAt is double last && now - last < minimumDwellSeconds;
    }

    /// <summary>The effective grace period — the host may adapt it per current source; the app-wide setting otherwise.</summary>
    private double NoCandidateGracePeriod
    {
        get
        {
            double graceSeconds = _settings.NoCandidateGracePeriodSeconds;
            // The host may adapt the grace to the current source. Otherwise the app-wide value
            // stands.
            return Inputs.AdaptiveGraceForSource?.Invoke(CurrentSourceId, graceSeconds) ?? graceSeconds;
        }
    }

    /// <summary>
    /// The source recorded by the previous RecordSuccessfulCut, used to tell a real change of
    /// camera from a repeated record of the same one.
    /// </summary>
    private Guid? _lastRecordedCutSourceId;

    /// <summary>Stamps the cut time, drops any deferred cut, and records a change of camera for the cut flag and Concert Mode's history.</summary>
    private void RecordSuccessfulCut()
    {
        // Restarts the minimum-dwell window and the Concert maximum-hold clock.
        _lastCameraSwitchAt = Now;
        // Dropping the deferred cut here keeps an older dwell-blocked target from firing right
        // after a cut that has already happened.
        _deferredCutTarget = null;
        _deferredCutTier = ZoneTier.Unknown;
        // The first record has no previous source, so it doesn't count as a cut between cameras.
        if (_lastRecordedCutSourceId is Guid lastRecorded && lastRecorded != CurrentSourceId)
        {
            HasPerformedAnyCut = true;
        }
        // Concert history only grows on a change of camera. Recording the same source again adds
        // no shot.
        if (CurrentSourceId is Guid current && current != _lastRecordedCutSourceId)
        {
            RecordConcertCut(current);
        }
        _lastRecordedCutSourceId = CurrentSourceId;
    }

    private void CommitCurrentSourceReason(Guid sourceId, IReadOnlyList<Guid> availableIds)
    {
        // Precedence: an explicit reason set by the cut path, then the reason computed when the
        // camera was staged on deck, then a fresh reason.
        CurrentSourceReasonText = _pendingCutReasonText ?? NextSourceReasonText ?? SelectionReason(sourceId, availableIds, null);
        // Cleared so one cut's reason can't carry over to a later cut.
        _pendingCutReasonText = null;
    }

    /// <summary>
    /// Leaves NextSourceId as it is; only the two reason texts change.
    /// </summary>
    private void ClearOnDeckReason(string? reason = null)
    {
        NextSourceReasonText = null;
        NoOnDeckReasonText = reason;
    }

    private void SetOnDeck(Guid? sourceId, IReadOnlyList<Guid> availableIds, Guid? currentId)
    {
        // A missing pick, or one equal to the current source, is shown as nothing on deck.
        // NextSourceId isn't changed in that case.
        if (sourceId is not Guid id || id == currentId)
        {
            ClearOnDeckReason(NoOnDeckReason(availableIds, currentId));
            return;
        }
        NextSourceId = id;
        NextSourceReasonText = SelectionReason(id, availableIds, currentId);
        NoOnDeckReasonText = null;
    }

    private string NoOnDeckReason(IReadOnlyList<Guid> availableIds, Guid? currentId)
    {
        string baseReason = NoOnDeckBaseReason(availableIds, currentId);
        // Counts Muted rejections from the latest top-level filter pass. With two muted cameras, "
        // — 2 cameras muted" is appended.
        int muted = LastFilterDiagnostics?.RejectionsBySource.Values.Count(r => r.Kind == FilterReasonKind.Muted) ?? 0;
        if (muted == 0) return baseReason;
        return muted == 1 ? baseReason + " — 1 camera muted" : $"{baseReason} — {muted} cameras muted";
    }

    private string NoOnDeckBaseReason(IReadOnlyList<Guid> availableIds, Guid? currentId)
    {
        // With nothing on program, the message tells apart an engine that hasn't picked yet from a
        // filter that passed nothing.
        if (currentId is not Guid current)
        {
            return availableIds.Count != 0
                ? "the engine has not selected an active camera yet"
                : "no camera currently passes the pool, group, health, and FPS checks";
        }
        List<Guid> alternatives = availableIds.Where(i => i != current).ToList();
        if (alternatives.Count == 0)
        {
            // Tells apart the current camera being the sole eligible one from the current camera
            // itself failing the checks.
            return availableIds.Contains(current)
                ? "the current camera is the only healthy, eligible camera in this AutoSwitcher"
                : "no other camera currently passes the pool, group, health, and FPS checks";
        }
        // Zone Mix is named only when it explains why every alternative is unsuitable. Otherwise a
        // generic message is used.
        return ZoneMixHoldMessage(alternatives) ?? "no other healthy camera is currently available to cut to";
    }

    private string? ZoneMixHoldMessage(List<Guid> alternatives)
    {
        // Applies only when face-aware switching is on, the host reports tiers, and at least one
        // Zone Mix weight is set.
        if (!_settings.FaceAwareSwitchingEnabled || Inputs.ZoneTier is not { } getTier) return null;
        if (!AnyZoneMixWeightSet) return null;

        HashSet<ZoneTier> tiers = alternatives.Select(getTier).ToHashSet();
        bool anyWantedTierAvailable =
            (_settings.ZoneMixFacePercentage > 0 && tiers.Contains(ZoneTier.Face))
            || (_settings.ZoneMixPersonPercentage > 0 && tiers.Contains(ZoneTier.Person))
            || (_settings.ZoneMixMotionPercentage > 0 && tiers.Contains(ZoneTier.Motion))
            || (_settings.ZoneMixNoZonePercentage > 0 && tiers.Contains(ZoneTier.Unknown));
        // If any alternative sits in a tier with a positive weight, Zone Mix isn't what blocks the
        // deck. For example, with Face 60 and Person 40 and every alternative on Motion, the
        // result is "Zone Mix wants Face 60%, Person 40% — no other camera matches".
        if (anyWantedTierAvailable) return null;

        List<string> wanted = new();
        if (_settings.ZoneMixFacePercentage > 0) wanted.Add($"Face {_settings.ZoneMixFacePercentage}%");
        if (_settings.ZoneMixPersonPercentage > 0) wanted.Add($"Person {_settings.ZoneMixPersonPercentage}%");
        if (_settings.ZoneMixMotionPercentage > 0) wanted.Add($"Motion {_settings.ZoneMixMotionPercentage}%");
        if (_settings.ZoneMixNoZonePercentage > 0) wanted.Add($"No Zone {_settings.ZoneMixNoZonePercentage}%");
        return "Zone Mix wants " + string.Join(", ", wanted) + " — no other camera matches";
    }

    private string SelectionReason(Guid sourceId, IReadOnlyList<Guid> availableIds, Guid? currentId)
    {
        if (_settings.FaceAwareSwitchingEnabled && Inputs.ZoneTier is { } getTier)
        {
            // Only Face, Person and Motion get zone wording. Every other tier falls through to the
            // group and mode wording.
            switch (getTier(sourceId))
            {
                case ZoneTier.Face:
                    return "Zone Awareness saw a face there, which outranks the other eligible shots";
                case ZoneTier.Person:
                    return "Zone Awareness saw a person there, making it stronger than empty or motion-only shots";
                case ZoneTier.Motion:
                    return "Zone Awareness saw activity there and no stronger face/person shot was selected";
            }
        }

        // Uses the group the source was picked under, so a multi-group source is described by the
        // group that won.
        CameraGroup group = GroupInEffect(sourceId);
        int percentage = Percentage(group);
        // Alternatives exclude the current source. With one or none left, the source is described
        // as the only healthy alternative.
        int alternatives = currentId is Guid current ? availableIds.Count(i => i != current) : availableIds.Count;

        if (_settings.IsRandomMode)
        {
            return group.IsAssigned()
                ? "random mode picked it from Group " + group.Letter() + "'s eligible cameras"
                : "random mode picked it from the eligible pool";
        }
        if (group.IsAssigned())
        {
            return $"it was selected from Group {group.Letter()}, which currently has {percentage}% of the rotation"
                + WithinGroupHint(sourceId, group, availableIds, currentId);
        }
        return alternatives <= 1
            ? "it is the only healthy alternative to the current camera"
            : "it is healthy and eligible while the current camera is excluded from the next pick";
    }

    private string WithinGroupHint(Guid picked, CameraGroup group, IReadOnlyList<Guid> availableIds, Guid? currentId)
    {
        // Peers are the other eligible members of the same group, excluding both the picked and
        // the current camera.
        List<Guid> peers = availableIds
            .Where(id => id != picked && id != currentId && MemberGroups(id).Contains(group))
            .ToList();
        if (peers.Count == 0) return "";

        // Each peer is named by its camera reference, or else its source name. Peers with neither
        // are left out.
        List<string?> names = peers
            .Select(p => Inputs.GetCameraReference?.Invoke(p) ?? Inputs.GetSourceName?.Invoke(p))
            .Where(n => n != null)
            .ToList();
        if (names.Count == 0) return "";

        string joined = string.Join(", ", names);
        if (Inputs.GetQualityScore is { } getQuality)
        {
            double pickedScore = getQuality(picked);
            double bestPeerScore = peers.Select(getQuality).Max();
            // The picked camera must beat the best peer by more than 0.001 to be described as
            // preferred by quality. Near-ties read as rotation.
            if (pickedScore > bestPeerScore + 0.001)
            {
                return " — preferred over " + joined + " by quality";
            }
        }
        return " — rotating with " + joined;
    }

    /// <summary>
    /// Runs on every tick, logical second or not, so a dwell-blocked cut fires within one tick of
    /// the window closing. A target that has become ineligible, or is already on program, is
    /// dropped.
    /// </summary>
    private void FireDeferredCutIfReady()
    {
        if (_deferredCutTarget is not Guid target || WithinDwellWindow()) return;

        if (!GetAvailableCameraSourceIds().Contains(target) || target == CurrentSourceId)
        {
            _deferredCutTarget = null;
            _deferredCutTier = ZoneTier.Unknown;
            return;
        }

        NextSourceId = target;
        NextSourceReasonText = "A dwell-blocked cut was released after the minimum hold time expired";
        NoOnDeckReasonText = null;
        _deferredCutTarget = null;
        _deferredCutTier = ZoneTier.Unknown;
        // bypassDwell also skips the talker-hold check. The motion-readiness hold still applies.
        PerformSwitch(bypassDwell: true);
    }

    /// <summary>
    /// The automatic cut. The order is talker hold, dwell deferral, motion-readiness hold, then a
    /// bookkeeping reset, and then a branch on how many cameras are eligible: none, one, or
    /// several.
    /// </summary>
    private void PerformSwitch(bool bypassFpsCheck = false, bool bypassMotionHold = false, bool bypassDwell = false)
    {
        // A talker hold on the camera already on program blocks automatic cuts unless the caller
        // bypasses dwell.
        if (!bypassDwell && TalkerHoldSourceId is Guid held && held == CurrentSourceId) return;

        // Inside the dwell window, the cut is remembered rather than lost. The candidate is the
        // staged camera when it is still valid, otherwise a fresh pick.
        if (!bypassDwell && WithinDwellWindow())
        {
            List<Guid> dwellAvailable = GetAvailableCameraSourceIds();
            Guid? candidate = NextSourceId is Guid deckCandidate && dwellAvailable.Contains(deckCandidate) && deckCandidate != CurrentSourceId
                ? deckCandidate
                : SelectNextSourceId(dwellAvailable, CurrentSourceId);
            if (candidate is Guid deferred)
            {
                ZoneTier tier = Inputs.ZoneTier?.Invoke(deferred) ?? default;
                // The first deferred target stays unless a later one has a strictly higher Zone
                // Mix weight. A deferred Motion camera weighted 20 is replaced by a Face camera
                // weighted 60, but not by another Motion camera.
                if (!_deferredCutTarget.HasValue || ZoneMixWeight(tier) > ZoneMixWeight(_deferredCutTier))
                {
                    _deferredCutTarget = deferred;
                    _deferredCutTier = tier;
                }
            }
            return;
        }

        // If the staged camera is still pre-rolling, the cut is parked. Nothing else is reset
        // here, and TriggerHeldSwitch later replays the cut with the same FPS bypass.
        if (!bypassMotionHold && NextSourceId is Guid staged && (Inputs.IsPreRollingForSource?.Invoke(staged) ?? false))
        {
            HoldingForMotionReady = true;
            _pendingBypassFps = bypassFpsCheck;
            return;
        }

        HoldingForMotionReady = false;
        // The Speech Pause, silence and pre-position state is reset before a camera is chosen, so
        // even an attempt that finds no camera restarts those timers.
        LastSwitchTime = Now;
        _silenceSeconds = 0;
        _speechPauseArmed = false;
        _prePositionFired = false;
        ClearSpeechGapHold();
        _bypassSpeechGapOnce = false;

        List<Guid> available = GetAvailableCameraSourceIds();
        // With no eligible camera, the grace period toward fallback is started or advanced instead
        // of cutting.
        if (available.Count == 0)
        {
            ClearOnDeckReason(NoOnDeckReason(available, CurrentSourceId));
            WaitingForMoreCameras = false;
            RequestFallbackWithGrace();
            UpdateTimer();
            return;
        }

        // With a single eligible camera, it goes to program only if one of its groups has a
        // positive percentage, or if no percentages are set at all. Otherwise fallback is entered
        // at once, without grace. For example, with Group A at 100 and the only camera in Group B
        // at 0, fallback fires.
        if (available.Count == 1)
        {
            WaitingForMoreCameras = true;
            Guid only = available[0];
            int bestPercentage = MemberGroups(only).Select(Percentage).DefaultIfEmpty(0).Max();
            int totalPercentage = AutoSwitcherSettingsOps.TotalGroupPercentage(_settings);
            if (bestPercentage > 0 || totalPercentage == 0)
            {
                if (CurrentSourceId != only)
                {
                    CurrentSourceId = only;
                    CommitCurrentSourceReason(only, available);
                    RecordSuccessfulCut();
                    Inputs.OnSourceChanged?.Invoke(only, false);
                }
            }
            else
            {
                EnterFallback();
            }
            UpdateTimer();
            return;
        }

        WaitingForMoreCameras = false;
        // The staged camera is used when it is still eligible and isn't the current one. Otherwise
        // a fresh pick is made.
        Guid? picked = NextSourceId is Guid onDeck && available.Contains(onDeck) && onDeck != CurrentSourceId
            ? onDeck
            : SelectNextSourceId(available, CurrentSourceId);
        // SelectNextSourceId can return the current source when Zone Mix holds it. In that case no
        // cut happens, but the timer below still restarts.
        if (picked is Guid sourceId && sourceId != CurrentSourceId)
        {
            // Computed while the old current source is still in place: whether a face was
            // available elsewhere at the moment of this cut. IsOnIntentionalZoneMixShot reads it.
            _lastCutHadFaceAvailable = FaceAvailableBesides(available, sourceId);
            CurrentSourceId = sourceId;
            // Uses the group SelectNextSourceId just recorded for this source.
            RecordTargetedGroupSelection(sourceId);
            CommitCurrentSourceReason(sourceId, available);
            RecordSuccessfulCut();
            ClearOnDeckReason("the active camera just changed; the next deck pick will refresh on the next timer cycle");
            // The FPS bypass flag is passed on to the host with the new source.
            Inputs.OnSourceChanged?.Invoke(sourceId, bypassFpsCheck);
        }
        // Restarts the countdown for the new shot and refreshes the on-deck pick.
        UpdateTimer();
    }

    /// <summary>
    /// Picks with no current source to exclude. On success it clears grace, and starts the warmup
    /// if a fallback had fired. It doesn't restart the timer itself.
    /// </summary>
    private void PerformFallbackSwitch()
    {
        List<Guid> available = GetAvailableCameraSourceIds();
        if (SelectNextSourceId(available, null) is Guid picked)
        {
            CurrentSourceId = picked;
            CommitCurrentSourceReason(picked, available);
            RecordSuccessfulCut();
            ClearFallbackGrace();
            Inputs.OnSourceChanged?.Invoke(picked, false);
            return;
        }
        ClearOnDeckReason(NoOnDeckReason(available, CurrentSourceId));
        RequestFallbackWithGrace();
    }

    private void UpdateNextSourceOnDeck()
    {
        List<Guid> available = GetAvailableCameraSourceIds();
        // The alternatives leave out the current source. With nothing on program, every eligible
        // camera counts.
        List<Guid> alternatives = CurrentSourceId is Guid current
            ? available.Where(i => i != current).ToList()
            : available;

        if (alternatives.Count == 0)
        {
            // Waiting is reported only when the current source is itself eligible. If it failed
            // the filter, the engine isn't waiting.
            WaitingForMoreCameras = CurrentSourceId is Guid live && available.Contains(live);
            NextSourceId = null;
            ClearOnDeckReason(NoOnDeckReason(available, CurrentSourceId));
            return;
        }

        WaitingForMoreCameras = false;
        Guid? next = SelectNextSourceId(available, CurrentSourceId);
        SetOnDeck(next, available, CurrentSourceId);
    }

    /// <summary>
    /// Meant for the host to call when sources change. It replaces a current source that left the
    /// eligible list and recovers from an empty program, then refreshes the deck.
    /// </summary>
    public void UpdateAvailableSources()
    {
        List<Guid> available = GetAvailableCameraSourceIds();
        // The current source has dropped out, so a replacement is picked at once. The grace period
        // starts only if none is found.
        if (CurrentSourceId is Guid current && !available.Contains(current))
        {
            PerformFallbackSwitch();
        }
        else if (!CurrentSourceId.HasValue && IsRunning && available.Count > 0)
        {
            PerformFallbackSwitch();
            UpdateTimer();
        }
        UpdateNextSourceOnDeck();
        Changed();
    }

    /// <summary>
    /// Skips both the current and the staged camera. Picking with no current source still applies
    /// group weighting among the rest. Returns false when nothing else qualifies or the engine is
    /// stopped or paused.
    /// </summary>
    public bool SwapOnDeckToDifferentCamera()
    {
        if (!IsRunning || IsPaused) return false;

        List<Guid> available = GetAvailableCameraSourceIds();
        HashSet<Guid> exclude = new();
        if (CurrentSourceId is Guid current) exclude.Add(current);
        if (NextSourceId is Guid onDeck) exclude.Add(onDeck);

        List<Guid> others = available.Where(i => !exclude.Contains(i)).ToList();
        if (others.Count == 0 || SelectNextSourceId(others, null) is not Guid swapped) return false;

        SetOnDeck(swapped, available, CurrentSourceId);
        Changed();
        return true;
    }

    /// <summary>
    /// Shared by the manual cuts. It matches PerformSwitch's reset and also drops any deferred
    /// dwell cut, so the deferred cut can't undo the manual one.
    /// </summary>
    private void ResetCutBookkeeping()
    {
        HoldingForMotionReady = false;
        LastSwitchTime = Now;
        _silenceSeconds = 0;
        _speechPauseArmed = false;
        _prePositionFired = false;
        ClearSpeechGapHold();
        _bypassSpeechGapOnce = false;
        _deferredCutTarget = null;
        _deferredCutTier = ZoneTier.Unknown;
    }

    /// <summary>
    /// True when the host reports tiers and some camera other than the target is on the Face tier.
    /// </summary>
    private bool FaceAvailableBesides(IReadOnlyList<Guid> available, Guid target)
    {
        Func<Guid, ZoneTier>? getTier = Inputs.ZoneTier;
        return getTier != null && available.Any(i => i != target && getTier(i) == ZoneTier.Face);
    }

    /// <summary>
    /// Set by FollowTalker. While it equals the current source, automatic cuts are blocked and the
    /// countdown is held at 1 or more. CutTo and ReleaseTalkerHold clear it.
    /// </summary>
    public Guid? TalkerHoldSourceId { get; private set; }
    /// <summary>
    /// Set by the host. SelectNextSourceId picks this source ahead of group weighting with
    /// probability TalkerPreferPercent.
    /// </summary>
    public Guid? TalkerPreferredSourceId { get; set; }
    /// <summary>
    /// A value on a 0 to 100 scale, compared against a random unit times 100. With 30, a unit draw
    /// of 0.2 gives 20, which is under 30, so the preferred source wins.
    /// </summary>
    public double TalkerPreferPercent { get; set; }

    /// <summary>
    /// A talker-driven cut. Unlike operator cuts, it refuses inside the dwell window and while the
    /// current camera is mid-motion. It returns true without cutting when the target is already on
    /// program, pinning it there.
    /// </summary>
    public bool FollowTalker(Guid target, string reason)
    {
        if (!IsRunning || IsPaused) return false;

        List<Guid> available = GetAvailableCameraSourceIds();
        if (!available.Contains(target)) return false;

        if (CurrentSourceId == target)
        {
            // Already on program, so only the hold is set and no cut is made.
            TalkerHoldSourceId = target;
            return true;
        }
        if (WithinDwellWindow()) return false;
        if (CurrentSourceId is Guid current && (Inputs.IsSourceMidMotion?.Invoke(current) ?? false)) return false;

        TalkerHoldSourceId = target;
        _pendingCutReasonText = reason;
        _lastCutHadFaceAvailable = FaceAvailableBesides(available, target);
        ResetCutBookkeeping();
        CurrentSourceId = target;
        CommitCurrentSourceReason(target, available);
        RecordSuccessfulCut();
        ClearFallbackGrace();
        ClearOnDeckReason("following whoever is talking; the next deck pick refreshes on the next timer cycle");
        // Passes true for the FPS bypass flag, as the operator cuts do.
        Inputs.OnSourceChanged?.Invoke(target, true);
        UpdateTimer();
        Changed();
        return true;
    }

    public void ReleaseTalkerHold()
    {
        TalkerHoldSourceId = null;
        TalkerPreferredSourceId = null;
    }

    /// <summary>
    /// An operator cut. The target is taken as given; the eligible list only feeds the reason text
    /// and the face check. It works while paused but doesn't restart the timer then.
    /// </summary>
    public bool CutTo(Guid target)
    {
        if (!IsRunning) return false;

        List<Guid> available = GetAvailableCameraSourceIds();
        LastUserSkipTime = Now;
        TalkerHoldSourceId = null;
        _pendingCutReasonText = "the operator cut to this camera";
        _lastCutHadFaceAvailable = FaceAvailableBesides(available, target);
        ResetCutBookkeeping();
        CurrentSourceId = target;
        CommitCurrentSourceReason(target, available);
        RecordSuccessfulCut();
        ClearFallbackGrace();
        ClearOnDeckReason("the operator just cut to a camera; the next deck pick refreshes on the next timer cycle");
        Inputs.OnSourceChanged?.Invoke(target, true);
        // While paused, the timer stays stopped until Resume restarts it.
        if (!IsPaused) UpdateTimer();
        Changed();
        return true;
    }

    /// <summary>
    /// Cuts to a random member of the group other than the current source. Returns false when the
    /// group has no eligible member, or only the current one.
    /// </summary>
    public bool CutToGroup(CameraGroup group)
    {
        if (!IsRunning || IsPaused) return false;

        List<Guid> available = GetAvailableCameraSourceIds();
        List<Guid> inGroup = available.Where(i => MemberGroups(i).Contains(group)).ToList();
        if (inGroup.Count == 0) return false;

        List<Guid> alternatives = inGroup.Where(i => i != CurrentSourceId).ToList();
        if (alternatives.Count == 0) return false;

        Guid target = alternatives[_random.NextInt(alternatives.Count)];
        // Records the requested group, so a multi-group camera is described and timed under this
        // group.
        _pickGroups[target] = group;
        LastUserSkipTime = Now;
        _pendingCutReasonText = "the operator cut to Camera Group " + group.Letter();
        _lastCutHadFaceAvailable = FaceAvailableBesides(available, target);
        ResetCutBookkeeping();
        CurrentSourceId = target;
        CommitCurrentSourceReason(target, available);
        RecordSuccessfulCut();
        ClearFallbackGrace();
        ClearOnDeckReason("the operator just cut to Camera Group " + group.Letter() + "; the next deck pick refreshes on the next timer cycle");
        Inputs.OnSourceChanged?.Invoke(target, true);
        UpdateTimer();
        Changed();
        return true;
    }

    /// <summary>Whether a source could go to program right now: live, not muted, not reach scanning, not rejected by the host (an empty zone or a sports rule still counts as ready), and not held for low FPS.</summary>
    public bool IsReadyForProgram(Guid id)
    {
        // A lighter check than PassesFilter. It skips the group, PTZ-hover and recording checks,
        // and reads the existing low-FPS streak and hold without bumping them.
        if (Inputs.IsLiveSourceId is { } isLive && !isLive(id)) return false;
        if (Inputs.IsSourceMuted is { } isMuted && isMuted(id)) return false;
        if (Inputs.IsSourceReachScanning is { } isScanning && isScanning(id)) return false;
        // Empty-zone and sports-rule rejections don't block a start shot.
        if (Inputs.IsSourceAvailable?.Invoke(id) is FilterReason reason
            && reason.Kind != FilterReasonKind.EmptyZone && reason.Kind != FilterReasonKind.SportsRule)
        {
            return false;
        }
        // A streak at the threshold blocks the source even before the filter has moved it to the
        // held set.
        if ((_lowFpsStreak.TryGetValue(id, out int streak) ? streak : 0) >= Timings.LowFpsStreakThreshold || _lowFpsHeld.Contains(id))
        {
            return false;
        }
        return true;
    }

    /// <summary>The camera for a start shot: the group with the given letter, filtered by <see cref="IsReadyForProgram"/>, preferring the current shot.</summary>
    public Guid? StartShotCamera(string groupLetter, IReadOnlyList<Guid> candidates)
    {
        // Matches the letter across the assigned groups. A letter that matches none yields the
        // default value, and an unassigned result returns null.
        CameraGroup group = CameraGroupExtensions.Assigned.FirstOrDefault(g => g.Letter() == groupLetter);
        if (!group.IsAssigned()) return null;

        List<Guid> ready = candidates.Where(c => MemberGroups(c).Contains(group) && IsReadyForProgram(c)).ToList();
        // Keeping the current shot when it qualifies avoids a needless cut.
        if (CurrentSourceId is Guid current && ready.Contains(current)) return current;
        // Otherwise the first ready camera in the caller's order is used.
        return ready.Count > 0 ? ready[0] : null;
    }

    /// <summary>
    /// Returns true without cutting when the target is already on program. Unlike CutTo, it doesn't
    /// clear the talker hold.
    /// </summary>
    public bool CutToStartShot(Guid target)
    {
        if (!IsRunning || IsPaused) return false;
        if (target == CurrentSourceId) return true;

        List<Guid> available = GetAvailableCameraSourceIds();
        LastUserSkipTime = Now;
        _pendingCutReasonText = "the start shot for the play";
        ResetCutBookkeeping();
        CurrentSourceId = target;
        CommitCurrentSourceReason(target, available);
        RecordSuccessfulCut();
        ClearFallbackGrace();
        ClearOnDeckReason("the start shot just went to program; the next deck pick refreshes on the next timer cycle");
        Inputs.OnSourceChanged?.Invoke(target, true);
        UpdateTimer();
        Changed();
        return true;
    }

    /// <summary>
    /// Bypasses dwell and the talker hold, but still waits for a pre-rolling camera. The FPS flag
    /// is passed on to the host.
    /// </summary>
    public void SkipToNext(bool bypassFpsCheck = false)
    {
        LastUserSkipTime = Now;
        _pendingCutReasonText = "the operator forced Next Camera";
        PerformSwitch(bypassFpsCheck, bypassDwell: true);
        Changed();
    }

    /// <summary>
    /// Also bypasses the motion-readiness hold. The FPS flag isn't bypassed.
    /// </summary>
    public void ForceSkipToNext(string reason = "the operator forced Next Camera")
    {
        LastUserSkipTime = Now;
        _pendingCutReasonText = reason;
        PerformSwitch(bypassMotionHold: true, bypassDwell: true);
        Changed();
    }

    /// <summary>
    /// Meant for the host to call when the parked camera is ready. Does nothing unless a cut is
    /// parked.
    /// </summary>
    public void TriggerHeldSwitch()
    {
        if (!HoldingForMotionReady) return;
        HoldingForMotionReady = false;
        PerformSwitch(_pendingBypassFps, bypassMotionHold: true, bypassDwell: true);
        Changed();
    }

    /// <summary>Picks the next camera: a talker preference, then a group chosen by the selection mode, then within that group Zone Mix, the zone tiers, quality, or a plain random pick.</summary>
    public Guid? SelectNextSourceId(IReadOnlyList<Guid> sourceIds, Guid? currentId)
    {
        // The current source is excluded only when there is more than one source. With a single
        // source, the current source can be returned.
        List<Guid> candidates = currentId is Guid current && sourceIds.Count > 1
            ? sourceIds.Where(i => i != current).ToList()
            : sourceIds.ToList();

        if (ConcertModeEnabled)
        {
            // The Concert grammar narrows the candidates before the talker preference and group
            // weighting see them.
            candidates = ApplyConcertGrammar(candidates);
        }

        // The talker preference skips group weighting and records no group.
        if (TalkerPreferredSourceId is Guid preferred && candidates.Contains(preferred)
            && _random.NextUnit() * 100.0 < TalkerPreferPercent)
        {
            return RecordPick(preferred, null);
        }

        if (candidates.Count == 0)
        {
            // Empty candidates fall back to the first input source, or null when there is none.
            return RecordPick(sourceIds.Count > 0 ? sourceIds[0] : null, null);
        }

        // Only groups with a positive percentage are gathered. A source in several such groups
        // appears in several lists.
        List<Guid> groupA = _settings.GroupAPercentage > 0 ? candidates.Where(i => MemberGroups(i).Contains(CameraGroup.GroupA)).ToList() : new List<Guid>();
        List<Guid> groupB = _settings.GroupBPercentage > 0 ? candidates.Where(i => MemberGroups(i).Contains(CameraGroup.GroupB)).ToList() : new List<Guid>();
        List<Guid> groupC = _settings.GroupCPercentage > 0 ? candidates.Where(i => MemberGroups(i).Contains(CameraGroup.GroupC)).ToList() : new List<Guid>();
        List<Guid> groupD = _settings.GroupDPercentage > 0 ? candidates.Where(i => MemberGroups(i).Contains(CameraGroup.GroupD)).ToList() : new List<Guid>();
        List<Guid> grouped = groupA.Concat(groupB).Concat(groupC).Concat(groupD).ToList();
        int totalPercentage = AutoSwitcherSettingsOps.TotalGroupPercentage(_settings);

        // No candidate belongs to a weighted group. With an explicit pool, a random candidate
        // whose primary group is unassigned is used; otherwise the result is null.
        if (grouped.Count == 0)
        {
            if (_settings.SourcePool.Count > 0)
            {
                List<Guid> unassigned = candidates.Where(i => !GroupFor(i).IsAssigned()).ToList();
                if (unassigned.Count > 0)
                {
                    return RecordPick(unassigned[_random.NextInt(unassigned.Count)], null);
                }
            }
            return null;
        }

        if (totalPercentage <= 0)
        {
            // With a non-positive total, the first grouped candidate is taken without any roll.
            return RecordPick(grouped[0], null);
        }

        // Only groups that have candidates enter the roll, so an empty group's share goes to the
        // others.
        List<(CameraGroup Group, List<Guid> Ids, int Percent)> groups = new();
        if (groupA.Count > 0) groups.Add((CameraGroup.GroupA, groupA, _settings.GroupAPercentage));
        if (groupB.Count > 0) groups.Add((CameraGroup.GroupB, groupB, _settings.GroupBPercentage));
        if (groupC.Count > 0) groups.Add((CameraGroup.GroupC, groupC, _settings.GroupCPercentage));
        if (groupD.Count > 0) groups.Add((CameraGroup.GroupD, groupD, _settings.GroupDPercentage));

        List<Guid> pool;
        CameraGroup chosenGroup;
        // Targeted Group Mix picks by deficit rather than by chance.
        if (AutoSwitcherSettingsOps.IsTargetedGroupMix(_settings))
        {
            (chosenGroup, pool, _) = TargetedGroup(groups);
        }
        else
        {
            switch (EffectiveSelectionMode())
            {
                case AutoSwitcherSelectionMode.EqualProbability:
                {
                    // Every group with candidates is equally likely, whatever its percentage.
                    int index = _random.NextInt(groups.Count);
                    pool = groups[index].Ids;
                    chosenGroup = groups[index].Group;
                    break;
                }
                case AutoSwitcherSelectionMode.WeightedByPercentage:
                {
                    // Cumulative roll over the percentages. With A 50 and C 30 the total is 80; a
                    // roll of 62 passes A's 50 and falls under 80, so C is chosen.
                    int weightTotal = groups.Sum(e => e.Percent);
                    int roll = _random.NextInt(weightTotal);
                    int cumulative = 0;
                    var chosen = groups[0];
                    foreach (var entry in groups)
                    {
                        cumulative += entry.Percent;
                        if (roll < cumulative)
                        {
                            chosen = entry;
                            break;
                        }
                    }
                    pool = chosen.Ids;
                    chosenGroup = chosen.Group;
                    break;
                }
                default:
                {
                    // Inverse weighting: the lower a group's percentage, the likelier it is picked.
                    List<int> weights = groups.Select(e => totalPercentage - e.Percent + 1).ToList();
                    // Weights are totalPercentage − percent + 1. With A 70 and B 30 they are 31
                    // and 71; a roll of 40 passes 31 and lands in B.
                    int roll = _random.NextInt(weights.Sum());
                    int cumulative = 0;
                    var chosen = groups[0];
                    for (int index = 0; index < weights.Count; index++)
                    {
                        cumulative += weights[index];
                        if (roll < cumulative)
                        {
                            chosen = groups[index];
                            break;
                        }
                    }
                    pool = chosen.Ids;
                    chosenGroup = chosen.Group;
                    break;
                }
            }
        }

        // The zone-aware order is: Zone Mix in the chosen group, then Zone Mix across all grouped
        // candidates, then holding the current source, then the Empty tier, then the best tier.
        if (_settings.FaceAwareSwitchingEnabled && Inputs.ZoneTier is { } getTier && pool.Count > 0)
        {
            if (PickZoneMix(pool) is Guid mixPick)
            {
                return RecordPick(mixPick, chosenGroup);
            }

            // A pick from outside the chosen group records no group, so it counts under its
            // primary group.
            List<Guid> otherGrouped = grouped.Where(i => i != currentId).ToList();
            if (otherGrouped.Count > 0 && PickZoneMix(otherGrouped) is Guid otherPick)
            {
                return RecordPick(otherPick, null);
            }

            if (AnyZoneMixWeightSet && currentId.HasValue)
            {
                // Zone Mix weights are set but no candidate matched, so the current source is
                // returned. Callers treat this as no change.
                return currentId;
            }

            // With no Zone Mix weights set, or nothing on program, cameras on the Empty tier are
            // taken before the best-tier rule below.
            List<Guid> emptyStage = pool.Where(i => getTier(i) == ZoneTier.Empty).ToList();
            if (emptyStage.Count > 0)
            {
                return RecordPick(emptyStage[_random.NextInt(emptyStage.Count)], chosenGroup);
            }

            List<(Guid Id, ZoneTier Tier)> tiers = pool.Select(i => (Id: i, Tier: getTier(i))).ToList();
            // Tiers are compared by enum order. When the highest is above Empty, a random camera
            // among those at that tier is picked with the group recorded.
            ZoneTier bestTier = tiers.Max(t => t.Tier);
            if (bestTier > ZoneTier.Empty)
            {
                List<Guid> best = tiers.Where(t => t.Tier == bestTier).Select(t => t.Id).ToList();
                return RecordPick(best[_random.NextInt(best.Count)], chosenGroup);
            }

            // Groups the pool by tier, then rolls over the tiers that have both a positive weight
            // and at least one camera. Returns null when no tier qualifies.
            Guid? PickZoneMix(List<Guid> zonePool)
            {
                Dictionary<ZoneTier, List<Guid>> buckets = new();
                foreach (Guid id in zonePool)
                {
                    ZoneTier tier = getTier(id);
                    if (!buckets.TryGetValue(tier, out List<Guid>? bucket))
                    {
                        buckets[tier] = bucket = new List<Guid>();
                    }
                    bucket.Add(id);
                }

                List<(List<Guid> Ids, int Weight)> weighted = new();
                void AddWeighted(ZoneTier tier, int weight)
                {
                    if (buckets.TryGetValue(tier, out List<Guid>? ids) && ids.Count > 0 && weight > 0)
                    {
                        weighted.Add((ids, weight));
                    }
                }
                AddWeighted(ZoneTier.Face, _settings.ZoneMixFacePercentage);
                AddWeighted(ZoneTier.Person, _settings.ZoneMixPersonPercentage);
                AddWeighted(ZoneTier.Motion, _settings.ZoneMixMotionPercentage);
                AddWeighted(ZoneTier.Unknown, _settings.ZoneMixNoZonePercentage);

                if (weighted.Count == 0) return null;

                int weightTotal = weighted.Sum(w => w.Weight);
                // With Face 60 and Person 40 both present, the total is 100; a roll of 75 passes
                // 60 and lands in the Person bucket.
                int roll = _random.NextInt(Math.Max(1, weightTotal));
                int cumulative = 0;
                foreach (var entry in weighted)
                {
                    cumulative += entry.Weight;
                    if (roll < cumulative)
                    {
                        return entry.Ids[_random.NextInt(entry.Ids.Count)];
                    }
                }
                // Reached only if the roll never falls under the running total; the first weighted
                // bucket is used.
                return weighted[0].Ids[_random.NextInt(weighted[0].Ids.Count)];
            }
        }

        // Keeps the top half by quality, rounded up. Five cameras keep 3 and two keep 1, and the
        // pick is random within that half.
        if (Inputs.GetQualityScore is { } getQuality && pool.Count > 1)
        {
            List<(Guid Id, double Score)> ranked = pool
                .Select(i => (Id: i, Score: getQuality(i)))
                .OrderByDescending(s => s.Score)
                .ToList();
            int keep = Math.Max(1, (ranked.Count + 1) / 2);
            List<Guid> topHalf = ranked.Take(keep).Select(s => s.Id).ToList();
            return RecordPick(topHalf[_random.NextInt(topHalf.Count)], chosenGroup);
        }

        // With neither zone tiers nor quality scores deciding, a plain random pick within the
        // chosen group.
        return RecordPick(pool[_random.NextInt(pool.Count)], chosenGroup);
    }

    /// <summary>
    /// "Compound" maps to weighted and "Duration Only" to equal probability. Any other value uses
    /// the mode stored in the settings.
    /// </summary>
    private AutoSwitcherSelectionMode EffectiveSelectionMode() => _settings.RandomModeType switch
    {
        "Compound" => AutoSwitcherSelectionMode.WeightedByPercentage,
        "Duration Only" => AutoSwitcherSelectionMode.EqualProbability,
        _ => AutoSwitcherSettingsOps.SelectionModeValue(_settings),
    };

    /// <summary>Targeted Group Mix: the group furthest behind its target share of the cuts so far; ties go to the higher-priority group.</summary>
    private (CameraGroup Group, List<Guid> Ids, int Percent) TargetedGroup(List<(CameraGroup Group, List<Guid> Ids, int Percent)> groups)
    {
        // Groups never picked have a count of 0.
        int Count(CameraGroup g) => _targetedCounts.TryGetValue(g, out int count) ? count : 0;

        int total = _targetedCounts.Values.Sum();
        var best = groups[0];
        for (int index = 1; index < groups.Count; index++)
        {
            var candidate = groups[index];
            // Deficit is the share the group should hold after this cut minus its cuts so far.
            // With A 60 and B 40, counts A 2 and B 0: A gives 3·0.6−2 = −0.2 and B gives 3·0.4 =
            // 1.2, so B wins.
            double bestDeficit = (total + 1.0) * best.Percent / 100.0 - Count(best.Group);
            double candidateDeficit = (total + 1.0) * candidate.Percent / 100.0 - Count(candidate.Group);
            // On equal deficits, the group with the smaller Priority() value is kept.
            if (bestDeficit == candidateDeficit ? best.Group.Priority() > candidate.Group.Priority() : bestDeficit < candidateDeficit)
            {
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Counts only under Targeted Group Mix, and only for an assigned group with a positive share.
    /// It is called only from Start and PerformSwitch, so operator, talker, replacement and
    /// fallback cuts don't add to the tally.
    /// </summary>
    private void RecordTargetedGroupSelection(Guid id)
    {
        if (!AutoSwitcherSettingsOps.IsTargetedGroupMix(_settings)) return;
        CameraGroup group = GroupInEffect(id);
        if (!group.IsAssigned() || Percentage(group) <= 0) return;
        _targetedCounts[group] = (_targetedCounts.TryGetValue(group, out int count) ? count : 0) + 1;
    }

    /// <summary>
    /// The wide group comes from the director style when it parses and names one. Otherwise it is
    /// Group C.
    /// </summary>
    private CameraGroup ConcertWideGroup =>
        DirectorStyleCatalog.TryParse(_settings.DirectorStyle, out DirectorStyle style)
            ? DirectorStyleCatalog.WideGroup(style) ?? CameraGroup.GroupC
            : CameraGroup.GroupC;

    /// <summary>
    /// A camera counts as wide only while the wide group has a positive percentage.
    /// </summary>
    private bool IsConcertWide(Guid id)
    {
        CameraGroup wide = ConcertWideGroup;
        return Percentage(wide) > 0 && MemberGroups(id).Contains(wide);
    }

    /// <summary>
    /// Favored means wide, or a member of Group A while Group A has a positive share.
    /// </summary>
    private bool IsConcertFavored(Guid id) =>
        IsConcertWide(id) || (_settings.GroupAPercentage > 0 && MemberGroups(id).Contains(CameraGroup.GroupA));

    /// <summary>
    /// The return to wide takes precedence over phrase-start steering, and both feed the no-revisit
    /// filter. One or zero candidates pass through unchanged.
    /// </summary>
    private List<Guid> ApplyConcertGrammar(List<Guid> ids)
    {
        if (ids.Count <= 1) return ids;

        if (MusicCutPlanner.ShouldReturnToWide(_concertShotsSinceWide, ConcertWideReturnAfterShots))
        {
            List<Guid> wide = ids.Where(IsConcertWide).ToList();
            // With no wide camera among the candidates, the other rules still apply.
            if (wide.Count > 0) return wide;
        }

        if (_concertPhraseStartPending)
        {
            List<Guid> favored = ids.Where(IsConcertFavored).ToList();
            if (favored.Count > 0)
            {
                return MusicCutPlanner.WithoutRecent(favored, _concertRecentPicks, ConcertNoRevisitCuts);
            }
        }

        return MusicCutPlanner.WithoutRecent(ids, _concertRecentPicks, ConcertNoRevisitCuts);
    }

    private void RecordConcertCut(Guid id)
    {
        // With Concert Mode off, the history is wiped, so turning it back on starts fresh.
        if (!ConcertModeEnabled)
        {
            _concertRecentPicks.Clear();
            _concertShotsSinceWide = 0;
            _concertPhraseStartPending = false;
            return;
        }

        _concertRecentPicks.Add(id);
        // Keeps at least one entry. With ConcertNoRevisitCuts 2, the history [A, B] plus C becomes
        // [B, C].
        int keep = Math.Max(ConcertNoRevisitCuts, 1);
        if (_concertRecentPicks.Count > keep)
        {
            _concertRecentPicks.RemoveRange(0, _concertRecentPicks.Count - keep);
        }
        // A wide shot resets the count; any other shot adds one.
        _concertShotsSinceWide = IsConcertWide(id) ? 0 : _concertShotsSinceWide + 1;
        // Any recorded cut uses up the phrase-start steering.
        _concertPhraseStartPending = false;
    }

    /// <summary>Concert Mode's longest-shot rule: once the current shot has held for the host's maximum (or the max interval), cut if another camera is available.</summary>
    private void EnforceConcertMaxHold()
    {
        if (_lastCameraSwitchAt is not double last) return;
        // The host's cap wins. Otherwise the max-interval setting is used, so "30" gives 30s and
        // Manual or Random gives no cap.
        double? maximum = Inputs.ConcertMaxHoldSeconds?.Invoke() ?? IntervalToSeconds(_settings.MaxIntervalRawValue);
        if (maximum is not double cap || cap <= 0 || Now - last < cap) return;
        // With no other camera available, the shot keeps holding past the cap.
        if (!GetAvailableCameraSourceIds().Any(id => id != CurrentSourceId)) return;
        _pendingCutReasonText = "music awareness reached the longest shot for this song";
        // Goes through PerformSwitch, so the talker, dwell and motion holds still apply.
        PerformSwitch();
    }

    /// <summary>
    /// A beat-driven Concert Mode cut. A phrase start may steer the pick toward a favored
    /// (wide or Group A) shot, dropping a staged on-deck camera that isn't one.
    /// </summary>
    public void TriggerConcertSwitch(bool phraseStart = false)
    {
        if (!IsRunning || IsPaused || !ConcertModeEnabled) return;

        // The reason depends on whether this is a phrase start, and otherwise on whether Speech
        // Pause is enabled.
        _pendingCutReasonText = phraseStart
            ? "music awareness opened the new phrase"
            : _settings.SpeechPauseEnabled
                ? "concert mode followed the lead singer audio"
                : "concert mode fired a beat-aligned cut";

        if (phraseStart && MusicCutPlanner.SteerPhraseStart(ConcertPhraseStartBias, _random.NextUnit()))
        {
            _concertPhraseStartPending = true;
            // A staged camera that isn't favored is dropped, so PerformSwitch makes a fresh pick
            // through the steered grammar.
            if (NextSourceId is Guid onDeck && !IsConcertFavored(onDeck))
            {
                NextSourceId = null;
            }
        }

        PerformSwitch();
        Changed();
    }

    /// <summary>The cameras that may be cut to right now: the configured pool (plus always-available sources) or every source, run through the filter, with fallbacks for static-only or unusable pools.</summary>
    public List<Guid> GetAvailableCameraSourceIds() => GetAvailable(null);

    /// <summary>
    /// widened is the recursive case. When it is given, the list is filtered as-is, with no pool
    /// handling, no diagnostics update and no further widening.
    /// </summary>
    private List<Guid> GetAvailable(List<Guid>? widened)
    {
        // The explicit pool applies only on the top-level call, and only when the settings list
        // one.
        bool usingPool = widened == null && _settings.SourcePool.Count > 0;
        List<Guid> pool = widened != null
            ? new List<Guid>(widened)
            : usingPool
                ? new List<Guid>(_settings.SourcePool)
                : new List<Guid>(Inputs.GetAllSourceIds?.Invoke() ?? Array.Empty<Guid>());

        // Sources the host marks always-available are added to an explicit pool even when not
        // configured.
        if (usingPool && Inputs.IsSourceAlwaysAvailable is { } isAlwaysAvailable)
        {
            IReadOnlyList<Guid> allSources = Inputs.GetAllSourceIds?.Invoke() ?? Array.Empty<Guid>();
            List<Guid> configured = pool.ToList();
            foreach (Guid id in allSources)
            {
                if (!configured.Contains(id) && isAlwaysAvailable(id))
                {
                    pool.Add(id);
                }
            }
        }

        // If no pool member is live and the host lists any sources, the pool is replaced by every
        // listed source; the filter below still rejects non-live ones. This is logged only when
        // the pool size changes.
        if (usingPool && Inputs.IsLiveSourceId is { } isLiveSource && !pool.Any(isLiveSource))
        {
            IReadOnlyList<Guid> liveSources = Inputs.GetAllSourceIds?.Invoke() ?? Array.Empty<Guid>();
            if (liveSources.Count > 0)
            {
                if (_lastStalePoolFallbackCount != pool.Count)
                {
                    Log($"filter: explicit pool of {pool.Count} has no live camera — falling back to {liveSources.Count} live source(s) so the engine can recover");
                    _lastStalePoolFallbackCount = pool.Count;
                }
                pool = new List<Guid>(liveSources);
            }
        }
        else
        {
            // Cleared whenever the stale-pool case doesn't apply, including when no explicit pool
            // is in use.
            _lastStalePoolFallbackCount = null;
        }

        // Fresh diagnostics on each call; PassesFilter fills in the counters and per-source
        // reasons.
        FilterDiagnostics diag = new() { TotalConsidered = pool.Count };
        List<Guid> passed = new();
        foreach (Guid id in pool)
        {
            if (PassesFilter(id, diag))
            {
                passed.Add(id);
            }
        }
        diag.Passed = passed.Count;

        if (widened == null)
        {
            LastFilterDiagnosticsAt = Now;
            // Relies on FilterDiagnostics equality, so the log fires only when the filter result
            // changes.
            if (!diag.Equals(LastFilterDiagnostics))
            {
                LastFilterDiagnostics = diag;
                Log($"filter changed: considered={diag.TotalConsidered} passed={diag.Passed}");
            }
        }

        // With nothing passing, cameras rejected only for static visuals are admitted first. After
        // that, with an explicit pool, live cameras outside it are tried.
        if (passed.Count == 0)
        {
            List<Guid> staticFallback = pool
                .Where(id => diag.RejectionsBySource.TryGetValue(id, out FilterReason reason) && reason.Kind == FilterReasonKind.StaticVisuals)
                .Distinct()
                .ToList();
            if (staticFallback.Count > 0)
            {
                Log($"Pool: all candidates static — admitting {staticFallback.Count} as fallback");
                return staticFallback;
            }

            if (usingPool && Inputs.IsLiveSourceId is { } isLive)
            {
                List<Guid> outside = (Inputs.GetAllSourceIds?.Invoke() ?? Array.Empty<Guid>())
                    .Where(id => !pool.Contains(id) && isLive(id))
                    .ToList();
                if (outside.Count > 0)
                {
                    // The inner call treats the outside list as its whole pool, so no further
                    // widening happens and the diagnostics keep the pool's own result.
                    List<Guid> widenedAvailable = GetAvailable(outside);
                    if (widenedAvailable.Count > 0)
                    {
                        if (_lastWidenedPoolCount != widenedAvailable.Count)
                        {
                            Log($"filter: explicit pool has no usable camera — widening to {widenedAvailable.Count} live camera(s) outside it");
                            _lastWidenedPoolCount = widenedAvailable.Count;
                        }
                        return widenedAvailable;
                    }
                }
            }
        }

        // The pool alone has usable cameras again, so the widening flag and the outside-pool
        // report are cleared.
        if (widened == null && passed.Count > 0 && _lastWidenedPoolCount.HasValue)
        {
            Log("filter: explicit pool usable again — no longer widening");
            _lastWidenedPoolCount = null;
        }

        return passed;
    }

    /// <summary>
    /// The per-source eligibility checks. Low FPS is paced: a below-minimum reading bumps the
    /// source's streak at most once per <see cref="AutoSwitcherTimings.LowFpsStreakBumpSeconds"/>
    /// window, and reaching <see cref="AutoSwitcherTimings.LowFpsStreakThreshold"/> holds the
    /// camera. A held camera is released only after
    /// <see cref="AutoSwitcherInputs.LowFpsRecoverySeconds"/> of above-minimum readings, unless
    /// the minimum has since dropped below the one it was held at.
    /// </summary>
    private bool PassesFilter(Guid sourceId, FilterDiagnostics diag)
    {
        // Checks run in order: live, group assigned, PTZ hover, reach scan, muted, recording, host
        // availability, then FPS. The first failure is recorded in the diagnostics and ends the
        // check.
        if (Inputs.IsLiveSourceId is { } isLive && !isLive(sourceId))
        {
            diag.RejectedStale++;
            diag.RejectionsBySource[sourceId] = FilterReason.Stale;
            return false;
        }

        // Only the primary group is checked. A source whose primary group is unassigned is
        // rejected here even if the host reports extra memberships.
        if (!GroupFor(sourceId).IsAssigned())
        {
            diag.RejectedUnassigned++;
            diag.RejectionsBySource[sourceId] = FilterReason.Unassigned;
            return false;
        }

        // The camera on program stays eligible while hovered, so hovering doesn't knock it off
        // air.
        if (sourceId != CurrentSourceId && Inputs.IsSourceUnderPtzHover is { } isHovering && isHovering(sourceId))
        {
            diag.RejectedPtzHover++;
            diag.RejectionsBySource[sourceId] = FilterReason.PtzHover;
            return false;
        }

        // A reach scan records a per-source reason but increments no counter.
        if (Inputs.IsSourceReachScanning is { } isScanning && isScanning(sourceId))
        {
            diag.RejectionsBySource[sourceId] = FilterReason.ReachScan;
            return false;
        }

        if (Inputs.IsSourceMuted is { } isMuted && isMuted(sourceId))
        {
            diag.RejectedMuted++;
            diag.RejectionsBySource[sourceId] = FilterReason.Muted;
            return false;
        }

        // Requires recording only for sources whose primary group is C or D.
        if (RequireRecordingForGroupCD && Inputs.IsSourceRecording is { } isRecording && !isRecording(sourceId))
        {
            CameraGroup group = GroupFor(sourceId);
            if (group is CameraGroup.GroupC or CameraGroup.GroupD)
            {
                diag.RejectedNoFrames++;
                diag.RejectionsBySource[sourceId] = FilterReason.RecordingRequired(group.Letter());
                return false;
            }
        }

        // Always-available sources still fail on any reason the host reports. Their counters only
        // distinguish dark feeds and empty zones from everything else.
        if (Inputs.IsSourceAlwaysAvailable?.Invoke(sourceId) ?? false)
        {
            if (Inputs.IsSourceAvailable?.Invoke(sourceId) is FilterReason alwaysReason)
            {
                switch (alwaysReason.Kind)
                {
                    case FilterReasonKind.DarkFeed:
                        diag.RejectedDarkFeed++;
                        break;
                    case FilterReasonKind.EmptyZone:
                        diag.RejectedEmptyZone++;
                        break;
                    default:
                        diag.RejectedNoFrames++;
                        break;
                }
                diag.RejectionsBySource[sourceId] = alwaysReason;
                return false;
            }
        }
        else if (Inputs.IsSourceAvailable?.Invoke(sourceId) is FilterReason reason)
        {
            switch (reason.Kind)
            {
                case FilterReasonKind.EmptyZone:
                    diag.RejectedEmptyZone++;
                    break;
                case FilterReasonKind.NoFrames:
                    diag.RejectedNoFrames++;
                    break;
                case FilterReasonKind.CompanionNotShooting:
                    diag.RejectedNoFrames++;
                    break;
                case FilterReasonKind.DarkFeed:
                    diag.RejectedDarkFeed++;
                    break;
                case FilterReasonKind.GraphicContent:
                    diag.RejectedGraphicContent++;
                    break;
                default:
                    diag.RejectedNoFrames++;
                    break;
            }
            diag.RejectionsBySource[sourceId] = reason;
            return false;
        }

        // The FPS check is reached only after the host's availability check passes. The per-source
        // minimum overrides the app-wide one.
        double minimumFps = Inputs.MinimumFpsForSource?.Invoke(sourceId) ?? MinimumFps;
        if (Inputs.GetFps?.Invoke(sourceId) is double fps && fps < minimumFps)
        {
            // With a 2s bump window, readings at 9.7 and 9.9 both fall in window 4 and bump once;
            // a reading at 10.1 falls in window 5 and bumps again.
            long bumpWindow = (long)Math.Floor(Now / Timings.LowFpsStreakBumpSeconds);
            int streak = _lowFpsStreak.TryGetValue(sourceId, out int previous) ? previous : 0;
            if (!_lowFpsStreakLastBump.TryGetValue(sourceId, out long lastBump) || lastBump != bumpWindow)
            {
                streak++;
                _lowFpsStreak[sourceId] = streak;
                _lowFpsStreakLastBump[sourceId] = bumpWindow;
            }
            // A low reading restarts recovery for a held source.
            _lowFpsRecoveringSince.Remove(sourceId);

            // Once held, the camera stays rejected on every low reading, whatever the streak.
            if (streak >= Timings.LowFpsStreakThreshold || _lowFpsHeld.Contains(sourceId))
            {
                _lowFpsHeld.Add(sourceId);
                _lowFpsHeldAtMinimum[sourceId] = minimumFps;
                diag.RejectedLowFps++;
                diag.RejectionsBySource[sourceId] = FilterReason.LowFps;
                return false;
            }
            // Below the threshold, a low-FPS camera still passes.
            return true;
        }

        // A single good reading clears the streak completely.
        if (_lowFpsStreak.Remove(sourceId))
        {
            _lowFpsStreakLastBump.Remove(sourceId);
        }

        if (_lowFpsHeld.Contains(sourceId))
        {
            double now = Now;
            double recoveringSince = _lowFpsRecoveringSince.TryGetValue(sourceId, out double since) ? since : now;
            _lowFpsRecoveringSince[sourceId] = recoveringSince;
            double heldAtMinimum = _lowFpsHeldAtMinimum.TryGetValue(sourceId, out double heldAt) ? heldAt : minimumFps;
            // Held at 24 with a 3s recovery, a run of good readings that starts at 50.0 passes
            // from 53.0. If the minimum drops to 20, the hold is released at once. With no
            // recovery callback the time is 0, so the first good reading releases it.
            if (minimumFps >= heldAtMinimum && now - recoveringSince < (Inputs.LowFpsRecoverySeconds?.Invoke() ?? 0.0))
            {
                diag.RejectedLowFps++;
                diag.RejectionsBySource[sourceId] = FilterReason.LowFpsRecovering;
                return false;
            }
            _lowFpsHeld.Remove(sourceId);
            _lowFpsRecoveringSince.Remove(sourceId);
            _lowFpsHeldAtMinimum.Remove(sourceId);
        }

        return true;
    }

    public void UpdateSettings(AutoSwitcherOverlaySettings newSettings)
    {
        // An interval change restarts the countdown below. Otherwise the running countdown
        // continues.
        bool intervalChanged = newSettings.IntervalRawValue != _settings.IntervalRawValue;
        // Changing the mode or any group percentage invalidates the targeted tally.
        bool mixChanged = newSettings.RandomModeType != _settings.RandomModeType
            || newSettings.GroupAPercentage != _settings.GroupAPercentage
            || newSettings.GroupBPercentage != _settings.GroupBPercentage
            || newSettings.GroupCPercentage != _settings.GroupCPercentage
            || newSettings.GroupDPercentage != _settings.GroupDPercentage;

        _settings = AutoSwitcherSettingsOps.Clone(newSettings);
        if (mixChanged)
        {
            _targetedCounts.Clear();
        }

        // If the current source's group now has 0% while others are weighted, it is replaced
        // immediately. If no replacement exists, the grace period starts.
        if (CurrentSourceId is Guid current)
        {
            int currentPercentage = Percentage(GroupInEffect(current));
            int totalPercentage = AutoSwitcherSettingsOps.TotalGroupPercentage(_settings);
            if (currentPercentage == 0 && totalPercentage > 0)
            {
                List<Guid> available = GetAvailableCameraSourceIds();
                if (SelectNextSourceId(available, current) is Guid replacement)
                {
                    CurrentSourceId = replacement;
                    CommitCurrentSourceReason(replacement, available);
                    RecordSuccessfulCut();
                    ClearFallbackGrace();
                    Inputs.OnSourceChanged?.Invoke(replacement, false);
                }
                else
                {
                    ClearOnDeckReason(NoOnDeckReason(available, current));
                    RequestFallbackWithGrace();
                }
            }
        }

        // Running with nothing on program: try to pick a first camera, or advance the grace.
        if (!CurrentSourceId.HasValue && IsRunning)
        {
            List<Guid> available = GetAvailableCameraSourceIds();
            if (SelectNextSourceId(available, null) is Guid first)
            {
                CurrentSourceId = first;
                CommitCurrentSourceReason(first, available);
                RecordSuccessfulCut();
                ClearFallbackGrace();
                Inputs.OnSourceChanged?.Invoke(first, false);
            }
            else
            {
                RequestFallbackWithGrace();
            }
        }

        if (IsRunning && !IsPaused)
        {
            // Only the on-deck pick is refreshed when the interval is unchanged, so a change to
            // group mix doesn't reset an active countdown.
            if (intervalChanged) UpdateTimer();
            else UpdateNextSourceOnDeck();
        }
        Changed();
    }

    /// <summary>
    /// Meant to be called repeatedly. The first call starts the grace clock, and a later call fires
    /// fallback once the grace has elapsed. With 5s grace starting at 10.0, a call at 14.0 does
    /// nothing and one at 15.0 fires.
    /// </summary>
    private void RequestFallbackWithGrace()
    {
        if (FallbackTriggered) return;

        double now = Now;
        if (!NoCandidateSince.HasValue)
        {
            NoCandidateSince = now;
            // The logged grace is truncated to whole seconds.
            Log($"No eligible camera — starting {(int)NoCandidateGracePeriod}s grace period before fallback");
            return;
        }
        if (now - NoCandidateSince.Value >= NoCandidateGracePeriod)
        {
            Log($"No eligible camera for {(int)NoCandidateGracePeriod}s — firing fallback (audio continues)");
            EnterFallback();
        }
    }

    /// <summary>
    /// Clears program and deck, and hands the output to the host's fallback.
    /// </summary>
    private void EnterFallback()
    {
        CurrentSourceId = null;
        NextSourceId = null;
        WaitingForMoreCameras = false;
        CountdownSeconds = 0;
        FallbackTriggered = true;
        Inputs.OnFallbackNeeded?.Invoke();
    }

    /// <summary>
    /// Clearing a fallback that had fired starts the warmup, so the first recovered shot isn't cut
    /// away at once. A grace period that never fired is simply cleared.
    /// </summary>
    private void ClearFallbackGrace()
    {
        if (FallbackTriggered && _settings.FallbackWarmupSeconds > 0)
        {
            _fallbackResumeWarmupUntil = Now + _settings.FallbackWarmupSeconds;
        }
        if (FallbackTriggered)
        {
            LastFallbackResumeAt = Now;
        }
        if (NoCandidateSince.HasValue || FallbackTriggered)
        {
            NoCandidateSince = null;
            FallbackTriggered = false;
        }
    }

    /// <summary>
    /// Auto-drop wins first. Concert Mode always wants fast ticks. Face-aware switching wants them
    /// only while the host reports a recently occupied zone.
    /// </summary>
    private bool ShouldRunFastTick()
    {
        if (AutoDropAfterSeconds > 0 && _lastTierChangeAt is double changedAt && Now - changedAt >= AutoDropAfterSeconds)
        {
            return false;
        }
        if (ConcertModeEnabled) return true;
        if (_settings.FaceAwareSwitchingEnabled)
        {
            return Inputs.AnyZoneRecentlyOccupied?.Invoke() ?? false;
        }
        return false;
    }

    private void ObserveCurrentTierForAutoDrop()
    {
        // With nothing on program or no tier callback, the default tier is observed, so a change
        // to or from it still restarts the auto-drop clock.
        ZoneTier tier = CurrentSourceId is Guid current && Inputs.ZoneTier is { } getTier
            ? getTier(current)
            : default;
        if (_lastObservedCurrentTier != tier)
        {
            _lastObservedCurrentTier = tier;
            _lastTierChangeAt = Now;
        }
    }

    /// <summary>
    /// Does nothing if already running. A kept current source resumes as-is. Otherwise the first
    /// pick counts toward the targeted tally, and an empty list fires fallback at once with no
    /// grace period.
    /// </summary>
    public void Start()
    {
        if (IsRunning) return;

        IsRunning = true;
        IsPaused = false;
        if (!CurrentSourceId.HasValue)
        {
            List<Guid> available = GetAvailableCameraSourceIds();
            CurrentSourceId = SelectNextSourceId(available, null);
            if (CurrentSourceId is Guid first)
            {
                RecordTargetedGroupSelection(first);
                RecordSuccessfulCut();
                // Cleared directly rather than through ClearFallbackGrace, so a first pick starts
                // no warmup.
                FallbackTriggered = false;
                CommitCurrentSourceReason(first, available);
                Inputs.OnSourceChanged?.Invoke(first, false);
            }
            else
            {
                Log("start() — no eligible source; firing fallback");
                FallbackTriggered = true;
                Inputs.OnFallbackNeeded?.Invoke();
            }
        }
        UpdateTimer();
        Changed();
    }

    /// <summary>
    /// CurrentSourceId is kept, so a later Start continues on the same camera. The targeted tally
    /// and any parked or deferred cut are discarded.
    /// </summary>
    public void Stop()
    {
        IsRunning = false;
        IsPaused = false;
        _timer?.Stop();
        CountdownSeconds = 0;
        _targetedCounts.Clear();
        HoldingForMotionReady = false;
        _pendingBypassFps = false;
        _prePositionFired = false;
        _deferredCutTarget = null;
        _deferredCutTier = ZoneTier.Unknown;
        Changed();
    }

    /// <summary>
    /// Tick returns early while paused, and the countdown reads 0.
    /// </summary>
    public void Pause()
    {
        IsPaused = true;
        _timer?.Stop();
        CountdownSeconds = 0;
        Changed();
    }

    /// <summary>
    /// Stamps the resume time for the emergency-cut grace, then starts a full new countdown rather
    /// than continuing the old one.
    /// </summary>
    public void Resume()
    {
        IsPaused = false;
        _resumeTime = Now;
        UpdateTimer();
        Changed();
    }

    /// <summary>
    /// Restarts the countdown cycle: stops the timer, refreshes the deck, computes a new countdown
    /// and restarts the timer from sub-tick zero.
    /// </summary>
    private void UpdateTimer()
    {
        _timer?.Stop();
        UpdateNextSourceOnDeck();

        if (!IsRunning || IsPaused)
        {
            CountdownSeconds = 0;
            return;
        }

        // Rounded up to whole seconds, so 7.2s becomes 8. Manual, or nothing on program, leaves 0.
        CountdownSeconds = _settings.IntervalRawValue != "Manual" && CurrentSourceId.HasValue
            ? (int)Math.Ceiling(CalculateSwitchInterval())
            : 0;
        _subTickCounter = 0;

        if (_timers != null)
        {
            // The timer calls Tick on every period.
            _timer ??= _timers.Create(Tick);
            TimeSpan period = TimeSpan.FromSeconds(_baseTickSeconds);
            _timer.Start(period, period);
        }
    }

    /// <summary>Calculates the number of seconds before the next switch:
    /// 1. Not in random mode → the interval setting (fallback 5s); Manual is handled by the caller.
    /// 2. Legacy → a dice roll between min and max.
    /// 3. Targeted Group Mix → placed between min and max by the current group's percentage.
    /// 4. Otherwise → the same placement plus a small jitter.</summary>
    private double CalculateSwitchInterval()
    {
        // Unparseable or Manual values fall back to 5s for the minimum and 30s for the maximum.
        double minimumSeconds = IntervalToSeconds(_settings.IntervalRawValue) ?? 5.0;
        double maximumSeconds = IntervalToSeconds(_settings.MaxIntervalRawValue) ?? 30.0;

        if (!_settings.IsRandomMode) return minimumSeconds;

        // The order is normalised, so a minimum set above the maximum still gives a valid range.
        double low = Math.Min(minimumSeconds, maximumSeconds);
        double high = Math.Max(minimumSeconds, maximumSeconds);

        double willwait;

        if (_settings.RandomModeType == "Legacy")
        {
            willwait = _random.NextDouble(low, high);
        }
        else if (_settings.RandomModeType == "Targeted Group Mix")
        {
            // Dwell rides the current source's group percentage — high-% groups hold longer.
            int percent = Math.Clamp(CurrentSourceGroupPercentage(), 0, 100);
            // With 5 to 30 seconds and a 60% group, the wait is 5 + 25·0.6 = 20s.
            willwait = low + (high - low) * percent / 100.0;
        }
        else
        {
            // The current source's group percentage sets the median dwell; the jitter is 10% of
            // the span, at least half a second, clamped to the range.
            int percent = Math.Clamp(CurrentSourceGroupPercentage(), 0, 100);
            // With 5 to 30 seconds and 60%, the median is 20. Jitter is max(0.5, 2.5) = 2.5, so
            // the result falls within 17.5 to 22.5, clamped to the range.
            double median = low + (high - low) * percent / 100.0;
            double jitter = Math.Max(0.5, (high - low) * 0.1);
            willwait = Math.Min(high, Math.Max(low, median + _random.NextDouble(-jitter, jitter)));
        }

        Log($"Random duration calc: min={low}, max={high}, final={willwait}");

        return willwait;
    }

    /// <summary>The group percentage of the source currently on program (100 when there is none).</summary>
    private int CurrentSourceGroupPercentage()
    {
        // With nothing on program, 100 places the interval at the high end.
        if (CurrentSourceId is not { } currentId) return 100;
        return Percentage(GroupInEffect(currentId));
    }

    /// <summary>Called every <see cref="BaseTickSeconds"/>. Sub-ticks only refresh the on-deck pick and face-aware handoffs when the fast tick is needed; the countdown, emergency cuts, Speech Pause, and fallback logic run once per logical second.</summary>
    public void Tick()
    {
        // A paused engine does nothing on a tick and raises no StateChanged.
        if (IsPaused) return;
        TickBody();
        Changed();
    }

    private void TickBody()
    {
        _subTickCounter++;
        bool logicalSecond = _subTickCounter % _logicalSecondTicks == 0;
        ObserveCurrentTierForAutoDrop();
        // Checked on every tick so a dwell-blocked cut fires within one tick of the window
        // closing.
        FireDeferredCutIfReady();

        if (!logicalSecond)
        {
            // Sub-ticks only restage the deck and check face-aware handoffs, and only when a fast
            // tick is wanted.
            if (!ShouldRunFastTick()) return;

            List<Guid> fastAvailable = GetAvailableCameraSourceIds();
            if (fastAvailable.Any(i => i != CurrentSourceId))
            {
                // The deck is restaged only when the staged camera is missing, on program, or no
                // longer eligible.
                bool onDeckValid = NextSourceId is Guid fastDeck && fastDeck != CurrentSourceId && fastAvailable.Contains(fastDeck);
                if (!onDeckValid)
                {
                    Guid? fastNext = SelectNextSourceId(fastAvailable, CurrentSourceId);
                    SetOnDeck(fastNext, fastAvailable, CurrentSourceId);
                }
            }
            EvaluateFaceAwareHandoff(fastAvailable);
            return;
        }

        if (CurrentSourceId is Guid currentId)
        {
            string name = Inputs.GetSourceName?.Invoke(currentId) ?? "Unknown";
            // The host is rejecting the camera on program, so it is cut away at once, bypassing
            // dwell. If no other camera was taken, the rest of the second's work still runs.
            if (Inputs.IsSourceAvailable?.Invoke(currentId) is FilterReason rejection)
            {
                Log($"Emergency cut: live camera [{name}] rejected ({rejection.LogSuffix})");
                _pendingCutReasonText = name + " was taken off air: " + rejection.LogSuffix;
                Guid? beforeRejection = CurrentSourceId;
                PerformSwitch(bypassDwell: true);
                if (CurrentSourceId != beforeRejection) return;
            }

            double now = Now;
            // The low-FPS emergency cut waits out the grace after a resume or after any cut
            // attempt, since LastSwitchTime is stamped even when no camera changes.
            bool withinResumeGrace = _resumeTime is double resumedAt && now - resumedAt < SwitchGracePeriod;
            bool withinSwitchGrace = LastSwitchTime is double switchedAt && now - switchedAt < SwitchGracePeriod;
            if (!withinResumeGrace && !withinSwitchGrace)
            {
                double minimumFps = Inputs.MinimumFpsForSource?.Invoke(currentId) ?? MinimumFps;
                // There must be an alternative whose FPS reading meets its own minimum. A source
                // with no reading counts as 0 and doesn't qualify.
                bool healthyAlternative = GetAvailableCameraSourceIds().Any(id =>
                    id != currentId && (Inputs.GetFps?.Invoke(id) ?? 0.0) >= (Inputs.MinimumFpsForSource?.Invoke(id) ?? MinimumFps));
                if (Inputs.GetFps?.Invoke(currentId) is double fps && fps < minimumFps && healthyAlternative)
                {
                    Log($"Emergency cut: live camera [{name}] at {(int)fps} fps, under the {(int)minimumFps} fps minimum");
                    _pendingCutReasonText = $"{name} dropped to {(int)fps} fps, under the {(int)minimumFps} fps minimum";
                    Guid? beforeLowFps = CurrentSourceId;
                    // Dwell isn't bypassed, so inside the window this becomes a deferred cut.
                    PerformSwitch();
                    if (CurrentSourceId != beforeLowFps) return;
                }
            }
        }

        if (TalkerHoldSourceId is Guid held && held == CurrentSourceId)
        {
            // A talker hold keeps the countdown at 1 or more and skips all the logic below.
            CountdownSeconds = Math.Max(CountdownSeconds, 1);
            return;
        }

        double? audioLevel = Inputs.GetAudioLevel?.Invoke();
        if (_settings.SpeechPauseEnabled && audioLevel is double rawLevel)
        {
            float level = (float)rawLevel;
            float threshold = (float)_settings.SpeechPauseThreshold;
            // During the cooldown after a silence cut, the silence counter stays reset and
            // disarmed.
            bool cooledDown = LastSilenceSwitchTime is not double lastSilence || Now - lastSilence >= _settings.SpeechPauseCooldown;
            if (!cooledDown)
            {
                _silenceSeconds = 0;
                _speechPauseArmed = false;
            }
            else if (!_speechPauseArmed)
            {
                if (level >= threshold)
                {
                    _speechPauseArmed = true;
                    _silenceSeconds = 0;
                }
            }
            else if (level < threshold)
            {
                // With a 2s SpeechPauseDuration and 1s logical seconds, the second quiet second
                // after arming triggers the cut.
                _silenceSeconds += Timings.LogicalSecondSeconds;
                if (_silenceSeconds >= _settings.SpeechPauseDuration)
                {
                    _silenceSeconds = 0;
                    _speechPauseArmed = false;
                    LastSilenceSwitchTime = Now;
                    _pendingCutReasonText = "a speaker gap in speech was detected before the countdown ended";
                    // The silence cut goes through PerformSwitch, so minimum dwell can still defer
                    // it.
                    PerformSwitch();
                    return;
                }
            }
            else
            {
                // Any loud second while armed resets the quiet count.
                _silenceSeconds = 0;
            }
        }

        List<Guid> available = GetAvailableCameraSourceIds();
        bool currentEligible = CurrentSourceId is Guid liveId && available.Contains(liveId);
        // A current source whose group now has 0% is treated as ineligible, just like one the
        // filter rejected.
        if (CurrentSourceId is Guid weightedId && Percentage(GroupInEffect(weightedId)) == 0)
        {
            currentEligible = false;
        }

        if (CurrentSourceId is Guid staleId && !currentEligible)
        {
            // An ineligible current source is replaced at once. If no replacement exists, the
            // grace period advances.
            if (SelectNextSourceId(available, staleId) is Guid replacement)
            {
                CurrentSourceId = replacement;
                CommitCurrentSourceReason(replacement, available);
                RecordSuccessfulCut();
                ClearFallbackGrace();
                Inputs.OnSourceChanged?.Invoke(replacement, false);
                UpdateTimer();
                return;
            }
            ClearOnDeckReason(NoOnDeckReason(available, staleId));
            RequestFallbackWithGrace();
        }

        if (!CurrentSourceId.HasValue)
        {
            // Recovery with nothing on program: pick a camera and restart the countdown.
            if (available.Count > 0 && SelectNextSourceId(available, null) is Guid recovered)
            {
                CurrentSourceId = recovered;
                CommitCurrentSourceReason(recovered, available);
                ClearFallbackGrace();
                Inputs.OnSourceChanged?.Invoke(recovered, false);
                UpdateTimer();
                return;
            }
            RequestFallbackWithGrace();
        }
        else if (currentEligible)
        {
            // An eligible current source ends any grace period in progress.
            ClearFallbackGrace();
        }

        bool hasAlternative = available.Any(i => i != CurrentSourceId);
        bool onlyCurrent = CurrentSourceId is Guid soleId && available.Count == 1 && available.Contains(soleId);
        bool waiting = onlyCurrent && !hasAlternative;
        if (waiting != WaitingForMoreCameras)
        {
            WaitingForMoreCameras = waiting;
        }

        // The deck is restaged only when the current pick is invalid and an alternative exists.
        // Otherwise the empty-deck reason is shown.
        if (hasAlternative)
        {
            bool deckValid = NextSourceId is Guid deck && deck != CurrentSourceId && available.Contains(deck);
            if (!deckValid)
            {
                Guid? next = SelectNextSourceId(available, CurrentSourceId);
                SetOnDeck(next, available, CurrentSourceId);
            }
        }
        else
        {
            ClearOnDeckReason(NoOnDeckReason(available, CurrentSourceId));
        }

        EvaluateFaceAwareHandoff(available);

        bool manual = _settings.IntervalRawValue == "Manual";
        // In Concert Mode there is no countdown; beats drive cuts through TriggerConcertSwitch,
        // and only the maximum hold is enforced here.
        if (!manual && CurrentSourceId.HasValue && ConcertModeEnabled)
        {
            EnforceConcertMaxHold();
        }
        if (manual || !CurrentSourceId.HasValue || ConcertModeEnabled) return;

        if (_settings.SpeechPauseEnabled && LastSilenceSwitchTime is double silencedAt && Now - silencedAt < _settings.SpeechPauseCooldown)
        {
            double remaining = _settings.SpeechPauseCooldown - (Now - silencedAt);
            CountdownSeconds = Math.Max(CountdownSeconds, (int)Math.Ceiling(remaining));
            return;
        }

        if (CountdownSeconds > 1)
        {
            CountdownSeconds -= 1;
            // Pre-positioning fires once per countdown, as soon as the countdown is at or under
            // the lead time. With a lead of 2, it fires when the countdown drops from 3 to 2.
            if (!_prePositionFired && NextSourceId is Guid upcoming)
            {
                int leadSeconds = Inputs.GetPreRollSeconds?.Invoke(upcoming) ?? Timings.PrePositionLeadSeconds;
                if (CountdownSeconds <= leadSeconds)
                {
                    _prePositionFired = true;
                    Inputs.PrepareSourceForSwitch?.Invoke(upcoming);
                }
            }
            return;
        }

        // If the current camera is still moving, the due cut waits and is tried again on the next
        // logical second.
        if (CurrentSourceId is Guid movingId && (Inputs.IsSourceMidMotion?.Invoke(movingId) ?? false)) return;

        GapDecision decision = SpeechGapDecision(audioLevel);
        // Speech Pause may hold the due cut while the speaker is talking.
        if (decision.Kind == GapKind.Hold) return;

        _pendingCutReasonText = decision.Kind == GapKind.Release ? decision.Reason : "the countdown ended";
        ClearSpeechGapHold();
        // A countdown-driven cut bypasses the minimum dwell.
        PerformSwitch(bypassDwell: true);
    }

    /// <summary>Speech Pause's deferral of a due cut: hold while the speaker is talking, and release on a pause, a finished sentence, or the wait limit.</summary>
    private GapDecision SpeechGapDecision(double? audioLevel)
    {
        // A one-shot bypass set by ApplyHandoff, so a staged handoff isn't delayed by speech.
        if (_bypassSpeechGapOnce)
        {
            _bypassSpeechGapOnce = false;
            ClearSpeechGapHold();
            return new GapDecision(GapKind.NotHolding);
        }

        // Disabled, or no audio reading: the cut proceeds without a hold.
        if (!_settings.SpeechPauseEnabled || !_settings.SpeechPauseDeferEnabled || audioLevel is not double rawLevel)
        {
            ClearSpeechGapHold();
            return new GapDecision(GapKind.NotHolding);
        }

        float level = (float)rawLevel;
        float threshold = (float)_settings.SpeechPauseThreshold;
        double now = Now;

        if (_deferredCutSince is not double since)
        {
            // A hold starts only if the speaker is loud right now; a quiet moment lets the cut
            // through at once.
            if (level < threshold) return new GapDecision(GapKind.NotHolding);
            _deferredCutSince = now;
            _deferredCutQuietSeconds = 0;
            return new GapDecision(GapKind.Hold);
        }

        // With a max wait of 8s and a hold starting at 100, the cut is released at 108 regardless
        // of speech.
        if (now - since >= _settings.SpeechPauseDeferMaxWait)
        {
            return new GapDecision(GapKind.Release, "no pause came within the wait limit, so the cut went ahead");
        }

        // Released when a speech segment has ended after the hold began.
        if (_settings.SpeechPauseDeferSentenceEnd && Inputs.GetLastSpeechSegmentEnd?.Invoke() is double segmentEnd && segmentEnd > since)
        {
            return new GapDecision(GapKind.Release, "the speaker finished a sentence");
        }

        if (level < threshold)
        {
            // With a 1.5s gap and 1s logical seconds, the second consecutive quiet second releases
            // the cut.
            _deferredCutQuietSeconds += Timings.LogicalSecondSeconds;
            if (_deferredCutQuietSeconds >= _settings.SpeechPauseDeferGap)
            {
                return new GapDecision(GapKind.Release, "the speaker paused");
            }
        }
        else
        {
            _deferredCutQuietSeconds = 0;
        }

        return new GapDecision(GapKind.Hold);
    }

    private void ClearSpeechGapHold()
    {
        _deferredCutSince = null;
        _deferredCutQuietSeconds = 0;
    }

    private double CooldownForCut(Guid to)
    {
        // Without tier data, the base cooldown is used. With HandoffCooldown 2, a Face target
        // gives 3s, Person 2s, and Motion or Empty 1s.
        if (Inputs.ZoneTier == null) return HandoffCooldown;
        return Inputs.ZoneTier(to) switch
        {
            ZoneTier.Face => HandoffCooldown * 1.5,
            ZoneTier.Person => HandoffCooldown,
            ZoneTier.Motion => HandoffCooldown * 0.5,
            ZoneTier.Empty => HandoffCooldown * 0.5,
            _ => HandoffCooldown,
        };
    }

    /// <summary>
    /// True when the last cut was made while a face was available elsewhere, and the current shot
    /// still sits in a tier Zone Mix weights. Zone Mix chose it over the face, so handoffs leave it
    /// alone.
    /// </summary>
    private bool IsOnIntentionalZoneMixShot =>
        _lastCutHadFaceAvailable
        && Inputs.ZoneTier is { } getTier
        && CurrentSourceId is Guid current
        && ZoneMixWeight(getTier(current)) > 0;

    private void EvaluateFaceAwareHandoff(IReadOnlyList<Guid> availableIds)
    {
        // Runs on fast sub-ticks and on logical seconds. It does nothing when face-aware switching
        // is off, nothing is on program, or the engine is paused.
        if (!_settings.FaceAwareSwitchingEnabled || CurrentSourceId is not Guid currentId || IsPaused) return;

        double now = Now;
        // The cooldown comes from the previous handoff target's tier.
        if (LastHandoffTime is double lastHandoff && now - lastHandoff < _lastHandoffEffectiveCooldown) return;

        // The fresh-face stage is skipped inside the dwell window and on a deliberate Zone Mix
        // shot.
        if (!WithinDwellWindow() && !IsOnIntentionalZoneMixShot)
        {
            Guid? freshest = null;
            double freshestAt = double.NegativeInfinity;
            foreach (Guid id in availableIds)
            {
                if (id == currentId) continue;
                if (Inputs.HasFrontFacingFace?.Invoke(id) != true) continue;
                // A camera needs a front-facing face and an occupancy time to be a candidate.
                if (Inputs.ZoneOccupiedAt?.Invoke(id) is not double occupiedAt) continue;

                double age = now - occupiedAt;
                double dwell = Inputs.HandoffDwellForSource?.Invoke(id) ?? 1.0;
                double freshness = Inputs.HandoffFreshnessForSource?.Invoke(id) ?? 6.0;
                // With the defaults, occupancy must be between 1s and 6s old. Occupancy 3s old
                // qualifies, 0.5s is too new, and 7s is stale.
                if (age < dwell || age > freshness) continue;

                // Among qualifying cameras, the most recent occupancy wins.
                if (!freshest.HasValue || occupiedAt > freshestAt)
                {
                    freshest = id;
                    freshestAt = occupiedAt;
                }
            }

            if (freshest is Guid faceTarget)
            {
                ApplyHandoff(faceTarget, "Zone Awareness saw a fresh face there, so it preempted the normal countdown", now);
                return;
            }
        }

        // The second stage stages a camera whose tier carries a higher Zone Mix weight. Unlike the
        // fresh-face stage, it doesn't check the dwell window.
        if (Inputs.ZoneTier is not { } getTier) return;

        int currentWeight = ZoneMixWeight(getTier(currentId));
        if (IsOnIntentionalZoneMixShot) return;

        List<(Guid Id, int Weight)> stronger = new();
        foreach (Guid id in availableIds)
        {
            if (id == currentId) continue;
            int weight = ZoneMixWeight(getTier(id));
            // Only strictly stronger, positively weighted tiers qualify, and a random camera among
            // those with the top weight is staged.
            if (weight > currentWeight && weight > 0)
            {
                stronger.Add((id, weight));
            }
        }
        if (stronger.Count == 0) return;

        int top = stronger.Max(u => u.Weight);
        List<Guid> best = stronger.Where(u => u.Weight == top).Select(u => u.Id).ToList();
        Guid target = best[_random.NextInt(best.Count)];
        ApplyHandoff(target, "Zone Awareness found a stronger stage-zone signal than the current camera", now);
    }

    /// <summary>
    /// Doesn't cut directly. Zeroing the countdown makes the next logical second's countdown branch
    /// perform the cut, skipping Speech Pause once; in Concert Mode that branch is never reached.
    /// </summary>
    private void ApplyHandoff(Guid target, string reason, double now)
    {
        NextSourceId = target;
        NextSourceReasonText = reason;
        NoOnDeckReasonText = null;
        CountdownSeconds = 0;
        _bypassSpeechGapOnce = true;
        LastHandoffTime = now;
        // The next handoff cooldown depends on this target's tier.
        _lastHandoffEffectiveCooldown = CooldownForCut(target);
    }

    /// <summary>
    /// Set at each cut through FaceAvailableBesides. It is read only by IsOnIntentionalZoneMixShot.
    /// </summary>
    private bool _lastCutHadFaceAvailable;
}
