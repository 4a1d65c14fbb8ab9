/*
 * Builds a scene-editing pane entirely in code: a header with the scene name, live state and Done
 * button, an undo bar, a canvas slot, a row of tab buttons and a scrollable panel whose contents
 * depend on the selected BuilderTab. The view model holds the state. Its property and collection
 * change events, plus the shell's Level.Changed, drive BuildTabs, RebuildPanel, UpdateGoLive and
 * UpdateUndo, and each of these clears and recreates its own controls rather than updating them in
 * place. Controls write user edits straight back into the view model, or into helper view models
 * created anew on each rebuild, and many handlers then call RebuildPanel so the panel shows the
 * new state. The _rebuilding flag stops a rebuild from re-entering itself when building controls
 * or handling events raises further change notifications.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.CameraActions;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.App.Panels.Guests;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Theme;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Scenes;
using PelvaLia.Core.ViewModels.Shell;
using System.Collections.Generic;

namespace PelvaLia.App.Panels.Scenes;

/// <summary>Every branch on BuilderTab in one place.</summary>
public sealed partial class SceneBuilderPane : UserControl
{
    /// <summary>
    /// Scene editor state; every panel is rendered from it and every edit is written back to it.
    /// </summary>
    private readonly SceneBuilderViewModel _vm;
    /// <summary>
    /// Shell access for tray navigation, studio settings and the Level.Changed event.
    /// </summary>
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Host for the canvas; after construction only its Height is managed, from the width in
    /// SizeChanged.
    /// </summary>
    private readonly Border _canvasSlot = new();
    /// <summary>
    /// Tab strip refilled by BuildTabs, which also reapplies its layout properties on each call.
    /// </summary>
    private readonly StackPanel _tabs = new();
    /// <summary>
    /// Body of the current tab; RebuildPanel clears it and each Build method appends to it.
    /// </summary>
    private readonly StackPanel _panel = new() { Spacing = 8 };
    /// <summary>
    /// Kept as a field so the header keeps a single scene-name box bound by hand to the settings
    /// name.
    /// </summary>
    private readonly TextBox _name = new();
    /// <summary>
    /// Container whose single child UpdateGoLive swaps between the Live badge and the Go Live
    /// button.
    /// </summary>
    private readonly StackPanel _goLive = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Created once and restyled by UpdateUndo, so their click handlers and keyboard accelerators
    /// stay attached.
    /// </summary>
    private readonly Button _undo = new(), _redo = new();
    /// <summary>
    /// Last known pane width; it starts at 400 so TileGrid and canvas sizing have a value before
    /// the first SizeChanged.
    /// </summary>
    private double _width = 400;

    public SceneBuilderPane(ShellViewModel shell, SceneBuilderViewModel vm)
    {
        _shell = shell;
        _vm = vm;
        // Closing the editor is reported to the tray rather than handled by this pane.
        _vm.CloseRequested += () => _shell.Tray.SceneEditorClosed();
        _vm.PropertyChanged += OnVmChanged;
        // Any change to the layer list redraws the panel whatever the current tab; RebuildPanel's
        // guard drops calls made while a rebuild is already running.
        _vm.Layers.CollectionChanged += (_, _) => RebuildPanel();
        // A level change refreshes every dynamic part: tab badges, the panel, live state and undo
        // state.
        _shell.Level.Changed += BuildAll;

        var canvas = new SceneCanvasView(_vm, _shell);
        _canvasSlot.Child = canvas;
        _canvasSlot.Margin = new Thickness(6, 0, 6, 0);

        // Five rows: header, undo bar, canvas and tab strip size to their content, and the last
        // row takes the remaining height for the scrolling panel.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = BuildHeader();
        Grid.SetRow(header, 0);
        root.Children.Add(header);
        var undoBar = BuildUndoBar();
        Grid.SetRow(undoBar, 1);
        root.Children.Add(undoBar);
        Grid.SetRow(_canvasSlot, 2);
        root.Children.Add(_canvasSlot);
        Grid.SetRow(_tabs, 3);
        root.Children.Add(_tabs);
        // Horizontal scrolling is disabled, so panel content is held to the pane width and the
        // tile rows computed from _width can fit.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Thickness(8), Child = _panel },
        };
        Grid.SetRow(scroll, 4);
        root.Children.Add(scroll);
        Content = root;

        SizeChanged += (_, e) =>
        {
            _width = e.NewSize.Width;
            // The 12 matches the canvas slot's left and right margins of 6, so the height follows
            // the usable width divided by the aspect. For a width of 400 and an aspect of 2 the
            // height is 388 / 2 = 194; narrow panes are held at a minimum of 120.
            _canvasSlot.Height = Math.Max(120, (_width - 12) / _vm.SlotAspect);
            // Tile rows depend on the width, so the Layers tiles are laid out again when it changes.
            if (e.PreviousSize.Width != e.NewSize.Width && _vm.Tab == BuilderTab.Layers && _vm.LayersViewMode != PanelViewMode.List)
                RebuildPanel();
        };
        // Detaches from the shell event, which outlives this pane, when the pane leaves the tree.
        Unloaded += (_, _) => _shell.Level.Changed -= BuildAll;
        // Initial fill of the tabs, panel, live control and undo buttons; the header and undo bar
        // themselves were built once above.
        BuildAll();
    }

    /// <summary>
    /// Routes view model notifications to the narrowest refresh; properties not listed here cause
    /// no UI work.
    /// </summary>
    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SceneBuilderViewModel.CanUndo) or nameof(SceneBuilderViewModel.CanRedo):
                UpdateUndo(); break;
            case nameof(SceneBuilderViewModel.IsLive) or nameof(SceneBuilderViewModel.CanGoLive):
                UpdateGoLive(); break;
            case nameof(SceneBuilderViewModel.SelectedLayerId) or nameof(SceneBuilderViewModel.Tab):
                // Both the tab strip (highlight and counts) and the panel depend on the tab and
                // the selection. The flag check skips notifications raised while the panel is
                // being built.
                if (!_rebuilding) { BuildTabs(); RebuildPanel(); }
                break;
        }
    }

    /// <summary>
    /// Refreshes everything that depends on view model state; BuildTabs and RebuildPanel both read
    /// _vm.Tab at the time they run.
    /// </summary>
    private void BuildAll()
    {
        BuildTabs();
        RebuildPanel();
        UpdateGoLive();
        UpdateUndo();
    }

    // ------------------------------------------------------------------ header

    private FrameworkElement BuildHeader()
    {
        // Columns: glyph, title, a star column in which the name box takes the spare width, then
        // the live control and the Done button.
        var grid = new Grid { Padding = new Thickness(12, 8, 12, 4), ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = PanelCards.Icon("\uE8F1", 14);
        glyph.Foreground = PanelBrushes.Static("TintScenesBrush");
        grid.Children.Add(glyph);

        // The title is read once here, so a later change to _vm.Title does not update the header.
        var title = new TextBlock
        {
            Text = _vm.Title, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        _name.PlaceholderText = L10n.Get("Scene Name");
        _name.Text = _vm.Settings.Name;
        _name.FontSize = 15;
        _name.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        _name.BorderThickness = new Thickness(0);
        _name.Background = null;
        // Writes only when the text differs, so setting the same value again causes no redundant
        // settings change.
        _name.TextChanged += (_, _) => { if (_vm.Settings.Name != _name.Text) _vm.Settings.Name = _name.Text; };
        Grid.SetColumn(_name, 2);
        grid.Children.Add(_name);

        // The container is placed once; UpdateGoLive refills it.
        Grid.SetColumn(_goLive, 3);
        grid.Children.Add(_goLive);

        // The icon colour is set through a cast, which relies on PanelCards.Icon returning a
        // FontIcon.
        var done = new Button { Content = PanelCards.Icon("\uE73E", 20), Padding = new Thickness(4), Background = null, BorderThickness = new Thickness(0) };
        ((FontIcon)done.Content).Foreground = PanelBrushes.Ink("#30D158");
        ToolTipService.SetToolTip(done, L10n.Get("Done"));
        done.Click += (_, _) => _vm.Done();
        Grid.SetColumn(done, 4);
        grid.Children.Add(done);
        return grid;
    }

    /// <summary>
    /// Rebuilds the live area from scratch on each IsLive or CanGoLive change and from BuildAll.
    /// </summary>
    private void UpdateGoLive()
    {
        _goLive.Children.Clear();
        if (_vm.IsLive)
        {
            var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            var icon = PanelCards.Icon("\uEC05", 14);
            icon.Foreground = PanelBrushes.Ink("#30D158");
            box.Children.Add(icon);
            box.Children.Add(new TextBlock { Text = L10n.Get("Live"), Foreground = PanelBrushes.Ink("#30D158"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap });
            ToolTipService.SetToolTip(box, L10n.Get("This scene is on air."));
            _goLive.Children.Add(box);
        }
        else
        {
            // The button is enabled only when GoLiveReason is null; its tooltip comes from
            // GoLiveTooltip in either case.
            var button = new Button { IsEnabled = _vm.GoLiveReason is null, Background = PanelBrushes.Static("StatusLiveBrush"), Foreground = PanelBrushes.Hex("#FFFFFF") };
            var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            box.Children.Add(PanelCards.Icon("\uE768", 12));
            box.Children.Add(new TextBlock { Text = L10n.Get("Go Live"), TextWrapping = TextWrapping.NoWrap });
            button.Content = box;
            ToolTipService.SetToolTip(button, _vm.GoLiveTooltip);
            button.Click += (_, _) => _vm.GoLive();
            _goLive.Children.Add(button);
        }
    }

    /// <summary>
    /// Undo and redo take the first two columns, and the star column pushes the optional delete
    /// button to the far right.
    /// </summary>
    private FrameworkElement BuildUndoBar()
    {
        var bar = new Grid { Padding = new Thickness(12, 0, 12, 6), ColumnSpacing = 6 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _undo.Content = PanelCards.Icon("\uE7A7", 12);
        _redo.Content = PanelCards.Icon("\uE7A6", 12);
        // Gives both buttons the same compact 28 by 22 size with no padding.
        foreach (var b in new[] { _undo, _redo })
        {
            b.Width = 28; b.Height = 22; b.Padding = new Thickness(0);
        }
        ToolTipService.SetToolTip(_undo, L10n.Get("Undo (Ctrl+Z)"));
        ToolTipService.SetToolTip(_redo, L10n.Get("Redo (Ctrl+Shift+Z)"));
        _undo.Click += (_, _) => _vm.Undo();
        _redo.Click += (_, _) => _vm.Redo();
        // Ctrl+Z and Ctrl+Shift+Z invoke the buttons. The accelerators are added only once because
        // the buttons are never recreated.
        _undo.KeyboardAccelerators.Add(new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = Windows.System.VirtualKey.Z, Modifiers = Windows.System.VirtualKeyModifiers.Control });
        _redo.KeyboardAccelerators.Add(new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = Windows.System.VirtualKey.Z, Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift });

        bar.Children.Add(_undo);
        Grid.SetColumn(_redo, 1);
        bar.Children.Add(_redo);

        // CanDelete is read only when the bar is built, so the delete button appears or not for
        // the life of this pane.
        if (_vm.CanDelete)
        {
            var delete = new Button { Content = PanelCards.Icon("\uE74D", 12) };
            delete.Width = 28; delete.Height = 22; delete.Padding = new Thickness(0);
            ((FontIcon)delete.Content).Foreground = PanelBrushes.Hex("#FF453A", 204);
            ToolTipService.SetToolTip(delete, L10n.Get("Delete Scene"));
            delete.Click += async (_, _) => await ConfirmDeleteAsync();
            Grid.SetColumn(delete, 3);
            bar.Children.Add(delete);
        }
        return bar;
    }

    /// <summary>
    /// Runs on CanUndo or CanRedo changes and from BuildAll.
    /// </summary>
    private void UpdateUndo()
    {
        Tint(_undo, _vm.CanUndo);
        Tint(_redo, _vm.CanRedo);
    }

    /// <summary>
    /// An enabled button gets a filled background with a dark icon. A disabled one has both brushes
    /// set to null, so it falls back to the defaults.
    /// </summary>
    private static void Tint(Button b, bool enabled)
    {
        b.IsEnabled = enabled;
        b.Background = enabled ? PanelBrushes.Hex("#D9A633") : null;
        if (b.Content is FontIcon icon)
            icon.Foreground = enabled ? PanelBrushes.Hex("#000000") : null;
    }

    /// <summary>
    /// ContentDialog needs a XamlRoot, so nothing happens while the pane is not in a visual tree.
    /// </summary>
    private async System.Threading.Tasks.Task ConfirmDeleteAsync()
    {
        if (XamlRoot is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Delete Scene?"),
            Content = new TextBlock { Text = L10n.Get("This action cannot be undone.") },
            PrimaryButtonText = L10n.Get("Delete"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the primary Delete button deletes. Close is the default button, so pressing Enter
        // cancels.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            _vm.DeleteScene();
    }

    // -------------------------------------------------------------------- tabs

    private void BuildTabs()
    {
        // Recreates one button per BuilderTab value, in enum order, each time the tab or the
        // selection changes.
        _tabs.Children.Clear();
        _tabs.Orientation = Orientation.Horizontal;
        _tabs.Spacing = 4;
        _tabs.Margin = new Thickness(6, 4, 6, 4);
        foreach (var tab in Enum.GetValues<BuilderTab>())
        {
            // Falls back to a neutral grey when the tab's colour key resolves to no brush.
            var tint = PanelBrushes.Resolve(BuilderTabs.ColorKey(tab)) ?? PanelBrushes.Hex("#8E8E93");
            // A tab whose count is zero gets no badge.
            var count = _vm.CountFor(tab);
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 1 };
            var icon = PanelCards.Icon(BuilderTabs.Glyph(tab), 20);
            icon.Foreground = tint;
            stack.Children.Add(icon);
            stack.Children.Add(new TextBlock
            {
                Text = BuilderTabs.Title(tab), FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                TextWrapping = TextWrapping.NoWrap, HorizontalAlignment = HorizontalAlignment.Center,
            });

            var content = new Grid();
            content.Children.Add(stack);
            if (count > 0)
            {
                // For solid tints the badge text colour is chosen by Contrast.InkOn against the
                // tint; any other brush type gets white text.
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(8), Background = tint,
                    Padding = new Thickness(5, 0, 5, 0),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -2, -2, 0),
                    Child = new TextBlock { Text = count.ToString(), FontSize = 9, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = tint is SolidColorBrush s ? new SolidColorBrush(Contrast.InkOn(s.Color)) : PanelBrushes.Hex("#FFFFFF") },
                };
                content.Children.Add(badge);
            }

            var button = new Button { Content = content, Height = 56, Padding = new Thickness(6, 2, 6, 2), MinWidth = 50 };
            // The current tab's button takes its tint at alpha 77 of 255, about 30 percent. A tint
            // that is not solid leaves the default background.
            if (_vm.Tab == tab && tint is SolidColorBrush brush)
                button.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(77, brush.Color.R, brush.Color.G, brush.Color.B));
            ToolTipService.SetToolTip(button, BuilderTabs.Title(tab));
            // Setting Tab raises PropertyChanged, and OnVmChanged then rebuilds the tabs and
            // panel, so the click handler refreshes nothing itself.
            button.Click += (_, _) => _vm.Tab = tab;
            _tabs.Children.Add(button);
        }
    }

    // ------------------------------------------------------------- panel area

    private bool _rebuilding;

    /// <summary>
    /// Replaces the panel contents for the current tab. The flag makes nested calls return at once,
    /// so handlers and notifications fired while controls are created cannot start a second rebuild
    /// inside the first. The finally block clears the flag even if a builder throws.
    /// </summary>
    private void RebuildPanel()
    {
        if (_rebuilding) return;
        _rebuilding = true;
        try
        {
            _panel.Children.Clear();
            switch (_vm.Tab)
            {
                case BuilderTab.Layers: BuildLayers(); break;
                case BuilderTab.GreenRoom: BuildGreenRoom(); break;
                case BuilderTab.Overlays: BuildOverlays(); break;
                case BuilderTab.Effects: BuildEffects(); break;
                case BuilderTab.PtzControl: BuildPtzControl(); break;
                // The Guests tab hosts a separate pane keyed by the scene id instead of building
                // rows here.
                case BuilderTab.Guests: _panel.Children.Add(new GuestStagePane(_shell, _vm.Scene.Id)); break;
                case BuilderTab.Settings: BuildSettings(); break;
                // Any BuilderTab without a case here shows a caption pointing to the module that
                // owns its controls.
                default: _panel.Children.Add(PanelCards.Caption($"{BuilderTabs.Title(_vm.Tab)} — {L10n.Get("Open this tab's controls from the module that owns them.")}", 11, 0.7)); break;
            }
        }
        finally { _rebuilding = false; }
    }

    // -------------------------------------------------------------- view mode

    private UIElement ViewModeBar(string title, int count, PanelViewMode mode,
        Action<PanelViewMode> setMode, double size, Action<double> setSize)
    {
        // Builds the title with its count, one toggle per PanelViewMode and, in Previews mode
        // only, a size slider. The mode and size are stored through the given callbacks, so the
        // bar does not depend on which list it heads.
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = $"{title}  {count}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap });

        var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var m in Enum.GetValues<PanelViewMode>())
        {
            var pick = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton { Content = PanelCards.Icon(PanelViewModes.Glyph(m), 11), Width = 26, Height = 20, Padding = new Thickness(0), IsChecked = mode == m };
            ToolTipService.SetToolTip(pick, PanelViewModes.Tooltip(m));
            // Stores the mode and then rebuilds, which also recreates this bar with the new toggle
            // checked.
            pick.Click += (_, _) => { setMode(m); RebuildPanel(); };
            modes.Children.Add(pick);
        }
        Grid.SetColumn(modes, 2);
        grid.Children.Add(modes);

        if (mode == PanelViewMode.Previews)
        {
            // Preview tile widths range from 96 to 340.
            var slider = new Slider { Minimum = 96, Maximum = 340, Value = size, Width = 100, VerticalAlignment = VerticalAlignment.Center };
            // While dragging, each new size is stored without a rebuild, because a rebuild would
            // replace the slider under the pointer. Value changes raised during a rebuild are
            // ignored.
            slider.ValueChanged += (_, e) => { if (!_rebuilding) setSize(e.NewValue); };
            // The panel is rebuilt once, when the drag ends and the slider loses pointer capture,
            // so the tiles take on the stored size.
            slider.PointerCaptureLost += (_, _) => RebuildPanel();
            Grid.SetColumn(slider, 1);
            grid.Children.Add(slider);
        }
        return grid;
    }

    // ------------------------------------------------------------------ layers

    private void BuildLayers()
    {
        // The bar writes mode and size straight to the view model's layer view settings.
        _panel.Children.Add(ViewModeBar(L10n.Get("Layers"), _vm.LayersCount, _vm.LayersViewMode, m => _vm.LayersViewMode = m, _vm.LayersPreviewSize, v => _vm.LayersPreviewSize = v));
        // An empty layer list shows a placeholder instead of rows or tiles, below the bar.
        if (_vm.Layers.Count == 0)
        {
            var empty = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40, 0, 0) };
            empty.Children.Add(PanelCards.Icon("\uE81E", 40));
            empty.Children.Add(new TextBlock { Text = L10n.Get("No layers"), HorizontalAlignment = HorizontalAlignment.Center });
            _panel.Children.Add(empty);
            return;
        }
        if (_vm.LayersViewMode == PanelViewMode.List)
        {
            foreach (var l in _vm.Layers) _panel.Children.Add(LayerRow(l));
            return;
        }
        // Icons mode uses fixed 92-wide tiles and Previews uses the stored size, the same width
        // LayerTile gives each tile.
        var width = _vm.LayersViewMode == PanelViewMode.Icons ? 92 : _vm.LayersPreviewSize;
        _panel.Children.Add(TileGrid(_vm.Layers.Select(l => LayerTile(l)).ToList(), width));
    }

    /// <summary>
    /// Splits tiles into horizontal rows because the panel is a plain StackPanel that does not
    /// wrap.
    /// </summary>
    private UIElement TileGrid(IReadOnlyList<UIElement> tiles, double tileWidth)
    {
        // Subtracts 28 from the pane width, then divides by the tile width plus the 8 spacing.
        // With _width 400 and 92-wide tiles, (400 − 28) / 100 = 3.72, floored to 3 per row. When
        // not even one tile fits, one per row is kept.
        var perRow = Math.Max(1, (int)Math.Floor((_width - 28) / (tileWidth + 8)));
        var grid = new StackPanel { Spacing = 8 };
        for (var i = 0; i < tiles.Count; i += perRow)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The row starting at i holds tiles i through i + perRow − 1; the last row may be
            // shorter.
            foreach (var t in tiles.Skip(i).Take(perRow)) row.Children.Add(t);
            grid.Children.Add(row);
        }
        return grid;
    }

    /// <summary>
    /// Makes an element both a drag source carrying its layer id as text and a drop target that
    /// reorders the dragged layer relative to this one.
    /// </summary>
    private void WireDrag(FrameworkElement el, LayerItem l)
    {
        el.CanDrag = true;
        el.DragStarting += (_, e) => e.Data.SetText(l.Id.ToString());
        el.AllowDrop = true;
        // Every drag over the element is accepted as a move whatever it carries; the Drop handler
        // does the filtering.
        el.DragOver += (_, e) => e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        el.Drop += async (_, e) =>
        {
            // Drops without text, or whose text does not parse as a Guid, are ignored.
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;
            var id = await e.DataView.GetTextAsync();
            // The dragged layer id is the source and this element's layer is the target of
            // Reorder.
            if (Guid.TryParse(id, out var source)) _vm.Reorder(source, l.Id);
        };
    }

    /// <summary>
    /// A single tap selects, a double tap opens the layer's editor, and a right tap selects and
    /// then opens the context menu at the pointer.
    /// </summary>
    private void WireClicks(FrameworkElement el, LayerItem l)
    {
        el.Tapped += (_, _) => _vm.Select(l.Id);
        el.DoubleTapped += (_, e) =>
        {
            // Marks the double tap handled so it does not bubble to containing elements.
            e.Handled = true;
            OpenLayer(l);
        };
        el.RightTapped += (_, e) =>
        {
            _vm.Select(l.Id);
            LayerMenu(l).ShowAt(el, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = e.GetPosition(el) });
        };
    }

    /// <summary>
    /// A source opens camera settings for its underlying SourceId; an overlay opens the overlay
    /// editor for its OverlayId within this scene. A layer id with no matching scene entry opens
    /// nothing.
    /// </summary>
    private void OpenLayer(LayerItem l)
    {
        if (l.IsSource)
        {
            var src = _vm.Scene.Sources.FirstOrDefault(s => s.Id == l.Id);
            if (src is not null) _shell.Tray.Present(TraySurface.CameraSettings(src.SourceId));
        }
        else
        {
            var o = _vm.Scene.Overlays.FirstOrDefault(x => x.Id == l.Id);
            if (o is not null) _shell.Tray.Present(TraySurface.OverlayEditor(o.OverlayId, _vm.Scene.Id));
        }
    }

    /// <summary>
    /// One list row: thumbnail, type icon and name, optional shortcut pill, move buttons,
    /// visibility and remove. A selected row gets a tinted wash and a 1-pixel border.
    /// </summary>
    private UIElement LayerRow(LayerItem l)
    {
        var grid = new Grid { ColumnSpacing = 6, Padding = new Thickness(6, 4, 6, 4), CornerRadius = new CornerRadius(6), Background = Wash(l.IsSelected) };
        grid.BorderBrush = l.IsSelected ? PanelBrushes.Hex("#0A84FF", 153) : null;
        grid.BorderThickness = new Thickness(l.IsSelected ? 1 : 0);
        // Seven columns, of which only column 2 stretches, so the name takes the spare width and
        // everything else sizes to content.
        for (var i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        // The 48 by 27 thumbnail keeps a 16:9 shape.
        var thumb = new Border { Width = 48, Height = 27, CornerRadius = new CornerRadius(3), Background = PanelBrushes.Hex("#808080", 64), Child = LayerPreview.Build(_shell, _vm, l, 48, 27) };
        grid.Children.Add(thumb);

        var icon = PanelCards.Icon(l.TypeGlyph, 12);
        // An override layer takes the warning colour even if it is a source; a layer that is
        // neither gets the brand purple.
        icon.Foreground = l.IsOverride ? PanelBrushes.Static("StatusWarningBrush") :
                          l.IsSource ? PanelBrushes.Hex("#30D158") : PanelBrushes.Static("BrandPurpleBrush");
        icon.VerticalAlignment = VerticalAlignment.Center;
        var nameBox = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        nameBox.Children.Add(icon);
        nameBox.Children.Add(new TextBlock { Text = l.Name, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 });
        Grid.SetColumn(nameBox, 2);
        grid.Children.Add(nameBox);

        // The pill appears only for layers that have shortcut text.
        if (!string.IsNullOrEmpty(l.ShortcutText))
        {
            var pill = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1), Background = PanelBrushes.Hex("#808080", 64), Child = new TextBlock { Text = l.ShortcutText, FontSize = 10, TextWrapping = TextWrapping.NoWrap } };
            ToolTipService.SetToolTip(pill, L10n.Get("Keyboard shortcut"));
            Grid.SetColumn(pill, 3);
            grid.Children.Add(pill);
        }

        // Up and down are disabled at the ends of the order through CanMoveUp and CanMoveDown.
        var up = IconButton("\uE70E", l.CanMoveUp, () => _vm.Move(l.Id, up: true));
        Grid.SetColumn(up, 4);
        grid.Children.Add(up);
        var down = IconButton("\uE70D", l.CanMoveDown, () => _vm.Move(l.Id, up: false));
        Grid.SetColumn(down, 5);
        var visible = IconButton(l.VisibilityGlyph, true, () => _vm.ToggleVisibility(l.Id));
        ((FontIcon)visible.Content).Foreground = l.IsVisible ? PanelBrushes.Hex("#30D158") : PanelBrushes.Hex("#8E8E93");
        // Down, visibility and remove share one stack spanning the last two columns.
        var tail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        tail.Children.Add(down);
        tail.Children.Add(visible);
        var remove = IconButton("\uE711", true, () => _vm.RemoveLayer(l.Id));
        ((FontIcon)remove.Content).Foreground = PanelBrushes.Hex("#FF453A", 153);
        tail.Children.Add(remove);
        Grid.SetColumn(tail, 5);
        Grid.SetColumnSpan(tail, 2);
        grid.Children.Add(tail);

        // Clicks and dragging are wired on the whole row grid, not on its parts.
        WireClicks(grid, l);
        WireDrag(grid, l);
        return grid;
    }

    /// <summary>
    /// One tile: a black-backed preview framed by a 2-pixel border, then the name with visibility
    /// and remove buttons.
    /// </summary>
    private UIElement LayerTile(LayerItem l)
    {
        // Must match the width BuildLayers passes to TileGrid, or the per-row count would not fit
        // the tiles.
        var size = _vm.LayersViewMode == PanelViewMode.Icons ? 92 : _vm.LayersPreviewSize;
        var stack = new StackPanel { Width = size, Spacing = 2 };
        // The preview is 4 smaller than the body in each direction so it sits inside the 2-pixel
        // border, and it never drops below 8; a 96-wide tile gets a 92-wide preview.
        var body = new Border
        {
            Height = PanelViewModes.ThumbHeight(size), CornerRadius = new CornerRadius(6),
            Background = PanelBrushes.Hex("#000000"), BorderThickness = new Thickness(2),
            BorderBrush = l.IsSelected ? PanelBrushes.Hex("#0A84FF", 217) : PanelBrushes.Hex("#808080", 48),
            Opacity = l.TileOpacity,
            Child = LayerPreview.Build(_shell, _vm, l, Math.Max(8, size - 4), Math.Max(8, PanelViewModes.ThumbHeight(size) - 4)),
        };
        stack.Children.Add(body);

        var bottom = new Grid { ColumnSpacing = 3 };
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bottom.Children.Add(new TextBlock { Text = l.Name, FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
        var visible = IconButton(l.VisibilityGlyph, true, () => _vm.ToggleVisibility(l.Id), 10);
        ToolTipService.SetToolTip(visible, l.VisibilityTooltip);
        Grid.SetColumn(visible, 1);
        bottom.Children.Add(visible);
        var remove = IconButton("\uE711", true, () => _vm.RemoveLayer(l.Id), 10);
        ToolTipService.SetToolTip(remove, l.RemoveTooltip);
        Grid.SetColumn(remove, 2);
        bottom.Children.Add(remove);
        stack.Children.Add(bottom);

        ToolTipService.SetToolTip(stack, l.Name);
        WireClicks(stack, l);
        WireDrag(stack, l);
        return stack;
    }

    /// <summary>
    /// A borderless icon button 14 wider and 12 taller than its glyph, so the default size of 12
    /// gives 26 by 24.
    /// </summary>
    private static Button IconButton(string glyph, bool enabled, Action act, double size = 12)
    {
        var button = new Button { Content = PanelCards.Icon(glyph, size), Width = size + 14, Height = size + 12, Padding = new Thickness(0), IsEnabled = enabled, Background = null, BorderThickness = new Thickness(0) };
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>
    /// Translucent wash for selected rows, none otherwise.
    /// </summary>
    private static Brush? Wash(bool selected)
        => selected ? PanelBrushes.Hex("#0A84FF", 77) : null;

    /// <summary>
    /// Built fresh on each right tap from the layer's current state.
    /// </summary>
    private MenuFlyout LayerMenu(LayerItem l)
    {
        var menu = new MenuFlyout();
        // Replace With and Shape are offered only for source layers that are not overrides.
        if (l.IsSource && !l.IsOverride)
        {
            var replace = new MenuFlyoutSubItem { Text = L10n.Get("Replace With") };
            foreach (var cam in CameraHub.Live.Sources)
            {
                var c = cam;
                // A camera's configured display name is used only when it is non-empty and its
                // group is assigned; otherwise the source's own name is shown.
                var item = new MenuFlyoutItem { Text = _shell.Studio.Settings.CameraDisplayName(c.Id) is { Length: > 0 } n && _shell.Studio.Settings.GroupFor(c.Id).IsAssigned() ? n : c.SourceName };
                item.Click += (_, _) => _vm.ReplaceSource(l.Id, c.Id);
                replace.Items.Add(item);
            }
            menu.Items.Add(replace);
            var mask = new MenuFlyoutSubItem { Text = L10n.Get("Shape") };
            foreach (var k in Enum.GetValues<Core.Models.CameraShapeKind>())
            {
                var shape = k;
                var item = new MenuFlyoutItem { Text = L10n.Get(k.ToString()) };
                // Picking a shape sets a new shape with only its kind given here, so other shape
                // values are whatever CameraShape defaults to.
                item.Click += (_, _) => _vm.SetShape(l.Id, new Core.Models.CameraShape { Kind = shape });
                mask.Items.Add(item);
            }
            menu.Items.Add(mask);
        }
        var blend = new MenuFlyoutSubItem { Text = L10n.Get("Blend Mode") };
        // The current mode is read once so that its item is shown checked.
        var current = _vm.BlendModeOf(l.Id);
        foreach (var mode in Enum.GetValues<LayerBlendMode>())
        {
            var m = mode;
            var item = new ToggleMenuFlyoutItem { Text = SceneBuilderViewModel.BlendModeLabel(m), IsChecked = m == current };
            item.Click += (_, _) => _vm.SetBlendMode(l.Id, m);
            blend.Items.Add(item);
        }
        menu.Items.Add(blend);
        var crop = new MenuFlyoutItem { Text = L10n.Get("Crop…") };
        crop.Click += async (_, _) => await CropAsync(l.Id);
        menu.Items.Add(crop);
        // Reset Perspective is offered only when the layer has a perspective.
        if (_vm.HasPerspective(l.Id))
        {
            var reset = new MenuFlyoutItem { Text = L10n.Get("Reset Perspective") };
            reset.Click += (_, _) => _vm.ResetPerspective(l.Id);
            menu.Items.Add(reset);
        }
        return menu;
    }

    /// <summary>
    /// Reads the current crop and shows four sliders. Apply writes their values, Reset sets all
    /// four edges to zero, and Cancel leaves the crop unchanged.
    /// </summary>
    private async Task CropAsync(Guid layerId)
    {
        if (XamlRoot is null) return;
        var (top, bottom, left, right) = _vm.CropPercents(layerId);
        // Sliders are keyed by their localized labels, and the lookups below call L10n.Get with
        // the same text, so the keys match as long as it returns the same string each time.
        var fields = new Dictionary<string, Slider>();
        var panel = new StackPanel { Spacing = 8, MinWidth = 320 };
        foreach (var (name, value) in new[] { (L10n.Get("Top"), top), (L10n.Get("Bottom"), bottom), (L10n.Get("Left"), left), (L10n.Get("Right"), right) })
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap });
            // Each edge can be cropped by at most half, in whole-percent steps.
            var slider = new Slider { Minimum = 0, Maximum = 50, StepFrequency = 1, Value = value };
            var label = new TextBlock { Text = $"{value}%", VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
            // The label follows the slider, while the crop itself is applied only when the dialog
            // closes.
            slider.ValueChanged += (_, e) => label.Text = $"{(int)e.NewValue}%";
            Grid.SetColumn(slider, 1); grid.Children.Add(slider);
            Grid.SetColumn(label, 2); grid.Children.Add(label);
            fields[name] = slider;
            panel.Children.Add(grid);
        }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = L10n.Get("Crop"), Content = panel,
            PrimaryButtonText = L10n.Get("Apply"), SecondaryButtonText = L10n.Get("Reset"),
            CloseButtonText = L10n.Get("Cancel"), DefaultButton = ContentDialogButton.Primary,
        };
        var result = await dialog.ShowAsync();
        // The secondary button is Reset: every edge goes to zero.
        if (result == ContentDialogResult.Secondary) _vm.ApplyCrop(layerId, 0, 0, 0, 0);
        else if (result == ContentDialogResult.Primary)
            _vm.ApplyCrop(layerId, (int)fields[L10n.Get("Top")].Value, (int)fields[L10n.Get("Bottom")].Value,
                (int)fields[L10n.Get("Left")].Value, (int)fields[L10n.Get("Right")].Value);
    }

    // ---------------------------------------------------------- green room

    private void BuildGreenRoom()
    {
        // The Green Room lists cameras not yet in the scene. The Add Camera button above the list
        // opens the full source picker.
        var add = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var icon = PanelCards.Icon("\uE710", 14);
        icon.Foreground = PanelBrushes.Ink("#30D158");
        box.Children.Add(icon);
        box.Children.Add(new TextBlock { Text = L10n.Get("Add Camera"), TextWrapping = TextWrapping.NoWrap });
        add.Content = box;
        ToolTipService.SetToolTip(add, L10n.Get("Add camera source"));
        add.Click += async (_, _) => await AddSourceAsync();
        _panel.Children.Add(add);
        _panel.Children.Add(new TextBlock { Text = $"{L10n.Get("Green Room")}  {_vm.GreenRoomCount}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // An empty Green Room shows a confirmation line instead of rows.
        if (_vm.GreenRoom.Count == 0)
        {
            var none = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            none.Children.Add(PanelCards.Icon("\uE73E", 14));
            none.Children.Add(new TextBlock { Text = L10n.Get("All cameras are on scene") });
            _panel.Children.Add(none);
            return;
        }
        foreach (var item in _vm.GreenRoom)
        {
            var grid = new Grid { ColumnSpacing = 6, Padding = new Thickness(6, 4, 6, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new Border { Width = 48, Height = 27, CornerRadius = new CornerRadius(3), Background = PanelBrushes.Hex("#808080", 64), Child = PanelCards.Icon("\uE714", 12) });
            var name = new TextBlock { Text = item.Name, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);
            // The group badge appears only when the item has badge text, filled with the group's
            // colour.
            if (item.GroupBadge.Length > 0)
            {
                var badge = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1), Background = PanelBrushes.Hex(item.GroupColorHex), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = item.GroupBadge, FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = PanelBrushes.Hex("#000000"), TextWrapping = TextWrapping.NoWrap } };
                Grid.SetColumn(badge, 2);
                grid.Children.Add(badge);
            }
            // Adds this camera through the view model; the panel is not rebuilt here.
            var addButton = IconButton("\uE710", true, () => _vm.AddCamera(item.Id), 16);
            ((FontIcon)addButton.Content).Foreground = PanelBrushes.Ink("#30D158");
            ToolTipService.SetToolTip(addButton, L10n.Get("Add camera to scene"));
            Grid.SetColumn(addButton, 3);
            grid.Children.Add(addButton);
            ToolTipService.SetToolTip(grid, item.Name);
            _panel.Children.Add(grid);
        }
    }

    /// <summary>
    /// Shows a dialog with one button per camera source that is not a guest slot; picking one adds
    /// it and hides the dialog.
    /// </summary>
    private async Task AddSourceAsync()
    {
        if (XamlRoot is null) return;
        var picker = new StackPanel { Spacing = 4, MinWidth = 320 };
        var sources = CameraHub.Live.Sources;
        // The empty state checks all sources, while the list below skips guest slots.
        if (sources.Count == 0)
        {
            var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 8 };
            empty.Children.Add(PanelCards.Icon("\uE8D5", 48));
            empty.Children.Add(new TextBlock { Text = L10n.Get("No camera sources available") });
            picker.Children.Add(empty);
        }
        // Declared before the buttons so their click handlers can hide it. It is assigned before
        // the dialog is shown, so a click always finds it set.
        ContentDialog? dialog = null;
        foreach (var cam in sources.Where(s => s.Type != Core.Cameras.CameraSourceType.GuestSlot))
        {
            var src = cam;
            var b = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Companion sources get a different icon from other cameras.
            grid.Children.Add(PanelCards.Icon(src.IsCompanion ? "\uE8EA" : "\uE714", 14));
            var text = new TextBlock { Text = src.SourceName, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(text, 1); grid.Children.Add(text);
            var plus = PanelCards.Icon("\uE710", 14);
            plus.Foreground = PanelBrushes.Ink("#0A84FF");
            Grid.SetColumn(plus, 2); grid.Children.Add(plus);
            b.Content = grid;
            b.Click += (_, _) => { _vm.AddCamera(src.Id); dialog?.Hide(); };
            picker.Children.Add(b);
        }
        // Only a Cancel button; picking a source closes the dialog from that source's handler.
        dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Add Camera Source"),
            Content = new ScrollViewer { MaxHeight = 360, Content = picker },
            CloseButtonText = L10n.Get("Cancel"),
        };
        await dialog.ShowAsync();
    }

    // ------------------------------------------------------------ overlays

    private void BuildOverlays()
    {
        // Lists every studio overlay. Ones already in the scene are dimmed but can still be added.
        _panel.Children.Add(new TextBlock { Text = $"{L10n.Get("Overlays")}  {_vm.OverlaysCount}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // Overlay ids already present in the scene, used for the dimming check.
        var already = _vm.Scene.Overlays.Select(o => o.OverlayId).ToHashSet();
        foreach (var o in _shell.Studio.Overlays)
        {
            var grid = new Grid { ColumnSpacing = 6, Padding = new Thickness(6, 4, 6, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = PanelCards.Icon("\uE8B9", 14);
            icon.Foreground = PanelBrushes.Static("BrandPurpleBrush");
            grid.Children.Add(icon);
            var name = new TextBlock { Text = o.Name, FontSize = 12, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Opacity = already.Contains(o.Id) ? 0.6 : 1 };
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);
            // Adds by studio overlay id; no rebuild is triggered here.
            var add = IconButton("\uE710", true, () => _vm.AddOverlay(o.Id), 16);
            ((FontIcon)add.Content).Foreground = PanelBrushes.Ink("#30D158");
            Grid.SetColumn(add, 2);
            grid.Children.Add(add);
            _panel.Children.Add(grid);
        }
    }

    // -------------------------------------------------------------- settings

    private void BuildSettings()
    {
        // Every settings edit below writes to this scene settings object directly.
        var s = _vm.Settings;
        var shortcutBox = new StackPanel { Spacing = 6 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var set = new Button { Content = s.ShortcutText, MinWidth = 56 };
        ToolTipService.SetToolTip(set, L10n.Get("Choose a key on the on-screen keyboard"));
        // After the shortcut dialog closes, the panel is rebuilt so the button text and the clear
        // button match the new shortcut.
        set.Click += async (_, _) => { await EditShortcutAsync(); RebuildPanel(); };
        row.Children.Add(set);
        // Clear appears only when a shortcut is set; it sets null and rebuilds.
        if (!string.IsNullOrEmpty(s.Shortcut))
        {
            var clear = IconButton("\uE711", true, () => { s.SetShortcut(null); RebuildPanel(); });
            ToolTipService.SetToolTip(clear, L10n.Get("Clear shortcut"));
            row.Children.Add(clear);
        }
        shortcutBox.Children.Add(row);
        var lockBox = new CheckBox { Content = L10n.Get("Lock Scene"), IsChecked = s.IsLocked };
        // Handles Click rather than Checked, so only user toggles write back to the lock setting.
        lockBox.Click += (_, _) => s.IsLocked = lockBox.IsChecked == true;
        shortcutBox.Children.Add(lockBox);
        _panel.Children.Add(PanelCards.Card(L10n.Get("Shortcut"), content: shortcutBox));

        var durationBox = new StackPanel { Spacing = 4 };
        var value = new TextBlock { Text = s.DurationText };
        // The slider selects an index into DurationStops, from 0 to the last stop in whole steps,
        // and the label shows the text for the chosen stop.
        var duration = new Slider { Minimum = 0, Maximum = SceneSettingsViewModel.DurationStops.Length - 1, StepFrequency = 1, Value = s.DurationIndex };
        duration.ValueChanged += (_, e) => { s.DurationIndex = (int)e.NewValue; value.Text = s.DurationText; };
        durationBox.Children.Add(value);
        durationBox.Children.Add(duration);
        _panel.Children.Add(PanelCards.Card(L10n.Get("Crossfade"), content: durationBox));
        // Fallback choices are requested with true as the argument, while next-scene choices come
        // from NextChoices.
        _panel.Children.Add(PanelCards.Card(L10n.Get("Fallback Scene"), content: SceneChoiceBox(s.FallbackChoices(true), s.FallbackSceneId, id => s.FallbackSceneId = id)));
        _panel.Children.Add(PanelCards.Card(L10n.Get("Next Scene"), content: SceneChoiceBox(s.NextChoices, s.NextSceneId, id => s.NextSceneId = id)));
    }

    /// <summary>
    /// Binds a combo box to scene choices by position. When current is not in the list the first
    /// entry is shown, and because the handler is attached after this initial selection, that
    /// default is not written back until the user picks.
    /// </summary>
    private static UIElement SceneChoiceBox(IReadOnlyList<SceneChoice> choices, Guid? current, Action<Guid?> set)
    {
        var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = choices.Select(c => c.Label).ToList() };
        box.SelectedIndex = Math.Max(0, choices.ToList().FindIndex(c => c.Id == current));
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) set(choices[box.SelectedIndex].Id); };
        return box;
    }

    /// <summary>
    /// Shows the shortcut editor for this scene. Without a XamlRoot it completes at once, so a
    /// caller's follow-up step still runs.
    /// </summary>
    private Task EditShortcutAsync()
        => XamlRoot is null ? Task.CompletedTask
            : ShortcutDialog.Show(XamlRoot, Core.ViewModels.Overlays.ShortcutEditorViewModel.ForScene(_shell.Studio, _vm.Scene));

    // --------------------------------------------------------------- effects

    private static readonly Windows.UI.Color Gold = Windows.UI.Color.FromArgb(255, 217, 166, 51);

    /// <summary>The gold card every Effects group shares.</summary>
    private static Border GoldCard(string title, UIElement body, UIElement? accessory = null)
    {
        // Title on the left, with an optional accessory such as a Reset link in the auto-sized
        // column on the right.
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap });
        // The accessory must be a FrameworkElement for this cast.
        if (accessory is not null) { Grid.SetColumn((FrameworkElement)accessory, 1); header.Children.Add(accessory); }
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(header);
        stack.Children.Add(body);
        // Fill and border use the gold colour at alpha 26 and 77 of 255, about 10 and 30 percent.
        return new Border
        {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Child = stack,
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, Gold.R, Gold.G, Gold.B)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(77, Gold.R, Gold.G, Gold.B)),
        };
    }

    /// <summary>
    /// Adds four cards: camera shape and blend mode for the selected layer, then orientation and
    /// colour. Controls that change what the cards display call RebuildPanel after writing.
    /// </summary>
    private void BuildEffects()
    {
        // A new helper each rebuild, so its values are read fresh from the studio and scene.
        var effects = new SceneEffectsViewModel(_shell.Studio, _vm.Scene);

        // --- Camera Shape: the mask the source is cut to.
        var shapeBox = new StackPanel { Spacing = 8 };
        // The shape controls need the selected layer to be a scene source; anything else falls
        // through to the hint.
        var layer = _vm.SelectedLayer;
        var source = layer is { IsSource: true }
            ? _vm.Scene.Sources.FirstOrDefault(s => s.Id == layer.Id) : null;
        // Override sources get the hint as well.
        if (source is { IsOverride: false })
        {
            var flow = new Overlays.WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
            // A source without a shape counts as Rectangle.
            var current = source.Shape?.Kind ?? CameraShapeKind.Rectangle;
            foreach (var kind in Enum.GetValues<CameraShapeKind>())
            {
                var k = kind;
                var pick = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
                {
                    Content = new TextBlock { Text = L10n.Get(k.ToString()), FontSize = 11, TextWrapping = TextWrapping.NoWrap },
                    IsChecked = k == current, MinWidth = 70, Padding = new Thickness(8, 4, 8, 4),
                };
                // Switching kinds keeps the source's current star point count, or 5 when it has no
                // shape. RebuildPanel is not called here.
                pick.Click += (_, _) => _vm.SetShape(layer!.Id, new CameraShape { Kind = k, Points = source.Shape?.Points ?? 5 });
                flow.Children.Add(pick);
            }
            shapeBox.Children.Add(flow);
            // The point count control appears only for a star.
            if (current == CameraShapeKind.Star)
            {
                // Shape cannot be null here, because a null shape was treated as Rectangle above.
                // The count ranges from 4 to 24.
                var points = new NumberBox
                {
                    Minimum = 4, Maximum = 24, Value = source.Shape!.Points, Width = 130,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Header = null,
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(points);
                var label = new TextBlock { Text = L10n.Get("%lld points", (int)points.Value), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
                points.ValueChanged += (_, e) =>
                {
                    // A cleared NumberBox reports NaN; that value is skipped instead of saved.
                    if (double.IsNaN(e.NewValue)) return;
                    label.Text = L10n.Get("%lld points", (int)e.NewValue);
                    // Each valid change writes a star shape with the new count at once.
                    _vm.SetShape(layer!.Id, new CameraShape { Kind = CameraShapeKind.Star, Points = (int)e.NewValue });
                };
                row.Children.Add(label);
                shapeBox.Children.Add(row);
            }
        }
        else
        {
            shapeBox.Children.Add(PanelCards.Caption(SceneEffectsViewModel.ShapeHint));
        }
        _panel.Children.Add(GoldCard(L10n.Get("Camera Shape"), shapeBox));

        // --- Blend Mode: how this layer combines with what's beneath it.
        var blendBox = new StackPanel { Spacing = 8 };
        // Blend mode needs only a selected layer, whether source or overlay.
        if (layer is not null)
        {
            // Modes are grouped for the menu, with separators between groups but none before the
            // first.
            var groups = new[]
            {
                new[] { LayerBlendMode.Normal, LayerBlendMode.Dissolve },
                new[] { LayerBlendMode.Darken, LayerBlendMode.Multiply, LayerBlendMode.ColorBurn, LayerBlendMode.LinearBurn, LayerBlendMode.DarkerColor },
                new[] { LayerBlendMode.Lighten, LayerBlendMode.Screen, LayerBlendMode.ColorDodge, LayerBlendMode.Add, LayerBlendMode.LighterColor },
                new[] { LayerBlendMode.Overlay, LayerBlendMode.SoftLight, LayerBlendMode.HardLight, LayerBlendMode.VividLight, LayerBlendMode.LinearLight, LayerBlendMode.PinLight, LayerBlendMode.HardMix },
                new[] { LayerBlendMode.Difference, LayerBlendMode.Exclusion, LayerBlendMode.Subtract, LayerBlendMode.Divide },
                new[] { LayerBlendMode.Hue, LayerBlendMode.Saturation, LayerBlendMode.Color, LayerBlendMode.Luminosity },
            };
            var menu = new MenuFlyout();
            var current = _vm.BlendModeOf(layer.Id);
            for (var g = 0; g < groups.Length; g++)
            {
                if (g > 0) menu.Items.Add(new MenuFlyoutSeparator());
                foreach (var m in groups[g])
                {
                    var item = new ToggleMenuFlyoutItem { Text = SceneBuilderViewModel.BlendModeLabel(m), IsChecked = m == current };
                    // Rebuilds after the change so the dropdown label shows the new mode.
                    item.Click += (_, _) => { _vm.SetBlendMode(layer.Id, m); RebuildPanel(); };
                    menu.Items.Add(item);
                }
            }
            blendBox.Children.Add(new DropDownButton
            {
                Content = new TextBlock { Text = SceneBuilderViewModel.BlendModeLabel(current), TextWrapping = TextWrapping.NoWrap },
                Flyout = menu,
            });
        }
        else
        {
            blendBox.Children.Add(PanelCards.Caption(SceneEffectsViewModel.BlendHint));
        }
        _panel.Children.Add(GoldCard(L10n.Get("Blend Mode"), blendBox));

        // --- Orientation.
        var orientation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // On and off text are the same, so the switch label is just the name of the flip.
        var hflip = new ToggleSwitch { IsOn = effects.HFlip, OnContent = L10n.Get("H-Flip"), OffContent = L10n.Get("H-Flip"), MinWidth = 0 };
        hflip.Toggled += (_, _) => effects.HFlip = hflip.IsOn;
        var vflip = new ToggleSwitch { IsOn = effects.VFlip, OnContent = L10n.Get("V-Flip"), OffContent = L10n.Get("V-Flip"), MinWidth = 0 };
        vflip.Toggled += (_, _) => effects.VFlip = vflip.IsOn;
        var rotate = new Button { Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { PanelCards.Icon("\uE7AD", 12), new TextBlock { Text = effects.RotationText, TextWrapping = TextWrapping.NoWrap } } } };
        // Rotate advances the rotation and rebuilds so the button text shows the new value.
        rotate.Click += (_, _) => { effects.Rotate(); RebuildPanel(); };
        orientation.Children.Add(hflip);
        orientation.Children.Add(vflip);
        orientation.Children.Add(rotate);
        _panel.Children.Add(GoldCard(L10n.Get("Orientation"), orientation));

        // --- Color.
        var colorBox = new StackPanel { Spacing = 6 };
        // Invert rebuilds after changing, unlike the colour sliders below.
        var invert = new CheckBox { Content = Core.ViewModels.Overlays.EffectsEditing.InvertLabel, IsChecked = effects.Invert, MinWidth = 0 };
        ToolTipService.SetToolTip(invert, Core.ViewModels.Overlays.EffectsEditing.InvertHelp);
        invert.Click += (_, _) => { effects.Invert = invert.IsChecked == true; RebuildPanel(); };
        colorBox.Children.Add(invert);
        foreach (var row in effects.Colors)
        {
            // r is a snapshot of the row; its values are not refreshed after SetColor.
            var r = row;
            var rowGrid = new Grid { ColumnSpacing = 8 };
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 64 });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            rowGrid.Children.Add(new TextBlock { Text = r.Label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap });
            // Each slider takes its range from its row, in steps of 0.01.
            var slider = new Slider { Minimum = r.Min, Maximum = r.Max, StepFrequency = 0.01, Value = r.Value };
            var value = new TextBlock { Text = r.ValueText, FontFamily = (FontFamily)Application.Current.Resources["MonoFont"], FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
            // Writes the value, then reads the current row by id for the display text. The panel
            // is not rebuilt, so the slider is not replaced mid-drag.
            slider.ValueChanged += (_, e) => { effects.SetColor(r.Id, e.NewValue); value.Text = effects.Colors.First(c => c.Id == r.Id).ValueText; };
            Grid.SetColumn(slider, 1); rowGrid.Children.Add(slider);
            Grid.SetColumn(value, 2); rowGrid.Children.Add(value);
            colorBox.Children.Add(rowGrid);
        }
        UIElement? resetButton = null;
        // The Reset link is offered only when some effect is set; it clears them all and rebuilds.
        if (effects.HasAnyEffect)
        {
            var reset = new HyperlinkButton { Content = new TextBlock { Text = L10n.Get("Reset"), Foreground = PanelBrushes.Ink("#FF453A"), TextWrapping = TextWrapping.NoWrap }, Padding = new Thickness(4, 0, 4, 0) };
            reset.Click += (_, _) => { effects.Reset(); RebuildPanel(); };
            resetButton = reset;
        }
        _panel.Children.Add(GoldCard(L10n.Get("Color"), colorBox, resetButton));
    }

    // -------------------------------------------------------------------- ptz

    private void BuildPtzControl()
    {
        // A new PTZ helper per rebuild, built from the studio and scene.
        var ptz = new Core.ViewModels.Scenes.ScenePtzControlViewModel(_shell.Studio, _vm.Scene);
        // Without cameras the tab shows only a placeholder.
        if (!ptz.HasCameras)
        {
            var empty = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40, 0, 0) };
            empty.Children.Add(PanelCards.Icon("\uE7C9", 40));
            empty.Children.Add(new TextBlock { Text = Core.ViewModels.Scenes.ScenePtzControlViewModel.EmptyText, HorizontalAlignment = HorizontalAlignment.Center });
            _panel.Children.Add(empty);
            return;
        }
        // One brush for the icons of all three PTZ cards.
        var gold = PanelBrushes.Static("StatusPreviewBrush");

        // --- The camera to steer, and the trigger that puts the position on air.
        var chooseBox = new StackPanel { Spacing = 8 };
        // The hint shows only until a camera is assigned.
        if (!ptz.HasAssignment)
            chooseBox.Children.Add(PanelCards.Caption(Core.ViewModels.Scenes.ScenePtzControlViewModel.Hint));
        var cameras = ptz.Cameras;
        var picker = new ComboBox { MinWidth = 200, ItemsSource = cameras.Select(c => c.Label).ToList() };
        // Shows no camera until one is assigned; otherwise falls back to the first camera when the
        // selected one is not in the list. The handler is attached afterwards, so this initial
        // selection selects nothing.
        picker.SelectedIndex = ptz.HasAssignment ? System.Math.Max(0, cameras.ToList().FindIndex(c => c.Id == ptz.SelectedCamera)) : -1;
        picker.SelectionChanged += (_, _) =>
        {
            // Acts only on a real selection that either assigns a first camera or changes the
            // assigned one; picking the same camera again does nothing.
            if (picker.SelectedIndex >= 0 && (!ptz.HasAssignment || cameras[picker.SelectedIndex].Id != ptz.SelectedCamera))
            {
                ptz.SelectCamera(cameras[picker.SelectedIndex].Id);
                // Rebuilds so the trigger and behaviour cards appear or update for the chosen
                // camera.
                RebuildPanel();
            }
        };
        chooseBox.Children.Add(LabelRow(L10n.Get("Camera"), picker));
        _panel.Children.Add(PanelCards.Card(L10n.Get("Camera On Activation"), content: chooseBox, goldIcon: gold));
        // Nothing past the camera card is shown until a camera is assigned.
        if (!ptz.HasAssignment) return;

        var behaviorBox = new StackPanel { Spacing = 8 };
        var triggers = new Overlays.WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        // One toggle per trigger; picking one sets it and rebuilds so the matching setting appears
        // below.
        foreach (var trigger in Core.ViewModels.Scenes.ScenePtzControlViewModel.Triggers)
        {
            var t = trigger;
            var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            chip.Children.Add(PanelCards.Icon(Core.ViewModels.Scenes.ScenePtzControlViewModel.TriggerGlyph(t), 12));
            chip.Children.Add(new TextBlock { Text = Core.ViewModels.Scenes.ScenePtzControlViewModel.TriggerTitle(t), FontSize = 11, TextWrapping = TextWrapping.NoWrap });
            var pick = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton { Content = chip, IsChecked = ptz.Trigger == t, MinWidth = 84 };
            pick.Click += (_, _) => { ptz.SetTrigger(t); RebuildPanel(); };
            triggers.Children.Add(pick);
        }
        behaviorBox.Children.Add(triggers);
        // Each trigger shows its own setting, or a message when there is nothing to choose from.
        switch (ptz.Trigger)
        {
            case Core.Models.ScenePTZTrigger.Preset:
                // Missing presets get a plain caption, while missing zones or cinematic setup get
                // the warning style.
                if (!ptz.HasPresets)
                    behaviorBox.Children.Add(PanelCards.Caption(Core.ViewModels.Scenes.ScenePtzControlViewModel.NoPresetsText));
                else
                    behaviorBox.Children.Add(LabelRow(L10n.Get("Preset"), ChoiceBox(ptz.Presets, ptz.PresetId, v => ptz.PresetId = v)));
                break;
            case Core.Models.ScenePTZTrigger.Zone:
                if (ptz.Zones.Count == 0)
                    behaviorBox.Children.Add(Warn(Core.ViewModels.Scenes.ScenePtzControlViewModel.NoZonesText));
                else
                    behaviorBox.Children.Add(LabelRow(L10n.Get("Zone"), ChoiceBox(ptz.Zones, ptz.ZoneId, v => ptz.ZoneId = v, withNone: false)));
                break;
            case Core.Models.ScenePTZTrigger.Cinematic:
                if (!ptz.CinematicConfigured)
                    behaviorBox.Children.Add(Warn(Core.ViewModels.Scenes.ScenePtzControlViewModel.CinematicMissingText));
                else
                {
                    behaviorBox.Children.Add(new TextBlock { Text = ptz.CinematicSummary, FontSize = 12, TextWrapping = TextWrapping.WrapWholeWords });
                    behaviorBox.Children.Add(PanelCards.Caption(ptz.CinematicDuration, 11, 0.7));
                }
                break;
            // Every other trigger picks a movement action from ActionChoices.
            default:
                var actions = ptz.ActionChoices;
                if (actions.Count == 0)
                    behaviorBox.Children.Add(PanelCards.Caption(Core.ViewModels.Scenes.ScenePtzControlViewModel.NoActionsText));
                else
                {
                    var box = new ComboBox { MinWidth = 200, ItemsSource = actions.Select(a => a.Name).ToList() };
                    // A movement id that is not in the list shows the first action. The handler is
                    // attached afterwards, so that default is not written back.
                    box.SelectedIndex = System.Math.Max(0, actions.ToList().FindIndex(a => a.Id == ptz.MovementId));
                    box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) ptz.MovementId = actions[box.SelectedIndex].Id; };
                    behaviorBox.Children.Add(LabelRow(L10n.Get("Action"), box));
                }
                break;
        }
        _panel.Children.Add(PanelCards.Card(L10n.Get("What It Does"), content: behaviorBox, goldIcon: gold));

        var summary = new StackPanel { Spacing = 4 };
        // One bullet line per entry in the behaviour summary.
        foreach (var line in ptz.Behavior)
            summary.Children.Add(new TextBlock { Text = "• " + line, FontSize = 12, TextWrapping = TextWrapping.WrapWholeWords });
        _panel.Children.Add(PanelCards.Card(L10n.Get("Behavior"), content: summary, goldIcon: gold));
    }

    /// <summary>
    /// Wrapped text in the warning colour.
    /// </summary>
    private static UIElement Warn(string text)
        => new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.WrapWholeWords, Foreground = PanelBrushes.Static("StatusWarningBrush") };

    /// <summary>
    /// Positional binding for PTZ choices, like SceneChoiceBox: an unknown current value shows the
    /// first entry without writing it back.
    /// </summary>
    private static UIElement ChoiceBox(IReadOnlyList<Core.ViewModels.Scenes.PtzChoice> choices, Guid? current,
        Action<Guid?> set, bool withNone = true)
    {
        var box = new ComboBox { MinWidth = 200, ItemsSource = choices.Select(c => c.Label).ToList() };
        box.SelectedIndex = System.Math.Max(0, choices.ToList().FindIndex(c => c.Id == current));
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) set(choices[box.SelectedIndex].Id); };
        return box;
    }

    /// <summary>
    /// A fixed 70-wide dimmed label beside a control that takes the remaining width; the control
    /// must be a FrameworkElement for the cast.
    /// </summary>
    private static UIElement LabelRow(string label, UIElement control)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock { Text = label, FontSize = 12, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap });
        Grid.SetColumn((FrameworkElement)control, 1); grid.Children.Add(control);
        return grid;
    }
}
