/*
 * Draws a schedule as a horizontally scrolling Canvas of time ticks, row blocks and a now line,
 * and turns pointer gestures on the blocks into view-model edits. Every position comes from the
 * view model's mapping between time and x, given the origin, the view width and the floating flag,
 * so Draw rebuilds all children from scratch and runs again on each resize. Dragging a block moves
 * it on screen until release. On release, the view model snaps and applies the shift, or removes
 * the item if the block was dropped well above or below the control. Trimmable rows get a grip
 * whose horizontal drag becomes a new length.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Ptz;
using PelvaLia.Core.ViewModels.CameraActions;

namespace PelvaLia.App.Panels.CameraActions;

// One continuous timeline lane. Blocks are Canvas children positioned by time
// (pure mapping in ActionScheduleViewModel); dragging a block shifts its item in time.
internal sealed class ActionScheduleTimeline : UserControl
{
    /// <summary>
    /// TickBand is the band reserved above the lanes. Lanes are LaneHeight tall and separated by
    /// LaneGap. HandleWidth is the trim grip's width in pixels.
    /// </summary>
    const double TickBand = 18, LaneHeight = 30, LaneGap = 4, HandleWidth = 7;

    readonly ActionScheduleViewModel _vm;
    readonly bool _floating;
    readonly Func<ScheduleRow, MenuFlyout> _menu;
    /// <summary>
    /// The reference time passed to every time and position mapping; only the constructor sets it.
    /// </summary>
    DateTime _origin;
    readonly Canvas _canvas = new();
    readonly ScrollViewer _scroll = new()
    { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        HorizontalScrollMode = ScrollMode.Auto };
    /// <summary>
    /// The visible width used by all mappings. It is 400 until the first SizeChanged, then at least
    /// 120.
    /// </summary>
    double _viewWidth = 400;

    public ActionScheduleTimeline(ActionScheduleViewModel vm, DateTime origin, bool floating, Func<ScheduleRow, MenuFlyout> menu)
    {
        _vm = vm; _origin = origin; _floating = floating; _menu = menu;
        _scroll.Content = _canvas;
        Content = _scroll;
        AllowDrop = true;
        // Both the pixels-per-second scale and the strip width depend on the view width, so every
        // resize needs a full redraw.
        SizeChanged += (_, e) => { _viewWidth = Math.Max(120, e.NewSize.Width); Draw(DateTime.UtcNow); };
    }

    public DateTime Origin => _origin;
    public double ViewWidth => _viewWidth;

    /// <summary>
    /// Adds the scroll offset so a point in control coordinates becomes a canvas x before it is
    /// converted to time; for example, x 50 at offset 300 resolves canvas x 350.
    /// </summary>
    public DateTime TimeAt(Windows.Foundation.Point inControl)
        => _vm.TimeFor(inControl.X + _scroll.HorizontalOffset, _origin, _viewWidth, _floating);

    /// <summary>
    /// Lanes start at y 22 or 56, so the lower lane ends at 86, inside this 90-pixel canvas.
    /// </summary>
    static double StripHeight => 3 * LaneHeight;

    public void Draw(DateTime now)
    {
        var width = _vm.StripWidth(_viewWidth, _floating);
        _canvas.Width = width;
        _canvas.Height = StripHeight;
        // The control is taller than the canvas by TickBand.
        Height = StripHeight + TickBand;
        // Clearing all children means each redraw starts empty and drops the old blocks along with
        // their handlers.
        _canvas.Children.Clear();
        _canvas.Background = PtzUi.TryRes("RecessBrush");

        var pps = _vm.PixelsPerSecond(_viewWidth, _floating);
        PtzUi.Res("InkSecondaryBrush");
        // Each tick gets a full-height separator and a local-time label 3 pixels to its right.
        foreach (var tick in _vm.Ticks(_origin, _floating))
        {
            var x = _vm.XFor(tick, _origin, _viewWidth, _floating);
            var line = new Line { X1 = x, X2 = x, Y1 = 0, Y2 = StripHeight,
                Stroke = PtzUi.Res("SeparatorBrush"), StrokeThickness = 1 };
            _canvas.Children.Add(line);
            var label = PtzUi.Text(tick.ToLocalTime().ToString("T"), 9, opacity: 0.7);
            Canvas.SetLeft(label, x + 3); Canvas.SetTop(label, 1);
            _canvas.Children.Add(label);
        }

        // Blocks are added after the ticks so they render above the tick lines.
        foreach (var row in _vm.Rows) _canvas.Children.Add(Block(row, pps));

        // Now indicator.
        var nowX = _vm.XFor(now, _origin, _viewWidth, _floating);
        // The now line is added last so it renders above the blocks, and it is not hit-testable so
        // presses on blocks beneath it still reach them. When it is off-screen, the view jumps so
        // the line sits 10% in from the left; with a width of 400 and nowX 1000, the offset
        // becomes 960.
        _canvas.Children.Add(new Line { X1 = nowX, X2 = nowX, Y1 = 0, Y2 = StripHeight,
            Stroke = PtzUi.TryRes("StatusLiveBrush") ?? PtzUi.Res("InkBrush"), StrokeThickness = 2, IsHitTestVisible = false });
        // Bring the now indicator back into view when it leaves the visible area.
        if (nowX < _scroll.HorizontalOffset || nowX > _scroll.HorizontalOffset + _viewWidth)
            _scroll.ChangeView(Math.Max(0, nowX - _viewWidth * 0.1), null, null, true);
    }

    Microsoft.UI.Xaml.UIElement Block(ScheduleRow row, double pps)
    {
        // Schedule and Loop rows share the first lane at y 22; all other kinds go to the second
        // lane at y 56.
        var fixedBlock = row.Kind == ScheduleKind.Schedule;
        var seconds = _vm.BlockSeconds(row);
        // The 44-pixel minimum keeps short items grabbable; 5 seconds at 4 px/s would be 20
        // pixels, so it draws as 44.
        var width = Math.Max(44, seconds * pps);
        var x = _vm.XFor(row.FireAt, _origin, _viewWidth, _floating);
        var y = TickBand + LaneGap + (fixedBlock || row.Kind == ScheduleKind.Loop ? 0 : LaneHeight + LaneGap);

        var fill = PtzUi.TryRes(fixedBlock ? "BrandTealBrush" : row.Kind == ScheduleKind.Queue ? "BrandPurpleBrush" : "LinkBrush");
        var body = new Border
        {
            Width = width, Height = LaneHeight, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(5),
            Background = fill, Opacity = row.IsDashed ? 0.45 : 0.9,
            BorderBrush = PtzUi.Res("InkBrush"), BorderThickness = new Microsoft.UI.Xaml.Thickness(row.IsDashed ? 1 : 0),
            Child = PtzUi.Text(row.Title, 10, bold: true, opacity: 1,
                foreground: PtzUi.TryRes("OnActionBrush")),
        };
        // Keep the label clear of the trim grip.
        var label = (TextBlock)body.Child;
        // The right margin grows to 9 when the 7-pixel grip sits on that edge.
        label.Margin = new Microsoft.UI.Xaml.Thickness(6, 0, row.CanTrim ? 9 : 6, 0);
        label.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        ToolTipService.SetToolTip(body, $"{row.FireAt.ToLocalTime():T} · {row.Title}");

        // The block and its trim grip move together.
        var root = new Grid { Width = width, Height = LaneHeight };
        // The body goes in before the grip so the grip layers on top at the right edge.
        root.Children.Add(body);
        if (row.CanTrim)
        {
            var grip = new Border
            {
                Width = HandleWidth, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
                Background = PtzUi.Res("InkBrush"), Opacity = 0.55,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(3),
            };
            root.Children.Add(grip);
            WireTrim(grip, row);
        }
        Canvas.SetLeft(root, x); Canvas.SetTop(root, y);
        root.ContextFlyout = _menu(row);
        // The move drag is wired on the body only, so presses on the grip start a trim instead,
        // while the whole Grid, grip included, follows the pointer.
        WireMove(body, row, x, mover: root);
        return root;
    }

    /// <summary>
    /// The start variable is per block. Null means no drag is in progress, and x is the drawn left
    /// edge that offsets are measured from.
    /// </summary>
    void WireMove(FrameworkElement body, ScheduleRow row, double x, FrameworkElement mover = null)
    {
        FrameworkElement target = mover ?? body;
        Windows.Foundation.Point? start = null;
        body.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            start = e.GetCurrentPoint(this).Position;
            // Capturing the pointer keeps move and release events arriving after the pointer
            // leaves the block.
            body.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        body.PointerMoved += (_, e) =>
        {
            if (start is not { } s) return;
            var p = e.GetCurrentPoint(this).Position;
            // The block follows the pointer horizontally only; vertical distance just dims it to
            // preview a removal.
            Canvas.SetLeft(target, x + (p.X - s.X));
            target.Opacity = Outside(p) ? 0.3 : 1;
        };
        body.PointerReleased += (_, e) =>
        {
            if (start is not { } s) return;
            start = null;
            body.ReleasePointerCapture(e.Pointer);
            var p = e.GetCurrentPoint(this).Position;
            target.Opacity = 1;
            if (Outside(p)) { _vm.Remove(row.Item.Id); return; } // drop = remove
            // SnapShift turns the pixel delta into a shift. A shift within 0.01 counts as none and
            // puts the block back where it was drawn.
            var shift = _vm.SnapShift(row, p.X - s.X, _viewWidth, _floating, _origin);
            if (Math.Abs(shift) > 0.01) _vm.Move(row.Item.Id, shift);
            else Canvas.SetLeft(target, x); // snap back
        };
        // A canceled pointer ends the drag and restores position and opacity without touching the
        // view model.
        body.PointerCanceled += (_, _) => { start = null; Canvas.SetLeft(target, x); target.Opacity = 1; };
    }

    // Outside the timeline strip (vertically) reads as a removal drop.
    bool Outside(Windows.Foundation.Point p)
        => p.Y < -StripHeight * 0.5 || p.Y > ActualHeight + StripHeight * 0.5;

    /// <summary>
    /// There is no PointerMoved handler here, so the grip shows no live preview; the length changes
    /// only on release, from the total horizontal delta.
    /// </summary>
    void WireTrim(FrameworkElement handle, ScheduleRow row)
    {
        Windows.Foundation.Point? start = null;
        handle.PointerEntered += (_, _) => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        handle.PointerExited += (_, _) => ProtectedCursor = null;
        handle.PointerPressed += (_, e) =>
        {
            start = e.GetCurrentPoint(this).Position;
            handle.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        handle.PointerReleased += (_, e) =>
        {
            if (start is not { } s) return;
            start = null;
            handle.ReleasePointerCapture(e.Pointer);
            _vm.Trim(row, _vm.TrimmedLength(row, e.GetCurrentPoint(this).Position.X - s.X, _viewWidth, _floating));
        };
        // A double tap on the grip asks the view model to reset the item's length.
        handle.DoubleTapped += (_, e) => { _vm.ResetLength(row.Item.Id); e.Handled = true; };
    }
}
