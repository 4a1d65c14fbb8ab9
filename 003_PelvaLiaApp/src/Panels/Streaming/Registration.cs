/*
 * Registers the streaming feature's broadcast tray panel and "streaming" settings pane as
 * factories when the module loads, then defers command wiring until the shell is ready. Once
 * ready, it captures the shell's Studio and registers router commands to start, pause, resume and
 * stop a broadcast, each gated by a broadcast-state predicate, plus palette actions registered
 * without predicates.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using PelvaLia.App.Panels.Streaming;
using PelvaLia.App.Shell;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Streaming;

/// <summary>
/// Streaming/Live feature registration.
/// Registers the broadcast panel, settings section and broadcast commands.
/// </summary>
internal static class Registration
{
    /// <summary>
    /// Runs automatically when the module initializes, so these registrations exist before other
    /// code in the module reads the registries.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        // Register broadcast panel
        TrayPanelRegistry.RegisterPanel(
            PanelType.Broadcast,
            shell => new BroadcastPane(shell),
            false);

        // Register settings pane
        SettingsPaneRegistry.Register(
            "streaming",
            shell => new StreamingSettingsPane(shell));

        // Router and Studio come from the shell instance, so command wiring waits for this
        // callback.
        ShellSlots.WhenReady(shell =>
        {
            // Register command router entries for streaming
            var studio = shell.Studio;

            // A null Broadcast fails the property pattern, so start stays disabled until a
            // Broadcast object exists.
            shell.Router.Register("live.broadcast.start",
                () => studio.StartBroadcastAsync(),
                () => studio.Broadcast is { IsBroadcasting: false, IsStarting: false });

            // A null IsPaused counts as not paused here.
            shell.Router.Register("live.broadcast.pause",
                () => studio.Broadcast?.Pause(),
                () => studio.Broadcast?.IsBroadcasting == true &&
                      studio.Broadcast?.IsPaused != true);

            shell.Router.Register("live.broadcast.resume",
                () => studio.Broadcast?.Resume(),
                () => studio.Broadcast?.IsPaused == true);

            shell.Router.Register("live.broadcast.stop",
                () => studio.StopBroadcastWithFadeAsync(),
                () => studio.Broadcast?.IsBroadcasting == true);

            // Register palette integration
            shell.Router.Register($"palette.{PaletteAction.ToggleBroadcast}",
                () =>
                {
                    // A null Broadcast counts as not broadcasting, so the toggle starts; stopping
                    // uses the no-fade variant.
                    if (studio.Broadcast?.IsBroadcasting != true)
                        studio.StartBroadcastAsync();
                    else
                        studio.StopBroadcastAsync();
                });

            // With no predicate, a null Broadcast makes this a no-op.
            shell.Router.Register($"palette.{PaletteAction.PauseBroadcast}",
                () => studio.Broadcast?.Pause());

            shell.Router.Register($"palette.{PaletteAction.ResumeBroadcast}",
                () => studio.Broadcast?.Resume());

            shell.Router.Register($"palette.{PaletteAction.StopBroadcastWithFade}",
                () => studio.StopBroadcastWithFadeAsync());
        });
    }
}
