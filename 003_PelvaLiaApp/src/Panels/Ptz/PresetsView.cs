/*
 * Renders a PTZ preset view model either as a compact row of numbered pad buttons or as a header
 * above a uniform grid of preset cells with thumbnails, role badges and borders. Build discards
 * and recreates the whole element tree on construction, on Refresh, on a shape change and whenever
 * the view model raises Changed, so no element survives a rebuild. Taps, long presses and
 * context-menu items call back into the view model's Tap, Save, Recall and Clear; the view holds
 * no preset state of its own.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.Ptz;
using System.Runtime.InteropServices.WindowsRuntime;

namespace PelvaLia.App.Panels.Ptz;

public sealed class PresetsView : UserControl
{
    private readonly PtzPresetsViewModel _vm;
    /// <summary>
    /// Chosen once at construction: true gives the pad row, false gives the header and grid.
    /// </summary>
    private readonly bool _padRow;
    /// <summary>
    /// Only read in grid mode, since pad mode returns before the header is built.
    /// </summary>
    private readonly bool _showShapePicker;
    private readonly StackPanel _root = new() { Spacing = 6 };
    public PresetsView(PtzPresetsViewModel vm, bool padRow, bool showShapePicker = false)
    {
        _vm = vm; _padRow = padRow; _showShapePicker = showShapePicker;
        Content = _root;
        // The rebuild is queued on the control's dispatcher queue; with the null-conditional call,
        // a change raised while DispatcherQueue is null is dropped.
        vm.Changed += () => DispatcherQueue?.TryEnqueue(Build);
        Build();
    }
    public void Refresh() => Build();

    private void Build()
    {
        // Build only appends, so without this clear every rebuild would stack another header and
        // grid under the old ones.
        _root.Children.Clear();
        // Inject the app-side thumbnail capture.
        _vm.CaptureThumbnail ??= PtzHub.CaptureThumbnail;
        // Pad mode returns early, so the header, hint, shape picker and grid are never built in
        // that mode.
        if (_padRow) { BuildPadRow(); return; }
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = PtzUi.Text(PtzText.Get("Presets"), 14, true);
        ToolTipService.SetToolTip(title, PtzPresetsViewModel.HeaderTooltip);
        header.Children.Add(title);
        var hint = PtzUi.Text(PtzPresetsViewModel.Hint, 10, false, opacity: 0.6);
        hint.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(hint, 1);
        header.Children.Add(hint);
        if (_showShapePicker)
        {
            var shape = PtzUi.Segmented<bool>(new[] { false, true }, sq => PtzText.Get(sq ? "Square" : "16:9"), _vm.IsSquare,
                sq => { _vm.IsSquare = sq; Build(); });
            ToolTipService.SetToolTip(shape, PtzPresetsViewModel.ShapeTooltip);
            Grid.SetColumn(shape, 2);
            shape.Tag = "Full";
            header.Children.Add(shape);
        }
        _root.Children.Add(header);

        // Uniform grid of preset slots; square cells when the square shape is chosen.
        var repeater = new ItemsRepeater
        {
            Layout = new UniformGridLayout { MinItemWidth = 56, MinItemHeight = _vm.IsSquare ? 56 : 32,
                MinRowSpacing = 6, MinColumnSpacing = 6, ItemsStretch = UniformGridLayoutItemsStretch.Fill },
        };
        var slots = _vm.Slots;
        // Each slot is turned into a finished element up front, and the list of elements becomes
        // the repeater's items.
        repeater.ItemsSource = slots.Select(Slot).ToList();
        repeater.ElementPrepared += (_, _) => { };
        _root.Children.Add(repeater);
    }

    /// Compact row of 38x38 numbered buttons: tapping recalls, the context menu offers the slot actions.
    private void BuildPadRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        foreach (var slot in _vm.PadSlots)
        {
            // Pad labels show Index + 1, so index 0 reads "1"; grid cells use slot.Number instead.
            var label = PtzUi.Text((slot.Index + 1).ToString(), 16, true);
            label.FontFamily = (FontFamily)Application.Current.Resources["MonoFont"];
            var button = PtzUi.TapButton(label, 38, 38, () => _vm.Tap(slot.Index),
                _vm.PadTooltip(slot.Index), radius: 5);
            if (slot.IsStored)
            {
                // Accent at 40% when stored.
                button.Background = PtzUi.TryRes("ActionBrush") is { } a ? Faded(a, 0.4) : button.Background;
            }
            button.ContextFlyout = Menu(slot.Index, padStyle: true);
            row.Children.Add(button);
        }
        _root.Children.Add(row);
    }

    /// <summary>
    /// Only a solid brush is copied, with just its colour, so the shared resource keeps its own
    /// opacity; any other brush comes back unchanged and unfaded.
    /// </summary>
    private static Brush Faded(Brush b, double opacity) =>
        b is SolidColorBrush s ? new SolidColorBrush(s.Color) { Opacity = opacity } : b;

    private FrameworkElement Slot(PresetSlot slot)
    {
        var cell = new Grid
        {
            Height = _vm.IsSquare ? 56 : 32,
            CornerRadius = new(5),
            Background = PtzUi.Res(slot.IsStored ? "ActionBrush" : "ControlBrush"),
        };
        // This replaces the background set above: a stored slot gets the accent at 15% (the pad
        // uses 40%), and an empty slot, or a missing ActionBrush, gets ControlBrush.
        cell.Background = slot.IsStored && PtzUi.TryRes("ActionBrush") is { } a
            ? Faded(a, 0.15) : PtzUi.Res("ControlBrush");
        var info = _vm.PresetAt(slot.Index);
        // A stored slot without a thumbnail shows neither image nor plus icon, only its number
        // chip and ring.
        var thumb = info is not null ? _vm.ThumbnailOf(info.Id) : null;
        if (thumb is not null)
        {
            var img = new Image { Stretch = Stretch.UniformToFill };
            LoadThumbnail(img, thumb);
            cell.Children.Add(img);
        }
        else if (!slot.IsStored)
        {
            var plus = PtzUi.Icon("\uE722", 14);
            plus.Opacity = 0.5;
            plus.HorizontalAlignment = HorizontalAlignment.Center;
            plus.VerticalAlignment = VerticalAlignment.Center;
            cell.Children.Add(plus);
        }
        // Added after the image, so in this single-cell Grid the number chip draws on top of it.
        var number = new Border { Background = PtzUi.Res("RecessBrush"), Opacity = 0.9,
            CornerRadius = new(3), Padding = new(4,0,4,0), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Margin = new(3) };
        var num = PtzUi.Text(slot.Number.ToString(), 11, true);
        num.FontFamily = (FontFamily)Application.Current.Resources["MonoFont"];
        number.Child = num;
        cell.Children.Add(number);

        if (slot.Role != CinematicSlotRole.None)
        {
            // Start slots get LinkBrush and every other non-None role gets BrandPurpleBrush; the
            // badge is fully opaque while motion is running and 0.7 otherwise.
            var badge = new Border
            {
                Background = slot.Role == CinematicSlotRole.Start ? PtzUi.Res("LinkBrush") : PtzUi.Res("BrandPurpleBrush"),
                CornerRadius = new(3), Padding = new(3,0,3,0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new(3), Opacity = slot.MotionRunning ? 1 : 0.7,
                Child = PtzUi.Text(PtzText.Get("cine"), 9, true),
            };
            cell.Children.Add(badge);
        }
        // Added last so it sits above the image; for example, a Start slot with motion running
        // gets a 2-pixel ring, and all other slots get 1.
        var ring = new Border
        {
            CornerRadius = new(5),
            BorderThickness = new((slot.MotionRunning && slot.Role != CinematicSlotRole.None) ? 2 : 1),
            BorderBrush = PtzUi.Res(slot.IsStored ? "LinkBrush" : "SeparatorBrush"),
        };
        cell.Children.Add(ring);
        ToolTipService.SetToolTip(cell, slot.Tooltip);

        // Marking the event handled keeps the tap from reaching handlers further up the tree.
        cell.Tapped += (_, e) => { _vm.Tap(slot.Index); e.Handled = true; };
        // Holding is raised again when the press completes or is cancelled; acting only on Started
        // saves once per long press.
        cell.Holding += (_, e) => { if (e.HoldingState == Microsoft.UI.Input.HoldingState.Started) _vm.Save(slot.Index); };
        cell.ContextFlyout = Menu(slot.Index, padStyle: false);
        return cell;
    }

    /// <summary>
    /// Decode the thumbnail bytes through a WinRT BitmapImage.
    /// </summary>
    private static async void LoadThumbnail(Image image, byte[] bytes)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // Writing leaves the position at the end, so the stream is rewound before SetSourceAsync
        // reads it.
        stream.Seek(0);
        var bitmap = new BitmapImage();
        await bitmap.SetSourceAsync(stream);
        // Because the method is async void, Slot returns the cell before decoding finishes, and
        // the image appears once this line runs.
        image.Source = bitmap;
    }

    private MenuFlyout Menu(int index, bool padStyle)
    {
        var f = new MenuFlyout();
        var items = _vm.ContextMenu(index, padStyle);
        // Taken from PresetAt rather than slot.IsStored.
        var stored = _vm.PresetAt(index) is not null;
        // For a stored grid slot with items [A, B, C-destructive], the menu becomes A→recall, a
        // separator, B→save, C→clear.
        for (int i = 0; i < items.Count; i++)
        {
            bool destructive = items[i].Destructive;
            var item = new MenuFlyoutItem { Text = items[i].Title };
            if (destructive)
                if (PtzUi.TryRes("StatusErrorBrush") is { } red) item.Foreground = red;
            // Kind: empty slots always save; stored slots recall, save or clear.
            string kind = stored
                ? (destructive ? "clear" : (padStyle ? "save" : (i == 0 ? "recall" : "save")))
                : "save";
            // kind and index are fresh locals on each pass, so every item's handler keeps its own
            // action.
            item.Click += (_, _) =>
            {
                switch (kind)
                {
                    case "recall": _vm.Recall(index); break;
                    case "clear": _vm.Clear(index); break;
                    default: _vm.Save(index); break;
                }
            };
            // Separator goes before the second item for non-padStyle stored menus.
            if (!padStyle && stored && i == 1) f.Items.Add(new MenuFlyoutSeparator());
            f.Items.Add(item);
        }
        return f;
    }
}
