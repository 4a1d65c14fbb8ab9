/*
 * Shows a window listing the saved games, filtered by a search box, next to the details of the
 * selected game. Two fields outlive every rebuild: _selected, the chosen game's ID, and _export,
 * the last export message. RefreshList rebuilds both the list and the detail pane, so selection,
 * searching and export progress all pass through it. Refresh also updates the note about
 * unreadable saves, and the constructor and the reload button use it, while typing a search calls
 * only RefreshList.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Sports;

namespace PelvaLia.App.Panels.Sports;

/// <summary>The game archive: the saved games, searchable, with each game's chapters, clips and
/// exports.</summary>
internal sealed class GameArchiveView : UserControl
{
    private readonly GameArchiveViewModel _vm;
    private readonly StackPanel _list = Kit.VStack(2);
    private readonly ContentControl _detail = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Empty unless some saved games could not be read, in which case it holds the view model's
    /// text about them.
    /// </summary>
    private readonly TextBlock _unreadable = Kit.Caption("");
    /// <summary>
    /// May be null or name a game the filter hides; the detail pane asks _vm.Game for it and shows
    /// a prompt when nothing comes back.
    /// </summary>
    private Guid? _selected;
    /// <summary>
    /// The last export's message and, when there is one, the folder to open; null hides the result
    /// row.
    /// </summary>
    private (string Message, string? Folder)? _export;

    /// <summary>Sets the Sports › Game Archive… window factory when the assembly loads.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() =>
        SportsWindows.GameArchive = shell => SportsWindows.Show("archive", L10n.Get("Game Archive"),
            (900, 700), () => new GameArchiveView(shell));

    public GameArchiveView(Core.ViewModels.Shell.ShellViewModel shell)
    {
        _vm = new GameArchiveViewModel(shell.Studio);
        // The games are loaded before the first shown game is selected; with no games the
        // selection stays null.
        _vm.Reload();
        _selected = _vm.Shown.FirstOrDefault()?.Id;

        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 8, Padding = new Thickness(16) };
        // The list column is a fixed 280 wide, and the detail takes the rest; the header spans
        // both columns.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = Kit.HStack(12, Kit.Label(L10n.Get("Game Archive"), 22),
            Kit.Field(L10n.Get("Search teams, players or sport"), _vm.Query, q => { _vm.Query = q; RefreshList(); }, 240),
            Kit.IconButton(RecordingUi.RefreshGlyph, L10n.Get("Reload the saved games"), () => { _vm.Reload(); Refresh(); }),
            _unreadable);
        Grid.SetColumnSpan(header, 2);
        grid.Children.Add(header);

        var list = RecordingUi.Scroll(_list);
        Grid.SetRow(list, 1);
        grid.Children.Add(list);

        var detail = RecordingUi.Scroll(_detail);
        Grid.SetRow(detail, 1);
        Grid.SetColumn(detail, 1);
        grid.Children.Add(detail);

        Content = grid;
        Refresh();
    }

    private void Refresh()
    {
        // The unreadable note is set only here, so a search, which calls RefreshList directly,
        // leaves it as it was.
        _unreadable.Text = _vm.Unreadable > 0 ? _vm.UnreadableText : "";
        RefreshList();
    }

    private void RefreshList()
    {
        _list.Children.Clear();
        var games = _vm.Shown;
        if (games.Count == 0) _list.Children.Add(Kit.Caption(L10n.Get("No saved games.")));
        foreach (var game in games)
        {
            // A copy of the ID for this row's click handler to capture.
            var id = game.Id;
            var row = new Button
            {
                Content = Kit.VStack(2, Kit.Label(_vm.RowTitle(game), 12, bold: id == _selected), Kit.Caption(_vm.RowDetail(game), 10)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 4, 8, 4),
            };
            // Choosing a game clears the export result, so another game's message does not show
            // under the new one.
            row.Click += (_, _) => { _selected = id; _export = null; RefreshList(); };
            _list.Children.Add(row);
        }
        // The detail is rebuilt along with the list on every call, which is how a new _export
        // appears.
        _detail.Content = _vm.Game(_selected) is { } log ? Detail(log) : Kit.Caption(L10n.Get("Pick a saved game."));
    }

    /// <summary>The game's chapters (ready to paste into a video description), its clips, and the
    /// two exports.</summary>
    private UIElement Detail(GameLog log)
    {
        var root = Kit.VStack(12,
            Kit.Label(_vm.RowTitle(log), 16, bold: true),
            Kit.Caption(_vm.RowDetail(log)));

        var chapters = _vm.Chapters(log);
        // An empty chapters string leaves out the whole Chapters group.
        if (chapters.Length > 0)
            root.Children.Add(RecordingUi.Group(L10n.Get("Chapters"),
                Kit.Mono(chapters),
                Kit.TextButton(L10n.Get("Copy Chapters"), () => RecordingUi.Copy(chapters))));

        var clips = Kit.VStack(4);
        if (log.Clips.Count == 0) clips.Children.Add(Kit.Caption(L10n.Get("No clips were saved in this game.")));
        foreach (var clip in log.Clips)
        {
            var exists = _vm.ClipExists(clip);
            // Each line shows the local short time, the camera, the duration rounded to whole
            // seconds (12.6 shows as 13s), then the player numbers.
            var line = $"{clip.CreatedAt.ToLocalTime():t} · {clip.CameraName} · {clip.DurationSeconds:0}s {GameArchiveViewModel.PlayerNumbers(clip)}";
            // A clip whose file is missing is shown in the warning colour, without the
            // show-in-folder button.
            clips.Children.Add(exists
                ? Kit.HStack(6, Kit.Caption(line, 11, 0.9),
                    Kit.IconButton(RecordingUi.FolderGlyph, L10n.Get("Show in folder"), () => RecordingUi.Reveal(clip.Path), 10))
                : RecordingUi.Colored(line + " — " + L10n.Get("file missing"), "WarningBrush"));
        }
        root.Children.Add(RecordingUi.Group(L10n.Get("Clips"), clips));

        var exports = Kit.HStack(8,
            Kit.TextButton(L10n.Get("Export Player Folders"), () =>
            {
                // The player-folder export runs to completion before the detail is rebuilt with
                // its result.
                _export = _vm.ExportPlayerFolders(log);
                RefreshList();
            }));
        if (_vm.CanExportVertical)
            exports.Children.Add(Kit.TextButton(L10n.Get("Export Vertical Clips"), async () =>
            {
                // The vertical export first shows a progress message, then awaits the export and
                // rebuilds again with its result.
                _export = (L10n.Get("Writing vertical clips…"), null);
                RefreshList();
                _export = await _vm.ExportVerticalClips(log);
                RefreshList();
            }));
        root.Children.Add(RecordingUi.Group(L10n.Get("Export"), exports, ExportResult()));
        return root;
    }

    private UIElement? ExportResult()
    {
        // Returns null until an export has run for the selected game.
        if (_export is not { } e) return null;
        var result = Kit.HStack(8, Kit.Caption(e.Message, 11, 0.9));
        if (e.Folder is { } folder)
            result.Children.Add(Kit.TextButton(L10n.Get("Open Folder"), () => RecordingUi.Reveal(folder)));
        return result;
    }
}
