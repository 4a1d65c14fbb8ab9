/*
 * Builds a WinUI control with two cards, an overlay list and an "On the Scene" list, both driven
 * by an OverlaysPanelViewModel that it creates from the shell and disposes on unload. The view
 * model's property and collection change events are funnelled through Schedule, which queues at
 * most one Render at a time on the dispatcher. Render clears both card bodies and rebuilds them
 * from the view model's current state. Row buttons call back into the view model to click, toggle,
 * edit, reorder or delete. Delete and shortcut assignment show a dialog first and then report the
 * answer or ask for a refresh.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;
using Windows.Foundation;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>Overlays pane: List/Tiles, ViewModeBar, OnSceneSection, delete
/// confirm. Logic in the shared <see cref="OverlaysPanelViewModel"/>.</summary>
public sealed partial class OverlaysPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly OverlaysPanelViewModel _vm;
    private readonly PackPane _pane = new();
    /// <summary>
    /// The card bodies are created once and handed to the cards in the constructor; Render only
    /// replaces their children, so the cards themselves are never rebuilt.
    /// </summary>
    private readonly StackPanel _listBody = new() { Spacing = 8 };
    private readonly StackPanel _sceneBody = new() { Spacing = 6 };
    /// <summary>
    /// True while a Render is queued on the dispatcher, so a burst of change events collapses into
    /// a single rebuild.
    /// </summary>
    private bool _scheduled;

    public OverlaysPane(ShellViewModel shell)
    {
        _shell = shell;
        // The pane owns this view model: it is created here and disposed in the Unloaded handler
        // below.
        _vm = new OverlaysPanelViewModel(shell);
        Content = _pane;

        var tint = Kit.Static("TintOverlaysBrush");
        _pane.AddCard(PackCards.Card(new PackCardInfo("overlays.list",
            PelvaLia.Core.Localization.L10n.Get("Overlays"), _vm.Subtitle, OverlayPresentation.Icon(OverlayType.Image)),
            _listBody, true, tint));
        _pane.AddCard(PackCards.Card(new PackCardInfo("overlays.onAir",
            PelvaLia.Core.Localization.L10n.Get("On the Scene"), _vm.OnSceneSubtitle, "\uE7F7"), _sceneBody, true, tint));

        // The preview size is left to its slider, which lays the tiles out again when a drag ends;
        // rebuilding at each step would replace the slider under the pointer.
        _vm.PropertyChanged += (_, e) =>
        {
            // Every property name except the preview size and tile dimensions triggers a rebuild;
            // a drag from 96 to 200 changes PreviewSize at each step but schedules nothing until
            // pointer capture is lost. ViewMode is not excluded, so switching modes does rebuild.
            if (e.PropertyName is not (nameof(OverlaysPanelViewModel.PreviewSize) or nameof(OverlaysPanelViewModel.TileWidth) or nameof(OverlaysPanelViewModel.TileHeight)))
                Schedule();
        };
        // Any add, remove or move in either collection rebuilds both bodies, not just the affected
        // one.
        _vm.Rows.CollectionChanged += (_, _) => Schedule();
        _vm.OnScene.CollectionChanged += (_, _) => Schedule();
        Unloaded += (_, _) => _vm.Dispose();
        // The first Render runs synchronously so both cards have content before the first layout
        // pass.
        Render();
    }

    /// <summary>
    /// Falls back to the main window's XamlRoot when this control has none yet; it is null when
    /// neither exists, and Shortcut then returns without showing a dialog.
    /// </summary>
    private XamlRoot? Root => XamlRoot ?? ShellRoot();
    private static XamlRoot? ShellRoot() => App.Main?.Content?.XamlRoot;

    private void Schedule()
    {
        if (_scheduled) return;
        _scheduled = true;
        // The flag is cleared before Render runs, so a change raised during or after the rebuild
        // queues a fresh one instead of being dropped.
        _ = DispatcherQueue.TryEnqueue(() => { _scheduled = false; Render(); });
    }

    private void Render()
    {
        // The list body is rebuilt top to bottom: mode bar, then either the empty state or the
        // list/tile view, then the divider and toolbar only when ShowsToolBar is set.
        _listBody.Children.Clear();
        _listBody.Children.Add(ViewModeBar());
        if (_vm.IsEmpty) _listBody.Children.Add(EmptyState());
        else _listBody.Children.Add(_vm.ViewMode == OverlayViewMode.List ? ListView() : TileView());
        if (_vm.ShowsToolBar)
        {
            _listBody.Children.Add(Kit.Divider());
            _listBody.Children.Add(ToolBar());
        }

        _sceneBody.Children.Clear();
        _sceneBody.Children.Add(Kit.Caption(_vm.OnSceneSummary, 11, 0.8));
        if (_vm.OnScene.Count == 0) _sceneBody.Children.Add(Kit.Mono(_vm.OnSceneEmptyText, 11, 0.8));
        // Walks a copy of OnScene rather than the live collection.
        foreach (var row in _vm.OnScene.ToList()) _sceneBody.Children.Add(OnSceneRow(row));
    }

    // ViewModeBar: summary · segmented List/Icons/Previews · optional preview size.
    private UIElement ViewModeBar()
    {
        var summary = Kit.Mono(_vm.ListSummary, 11, 0.8);
        // Choosing a segment writes ViewMode, which is not filtered out in the constructor
        // handler, so the body is rebuilt in the new mode.
        var seg = Kit.Segmented(new[] { OverlayViewMode.List, OverlayViewMode.Icons, OverlayViewMode.Previews },
            _vm.ViewMode, m => PelvaLia.Core.Localization.L10n.Get(m switch
            {
                OverlayViewMode.List => "List",
                OverlayViewMode.Icons => "Icons",
                _ => "Previews",
            }), m => _vm.ViewMode = m);
        ToolTipService.SetToolTip(seg, _vm.ViewModeHelp);

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(summary);
        Grid.SetColumn(seg, 1);
        header.Children.Add(seg);

        // The size slider appears only in Previews mode; List and Icons return just the header
        // grid.
        if (_vm.ViewMode != OverlayViewMode.Previews) return header;
        // The range is 96 to 340 in steps of 1, and the label truncates, so 212.7 shows as "212".
        var size = Kit.SliderRow("", 96, 340, 1, _vm.PreviewSize, v => _vm.PreviewSize = v, v => ((int)v).ToString());
        // The size is stored at each step; the tiles are laid out again once the drag ends.
        size.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler((_, _) => Schedule()), true);
        return Kit.VStack(6, header, size);
    }

    private UIElement EmptyState()
    {
        var stack = Kit.VStack(8, Kit.Glyph(OverlayPresentation.Icon(OverlayType.Image), 32),
            Kit.Label(PelvaLia.Core.Localization.L10n.Get("No overlays"), 13, opacity: 0.8));
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Padding = new Thickness(0, 12, 0, 12);
        if (_vm.ShowsEmptyAddButton)
            stack.Children.Add(Kit.TextButton(PelvaLia.Core.Localization.L10n.Get("Add Overlay"), _vm.ShowCreate, true));
        return stack;
    }

    // ---- List view ----
    private UIElement ListView()
    {
        // The three drag flags move together, so reordering is either fully on or fully off
        // according to CanReorder.
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            CanReorderItems = _vm.CanReorder,
            AllowDrop = _vm.CanReorder,
            CanDragItems = _vm.CanReorder,
            IsItemClickEnabled = false,
        };
        foreach (var row in _vm.Rows) list.Items.Add(ListRow(row));
        // After a drag, the items' new order is read back through each row's Tag and passed to the
        // view model.
        list.DragItemsCompleted += (_, _) => ApplyOrder(list.Items);
        return list;
    }

    // ---- Tile grid ----
    private UIElement TileView()
    {
        var grid = new GridView
        {
            SelectionMode = ListViewSelectionMode.None,
            CanReorderItems = _vm.CanReorder,
            AllowDrop = _vm.CanReorder,
            CanDragItems = _vm.CanReorder,
        };
        foreach (var row in _vm.Rows) grid.Items.Add(Tile(row));
        grid.DragItemsCompleted += (_, _) => ApplyOrder(grid.Items);
        return grid;
    }

    /// <summary>
    /// Items whose Tag is not a Guid are skipped; rows tagged A, C, B in that order produce the
    /// list [A, C, B].
    /// </summary>
    private void ApplyOrder(IEnumerable<object> items)
        => _vm.ApplyOrder(items.OfType<FrameworkElement>().Select(e => e.Tag).OfType<System.Guid>().ToList());

    private UIElement ListRow(OverlayRow row)
    {
        // Tag carries the overlay id that ApplyOrder reads after a drag; the columns hold the name
        // (star), the eye, delete and the shortcut badge.
        var grid = new Grid { Tag = row.Id, ColumnSpacing = 6, Height = 30 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Name area.
        var name = Kit.HStack(6, Wide(Kit.Glyph(row.Glyph, 14), 20), Kit.Label(row.Name, 12));
        name.Tapped += (_, _) => _vm.Click(row.Id);
        grid.Children.Add(name);

        var eye = EyeButton(row);
        Grid.SetColumn(eye, 1);
        grid.Children.Add(eye);

        if (_vm.CanEdit)
        {
            var del = Kit.IconButton("\uE74D", PelvaLia.Core.Localization.L10n.Get("Delete overlay"), () => Delete(row.Id), 10);
            // Protected rows still show a delete button, but it is disabled.
            del.IsEnabled = !row.IsProtected;
            Grid.SetColumn(del, 2);
            grid.Children.Add(del);

            var badge = ShortcutBadge(row);
            Grid.SetColumn(badge, 3);
            grid.Children.Add(badge);
        }

        return grid;
    }

    // ---- Tile view ----
    private UIElement Tile(OverlayRow row)
    {
        var thumbW = _vm.TileWidth;
        FrameworkElement thumb;
        // Icons mode draws a black box with the row glyph; only Previews mode renders the overlay
        // itself through OverlayThumb, both sized from TileWidth and TileHeight.
        if (_vm.ViewMode != OverlayViewMode.Previews)
        {
            var plain = new Grid { Width = thumbW, Height = _vm.TileHeight, Background = Kit.Hex("#000000") };
            plain.Children.Add(Kit.Glyph(row.Glyph, 20, Kit.Ink("#BFBFBF")));
            thumb = plain;
        }
        else
        {
            thumb = OverlayThumb.Build(row.Overlay, thumbW, _vm.TileHeight);
        }

        var card = new Border
        {
            Child = thumb,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(row.IsSelected ? 2 : 1),
            BorderBrush = row.IsSelected ? Kit.Static("TintOverlaysBrush") : Kit.Hex("#808080", 60),
        };

        var labelRow = new Grid { ColumnSpacing = 4 };
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < 3; i++) labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelRow.Children.Add(Kit.HStack(4, Kit.Glyph(row.Glyph, 9),
            new TextBlock { Text = row.Name, FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, MaxWidth = System.Math.Max(30, thumbW - 70) }));
        var eye = EyeButton(row);
        Grid.SetColumn(eye, 1);
        labelRow.Children.Add(eye);
        if (_vm.CanEdit)
        {
            var edit = Kit.IconButton("\uE70F", PelvaLia.Core.Localization.L10n.Get("Edit overlay"), () => _vm.Edit(row.Id), 9);
            var del = Kit.IconButton("\uE74D", PelvaLia.Core.Localization.L10n.Get("Delete overlay"), () => Delete(row.Id), 9);
            del.IsEnabled = !row.IsProtected;
            Grid.SetColumn(edit, 2);
            Grid.SetColumn(del, 3);
            labelRow.Children.Add(edit);
            labelRow.Children.Add(del);
        }

        var stack = Kit.VStack(4, card, labelRow);
        // The host is 8 wider than the thumbnail to cover its 4-pixel padding on each side; its
        // Tag is the id that ApplyOrder reads back.
        var host = new Grid
        {
            Tag = row.Id,
            Width = thumbW + 8,
            Padding = new Thickness(4),
            Background = row.IsSelected ? Kit.Hex("#808080", 30) : null,
            Children = { stack },
        };

        if (_vm.CanEdit)
        {
            // ⌘ shortcut badge overlaid top-right.
            var badge = new Border
            {
                Background = Kit.Hex("#000000", 190),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 2, 5, 2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 6, 0),
                Child = Kit.Label(row.HasShortcut ? row.ShortcutText : "⌘", 10, true, row.HasShortcut ? 1 : 0.6),
            };
            ((TextBlock)badge.Child).Foreground = Kit.Hex("#FFFFFF");
            // Marking the tap handled keeps it from bubbling to the host's Tapped handler, so
            // opening the shortcut dialog does not also click the row.
            badge.Tapped += (_, e) => { e.Handled = true; _ = Shortcut(row.Overlay); };
            host.Children.Add(badge);
        }

        ToolTipService.SetToolTip(host, row.Name);
        host.Tapped += (_, _) => _vm.Click(row.Id);
        // Double-tap edits only in edit mode; otherwise it does nothing beyond the single-tap
        // click.
        host.DoubleTapped += (_, _) => { if (_vm.CanEdit) _vm.Edit(row.Id); }; // double-click edits
        return host;
    }

    private static FrameworkElement Wide(FrameworkElement e, double width) { e.Width = width; return e; }

    private Button EyeButton(OverlayRow row)
    {
        // The glyph and live-status colour follow IsVisible, and the button is disabled when
        // CanToggle is false.
        var button = Kit.IconButton(row.IsVisible ? "\uE7B3" : "\uED1A", row.EyeHelp, () => Toggle(row.Id), 11);
        button.IsEnabled = row.CanToggle;
        button.Foreground = row.IsVisible ? Kit.Static("StatusLiveBrush") : null;
        return button;
    }

    // Per-row ⌘ shortcut badge.
    private Button ShortcutBadge(OverlayRow row)
    {
        var button = new Button { Padding = new Thickness(6, 2, 6, 2), MinWidth = 24,
            Content = Kit.Label(row.HasShortcut ? row.ShortcutText : "⌘", 10, true, row.HasShortcut ? 1 : 0.6) };
        ToolTipService.SetToolTip(button, PelvaLia.Core.Localization.L10n.Get("Assign shortcut"));
        button.Click += async (_, _) => await Shortcut(row.Overlay);
        return button;
    }

    private void Toggle(System.Guid id) => _vm.ToggleVisible(id);

    /// <summary>
    /// Waits for the dialog to close, then asks the view model to refresh so the row's shortcut
    /// text can reflect what was assigned.
    /// </summary>
    private async Task Shortcut(Overlay o)
    {
        var root = Root;
        if (root == null) return;
        await ShortcutDialog.Show(root, ShortcutEditorViewModel.ForOverlay(_shell.Studio, o));
        _vm.Refresh();
    }

    // The ViewModel builds the prompt; this shows it and routes the answer back.
    private async void Delete(System.Guid id)
    {
        var prompt = _vm.RequestDelete(id);
        if (prompt == null) return;
        var confirmed = await Kit.Confirm(Root, prompt.Title, prompt.Message, prompt.ConfirmLabel, prompt.CancelLabel, true);
        if (confirmed) _vm.ConfirmDelete(); else _vm.CancelDelete();
    }

    // ---- On the Scene ----
    private UIElement OnSceneRow(OnSceneRow row)
    {
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = Kit.HStack(6, Wide(Kit.Glyph(row.Glyph, 12, Kit.Static("TintOverlaysBrush")), 20),
            Kit.Label(row.Name, 12), Kit.Mono(row.TypeName, 10, 0.6));
        grid.Children.Add(left);
        // Hide acts on this scene row through the view model; the removal comes back as an OnScene
        // change, which rebuilds the list.
        var hide = Kit.TextButton(PelvaLia.Core.Localization.L10n.Get("Hide"), () => _vm.HideOnScene(row), false, row.HideHelp);
        Grid.SetColumn(hide, 1);
        grid.Children.Add(hide);
        return grid;
    }

    // ToolBar: new · duplicate · delete the selected overlay.
    private UIElement ToolBar()
    {
        var add = Kit.IconButton("\uE710", PelvaLia.Core.Localization.L10n.Get("New overlay"), NewOverlay);
        var duplicate = Kit.IconButton("\uE8C8", PelvaLia.Core.Localization.L10n.Get("Duplicate overlay"), DuplicateOverlay);
        var delete = Kit.IconButton("\uE74D", PelvaLia.Core.Localization.L10n.Get("Delete overlay"), DeleteOverlay);
        // Duplicate and delete act on the selection, so they wait for one.
        duplicate.IsEnabled = delete.IsEnabled = _vm.SelectedId is not null;
        return Kit.HStack(6, add, duplicate, delete);
    }

    private void NewOverlay() => _vm.Edit();
    private void DuplicateOverlay() => _vm.Duplicate();
    /// <summary>
    /// Deletes the current selection through the same confirm flow used by the row buttons.
    /// </summary>
    private void DeleteOverlay() => Delete(_vm.SelectedId ?? System.Guid.Empty);
}
