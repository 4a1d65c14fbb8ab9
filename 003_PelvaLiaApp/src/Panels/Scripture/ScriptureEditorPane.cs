/*
 * Builds a card-based editor for a scripture overlay, with all state held in a
 * ScriptureEditorViewModel made from the shell, service, overlay, placement and scene. BuildAll
 * adds one card per view-model card and keys each card's body panel by the part of its id after
 * the first dot. Build then fills a body by that key. Edits go through the view model and then
 * rebuild the affected bodies from scratch, so controls are recreated rather than updated in
 * place. Some handlers also rebuild related cards: version rebuilds passage, layout rebuilds
 * position, and recents rebuild everything. The _updating flag mutes the search box's TextChanged
 * handler while the pane clears the box itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Scripture;
using PelvaLia.Core.ViewModels.Shell;
using Windows.System;

namespace PelvaLia.App.Panels.Scripture;

/// <summary>The Scripture overlay editor — C# parity for the cards the generic Compose editor cannot
/// express: the axis Search card, the live Version card, the numeric-driven passage range, layout
/// previews and the semantic colour palette. Built off the same shared kit as the media and
/// Announcements panes; Lower-Thirds and Global Message fall back to the generic meta-driven editor.</summary>
public sealed class ScriptureEditorPane : UserControl
{
    /// <summary>
    /// Kept only for the effects card, which takes the shell as well as the editor.
    /// </summary>
    private readonly ShellViewModel _shell;
    private readonly ScriptureEditorViewModel _vm;
    private readonly PackPane _pane = new();
    /// <summary>
    /// True only while the Enter handler empties the search box, so that programmatic clear is not
    /// sent back to the view model as typed text.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Maps a card key such as "search" to the body panel that Build refills; keys missing from
    /// this map are ignored by Build.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _bodies = [];

    public ScriptureEditorPane(ShellViewModel shell, ScriptureService service, Core.Models.Overlay overlay,
                               Core.Models.SceneOverlay placement, Core.Models.StudioScene scene)
    {
        _shell = shell;
        // The view model is created first because the name strip and every card read their state
        // from it.
        _vm = new ScriptureEditorViewModel(shell, service, overlay, placement, scene);

        // The strip's change callback does nothing here, and the XamlRoot is passed as a delegate
        // so it is resolved only when the strip needs it.
        _pane.Strip = OverlayEditorPane.NameStrip(_vm.Editor, ResolveXamlRoot, _ => { });
        BuildAll();
        Content = _pane;
    }

    /// <summary>
    /// Rebuilds the whole pane: clears the pane and key map, adds every card with an empty body,
    /// then fills each body in a second pass.
    /// </summary>
    private void BuildAll()
    {
        _pane.Clear();
        _bodies.Clear();
        Brush ministry = Kit.Static("TintMinistryBrush");
        foreach (var c in _vm.Cards)
        {
            // Keeps the text after the first dot, e.g. "scripture.search" gives "search"; with no
            // dot IndexOf returns -1, the slice starts at 0 and the whole id becomes the key. A
            // repeated key overwrites the earlier entry, so only the last such body gets filled.
            string key = c.Id[(c.Id.IndexOf('.') + 1)..];
            var body = Kit.VStack(8);
            _bodies[key] = body;
            _pane.AddCard(PackCards.Card(c, body, expanded: true, ministry), c.Span);
        }
        // Iterates a snapshot of the keys so the map is not enumerated while Build runs.
        foreach (string card in _bodies.Keys.ToList()) Build(card);
    }

    /// <summary>
    /// Clears the body and recreates its controls; a key with no matching case leaves the body
    /// empty.
    /// </summary>
    private void Build(string card)
    {
        if (!_bodies.TryGetValue(card, out var body)) return;
        body.Children.Clear();
        switch (card)
        {
            case "search": Search(body); break;
            case "version": Version(body); break;
            case "passage": Passage(body); break;
            case "position": body.Children.Add(EditorCards.Position(_vm.Editor, _vm.BeginCanvasDrag)); break;
            case "layout": Layout(body); break;
            case "styling": Styling(body); break;
            case "transition": body.Children.Add(EditorCards.Transition(_vm.Editor)); break;
            case "margins": Margins(body); break;
            case "effects": body.Children.Add(EditorCards.Effects(_vm.Editor, _shell)); break;
            case "recent": Recent(body); break;
        }
    }

    // MARK: - Search

    private void Search(StackPanel body)
    {
        // Seeded from the view model so a rebuild keeps whatever was already typed.
        var box = new TextBox { PlaceholderText = _vm.SearchPlaceholder, Text = _vm.SearchText };
        var message = Kit.Mono(_vm.SearchMessage, 10, 0.8);
        message.TextWrapping = TextWrapping.Wrap;
        // A null foreground lets the message fall back to its inherited colour when there is no
        // error.
        message.Foreground = _vm.IsSearchError ? Kit.Static("StatusErrorBrush") : null;
        box.TextChanged += (_, _) =>
        {
            // Skips the echo caused by the Enter handler's own clear; user typing always reaches
            // SearchText.
            if (_updating) return;
            _vm.SearchText = box.Text;
            message.Text = _vm.SearchMessage;
            message.Foreground = _vm.IsSearchError ? Kit.Static("StatusErrorBrush") : null;
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            // When Submit reports failure, the typed text and the message are left as they were.
            if (!_vm.Submit()) return;
            // The guard wraps the clear so the empty text is not assigned back into SearchText.
            _updating = true; box.Text = ""; _updating = false;
            message.Text = _vm.SearchMessage; message.Foreground = null;
            // The passage card is rebuilt so its lists and range match the view model after the
            // submission.
            Build("passage");
        };
        var clear = Kit.IconButton("\uE711", L10n.Get("Clear"),
            () => { box.Text = ""; box.Focus(FocusState.Programmatic); }, 10);
        body.Children.Add(Kit.HStack(6, Kit.Glyph("\uE721", 13), box, clear));
        body.Children.Add(message);
        // Take ownership of typing once the pane settles into the native panel.
        Loaded += (_, _) => box.Focus(FocusState.Programmatic);
    }

    // MARK: - Version & passage

    private void Version(StackPanel body)
    {
        var chips = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (string v in _vm.Versions)
        {
            string id = v;
            bool active = id == _vm.Version;
            var chip = new Button
            {
                Content = Kit.Label(id, 12, bold: true),
                Padding = new Thickness(10, 6, 10, 6),
                Background = active ? Kit.Static("BrandGreenBrush") : Kit.Hex("#808080", 0x80),
                Foreground = Kit.Hex("#FFFFFF"),
            };
            // Rebuilding version moves the green highlight; rebuilding passage refreshes its lists
            // after the version change.
            chip.Click += (_, _) => { _vm.Version = id; Build("version"); Build("passage"); };
            chips.Children.Add(chip);
        }
        body.Children.Add(chips);
    }

    private void Passage(StackPanel body)
    {
        // Books on the left, chapters beside them, verses on the right — all in one bordered well so
        // the first view is a Bible navigator rather than three stacked dropdowns.
        var wellBg = Kit.Hex("#4A400F");
        var verseBg = Kit.Hex("#85761F");

        var books = new ListView { SelectionMode = ListViewSelectionMode.Single, Height = 220 };
        foreach (BibleBook book in _vm.Books)
            books.Items.Add(new ListViewItem
            {
                Content = Kit.Label(book.Name, 14, bold: book.Id == _vm.Book.Id),
                Tag = book,
            });
        // Relies on Books being ordered with ids starting at 1, e.g. book id 1 selects index 0.
        // The handler is attached only after this, so the initial selection does not fire it.
        books.SelectedIndex = _vm.Book.Id - 1;
        books.SelectionChanged += (_, _) =>
        {
            // Reacts only to a different book, so re-selecting the current one does not trigger a
            // rebuild.
            if (books.SelectedItem is ListViewItem { Tag: BibleBook b } && b.Id != _vm.Book.Id)
            { _vm.SelectBook(b); Build("passage"); }
        };

        var chapters = new ListView { SelectionMode = ListViewSelectionMode.Single, Height = 220, Width = 60 };
        foreach (int ch in _vm.Chapters)
            chapters.Items.Add(new ListViewItem
            {
                Content = new TextBlock { Text = ch.ToString(), HorizontalAlignment = HorizontalAlignment.Center },
                Tag = ch,
            });
        // Same indexing rule for chapters: chapter 3 selects index 2.
        chapters.SelectedIndex = _vm.Chapter - 1;
        chapters.SelectionChanged += (_, _) =>
        {
            if (chapters.SelectedItem is ListViewItem { Tag: int ch } && ch != _vm.Chapter)
            { _vm.SelectChapter(ch); Build("passage"); }
        };

        // Selection is turned off because verses act through Tapped; the start verse is bold and
        // verses in range get the lighter background.
        var verses = new ListView { SelectionMode = ListViewSelectionMode.None, Height = 220, Width = 60 };
        foreach (int v in _vm.Verses)
        {
            int verse = v;
            var item = new ListViewItem
            {
                Content = new TextBlock
                {
                    Text = v.ToString(),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontWeight = v == _vm.StartVerse ? FontWeights.Bold : FontWeights.Normal,
                },
                Background = _vm.IsInRange(v) ? verseBg : null,
            };
            // Each tap goes to SelectVerse, and the rebuild then redraws the bold start and the
            // highlighted range.
            item.Tapped += (_, _) => { _vm.SelectVerse(verse); Build("passage"); };
            verses.Items.Add(item);
        }

        // Books take the remaining width, while the chapter and verse columns size to their fixed
        // 60-pixel lists.
        var well = new Grid
        {
            Background = wellBg,
            CornerRadius = new CornerRadius(6),
            ColumnSpacing = 4,
            Padding = new Thickness(4),
        };
        well.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        well.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        well.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        well.Children.Add(books);
        Grid.SetColumn(chapters, 1);
        well.Children.Add(chapters);
        Grid.SetColumn(verses, 2);
        well.Children.Add(verses);
        body.Children.Add(well);
        // A well seeded from saved state should open already scrolled to that passage, not at "Genesis 1".
        DispatcherQueue.TryEnqueue(() =>
        {
            // Runs on the dispatcher after the current pass so the lists exist before they are
            // scrolled to the selected book and chapter.
            books.ScrollIntoView(books.SelectedItem, ScrollIntoViewAlignment.Leading);
            chapters.ScrollIntoView(chapters.SelectedItem);
        });

        // The two ranged comboboxes — verse range and display range — kept tidy on one line below.
        var fromVerse = Kit.Combo(_vm.Verses, _vm.StartVerse, v => v.ToString(),
            v => { _vm.SetStart(v); Build("passage"); }, 70);
        // End choices are limited to verses at or after the start, e.g. start 5 in a 1–20 chapter
        // offers 5–20, so the end cannot come before the start.
        var toVerse = Kit.Combo(_vm.Verses.Where(v => v >= _vm.StartVerse).ToList(), _vm.EndVerse,
            v => v.ToString(), v => { _vm.SetEnd(v); Build("passage"); }, 70);
        body.Children.Add(Kit.HStack(8,
            Kit.Mono(L10n.Get("Verses:"), 11, 0.8),
            fromVerse,
            Kit.Label(L10n.Get("to"), 11),
            toVerse,
            Kit.Mono(_vm.DisplayReference, 11)
        ));
    }

    // MARK: - Layout

    private void Layout(StackPanel body)
    {
        // Preset layouts get a Manual button; the generic layout combo below appears only in the
        // non-preset case.
        if (_vm.HasPresetLayout)
        {
            // Large Verse / Sermon Slides — the fixed preset frame suits the ~95% of scriptures that
            // want exactly these slides; switching to Manual unlocks the canvas if a design needs to differ.
            var toManual = Kit.TextButton(L10n.Get("Manual"), () =>
            {
                // Position is rebuilt with layout because switching to manual changes what the
                // position card edits.
                _vm.SwitchToManual();
                Build("layout");
                Build("position");
            }, tip: L10n.Get("Switch to a manually positioned layout you can drag and resize on the canvas"));
            toManual.HorizontalAlignment = HorizontalAlignment.Right;
            body.Children.Add(toManual);
        }

        var picker = new WrapFlow { HorizontalSpacing = 12, VerticalSpacing = 14 };
        foreach (string name in _vm.LayoutPickerOrder)
        {
            string layout = name;
            // The selected layout gets a thicker action-coloured border and a fully opaque
            // caption; the others use a thin grey border and 0.8 opacity.
            bool selected = _vm.SelectedLayout == layout;
            var preview = new Border
            {
                Width = 136, Height = 77,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(selected ? 2 : 1),
                BorderBrush = selected ? Kit.Static("ActionBrush") : Kit.Hex("#6B6B8A"),
                Background = Kit.Hex("#0F121F"),
                Child = Kit.Glyph("\uE736", 18, Kit.Ink("#DBBD75")),
            };
            var cell = Kit.VStack(4, preview, Kit.Mono(ScriptureEditorViewModel.LayoutName(layout), 11, selected ? 1 : 0.8));
            // Tapping any cell, including the current one, selects it and rebuilds both layout and
            // position.
            cell.Tapped += (_, _) => { _vm.SelectLayout(layout); Build("layout"); Build("position"); };
            picker.Children.Add(cell);
        }
        body.Children.Add(picker);

        if (!_vm.HasPresetLayout) // the generic layout rides alongside, for manual layouts
            body.Children.Add(Kit.Row(L10n.Get("Layout:"), Kit.Combo(
                ScriptureEditorViewModel.LegacyStyles.ToList(),
                ScriptureEditorViewModel.LegacyStyles.First(s => s.Value == _vm.LegacyStyle),
                s => L10n.Get(s.Label),
                s => { _vm.LegacyStyle = s.Value; Build("styling"); }, 160)));
    }

    // MARK: - Colors & Styling

    private void Styling(StackPanel body)
    {
        var row = Kit.HStack(8,
            Kit.Label(L10n.Get("Background:"), 11, opacity: 0.8),
            Kit.Combo(ScriptureEditorViewModel.BackgroundStyles.ToList(),
                      ScriptureEditorViewModel.BackgroundStyles.First(s => s.Value == _vm.BackgroundStyle),
                      s => L10n.Get(s.Label),
                      s => { _vm.BackgroundStyle = s.Value; Build("styling"); }, 110)
        );
        // Adds style-specific controls beside the background combo; a style not listed here adds
        // nothing.
        switch (_vm.BackgroundStyle)
        {
            case "solidColor":
                // A colour edit keeps the current background opacity.
                row.Children.Add(Kit.ColorField("", _vm.BackgroundColor, hex => _vm.SetBackground(hex, _vm.BackgroundOpacity)));
                break;
            case "image":
            {
                var choose = Kit.TextButton(L10n.Get("Choose..."), async () =>
                {
                    string? path = await Kit.PickFile(Kit.ImageTypes);
                    // A cancelled picker yields null and leaves the background unchanged.
                    if (path is null) return;
                    _vm.SetBackgroundImage(path);
                    Build("styling");
                });
                row.Children.Add(choose);
                // The clear button appears only once an image path is set; clearing passes null
                // and rebuilds the card.
                if (_vm.BackgroundImagePath is not null)
                    row.Children.Add(Kit.IconButton("\uE711", L10n.Get("Clear"),
                        () => { _vm.SetBackgroundImage(null); Build("styling"); }, 10));
                break;
            }
            case "video":
            {
                var choose = Kit.TextButton(L10n.Get("Choose..."), async () =>
                {
                    string? path = await Kit.PickFile(Kit.VideoTypes);
                    if (path is null) return;
                    _vm.SetBackgroundVideo(path);
                    Build("styling");
                });
                row.Children.Add(choose);
                if (_vm.BackgroundVideoPath is not null)
                {
                    // The chosen video is shown by file name only, followed by its clear button.
                    row.Children.Add(Kit.Label(Kit.FileName(_vm.BackgroundVideoPath), 11));
                    row.Children.Add(Kit.IconButton("\uE711", L10n.Get("Clear"),
                        () => { _vm.SetBackgroundVideo(null); Build("styling"); }, 10));
                }
                break;
            }
        }
        body.Children.Add(row);

        // The label rounds to a whole percentage, e.g. 0.374 shows "37%".
        if (_vm.ShowsOpacity)
            body.Children.Add(Kit.SliderRow(L10n.Get("Opacity"), 0, 1, 0.01, _vm.BackgroundOpacity,
                v => _vm.SetBackground(_vm.BackgroundColor, v), v => $"{(int)Math.Round(v * 100)}%"));

        // Alignment, font, text colour and size write straight to the view model without
        // rebuilding the card.
        body.Children.Add(Kit.Row(L10n.Get("Align:"), Kit.Segmented(
            ScriptureEditorViewModel.Alignments.ToList(),
            ScriptureEditorViewModel.Alignments.First(a => a.Value == _vm.TextAlignment),
            a => L10n.Get(a.Label), a => _vm.TextAlignment = a.Value)));

        body.Children.Add(Kit.HStack(12,
            Kit.Row(L10n.Get("Font:"), Kit.Combo(
                ScriptureEditorViewModel.FontStyles.ToList(),
                ScriptureEditorViewModel.FontStyles.First(f => f.Value == _vm.FontStyle),
                f => L10n.Get(f.Label), f => _vm.FontStyle = f.Value, 110)),
            Kit.ColorField(L10n.Get("Text:"), _vm.TextColor, v => _vm.TextColor = v, false)
        ));
        // Size runs from 18 up to MaxFontSize in steps of 2; the label truncates, so 31.5 would
        // read "31pt".
        body.Children.Add(Kit.SliderRow(L10n.Get("Size:"), 18, _vm.MaxFontSize, 2, _vm.FontSize,
            v => _vm.FontSize = v, v => $"{(int)v}pt"));

        body.Children.Add(Kit.Divider());
        var header = Kit.HStack(8, Kit.Label(L10n.Get("Colors"), 12, bold: true));
        // Reset rebuilds styling so every colour well redraws with its restored value.
        header.Children.Add(Kit.TextButton(L10n.Get("Reset"), () => { _vm.ResetColors(); Build("styling"); },
                                           tip: L10n.Get("Reset every scripture color to its default")));
        body.Children.Add(header);

        var wells = new WrapFlow { HorizontalSpacing = 14, VerticalSpacing = 8 };
        foreach (var f in ScriptureEditorViewModel.Colors)
        {
            var field = f;
            // Each well is built from one entry of the static Colors list, and its edits are
            // written back through SetColor for that entry.
            wells.Children.Add(Kit.ColorField(L10n.Get(f.Label), _vm.ColorHex(f),
                hex => _vm.SetColor(field, hex)));
        }
        body.Children.Add(wells);

        body.Children.Add(Kit.Toggle(L10n.Get("Show Reference Bar"), _vm.ShowReferenceBar,
                                       v => _vm.ShowReferenceBar = v));
    }

    /// <summary>
    /// Builds two slider rows, one for text margins and one for background margins, through the
    /// local MarginRow function.
    /// </summary>
    private void Margins(StackPanel body)
    {
        MarginRow(L10n.Get("Text Margins:"), background: false, _vm.TextMargins);
        MarginRow(L10n.Get("BG Margins:"), background: true, _vm.BackgroundMargins);
        // Returns before the local function's declaration; the function is still callable above
        // because local functions can be used before their declaration.
        return;

        void MarginRow(string label, bool background, Core.Models.OverlayMargins m)
        {
            var row = new WrapFlow { HorizontalSpacing = 12, VerticalSpacing = 4 };
            row.Children.Add(Kit.Label(label, 11, opacity: 0.8));
            // Leading and trailing margins are shown as L and R and map to the Left and Right
            // sides.
            foreach (var (name, side, value) in new[] { ("T", ScriptureEditorViewModel.MarginSide.Top, m.Top),
                                                        ("B", ScriptureEditorViewModel.MarginSide.Bottom, m.Bottom),
                                                        ("L", ScriptureEditorViewModel.MarginSide.Left, m.Leading),
                                                        ("R", ScriptureEditorViewModel.MarginSide.Right, m.Trailing) })
            {
                var s = side;
                // Each side ranges from 0 to 600 in steps of 5; changes go straight to SetMargin
                // without a rebuild.
                row.Children.Add(Kit.SliderRow(name, 0, 600, 5, value,
                    v => _vm.SetMargin(background, s, v), v => ((int)v).ToString()));
            }
            body.Children.Add(row);
        }
    }

    // MARK: - Recent

    private void Recent(StackPanel body)
    {
        // BuildAll is used here rather than rebuilding only this card, so every card is recreated
        // from the view model's state.
        var clear = Kit.TextButton(L10n.Get("Clear Recents"), () => { _vm.ClearRecents(); BuildAll(); });
        clear.HorizontalAlignment = HorizontalAlignment.Right;
        body.Children.Add(clear);

        var chips = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        // Shows at most the first 10 recent references.
        foreach (var rr in _vm.Recents.Take(10))
        {
            var reference = rr;
            var chip = new Button
            {
                Content = Kit.Mono(reference.ShortReference, 11, 1),
                Padding = new Thickness(8, 4, 8, 4),
                Background = Kit.Hex("#0A84FF", 0x33),
            };
            // Loading a recent can change several cards at once, so the whole pane is rebuilt.
            chip.Click += (_, _) => { _vm.LoadRecent(reference); BuildAll(); };
            chips.Children.Add(chip);
        }
        body.Children.Add(chips);
    }

    /// <summary>
    /// Falls back to the main window content's root when this control has no XamlRoot of its own
    /// yet.
    /// </summary>
    private XamlRoot? ResolveXamlRoot() => base.XamlRoot ?? App.Main?.Content?.XamlRoot;
}
