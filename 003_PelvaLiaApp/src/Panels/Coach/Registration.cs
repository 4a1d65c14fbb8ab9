using PelvaLia.App.Shell;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Coach;

/// <summary>
/// Registers <see cref="TraySurfaceKind.LearnHub"/>'s and
/// <see cref="TraySurfaceKind.CoachVideo"/>'s render builders.
/// </summary>
internal static class Registration
{
    /// <summary>
    /// Runs when the module loads, so both builders are registered before the shell asks for these
    /// surfaces.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        TrayPanelRegistry.Register(TraySurfaceKind.LearnHub,
            shell => new LearnHubPane(shell),
            title: "Learn PelvaLia");
        // The chapter is read from the tray's current surface id at build time.
        TrayPanelRegistry.Register(TraySurfaceKind.CoachVideo,
            shell => new CoachVideoPane(shell, CoachVideoPane.ChapterFromSurfaceId(shell.Tray.Current?.Id)),
            title: "Coach Video");
        // Help › PelvaLia Coach switches the coach on and off.
        ShellSlots.WhenReady(shell => shell.Router.Register("help.coach",
            () => { var coach = CoachHub.Session(shell); coach.Enabled = !coach.Enabled; },
            null, () => CoachHub.Session(shell).Enabled));
        // Help › Show Onboarding Again › Restart Coach: the walk-through from its first step.
        ShellSlots.WhenReady(shell => shell.Router.Register("help.onboarding.coach", () =>
        {
            CoachHub.Session(shell).Restart();
            shell.Tray.Present(TraySurface.LearnHub());
        }));
    }
}
