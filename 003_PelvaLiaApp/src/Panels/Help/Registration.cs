using System.Runtime.CompilerServices;
using PelvaLia.App.Shell;
using PelvaLia.Core.ViewModels.Help;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Help;

/// <summary>Registers the help pane as a tray surface, opened on the topic named by the surface id.</summary>
internal static class Registration
{
    /// <summary>
    /// Runs when the module loads, so no caller is needed. With no current surface, an empty id is
    /// passed, not null.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        TrayPanelRegistry.Register(TraySurfaceKind.Help,
            shell => new HelpPane(HelpViewModel.TopicFromSurfaceId(shell.Tray.Current?.Id ?? "")),
            "PelvaLia Help", false, null);

        // Help menu items that open a topic by its surface name ("help.troubleshooting", "help.faq",
        // "help.onboarding"; HelpLibrary maps each to its topic).
        ShellSlots.WhenReady(shell =>
        {
            shell.Router.Register("help.troubleshooting", () => shell.Tray.Present(TraySurface.Help("troubleshooting")));
            shell.Router.Register("help.faq", () => shell.Tray.Present(TraySurface.Help("faq")));
            shell.Router.Register("help.onboarding.replay", () => shell.Tray.Present(TraySurface.Help("onboarding")));
        });
    }
}
