namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>
/// Outcome of a game-flow press: done, only previewed, waiting for a final confirmation, or
/// unavailable.
/// </summary>
public enum GameFlowPress
{
    /// <summary>
    /// Done is value 0, so an unset outcome reads as done.
    /// </summary>
    Done,
    Previewed,
    NeedsFinalConfirmation,
    Unavailable,
}
