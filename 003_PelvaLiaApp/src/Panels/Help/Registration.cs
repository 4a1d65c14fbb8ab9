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
    internal static void Init() =>
        TrayPanelRegistry.Register(TraySurfaceKind.Help,
            shell => new HelpPane(HelpViewModel.TopicFromSurfaceId(shell.Tray.Current?.Id ?? "")),
            "PelvaLia Help", false, null);
}
