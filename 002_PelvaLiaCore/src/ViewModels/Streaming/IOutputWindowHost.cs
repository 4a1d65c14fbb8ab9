namespace PelvaLia.Core.ViewModels.Streaming;

/// <summary>
/// Abstracts output screen queries, mirror state and output window creation.
/// </summary>
public interface IOutputWindowHost
{
    IReadOnlyList<ExternalScreenInfo> Screens();
    bool IsMirroring();

    /// <param name="content">What the fullscreen window renders.</param>
    IOutputWindow OpenFullScreen(ExternalScreenInfo screen, OutputContent content);
    /// <summary>
    /// A floating window is tied to a Guid instead of a screen. Both open methods return a handle
    /// whose Close ends that window.
    /// </summary>
    IOutputWindow OpenFloating(Guid identity, OutputContent content);
}

/// <summary>Which content an output monitor or window shows.</summary>
public enum OutputContentKind
{
    Program,
    Camera,
    Multiview,
}
