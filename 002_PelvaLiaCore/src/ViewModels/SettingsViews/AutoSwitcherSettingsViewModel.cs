/*
 * Exposes the auto-switcher settings as bindable properties over the Studio's AppSettings, for a
 * settings pane. Setters write straight into the settings object, snapping and clamping numeric
 * values with Round (or forcing an allowed rate for EngineRate), then call Save. Save notifies the
 * Studio and then raises Changed. Each Label or Readout property reformats the current value
 * through L10n.Get every time it is read. Two injected delegates decide which controls apply: one
 * returns the control level behind IsMore and IsFull, the other answers whether a named module is
 * unlocked.
 */
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.AutoSwitcher;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// The Auto-Switcher settings pane: assignment behaviors, stage behaviors, tuning, and the
/// Concert subview. Every change writes AppSettings and fires SettingsChanged.
/// </summary>
public sealed class AutoSwitcherSettingsViewModel
{
    /// <summary>
    /// Source of every setting: S reads _studio.Settings on each access, so these properties keep
    /// no copy of their own.
    /// </summary>
    private readonly Studio _studio;
    private readonly Func<ControlLevel> _level;
    private readonly Func<string, bool> _unlocked;

    /// <summary>
    /// Both delegates are optional; with neither supplied, IsFull is true and module checks go
    /// through the Studio.
    /// </summary>
    public AutoSwitcherSettingsViewModel(Studio studio, Func<ControlLevel>? level = null, Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        _level = level ?? (() => ControlLevel.Full);
        // The fallback passes the Studio's ModuleUnlocked check to PackCatalog.Resolver and keeps
        // whatever predicate it returns.
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
    }

    private AppSettings S => _studio.Settings;
    /// <summary>
    /// The level delegate is invoked on every read, so a level change shows up without building a
    /// new view model.
    /// </summary>
    public bool IsMore => _level() >= ControlLevel.More;
    public bool IsFull => _level() >= ControlLevel.Full;

    public event Action? Changed;
    /// <summary>
    /// The Studio is told first, then Changed fires; with no subscribers the null-conditional call
    /// does nothing.
    /// </summary>
    private void Save() { _studio.SettingsChanged(); Changed?.Invoke(); }

    /// <summary>
    /// Value lists for the pickers, taken from the enum types themselves.
    /// </summary>
    public IReadOnlyList<RandomModeType> Modes { get; } = Enum.GetValues<RandomModeType>();
    public IReadOnlyList<StageZoneContainmentMode> Containments { get; } = Enum.GetValues<StageZoneContainmentMode>();
    public IReadOnlyList<LiveZoneCallBehavior> LiveBehaviors { get; } = Enum.GetValues<LiveZoneCallBehavior>();

    /// <summary>
    /// Snaps to the nearest multiple of step, then clamps to [lo, hi]. Example: 2.37 with step 0.25
    /// gives 9.48, rounded to 9, so 2.25. Math.Round rounds halves to even, so 2.5 with step 1
    /// becomes 2. The clamp runs last, so 0 with step 0.5 and lo 0.5 still ends at 0.5.
    /// </summary>
    private static double Round(double v, double step, double lo, double hi) =>
        Math.Clamp(Math.Round(v / step) * step, lo, hi);
    private static string F(double v, string fmt) => v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The English text is passed to L10n.Get. Values with no case of their own show as Duration
    /// Only.
    /// </summary>
    public static string ModeName(RandomModeType m) => Localization.L10n.Get(m switch
    {
        RandomModeType.DurationOnly => "Duration Only",
        RandomModeType.TargetedGroupMix => "Targeted Group Mix",
        RandomModeType.Legacy => "Legacy",
        RandomModeType.Compound => "Compound",
        _ => "Duration Only",
    });

    /// <summary>
    /// Unmatched values fall back to the Duration Only description, the same as ModeName.
    /// </summary>
    public static string ModeDescription(RandomModeType m) => Localization.L10n.Get(m switch
    {
        RandomModeType.DurationOnly => "Equal selection probability, duration determines airtime percentage",
        RandomModeType.TargetedGroupMix => "Schedules group picks to the requested percentages, then scales each take by that group's percentage",
        RandomModeType.Legacy => "Random timing between min/max interval, slight priority weighting (±20%)",
        RandomModeType.Compound => "Weighted selection + duration based on group percentage (higher % = longer airtime)",
        _ => "Equal selection probability, duration determines airtime percentage",
    });

