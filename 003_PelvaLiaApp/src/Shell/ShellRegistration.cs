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
    }
}
