using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Scenes;
using PelvaLia.Core.ViewModels.Shell;
using Windows.Foundation;

namespace PelvaLia.App.Panels.Scenes;

/// <summary>
/// The interactive canvas of the Scene Builder: shows the scene, then lets the user move / resize
/// the picked layer on it; the canvas zooms and pans independently of the output. The selected
/// layer gets corner dots and edge pills, and arrows nudge the selection.
/// </summary>
public sealed partial class SceneCanvasView : UserControl
{
    private static readonly Windows.UI.Color Yellow = Windows.UI.Color.FromArgb(255, 255, 214, 10);
    private static readonly HandleCorner[] AllCorners = [HandleCorner.TopLeft, HandleCorner.TopRight, HandleCorner.BottomLeft, HandleCorner.BottomRight];

    private readonly SceneBuilderViewModel _vm;
    private readonly ShellViewModel? _shell;
    private readonly Canvas _canvas = new();
    // Live camera pictures live in their own full-size sub-canvas, BEHIND the shapes and selection
    // chrome. Pictures are kept per layer across redraws.
    private readonly Canvas _pictures = new() { IsHitTestVisible = false };
    private readonly Dictionary<Guid, FrameworkElement> _pictureOf = new();
    private const int PicturesZ = 1;
    private const int ChromeZ = 2;
    private readonly ScrollViewer _scroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    // The canvas is wrapped in a Grid with a fixed overlay (zoom controls), so the +/−/fit controls
    // stay put while the canvas scrolls.
    private readonly Grid _root = new();

    private double _fit = 1;
    /// <summary>
    /// This is used until the first SizeChanged reports the real size.
    /// </summary>
    private Size _avail = new(600, 340);

    private bool _dragging;
    private Point _dragStartPoint;

