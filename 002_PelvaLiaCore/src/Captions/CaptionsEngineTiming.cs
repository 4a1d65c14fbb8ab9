namespace PelvaLia.Core.Captions;

/// <summary>
/// The tuning knobs a speech-captions engine's watchdog reads, kept apart from what the engine
/// does so its defaults are testable.
/// </summary>
/// <param name="RecoverableRestartThrottleSeconds">The cap on how quickly recoverable restarts repeat.</param>
/// <param name="StallSeconds">No transcript events for this long means the session is wedged.</param>
/// <param name="WatchdogCooldownSeconds">How long the watchdog waits after acting.</param>
public sealed record CaptionsEngineTiming(double RecoverableRestartThrottleSeconds = 1.5, double StallSeconds = 15.0, double WatchdogCooldownSeconds = 20.0)
{
    /// <summary>
    /// How often the watchdog checks: a third of <see cref="StallSeconds"/>, never less than one second.
    /// </summary>
    public double WatchdogCheckIntervalSeconds => Math.Max(1.0, StallSeconds / 3.0);

    /// <summary>
    /// The oldest event that should count as proof of life: the check interval plus one second.
    /// </summary>
    public double FreshnessSeconds => WatchdogCheckIntervalSeconds + 1.0;
}
