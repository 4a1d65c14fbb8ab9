/*
 * Holds the switcher's tuning values, the description of a single cut between sources, and a
 * mutable set of optional callbacks through which the host reports source state and receives
 * notifications. Callers read the timings, query sources through the callbacks, and record each
 * decision as a cut.
 */
using PelvaLia.Core.Models;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Every property is init-only with a default, so a with-expression can produce a variant that
/// changes one value and keeps the rest. As a record, two instances with equal values compare
/// equal.
/// </summary>
public sealed record AutoSwitcherTimings
{
    public int LowFpsStreakThreshold { get; init; } = 3;
    public double LowFpsStreakBumpSeconds { get; init; } = 1.0;
    public int PrePositionLeadSeconds { get; init; } = 2;
    public double ZoneRecentlyOccupiedSeconds { get; init; } = 5.0;
    public double DecisionReasonRecencySeconds { get; init; } = 1.5;
    public double PanePollSeconds { get; init; } = 0.5;
    public double ZoneSampleRetentionSeconds { get; init; } = 900;
    public double LogicalSecondSeconds { get; init; } = 1.0;
    public double TimeToleranceSeconds { get; init; } = 0.001;
}

/// <summary>
/// From and To are nullable, so a cut can start or end with no source. BypassFpsCheck is false
/// unless it is passed explicitly.
/// </summary>
public sealed record AutoSwitcherCut(
    Guid OverlayId,
    Guid? From,
    Guid? To,
    string Reason,
    double At,
    bool BypassFpsCheck = false);

/// <summary>
/// Every property is a nullable delegate that starts unset, so any code using this class must cope
/// with each callback being null.
/// </summary>
public sealed class AutoSwitcherInputs
{
    public Func<Guid, double>? GetFps { get; set; }
    public Func<Guid, double>? GetQualityScore { get; set; }
    public Func<Guid, string>? GetSourceName { get; set; }
    public Func<Guid, string>? GetCameraReference { get; set; }
    public Func<Guid, CameraGroup?>? GetGroupForSource { get; set; }
    public Func<IReadOnlyList<Guid>>? GetAllSourceIds { get; set; }
    public Func<Guid, IReadOnlyCollection<CameraGroup>>? ExtraGroupsForSource { get; set; }
    public Func<Guid, bool>? IsSourceMidMotion { get; set; }
    public Func<Guid, FilterReason?>? IsSourceAvailable { get; set; }
    public Func<Guid, bool>? IsLiveSourceId { get; set; }
    public Func<Guid, bool>? IsSourceUnderPtzHover { get; set; }
    public Func<Guid, bool>? IsSourceReachScanning { get; set; }
    public Func<Guid, bool>? IsSourceMuted { get; set; }
    public Func<Guid, bool>? IsSourceAlwaysAvailable { get; set; }
    public Func<Guid, bool>? IsSourceRecording { get; set; }
    public Func<double?>? GetAudioLevel { get; set; }
    public Func<double?>? GetLastSpeechSegmentEnd { get; set; }
    public Func<Guid, double>? MinimumFpsForSource { get; set; }
    public Func<double>? LowFpsRecoverySeconds { get; set; }
    public Action<Guid>? PrepareSourceForSwitch { get; set; }
    public Func<Guid, int>? GetPreRollSeconds { get; set; }
    public Func<Guid, bool>? IsPreRollingForSource { get; set; }
    public Func<Guid, bool>?
        HasFrontFacingFace { get; set; }
    public Func<Guid, double?>? ZoneOccupiedAt { get; set; }
    public Func<Guid, ZoneTier>? ZoneTier { get; set; }
    public Func<bool>? AnyZoneRecentlyOccupied { get; set; }
    public Func<Guid, double?>? MinimumDwellOverrideForSource { get; set; }
    public Func<Guid, double>? HandoffDwellForSource { get; set; }
    public Func<Guid, double>? HandoffFreshnessForSource { get; set; }
    public Func<Guid?, double, double>? AdaptiveGraceForSource { get; set; }
    public Func<double?>?
        ConcertMaxHoldSeconds { get; set; }
    public Func<bool>? IsMusicAwarenessUnlocked { get; set; }
    public Func<double>? SwitchGraceSeconds { get; set; }
    public Action<Guid, bool>? OnSourceChanged { get; set; }
    public Action? OnFallbackNeeded { get; set; }
    public Action<string>? Log { get; set; }

    /// <summary>
    /// MemberwiseClone makes a shallow copy, so the clone shares the same delegate instances.
    /// Assigning a property on either object does not affect the other.
    /// </summary>
    public AutoSwitcherInputs Clone()
    {
        return (AutoSwitcherInputs)MemberwiseClone();
    }
}
