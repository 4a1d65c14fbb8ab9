/*
 * Builds a pane that searches recorded services by transcript, lists the newest recordings and
 * topic tags, and offers per-recording tools for a recap, a vertical cut, a thumbnail and a
 * silence review. All state lives in a RecordingArchiveViewModel, and the pane redraws its results
 * and status sections whenever that view model raises Changed. How much is shown depends on the
 * shell's effective level: IsMore adds search, refresh, coverage, tags, recap length and the clip
 * tools, and IsFull adds the silence review. The thumbnail and silence tools each open a modal
 * dialog built from data the view model fetches asynchronously.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Recording;

/// <summary>
/// Finds a recording by what was said in it, and shows the words that matched.
///
/// Also builds the parts of a publishable clip — a recap of the service, the vertical cut,
/// and a thumbnail chosen from the recording's frames — and keeps them as files next to
/// what they belong to.
/// </summary>
public sealed class RecordingArchivePane : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Kept for the pane's lifetime; the view model is built from its Studio and its effective
    /// level.
    /// </summary>
    private readonly ShellViewModel _shell;
    private readonly PelvaLia.Core.ViewModels.Recording.RecordingArchiveViewModel _vm;
    /// <summary>
    /// Each section is given the method that builds its content (Results or Status) and is
    /// refreshed whenever view-model state changes.
    /// </summary>
    private readonly RecordingUi.Section _results;
    private readonly RecordingUi.Section _status;

    /// <summary>
    /// Stays null when the level hides the search row; tag buttons check this to choose how they
    /// search.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.TextBox? _search;

    public RecordingArchivePane(ShellViewModel shell)
    {
        _shell = shell;

        // The level is passed as a function, so the view model reads the current effective level
        // each time rather than a copy taken now.
        _vm = new PelvaLia.Core.ViewModels.Recording.RecordingArchiveViewModel(
            shell.Studio, () => shell.Level.Effective);

        // The queue is captured here so every Changed notification is posted back to this pane's
        // dispatcher before either section is rebuilt.
        var queue = DispatcherQueue;
        Action changed = () => RecordingUi.Post(
            queue,
            () =>
            {
                _results.Refresh();
                _status.Refresh();
            });
        // The handler reads _results and _status only when it runs, after the posted callback
        // fires, by which time both fields are assigned below.
        _vm.Changed += changed;

        _results = new RecordingUi.Section(Results);
        _status = new RecordingUi.Section(Status);

        var root = Kit.VStack(10);
        root.Padding = new Microsoft.UI.Xaml.Thickness(16);

        root.Children.Add(Header());

        // Both the search row and the header's refresh button appear only at IsMore, so _search is
        // created exactly when that level applies.
        if (_vm.IsMore)
        {
            root.Children.Add(SearchRow());
        }

        root.Children.Add(_results);
        root.Children.Add(_status);

        Content = RecordingUi.Scroll(root);

        // Unsubscribing on Unloaded stops the view model from holding this pane and refreshing
        // controls that are no longer on screen.
        Unloaded += (_, _) => _vm.Changed -= changed;

        // Not awaited: the pane shows whatever state the view model starts in, and the finished
        // scan arrives through Changed.
        _vm.RebuildAsync();
    }

    private Microsoft.UI.Xaml.UIElement Header()
    {
        var copy = Kit.VStack(2,
            Kit.Label(_vm.Title, 15, bold: true, maxLines: 1),
            Kit.Caption(_vm.Subtitle));

        // Three columns: the icon sized to itself, the title and subtitle taking the remaining
        // width, and an optional refresh button at the right.
        var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        {
            Width = Microsoft.UI.Xaml.GridLength.Auto
        });
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        {
            Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star)
        });
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        {
            Width = Microsoft.UI.Xaml.GridLength.Auto
        });

        // The glyph is left in column 0, the default, so only the text and the button need a
        // column set.
        row.Children.Add(Kit.Glyph("\uE721", 22, RecordingUi.Brush("LinkBrush")));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(copy, 1);
        row.Children.Add(copy);

        if (_vm.IsMore)
        {
            var refresh = Kit.IconButton("\uE72C", _vm.RefreshHelp, () => _vm.RebuildAsync());
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(refresh, 2);
            row.Children.Add(refresh);
        }

        return row;
    }

    private Microsoft.UI.Xaml.UIElement SearchRow()
    {
        // Every edit updates the query and rebuilds the results at once, without waiting for a
        // Changed notification.
        _search = Kit.Field(_vm.SearchPlaceholder, _vm.Query,
            value =>
            {
                _vm.Query = value;
                _results.Refresh();
            });

        // Clearing writes to the box rather than the view model, so the change callback above
        // resets Query and refreshes the same way typing would.
        var clear = Kit.IconButton("\uE894", _vm.ClearHelp, () => _search.Text = "");

        var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        {
            Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star)
        });
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        {
            Width = Microsoft.UI.Xaml.GridLength.Auto
        });
        row.Children.Add(_search);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(clear, 1);
        row.Children.Add(clear);
        return row;
    }

    private Microsoft.UI.Xaml.UIElement Results()
    {
        var body = Kit.VStack(8);

        // Coverage is shown above whichever state follows, including Building, whenever Count is
        // above zero.
        if (_vm.IsMore && _vm.Count > 0)
        {
            body.Children.Add(Kit.Caption(_vm.Coverage));
        }

        // Any state not named below falls through to Browse, which shows topics and the newest
        // recordings instead of search output.
        switch (_vm.State)
        {
            case Core.ViewModels.Recording.ArchiveState.Building:
                body.Children.Add(new Microsoft.UI.Xaml.Controls.ProgressRing
                {
                    IsActive = true,
                    Width = 28,
                    Height = 28,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left
                });
                break;

            case Core.ViewModels.Recording.ArchiveState.Empty:
                body.Children.Add(Kit.Label(L10n.Get("No recordings found yet"), 13, bold: true, maxLines: 1));
                body.Children.Add(Kit.Caption(L10n.Get(
                    "Recordings with a transcript appear here after a service is recorded with Live Captions running.")));
                break;

            case Core.ViewModels.Recording.ArchiveState.NoHits:
                body.Children.Add(Kit.Label(L10n.Get("Nothing matched"), 13, bold: true, maxLines: 1));
                body.Children.Add(Kit.Caption(L10n.Get(
                    "Try a different word, or a name from the sermon.")));
                break;

            case Core.ViewModels.Recording.ArchiveState.Results:
                // The result count line sits above the rows, which keep the order of _vm.Results.
                body.Children.Add(Kit.Caption(_vm.ResultCount, 11, 0.8));
                foreach (var row in _vm.Results)
                {
                    body.Children.Add(Row(row));
                }
                break;

            default:
                Browse(body);
                break;
        }

        return body;
    }

    private void Browse(Microsoft.UI.Xaml.Controls.StackPanel body)
    {
        // Tags are shown only at IsMore and only when the archive produced at least one; each
        // button shows the tag and its count.
        if (_vm.IsMore && _vm.Tags.Count > 0)
        {
            body.Children.Add(Kit.Label(L10n.Get("Topics across the archive"), 12, bold: true, maxLines: 1));

            var wrap = new Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                ItemWidth = double.NaN
            };

            foreach (var (tag, count) in _vm.Tags)
            {
                var button = new Microsoft.UI.Xaml.Controls.Button
                {
                    Content = Kit.Label($"{tag}  {count}", 11, maxLines: 1),
                    Padding = new Microsoft.UI.Xaml.Thickness(8, 2, 8, 2),
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 6, 6)
                };

                Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button,
                    L10n.Get("Search for %@", tag));

                // A separate local is captured so each button's handler keeps its own tag.
                var captured = tag;
                button.Click += (_, _) =>
                {
                    if (_search != null)
                    {
                        // Through the box, so the field shows what it did — and looks up
                        // exactly what typing that word would look up.
                        _search.Text = captured;
                    }
                    else
                    {
                        // Without a search box the view model is asked to search the tag directly.
                        _vm.SearchTag(captured);
                    }
                };

                wrap.Children.Add(button);
            }
            body.Children.Add(wrap);
        }

        var recent = Kit.HStack(10, Kit.Label(L10n.Get("Most recent"), 12, bold: true, maxLines: 1));

        if (_vm.IsMore)
        {
            // The recap length choice is offered only at IsMore; RecapName supplies each option's
            // text and the choice is written straight back to RecapSeconds.
            recent.Children.Add(Kit.Combo(Core.ViewModels.Recording.RecordingArchiveViewModel.RecapLengths,
                _vm.RecapSeconds,
                Core.ViewModels.Recording.RecordingArchiveViewModel.RecapName,
                value => _vm.RecapSeconds = value));
        }

        body.Children.Add(recent);

        // Newest rows use the same Row layout as search results, so the tools and the
        // missing-transcript warning look the same in both lists.
        foreach (var row in _vm.Newest)
        {
            body.Children.Add(Row(row));
        }
    }

    private Microsoft.UI.Xaml.UIElement Row(Core.ViewModels.Recording.ArchiveRow row)
    {
        var text = Kit.VStack(2);
        text.Children.Add(Kit.Label(row.Entry.Name, 11, bold: true, maxLines: 1));

        var meta = Kit.HStack(8,
            Kit.Caption(row.DateText, 10),
            Kit.Caption(row.LengthText, 10));

        if (!row.HasTranscript)
        {
            meta.Children.Add(RecordingUi.Colored(L10n.Get("no transcript"), "WarningBrush", 10, wrap: false));
        }

        // Matched is shown only when the view model attached matching words to this row, as it
        // does for search hits.
        if (row.Matched is { } matched)
        {
            meta.Children.Add(Kit.Caption(matched, 10));
        }

        text.Children.Add(meta);

        var tools = Kit.HStack(4);

        // Only the row whose entry id equals BusyId is marked busy; every other row keeps its
        // tools enabled.
        var busy = _vm.BusyId == row.Entry.Id;

        if (_vm.IsMore && _vm.ToolsAvailable)
        {
            // The recap needs a transcript, so its button is disabled on rows without one, while
            // the vertical cut and thumbnail tools stay enabled.
            var reel = Tool("\uE8C6", _vm.RecapHelp(row), busy,
                row.HasTranscript,
                () => _vm.BuildRecapAsync(row));

            var phone = Tool("\uE70F", _vm.VerticalHelp, busy,
                true, () => _vm.BuildVerticalAsync(row));

            var thumb = Tool("\uE91B", _vm.ThumbnailHelp, busy,
                true, () => ShowThumbnails(row));

            tools.Children.Add(reel);
            tools.Children.Add(phone);
            tools.Children.Add(thumb);

            // The silence review is the one tool that needs IsFull as well as IsMore.
            if (_vm.IsFull)
            {
                tools.Children.Add(Tool("\uE9D9", _vm.SilenceHelp, busy,
                    true, () => ShowSilence(row)));
            }
        }

        // The folder button is added at every level and is never disabled by the busy state.
        tools.Children.Add(Kit.IconButton("\uE8B7", _vm.FolderHelp, () => _vm.Reveal(row.Folder)));

        // Two columns: the text takes the free width and the tools sit at the right at their own
        // size.
        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8, Padding = new Microsoft.UI.Xaml.Thickness(8), Background = RecordingUi.Brush("TileBrush"), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6) };
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        grid.Children.Add(text);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(tools, 1);
        grid.Children.Add(tools);
        return grid;
    }

    private static Microsoft.UI.Xaml.Controls.Button Tool(string glyph, string tip, bool busy,
        bool enabled, Action click)
    {
        // While busy, every tool shows the same busy glyph and is disabled. For example enabled
        // true with busy true gives IsEnabled false, and enabled false stays disabled whatever
        // busy is.
        var b = Kit.IconButton(busy ? "\uE9D9" : glyph, tip, click);
        b.IsEnabled = enabled && !busy;
        return b;
    }

    private Microsoft.UI.Xaml.UIElement? Status()
    {
        // With no status text the section is left empty.
        if (_vm.StatusText is not { } text)
        {
            return null;
        }

        // Errors are shown as a warning notice and are not clickable.
        if (_vm.StatusIsError)
        {
            return RecordingUi.Notice("\uE7BA", text, "WarningBrush");
        }

        // Tappable, because what it names is a file and the answer is to look at it.
        var link = new Microsoft.UI.Xaml.Controls.HyperlinkButton { Content = Kit.Label(text, 11, maxLines: 1), Padding = new Microsoft.UI.Xaml.Thickness(0) };
        // The path is read when clicked, not when built, and a click does nothing if no path is
        // set.
        link.Click += (_, _) =>
        {
            if (_vm.StatusPath is { } path)
            {
                _vm.Reveal(path);
            }
        };
        return link;
    }

    // A thumbnail is never chosen automatically — the user scans a ranked strip and picks one.
    private async Task ShowThumbnails(Core.ViewModels.Recording.ArchiveRow row)
    {
        // Candidates are shown in the order returned, and number gives each its 1-based rank
        // badge.
        var candidates = await _vm.ShortlistAsync(row);

        var strip = new Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            MaxWidth = 600
        };

        var note = Kit.Caption(L10n.Get(
            "Ranked by measured sharpness, exposure and faces — never by a model's opinion of the picture. Click one to save it beside the recording."));

        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Choose a Thumbnail"),
            CloseButtonText = L10n.Get("Done")
        };

        int number = 0;

        foreach (var candidate in candidates)
        {
            number++;

            var image = new Microsoft.UI.Xaml.Controls.Image
            {
                Width = 190,
                Height = 107,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill
            };

            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            // The JPEG bytes are written into an in-memory stream; the stream is disposed at the
            // end of each iteration, after the bitmap has read it.
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(candidate.Jpeg.AsBuffer());
            // Writing leaves the position at the end, so it is reset to the start before the
            // bitmap reads from it.
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
            image.Source = bitmap;

            var rank = new Microsoft.UI.Xaml.Controls.Border
            {
                Child = Kit.Label(number.ToString(), 11, bold: true, maxLines: 1),
                MinWidth = 20,
                Height = 20,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
                Background = RecordingUi.Brush("ControlBrush"),
                Padding = new Microsoft.UI.Xaml.Thickness(5, 0, 5, 0),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
                Margin = new Microsoft.UI.Xaml.Thickness(4)
            };

            // The rank badge is layered over the top-left corner of the image in the same grid
            // cell.
            var imageHost = new Microsoft.UI.Xaml.Controls.Grid();
            imageHost.Children.Add(image);
            imageHost.Children.Add(rank);

            // Stays hidden until this tile's frame has been saved.
            var status = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
                FontSize = 10,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap,
                Foreground = RecordingUi.Brush("SuccessBrush")
            };

            var tile = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = Kit.VStack(2,
                    imageHost,
                    Kit.Caption(string.Join(", ", candidate.Reasons), 10),
                    status),
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 8, 8),
                Padding = new Microsoft.UI.Xaml.Thickness(4)
            };

            ToolTipService.SetToolTip(tile, L10n.Get("Save this frame as the thumbnail"));

            // choice and savedPath are per tile, so each tile remembers on its own whether it has
            // been saved.
            var choice = candidate;
            string? savedPath = null;

            tile.Click += async (_, _) =>
            {
                // A second click after saving shows it; it does not save twice.
                if (savedPath != null)
                {
                    _vm.Reveal(savedPath);
                    return;
                }

                var saved = await _vm.SaveThumbnailAsync(row, choice);

                // A null result leaves the tile unsaved, so clicking it again retries the save.
                if (saved == null)
                {
                    return;
                }

                savedPath = saved;
                status.Text = L10n.Get("Saved — click to show it in the Finder");
                status.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                ToolTipService.SetToolTip(tile, L10n.Get("Saved — click to show it in the Finder"));
            };

            strip.Children.Add(tile);
        }

        // The dialog is shown only after every tile is built; with no candidates it holds just the
        // note.
        dialog.Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            MaxHeight = 460,
            Content = Kit.VStack(8, note, strip)
        };

        await dialog.ShowAsync();
    }

    // Lists the long silent stretches, grouped by whether they are safe to cut —
    // nothing is removed here.
    private async Task ShowSilence(Core.ViewModels.Recording.ArchiveRow row)
    {
        // The report supplies the stretches, an optional caveat, and the data the SilenceReview
        // helpers split into safe cuts and bookmarks.
        var report = await _vm.SilenceAsync(row);

        var body = Kit.VStack(10);

        // The caveat is placed first, above the sections and any message about finding no gaps.
        if (report.Caveat is { } caveat)
        {
            body.Children.Add(RecordingUi.Notice("\uE7BA", caveat, "WarningBrush"));
        }

        if (report.Stretches.Count == 0)
        {
            body.Children.Add(Kit.Caption(L10n.Get("No long gaps found. Nothing to trim.")));
        }

        // Each Section call adds nothing when its list is empty, so a heading appears only when it
        // has stretches under it.
        Section(body, L10n.Get("Safe to cut"), L10n.Get(
                "The room was measured and stayed below the level of this service's own speech throughout."),
            Core.ViewModels.Recording.SilenceReview.Safe(report), "SuccessBrush");

        Section(body, L10n.Get("Bookmarks — not offered as cuts"), L10n.Get(
                "Nobody spoke, but something was happening or the room was never measured. A cut here would remove something."),
            Core.ViewModels.Recording.SilenceReview.Bookmarks(report), "WarningBrush");

        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Silence Review"),
            CloseButtonText = L10n.Get("Done"),
            DefaultButton = ContentDialogButton.Close
        };

        dialog.Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            MaxHeight = 420,
            Content = Kit.VStack(8,
                Kit.Caption(Core.ViewModels.Recording.SilenceReview.Subtitle(report, row.Entry.Name)),
                body)
        };

        await dialog.ShowAsync();
    }

    private static void Section(Microsoft.UI.Xaml.Controls.StackPanel body, string title,
        string explanation, IReadOnlyList<RecordingSilence.Stretch> stretches, string brush)
    {
        if (stretches.Count == 0)
        {
            return;
        }

        // The count is part of the heading; three stretches give, for example, "Safe to cut  (3)".
        var heading = Kit.Label($"{title}  ({stretches.Count})", 12, bold: true, maxLines: 1);
        heading.Foreground = RecordingUi.Brush(brush);
        body.Children.Add(heading);
        body.Children.Add(Kit.Caption(explanation));

        // One line per stretch, with its time range in a monospaced font followed by its duration.
        foreach (var stretch in stretches)
        {
            body.Children.Add(Kit.HStack(12,
                Kit.Mono(Core.ViewModels.Recording.SilenceReview.Range(stretch), 11, 0.8),
                Kit.Caption(Core.ViewModels.Recording.SilenceReview.Duration(stretch.Duration))));
        }
    }
}
