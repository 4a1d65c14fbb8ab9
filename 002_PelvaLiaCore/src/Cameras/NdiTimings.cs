/*
 * Holds NDI receive timing defaults in an immutable record. Callers override single values with
 * object initializers or with-expressions, and two policies compare equal by value. Durations are
 * doubles in seconds, except the capture timeout.
 */
namespace PelvaLia.Core.Cameras;

/// <summary>
/// NDI receive timing policy.
/// </summary>
public sealed record NdiTimings
{
    public double FrozenAfterSeconds { get; init; } = 2.0;
    public double DisconnectedAfterSeconds { get; init; } = 5.0;
    public double InitialConnectionGraceSeconds { get; init; } = 10.0;
    public double ReconnectIntervalSeconds { get; init; } = 4.0;
    public double SlowReconnectIntervalSeconds { get; init; } = 30.0;
    /// <summary>
    /// This is an attempt count, not a duration. The init accessor does no range check, so zero or
    /// negative values are accepted.
    /// </summary>
    public int MaxFastReconnectAttempts { get; init; } = 15;
    public int UrlFallbackAfterAttempts { get; init; } = 2;
    public double RecentFrameSeconds { get; init; } = 5.0;
    public double SourceRemovalGraceSeconds { get; init; } = 12.0;
    public double HealthSweepSeconds { get; init; } = 2.0;
    public double FinderPollSeconds { get; init; } = 1.0;
    /// <summary>
    /// This is the only value in milliseconds, so it needs converting before it is combined with
    /// the second-based fields.
    /// </summary>
    public double CaptureTimeoutMilliseconds { get; init; } = 100.0;
    public double JitterTargetDelaySeconds { get; init; } = 0.3;
    public int JitterMaxQueuedFrames { get; init; } = 20;
    public double ReceiverRestartThrottleSeconds { get; init; } = 10.0;
    public double NewSourceDetectionDelaySeconds { get; init; } = 5.0;
    public double NoVideoRepairAfterSeconds { get; init; } = 8.0;
    public double RepairIntervalSeconds { get; init; } = 8.0;
    public int HealsBeforeBackoff { get; init; } = 3;
    public int MaxBackoffDoublings { get; init; } = 3;
}
