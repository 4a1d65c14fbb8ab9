using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Overlays;
using Windows.Foundation;
using Windows.System;

namespace PelvaLia.App.Panels.Overlays;

// The draggable position canvas — a miniature of the program output. The body moves the overlay;
// the corners resize it (Shift keeps its proportions); the edge handles resize it, or crop it while
// Alt is held.
internal sealed class PositionCanvasView : UserControl
{
    /// <summary>
    /// Caps the miniature's height; a tall output shrinks the width instead of growing the panel.
    /// </summary>
    private const double MaxCanvasHeight = 160;

    private readonly Canvas _surface = new() { Background = Kit.Hex("#000000") };
    private readonly OverlayEditorViewModel _vm;
    // The overlay's live output, shown inside its frame. Null until the overlay has something to show.
    private readonly Func<FrameworkElement?>? _preview;
    // Run before every drag starts.
    private readonly Action? _beforeDrag;
    private readonly TextBlock _x = Kit.Mono("", 11, 0.7), _y = Kit.Mono("", 11, 0.7),
                               _w = Kit.Mono("", 11, 0.7), _h = Kit.Mono("", 11, 0.7);

    /// <summary>
    /// Drag state: the press point is in surface pixels, the snapshots are in output units, and a
    /// null _dragging means no drag is under way.
    /// </summary>
    private Point _start;
    private RectD _startFrame;
    private RectD? _startCrop;
    private string? _dragging;
    private double _scale = 1;
    /// <summary>
    /// Used until the first SizeChanged reports the real width.
    /// </summary>
    private double _width = 300;

    public PositionCanvasView(OverlayEditorViewModel vm,
        Func<FrameworkElement?>? preview = null, Action? beforeDrag = null)
    {
        _vm = vm;
        _preview = preview;
        _beforeDrag = beforeDrag;

        var readout = new Grid { ColumnSpacing = 8 };
        // Five columns with a star spacer in the middle: X and Y sit at the left, W and H are
        // pushed to the right edge.
        for (int i = 0; i < 5; i++)
            readout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
        Grid.SetColumn(_x, 0); Grid.SetColumn(_y, 1); Grid.SetColumn(_w, 3); Grid.SetColumn(_h, 4);
        foreach (var t in new[] { _x, _y, _w, _h }) readout.Children.Add(t);

        Content = Kit.VStack(6, _surface, readout);

        SizeChanged += (_, e) => { _width = e.NewSize.Width; Redraw(); };
        _vm.Applied += Redraw;
        // Presses are hooked on each body and handle, but moves and release are on the surface,
        // which captures the pointer; Redraw rebuilds every element, so a drag can't rely on the
        // pressed one surviving.
        _surface.PointerMoved += OnMoved;
        _surface.PointerReleased += OnReleased;
        // A cancelled pointer ends the drag the same way a release does.
        _surface.PointerCanceled += OnReleased;
    }

    private void Redraw()
    {
        var canvas = _vm.Canvas;
        double w = Math.Max(120, _width);
        double h = w * canvas.Height / canvas.Width;
        // For a 1920×1080 output and a 300-wide panel the height would be 168.75, so it becomes
        // 160 and the width 284.4, giving a scale of 6.75 output units per pixel.
        if (h > MaxCanvasHeight) { h = MaxCanvasHeight; w = h * canvas.Width / canvas.Height; }
        _scale = canvas.Width / w;

        _surface.Width = w; _surface.Height = h;
        // Parts of an overlay placed beyond the output are cut at the canvas edge rather than
        // drawn over the readout.
        _surface.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(0, 0, w, h)
        };
        _surface.Children.Clear();

        // Centre lines and thirds guides.
        Line(w / 2, 0, w / 2, h, "#333333");
        Line(0, h / 2, w, h / 2, "#333333");
        for (int i = 1; i <= 2; i++)
        {
            Line(w * i / 3, 0, w * i / 3, h, "#262626", 1);
            Line(0, h * i / 3, w, h * i / 3, "#262626", 1);
        }

