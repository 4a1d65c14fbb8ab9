namespace PelvaLia.Core.ViewModels.Overlays;

using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Scripture;
using PelvaLia.Core.ViewModels.Shell;

/// <summary>The production shortcuts used during a live program:
/// ← / → seek the video scene by the configured step, or step the verse while scripture
/// is on; Space pauses or resumes a video scene, else runs Next; a key per camera group
/// cuts to that group; Another On Deck takes the next group's shot now. Registered on the
/// shell's command router.</summary>
public static class ProgramKeyCommands
{
    public static void Register(ShellViewModel shell, ScriptureService scripture)
    {
        var studio = shell.Studio;
        // While a scripture overlay is visible, the arrows step verses instead of seeking video.
        bool ScripturePlaying() => ScriptureOverlays.Visible(studio) != null;
        void Nudge(int direction)
        {
            if (ScripturePlaying())
            {
                scripture.Navigate(direction);
                return;
            }

            // Negative directions seek backwards by the configured step.
            studio.VideoSceneTransport(direction * studio.OverlayTimings.VideoSeekSeconds);
        }

        var router = shell.Router;
        // Arrows are enabled only when there is a verse to step or a video-only scene to seek.
        router.Register("key.arrow.left", () => Nudge(-1), canExecute: () => ScripturePlaying() || studio.IsVideoOnlyScene());
        router.Register("key.arrow.right", () => Nudge(1), canExecute: () => ScripturePlaying() || studio.IsVideoOnlyScene());
        router.Register("key.space", () =>
        {
            // A false return sends Space to the auto switcher's Next instead.
            if (!studio.VideoSceneTransport(null))
                studio.AutoSwitcherNext();
        });
        router.Register("key.anotherOnDeck", () => studio.AutoSwitcherAnotherOnDeck());

        foreach (var group in CameraGroupExtensions.Assigned)
        {
            var g = group;
            // Command ids use the upper-case group letter, culture-invariant.
            router.Register($"key.cutToGroup.{g.Letter().ToUpperInvariant()}", () => studio.AutoSwitcherCutToGroup(g));
        }
    }
}
