using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using PelvaLia.App.Controls;
using PelvaLia.App.Shell;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Creators;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Creators;

/// <summary>Boot-time wiring for the Creators half: the shell panel, the teleprompter and camera-placement window openers, the commands, and the desktop and program-picture inputs.</summary>
internal static class Registration
{
    private static TeleprompterWindow? _window;
    private static CameraPlacementWindow? _placement;

    /// <summary>Whether the program monitor host is up.</summary>
    private static bool ProgramMonitorHostReady() => ProgramMonitorHost.Current is not null;

    /// <summary>
    /// This runs once when the module loads, so registration happens without any explicit call.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        TrayPanelRegistry.Register(TraySurfaceKind.Creators, s => new CreatorsPane(s), "Creators");
        // The window openers and inputs need shell.Studio, so they are wired only once the shell
        // exists.
        ShellSlots.WhenReady(shell =>
        {
            CreatorsHosting.Wire(shell);
            TeleprompterHub.OpenWindow = () =>
            {
                // There is one window at a time. Reopening activates the existing one, and Closed
                // clears the field so the next open builds a new window.
                if (_window == null)
                {
                    _window = new TeleprompterWindow(shell.Studio);
                    SecondaryWindows.Register(_window, () => L10n.Get("Teleprompter"));
                    _window.Closed += (_, _) => _window = null;
                }
                _window.Activate();
            };
            CameraPlacementHub.OpenWindow = () =>
            {
                if (_placement == null)
                {
                    _placement = new CameraPlacementWindow(shell.Studio);
                    SecondaryWindows.Register(_placement, () => L10n.Get("Camera Placement"));
                    _placement.Closed += (_, _) => _placement = null;
                }
                _placement.Activate();
            };
            CreatorsCommands.Register(shell);
            // A highlighter drag snaps to the text the program render shows.
            shell.Studio.Highlights.FindWords = () => Task.Run(() => AppHost.Instance?.Media.ProgramWords() ?? []);
            DesktopSignals.Attach(shell.Studio);                       // the props free-on-desktop real-Windows signals (cursor / key-or-click / foreground app)
            // If the host isn't up yet, Attach is retried once on the UI queue and still returns
            // silently if the host is missing. Off a UI thread nothing is queued.
            if (ProgramMonitorHostReady()) ProgramHighlightsInput.Attach(shell.Studio);   // click the program picture to add a spot
            else DispatcherQueue.GetForCurrentThread()?.TryEnqueue(() => ProgramHighlightsInput.Attach(shell.Studio));
        });
    }
}
