/*
 * Implements the auto-switcher command interface by forwarding pause, resume and skip-to-next
 * straight to the matching Studio methods, with no state of its own.
 */
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

public sealed class StudioAutoSwitcherCommands : IAutoSwitcherCommands
{
    public void PauseAll() => _studio.AutoSwitcherPause();
    public void ResumeAll() => _studio.AutoSwitcherResume();
    public void SkipToNext() => _studio.AutoSwitcherNext();

    private Studio _studio;

    public StudioAutoSwitcherCommands(Studio studio)
    {
        _studio = studio;
    }
}
