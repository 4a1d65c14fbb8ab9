namespace PelvaLia.Core.Streaming;

/// <summary>Overridable timings for the streaming layer (how long we wait for pushes to
/// land, how often we re-probe, connect timeouts). Construct with your own numbers using
/// an object initializer or a <c>with</c> expression to change them.</summary>
public sealed record StreamingTimings
{
    /// <summary>How far before expiry we proactively refresh an OAuth access token.</summary>
    public TimeSpan TokenRefreshMargin { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How many polls of the transition readiness check happen per Go Live attempt.</summary>
    public int GoLivePollAttempts { get; init; } = 30;

    /// <summary>Delay between readiness-check polls.</summary>
    public TimeSpan GoLivePollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>YouTube scheduled start time offset.</summary>
    public TimeSpan YouTubeStartOffset { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Thumbnail-upload retry attempts before giving up.</summary>
    public int ThumbnailAttempts { get; init; } = 3;

    /// <summary>Delay step between thumbnail-upload retries.</summary>
    public TimeSpan ThumbnailRetryStep { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How long stream-status probe results are throttled.</summary>
    public TimeSpan ProbeThrottle { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How long to wait for the loopback listener to bind its port.</summary>
    public TimeSpan LoopbackBindWait { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Upper bound on how long a speed test may run.</summary>
    public TimeSpan SpeedTestTimeout { get; init; } = TimeSpan.FromSeconds(15);
}
