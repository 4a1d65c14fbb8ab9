using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using PelvaLia.App.Shell;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Scripture;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Scripture;

/// <summary>
/// Wires Scripture in: the Auto-Display settings pane, the Quick Scripture tray, the Ministry and
/// program-key commands, the strip above the program output, and the per-overlay Scripture editor.
/// </summary>
internal static class Registration
{
    private static ScriptureService? _service;

    /// <summary>The one scripture service the strip, the commands and every editor share.</summary>
    internal static ScriptureService Service(ShellViewModel shell)
        => _service ??= new ScriptureService(shell.Studio, shell.Studio.Bibles, shell.Studio.ScriptureDetector);

    /// <summary>Runs once when the module loads, so nothing else needs to call it.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        SettingsPaneRegistry.Register("scriptureAutoDisplay", shell => new ScriptureAutoDisplaySettingsPane(shell));
        TrayPanelRegistry.Register(TraySurfaceKind.QuickScripture,
            shell => new QuickScripturePane(shell, Service(shell)), title: "Quick Scripture Entry");
        // The commands and the strip need the studio, so they wait for a live shell.
        ShellSlots.WhenReady(shell =>
        {
            var service = Service(shell);
            ScriptureCommands.Register(shell, service);
            // A verse shown here goes on to the scripture mesh and SnapPresenter.
            service.Shown += shown => PelvaLia.App.Platform.HubWiring.Links?.Mirror(shown);
            ProgramKeyCommands.Register(shell, service);
            if (ShellSlots.ScriptureStrip is { } strip) strip.Content = new ScriptureStripView(shell, service);
        });
    }

    /// <summary>Builds the Scripture overlay's editor for the selected scene entry.</summary>
    internal static UIElement ScriptureEditor(ShellViewModel shell, Overlay overlay,
                                              SceneOverlay placement, StudioScene scene)
        => new ScriptureEditorPane(shell, Service(shell), overlay, placement, scene);
}
