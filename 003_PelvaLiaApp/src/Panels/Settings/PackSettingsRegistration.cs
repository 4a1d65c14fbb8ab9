using System.Runtime.CompilerServices;
using PelvaLia.App.Shell;

namespace PelvaLia.App.Panels.Settings;

/// <summary>
/// Contributes the panes in this pack to the app's settings registry via its `[ModuleInitializer]`.
/// Runs once when the assembly first loads.
/// </summary>
internal static class PackSettingsRegistration
{
    /// <summary>
    /// Each lambda builds a new pane from the shell it receives. No pane is created here.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The keys identify the panes in the registry. Registering one of them again elsewhere
        // would collide.
        SettingsPaneRegistry.Register("general", shell => new GeneralSettingsPane(shell));
        SettingsPaneRegistry.Register("snapPresenter", shell => new SnapPresenterSettingsPane(shell));
        SettingsPaneRegistry.Register("autoSwitcher", shell => new AutoSwitcherSettingsPane(shell));
        SettingsPaneRegistry.Register("modules", shell => new FeaturePacksSettingsPane(shell));
        SettingsPaneRegistry.Register("subscription", shell => new SubscriptionSettingsPane(shell));

        // Suite › SnapPresenter Integration Settings… lands on the pane registered above.
        ShellSlots.WhenReady(shell => shell.Router.Register("suite.snapPresenterSettings",
            () => shell.Tray.Present(PelvaLia.Core.ViewModels.Shell.TraySurface.Settings("snapPresenter")),
            () => shell.ModuleUnlocked("snapPresenter")));
    }

}