    /// <summary>
    /// Enum setters store the value as given, with no range check.
    /// </summary>
    public RandomModeType Mode { get => S.AutoSwitcherRandomModeType; set { S.AutoSwitcherRandomModeType = value; Save(); } }
    public bool PtzRestriction { get => S.PtzRestrictionEnabled; set { S.PtzRestrictionEnabled = value; Save(); } }
    public bool PtzAllowOverride { get => S.PtzRestrictionAllowOverride; set { S.PtzRestrictionAllowOverride = value; Save(); } }
    public bool RunsCinematicMotions { get => S.AutoSwitcherRunsCinematicMotions; set { S.AutoSwitcherRunsCinematicMotions = value; Save(); } }
    /// <summary>Locked off entirely without the Cinematic Motions module.</summary>
    public bool CinematicEnabled => _unlocked("cinematicMotion");
    public bool PersonDetection { get => S.StageZonePersonDetection; set { S.StageZonePersonDetection = value; Save(); } }
    public bool Anticipatory { get => S.AnticipatoryAutoFocusEnabled; set { S.AnticipatoryAutoFocusEnabled = value; Save(); } }

    public StageZoneContainmentMode Containment { get => S.StageZoneContainmentMode; set { S.StageZoneContainmentMode = value; Save(); } }
    /// <summary>
    /// Whole seconds from 1 to 10, so 0.4 rounds to 0 and is then clamped to 1.
    /// </summary>
    public double EmptyDelay { get => S.StageZoneEmptyDelaySeconds; set { S.StageZoneEmptyDelaySeconds = Round(value, 1, 1, 10); Save(); } }
    /// <summary>
    /// The label truncates to int to fill the %lld placeholder.
    /// </summary>
    public string EmptyDelayLabel => Localization.L10n.Get("Empty delay: %llds", (int)EmptyDelay);
    public double TurnAwayDelay { get => S.FaceTurnAwayDelaySeconds; set { S.FaceTurnAwayDelaySeconds = Round(value, 0.5, 0.5, 5); Save(); } }
    public string TurnAwayLabel => Localization.L10n.Get("Face turn-away delay: %.1fs", TurnAwayDelay);
    public double HandoffCooldown { get => S.CameraHandoffCooldownSeconds; set { S.CameraHandoffCooldownSeconds = Round(value, 1, 1, 10); Save(); } }
    public string HandoffCooldownLabel => Localization.L10n.Get("Handoff cooldown: %llds", (int)HandoffCooldown);
    /// <summary>
    /// Dwell is the only handoff value allowed to reach 0.
    /// </summary>
    public double HandoffDwell { get => S.DefaultHandoffDwellSeconds; set { S.DefaultHandoffDwellSeconds = Round(value, 0.25, 0, 5); Save(); } }
    public string HandoffDwellLabel => Localization.L10n.Get("Handoff dwell minimum: %.2fs", HandoffDwell);
    public double HandoffFreshness { get => S.DefaultHandoffFreshnessSeconds; set { S.DefaultHandoffFreshnessSeconds = Round(value, 1, 1, 30); Save(); } }
    public string HandoffFreshnessLabel => Localization.L10n.Get("Handoff freshness window: %llds", (int)HandoffFreshness);
    /// <summary>
    /// Stored as a fraction but edited as a percent. Setting 12.6 snaps to 13 and stores 0.13. The
    /// getter computes 0.13 × 100 = 13.000000000000002 and rounds it back to 13. The range is 1–30
    /// %, stored as 0.01–0.30.
    /// </summary>
    public double DarkFeedPercent { get => Math.Round(S.DarkFeedBrightnessThreshold * 100); set { S.DarkFeedBrightnessThreshold = Round(value, 1, 1, 30) / 100; Save(); } }
    public string DarkFeedLabel => Localization.L10n.Get("Dark-feed threshold: %lld%%", (int)DarkFeedPercent);