    public SceneCanvasView(SceneBuilderViewModel vm, ShellViewModel? shell = null)
    {
        _vm = vm;
        _shell = shell;

        // Pictures first; Redraw raises the chrome above them.
        Canvas.SetZIndex(_pictures, PicturesZ);
        _canvas.Children.Add(_pictures);

        IsTabStop = true;
        _canvas.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 13, 13, 18));
        _scroll.Content = _canvas;
        _root.Children.Add(_scroll);
        _root.Children.Add(ZoomControls());
        Content = _root;

        _canvas.PointerPressed += OnPressed;
        _canvas.PointerMoved += OnMoved;
        _canvas.PointerReleased += OnReleased;
        // A cancelled pointer goes through the same path as a release, so the drag still ends and
        // capture is released.
        _canvas.PointerCanceled += OnReleased;
        KeyDown += OnKeyDown;
        SizeChanged += (_, e) => { _avail = e.NewSize; Redraw(); };
        _vm.PropertyChanged += (_, _) => Redraw();
        _vm.Layers.CollectionChanged += (_, _) => Redraw();
        Redraw();
    }

    private double Scale => _fit * _vm.Zoom;   // canvas pixels → screen pixels (zoomed)
    private double Pad => 0.22;                // margin fraction around the 16:9 frame

    /// <summary>
    /// Frame coordinate 0 maps past the left/top pad. With cw = 1920 and Scale 0.25, x = 0 lands at
    /// 422.4 × 0.25 = 105.6 screen px. ToCanvas is the exact inverse.
    /// </summary>
    private Point ToScreen(double x, double y) =>
        new((x + Pad * _vm.CanvasWidth) * Scale, (y + Pad * _vm.CanvasHeight) * Scale);

    private PointD ToCanvas(Point p) =>
        new(p.X / Scale - Pad * _vm.CanvasWidth, p.Y / Scale - Pad * _vm.CanvasHeight);

    private UIElement ZoomControls()
    {
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8), Padding = new Thickness(4), CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 0, 0, 0)),
            Children =
            {
                ZoomButton("\uE71F", L10n.Get("Zoom out"), () => _vm.ZoomOut()),
                ZoomButton("\uE9A6", L10n.Get("Fit to view"), () => _vm.FitToView()),
                ZoomButton("\uE8A3", L10n.Get("Zoom in"), () => _vm.ZoomIn()),
            },
        };
        return bar;
    }

    private static Button ZoomButton(string glyph, string tooltip, Action act)
    {
        var b = new Button { Content = PanelCards.Icon(glyph, 14), Width = 30, Height = 28, Padding = new Thickness(0) };
        ToolTipService.SetToolTip(b, tooltip);
        b.Click += (_, _) => act();
        return b;
    }

    private void Redraw()
    {
        double cw = _vm.CanvasWidth, ch = _vm.CanvasHeight;
        // The view is inset by 16 px, and each axis is floored at 50, so a zero or tiny size
        // before layout still gives a usable scale.
        _fit = BuilderGeometry.FitScale(cw, ch, Math.Max(50, _avail.Width - 16), Math.Max(50, _avail.Height - 16));
        // Pad is added on both sides. For cw = 1920 the canvas spans 1920 × 1.44 = 2764.8 canvas
        // units, times Scale.
        _canvas.Width = cw * (1 + 2 * Pad) * Scale;
        _canvas.Height = ch * (1 + 2 * Pad) * Scale;
        _pictures.Width = _canvas.Width;
        _pictures.Height = _canvas.Height;
        // Everything except `_pictures` is rebuilt on each redraw, so live pictures survive it.
        // ToList is needed because removing children while enumerating them would throw.
        foreach (var c in _canvas.Children.Where(c => c != _pictures).ToList()) _canvas.Children.Remove(c);
        // The background and backdrop, then the layers bottom→top, then the selection on top.
        // Live pictures render through `_pictures` (see SyncPictures).
        var bg = new Rectangle { Width = _canvas.Width, Height = _canvas.Height, Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 33, 33, 41)) };
        _canvas.Children.Add(bg);
        DrawBackdrop(cw, ch);
        var back = _canvas.Children.ToHashSet();   // background + backdrop chrome stay under everything
        SyncPictures();
        // Layers is walked in reverse so the last entry is drawn first and the first ends up on
        // top.
        foreach (var item in _vm.Layers.Reverse())
            DrawLayer(item);
        // The selection is drawn only while the selected id still exists in Layers.
        if (_vm.SelectedLayerId is Guid sel && _vm.Layers.FirstOrDefault(l => l.Id == sel) is { } selected)
            DrawSelection(selected);
        // Only elements added after the snapshot are raised to ChromeZ (2), above the picture
        // canvas (1). The background and backdrop keep the default z of 0, so live pictures cover
        // them but never the outlines, pills or label.
        foreach (var frontOfPictures in _canvas.Children.Where(c => !back.Contains(c)).ToList())
            Canvas.SetZIndex(frontOfPictures, ChromeZ);
    }

    /// <summary>
    /// Keep one live picture per unwarped layer with a frame. Pictures persist across redraws
    /// (overlays are rebuilt); hidden layers collapse theirs; removed layers drop their pictures.
    /// </summary>
    private void SyncPictures()
    {
        var live = new HashSet<Guid>();
        // Without a shell no id is marked live, so the loop below drops every cached picture.
        if (_shell is not null)
            foreach (var item in _vm.Layers)
            {
                if (_vm.FrameOf(item.Id) is not { } frame) continue;
                // Warped layers get no live picture.
                if (_vm.PerspectiveOf(item.Id) is not null) continue;
                // This floors the size at 2 px so a tiny frame or zoom never yields a zero-sized
                // picture.
                double w = Math.Max(2, frame.Width * Scale), h = Math.Max(2, frame.Height * Scale);
                var p = ToScreen(frame.X, frame.Y);
                live.Add(item.Id);
                // Overlay layers get a fresh picture on every sync. Other layers reuse the
                // existing one, and only a LiveCameraPicture is resized in place.
                if (!_pictureOf.TryGetValue(item.Id, out var pic) || item.IsOverlay)
                {
                    if (pic is not null) _pictures.Children.Remove(pic);
                    pic = LayerPreview.Build(_shell, _vm, item, w, h);
                    _pictureOf[item.Id] = pic;
                    _pictures.Children.Add(pic);
                }
                else if (pic is LiveCameraPicture live2)
                {
                    live2.Resize(w, h);
                }
                pic.Visibility = item.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                Canvas.SetLeft(pic, p.X);
                Canvas.SetTop(pic, p.Y);
                // This z only orders pictures among themselves inside `_pictures`, which sits at
                // PicturesZ as a whole.
                Canvas.SetZIndex(pic, item.ZIndex);
            }
        // ToList snapshots the keys because the dictionary is modified in the loop.
        foreach (var id in _pictureOf.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _pictures.Children.Remove(_pictureOf[id]);
            _pictureOf.Remove(id);
        }
    }

    /// <summary>
    /// The output frame, halves and rule-of-thirds guide lines, and a dashed safe-area inset frame.
    /// </summary>
    private void DrawBackdrop(double cw, double ch)
    {
        var topLeft = ToScreen(0, 0);
        var frameRect = new Rectangle
        {
            Width = cw * Scale, Height = ch * Scale,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0)),
            Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 128, 128, 128)), StrokeThickness = 1,
        };
        Canvas.SetLeft(frameRect, topLeft.X);
        Canvas.SetTop(frameRect, topLeft.Y);
        _canvas.Children.Add(frameRect);
        // Halves use alpha 51 and thirds 38, so the centre lines read stronger.
        GuideLine(cw / 2, 0, cw / 2, ch, 51); GuideLine(0, ch / 2, cw, ch / 2, 51);
        GuideLine(cw / 3, 0, cw / 3, ch, 38); GuideLine(2 * cw / 3, 0, 2 * cw / 3, ch, 38);
        GuideLine(0, ch / 3, cw, ch / 3, 38); GuideLine(0, 2 * ch / 3, cw, 2 * ch / 3, 38);
        // The safe area is inset 10% on each side, leaving 80% of the frame.
        var inset = ToScreen(cw * 0.1, ch * 0.1);
        var safeArea = new Rectangle
        {
            Width = cw * 0.8 * Scale, Height = ch * 0.8 * Scale,
            Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(77, 48, 209, 88)), StrokeThickness = 1,
            StrokeDashArray = [5, 5], IsHitTestVisible = false,
        };
        Canvas.SetLeft(safeArea, inset.X);
        Canvas.SetTop(safeArea, inset.Y);
        _canvas.Children.Add(safeArea);
    }

    /// <summary>The frame's quad as polygon points, clockwise from the top-left corner.</summary>
    private PointCollection QuadPoints(RectD frame, PerspectiveCorners? persp)
    {
        var (tl, tr, bl, br) = BuilderGeometry.Quad(frame, persp);
        // Quad returns tl, tr, bl, br, so br and bl are swapped here to walk the outline instead
        // of crossing it.
        return new PointCollection { ToScreen(tl.X, tl.Y), ToScreen(tr.X, tr.Y), ToScreen(br.X, br.Y), ToScreen(bl.X, bl.Y) };
    }

    /// <summary>
    /// One layer's outline over its live picture: blue for a source, purple for an overlay, red
    /// while offline, dashed and fainter while hidden. A warped layer has no live picture, so its
    /// quad is also filled with a faint tint.
    /// </summary>
    private void DrawLayer(LayerItem item)
    {
        if (_vm.FrameOf(item.Id) is not RectD frame) return;
        var persp = _vm.PerspectiveOf(item.Id);
        var tint = item.IsOffline ? Windows.UI.Color.FromArgb(255, 255, 69, 58)
            : item.IsOverlay ? Windows.UI.Color.FromArgb(255, 191, 90, 242)
            : Windows.UI.Color.FromArgb(255, 10, 132, 255);
        var outline = new Polygon
        {
            Points = QuadPoints(frame, persp),
            Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(item.IsVisible ? (byte)153 : (byte)77, tint.R, tint.G, tint.B)),
            StrokeThickness = 1, IsHitTestVisible = false,
        };
        if (persp is not null) outline.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(51, tint.R, tint.G, tint.B));
        if (!item.IsVisible) outline.StrokeDashArray = [4, 3];
        _canvas.Children.Add(outline);
    }

    /// <summary>
    /// The selection quad (yellow outline), its four edge pills and four corner dots, plus a
    /// floating resolution label below the bottom edge.
    /// </summary>
    private void DrawSelection(LayerItem item)
    {
        if (_vm.FrameOf(item.Id) is not RectD frame) return;
        var persp = _vm.PerspectiveOf(item.Id);
        _canvas.Children.Add(new Polygon { Points = QuadPoints(frame, persp), Stroke = new SolidColorBrush(Yellow), StrokeThickness = 2, IsHitTestVisible = false });
        var q = BuilderGeometry.Quad(frame, persp);
        foreach (var edge in new[] { HandleEdge.Top, HandleEdge.Bottom, HandleEdge.Left, HandleEdge.Right })
        {
            var mid = BuilderGeometry.EdgeMidpoint(q, edge);
            var sp = ToScreen(mid.X, mid.Y);
            bool vertical = edge is HandleEdge.Left or HandleEdge.Right;
            // These pill sizes in screen pixels must stay in step with HitHandle.
            double pw = vertical ? 9 : 30, ph = vertical ? 30 : 9;
            var edgePill = new Rectangle { Width = pw, Height = ph, RadiusX = 3, RadiusY = 3, Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(179, 255, 214, 10)), IsHitTestVisible = false };
            Canvas.SetLeft(edgePill, sp.X - pw / 2);
            Canvas.SetTop(edgePill, sp.Y - ph / 2);
            _canvas.Children.Add(edgePill);
        }
        foreach (var c in AllCorners)
        {
            var p = CornerPoint(q, c);
            var sp = ToScreen(p.X, p.Y);
            const double dot = 18;
            var cornerDot = new Ellipse { Width = dot, Height = dot, Fill = new SolidColorBrush(Yellow), IsHitTestVisible = false };
            Canvas.SetLeft(cornerDot, sp.X - dot / 2);
            Canvas.SetTop(cornerDot, sp.Y - dot / 2);
            _canvas.Children.Add(cornerDot);
        }
        var label = new TextBlock
        {
            Text = BuilderGeometry.ResolutionLabel(_vm.DragPreviewFrame ?? frame),
            FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
            FontSize = 10,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
            Padding = new Thickness(4, 1, 4, 1), TextWrapping = TextWrapping.NoWrap, IsHitTestVisible = false,
        };
        var pill = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(166, 0, 0, 0)), CornerRadius = new CornerRadius(3), Child = label, IsHitTestVisible = false };
        var bottomMid = BuilderGeometry.EdgeMidpoint(q, HandleEdge.Bottom);
        var pillAt = ToScreen(bottomMid.X, bottomMid.Y);
        // Measuring with unbounded size gives DesiredSize before layout, which is needed to center
        // the label under the edge.
        pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(pill, pillAt.X - pill.DesiredSize.Width / 2);
        // The offset is in screen pixels, so the gap stays 16 px at every zoom.
        Canvas.SetTop(pill, pillAt.Y + 16);
        _canvas.Children.Add(pill);
    }

    /// <summary>The corner of a quad (TL,TR,BL,BR corner order of BuilderGeometry.Quad).</summary>
    private static PointD CornerPoint((PointD tl, PointD tr, PointD bl, PointD br) q, HandleCorner c) => c switch
    {
        HandleCorner.TopLeft => q.tl,
        HandleCorner.TopRight => q.tr,
        HandleCorner.BottomLeft => q.bl,
        _ => q.br,
    };

    /// <summary>
    /// Hit-test the selected layer's corner dots and its edge pills (pill rect + 2 px slack) — without
    /// hiding the chrome, which would reflow the canvas.
    /// </summary>
    private (DragMode mode, HandleCorner corner, HandleEdge edge)? HitHandle(Point p)
    {
        if (_vm.SelectedLayerId is not Guid id || _vm.FrameOf(id) is not RectD frame) return null;
        var q = BuilderGeometry.Quad(frame, _vm.PerspectiveOf(id));
        foreach (var c in AllCorners)
        {
            var s = ToScreen(CornerPoint(q, c).X, CornerPoint(q, c).Y);
            // Corners are tested before edges, so where a dot and a pill overlap the corner wins.
            // 11 px is half the 18 px dot plus 2 px.
            if (Math.Abs(p.X - s.X) <= 11 && Math.Abs(p.Y - s.Y) <= 11)
                return (DragMode.CornerResize, c, HandleEdge.Top);
        }
        foreach (var e in new[] { HandleEdge.Top, HandleEdge.Bottom, HandleEdge.Left, HandleEdge.Right })
        {
            var mid = BuilderGeometry.EdgeMidpoint(q, e);
            var s = ToScreen(mid.X, mid.Y);
            bool vertical = e is HandleEdge.Left or HandleEdge.Right;
            // These must match the pill sizes in DrawSelection. Both operands are int, so
            // top/bottom gives hw = 30/2+2 = 17 and hh = 9/2+2 = 6, and left/right gives hw = 6
            // and hh = 17.
            double hw = (vertical ? 9 : 30) / 2 + 2, hh = (vertical ? 30 : 9) / 2 + 2;
            if (Math.Abs(p.X - s.X) <= hw && Math.Abs(p.Y - s.Y) <= hh)
                return (DragMode.EdgeResize, HandleCorner.TopLeft, e);
        }
        return null;
    }


    // ── interaction ─────────────────────────────────────────────────────────────────────────────
    private static bool Down(Windows.System.VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // Focus is taken for any button so arrow keys reach OnKeyDown. This relies on IsTabStop
        // being set in the constructor.
        Focus(FocusState.Pointer);
        var point = e.GetCurrentPoint(_canvas);
        if (!point.Properties.IsLeftButtonPressed) return;
        // Alt (Menu) makes the drag additive, and Ctrl cycles through the stack under the pointer
        // instead.
        bool additive = e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Menu);
        bool cycle = e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Control);
        var p = point.Position;
        // This is recorded before hit-testing because OnMoved measures every delta from this
        // point.
        _dragStartPoint = p;
        // A handle under the pointer wins over the layer beneath it.
        if (HitHandle(p) is var hit && hit is not null)
        {
            if (_vm.SelectedLayerId is Guid hitId && _vm.BeginDrag(hitId, hit.Value.mode, additive, hit.Value.corner, hit.Value.edge))
            {
                _dragging = true;
                _canvas.CapturePointer(e.Pointer);
            }
            // This returns even when BeginDrag refuses, so a press on a handle never falls through
            // and selects the layer beneath it.
            return;
        }
        var c = ToCanvas(p);
        if (cycle)
        {
            _vm.CycleSelectionAt(c);
            return;
        }
        // The top-most layer under the pointer wins, unless the selected layer is in the stack there.
        var layerHit = _vm.TopLayerAt(c);
        // Clicking anywhere over the selected layer keeps it selected, even if another layer lies
        // above it there. layerHit may be null when no layer is under the pointer.
        if (_vm.SelectedLayerId is Guid sel && _vm.StackAt(c).Contains(sel)) layerHit = sel;
        _vm.Select(layerHit);
        if (layerHit is Guid gid && _vm.BeginDrag(gid, DragMode.Move, additive, HandleCorner.TopLeft, HandleEdge.Top))
        {
            _dragging = true;
            _canvas.CapturePointer(e.Pointer);
        }
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        var position = e.GetCurrentPoint(_canvas).Position;
        // The delta is cumulative from the press point, not from the last move, and converted to
        // canvas units. At Scale 0.5, 50 screen px becomes 100 canvas px.
        double dx = (position.X - _dragStartPoint.X) / Scale;
        double dy = (position.Y - _dragStartPoint.Y) / Scale;
        _vm.UpdateDrag(dx, dy, e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Shift));
    }

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        // The guard keeps a release that started no drag from calling EndDrag.
        if (!_dragging) return;
        _dragging = false;
        _canvas.ReleasePointerCapture(e.Pointer);
        _vm.EndDrag();
    }

    // Arrow keys nudge the picked layer (Shift for a larger step); Enter finishes.
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        bool shift = Down(Windows.System.VirtualKey.Shift);
        // Ctrl/Alt combinations are left unhandled here so other handlers can take them.
        if (Down(Windows.System.VirtualKey.Control) || Down(Windows.System.VirtualKey.Menu)) return;
        int dx = 0, dy = 0;
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Left:
                dx = -1;
                break;
            case Windows.System.VirtualKey.Right:
                dx = 1;
                break;
            case Windows.System.VirtualKey.Up:
                dy = -1;
                break;
            case Windows.System.VirtualKey.Down:
                dy = 1;
                break;
            case Windows.System.VirtualKey.Enter:
                _vm.Done();
                e.Handled = true;
                return;
            default:
                return;
        }
        // The key is marked handled only when Nudge reports a change; otherwise it keeps bubbling.
        if (_vm.Nudge(dx, dy, shift)) e.Handled = true;
    }

    // Draws a guide line between two canvas points.
    private void GuideLine(double x1, double y1, double x2, double y2, byte alpha, Brush? stroke = null, DoubleCollection? dash = null)
    {
        var a = ToScreen(x1, y1); var b = ToScreen(x2, y2);
        _canvas.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = stroke ?? new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, 128, 128, 128)), StrokeThickness = 1, StrokeDashArray = dash });
    }
}
