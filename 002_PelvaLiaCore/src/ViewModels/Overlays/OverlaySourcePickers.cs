namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// The device and window catalogue the overlay pickers read. It answers two questions: what is here, and
/// refresh.
/// </summary>
public interface IOverlaySourceCatalog
{
    /// <summary>
    /// Each source is an id plus the name the picker shows.
    /// </summary>
    IReadOnlyList<(Guid Id, string Name)> NdiSources();
    IReadOnlyList<(Guid Id, string Name)> Windows();
    /// <summary>
    /// Refresh re-reads what is available; the lists above return whatever was found last.
    /// </summary>
    void Refresh();
}

/// <summary>What a picker offers before a source is wired: nothing.</summary>
public sealed class EmptyOverlaySourceCatalog : IOverlaySourceCatalog
{
    /// <summary>
    /// Empty lists make each picker fall back to its empty-state text.
    /// </summary>
    public IReadOnlyList<(Guid Id, string Name)> NdiSources() => [];
    public IReadOnlyList<(Guid Id, string Name)> Windows() => [];
    /// <summary>
    /// Refreshing an empty catalogue finds nothing, so Refresh does nothing.
    /// </summary>
    public void Refresh() { }
}

/// <summary>
/// The shared catalogue, set once at startup, before the state is built.
/// </summary>
public static class OverlaySources
{
    /// <summary>The shared source catalogue the pickers read.</summary>
    public static IOverlaySourceCatalog Catalog { get; set; } = new EmptyOverlaySourceCatalog();

    // The pickers' two empty states.
    public const string NoNdiSources = "No NDI sources discovered. Make sure source devices are on the same network.";
    public const string NoWindows = "No windows found. Open the window you want to show, then press Refresh.";
}
