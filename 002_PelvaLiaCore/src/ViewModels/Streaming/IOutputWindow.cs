namespace PelvaLia.Core.ViewModels.Streaming;

/// <summary>
/// One already-opened output window.
/// </summary>
public interface IOutputWindow
{
    /// <summary>
    /// Closed carries no sender, so each handler must know which window it watches.
    /// </summary>
    event Action? Closed;
    void Close();
}
