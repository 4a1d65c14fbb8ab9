/*
 * Init-only timing defaults; DisplayLinkScheduler multiplies its target interval by the jitter,
 * stall-snap and watchdog values.
 */
namespace PelvaLia.Core.Compositing;

public sealed record ClockTuning
{
    public double JitterTolerance { get; init; } = 0.75;
    public double StallSnapIntervals { get; init; } = 2.0;
    public double WatchdogIntervals { get; init; } = 10.0;
    public double SecondPassBudgetFraction { get; init; } = 0.5;
}
