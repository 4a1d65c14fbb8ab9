/*
 * Builds a small rotary volume control in code and keeps it in step with a volume knob view model.
 * A press captures the pointer and records its start Y. Moves while in contact send the vertical
 * offset from that start to the view model and redraw. Release ends the drag, and a double-tap
 * goes to the view model and redraws. Refresh reads colour, fraction and notch angle from the view
 * model and rebuilds the arc geometry each time.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.ViewModels.Audio;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace PelvaLia.App.Panels.Audio;

/// <summary>The Faders-tab volume knob, 32×32: a ring arc (success/warning/live colour, over a track ring) plus a 20 px disc whose notch rotates. Dragging up / down adjusts; a double-tap is passed to the view model.</summary>
internal sealed class VolumeKnobView : UserControl
{
    /// <summary>
    /// Stroke is both the ring thickness and the inset that keeps the ring and arc inside the
    /// 32-unit box.
    /// </summary>
    public const double Size = 32, Stroke = 3, NotchWidth = 2, NotchHeight = 6;
    private readonly VolumeKnobViewModel _vm;
    private readonly Ellipse _track, _disc;
    private readonly Path _arc;
    private readonly Rectangle _notch;
    private readonly RotateTransform _rotate;
    /// <summary>
    /// DragTo gets the offset from this Y, so dragging downward passes a positive value.
    /// </summary>
    private double _startY;

    public VolumeKnobView(VolumeKnobViewModel vm)
    {
        // A transparent rather than null background makes the whole square hit-testable for
        // pointer events.
        _vm = vm; Width = Height = Size; Background = new SolidColorBrush(Colors.Transparent);
        var root = new Grid { Width = Size, Height = Size, Background = null };
        _track = new Ellipse { Width = Size - Stroke, Height = Size - Stroke, Stroke = Kit.B("InkTertiaryBrush"), StrokeThickness = Stroke, Opacity = 0.5 };
        _disc = new Ellipse { Width = Size - 6 * 2, Height = Size - 6 * 2, Fill = Kit.B("RaisedBrush") };
        _arc = new Path { StrokeThickness = Stroke, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // A y origin of 8/6 puts the pivot 8 units below the notch top: margin 8 + 8 = 16, the box
        // centre, so the notch turns about the knob's middle.
        _notch = new Rectangle { Width = NotchWidth, Height = NotchHeight, RadiusX = 1, RadiusY = 1, Fill = Kit.B("InkBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 8, 0, 0), RenderTransformOrigin = new(0.5, 8d / NotchHeight), RenderTransform = _rotate = new RotateTransform() };
        var arcHost = new Canvas { Width = Size, Height = Size }; arcHost.Children.Add(_arc);
        // Child order sets stacking: the track, then the arc, then the disc over both, then the
        // notch on top.
        root.Children.Add(_track); root.Children.Add(arcHost); root.Children.Add(_disc); root.Children.Add(_notch);
        Content = root;
        Kit.Tip(this, vm.Tooltip);
        PointerPressed += (_, e) => { CapturePointer(e.Pointer); _startY = e.GetCurrentPoint(this).Position.Y; _vm.BeginDrag(); e.Handled = true; };
        PointerMoved += (_, e) => { if (!e.Pointer.IsInContact) return; _vm.DragTo(e.GetCurrentPoint(this).Position.Y - _startY); Refresh(); e.Handled = true; };
        PointerReleased += (_, e) => { ReleasePointerCapture(e.Pointer); _vm.EndDrag(); e.Handled = true; };
        DoubleTapped += (_, e) => { _vm.DoubleClick(); Refresh(); e.Handled = true; };
        Refresh();
    }

    public void Refresh()
    {
        var brush = Kit.B(_vm.ArcColor switch { KnobArcColor.Warning => "WarningBrush", KnobArcColor.Live => "LiveBrush", _ => "SuccessBrush" });
        _arc.Stroke = brush;
        _track.Stroke = Kit.B(_vm.RingIsRed ? "LiveBrush" : "InkTertiaryBrush");
        var f = Math.Clamp(_vm.Fraction, 0f, 1f);
        // Near zero no arc is drawn, but the notch angle is still applied before returning.
        if (f <= 0.001f) { _arc.Data = null; _rotate.Angle = _vm.NotchAngle; return; }
        // The arc starts at the top of the ring and runs clockwise.
        var sweep = Math.Min(f, 0.9999) * 2 * Math.PI; // clockwise from start
        var r = Size / 2 - Stroke / 2;                 // 14.5
        var start = new Windows.Foundation.Point(Size / 2, Stroke / 2);
        // For example, f = 0.25 gives sweep π/2 and end (30.5, 16), the right side of the ring.
        var end = new Windows.Foundation.Point(Size / 2 + r * Math.Sin(sweep), Size / 2 - r * Math.Cos(sweep));
        var fig = new PathFigure { StartPoint = start, IsClosed = false };
        // Two arcs of radius r join the points, so past half a turn the large one is chosen.
        fig.Segments.Add(new ArcSegment { Point = end, Size = new(r, r), SweepDirection = SweepDirection.Clockwise, IsLargeArc = f > 0.5f });
        var geo = new PathGeometry(); geo.Figures.Add(fig);
        _arc.Data = geo;
        _rotate.Angle = _vm.NotchAngle;
    }
}
