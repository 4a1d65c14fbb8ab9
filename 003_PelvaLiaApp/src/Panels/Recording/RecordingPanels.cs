/*
 * Supplies the shared plumbing for the recordings UI and registers that UI with the rest of the
 * app. RecordingHubBridge holds optional hooks other code fills in, and RecordingUi gathers
 * glyphs, brushes, pickers, shell launches and small layout builders for the panes. Registration
 * runs when the module loads. It adds the settings pane and tray panels at once, then defers the
 * command routes until the shell is ready, because the routes need its router and studio.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Shell;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Recording;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Recording;

/// <summary>
/// Hooks the rest of the app sets for the recordings panels.
/// </summary>
public static class RecordingHubBridge
{
    /// <summary>Live feed options for the recordings panes.</summary>
    public static Func<IReadOnlyList<RecordingFeedOption>>? Feeds { get; set; }

    /// <summary>Called when a recording's download-later flag changes.</summary>
    public static Action<Guid, bool>? DownloadLaterPolicy { get; set; }

    /// <summary>
    /// Does nothing while no policy has been assigned, so callers never need to check for one.
    /// </summary>
    internal static void DownloadLaterChanged(Guid id, bool on) => DownloadLaterPolicy?.Invoke(id, on);
}

/// <summary>Glyphs and small helpers the recordings panels share.</summary>
internal static class RecordingUi
{
    public const string WarningGlyph = "\uE7BA";
    public const string CheckGlyph = "\uE73E";
    public const string ErrorGlyph = "\uEA39";
    public const string InfoGlyph = "\uE946";
    public const string FolderGlyph = "\uE8B7";
    public const string RecordGlyph = "\uE7C8";
    public const string StopGlyph = "\uE71A";
    public const string PauseGlyph = "\uE769";
    public const string PlayGlyph = "\uE768";
    public const string GearGlyph = "\uE713";
    public const string LinkGlyph = "\uE71B";
    public const string CopyGlyph = "\uE8C8";
    public const string OpenGlyph = "\uE8A7";
    public const string SearchGlyph = "\uE721";
    public const string RefreshGlyph = "\uE72C";
    public const string ClearGlyph = "\uE894";
    public const string ChatGlyph = "\uE8F2";
    public const string AntennaGlyph = "\uE968";
    public const string CalendarGlyph = "\uE787";
    public const string PhotoGlyph = "\uE91B";
    public const string SpeedGlyph = "\uEC4A";
    public const string TrashGlyph = "\uE74D";
    public const string PlusGlyph = "\uE710";
    public const string ChevronGlyph = "\uE76C";
    public const string CutGlyph = "\uE8C6";
    public const string VerticalGlyph = "\uE70F";
    public const string WaveGlyph = "\uE9D9";
    public const string HourglassGlyph = "\uE9D9";

    /// <summary>A themed brush by name.</summary>
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Runs the action inline when there is no queue or the caller is already on the queue's
    /// thread; otherwise it is enqueued to run later on that thread.
    /// </summary>
    public static void Post(DispatcherQueue? queue, Action action)
    {
        if (queue is null || queue.HasThreadAccess)
        {
            action();
            return;
        }

        queue.TryEnqueue(() => action());
    }

    /// <summary>A folder chooser.</summary>
    public static async Task<string?> PickFolder(string prompt = "Select Location")
    {
        Windows.Storage.Pickers.FolderPicker picker = new() { CommitButtonText = prompt };
        // A folder picker needs at least one file-type filter entry before it will show, so the
        // wildcard is added.
        picker.FileTypeFilter.Add("*");
        if (App.Main is { } main)
        {
            // In a desktop WinUI app the picker has to be tied to a window handle; with no main
            // window this step is skipped.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(main));
        }
        Windows.Storage.StorageFolder? folder = await picker.PickSingleFolderAsync();
        // Cancelling the dialog gives a null folder, so the method returns null.
        return folder?.Path;
    }

    /// <summary>Reveals a file in its folder, selecting it.</summary>
    public static void Reveal(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // For an existing file such as C:\takes\a.mp4, Explorer gets /select,"C:\takes\a.mp4" and
        // opens the folder with that file highlighted; any other path, such as a folder, is opened
        // directly.
        string arguments = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"";
        // A Win32Exception from the launch is swallowed, so a failed reveal is silent.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { /* unavailable — nothing to reveal */ }
    }

    /// <summary>Opens an absolute URL with its default handler.</summary>
    public static void OpenUrl(string url)
    {
        // Relative or malformed strings are ignored without notice. The launch is started but not
        // awaited, so this returns at once.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            _ = Windows.System.Launcher.LaunchUriAsync(uri);
        }
    }

    /// <summary>Places text on the clipboard.</summary>
    public static void Copy(string text)
    {
        // Setting a new package replaces whatever text was on the clipboard.
        Windows.ApplicationModel.DataTransfer.DataPackage package = new();
        package.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
    }

    /// <summary>A titled settings group on the kit's shared rule.</summary>
    public static StackPanel Group(string title, params UIElement[] children)
    {
        StackPanel body = Kit.VStack(8);
        body.Children.Add(Kit.Label(title, 13, true));
        body.Children.Add(Kit.Divider());
        foreach (UIElement child in children)
        {
            // Null children are skipped, so callers can pass conditional elements inline.
            if (child is not null) body.Children.Add(child);
        }
        return body;
    }

    /// <summary>Wraps a pane body in a vertical scroller.</summary>
    public static ScrollViewer Scroll(UIElement body) => new()
    {
        Content = body,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    /// <summary>Colored caption text — the panel floor's voice for status.</summary>
    public static TextBlock Colored(string text, string brushKey, double size = 11, bool wrap = true)
    {
        TextBlock block = Kit.Caption(text, size);
        block.Foreground = Brush(brushKey);
        // When wrap is false the caption stays on one line; otherwise it breaks only between whole
        // words.
        block.TextWrapping = wrap ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap;
        // Status text is made selectable so it can be copied.
        block.IsTextSelectionEnabled = true;
        return block;
    }

    /// <summary>A glyph-plus-sentence notice row.</summary>
    public static StackPanel Notice(string glyph, string text, string brushKey)
    {
        FontIcon icon = Kit.Glyph(glyph, 12, Brush(brushKey));
        icon.VerticalAlignment = VerticalAlignment.Top;
        // The 2px top margin pairs with top alignment to line the glyph up with the first line of
        // a wrapped sentence.
        icon.Margin = new Thickness(0, 2, 0, 0);
        return Kit.HStack(6, icon, Colored(text, brushKey));
    }

    /// <summary>A full-width themed button with a centered label.</summary>
    public static Button Wide(string text, Action click, bool accent, bool enabled = true, string? tip = null)
    {
        Button button = Kit.TextButton(text, click, accent, tip);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.MinHeight = 40;
        button.IsEnabled = enabled;
        return button;
    }

    /// <summary>A vertical section whose content can be rebuilt in place and whose height
    /// collapses when it has nothing to show — so a pane never renders an empty gap.</summary>
    public sealed class Section : ContentControl
    {
        /// <summary>
        /// The builder is called once on construction and again on each Refresh; returning null
        /// hides the section.
        /// </summary>
        private readonly Func<UIElement?> _build;

        public Section(Func<UIElement?> build)
        {
            _build = build;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Building in the constructor means the section is already filled, or collapsed,
            // before its first layout.
            Refresh();
        }

        public void Refresh()
        {
            UIElement? content = _build();
            Content = content;
            // Collapsing rather than just clearing Content is what removes the empty gap the
            // section would otherwise leave.
            Visibility = content is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}

// ---------------------------------------------------------------------------------------------
// The recordings registrations: options panes, panels, and the action routes.
// ---------------------------------------------------------------------------------------------

/// <summary>Module-init registrations for the recordings UI.</summary>
internal static class Registration
{
    /// <summary>
    /// Runs once when the assembly loads, ahead of other code in the module, so the registries are
    /// filled before any shell asks for panes.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        SettingsPaneRegistry.Register("recording", shell => new RecordingSettingsPane(shell));
        TrayPanelRegistry.Register(TraySurfaceKind.RecordingArchive, shell => new RecordingArchivePane(shell), "Find a Recording...", false);
        TrayPanelRegistry.Register(TraySurfaceKind.TakeComparison, shell => new CompareTakesPane(shell), "Compare Takes...", false);

        // ??= keeps any Reveal hook already set and only supplies the Explorer-based one as a
        // default.
        RecordingHub.Reveal ??= RecordingUi.Reveal;

        ShellSlots.WhenReady(shell =>
        {
            // Builds a fresh pane view model on each call. A successful start opens the Broadcast
            // panel; any other outcome shows the pane's last error, if there is one.
            void StartFromMenu()
            {
                RecordingPaneViewModel pane = new(shell.Studio, () => shell.Level.Effective, shell.ModuleUnlocked);
                if (pane.Start() is RecordingStartOutcome.Started)
                {
                    shell.Tray.Present(TraySurface.Panel(PanelType.Broadcast));
                    return;
                }

                if (pane.LastError is { } message)
                {
                    shell.ShowTransient(message);
                }
            }

            ShellCommandRouter router = shell.Router;
            Studio studio = shell.Studio;

            // Each predicate ties its route to the recording state. With studio.Recording null, is
            // { IsRecording: false } is false, so start is unavailable until a recording object
            // exists. Pause needs State Recording and resume needs Paused.
            router.Register("live.record.start", StartFromMenu,
                () => studio.Recording is { IsRecording: false });
            router.Register("live.record.pause", studio.PauseRecording,
                () => studio.Recording?.State is RecordingState.Recording);
            router.Register("live.record.resume", studio.ResumeRecording,
                () => studio.Recording?.State is RecordingState.Paused);
            router.Register("live.record.stop", studio.StopRecording,
                () => studio.Recording is { IsRecording: true });
            router.Register("file.findRecording", () => shell.Tray.Present(TraySurface.RecordingArchive()));
            // Take comparison is gated on the takeReview module; without it, a transient message
            // is shown instead of the tray surface.
            router.Register("file.compareTakes", () =>
            {
                if (!shell.ModuleUnlocked("takeReview"))
                {
                    shell.ShowTransient(L10n.Get("Part of the Movie Pack."));
                    return;
                }
                shell.Tray.Present(TraySurface.TakeComparison());
            });

            // Toggles on the current state: stop when recording, otherwise start through the same
            // path as the menu, with the same error handling.
            router.Register("palette." + PaletteAction.ToggleRecording, () =>
            {
                if (studio.Recording is { IsRecording: true }) studio.StopRecording();
                else StartFromMenu();
            });
            // The palette pause and resume routes are registered without predicates, unlike the
            // menu routes above.
            router.Register("palette." + PaletteAction.PauseRecording, studio.PauseRecording);
            router.Register("palette." + PaletteAction.ResumeRecording, studio.ResumeRecording);
            router.Register("palette." + PaletteAction.ToggleRecordIndividualFeeds, () =>
            {
                if (!shell.ModuleUnlocked("isoRecording"))
                {
                    shell.ShowTransient(L10n.Get("Part of the Movie Pack."));
                    return;
                }
                // Flips the setting, then SettingsChanged notifies the studio of the change.
                studio.Settings.RecordIndividualFeeds = !studio.Settings.RecordIndividualFeeds;
                studio.SettingsChanged();
            });

            // Attached last, once every route is registered.
            RecordingBadges.Attach(shell);
        });
    }
}
