using System;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// Settings for deciding when a directional pan has visually arrived
/// at its target zone: the translation threshold plus the confirmation,
/// timeout and sample intervals in seconds.
/// </summary>
public sealed record CinematicSettleSettings(
    double Threshold                  = 2,   // pixels
    double ConfirmationSeconds        = 0.5,
    double TimeoutSeconds             = 8,
    double SampleIntervalSeconds      = 0.15)
{
    public static CinematicSettleSettings From(PtzTimingSettings t) => new(
        Threshold                 : t.ZoneSettleTranslationThreshold,
        ConfirmationSeconds       : t.ZoneSettleConfirmationSeconds,
        TimeoutSeconds            : t.ZoneSettleTimeoutSeconds,
        SampleIntervalSeconds     : t.ZoneSettleSampleIntervalSeconds);
}

/// <summary>
/// Stateful per-shot detector. Construct fresh at arm time and feed samples
/// at the configured sample interval.
/// </summary>
public sealed class ZoneSettleArmer
{
    /// <summary>
    /// One millisecond of slack, so elapsed time 1 ms short of a window still meets it.
    /// </summary>
    static readonly TimeSpan Tolerance = TimeSpan.FromMilliseconds(1);

    readonly TimeSpan armedAt;
    readonly double threshold;
    readonly TimeSpan confirmationWindow;
    readonly TimeSpan timeout;
    TimeSpan? _belowSince;

    public ZoneSettleArmer(TimeSpan armedAt, double threshold,
                           TimeSpan confirmationWindow, TimeSpan timeout)
    {
        this.armedAt             = armedAt;
        this.threshold           = threshold;
        this.confirmationWindow  = confirmationWindow;
        this.timeout             = timeout;
    }

    /// <summary>Start of the current run of below-threshold samples, or null.</summary>
    public TimeSpan? BelowThresholdSince => _belowSince;

    /// <summary>
    /// Feed a translation sample. Returns <see cref="SettleOutcome.Cut"/>
    /// on the first sample that satisfies the cut rule, <see cref="SettleOutcome.TimedOut"/>
    /// once the caller-supplied <c>now</c> has run past the timeout, or
    /// <see cref="SettleOutcome.Waiting"/> otherwise.
    /// </summary>
    public SettleOutcome RecordSample(double translation, TimeSpan now)
    {
        // Inclusive: a translation equal to the threshold counts as still.
        if (translation <= threshold)
        {
            var since = _belowSince ?? now;
            _belowSince = since;
            // With the defaults and still samples every 150 ms from 0 ms, the run reaches 450 ms,
            // short of 499 ms. It cuts at 600 ms.
            if ((now - since) >= (confirmationWindow - Tolerance))
                return SettleOutcome.Cut;
        }
        else
        {
            // One sample above the threshold restarts confirmation from scratch.
            _belowSince = null;
        }

        // This is checked after the cut test, so a sample that confirms past the timeout still
        // reports Cut. The timeout runs from armedAt, not from the first sample.
        if ((now - armedAt) >= (timeout - Tolerance))
            return SettleOutcome.TimedOut;

        return SettleOutcome.Waiting;
    }
}
