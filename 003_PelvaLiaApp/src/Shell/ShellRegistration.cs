using System.Runtime.CompilerServices;
using PelvaLia.App.Views;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Shell;

/// <summary>
/// Wires the app's surfaces into the host's registries.
///
/// <c>[ModuleInitializer]</c> runs automatically before anything else in the assembly, so every
/// panel is registered before <see cref="ShellFrame"/> first resolves one. Slot content goes through
/// <see cref="ShellSlots.WhenReady"/>, which runs at once if the host is already up.
/// </summary>
internal static class ShellRegistration
{
    [ModuleInitializer]
    internal static void Init()
    {
        // Neither the settings tray nor the About tray owns its header.
        TrayPanelRegistry.Register(TraySurfaceKind.Settings, s => new SettingsView((PelvaLia.Core.ViewModels.Shell.ShellViewModel)s));
        TrayPanelRegistry.Register(TraySurfaceKind.About, s => new AboutView(s));

        // The slot is null until the XAML shell sets it, so it is filled through WhenReady, which
        // runs now if the shell is already up.
        ShellSlots.WhenReady(shell => ShellSlots.BasicFixIt.Content = new BasicFixItCard(shell));

        // Command palette actions that the menus already run under their own ids.
        ShellSlots.WhenReady(shell =>
        {
            foreach (var (action, menuId) in new (PaletteAction, string)[]
            {
                (PaletteAction.OpenSettings, "app.settings"), (PaletteAction.OpenProfiles, "setup.manageProfiles"),
                (PaletteAction.OpenGetReadyChecklist, "setup.getReady"), (PaletteAction.SuiteMeshPairing, "setup.suiteMesh"),
                (PaletteAction.LearnPelvaLia, "help.learn"), (PaletteAction.RefreshNDISources, "setup.refreshNdi"),
                (PaletteAction.ToggleNDIOutput, "live.outputs.ndi"), (PaletteAction.ToggleVirtualCamera, "live.outputs.virtualCamera"),
                (PaletteAction.PunchIn, "live.effects.punchIn"), (PaletteAction.ImpactFlash, "live.effects.flash"),
                (PaletteAction.ImpactShake, "live.effects.hit"), (PaletteAction.ImpactFreeze, "live.effects.freeze"),
                (PaletteAction.ToggleEchoCancellation, "live.audio.echoCancellation"),
            })
                shell.Router.Register("palette." + action, () => shell.Router.Execute(menuId), () => shell.Router.CanExecute(menuId));
        });
    }
}
