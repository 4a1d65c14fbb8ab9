using System;

namespace PelvaLia.Core.Audio;

/// <summary>
/// The manual lip-sync offset applied to both streams' delays —
/// the same millisecond figure on live monitoring and the recorded file.
/// </summary>
public static class LipSync
{
    /// <summary>
    /// Both streams clamp the offset to this one range, so monitoring and the file stay the same.
    /// </summary>
    public const double MinOffsetMs = -500;
    public const double MaxOffsetMs = 500;

    /// <summary>
    /// Seconds of delay given to a stream: the platform's own offset plus the
    /// clamped manual one, never negative (a −500 ms offset on a 150 ms base
    /// clamps the stream at zero). A stream waived from the base still takes
    /// the manual offset.
    /// </summary>
    public static double DelaySeconds(double baseSeconds, double offsetMs, bool waived) =>
        Math.Max(0, (waived ? 0 : baseSeconds) + Math.Clamp(offsetMs, MinOffsetMs, MaxOffsetMs) / 1000.0);
}

/// <summary>
/// DSP timing constants (gate/compressor ballistics, the limiter
/// look-ahead and decay) as one record the engines consume instead of private
/// literals.
/// </summary>
public sealed record DspTimings
{
    /// <summary>
    /// One shared instance. Init-only properties keep it fixed, so variations are made with a
    /// with-expression.
    /// </summary>
    public static readonly DspTimings Default = new();

    /// <summary>
    /// All values are in seconds.
    /// </summary>
    public double GateAttackSeconds { get; init; } = 0.001;
    public double GateReleaseSeconds { get; init; } = 0.050;
    public double CompressorAttackSeconds { get; init; } = 0.005;
    public double CompressorReleaseSeconds { get; init; } = 0.050;
    public double LimiterLookaheadSeconds { get; init; } = 0.012;
    public double LimiterDecaySeconds { get; init; } = 0.024;
    public double DelayCrossfadeSeconds { get; init; } = 0.005;
}
