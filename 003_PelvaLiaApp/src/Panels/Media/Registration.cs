using PelvaLia.App.Shell;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Media;

internal static class Registration
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        TrayPanelRegistry.RegisterPanel(PanelType.Stills,
            shell => new MediaPane(shell), false);

        ShellSlots.WhenReady(shell =>
        {
            // Open the Media panel and stage an Import request for its library.
            shell.Router.Register("create.media.load", () =>
            {
                // Skip re-presenting a panel that is already open.
                if (shell.Tray.Current?.AsPanel is not PanelType.Stills)
                    shell.Tray.Present(TraySurface.Panel(PanelType.Stills));
                // Enqueued so the request runs on a later dispatcher turn, after Present; with no
                // subscriber yet, MediaHub latches it.
                App.Main?.DispatcherQueue.TryEnqueue(MediaHub.RequestImport);
            }, null, null);

            // Create › Media › Capture Still and the palette's Capture Program Still: the program
            // into the media library, while the snapshot hook is wired.
            var studio = shell.Studio;
            // A still with no folder opens the chooser; that capture finds none, the next one files into the folder picked.
            studio.PickStillsFolder = () => { App.Main?.DispatcherQueue.TryEnqueue(() => _ = MediaPane.AskStillsFolder(shell)); return null; };
            Action capture = () => studio.CaptureProgramToMedia();
            Func<bool> canCapture = () => studio.CaptureProgramSnapshotHook is not null;
            shell.Router.Register("create.media.captureStill", capture, canCapture);
            shell.Router.Register("palette." + PaletteAction.CaptureStill, capture, canCapture);
            // Ctrl+0 takes the same program still.
            shell.Router.Register("key.stillProgram", capture, canCapture);
        });
    }
}