    /// <summary>Speeds the app can run the decision engine at, in Hz.</summary>
    public static readonly int[] EngineRates = { 2, 4, 8 };
    /// <summary>
    /// Any rate not in EngineRates is replaced by 4, so 5 is stored as 4.
    /// </summary>
    public int EngineRate { get => S.EngineRateHz; set { S.EngineRateHz = EngineRates.Contains(value) ? value : 4; Save(); } }
    /// <summary>
    /// 4 Hz has its own "default" label; other rates use the generic format.
    /// </summary>
    public static string EngineRateName(int hz) => hz == 4 ? Localization.L10n.Get("4 Hz (default)") : Localization.L10n.Get("%lld Hz", hz);
    public bool PerformanceMode { get => S.PerformanceMode; set { S.PerformanceMode = value; Save(); } }
    public bool EnhancedFaceRate { get => S.FaceDetectionEnhancedRate; set { S.FaceDetectionEnhancedRate = value; Save(); } }
    public double AutoDrop { get => S.AutoDropToSlowTickAfterSeconds; set { S.AutoDropToSlowTickAfterSeconds = Round(value, 1, 0, 60); Save(); } }
    /// <summary>
    /// A value of 0 or below reads as "off". Otherwise whole seconds are shown with an "s" suffix
    /// that is not localized.
    /// </summary>
    public string AutoDropLabel => Localization.L10n.Get("Auto-drop to slow tick: %@", AutoDrop <= 0 ? Localization.L10n.Get("off") : ((int)AutoDrop) + "s");
    public double SettleThreshold { get => S.ZoneSettleTranslationThreshold; set { S.ZoneSettleTranslationThreshold = Round(value, 0.5, 0.5, 10); Save(); } }
    public string SettleThresholdReadout => Localization.L10n.Get("%.1f px", SettleThreshold);
    /// <summary>
    /// Tenth-second steps can carry floating error: 0.3 / 0.1 is 2.9999999999999996, which rounds
    /// to 3, and 3 × 0.1 gives 0.30000000000000004. The %.1f readout hides this.
    /// </summary>
    public double SettleConfirmation { get => S.ZoneSettleConfirmationSeconds; set { S.ZoneSettleConfirmationSeconds = Round(value, 0.1, 0.1, 3); Save(); } }
    public string SettleConfirmationReadout => Localization.L10n.Get("%.1fs", SettleConfirmation);
    public double SettleTimeout { get => S.ZoneSettleTimeoutSeconds; set { S.ZoneSettleTimeoutSeconds = Round(value, 1, 2, 30); Save(); } }
    public string SettleTimeoutReadout => Localization.L10n.Get("%.0fs", SettleTimeout);
    /// <summary>
    /// Edited as a rate but stored as the sample interval in seconds.
    /// </summary>
    public double SampleRateHz
    {
        // The getter inverts the stored interval and rounds it, so 0.05 s reads as 20 Hz.
        get => Math.Round(1 / S.ZoneSettleSampleIntervalSeconds);
        // Math.Max(1, value) keeps the divisor at 1 or more. The interval is then clamped to
        // 0.05–0.5 s, which is 2–20 Hz. Example: 30 gives 0.033 s, clamped to 0.05 s, which reads
        // back as 20. Setting 0 gives 1 s, clamped to 0.5 s, which reads back as 2.
        set { S.ZoneSettleSampleIntervalSeconds = Math.Clamp(1 / Math.Max(1, value), 0.05, 0.5); Save(); }
    }
    public string SampleRateReadout => Localization.L10n.Get("%.0f Hz", SampleRateHz);

    /// <summary>
    /// Unmatched values show the MoveOnAir text.
    /// </summary>
    public static string LiveBehaviorName(LiveZoneCallBehavior b) => Localization.L10n.Get(b switch
    {
        LiveZoneCallBehavior.MoveOnAir => "Move on air at normal speed",
        LiveZoneCallBehavior.CutAwayAndBack => "Cut away, move, cut back",
        LiveZoneCallBehavior.SlowMoveOnAir => "Move slowly on air",
        _ => "Move on air at normal speed",
    });
    public LiveZoneCallBehavior LiveBehavior { get => S.LiveZoneCallBehavior; set { S.LiveZoneCallBehavior = value; Save(); } }
    /// <summary>
    /// Snapped to 0.05 steps between 0.05 and 1, then narrowed to float for storage.
    /// </summary>
    public double SlowMoveSpeed { get => S.LiveZoneSlowMoveSpeed; set { S.LiveZoneSlowMoveSpeed = (float)Round(value, 0.05, 0.05, 1); Save(); } }
    /// <summary>
    /// Math.Round absorbs the float error: 0.35f widens to 0.3499999940395355, so × 100 gives
    /// 34.99999…, which rounds to 35 %.
    /// </summary>
    public string SlowMoveReadout => ((int)Math.Round(SlowMoveSpeed * 100)) + "%";

