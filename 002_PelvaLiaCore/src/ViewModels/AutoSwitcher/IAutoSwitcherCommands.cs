namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>The auto switcher actions the panes send to the studio.</summary>
public interface IAutoSwitcherCommands
{
    /// <summary>Pauses every running auto switcher.</summary>
    void PauseAll();

    /// <summary>Resumes every paused auto switcher.</summary>
    void ResumeAll();

    /// <summary>Cuts to the next camera now.</summary>
    void SkipToNext();
}
