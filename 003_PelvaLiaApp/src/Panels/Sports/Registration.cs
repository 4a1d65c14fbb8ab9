/*
 * Registers the sports tray pane and settings pane at module load. Once the shell is ready, it
 * registers the sports commands and three router routes that open the sponsor manager or game
 * archive, each gated on its module being unlocked.
 */
using System.Runtime.CompilerServices;
using PelvaLia.App.Shell;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Sports;

namespace PelvaLia.App.Panels.Sports;

/// <summary>Interface parts only; the logic is PelvaLia.Core.Sports.</summary>
internal static class Registration
{
    /// <summary>
    /// Runs when the module loads, before any of its other code, so no caller invokes Init.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        TrayPanelRegistry.Register(TraySurfaceKind.Sports, shell => new SportsPane(shell), "Sports");
        SettingsPaneRegistry.Register("sports", shell => new SportsSettingsPane(shell));

        // Command and route registration need the shell, so they wait until it is ready.
        ShellSlots.WhenReady(shell =>
        {
            SportsCommands.Register(shell, RecordingUi.Reveal);

            // Both packs' sponsor rows open the same manager.
            shell.Router.Register("pack.sports.sponsors", () => SportsWindows.SponsorManager(shell),
                () => shell.ModuleUnlocked("sponsorManager"));
            shell.Router.Register("pack.creators.sponsors", () => SportsWindows.SponsorManager(shell),
                () => shell.ModuleUnlocked("sponsorManager"));
            shell.Router.Register("pack.sports.gameArchive", () => SportsWindows.GameArchive(shell),
                () => shell.ModuleUnlocked("sportsScoreboard"));
        });
    }
}
