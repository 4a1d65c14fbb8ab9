using System.Runtime.CompilerServices;
using PelvaLia.App.Views;
using PelvaLia.Core.Localization;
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
        TrayPanelRegistry.Register(TraySurfaceKind.Settings, s => new SettingsView(s));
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
                (PaletteAction.ToggleBibleLayer, "pack.ministry.bibleLayer"), (PaletteAction.SaveCurrentProfile, "file.saveProfile"),
            })
                shell.Router.Register("palette." + action, () => shell.Router.Execute(menuId), () => shell.Router.CanExecute(menuId));

            // The camera effects run as the Creators pack cards do, on the live camera, behind the
            // same unlocks; a refusal (such as no camera live) shows as a notice.
            var packs = shell.Studio.PackActionKeys;
            foreach (var (action, key) in new (PaletteAction, string)[]
            {
                (PaletteAction.CrashZoom, "creators.crashZoom"), (PaletteAction.HeroShot, "creators.heroShot"),
                (PaletteAction.LightLeak, "creators.lightLeak"), (PaletteAction.SpeedRamp, "creators.speedRamp"),
                (PaletteAction.CinematicFreeze, "creators.freezeFrame"), (PaletteAction.DollyZoomCard, "creators.dollyZoom"),
            })
                shell.Router.Register("palette." + action, () => packs.Run(key, reason => shell.ShowTransient(L10n.Get(reason))),
                    () => packs.IsAvailable(key));

            // The rest do what the control API's verb of the same name does.
            var studio = shell.Studio;
            shell.Router.Register("palette." + PaletteAction.ClearCameraOverride, () => studio.CommandOverrideSourceId = null);
            shell.Router.Register("palette." + PaletteAction.ClearStillOverride, () => studio.StillOverrideSourceId = null);
            shell.Router.Register("palette." + PaletteAction.CameraDiscovery, studio.RefreshSources);
            shell.Router.Register("palette." + PaletteAction.CancelPTZCapabilityTest, () => studio.Ptz?.CancelCapabilityProbe());
            shell.Router.Register("palette." + PaletteAction.ToggleCompanionServer, () =>
            {
                if (studio.Companion?.Server is { } server) _ = server.IsRunning ? server.StopAsync() : server.StartAsync();
            }, () => studio.Companion is not null, () => studio.Companion?.Server.IsRunning == true);
            shell.Router.Register("palette." + PaletteAction.TogglePerformanceMode, () =>
            {
                studio.Settings.PerformanceMode = !studio.Settings.PerformanceMode;
                studio.SettingsChanged();
            }, null, () => studio.Settings.PerformanceMode);
            // The platform's purge, handed to the control API's commands at start.
            shell.Router.Register("palette." + PaletteAction.PurgeDisposableCaches,
                () => AppHost.Instance?.Services.Commands.PurgeCaches?.Invoke(),
                () => AppHost.Instance?.Services.Commands.PurgeCaches is not null);
        });
    }
}
