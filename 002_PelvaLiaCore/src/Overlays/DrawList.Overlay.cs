namespace PelvaLia.Core.Overlays;

/// <summary>A complete, immutable snapshot of one overlay's graphics for the current frame — the boundary across
/// which graphics cross from the engine (which builds it) to the host (which renders it).</summary>
public sealed record DrawList(double Width, double Height, IReadOnlyList<DrawItem> Items)
{
    /// <summary>
    /// Shared instance with no items, sized 1 by 1 rather than zero.
    /// </summary>
    public static readonly DrawList Empty = new(1, 1, Array.Empty<DrawItem>());
}
