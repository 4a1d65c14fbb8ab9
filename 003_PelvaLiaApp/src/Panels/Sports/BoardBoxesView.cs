/*
 * Shows a window for marking the venue's scoreboard boxes on a still from its camera. Register
 * installs the window factory when the module loads. The constructor opens the box editor through
 * a SportsSettingsViewModel and hands Build to a RecordingUi.Section. Boxes are kept as fractions
 * of the still, and the overlay canvas is sized to the still's pixels, so multiplying or dividing
 * by the canvas size converts between the two. A drag works in three steps: press starts a dashed
 * rectangle, move resizes it, and release turns it into a fractional rect for the view model.
 * Steps that change more than the boxes call _body.Refresh(); field changes, clearing and nudges
 * only redraw the canvas.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Sports;
using Windows.System;
using Windows.UI.Core;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// Edit Boxes…: the scoreboard camera's still with the active venue's boxes over it, drawn by
/// dragging, moved with the arrow keys, found and lined up by <see cref="BoardRegionEditorViewModel"/>,
/// and saved back to the venue.
/// </summary>
internal sealed class BoardBoxesView : UserControl
{
    /// <summary>
    /// Owns the venue save: Save hands the editor's result to SaveVenue on this view model.
    /// </summary>
    private readonly SportsSettingsViewModel _settings;
    /// <summary>
    /// Null when OpenBoxEditor returns no editor; Build then shows only a note asking for a venue,
    /// and every handler returns early.
    /// </summary>
    private readonly BoardRegionEditorViewModel? _vm;
    private readonly Action? _saved;
    private readonly Action _close;
    private readonly RecordingUi.Section _body;
    /// <summary>
    /// One canvas is reused across every rebuild of the page, sized to the current still and
    /// re-parented into each new picture.
    /// </summary>
    private readonly Canvas _boxes = new();
    /// <summary>
    /// Non-null only between pointer press and release; OnMoved and OnReleased do nothing without
    /// it.
    /// </summary>
    private Rectangle? _drag;
    private Windows.Foundation.Point _dragFrom;

    /// <summary>Sets the Edit Boxes… window factory when the assembly loads.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() =>
        SportsWindows.EditBoxes = (shell, saved) =>
        {
            // Declared before the call so the close action can capture it; the action reads window
            // when it runs, after Show has returned and set it.
            Window? window = null;
            window = SportsWindows.Show("boxes", L10n.Get("Edit Boxes"), (960, 760),
                () => new BoardBoxesView(shell, saved, () => window?.Close()));
        };

    public BoardBoxesView(ShellViewModel shell, Action? saved, Action close)
    {
        _settings = new SportsSettingsViewModel(shell.Studio);
        _vm = _settings.OpenBoxEditor();
        _saved = saved;
        _close = close;
        // The section is given Build; the pills that grab a still, find boxes or line them up, and
        // the end of a drag, call _body.Refresh().
        _body = new RecordingUi.Section(Build);
        var stack = Kit.VStack(10, _body);
        stack.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(stack);

        // A UserControl must be a tab stop to take focus, and without focus the arrow keys never
        // reach OnKey.
        IsTabStop = true;
        KeyDown += OnKey;
        Loaded += (_, _) => Focus(FocusState.Programmatic);
    }

    private UIElement Build()
    {
        // No venue editor means nothing to edit, so the page is just a note.
        if (_vm is not { } vm) return Kit.Caption(L10n.Get("Add a venue in the Sports settings first."));
        var root = Kit.VStack(10);

        // Choosing a box only redraws the canvas, while the pills that change the still or the
        // regions refresh the whole section; Line Up is disabled unless CanLineUp.
        root.Children.Add(SportsUi.Flow(
            Kit.Row(L10n.Get("Box"), Kit.Combo(vm.Fields, vm.Field, vm.FieldName, f => { vm.Field = f; DrawBoxes(); })),
            SportsUi.Pill(L10n.Get("Take a New Still"), () => { vm.Grab(); _body.Refresh(); }),
            SportsUi.Pill(L10n.Get("Find Boxes"), () => { vm.FindFields(); _body.Refresh(); }, tip: vm.FindHelp),
            SportsUi.Pill(L10n.Get("Line Up"), () => { vm.LineUp(); _body.Refresh(); }, enabled: vm.CanLineUp),
            SportsUi.Pill(L10n.Get("Clear This Box"), () => { vm.ClearField(); DrawBoxes(); })));
        root.Children.Add(Kit.Caption(vm.Hint));
        if (vm.NotFoundText is { } missing) root.Children.Add(RecordingUi.Colored(missing, "WarningBrush"));

        // Without a still there is no picture and no canvas, so no drawing and, since OnKey checks
        // Still, no nudging.
        root.Children.Add(vm.Still is { } still ? Picture(still) : Kit.Caption(L10n.Get("No picture from the venue's camera yet.")));

        root.Children.Add(Kit.HStack(8,
            Kit.TextButton(L10n.Get("Save"), () =>
            {
                // The steps run in order: save the editor's venue, tell the caller through the
                // optional callback, then close the window.
                _settings.SaveVenue(vm.Save());
                _saved?.Invoke();
                _close();
            }, accent: true),
            Kit.TextButton(L10n.Get("Cancel"), _close)));
        return root;
    }

    /// <summary>The still at its own pixel size, scaled to fit, with the boxes canvas on top.</summary>
    private UIElement Picture(BgraFrame still)
    {
        // The bitmap matches the still's pixel size, and its buffer is filled with a tightly
        // packed BGRA copy; Invalidate makes the new pixels show.
        var bitmap = new WriteableBitmap(still.Width, still.Height);
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            var pixels = ToBgra(still);
            stream.Write(pixels, 0, pixels.Length);
        }
        bitmap.Invalidate();

        _boxes.Width = still.Width;
        _boxes.Height = still.Height;
        // A transparent brush, unlike no background, makes the empty parts of the canvas
        // hit-testable, so a drag can start anywhere on the still.
        _boxes.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        // Picture runs on every rebuild with the same canvas; removing the handlers before adding
        // them keeps each one attached only once, and removing a handler that is not attached does
        // nothing.
        _boxes.PointerPressed -= OnPressed;
        _boxes.PointerMoved -= OnMoved;
        _boxes.PointerReleased -= OnReleased;
        _boxes.PointerPressed += OnPressed;
        _boxes.PointerMoved += OnMoved;
        _boxes.PointerReleased += OnReleased;
        DrawBoxes();

        var picture = new Grid { Width = still.Width, Height = still.Height };
        picture.Children.Add(new Image { Source = bitmap, Stretch = Stretch.Fill });
        // An element can have only one parent, so the reused canvas is taken out of the previous
        // picture's grid before joining the new one.
        if (_boxes.Parent is Panel old) old.Children.Remove(_boxes);
        picture.Children.Add(_boxes);
        // The Viewbox scales the whole picture to at most 900 wide, while positions read relative
        // to the canvas stay in still pixels; on a 1920×1080 still, a click in the middle reads
        // (960, 540) whatever the displayed size.
        return new Viewbox { Child = picture, MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>Every drawn box with its field's name; the box being drawn to is the accent one.</summary>
    private void DrawBoxes()
    {
        if (_vm is not { } vm) return;
        _boxes.Children.Clear();
        // Every region of the venue is redrawn, its fractional rect multiplied by the canvas size;
        // 0.25 of a 1920-wide canvas is 480 pixels.
        foreach (var region in vm.Venue.Regions)
        {
            // The box for the selected field is drawn in the warning brush at thickness 3, and
            // every other box in the success brush at 2.
            var on = region.Field == vm.Field;
            var brush = RecordingUi.Brush(on ? "WarningBrush" : "SuccessBrush");
            var box = new Rectangle
            {
                Width = region.Rect.Width * _boxes.Width, Height = region.Rect.Height * _boxes.Height,
                Stroke = brush, StrokeThickness = on ? 3 : 2,
            };
            Canvas.SetLeft(box, region.Rect.X * _boxes.Width);
            Canvas.SetTop(box, region.Rect.Y * _boxes.Height);
            _boxes.Children.Add(box);
            var label = Kit.Label(vm.FieldName(region.Field), 14, bold: true);
            label.Foreground = brush;
            Canvas.SetLeft(label, region.Rect.X * _boxes.Width);
            // The label sits 20 pixels above its box, clamped to the top edge; a box at y 0.01 on
            // a 1080-high still gives 10.8 − 20, which is drawn at 0.
            Canvas.SetTop(label, Math.Max(0, region.Rect.Y * _boxes.Height - 20));
            _boxes.Children.Add(label);
        }
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // The start point is read in canvas coordinates, and the dashed rectangle starts at zero
        // size there; capturing the pointer keeps move and release coming even if it leaves the
        // canvas.
        _dragFrom = e.GetCurrentPoint(_boxes).Position;
        _drag = new Rectangle { Stroke = RecordingUi.Brush("WarningBrush"), StrokeThickness = 2, StrokeDashArray = [4, 2] };
        Canvas.SetLeft(_drag, _dragFrom.X);
        Canvas.SetTop(_drag, _dragFrom.Y);
        _boxes.Children.Add(_drag);
        _boxes.CapturePointer(e.Pointer);
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_drag is null) return;
        var at = e.GetCurrentPoint(_boxes).Position;
        // Min and Abs let the drag go in any direction; from (100, 80) to (40, 120) the rectangle
        // is at left 40, top 80, and 60×40 in size.
        Canvas.SetLeft(_drag, Math.Min(at.X, _dragFrom.X));
        Canvas.SetTop(_drag, Math.Min(at.Y, _dragFrom.Y));
        _drag.Width = Math.Abs(at.X - _dragFrom.X);
        _drag.Height = Math.Abs(at.Y - _dragFrom.Y);
    }

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        // A release with no drag in progress, or with no editor, is ignored.
        if (_drag is null || _vm is null) return;
        _boxes.ReleasePointerCapture(e.Pointer);
        var at = e.GetCurrentPoint(_boxes).Position;
        // Cleared first so moves arriving after this release no longer resize the rectangle.
        _drag = null;
        var x = Math.Min(at.X, _dragFrom.X);
        var y = Math.Min(at.Y, _dragFrom.Y);
        // Dividing by the canvas size turns pixels into fractions of the still; on a 1920-wide
        // still, a drag from x 480 to 960 becomes x 0.25, width 0.25.
        _vm.Draw(new RectD(x / _boxes.Width, y / _boxes.Height,
            Math.Abs(at.X - _dragFrom.X) / _boxes.Width, Math.Abs(at.Y - _dragFrom.Y) / _boxes.Height));
        _body.Refresh();
    }

    /// <summary>The arrow keys move every box together; Shift takes the bigger step.</summary>
    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // Nudging needs a still, whose pixel size is passed to Nudge along with the direction and
        // the Shift flag.
        if (_vm?.Still is not { } still) return;
        var (x, y) = e.Key switch
        {
            VirtualKey.Left => (-1, 0),
            VirtualKey.Right => (1, 0),
            VirtualKey.Up => (0, -1),
            VirtualKey.Down => (0, 1),
            _ => (0, 0),
        };
        // Any other key returns without setting Handled, so it reaches other handlers unchanged.
        if (x == 0 && y == 0) return;
        // Shift is read from the keyboard state of the current thread, not from the key event
        // itself.
        var big = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
        _vm.Nudge(x, y, big, still.Width, still.Height);
        DrawBoxes();
        // Marks the arrow key as handled so it is not processed again further up the tree.
        e.Handled = true;
    }

    /// <summary>A tightly packed BGRA copy of the frame, whatever its row padding and channel order.</summary>
    private static byte[] ToBgra(BgraFrame frame)
    {
        // Source offsets step by Stride per row, and destination offsets by Width × 4; at width 3
        // and stride 16, row 1 column 0 reads from byte 16 and writes to byte 12.
        var src = frame.Data.Span;
        var dst = new byte[frame.Width * frame.Height * 4];
        for (var row = 0; row < frame.Height; row++)
        for (var col = 0; col < frame.Width; col++)
        {
            var s = row * frame.Stride + col * 4;
            var d = (row * frame.Width + col) * 4;
            (dst[d], dst[d + 1], dst[d + 2], dst[d + 3]) = frame.Order switch
            {
                PixelOrder.Argb => (src[s + 3], src[s + 2], src[s + 1], src[s]),
                PixelOrder.Rgba => (src[s + 2], src[s + 1], src[s], src[s + 3]),
                _ => (src[s], src[s + 1], src[s + 2], src[s + 3]),
            };
        }
        return dst;
    }
}
