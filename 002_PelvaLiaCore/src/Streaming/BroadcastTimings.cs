namespace PelvaLia.Core.Streaming;

using System;

/// <summary>
/// The waits and windows a broadcast runs by, named in one place instead of repeated as literals in
/// every method that paces the output.
/// </summary>
public sealed record BroadcastTimings
{
    /// <summary>How many times a destination is attempted before giving up on it,
    /// and what those attempts are spaced by.</summary>
    public int ConnectAttempts { get; init; } = 3;
    /// <summary>
    /// With the defaults a destination gets three attempts spaced one second apart. The members
    /// below are plain seconds as doubles, not TimeSpans, so they need converting when compared
    /// with these.
    /// </summary>
    public TimeSpan ConnectRetryStep { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How often the running broadcast polls outputs and its own sender.</summary>
    public TimeSpan MonitorInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How long after a (re)connect the ingest is asked to confirm the stream is landing.</summary>
    public double IngestVerifySeconds { get; init; } = 3;

    /// <summary>How long an outage is given to recover before its reconnect warning prints.</summary>
    public double ReconnectWindowSeconds { get; init; } = 300;

    /// <summary>How often the bitrate is sampled.</summary>
    public double BitrateSampleIntervalSeconds { get; init; } = 10;

    /// <summary>How many consecutive congested samples build a bitrate verdict.</summary>
    public int CongestionSamples { get; init; } = 2;
}