    public double HoldLastFrame { get => S.FallbackGraceSeconds; set { S.FallbackGraceSeconds = Round(value, 0.5, 0.5, 30); Save(); } }
    public string HoldLastFrameLabel => Localization.L10n.Get("Hold Last Frame: %.1fs", HoldLastFrame);
    public double Dissolve { get => S.FallbackCrossfadeSeconds; set { S.FallbackCrossfadeSeconds = Round(value, 0.25, 0, 5); Save(); } }
    public string DissolveLabel => Localization.L10n.Get("Dissolve: %.2fs", Dissolve);
    public double LowFpsWait { get => S.LowFPSGraceSeconds; set { S.LowFPSGraceSeconds = Round(value, 0.5, 0.5, 10); Save(); } }
    public string LowFpsWaitLabel => Localization.L10n.Get("Low Frame Rate Wait: %.1fs", LowFpsWait);
    public double NewCameraSettle { get => S.CameraSwitchFPSGraceSeconds; set { S.CameraSwitchFPSGraceSeconds = Round(value, 0.5, 0.5, 10); Save(); } }
    public string NewCameraSettleLabel => Localization.L10n.Get("New Camera Settle: %.1fs", NewCameraSettle);
    public double BadgeRefresh { get => S.FallbackBadgeRefreshSeconds; set { S.FallbackBadgeRefreshSeconds = Round(value, 0.25, 0.25, 2); Save(); } }
    public string BadgeRefreshLabel => Localization.L10n.Get("Badge Refresh: %.2fs", BadgeRefresh);
    public double ResumedBadge { get => S.FallbackResumedBadgeSeconds; set { S.FallbackResumedBadgeSeconds = Round(value, 0.5, 0.5, 10); Save(); } }
    public string ResumedBadgeLabel => Localization.L10n.Get("Resumed Badge: %.1fs", ResumedBadge);
    public bool Adaptive { get => S.AdaptiveFallbackEnabled; set { S.AdaptiveFallbackEnabled = value; Save(); } }
    public double FastestFallback { get => S.FallbackMinGraceSeconds; set { S.FallbackMinGraceSeconds = Round(value, 0.1, 0.1, 5); Save(); } }
    public string FastestFallbackLabel => Localization.L10n.Get("Fastest Fallback: %.1fs", FastestFallback);
    /// <summary>
    /// Steps of 15 s from 15 to 300. Example: 100 / 15 = 6.67, rounded to 7, gives 105.
    /// </summary>
    public double ReliabilityWindow { get => S.ReliabilityWindowSeconds; set { S.ReliabilityWindowSeconds = Round(value, 15, 15, 300); Save(); } }
    public string ReliabilityWindowLabel => Localization.L10n.Get("Reliability Window: %llds", (int)ReliabilityWindow);
    /// <summary>
    /// The steady (0–10) and unreliable (1–30) counts are clamped separately; neither setter reads
    /// the other value.
    /// </summary>
    public int SteadyDropouts { get => S.ReliabilityStableFlaps; set { S.ReliabilityStableFlaps = Math.Clamp(value, 0, 10); Save(); } }
    public string SteadyLabel => Localization.L10n.Get("Counts as Steady At or Below: %lld drop-outs", SteadyDropouts);
    public int UnreliableDropouts { get => S.ReliabilityUnstableFlaps; set { S.ReliabilityUnstableFlaps = Math.Clamp(value, 1, 30); Save(); } }
    public string UnreliableLabel => Localization.L10n.Get("Counts as Unreliable At or Above: %lld drop-outs", UnreliableDropouts);

    /// <summary>Locked off without the Ministry Pack: Music Awareness comes from the pack.</summary>
    public bool MusicAwarenessUnlocked => _unlocked("musicAwareness");
    /// <summary>
    /// Text shown in place of the Music Awareness controls when MusicAwarenessUnlocked is false.
    /// </summary>
    public string MusicAwarenessLocked => Localization.L10n.Get("Music Awareness is part of the Ministry Pack.");

    /// <summary>The Concert editor over the shared Program settings, or null.</summary>
    public ConcertModeEditor? Concert => AutoSwitcherSettingsEditor.ForProgram(_studio)?.Concert;
}
