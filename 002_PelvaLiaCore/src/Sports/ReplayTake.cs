namespace PelvaLia.Core.Sports;

/// <summary>
/// Tier 4 F7 — one captured replay: the span, the camera(s) that
/// recorded it, its file paths, and its in/out marks for the
/// v2.1 trim editor to refine.
/// </summary>
public sealed record ReplayTake(
    Guid Id,
    ReplaySpan Span,
    double EndMark,
    IReadOnlyList<SavedReplay> Clips,
    double? InPoint = null,
    double? OutPoint = null)
{
    /// <summary>
    /// True if either mark has been set — the in/out trim editor
    /// has touched this take.
    /// </summary>
    public bool IsTrimmed => InPoint is not null || OutPoint is not null;
}
