/*
 * Registers, at module load, a factory that builds MinistryPane from the shell under the Ministry
 * surface kind.
 */
using PelvaLia.App.Shell;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ministry;

internal static class Registration
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => TrayPanelRegistry.Register(
        TraySurfaceKind.Ministry,
        shell => new MinistryPane(shell),
        title: "Ministry");
}
