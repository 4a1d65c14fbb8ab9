namespace PelvaLia.Core.Compositing;

/// <summary>
/// Outside is 0, so an unset region is the one never blanked.
/// </summary>
public enum ContentRegion : int
{
    // Outside the pillarbox columns or above/below a vertically adapted feed.
    // This is the region a matte must never blank.
    Outside,
    Content,
    Bar,
}
