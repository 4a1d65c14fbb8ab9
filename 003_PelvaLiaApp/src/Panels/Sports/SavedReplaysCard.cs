/*
 * Lists the game's saved replays as full-width buttons that each play their replay. Full view adds
 * a folder-reveal row, an empty list shows a caption, and a highlight reel button may follow.
 * Refresh compares a hash of the row count, the first row's id, the play permissions and the shell
 * level with the value Build stored, and rebuilds only when they differ.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Sports;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// The game's saved replays, one row each, and the highlight reel.
/// </summary>
internal sealed class SavedReplaysCard : UserControl
{
    private readonly SportsReplayViewModel _vm;
    private readonly Core.ViewModels.Shell.ShellViewModel _shell;
    /// <summary>
    /// Stays -1 until Build records its Shape.
    /// </summary>
    private int _builtFor = -1;
    private readonly RecordingUi.Section _body;

    public SavedReplaysCard(Core.ViewModels.Shell.ShellViewModel shell, SportsReplayViewModel vm)
    {
        _shell = shell;
        _vm = vm;
        _body = new RecordingUi.Section(Build);
        Content = _body;
    }

    /// The row count and the newest row decide the shape, with what the
    /// buttons may do.
    private int Shape() => HashCode.Combine(_vm.Saved.Count, _vm.Saved.FirstOrDefault()?.Replay.Id,
        _vm.CanPlaySaved, _vm.CanHighlightReel, _shell.Level.Effective);

    /// Only the composition's own inputs rebuild it.
    public void Refresh()
    {
        // A change inside rows that keeps the count and first id, such as a different detail line,
        // does not rebuild.
        if (Shape() != _builtFor) _body.Refresh();
    }

    private UIElement Build()
    {
        _builtFor = Shape();
        var stack = Kit.VStack(8);

        // The trailing separator is trimmed first so a folder path ending in one still shows its
        // last folder name rather than an empty string.
        if (_vm.ShowsFull)
        {
            // The replays folder, with a way to reveal it.
            if (_vm.ReplaysFolderPath is { } folder)
                stack.Children.Add(Kit.HStack(8,
                    Kit.IconButton("\uE8B7", L10n.Get("Show Replays Folder"),
                        () => RecordingUi.Reveal(folder)),
                    Kit.Mono(Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)), 10, 0.8)));
        }

        foreach (var row in _vm.Saved)
        {
            // Held per iteration so each button's handler plays its own replay.
            var replay = row.Replay;
            var content = Kit.HStack(8,
                Kit.Glyph("\uE768", 11),
                Kit.VStack(0,
                    Kit.Label(row.Camera),
                    Kit.Mono(row.Detail, 10, 0.8)));
            var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, IsEnabled = _vm.CanPlaySaved };
            button.Click += (_, _) => _vm.PlaySaved(replay);
            stack.Children.Add(button);
        }

        if (_vm.Saved.Count == 0)
            stack.Children.Add(Kit.Caption(L10n.Get("No replays yet"), 11, 0.7));

        var tail = SportsUi.Flow();
        if (_vm.ShowsHighlightReel)
            tail.Children.Add(SportsUi.Pill(L10n.Get("Highlight Reel"), _vm.PlayHighlightReel, enabled: _vm.CanHighlightReel));
        // The tail row is added only when it holds the highlight reel button, so no empty row is
        // left.
        if (tail.Children.Count > 0)
            stack.Children.Add(tail);

        return stack;
    }
}
