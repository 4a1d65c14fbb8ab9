namespace PelvaLia.Core.Sports;

/// <summary>One stop of a timeout break.</summary>
public sealed record BreakSegment(BreakSegmentKind Kind, string Title, string Detail,
                                  double Start, double Duration)
{
    /// <summary>
    /// A segment starting at 5 and lasting 20 ends at 25.
    /// </summary>
    public double End => Start + Duration;
}

/// <summary>
/// A timeout break in progress: when it started, when its return countdown
/// began, and how long it has been held.
/// </summary>
public sealed class BreakPhase
{
    public double StartedAt;

    /// <summary>Non-null while the return countdown is counting down.</summary>
    public double? ReturnStartedAt;

    public double? HeldAt;

    /// <summary>Seconds held so far in this phase.</summary>
    public double HeldTotal;

    public BreakPhase(double startedAt) => StartedAt = startedAt;

    /// <summary>
    /// Each read builds a new struct copy counting from StartedAt. Holding or releasing the copy
    /// leaves this phase's HeldAt and HeldTotal unchanged.
    /// </summary>
    public StepCountdown Countdown => new(StartedAt) { HeldAt = HeldAt, HeldTotal = HeldTotal };
}
