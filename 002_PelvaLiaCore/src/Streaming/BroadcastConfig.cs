namespace PelvaLia.Core.Streaming;

using PelvaLia.Core.Settings;

/// <summary>
/// The knobs handed to a broadcast, gathered so the owner takes one value instead of many. Adding a
/// knob is an edit here and at the call site; it no longer touches every caller and every test that
/// starts a broadcast without caring about any of them.
/// </summary>
public sealed record BroadcastConfig
{
    public StreamSize Size { get; init; } = StreamSize.High;
    public int Fps { get; init; } = 30;
    /// <summary>
    /// No initializer, so this defaults to the enum's zero value.
    /// </summary>
    public StreamAudioQuality AudioQuality { get; init; }
    public bool Adaptive { get; init; } = true;

    /// <summary>The quietest the adaptation will set the bitrate, and how slowly it climbs back.</summary>
    public double FloorFraction { get; init; } = 0.25;

    /// <summary>
    /// Both are fractions rather than absolute bitrates.
    /// </summary>
    public double ClimbFraction { get; init; } = 0.10;

    /// <summary>How patient the adaptation is with a recovery, and how large a frame backlog the sender tolerates.</summary>
    public int RecoveryReports { get; init; } = 15;
    /// <summary>
    /// The default of 30 frames matches the default 30 fps, about one second of backlog. Changing
    /// Fps does not rescale it.
    /// </summary>
    public int FrameBacklogLimit { get; init; } = 30;

    /// <summary>
    /// Each config gets its own defaulted BroadcastTimings unless one is supplied.
    /// </summary>
    public BroadcastTimings Timings { get; init; } = new();
}
