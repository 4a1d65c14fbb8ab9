using System;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Pure decision logic for the encoder producer backlog.
/// </summary>
public static class FrameBacklog
{
    public const int Minimum = 5;
    public const int Maximum = 120;
    public const int Default = 30;

    /// <summary>
    /// A limit of 0 becomes 5 and a limit of 500 becomes 120, so the backlog stays within 5 to 120
    /// frames.
    /// </summary>
    public static int Clamp(int frames) => Math.Min(Maximum, Math.Max(Minimum, frames));

    /// <summary>True when a new frame should be discarded rather than handed to the encoder.</summary>
    public static bool ShouldDrop(int inFlight, int limit) => inFlight >= Clamp(limit);
}
