/*
 * Builds the editor for a rolling-credits overlay as a pack of cards, each with a StackPanel body
 * registered under a short key. All state lives in a CreditsEditorViewModel made from the shell,
 * overlay, placement and scene, and controls write into it through their callbacks. When a change
 * alters which controls a card shows, the handler calls Build with that card's key. Build clears
 * the body and regenerates it from the view model, so a rebuilt card reads only current values.
 * Entry editing and file import use ContentDialogs shown on the control's XamlRoot or, failing
 * that, the main window's.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace PelvaLia.App.Panels.Overlays;

/// The rolling-credits editor, built as a source pack of cards.
public sealed class CreditsEditorPane : UserControl
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Holds every value the cards show and edit; the pane keeps no copies, so a rebuild is enough
    /// to refresh a card.
    /// </summary>
    private readonly CreditsEditorViewModel _vm;
    private readonly PackPane _pane = new();
    /// <summary>
    /// Maps each card key to its body panel, and Build looks bodies up here, so Build with a key
    /// that was never registered throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _bodies = new();

    public CreditsEditorPane(ShellViewModel shell, Overlay overlay, SceneOverlay placement,
        StudioScene scene)
    {
        _shell = shell;
        _vm = new CreditsEditorViewModel(shell, overlay, placement, scene);
        // Resolved once and shared by every card in the loop below.
        var tint = Kit.Static("TintOverlaysBrush");
        _pane.Strip = Strip();
        foreach (var info in _vm.Cards)
        {
            var body = Kit.VStack(8);
            // Keeps the text after the first dot, e.g. "credits.list" gives "list"; with no dot
            // IndexOf is -1, so the slice starts at 0 and the whole id is kept. If two ids end in
            // the same key, the later body replaces the earlier in the map, and the earlier card
            // is never filled.
            var key = info.Id[(info.Id.IndexOf('.') + 1)..];
            _bodies[key] = body;
            _pane.AddCard(PackCards.Card(info, body, expanded: true, tint), info.Span);
        }
        // Bodies are filled only after every card is added; ToList copies the keys before the
        // loop.
        foreach (var card in _bodies.Keys.ToList()) Build(card);
        Content = _pane;
    }

    /// <summary>
    /// Before the control is in a visual tree its own XamlRoot is null, so the main window's is
    /// used; if both are null the dialog methods return without showing anything.
    /// </summary>
    private XamlRoot? Root => XamlRoot ?? App.Main?.Content?.XamlRoot;

    /// <summary>
    /// Top strip holding one accent Done button, right-aligned, that calls the view model's Done.
    /// </summary>
    private UIElement Strip()
    {
        var done = Kit.TextButton(L10n.Get("Done"), _vm.Done, accent: true);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        return new Grid { Padding = new Thickness(12, 8, 12, 8), Children = { done } };
    }

    /// <summary>
    /// Each call rebuilds one card from scratch; a key not in the switch leaves that card's body
    /// empty.
    /// </summary>
    private void Build(string card)
    {
        var body = _bodies[card];
        body.Children.Clear();
        switch (card)
        {
            case "position": body.Children.Add(EditorCards.Position(_vm.Editor)); break;
            case "list": ListCard(body); break;
            case "layout": LayoutCard(body); break;
            case "background": BackgroundCard(body); break;
            case "nameStyle": StyleCard(body, name: true); break;
            case "titleStyle": StyleCard(body, name: false); break;
            case "speed":
                // Slider runs from 10 to 300 in steps of 5, and its label casts the value to int,
                // so 47.6 would read "47 px/s".
                body.Children.Add(Kit.SliderRow("", 10, 300, 5, _vm.ScrollSpeed,
                    v => _vm.ScrollSpeed = v, v => L10n.Get("%d px/s", (int)v)));
                body.Children.Add(Kit.HStack(100, Kit.Caption(L10n.Get("Slow"), 11, 0.7),
                    Kit.Caption(L10n.Get("Fast"), 11, 0.7)));
                break;
            case "panels": PanelsCard(body); break;
            case "music": MusicCard(body); break;
            case "after": AfterCard(body); break;
            case "blending": body.Children.Add(EditorCards.Blend(_vm.Editor)); break;
        }
    }

    private void ListCard(StackPanel body)
    {
        // Count label followed by the Import button on one row.
        var row = Kit.HStack(8, Kit.Label(_vm.CountText, 11, false, 0.8));
        row.Children.Add(Kit.TextButton(L10n.Get("Import..."), async () => await Import()));
        body.Children.Add(row);
        if (_vm.IsEmpty)
        {
            // Empty-state placeholder in place of the list when there are no entries.
            body.Children.Add(Kit.VStack(4, Kit.Glyph("\uE716", 40), Kit.Label(_vm.EmptyTitle, 13, true, 1), Kit.Caption(_vm.EmptyHint, 11, 0.7)));
        }
        else
        {
            // CanReorderItems and AllowDrop are both needed for drag reordering in a ListView, and
            // CanDragItems for DragItemsCompleted. MaxHeight makes long lists scroll inside the card.
            var list = new ListView { SelectionMode = ListViewSelectionMode.None, CanReorderItems = true, AllowDrop = true, CanDragItems = true, MaxHeight = 260 };
            // Each row's Tag holds the entry's Guid (set in EntryRow), which the drag handler
            // reads back.
            foreach (var e in _vm.Entries) list.Items.Add(EntryRow(e));
            list.DragItemsCompleted += (_, _) =>
            {
                // Re-read the drag order back into the model.
                var ids = list.Items.OfType<FrameworkElement>().Select(x => x.Tag).OfType<Guid>().ToList();
                // Walks the new visual order and looks up each id's current model index, moving
                // the entry when that index differs from its visual position.
                for (var i = 0; i < ids.Count; i++)
                {
                    // The entries are snapshotted again on each pass because earlier moves change
                    // the positions.
                    var from = _vm.Entries.ToList().FindIndex(x => x.Id == ids[i]);
                    if (from != i) _vm.Move(from, i);
                }
            };
            body.Children.Add(list);
        }
        // Switching between Person and Group rebuilds the card to swap the input fields below.
        body.Children.Add(Kit.Segmented(new[] { false, true }, _vm.IsGroupForm,
            g => L10n.Get(g ? "Group" : "Person"), g => { _vm.IsGroupForm = g; Build("list"); }));
        if (!_vm.IsGroupForm)
        {
            var name = Kit.Field(L10n.Get("e.g. John Smith"), _vm.Name, v => _vm.Name = v);
            var title = Kit.Field(L10n.Get("e.g. Worship Leader"), _vm.Title, v => _vm.Title = v);
            // AddPerson reports success; the card is rebuilt only then, so on failure the typed
            // text stays in place.
            var add = Kit.TextButton(L10n.Get("Add"), () => { if (_vm.AddPerson()) Build("list"); },
                accent: true);
            // Enter in either field adds the person, and the key is marked handled only when the
            // add succeeded.
            void OnEnter(object _, KeyRoutedEventArgs r)
            {
                if (r.Key == Windows.System.VirtualKey.Enter && _vm.AddPerson()) { Build("list"); r.Handled = true; }
            }
            name.KeyDown += OnEnter; title.KeyDown += OnEnter;
            body.Children.Add(Kit.VStack(6, Kit.Label(L10n.Get("Name"), 11, false, 0.7), name,
                Kit.Label(L10n.Get("Title / Role"), 11, false, 0.7), title, add));
        }
        else
        {
            var grp = Kit.Field(L10n.Get("e.g. GRIPS"), _vm.GroupLabel, v => _vm.GroupLabel = v);
            var fields = Kit.VStack(4);
            for (var i = 0; i < _vm.GroupNames.Count; i++)
            {
                // Copy of the loop index so each field's callback writes to its own slot, not the
                // final value of i.
                var idx = i;
                // Field hints are numbered from 1 while GroupNames is indexed from 0.
                fields.Children.Add(Kit.Field(L10n.Get("Name %lld", i + 1), _vm.GroupNames[i],
                    v => _vm.SetNameField(idx, v)));
            }
            // Rebuilding after AddNameField keeps typed names, since every field writes through
            // SetNameField as it changes.
            var btns = Kit.HStack(8, Kit.TextButton(L10n.Get("Add Name"), () => { _vm.AddNameField(); Build("list"); }),
                Kit.TextButton(L10n.Get("Add Group"), () => { if (_vm.AddGroup()) Build("list"); },
                    accent: true));
            body.Children.Add(Kit.VStack(6, Kit.Label(L10n.Get("Group Label"), 11, false, 0.7), grp,
                Kit.Label(L10n.Get("Names"), 11, false, 0.7), fields, btns));
        }
        // Hint caption ends the card in both forms.
        body.Children.Add(Kit.Caption(_vm.Tip, 10, 0.6));
    }

    /// <summary>
    /// Three-column row: entry text takes the remaining width, and the edit and delete buttons size
    /// to content.
    /// </summary>
    private UIElement EntryRow(RollingCreditsEntry e)
    {
        // The Tag carries the entry id for the list's drag handler.
        var grid = new Grid { Tag = e.Id, ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel text;
        // Group entries show their label with a glyph and a caption of names cut to two lines;
        // persons show name and title.
        if (CreditsEditorViewModel.IsGroup(e))
        {
            text = Kit.VStack(0,
                Kit.HStack(6, Kit.Glyph("\uE716", 11), Kit.Label(e.Name, 12, true, 1)),
                new TextBlock { Text = CreditsEditorViewModel.GroupCaption(e), FontSize = 11, Opacity = 0.7, MaxLines = 2, TextWrapping = TextWrapping.Wrap });
        }
        else
        {
            text = Kit.VStack(0, Kit.Label(e.Name, 12, true, 1), Kit.Caption(e.Title, 11, 0.7));
        }
        grid.Children.Add(text);
        var edit = Kit.IconButton("\uE70F", L10n.Get("Edit"), () => EditEntry(e));
        // Removes by id, then rebuilds so the count, list and empty state update together.
        var del = Kit.IconButton("\uE738", L10n.Get("Delete"), () => { _vm.Remove(e.Id); Build("list"); });
        Grid.SetColumn(edit, 1); Grid.SetColumn(del, 2);
        grid.Children.Add(edit); grid.Children.Add(del);
        // Double-tap opens the same editor as the edit button.
        grid.DoubleTapped += (_, _) => EditEntry(e);
        return grid;
    }

    /// <summary>
    /// Edits one entry in a modal dialog; the field callbacks do nothing, so the model changes only
    /// when Save is pressed, and Cancel leaves the entry as it was.
    /// </summary>
    private async Task EditEntry(RollingCreditsEntry e)
    {
        if (Root is not { } root) return;
        var nameBox = Kit.Field(CreditsEditorViewModel.IsGroup(e) ? L10n.Get("Group Label") : L10n.Get("Name"),
            e.Name, _ => { });
        // Text is assigned directly so the box opens holding the current name.
        nameBox.Text = e.Name;
        // Group entries edit their names as one multiline box, one name per line.
        var textBox = Kit.Field(CreditsEditorViewModel.IsGroup(e) ? L10n.Get("Names") : L10n.Get("Title / Role"),
            CreditsEditorViewModel.IsGroup(e) ? string.Join("\n", e.GroupNames) : e.Title,
            _ => { }, multiline: CreditsEditorViewModel.IsGroup(e));
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L10n.Get("Edit"),
            Content = Kit.VStack(8, nameBox, textBox),
            PrimaryButtonText = L10n.Get("Save"),
            CloseButtonText = L10n.Get("Cancel"),
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Group names are split on both CR and LF with empty pieces dropped, so "A\r\nB\n\nC"
        // gives A, B and C; the title is passed as an empty string.
        if (CreditsEditorViewModel.IsGroup(e))
            _vm.UpdateEntry(e.Id, nameBox.Text, "", textBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        else
            _vm.UpdateEntry(e.Id, nameBox.Text, textBox.Text);
        Build("list");
    }

    private async Task Import()
    {
        // A null path means the picker was dismissed, and nothing is read.
        var path = await Kit.PickFile(new[] { ".txt", ".rtf", ".docx", ".doc", ".pages" });
        if (path is null) return;
        var data = await File.ReadAllBytesAsync(path);
        // Replace is used without asking when the view model needs no choice.
        var choice = CreditsImportChoice.Replace;
        if (_vm.ImportNeedsChoice)
        {
            // Parsing here only counts entries for the dialog title; the raw bytes are what Import
            // receives.
            var count = CreditsImport.Parse(CreditsImport.DecodeText(data)).Count;
            // Without a XamlRoot the import stops before touching the model.
            if (Root is not { } root) return;
            var dialog = new ContentDialog
            {
                XamlRoot = root, Title = _vm.ImportTitle(count),
                Content = new TextBlock { Text = _vm.ImportMessage, TextWrapping = TextWrapping.WrapWholeWords, MaxWidth = 400 },
                PrimaryButtonText = L10n.Get("Replace existing entries"),
                SecondaryButtonText = L10n.Get("Append to existing entries"),
                CloseButtonText = L10n.Get("Cancel"),
            };
            var r = await dialog.ShowAsync();
            // Primary maps to Replace and Secondary to Append; closing the dialog any other way
            // gives Cancel, which is still passed to Import.
            choice = r == ContentDialogResult.Primary ? CreditsImportChoice.Replace
                : r == ContentDialogResult.Secondary ? CreditsImportChoice.Append : CreditsImportChoice.Cancel;
        }
        _vm.Import(data, choice);
        Build("list");
    }

    /// <summary>
    /// Layout picker: an optional Classic button, then a wrapping grid of tiles, one for each named
    /// layout.
    /// </summary>
    private void LayoutCard(StackPanel body)
    {
        // The Classic button appears only when the view model asks for it, and rebuilds the card
        // after selecting.
        if (_vm.ShowsClassic)
            body.Children.Add(Kit.TextButton(L10n.Get("Classic"), () => { _vm.SelectClassic(); Build("layout"); }));
        var grid = new WrapFlow { HorizontalSpacing = 12, VerticalSpacing = 14 };
        foreach (var (key, label) in CreditsEditorViewModel.LayoutNames)
        {
            // The selected tile gets a 2-pixel action-brush border and a fully opaque label; the
            // others a 1-pixel muted border.
            var selected = _vm.Layout == key;
            var tile = new Border
            {
                Width = 140, Height = 79, CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(selected ? 2 : 1),
                BorderBrush = selected ? Kit.Static("ActionBrush")
                    : Kit.Hex("#6B6B8A", 0xD9),
                Background = Kit.Hex("#292E3D"),
                Child = Kit.Glyph("\uE8A5", 20, Kit.Hex("#FFFFFF", 180)),
            };
            var item = Kit.VStack(4, tile, Kit.Mono(L10n.Get(label), 11, selected ? 1 : 0.8));
            // Tapping stores the key and rebuilds so the highlight moves to that tile.
            item.Tapped += (_, _) => { _vm.Layout = key; Build("layout"); };
            grid.Children.Add(item);
        }
        body.Children.Add(grid);
    }

    private void BackgroundCard(StackPanel body)
    {
        // Any key other than color, image or video is labelled "None", which covers "transparent".
        body.Children.Add(Kit.Row(L10n.Get("Type"), Kit.Segmented(new[] { "color", "image", "video", "transparent" },
            _vm.BackgroundType, t => L10n.Get(t switch { "color" => "Color", "image" => "Image", "video" => "Video", _ => "None" }),
            t => { _vm.BackgroundType = t; Build("background"); })));
        // The default branch handles "video" and also any type string not listed above.
        switch (_vm.BackgroundType)
        {
            case "transparent":
                body.Children.Add(Kit.Caption(_vm.NoBackgroundNote, 11, 0.7)); break;
            case "color":
                body.Children.Add(Kit.ColorField(L10n.Get("Background Color"), _vm.BackgroundColor, v => _vm.BackgroundColor = v, withAlpha: true));
                break;
            case "image":
                body.Children.Add(MediaRow(L10n.Get("No image selected"), _vm.BackgroundImagePath,
                    Kit.ImageTypes, p => { _vm.SetBackgroundImage(p); Build("background"); }));
                break;
            default:
                body.Children.Add(MediaRow(L10n.Get("No video selected"), _vm.BackgroundVideoPath,
                    Kit.VideoTypes, p => { _vm.SetBackgroundVideo(p); Build("background"); }));
                body.Children.Add(Kit.Toggle(L10n.Get("Loop"), _vm.BackgroundVideoLoop, v => _vm.BackgroundVideoLoop = v));
                body.Children.Add(Kit.Toggle(L10n.Get("Mute Audio"), _vm.BackgroundVideoMuted, v => _vm.BackgroundVideoMuted = v));
                break;
        }
    }

    /// <summary>
    /// Shows the file name or the placeholder text; Choose passes the picked path to set and does
    /// nothing if the picker returns null, while Clear passes null.
    /// </summary>
    private static UIElement MediaRow(string none, string? path, string[] types, Action<string> set)
    {
        var row = Kit.HStack(8, Kit.Label(string.IsNullOrEmpty(path) ? none : Kit.FileName(path!), 11, false, 1));
        row.Children.Add(Kit.TextButton(L10n.Get("Choose..."), async () =>
        {
            if (await Kit.PickFile(types) is { } p) set(p);
        }));
        // Clear is offered only when a path is set.
        if (!string.IsNullOrEmpty(path))
        {
            var clear = Kit.TextButton(L10n.Get("Clear"), () => set(null!));
            clear.Foreground = Kit.Static("StatusErrorBrush");
            row.Children.Add(clear);
        }
        return row;
    }

    /// <summary>
    /// One builder serves both the name and the title style, with the flag choosing which view
    /// model properties are read and written.
    /// </summary>
    private void StyleCard(StackPanel body, bool name)
    {
        body.Children.Add(Kit.ColorField(L10n.Get("Color"), name ? _vm.NameColor : _vm.TitleColor,
            v => { if (name) _vm.NameColor = v; else _vm.TitleColor = v; }));
        var tfs = CreditsEditorViewModel.Typefaces;
        // If the stored typeface is not in the list, FirstOrDefault returns a pair with a null
        // Name. The combo then shows the first typeface, so the list must not be empty.
        var current = tfs.FirstOrDefault(f => f.Value == (name ? _vm.NameTypeface : _vm.TitleTypeface));
        body.Children.Add(Kit.Row(L10n.Get("Typeface"), Kit.Combo(tfs, current.Name is null ? tfs[0] : current,
            f => L10n.Get(f.Name), f => { if (name) _vm.NameTypeface = f.Value; else _vm.TitleTypeface = f.Value; })));
        // Size limits are 12 to 120 for names and 10 to 80 for titles.
        var size = new NumberBox { Minimum = name ? 12 : 10, Maximum = name ? 120 : 80, Value = name ? _vm.NameFontSize : _vm.TitleFontSize,
            SmallChange = 2, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = 120 };
        // A cleared NumberBox reports NaN; that change is ignored so the model keeps its last
        // size.
        size.ValueChanged += (_, e) => { if (double.IsNaN(e.NewValue)) return; if (name) _vm.NameFontSize = e.NewValue; else _vm.TitleFontSize = e.NewValue; };
        body.Children.Add(Kit.Row(L10n.Get("Size"), size));
        body.Children.Add(Kit.HStack(8,
            Kit.Check(L10n.Get("B"), name ? _vm.NameBold : _vm.TitleBold, v => { if (name) _vm.NameBold = v; else _vm.TitleBold = v; }),
            Kit.Check(L10n.Get("I"), name ? _vm.NameItalic : _vm.TitleItalic, v => { if (name) _vm.NameItalic = v; else _vm.TitleItalic = v; }),
            Kit.Check(L10n.Get("U"), name ? _vm.NameUnderline : _vm.TitleUnderline, v => { if (name) _vm.NameUnderline = v; else _vm.TitleUnderline = v; })));
    }

    /// <summary>
    /// Two fixed panel slots, each shown with its settings only when the view model holds a panel
    /// for it.
    /// </summary>
    private void PanelsCard(StackPanel body)
    {
        body.Children.Add(Kit.Caption(L10n.Get("Add up to two looping videos alongside the credits — great for showing the worship team or a service highlight reel."), 11, 0.7));
        for (var i = 1; i <= 2; i++)
        {
            // panel is a copy of the loop index for the callbacks; p is null while that slot is
            // off.
            var panel = i; var p = i == 1 ? _vm.Panel1 : _vm.Panel2;
            var col = Kit.VStack(6,
                Kit.Toggle(L10n.Get("Video Panel %lld", i), p is not null, on => { _vm.SetPanelEnabled(panel, on); Build("panels"); }));
            if (p is not null)
            {
                // Changing the side does not rebuild, since the segmented control already shows
                // the new choice.
                col.Children.Add(Kit.Row(L10n.Get("Position"), Kit.Segmented(new[] { "left", "right" }, p.Side,
                    s => L10n.Get(s == "left" ? "Left" : "Right"), s => _vm.SetPanelSide(panel, s))));
                col.Children.Add(MediaRow(L10n.Get("No video selected"), p.VideoPath,
                    Kit.VideoTypes, path => { _vm.SetPanelVideo(panel, path); Build("panels"); }));
            }
            body.Children.Add(new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Background = Kit.Hex("#808080", 0x1A), Child = col });
        }
    }

    /// <summary>
    /// Lists the music tracks in play order with a delete button each, plus a button to add an
    /// audio file.
    /// </summary>
    private void MusicCard(StackPanel body)
    {
        body.Children.Add(Kit.Label(_vm.TrackCountText, 11, false, 0.8));
        body.Children.Add(Kit.Caption(L10n.Get("Tracks play in order from top to bottom during the credits."), 11, 0.7));
        if (_vm.Tracks.Count == 0)
            body.Children.Add(Kit.VStack(4, Kit.Glyph("\uE8D6", 40), Kit.Label(L10n.Get("No music yet"), 13, true, 1),
                Kit.Caption(L10n.Get("Add audio files to play during the credits."), 11, 0.7)));
        // Iterates a copy of the track list, so the rows built here do not depend on later changes
        // to it.
        foreach (var track in _vm.Tracks.ToList())
        {
            var row = Kit.HStack(8, Kit.Glyph("\uE8D6", 11), Kit.Label(track.Name, 12, false, 1),
                Kit.Caption(Kit.FileName(track.Path), 10, 0.7));
            row.Children.Add(Kit.IconButton("\uE738", L10n.Get("Delete"), () => { _vm.RemoveTrack(track.Id); Build("music"); }));
            body.Children.Add(row);
        }
        body.Children.Add(Kit.TextButton(L10n.Get("Add Music Track…"), async () =>
        {
            // Only a picked file is added, passed with a null second argument, and the card
            // rebuilt to list it.
            if (await Kit.PickFile(Kit.AudioTypes) is { } p) { _vm.AddTrack(p, null); Build("music"); }
        }));
    }

    /// <summary>
    /// One tappable card per after-action choice, the selected one filled with the action brush and
    /// a check glyph.
    /// </summary>
    private void AfterCard(StackPanel body)
    {
        body.Children.Add(Kit.Caption(L10n.Get("Choose what happens when the credits finish scrolling."), 11, 0.7));
        foreach (var (key, title, desc) in CreditsEditorViewModel.AfterChoices)
        {
            var sel = _vm.AfterAction == key;
            var card = new Border
            {
                Padding = new Thickness(12), CornerRadius = new CornerRadius(8),
                Background = sel ? Kit.Static("ActionBrush") : Kit.Hex("#808080", 0x1A),
                Child = Kit.VStack(2,
                    Kit.HStack(8, Kit.Label(L10n.Get(title), 13, true, 1),
                        sel ? Kit.Glyph("\uE73E", 12) : new Border()),
                    Kit.Caption(L10n.Get(desc), 11, 0.7)),
            };
            // Rebuilding after a tap also re-evaluates whether the scene picker below is shown.
            card.Tapped += (_, _) => { _vm.AfterAction = key; Build("after"); };
            body.Children.Add(card);
        }
        if (_vm.ShowsSceneChoice)
        {
            var scenes = _vm.AfterScenes;
            // With no scenes a note replaces the picker; otherwise the stored scene is
            // preselected, or the first one when its id matches none.
            if (scenes.Count > 0)
            {
                body.Children.Add(Kit.Row(L10n.Get("Go to Scene"), Kit.Combo(scenes,
                    scenes.FirstOrDefault(s => s.Id == _vm.AfterSceneId) ?? scenes[0],
                    s => s.Name, s => _vm.AfterSceneId = s.Id, width: 220)));
            }
            else
            {
                body.Children.Add(Kit.Caption(_vm.NoScenesText, 11, 0.7));
            }
        }
    }
}
