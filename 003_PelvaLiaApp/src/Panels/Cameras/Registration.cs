/*
 * Registers the camera tray surfaces when the assembly loads, then defers the rest until the shell
 * reports ready. At that point it builds the strip and pane view models that the static fields
 * keep, and mirrors the strip's camera count into the shell. It also installs the still,
 * board-reader and scoreboard-box hooks on CameraHub, surfaces pending NDI cameras and registers
 * the router commands. The command closures read the static fields, which are assigned earlier in
 * the same ready callback.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Sports;
using PelvaLia.App.Shell;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Media;
using PelvaLia.Media.Recording;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// Registers the camera panes with the tray and, once the shell is ready, sets up the
/// camera strip, the camera commands and the shell hooks for stills and the scoreboard.
/// </summary>
internal static class Registration
{
    /// <summary>
    /// Both fields are null until the shell-ready callback assigns them; the router commands that
    /// use them are registered after that, inside the same callback.
    /// </summary>
    private static CameraStripViewModel _strip = null!;
    private static CamerasPaneViewModel _commands = null!;

    /// <summary>
    /// The module initializer runs these registrations when the assembly loads, before other code
    /// in it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        TrayPanelRegistry.RegisterPanel(PanelType.Cameras, shell => new CamerasPane(shell));

        TrayPanelRegistry.Register(TraySurfaceKind.CameraSettings, shell =>
        {
            var suffix = shell.Tray.Current?.Id ?? "";
            // Takes the text after the first dot of the current surface id. With no dot, IndexOf
            // gives -1 and the whole id is tried; with nothing current, the empty id fails to
            // parse, so the general cameras pane opens instead.
            var raw = suffix.Substring(suffix.IndexOf('.') + 1);
            return Guid.TryParse(raw, out var id) ? new CameraDetailPane(shell, id) : new CamerasPane(shell);
        });

        TrayPanelRegistry.Register(TraySurfaceKind.NewCameraDetected, shell => new NewCameraPane(shell, CameraHub.PendingNewCameras()),
            title: "New Camera Found");
        TrayPanelRegistry.Register(TraySurfaceKind.StalePoolReview, shell => new StalePoolPane(shell),
            title: "Previously Used Cameras");

        ShellSlots.WhenReady(shell =>
        {
            var studio = shell.Studio;
            _strip = new(studio, CameraHub.Live, CameraHub.Commands);
            _commands = new(studio, CameraHub.Live, CameraHub.Commands);
            // Only a non-null stale snapshot is copied onto the pane view model.
            if (CameraHub.StaleSnapshot is { } salvage) _commands.StaleSnapshot = salvage;
            ShellSlots.CameraStrip.Content = new CameraStripPanel(_strip, shell);
            // Sets the count once now; the handler then keeps it in step whenever the strip raises
            // a CameraCount change.
            ShellSlots.SetCameraCount(_strip.CameraCount);
            _strip.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CameraStripViewModel.CameraCount))
                    ShellSlots.SetCameraCount(_strip.CameraCount);
            };
            WireShellHooks(shell);
            // Watch NDI discovery, and check once now for sources already waiting.
            void PresentPending() => studio.Dispatcher.Post(() =>
            {
                // Posted through the studio dispatcher, so the check and the tray call run there
                // whichever thread raises NewNdiSourcesFound.
                if (CameraHub.PendingNewCameras().Any())
                    shell.Tray.Present(TraySurface.NewCameraDetected());
            });
            studio.NewNdiSourcesFound += PresentPending;
            PresentPending();

            var cmd = shell.Router;
            cmd.Register("live.cameras.groupRows", () => _strip.GroupedIntoRows = !_strip.GroupedIntoRows,
                isChecked: () => _strip.GroupedIntoRows);
            cmd.Register("live.cameras.clickOverride", () => _strip.ClickToOverrideEnabled = !_strip.ClickToOverrideEnabled,
                isChecked: () => _strip.ClickToOverrideEnabled);
            cmd.Register("live.cameras.removeStale",
                () => { _commands.Refresh(); _ = Confirm(_commands.RemoveStaleTitle, _commands.RemoveStaleMessage,
                    L10n.Get("Remove"), _commands.RemoveAll); }, canExecute: () => _commands.CanRemoveStale);
            cmd.Register("live.cameras.resetNames",
                () => _ = Confirm(CamerasPaneViewModel.ResetStaleNamesTitle, CamerasPaneViewModel.ResetStaleNamesMessage,
                    L10n.Get("Reset"), () => _commands.ResetStaleNames()));
            cmd.Register("live.cameras.reassign", () =>
            {
                var root = ShellSlots.CameraStrip.XamlRoot;
                // Does nothing when the strip has no XamlRoot yet or the app host has no commands.
                if (root != null && AppHost.Instance?.Services.Commands is { } c) _ = ReassignShortcutsSheet.ShowAsync(root, c);
            });
            for (var n = 1; n <= 18; n++)
            {
                var key = n;   // a loop's iteration variable is one closure, shared by every handler
                cmd.Register("key.digit." + n, () => AppHost.Instance?.Services.Commands.ActivateShortcut(key));
                cmd.Register("key.cameraMute." + n, () => AppHost.Instance?.Services.Commands.MuteShortcut(key));
                // The notification menu's Cut to N names the camera's position in production order.
                cmd.Register("live.cameras.cut." + n, () => CutToNumber(key));
                // Alt+1–9: a still of the camera that number drives.
                if (n <= 9) cmd.Register("key.still." + n, () =>
                {
                    // Looks up what this number key drives; only a camera target is captured, and
                    // any other target, no target or an unset CaptureStill does nothing.
                    if (AppHost.Instance?.Services.Commands is { } c && UnifiedShortcuts.TargetFor(
                            ShortcutKey.FromOrdinal(key), c.ShortcutAssignments()) is { Type: ShortcutTargetType.Camera } target)
                        CameraHub.CaptureStill?.Invoke(target.Id);
                });
            }
            cmd.Register("live.cameras.defaultScreen",
                () => AppHost.Instance?.Services.Commands.DefaultScreen(MenuCall("default_screen"), true, true));
            cmd.Register("live.cameras.resetMemory",
                () => _ = Confirm(CamerasPaneViewModel.ResetMemoryTitle,
                    CamerasPaneViewModel.ResetMemoryMessage, L10n.Get("Reset"), _commands.ResetCameraMemory));
        });
    }

    /// <summary>A call from the notification menu: the operator at this machine, on air allowed.</summary>
    private static Core.Control.ControlCall MenuCall(string method) => new(method,
        new Core.Control.ControlGrant("", "Notification menu", "Notification menu",
            DateTimeOffset.MinValue, DateTimeOffset.MaxValue, true), _ => { });

    /// <summary>Cuts to the camera at that position in production order, as the control API's switch_camera does.</summary>
    private static void CutToNumber(int number)
    {
        // Numbers are 1-based: Cut to 3 takes index 2, and with only two ordered cameras
        // ElementAtOrDefault gives null and the method returns without switching.
        if (AppHost.Instance?.Services.Commands is not { } c
            || c.OrderedCameras().ElementAtOrDefault(number - 1) is not { } entry) return;
        _ = c.SwitchCamera(MenuCall("switch_camera"), entry);
    }

    private static void WireShellHooks(ShellViewModel shell)
    {
        var studio = shell.Studio;

        // The ??= keeps any hook already installed; only an unset hook receives these shell-bound
        // versions.
        CameraHub.CaptureStill ??= async (Guid id) =>
        {
            var name = studio.Cameras.FirstOrDefault(c => c.Id == id)?.DisplayName ?? "";
            // A missing source or frame, a non-BGRA frame or a zero width fails the pattern and
            // reports the camera name instead of writing a file.
            if (studio.Source(id)?.LatestFrame?.ReadCpuCopy() is not { Order: PixelOrder.Bgra, Width: > 0 } frame)
            {
                shell.ShowTransient(L10n.Get("No frame to capture for %@", name));
                return;
            }
            // Each character invalid in file names becomes an underscore, so a camera named A/B
            // gives A_B.
            var safeName = string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                $"Camera_{safeName}_{DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
            // A stride equal to width × 4 means the rows are already contiguous. For example,
            // width 1920 needs 7680 bytes a row, so a stride of 7680 passes the data through
            // unchanged, and any other stride goes through PackRows.
            var pixels = frame.Stride == frame.Width * 4 ? frame.Data : PackRows(frame);
            try
            {
                await StillImages.WritePngAsync(path, pixels, frame.Width, frame.Height);
                shell.ShowTransient(L10n.Get("Captured still from %@", name));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                shell.ShowTransient(ex.Message);
            }
        };

        // True only when the board reader is enabled, its active venue's camera is this id and the
        // sports module is unlocked.
        CameraHub.IsBoardReaderCamera ??= (Guid id) =>
            studio.SportsBoardReaderSettings is { IsEnabled: true } reader
            && reader.ActiveVenue?.CameraID == id
            && shell.ModuleUnlocked("sports");

        CameraHub.OpenScoreboardBoxes ??= _ => SportsWindows.EditBoxes(shell, null);
    }

    /// <summary>
    /// Converts a padded BGRA frame into a tightly-packed buffer so
    /// <see cref="StillImages"/> emits a 4-channel PNG at exactly the native
    /// dimensions, without the row stride leaking into the file.
    /// </summary>
    private static ReadOnlyMemory<byte> PackRows(BgraFrame frame)
    {
        // Each row copies Width × 4 bytes from offset y × Stride to y × Width × 4. A 2×2 frame
        // with stride 12 copies bytes 0–7 to 0 and bytes 12–19 to 8, dropping the 4 padding bytes
        // per row.
        var dst = new byte[frame.Width * frame.Height * 4];
        for (var y = 0; y < frame.Height; y++)
            frame.Data.Slice(y * frame.Stride, frame.Width * 4)
                .CopyTo(dst.AsMemory(y * frame.Width * 4));
        return dst;
    }

    private static async Task Confirm(string title, string message, string confirm, Action action)
    {
        // With no XamlRoot the dialog cannot be shown, so the action is skipped entirely.
        var root = ShellSlots.CameraStrip.XamlRoot;
        if (root == null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords, MaxWidth = 420 },
            PrimaryButtonText = confirm,
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // Close is the default button, so Enter cancels; the action runs only when the primary
        // button is chosen.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            action();
    }
}
