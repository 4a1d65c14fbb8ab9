namespace PelvaLia.Media.Graphics;

/// <summary>Behavior for <see cref="VideoOverlayHost"/>.</summary>
public sealed record VideoOverlayHostOptions
{
    /// <summary>How far audio decoding runs ahead of the video.</summary>
    public double AudioLeadSeconds { get; init; } = 5.0;
    /// <summary>How long an idle overlay buffer survives.</summary>
    public double MaxIdleSeconds { get; init; } = 0.02;
}
