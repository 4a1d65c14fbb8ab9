/*
 * Builds a WinUI editor for one companion's command deck on top of CommandDeckEditorViewModel.
 * Rebuild stacks four parts, each read from the view model: a layout bar, a variant bar, a grid
 * canvas of keys and a grouped palette. Every control only calls a view-model method such as Move,
 * Resize, SetColor or AddFromPalette. The view model's Changed and PropertyChanged events are sent
 * to the base pane's Queue. The view model is created lazily on the first Rebuild and disposed in
 * OnDetached. Palette-to-canvas dragging passes the dragged item through the shared _dragItem
 * field, not through the drag data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.App.Shell;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;

namespace PelvaLia.App.Panels.Companion;

/// <summary>
/// The visual editor for a companion's command deck. Edits are undoable (Ctrl+Z)
/// and redoable (Ctrl+Shift+Z).
/// </summary>
public sealed class CommandDeckEditorPane : CompanionPaneBase
{
    /// <summary>
    /// Identifies the companion whose deck is edited. It goes into the view model and into the
    /// master-mode check evaluated there.
    /// </summary>
    private readonly Guid _deviceId;
    /// <summary>
    /// Stays null until Vm() first runs and again after OnDetached. The accelerators read it when
    /// invoked, so they do nothing while it is null.
    /// </summary>
    private CommandDeckEditorViewModel? _vm;
    /// <summary>
    /// Set by a palette button's DragStarting and read by the canvas's DragOver and Drop. It is
    /// cleared on Drop or DropCompleted. The drag data itself carries only the item's name as text.
    /// </summary>
    private PaletteItem? _dragItem;
    /// <summary>
    /// Row height in pixels. Adding the grid's 4 px RowSpacing gives a 56 px row pitch, which drop
    /// hit-testing, drag-to-move and drag-to-resize all use.
    /// </summary>
    private const double CellHeight = 52;

    /// <summary>
    /// Registers the four shortcuts. Ctrl+S saves only when the view model reports CanSave and
    /// IsEdited, the same condition that enables the Save button. Ctrl+Shift+S always opens the
    /// Save As prompt. Undo and redo check CanUndo and CanRedo first.
    /// </summary>
    public CommandDeckEditorPane(ShellViewModel shell, Guid deviceId) : base(shell, true)
    {
        _deviceId = deviceId;
        Accelerator(VirtualKey.S, VirtualKeyModifiers.Control, () =>
        {
            var vm = _vm;
            if (vm is { CanSave: true, IsEdited: true }) vm.Save();
        });
        Accelerator(VirtualKey.S, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            () => { if (_vm is { } vm) SaveAs(vm); });
        Accelerator(VirtualKey.Z, VirtualKeyModifiers.Control,
            () => { if (_vm is { CanUndo: true } vm) vm.Undo(); });
        Accelerator(VirtualKey.Z, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            () => { if (_vm is { CanRedo: true } vm) vm.Redo(); });
    }

    /// <summary>
    /// Marking the event Handled stops the accelerator's key press from being processed further
    /// once the action has run.
    /// </summary>
    private void Accelerator(VirtualKey key, VirtualKeyModifiers modifiers, System.Action run)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, e) => { run(); e.Handled = true; };
        KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// The tray id embeds the upper-cased device GUID, so each companion gets its own pane id. The
    /// factory passed to Register builds the pane with this device id, and Present then shows that
    /// surface.
    /// </summary>
    public static void Show(ShellViewModel shell, Guid deviceId)
    {
        var id = $"masterModeCommands.{deviceId.ToString().ToUpperInvariant()}";
        TrayPanelRegistry.Register(id, s => new CommandDeckEditorPane(s, deviceId),
            L10n.Get("Master Mode Commands…"));
        shell.Tray.Present(new TraySurface(TraySurfaceKind.CompanionPane, id));
    }

    /// <summary>
    /// Disposing and nulling the view model means the next Vm() call builds a new one and
    /// subscribes to its events again.
    /// </summary>
    protected override void OnDetached()
    {
        _vm?.Dispose();
        _vm = null;
    }

    /// <summary>
    /// Returns the cached view model or creates it. This throws when DeckStudio is unset, which is
    /// why Rebuild checks that first. Master-mode ownership is passed as a delegate, so it is
    /// evaluated each time the view model asks, not once here.
    /// </summary>
    private CommandDeckEditorViewModel Vm()
    {
        if (_vm is not null) return _vm;
        var host = Shell.Studio.Companion;
        var studio = CompanionHub.DeckStudio
                     ?? throw new InvalidOperationException($"{nameof(CompanionHub)}.{nameof(CompanionHub.DeckStudio)} is not set");
        _vm = new CommandDeckEditorViewModel(host.Decks, host.DeckBuilder, studio, host.Manager,
            Shell.Studio.Preferences, _deviceId,
            () => host.Master.HoldsMasterMode(_deviceId),
            CompanionHub.PackCatalog, CompanionHub.PackActionItems, CompanionHub.Zones);
        _vm.Changed += Queue;
        _vm.PropertyChanged += (_, _) => Queue();
        return _vm;
    }

    protected override void Rebuild()
    {
        // Without a deck studio the pane shows only this caption and never reaches Vm(), which
        // would throw.
        if (CompanionHub.DeckStudio is null)
        {
            Host.Children.Add(CompanionUi.Caption(L10n.Get("What this button controlled no longer exists"), 11, 0.7));
            return;
        }

        var vm = Vm();
        Host.Children.Add(LayoutBar(vm));
        Host.Children.Add(VariantBar(vm));
        Host.Children.Add(Canvas(vm));
        Host.Children.Add(PaletteView(vm));
    }

    // ── a whole layout · switching, saving, and copying out to the others ──

    private UIElement LayoutBar(CommandDeckEditorViewModel vm)
    {
        var outer = new StackPanel { Spacing = 6 };

        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        name.Children.Add(CompanionUi.Text(vm.LayoutName, 14, true));
        if (vm.IsEdited)
        {
            var edited = CompanionUi.Text(CommandDeckEditorViewModel.EditedBadge, 10, true, 1, CompanionUi.Warning);
            ToolTipService.SetToolTip(edited, CommandDeckEditorViewModel.EditedTooltip);
            name.Children.Add(edited);
        }
        outer.Children.Add(name);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        // The button's own action is empty; its flyout holds the menu. With no presets, the flyout
        // shows a single disabled placeholder item.
        var open = CompanionUi.Btn(L10n.Get("Open…"), () => { }, tooltip: CommandDeckEditorViewModel.OpenTooltip);
        var openFlyout = new MenuFlyout();
        if (vm.Presets.Count == 0)
            openFlyout.Items.Add(new MenuFlyoutItem
            {
                Text = CommandDeckEditorViewModel.NoSavedLayoutsText,
                IsEnabled = false,
            });
        foreach (var preset in vm.Presets)
        {
            var item = new MenuFlyoutItem { Text = preset.Name };
            item.Click += (_, _) => vm.Open(preset.Id);
            openFlyout.Items.Add(item);
        }
        // The delete submenu exists only when presets exist. Each entry opens a confirmation
        // first, and DeleteLayout runs only from its confirm action.
        if (vm.Presets.Count > 0)
        {
            openFlyout.Items.Add(new MenuFlyoutSeparator());
            var delete = new MenuFlyoutSubItem { Text = L10n.Get("Delete Layout") };
            foreach (var preset in vm.Presets)
            {
                var item = new MenuFlyoutItem { Text = preset.Name };
                item.Click += (_, _) => CompanionUi.Confirm(XamlRoot,
                    CommandDeckEditorViewModel.DeleteTitle(preset.Name),
                    CommandDeckEditorViewModel.DeleteMessage,
                    L10n.Get("Delete Layout"), L10n.Get("Cancel"),
                    () => vm.DeleteLayout(preset.Id));
                delete.Items.Add(item);
            }
            openFlyout.Items.Add(delete);
        }
        open.Flyout = openFlyout;
        actions.Children.Add(open);

        // Enabled under the same CanSave && IsEdited condition as the Ctrl+S shortcut.
        actions.Children.Add(CompanionUi.Btn(L10n.Get("Save"), () => vm.Save(), enabled: vm.CanSave && vm.IsEdited, glyph: "\U0000E74E"));
        actions.Children.Add(CompanionUi.Btn(L10n.Get("Save As…"), () => SaveAs(vm),
            tooltip: CommandDeckEditorViewModel.SaveAsTooltip, glyph: "\U0000E792"));
        // Renaming is offered only when CanSave is true. The prompt is prefilled with the current
        // layout name and hands the entered text to vm.Rename.
        if (vm.CanSave)
            actions.Children.Add(CompanionUi.Btn(L10n.Get("Rename Layout"), () => CompanionUi.Prompt(XamlRoot,
                L10n.Get("Rename Layout"),
                L10n.Get("Names a whole layout, every phone and tablet variant, so it can be opened on any companion."),
                L10n.Get("Layout name"), vm.LayoutName,
                L10n.Get("Save"), L10n.Get("Cancel"), vm.Rename)));

        actions.Children.Add(CompanionUi.Btn(L10n.Get("Undo"), vm.Undo, enabled: vm.CanUndo, glyph: "\U0000E7A7"));
        actions.Children.Add(CompanionUi.Btn(L10n.Get("Redo"), vm.Redo, enabled: vm.CanRedo, glyph: "\U0000E7A6"));

        var applyTo = CompanionUi.Btn(L10n.Get("Apply to…"), () => { }, tooltip: CommandDeckEditorViewModel.ApplyTooltip);
        var applyFlyout = new MenuFlyout();
        // With no other companions, the flyout shows a disabled placeholder. Otherwise an "all"
        // entry calls ApplyToAll, and each named entry calls ApplyTo with a one-element array
        // holding that companion's device id.
        var others = vm.Others;
        if (others.Count == 0)
            applyFlyout.Items.Add(new MenuFlyoutItem
            {
                Text = CommandDeckEditorViewModel.NoOtherCompanionsText,
                IsEnabled = false,
            });
        else
        {
            var all = new MenuFlyoutItem { Text = CommandDeckEditorViewModel.AllCompanionsText };
            all.Click += (_, _) => vm.ApplyToAll();
            applyFlyout.Items.Add(all);
            applyFlyout.Items.Add(new MenuFlyoutSeparator());
            foreach (var other in others)
            {
                var item = new MenuFlyoutItem { Text = other.Name };
                item.Click += (_, _) => vm.ApplyTo([other.DeviceId]);
                applyFlyout.Items.Add(item);
            }
        }
        applyTo.Flyout = applyFlyout;
        actions.Children.Add(applyTo);

        outer.Children.Add(CompanionUi.HorizontalScroll(actions));
        return outer;
    }

    /// <summary>
    /// Prompts with DefaultSaveAsName. If SaveAsWouldReplace reports a clash, a confirmation with
    /// an empty message must be accepted before SaveAs runs. Otherwise SaveAs runs directly.
    /// </summary>
    private void SaveAs(CommandDeckEditorViewModel vm)
    {
        CompanionUi.Prompt(XamlRoot,
            L10n.Get("Save Layout As"),
            L10n.Get("Names a whole layout, every phone and tablet variant, so it can be opened on any companion."),
            L10n.Get("Layout name"), vm.DefaultSaveAsName, L10n.Get("Save"), L10n.Get("Cancel"),
            name =>
            {
                if (vm.SaveAsWouldReplace(name))
                    CompanionUi.Confirm(XamlRoot, CommandDeckEditorViewModel.ReplaceTitle(name), "",
                        L10n.Get("Replace"), L10n.Get("Cancel"), () => vm.SaveAs(name));
                else vm.SaveAs(name);
            });
    }

    // ── the variant being edited · device type and orientation ─────────────

    private UIElement VariantBar(CommandDeckEditorViewModel vm)
    {
        var outer = new StackPanel { Spacing = 4 };
        var c = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var device = new ComboBox { Header = vm.DeviceTitle };
        foreach (var choice in CommandDeckEditorViewModel.DeviceChoices) device.Items.Add(choice);
        // Index 1 maps to tablet and any other index to phone. The handler is attached after the
        // initial selection is set, so setting it here does not write back.
        device.SelectedIndex = vm.IsTablet ? 1 : 0;
        device.SelectionChanged += (_, _) =>
        {
            // A SelectedIndex of -1 is ignored. The comparison parses as (SelectedIndex == 1) !=
            // IsTablet, so the property is written only when the chosen variant actually differs.
            if (device.SelectedIndex >= 0 && device.SelectedIndex == 1 != vm.IsTablet)
                vm.IsTablet = device.SelectedIndex == 1;
        };
        var orientation = new ComboBox { Header = vm.OrientationTitle };
        foreach (var choice in CommandDeckEditorViewModel.OrientationChoices) orientation.Items.Add(choice);
        orientation.SelectedIndex = vm.IsLandscape ? 1 : 0;
        orientation.SelectionChanged += (_, _) =>
        {
            // Same guard as the device box: index 1 means landscape, and the write happens only on
            // a real change.
            if (orientation.SelectedIndex >= 0 && orientation.SelectedIndex == 1 != vm.IsLandscape)
                vm.IsLandscape = orientation.SelectedIndex == 1;
        };
        c.Children.Add(device);
        c.Children.Add(orientation);
        // Reset is enabled only when the current variant is customized.
        c.Children.Add(CompanionUi.Btn(CommandDeckEditorViewModel.ResetTitle, vm.ResetVariant,
            enabled: vm.IsCustomized, tooltip: vm.ResetTooltip));
        outer.Children.Add(CompanionUi.HorizontalScroll(c));
        outer.Children.Add(CompanionUi.Caption($"{vm.ArrangementText} · {vm.DeliveryText}", 11, 0.7));
        return outer;
    }

    // ── the canvas ──────────────────────────────────────────────────────────

    private UIElement Canvas(CommandDeckEditorViewModel vm)
    {
        // A fully transparent brush, rather than no background, makes the empty areas of the grid
        // hit-testable, so drags and drops land on it.
        var grid = new Grid
        {
            ColumnSpacing = 4,
            RowSpacing = 4,
            AllowDrop = true,
            Background = PanelBrushes.Hex("#000000", 0),
        };
        // Column pitch, meaning cell width plus one gap. N columns span N cells and N-1 gaps of 4
        // px, so (ActualWidth + 4) / N is cell + 4. For example, 4 columns at 396 px gives 400 / 4
        // = 100. It is computed at drop time because ActualWidth is only known after layout.
        // Math.Max avoids dividing by zero columns.
        double UnitWidth() => (grid.ActualWidth + 4) / Math.Max(1, vm.Columns);
        // Only drags started from this pane's palette, which leave _dragItem set, are accepted.
        grid.DragOver += (_, e) => { if (_dragItem is not null) e.AcceptedOperation = DataPackageOperation.Copy; };
        grid.Drop += (_, e) =>
        {
            if (_dragItem is not { } item) return;
            var p = e.GetPosition(grid);
            // CellAt converts the drop point into a cell using the column and row pitches, and the
            // palette item is placed there.
            vm.AddFromPalette(item, CommandDeckEditorViewModel.CellAt(p.X, p.Y, UnitWidth(), CellHeight + 4, vm.Columns));
            _dragItem = null;
        };

        for (var c = 0; c < vm.Columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var keys = vm.Keys;
        // Row count is the greater of the screen rows and the lowest key's bottom edge, plus one
        // spare row to drop into. For example, ScreenRows 4 with a key at Y 3, H 2 gives max(4, 5)
        // + 1 = 6 rows. DefaultIfEmpty(0) keeps Max from throwing when there are no keys.
        var rows = Math.Max(vm.ScreenRows, keys.Select(k => k.Button.Y + k.Button.H).DefaultIfEmpty(0).Max()) + 1;
        for (var r = 0; r < rows; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(CellHeight) });

        // The boundary of the first screen: land below it and the companion scrolls.
        var scrollLine = new Border
        {
            Height = 2,
            VerticalAlignment = VerticalAlignment.Top,
            Background = CompanionUi.Warning,
            Opacity = 0.7,
            Margin = new Thickness(0, -3, 0, 0),
        };
        ToolTipService.SetToolTip(scrollLine, CommandDeckEditorViewModel.ScrollLineTooltip);
        // The line sits at the top of row ScreenRows. Its -3 margin lifts it into the 4 px gap
        // above, and it spans every column.
        Grid.SetRow(scrollLine, vm.ScreenRows);
        Grid.SetColumnSpan(scrollLine, vm.Columns);
        grid.Children.Add(scrollLine);

        foreach (var key in keys)
        {
            var b = key.Button;
            var inner = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
            };
            inner.Children.Add(PanelCards.Icon(CompanionUi.Glyph(key.Symbol), 16));
            inner.Children.Add(CompanionUi.Text(key.Label, 11, true, 1, PanelBrushes.Hex("#FFFFFF")));
            if (key.ShowsPreview)
                inner.Children.Add(CompanionUi.Text(CommandDeckEditorViewModel.LivePreviewCaption, 9, false, 0.7,
                    PanelBrushes.Hex("#FFFFFF")));

            var tile = new Button
            {
                Content = inner,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(2),
                Background = PanelBrushes.Hex(key.ColorHex),
                Opacity = key.IsLocked || key.IsMissing ? 0.45 : 1,
                ContextFlyout = KeyMenu(vm, key),
                Flyout = KeyMenu(vm, key),
            };
            if (key.Tooltip is not null) ToolTipService.SetToolTip(tile, key.Tooltip);

            // The cell grid overlays the resize grip on the tile's bottom-right corner. The cell,
            // not the tile, is what gets positioned and spanned in the canvas.
            var cell = new Grid();
            cell.Children.Add(tile);
            var grip = new Border
            {
                Width = 14, Height = 14, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, CornerRadius = new CornerRadius(7),
                Background = PanelBrushes.Hex("#FFFFFF", 160),
                Margin = new Thickness(0, 0, 3, 3),
            };
            ToolTipService.SetToolTip(grip, CommandDeckEditorViewModel.ResizeTooltip(b));
            cell.Children.Add(grip);

            // Moving uses the tile and resizing uses the grip. Both get the lazily computed column
            // pitch and the 56 px row pitch.
            DragToMove(vm, tile, grid, b, UnitWidth, CellHeight + 4);
            DragToResize(vm, grip, b, UnitWidth, CellHeight + 4);

            Grid.SetColumn(cell, b.X);
            Grid.SetRow(cell, b.Y);
            Grid.SetColumnSpan(cell, b.W);
            Grid.SetRowSpan(cell, b.H);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// The press records its start point in the canvas's coordinates and captures the pointer, so
    /// moves outside the tile still arrive. The release converts the start-to-release offset into a
    /// new cell through CellAfterDrag. Move is called only when that cell differs from the button's
    /// current cell.
    /// </summary>
    private static void DragToMove(CommandDeckEditorViewModel vm, Button tile, UIElement space, DeckButton b,
        Func<double> pitchX, double pitchY)
    {
        Point? start = null;
        var moved = false;
        // Handled, because a button with an action on it swallows its own pointer
        // presses: dragging one has to work exactly as well as dragging an empty cell.
        tile.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            // Only the left button starts a move; other buttons leave start null, so the move and
            // release handlers do nothing.
            if (!e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed) return;
            start = e.GetCurrentPoint(space).Position;
            moved = false;
            tile.CapturePointer(e.Pointer);
        }), true);
        tile.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, e) =>
        {
            if (start is not { } s) return;
            var p = e.GetCurrentPoint(space).Position;
            // Manhattan distance counts as a drag once it exceeds a quarter of the row pitch (56 /
            // 4 = 14 px). Shorter motion is treated as a plain press, and release then returns
            // without moving.
            if (Math.Abs(p.X - s.X) + Math.Abs(p.Y - s.Y) > pitchY / 4) moved = true;
        }), true);
        tile.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, e) =>
        {
            if (start is not { } s) return;
            start = null;
            tile.ReleasePointerCapture(e.Pointer);
            if (!moved) return;
            var p = e.GetCurrentPoint(space).Position;
            var (col, row) = CommandDeckEditorViewModel.CellAfterDrag(b.X, b.Y, p.X - s.X, p.Y - s.Y, pitchX(), pitchY);
            if ((col, row) != (b.X, b.Y)) vm.Move(b.Id, col, row);
        }), true);
    }

    /// <summary>
    /// Resizing measures positions relative to the window, not the canvas. No move threshold
    /// applies: the span is computed only on release from the total offset, and Resize is called
    /// only when the width or height changed. Both handlers mark the event Handled.
    /// </summary>
    private static void DragToResize(CommandDeckEditorViewModel vm, Border grip, DeckButton b,
        Func<double> pitchX, double pitchY)
    {
        Point? start = null;
        grip.PointerPressed += (_, e) =>
        {
            start = e.GetCurrentPoint(null).Position;
            grip.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        grip.PointerReleased += (_, e) =>
        {
            if (start is not { } s) return;
            start = null;
            grip.ReleasePointerCapture(e.Pointer);
            var p = e.GetCurrentPoint(null).Position;
            var (w, h) = CommandDeckEditorViewModel.SpanAfterDrag(b.W, b.H, p.X - s.X, p.Y - s.Y, pitchX(), pitchY);
            if ((w, h) != (b.W, b.H)) vm.Resize(b.Id, w, h);
            e.Handled = true;
        };
    }

    /// <summary>
    /// Builds the per-key menu. Every action targets the button id, and move and resize offsets are
    /// computed from the position and size in this key's button at the time the menu was built.
    /// "Use Default" in the label prompt passes null to SetLabel. Colors whose Hex is null show
    /// only their name and pass null to SetColor.
    /// </summary>
    private MenuFlyout KeyMenu(CommandDeckEditorViewModel vm, DeckKeyView key)
    {
        var id = key.Button.Id;
        var f = new MenuFlyout();
        f.Items.Add(Cmo(L10n.Get("Label…"), () => CompanionUi.Prompt(XamlRoot,
            CommandDeckEditorViewModel.LabelAlertTitle,
            CommandDeckEditorViewModel.LabelAlertHint,
            L10n.Get("Label"), key.Button.Label ?? "", L10n.Get("Save"), L10n.Get("Cancel"),
            t => vm.SetLabel(id, t), L10n.Get("Use Default"), () => vm.SetLabel(id, null))));
        f.Items.Add(Cmo(L10n.Get("Icon & Preview…"), () => IconDialog(vm, key)));
        var colors = new MenuFlyoutSubItem { Text = L10n.Get("Color") };
        foreach (var choice in CommandDeckEditorViewModel.Colors)
            colors.Items.Add(Cmo($"{L10n.Get(choice.Name)}{(choice.Hex is null ? "" : " " + choice.Hex)}",
                () => vm.SetColor(id, choice.Hex)));
        f.Items.Add(colors);
        f.Items.Add(new MenuFlyoutSeparator());
        var move = new MenuFlyoutSubItem { Text = L10n.Get("Move") };
        var b = key.Button;
        move.Items.Add(Cmo("←", () => vm.Move(id, b.X - 1, b.Y)));
        move.Items.Add(Cmo("→", () => vm.Move(id, b.X + 1, b.Y)));
        move.Items.Add(Cmo("↑", () => vm.Move(id, b.X, b.Y - 1)));
        move.Items.Add(Cmo("↓", () => vm.Move(id, b.X, b.Y + 1)));
        f.Items.Add(move);
        var size = new MenuFlyoutSubItem { Text = L10n.Get("Size") };
        size.Items.Add(Cmo("+ ↔", () => vm.Resize(id, b.W + 1, b.H), tip: CommandDeckEditorViewModel.GrowTooltip));
        size.Items.Add(Cmo("− ↔", () => vm.Resize(id, b.W - 1, b.H), tip: CommandDeckEditorViewModel.ResizeTooltip(b)));
        size.Items.Add(Cmo("+ ↕", () => vm.Resize(id, b.W, b.H + 1), tip: CommandDeckEditorViewModel.GrowTooltip));
        size.Items.Add(Cmo("− ↕", () => vm.Resize(id, b.W, b.H - 1), tip: CommandDeckEditorViewModel.ResizeTooltip(b)));
        f.Items.Add(size);
        f.Items.Add(Cmo(L10n.Get("Duplicate"), () => vm.Duplicate(id)));
        f.Items.Add(Cmo(L10n.Get("Delete"), () => vm.Remove(id), tip: CommandDeckEditorViewModel.RemoveTooltip));
        return f;
    }

    /// <summary>
    /// The preview toggle appears only when CanPreview allows it for this key. The "Default" button
    /// passes null to SetIcon. Every icon button applies immediately, so the dialog's Done button
    /// only closes it.
    /// </summary>
    private void IconDialog(CommandDeckEditorViewModel vm, DeckKeyView key)
    {
        var id = key.Button.Id;
        var panel = new StackPanel { Spacing = 8 };
        if (vm.CanPreview(id))
            panel.Children.Add(CompanionUi.Toggle(L10n.Get("Show a live picture instead of the icon"),
                key.ShowsPreview, on => vm.SetPreview(id, on)));

        var grid = new StackPanel { Spacing = 4 };
        var def = CompanionUi.Btn(L10n.Get("Default"), () => vm.SetIcon(id, null));
        grid.Children.Add(def);
        foreach (var (sym, name, _) in CommandDeckIcons.All)
        {
            var captured = sym;
            grid.Children.Add(CompanionUi.Btn(L10n.Get(name), () => vm.SetIcon(id, captured), glyph: CompanionUi.Glyph(sym)));
        }
        panel.Children.Add(new ScrollViewer { Height = 280, Content = grid });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Icon & Preview…"),
            Content = panel,
            CloseButtonText = L10n.Get("Done"),
        };
        // The dialog is shown without awaiting its result, because every choice has already been
        // applied.
        _ = dialog.ShowAsync();
    }

    // ── the palette · everything that can be placed on the deck ─────────────

    private UIElement PaletteView(CommandDeckEditorViewModel vm)
    {
        var c = new StackPanel { Spacing = 6 };

        var show = new ComboBox { Header = CommandDeckEditorViewModel.ShowButtonsAsTitle };
        foreach (var choice in CommandDeckEditorViewModel.ShowButtonsChoices) show.Items.Add(choice);
        show.SelectedIndex = vm.PaletteShowsPreview ? 1 : 0;
        // Index 1 means palette buttons show previews; a SelectedIndex of -1 is ignored.
        show.SelectionChanged += (_, _) => { if (show.SelectedIndex >= 0) vm.PaletteShowsPreview = show.SelectedIndex == 1; };
        c.Children.Add(show);

        foreach (var group in vm.Palette)
        {
            var items = new StackPanel { Spacing = 4 };
            // An empty group still gets an expander, showing the group's EmptyText caption.
            if (group.Items.Count == 0)
                items.Children.Add(CompanionUi.Caption(group.EmptyText, 11, 0.7));
            foreach (var item in group.Items)
            {
                var it = item;
                // Clicking calls AddFromPalette with only the item, leaving placement to the view
                // model. Dragging instead ends in the canvas's Drop, which passes an explicit
                // cell.
                var btn = CompanionUi.Btn(it.Name, () => vm.AddFromPalette(it),
                    tooltip: it.Tooltip, glyph: CompanionUi.Glyph(CommandDeckKind.Symbol(it.Kind)));
                btn.HorizontalAlignment = HorizontalAlignment.Stretch;
                btn.HorizontalContentAlignment = HorizontalAlignment.Left;
                btn.CanDrag = true;
                btn.DragStarting += (_, e) => { _dragItem = it; e.Data.SetText(it.Name); e.Data.RequestedOperation = DataPackageOperation.Copy; };
                // Clearing the field here as well covers drops that land outside the canvas.
                btn.DropCompleted += (_, _) => _dragItem = null;
                items.Children.Add(btn);
            }
            var expander = new Expander
            {
                Header = CompanionUi.Text(group.Title, 12, true),
                Content = items,
                IsExpanded = !group.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // Expanding and collapsing are written back through SetGroupCollapsed, and the next
            // build reads them from group.Collapsed.
            expander.Expanding += (_, _) => vm.SetGroupCollapsed(group.Id, false);
            expander.Collapsed += (_, _) => vm.SetGroupCollapsed(group.Id, true);
            c.Children.Add(expander);
        }
        return c;
    }

    /// <summary>
    /// Shared helper for menu items; the tooltip is attached only when one is given.
    /// </summary>
    internal static MenuFlyoutItem Cmo(string text, System.Action act, bool enabled = true, string? tip = null)
    {
        var it = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        if (tip is not null) ToolTipService.SetToolTip(it, tip);
        it.Click += (_, _) => act();
        return it;
    }
}
