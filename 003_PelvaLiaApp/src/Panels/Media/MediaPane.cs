/*
 * Shows the media library as a card containing category filters with counts, one row per item with
 * a Live/Stop toggle, and buttons to take the selection live, import, capture a still and flip the
 * order. A second card shows details for the selected item. All state is read from
 * MediaPaneViewModel: each click changes it and then calls Build, which clears and recreates
 * everything. Studio property changes and MediaHub import requests queue Build or ImportAsync on
 * the dispatcher. Before importing, the pane makes sure a destination folder exists, asking for a
 * stills folder through the Get Ready view model when neither it nor the recording directory is
 * set.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.App.Panels.GetReady;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Media;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Media;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Media;

/// <summary>
/// The Media panel: the library's images and videos by category, each taken live or off with one click, the
/// selected item's trim, importing files and capturing a still of the program.
/// </summary>
public sealed class MediaPane : UserControl
{
    private readonly MediaPaneViewModel _vm;
    private readonly ShellViewModel _shell;
    private readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(8) };

    public MediaPane(ShellViewModel shell)
    {
        // The view model calls this lambda on demand, so it sees the current control level rather
        // than the level at construction.
        _vm = new MediaPaneViewModel(shell.Studio, () => shell.Level.IsVisible(ControlLevel.More));
        _shell = shell;
        Content = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Subscribed once, here in the constructor, and removed on Unloaded.
        shell.Studio.PropertyChanged += OnStudioChanged;
        Loaded += (_, _) =>
        {
            // The import event is attached on each Loaded and detached on each Unloaded, so the
            // handler is never left attached after the pane leaves the tree.
            MediaHub.ImportRequested += OnImportRequested;
            // An Import asked for before the panel existed is served now.
            if (MediaHub.TakePending()) _ = ImportAsync();
        };
        Unloaded += (_, _) =>
        {
            MediaHub.ImportRequested -= OnImportRequested;
            shell.Studio.PropertyChanged -= OnStudioChanged;
        };
        Build();
    }

    private void OnStudioChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => DispatcherQueue?.TryEnqueue(Build);

    /// <summary>
    /// The import request is handed to the dispatcher, so the picker is always started from there.
    /// </summary>
    private void OnImportRequested() => DispatcherQueue?.TryEnqueue(() => _ = ImportAsync());

    private void Build()
    {
        _body.Children.Clear();
        var tint = PanelBrushes.Static("BrandPurpleBrush");

        var filters = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (var c in MediaPaneViewModel.Categories)
        {
            var category = c;
            // Each filter button shows the category label followed by its item count. Clicking one
            // sets the category and rebuilds straight away rather than waiting for a change event.
            var b = Kit.TextButton($"{MediaPaneViewModel.CategoryLabel(c)} {_vm.Count(c)}",
                () => { _vm.Category = category; Build(); }, accent: _vm.Category == c, tip: _vm.CategoryHelp(c));
            filters.Children.Add(b);
        }

        var items = Kit.VStack(2);
        foreach (var item in _vm.LibraryItems) items.Children.Add(Row(item));
        // An empty list shows a placeholder caption instead of rows.
        if (_vm.LibraryItems.Count == 0) items.Children.Add(Kit.Caption(_vm.NothingRecentText));
        // The More button appears only when OlderCount is positive, and each click flips
        // LibraryShowsAll.
        if (_vm.OlderCount > 0)
            items.Children.Add(Kit.TextButton(_vm.MoreTitle, () => { _vm.LibraryShowsAll = !_vm.LibraryShowsAll; Build(); }, tip: _vm.MoreHelp));

        var take = Kit.TextButton(_vm.TakeLiveTitle, () => { _vm.TakeLive(); Build(); }, accent: true, tip: _vm.TakeLiveHelp);
        take.IsEnabled = _vm.TakeLiveEnabled;
        var import = Kit.TextButton(L10n.Get("Import…"), () => _ = ImportAsync());
        var capture = Kit.TextButton(L10n.Get("Capture Still"), () => { _vm.Capture(); Build(); });
        capture.IsEnabled = _vm.CanCapture;
        var order = Kit.TextButton(_vm.OrderTitle, () => { _vm.ToggleOrder(); Build(); }, tip: _vm.OrderHelp);

        var library = Kit.VStack(8, filters, items, Kit.HStack(6, take, import, capture, order));
        _body.Children.Add(PanelCards.Card(L10n.Get("Media"), _vm.LibrarySummary, _vm.ProgramSummary, library, expanded: true, tint: tint));
        // The details card is added only while an item is selected.
        if (_vm.Selected is { } selected) _body.Children.Add(Details(selected, tint));
    }

    private UIElement Row(MediaItem item)
    {
        bool live = _vm.IsLive(item.Id);
        var name = Kit.Label(item.Name, 12, bold: live);
        // An item whose Number is null gets an empty string in the number cell.
        var texts = Kit.HStack(6, Kit.Mono(_vm.Number(item)?.ToString() ?? "", 10), name, Kit.Caption(_vm.KindText(item), 10));
        var toggle = Kit.TextButton(live ? L10n.Get("Stop") : L10n.Get("Live"), () => { _vm.ToggleLive(item.Id); Build(); }, accent: live);
        var grid = new Grid { ColumnSpacing = 6, Padding = new Thickness(4, 2, 4, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(texts);
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        if (_vm.SelectedId == item.Id) grid.Background = Kit.Static("RaisedBrush");
        // Tapping a row selects it and rebuilds, which moves the raised background to that row.
        grid.Tapped += (_, _) => { _vm.SelectedId = item.Id; Build(); };
        return grid;
    }

    /// <summary>The selected item: where it came from, and for a video its trim points and a restart.</summary>
    private UIElement Details(MediaItem item, Microsoft.UI.Xaml.Media.Brush tint)
    {
        // The item's picture, decoded at the card's width.
        var thumb = new Image { MaxHeight = 135, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        // The load task is discarded. The image fills in whenever the task completes, which may be
        // after the card is already displayed.
        _ = MediaThumbs.Load(item, thumb, 240);
        var body = Kit.VStack(6, thumb,
            Kit.Caption(MediaPaneViewModel.SourceText(item)),
            Kit.Caption(MediaPaneViewModel.AddedText(item)));
        if (item.IsVideo)
        {
            // A trim point that is null shows as an empty field; set ones use the current culture.
            // Edits go to SetTrim, with true for the start point and false for the end.
            body.Children.Add(Kit.Row(L10n.Get("Start"), Kit.Field(MediaPaneViewModel.TimecodePrompt(true),
                item.VideoStartTime?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "", t => _vm.SetTrim(item.Id, true, t))));
            body.Children.Add(Kit.Row(L10n.Get("End"), Kit.Field(MediaPaneViewModel.TimecodePrompt(false),
                item.VideoEndTime?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "", t => _vm.SetTrim(item.Id, false, t))));
            body.Children.Add(Kit.TextButton(L10n.Get("Restart Video"), () => _vm.RestartVideo(item.Id)));
        }
        return PanelCards.Card(_vm.SelectedSummary, body: body, expanded: true, tint: tint);
    }

    private async System.Threading.Tasks.Task ImportAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        foreach (var ext in MediaItem.AddableExtensions) picker.FileTypeFilter.Add(ext);
        // WinUI desktop pickers need a window handle. When App.Main is null, the picker is used
        // without one.
        if (App.Main is { } window)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        var files = await picker.PickMultipleFilesAsync();
        // A cancelled pick yields null or no files, and nothing is imported.
        if (files is null || files.Count == 0) return;
        // With no folder to copy into nothing would be added: the stills folder is asked for first.
        if (string.IsNullOrWhiteSpace(_vm.StillsFolder) && string.IsNullOrWhiteSpace(_shell.Studio.Settings.RecordingDirectory)
            && await AskStillsFolder(_shell) is null) return;
        // Only the file paths reach the view model; Build then shows the new items.
        _vm.Import(files.Select(f => f.Path));
        Build();
    }

    /// <summary>The stills folder chooser, as Get Ready asks it: the recording pane's folder picker, then
    /// SetStillsFolder. Null when the operator cancels.</summary>
    internal static async Task<string?> AskStillsFolder(ShellViewModel shell)
    {
        // A cancelled folder pick returns null and leaves the stills folder unchanged.
        if (await RecordingUi.PickFolder(L10n.Get("Select Folder")) is not { } folder) return null;
        GetReadyHub.ViewModel(shell).SetStillsFolder(folder);
        return folder;
    }
}