        // The safe area — dashed, kept clear of so nothing falls under a TV scan's overscan.
        var safe = new Rectangle
        {
            Width = w * 0.8, Height = h * 0.8,
            Stroke = Kit.Hex("#30D158", 77), StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 5, 5 }
        };
        // 80% of the canvas, centred, leaving a 10% margin on every side.
        Canvas.SetLeft(safe, w * 0.1); Canvas.SetTop(safe, h * 0.1);
        _surface.Children.Add(safe);

        var frame = _vm.DisplayFrame;

        // The overlay — drawn at its real rectangle, scaled down to the canvas.
        var body = new Grid
        {
            Width = Math.Max(2, frame.Width / _scale),
            Height = Math.Max(2, frame.Height / _scale),
            Background = Kit.Hex("#808080", 38)
        };

        // The output's own pixels, stretched to fill the frame as the overlay will.
        if (_preview?.Invoke() is { } live)
        {
            body.Children.Add(new Viewbox { Child = live, Stretch = Stretch.Fill });
        }

        body.Children.Add(new Border
        {
            BorderBrush = Kit.Hex("#808080"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        });
        Canvas.SetLeft(body, frame.X / _scale); Canvas.SetTop(body, frame.Y / _scale);
        // Tags are read back in OnMoved: "body" moves, and "c:" or "e:" is followed by a Corner or
        // Edge member name that Enum.Parse must match exactly.
        body.Tag = "body";
        Hook(body);
        _surface.Children.Add(body);

        // The frame's outline — drawn over the live view (so it reads even with the output behind
        // it), but without its own hit testing: a press anywhere inside goes to the body.
        _surface.Children.Add(new Rectangle
        {
            Width = body.Width, Height = body.Height,
            Stroke = Kit.Hex("#FFD60A"), StrokeThickness = 2,
            IsHitTestVisible = false,
            Margin = new Microsoft.UI.Xaml.Thickness(frame.X / _scale, frame.Y / _scale, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
        });

        double left = frame.X / _scale, top = frame.Y / _scale;
        double right = left + body.Width, bottom = top + body.Height;

        // Corners resize the overlay; edges crop it with Alt held and resize otherwise.
        Handle("c:TopLeft", left, top, 10, 10, corner: true);
        Handle("c:TopRight", right, top, 10, 10, corner: true);
        Handle("c:BottomLeft", left, bottom, 10, 10, corner: true);
        Handle("c:BottomRight", right, bottom, 10, 10, corner: true);
        Handle("e:Top", (left + right) / 2, top, 24, 7, corner: false);
        Handle("e:Bottom", (left + right) / 2, bottom, 24, 7, corner: false);
        Handle("e:Left", left, (top + bottom) / 2, 7, 24, corner: false);
        Handle("e:Right", right, (top + bottom) / 2, 7, 24, corner: false);

        var model = new PositionCanvasModel(frame, canvas, null);
        _x.Text = model.ReadoutX; _y.Text = model.ReadoutY;
        _w.Text = model.ReadoutW; _h.Text = model.ReadoutH;
    }

    private void Line(double x1, double y1, double x2, double y2, string color, double t = 1)
    {
        _surface.Children.Add(new Line
        {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = Kit.Hex(color), StrokeThickness = t, IsHitTestVisible = false
        });
    }

    private void Handle(string tag, double cx, double cy, double w, double h, bool corner)
    {
        FrameworkElement handle = corner
            ? new Ellipse { Width = w, Height = h, Fill = Kit.Hex("#FFD60A") }
            : new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = w, Height = h, RadiusX = 2, RadiusY = 2, Fill = Kit.Hex("#FFD60A", 179)
            };
        handle.Tag = tag;
        // Only the corners carry a hint: Shift keeps the proportions there.
        ToolTipService.SetToolTip(handle,
            corner ? L10n.Get("Drag to resize. Hold Shift to keep its proportions.") : null);
        // Centred on the point, so each handle straddles the frame's outline; at the canvas border
        // half of it is clipped.
        Canvas.SetLeft(handle, cx - w / 2); Canvas.SetTop(handle, cy - h / 2);
        Hook(handle);
        _surface.Children.Add(handle);
    }

    private void Hook(FrameworkElement e) => e.PointerPressed += OnPressed;

    /// <summary>
    /// Read on every move, so pressing or releasing Shift or Alt mid-drag changes what the next
    /// move does.
    /// </summary>
    private static bool Down(VirtualKey key) =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void OnPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        var el = (FrameworkElement)sender;
        _dragging = (string?)el.Tag;
        _start = e.GetCurrentPoint(_surface).Position;
        // Every move is applied to these snapshots with the total delta since the press, rather
        // than stepping from the last move, so errors don't add up.
        _startFrame = _vm.Frame;
        _startCrop = _vm.CropRect;
        _beforeDrag?.Invoke();
        // Capturing on the surface keeps moves arriving when the pointer leaves the handle or the
        // canvas.
        _surface.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_dragging is null) return;
        var point = e.GetCurrentPoint(_surface).Position;
        // Pixels become output units: a 10-pixel drag at a scale of 6.75 moves 67.5 units.
        double dx = (point.X - _start.X) * _scale;
        double dy = (point.Y - _start.Y) * _scale;
        var model = new PositionCanvasModel(_startFrame, _vm.Canvas, _startCrop);

        if (_dragging == "body")
        {
            _vm.SetFrame(model.Move(_startFrame, dx, dy));
        }
        else if (_dragging.StartsWith("c:", StringComparison.Ordinal))
        {
            var corner = Enum.Parse<PositionCanvasModel.Corner>(_dragging[2..]);
            _vm.SetFrame(model.ResizeCorner(_startFrame, corner, dx, dy, Down(VirtualKey.Shift)));
        }
        else
        {
            var edge = Enum.Parse<PositionCanvasModel.Edge>(_dragging[2..]);
            if (Down(VirtualKey.Menu))
            {
                // Alt crops: the frame and crop go back to where the drag began, and the edge
                // moves the crop from there.
                _vm.SetFrame(_startFrame);
                _vm.SetCrop(_startCrop);
                _vm.CropDrag(edge, dx, dy);
            }
            else
            {
                _vm.SetFrame(model.ResizeEdge(_startFrame, edge, dx, dy));
            }
        }
    }

    private void OnReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _dragging = null;
        _surface.ReleasePointerCapture(e.Pointer);
    }

    public void Refresh() => Redraw();
}
