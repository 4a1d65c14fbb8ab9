/*
 * Draws a vertical volume fader with a segmented level meter on each side of a slot, and turns
 * pointer drags into volume changes. Volume is never stored here: it is read and written through
 * the caller's delegates, and FaderMath maps between volume and a normalized cap position. Each
 * size change runs Relayout, which rebuilds the ticks and both ladders, recomputes cap height and
 * travel, then reapplies the saved levels and the cap position. SetLevels only moves clip
 * rectangles and Refresh only moves a translate transform. A press stores the start position and
 * pointer Y, and later moves are measured against them until release or capture loss resets
 * `_dragStart` to -1.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Numerics;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using Colors = Microsoft.UI.Colors;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// A vertical gain fader with a twin level meter. Drag it to set the
/// volume (pointer capture), double-click the cap to toggle mute; the
/// scale is tapered by <see cref="FaderMath"/>.
/// The level fill is clipped, and the cap travels as a translate
/// transform — no per-frame layout.
/// </summary>
public sealed class AudioFaderView : Grid
{
    /// <summary>
    /// Target pixel height per meter segment. Ladder takes the segment count as height /
    /// SegmentPitch and then stretches the pitch so the segments fill the bar exactly: h=100 gives
    /// 28 segments of about 3.571px.
    /// </summary>
    private const double SegmentPitch = 3.5;
    private const double SlotWidth = 4;
    private const double Gap = 3;
    /// <summary>
    /// Not hit-testable, so presses on tick marks fall through to the Grid's transparent
    /// background.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Canvas _ticks = new() { IsHitTestVisible = false };
    private readonly Grid _left = new(), _right = new();
    private readonly RectangleGeometry _leftClip = new(), _rightClip = new();
    /// <summary>
    /// Hold the full-colour segments. The clips reveal only the bottom band that matches the
    /// current level.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Canvas _leftLit = new(), _rightLit = new();
    private readonly Border _slot = new();
    private readonly Grid _cap = new();
    private readonly Rectangle _capLine = new()
    {
        Height = 2,
        Margin = new Thickness(3, 0, 3, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Microsoft.UI.Xaml.Media.TranslateTransform _capMove = new();
    private readonly Func<float> _getVolume;
    private readonly Action<float> _setVolume;
    private readonly Action _toggleMute;
    private readonly float _max;
    /// <summary>
    /// Last levels, kept so Relayout can reapply them after the ladders are rebuilt.
    /// </summary>
    private float _l, _r;
    /// <summary>
    /// A negative `_dragStart` means no drag is active, and OnMoved ignores moves while it is
    /// negative. Otherwise it holds the normalized cap position at press time, and `_dragY` holds
    /// the pointer Y in this control's coordinates at press time.
    /// </summary>
    private double _dragStart = -1, _dragY;
    /// <summary>
    /// Defaults used before the first layout. A travel of 1 keeps the division in OnMoved finite if
    /// a drag starts before sizing.
    /// </summary>
    private double _capHeight = 20, _travel = 1;

    public UIElement Cap => _cap;

    public AudioFaderView(float maxValue, Func<float> getVolume,
        Action<float> setVolume, Action toggleMute)
    {
        _max = maxValue;
        _getVolume = getVolume;
        _setVolume = setVolume;
        _toggleMute = toggleMute;
        // A non-null background lets the whole Grid area receive pointer events, including the
        // empty space around the bars.
        Background = new SolidColorBrush(Colors.Transparent); // hit area
        // The clips are attached once. SetLevels afterwards changes only their Rect.
        _leftLit.Clip = _leftClip;
        _rightLit.Clip = _rightClip;
        // Insertion order sets z-order: ticks at the bottom and the cap on top of the slot and
        // ladders.
        Children.Add(_ticks);
        Children.Add(_left);
        Children.Add(_slot);
        Children.Add(_right);
        Children.Add(_cap);
        // Top-left alignment makes each Margin act as an absolute x/y offset inside the Grid.
        foreach (var el in new FrameworkElement[] { _left, _right, _slot, _cap })
        {
            el.HorizontalAlignment = HorizontalAlignment.Left;
            el.VerticalAlignment = VerticalAlignment.Top;
        }
        BuildCap();
        _cap.RenderTransform = _capMove;
        // Refresh re-reads the volume, so the cap shows whatever toggleMute changed. Handled stops
        // the double tap from bubbling further.
        _cap.DoubleTapped += (_, e) => { toggleMute(); Refresh(); e.Handled = true; };
        SizeChanged += (_, _) => Relayout();
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += (_, e) => { _dragStart = -1; ReleasePointerCapture(e.Pointer); };
        // Losing capture for any reason also ends the drag, so later moves do nothing.
        PointerCaptureLost += (_, _) => _dragStart = -1;
        ToolTipService.SetToolTip(this, L10n.Get("Drag to adjust volume. Double-click the fader to mute."));
    }

    // ---- two-sided ladders around the fader slot ----------------------

    private void Relayout()
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // Cap height is 20% of the height, clamped to 12..24px, and travel is the rest. h=200
        // gives a 24px cap and 176px travel; h=50 gives 12 and 38.
        _capHeight = Math.Min(24, Math.Max(12, h * 0.2));
        _travel = Math.Max(1, h - _capHeight);
        // Two bars around the slot, centred horizontally.
        double width = Math.Max(2, (w - SlotWidth - 6) / 2 * 0.6); // trimmer 60% width
        double pair = width * 2 + SlotWidth + 6;                   // ladder + gutter + slot
        double left = (w - pair) / 2;
        Ladder(_left, _leftLit, width, h);
        _left.Margin = new Thickness(left, 0, 0, 0);
        Ladder(_right, _rightLit, width, h);
        // The right bar starts after the left bar, the 6px of gutters (3px either side of the
        // slot) and the slot itself.
        _right.Margin = new Thickness(left + width + 6 + SlotWidth, 0, 0, 0);
        _slot.Width = SlotWidth;
        // The slot spans the cap-centre travel range plus 2px, so the cap line never leaves it.
        _slot.Height = Math.Max(0, h - _capHeight + 2);
        // Align the center of the 2px fader cap line with the 4px slot center.
        _slot.Margin = new Thickness(left + width + 3, _capHeight / 2 - 1, 0, 0);
        _slot.CornerRadius = new CornerRadius(2);
        _slot.Background = ThreeStopGradient(Colors.Black, Color.FromArgb(255, 26, 26, 26), Colors.Black, true);
        _slot.BorderThickness = new Thickness(0.75);
        _slot.BorderBrush = ThreeStopGradient(Color.FromArgb(230, 0, 0, 0), Color.FromArgb(120, 128, 128, 128),
            Color.FromArgb(46, 255, 255, 255), true);
        // Ticks are rebuilt from scratch on every layout because their positions depend on the
        // size.
        _ticks.Children.Clear();
        // Scale marks live in their own Canvas layer.
        Color ink = ((SolidColorBrush)Application.Current.Resources["InkBrush"]).Color;
        // Marks go in the margin outside the bars and are skipped when that margin is 2px or less.
        if (left > 2)
        {
            // Scale marks: minor (0.45x), major (0.75x) every fifth
            // step, unity bold. Left side and right side.
            for (int i = 0; i <= 10; i++)
            {
                // i=0 is the bottom and i=10 the top. The y values run along the cap centre's
                // path: with capHeight 24 and travel 176, i=5 gives y = 12 + 0.5*176 = 100.
                double y = _capHeight / 2 + (1 - i / 10.0) * _travel;
                bool major = i % 5 == 0;
                double len = left * (major ? 0.75 : 0.45);
                // Alpha is 114 for major marks and 63 for minor ones, after the byte cast
                // truncates 114.75 and 63.75.
                Color c = Color.FromArgb((byte)(255 * (major ? 0.45 : 0.25)), ink.R, ink.G, ink.B);
                // Left marks end 1px before the left bar. The right marks mirror them, starting
                // 1px past the right bar at w - left.
                _ticks.Children.Add(Line(left - len - 1, y, left - 1, y, c, 0.75));
                _ticks.Children.Add(Line(w - left + 1, y, w - left + 1 + len, y, c, 0.75));
            }
            // Drawn only when FaderMath.UnityTick returns a value. That value is treated as a
            // normalized position, placed like the cap centre, and the line spans the whole
            // margin.
            if (FaderMath.UnityTick(_max) is { } unity)
            {
                double y = _capHeight / 2 + (1 - unity) * _travel;
                var col = Color.FromArgb(204, ink.R, ink.G, ink.B);
                _ticks.Children.Add(Line(0, y, left - 1, y, col, 1.25));
                _ticks.Children.Add(Line(w - left + 1, y, w, y, col, 1.25));
            }
        }
        // A width of w - 4 with a 2px left margin leaves 2px on each side, so the cap is centred.
        _cap.Width = Math.Max(0, w - SlotWidth);
        _cap.Height = _capHeight;
        // cap sits dead centered over the slot.
        _cap.Margin = new Thickness(2, 0, 0, 0);
        // The ladders were rebuilt with new sizes, so the saved levels must be clipped again and
        // the cap moved by the new travel.
        SetLevels(_l, _r);
        Refresh();
    }

    private static Microsoft.UI.Xaml.Shapes.Line Line(double x1, double y1, double x2, double y2, Color c, double t) =>
        new() { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = new SolidColorBrush(c), StrokeThickness = t };

    private static void Ladder(Grid bar, Microsoft.UI.Xaml.Controls.Canvas lit, double w, double h)
    {
        bar.Width = w;
        bar.Height = h;
        bar.Children.Clear();
        lit.Children.Clear();
        var dim = new Microsoft.UI.Xaml.Controls.Canvas();
        // Dim segments form the unlit ladder; the lit canvas holds the
        // full-colour segments plus a highlight strip per tier.
        int n = Math.Max(1, (int)(h / SegmentPitch));
        double segPitch = h / n;
        double inset = Math.Min(1, segPitch * 0.3);
        for (int i = 0; i < n; i++)
        {
            // Colour follows each segment's centre as a fraction from the bottom. With n=28, i=16
            // (0.589) is green, i=17 (0.625) is amber and i=24 (0.875) is red.
            double frac = (i + 0.5) / n;
            Color col = frac >= 0.85f ? Color.FromArgb(255, 255, 59, 48)   // red
                      : frac >= 0.60f ? Color.FromArgb(255, 255, 204, 0)    // amber
                      : Color.FromArgb(255, 52, 199, 89);                   // green
            // Segments are counted from the bottom. The inset is split half above and half below
            // each segment, leaving a dark gap between them.
            double segY = h - (i + 1) * segPitch + inset / 2;
            double segH = Math.Max(0.5, segPitch - inset);
            var dimSegment = new Rectangle { Width = Math.Max(0, w - 1), Height = segH };
            // The unlit copy uses the same hue at alpha 36, so the dim ladder is visible where the
            // clip hides the lit one.
            dimSegment.Fill = new SolidColorBrush(Color.FromArgb(36, col.R, col.G, col.B));
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(dimSegment, 0.5);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(dimSegment, segY);
            dim.Children.Add(dimSegment);
            var live = new Rectangle { Width = Math.Max(0, w - 1), Height = segH };
            live.Fill = new SolidColorBrush(col);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(live, 0.5);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(live, segY);
            lit.Children.Add(live);
            // Highlight strip centred on each tier.
            var hi = new Rectangle
            {
                Width = Math.Max(0, (w - 1) * 0.4),
                Height = Math.Max(0.3, segH * 0.5),
            };
            hi.Fill = new SolidColorBrush(Color.FromArgb(89, 255, 255, 255));
            // The highlight covers the middle 40% of the segment width, with 30% left on each
            // side.
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(hi, 0.5 + (w - 1) * 0.3);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(hi, segY + segH * 0.25);
            lit.Children.Add(hi);
        }
        bar.Background = new SolidColorBrush(Color.FromArgb(255, 10, 10, 10));
        bar.CornerRadius = new CornerRadius(3);
        // The dim ladder goes under the lit one. The two shading rectangles are added after both
        // and ignore hit-testing.
        bar.Children.Add(dim);
        bar.Children.Add(lit);
        // Glass cylinder shading and a top shadow, as gradient-filled
        // Rectangles.
        bar.Children.Add(new Rectangle
        {
            IsHitTestVisible = false,
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(140, 0, 0, 0), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(71, 255, 255, 255), Offset = 0.28 },
                    new GradientStop { Color = Color.FromArgb(13, 255, 255, 255), Offset = 0.45 },
                    new GradientStop { Color = Color.FromArgb(0, 0, 0, 0), Offset = 0.6 },
                    new GradientStop { Color = Color.FromArgb(153, 0, 0, 0), Offset = 1 },
                },
            },
        });
        bar.Children.Add(new Rectangle
        {
            IsHitTestVisible = false,
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 0.08),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(115, 0, 0, 0), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(0, 0, 0, 0), Offset = 1 },
                },
            },
        });
    }

    // ---- the cap: cached geometry, transform-translated --------------

    private void BuildCap()
    {
        // Body: a top-to-bottom barrel gradient of grey bands.
        var barrel = new[]
        {
            (0.0, 0.62), (0.05, 0.16), (0.40, 0.36), (0.46, 0.50),
            (0.54, 0.14), (0.90, 0.34), (0.95, 0.46), (1.0, 0.08),
        };
        var body = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1),
        };
        // Each luminance becomes a grey byte, for example 0.62*255 = 158.1, truncated to 158.
        foreach (var (o, lum) in barrel)
        {
            byte c = (byte)(lum * 255);
            body.GradientStops.Add(new GradientStop
            {
                Color = Color.FromArgb(255, c, c, c), Offset = o,
            });
        }
        // Halo rings with negative margins extend beyond the cap. The corner radius grows by the
        // same amount so each ring stays concentric, and alpha rises from 6 on the outermost ring
        // to 30 on the innermost.
        foreach (var (inset, alpha) in new[]
        {
            (-9.0, 6), (-7.0, 8), (-5.0, 11), (-3.5, 15), (-2.0, 22), (-1.0, 30),
        })
            _cap.Children.Add(new Border
            {
                Margin = new Thickness(inset),
                CornerRadius = new CornerRadius(3 - inset),
                Background = new SolidColorBrush(Color.FromArgb(
                    (byte)alpha, 255, 255, 255)),
                IsHitTestVisible = false,
            });
        // The body is itself a Grid so the shading and divot rectangles
        // layer inside its rounded corners.
        var face = new Grid
        {
            CornerRadius = new CornerRadius(3),
            Background = body,
        };
        // Side shading and divot lines that make the body read as 3D.
        face.Children.Add(new Rectangle
        {
            IsHitTestVisible = false,
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(115, 0, 0, 0), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(0, 0, 0, 0), Offset = 0.16 },
                    new GradientStop { Color = Color.FromArgb(0, 0, 0, 0), Offset = 0.84 },
                    new GradientStop { Color = Color.FromArgb(115, 0, 0, 0), Offset = 1 },
                },
            },
        });
        // The divots store their top fraction in Tag. The SizeChanged handler below turns it into
        // pixels.
        foreach (var top in new[] { 0.18, 0.30, 0.70, 0.82 })
            face.Children.Add(new Rectangle
            {
                Height = 0.5,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(2, 0, 2, 0),
                Fill = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)),
                IsHitTestVisible = false,
                Tag = top,
            });
        // Divot lines are Margin.Top-positioned (top fraction rides in
        // Tag), cheap + no transforms.
        face.Children.Add(_capLine);
        face.BorderThickness = new Thickness(0.75);
        face.BorderBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1),
            GradientStops =
            {
                new GradientStop { Color = Color.FromArgb(115, 255, 255, 255), Offset = 0 },
                new GradientStop { Color = Color.FromArgb(153, 0, 0, 0), Offset = 1 },
            },
        };
        // Only Rectangles whose Tag is a double (the divots) are repositioned. The side shading
        // and `_capLine` have no Tag and are skipped, for example a 24px face puts the 0.30 divot
        // at 7.2px.
        face.SizeChanged += (_, e) =>
        {
            foreach (var l in face.Children.OfType<Rectangle>())
                if (l.Tag is double f)
                    l.Margin = new Thickness(2, e.NewSize.Height * f, 2, 0);
        };
        // The face is added after the halos so it draws over them.
        _cap.Children.Add(face);
    }

    // ---- 3-stop gradient, horizontal or vertical ----------------------

    private static LinearGradientBrush ThreeStopGradient(Color a, Color b, Color c, bool horizontal) =>
        new()
        {
            StartPoint = horizontal ? new Point(0, 0.5) : new Point(0.5, 0),
            EndPoint = horizontal ? new Point(1, 0.5) : new Point(0.5, 1),
            GradientStops =
            {
                new GradientStop { Color = a, Offset = 0 },
                new GradientStop { Color = b, Offset = 0.5 },
                new GradientStop { Color = c, Offset = 1 },
            },
        };

    // ---- level + cap: clip for fill, transform for travel ------------

    /// <summary>Shows a 0..1 level per side (clipped band, no layout).</summary>
    public void SetLevels(float left, float right)
    {
        // The levels are stored before clipping, so calls made before sizing are still shown once
        // Relayout runs.
        _l = left;
        _r = right;
        Clip(_leftClip, _left, _l);
        Clip(_rightClip, _right, _r);
    }

    private static void Clip(RectangleGeometry clip, FrameworkElement bar, float level)
    {
        double h = bar.Height, w = bar.Width;
        // Width and Height stay NaN until Ladder sets them.
        if (double.IsNaN(h) || double.IsNaN(w)) return; // not sized yet
        // The level is clamped to 0..1 and fills from the bottom: h=100 and level 0.3 give a rect
        // at y=70 with height 30.
        double fill = Math.Clamp(level, 0f, 1f) * h;
        clip.Rect = new Rect(0, h - fill, w, fill);
    }

    /// <summary>
    /// Repositions the cap along the vertical scale — only the visual's
    /// transform changes (cheap, no layout pass).
    /// </summary>
    public void Refresh()
    {
        // The volume is read from the owner on every call, so external changes show up on the next
        // Refresh.
        float vol = _getVolume();
        double normal = FaderMath.Position(vol, _max);
        // Cap is anchored at the top; travel is (height - capHeight) px.
        _capMove.Y = (1 - normal) * _travel;
        // The cap line turns red whenever the volume read is zero or below.
        _capLine.Fill = new SolidColorBrush(vol <= 0 ? Color.FromArgb(255, 255, 69, 58) : Colors.White);
    }

    private void OnPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // The drag is measured from where it started, so a press anywhere on the control leaves
        // the volume unchanged until the pointer moves.
        _dragStart = FaderMath.Position(_getVolume(), _max);
        _dragY = e.GetCurrentPoint(this).Position.Y;
        // Capture keeps move events arriving while the pointer is outside the control.
        CapturePointer(e.Pointer);
    }

    private void OnMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_dragStart < 0) return;
        // Drag: pull up raises, position measured relative to grab.
        double dy = e.GetCurrentPoint(this).Position.Y - _dragY;
        if (Math.Abs(dy) < 1) return; // sub-pixel jitter never drags
        // Example: travel 176, start 0.5 and dy -44 give 0.5 + 0.25 = 0.75. The value is passed to
        // FaderMath.Volume without clamping.
        double normal = _dragStart - dy / _travel;
        _setVolume(FaderMath.Volume(normal, _max));
        // Refresh reads the volume back, so the cap shows the value the setter actually stored.
        Refresh();
    }
}
