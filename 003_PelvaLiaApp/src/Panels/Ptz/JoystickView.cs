using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.ViewModels.Ptz;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>
/// The Joystick tab: a round touchpad that drags within a bounded disk. The knob's offset from
/// the pad's center is sent as the move; the accent highlight shows while the pointer is
/// captured. Releasing the pointer snaps the knob back to center and ends the move.
/// </summary>
public sealed class JoystickView : UserControl
{
    /// <summary>Overall pad size in pixels. The drag range is half of this minus the knob radius.</summary>
    private const double Size = 120;

    /// <summary>Knob diameter in pixels.</summary>
    private const double Knob = 30;

    /// <summary>Builds the joystick and wires it to the shared pad view-model.</summary>
    public JoystickView(PtzPadViewModel vm)
    {
        _vm = vm;

        var pad = new Ellipse
        {
            Width = Size,
            Height = Size,
            Fill = PtzUi.Res("RecessBrush"),
            Stroke = PtzUi.Res("SeparatorBrush"),
            StrokeThickness = 1,
        };
        _canvas.Children.Add(pad);
        _canvas.Children.Add(new Line { X1 = 8, X2 = Size - 8, Y1 = Size / 2, Y2 = Size / 2,
            Stroke = PtzUi.Res("SeparatorBrush"), StrokeThickness = 1 });
        _canvas.Children.Add(new Line { X1 = Size / 2, X2 = Size / 2, Y1 = 8, Y2 = Size - 8,
            Stroke = PtzUi.Res("SeparatorBrush"), StrokeThickness = 1 });
        AddChevron("\uE70E", Size / 2 - 6, 2);
        AddChevron("\uE70D", Size / 2 - 6, Size - 18);
        AddChevron("\uE76B", 2, Size / 2 - 8);
        AddChevron("\uE76C", Size - 16, Size / 2 - 8);

        _knob = new Ellipse
        {
            Width = Knob,
            Height = Knob,
            Fill = PtzUi.Res("ControlBrush"),
            Stroke = PtzUi.Res("InkSecondaryBrush"),
            StrokeThickness = 1,
        };
        _canvas.Children.Add(_knob);
        Center();

        Content = _canvas;
        Width = Size;
        Height = Size;
        ToolTipService.SetToolTip(this, PtzText.JoystickTip);

        _canvas.PointerPressed += OnPressed;
        _canvas.PointerMoved += OnMoved;
        _canvas.PointerReleased += OnReleased;
        // Losing capture or unloading also ends the move, so a move never outlives the drag.
        _canvas.PointerCaptureLost += (_, _) => End();
        Unloaded += (_, _) => End();
    }

    /// <summary>One direction chevron, dimmed so the knob stays the thing to look at.</summary>
    private void AddChevron(string glyph, double x, double y)
    {
        var icon = PtzUi.Icon(glyph, 11);
        icon.Opacity = .5;
        Canvas.SetLeft(icon, x);
        Canvas.SetTop(icon, y);
        _canvas.Children.Add(icon);
    }

    /// <summary>The knob back at its center, where release parks it.</summary>
    private void Center() => Place(0, 0);

    /// <summary>Puts the knob center at the centered, clamped offset.</summary>
    private void Place(double dx, double dy)
    {
        // Canvas places the knob by its top-left corner, so the radius is subtracted: offset (0,
        // 0) puts it at (45, 45).
        Canvas.SetLeft(_knob, Size / 2 - Knob / 2 + dx);
        Canvas.SetTop(_knob, Size / 2 - Knob / 2 + dy);
    }

    /// <summary>
    /// The pointer position as an offset from the pad's center, clamped to the disk.
    /// </summary>
    private (double X, double Y) Offset(PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(_canvas).Position;
        var dx = p.X - Size / 2;
        var dy = p.Y - Size / 2;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // 60 − 15 = 45 px, so the knob's edge stays within the pad.
        var limit = Size / 2 - Knob / 2;
        // At or inside the limit the offset is returned unscaled; this also covers dist = 0, which
        // is never divided by.
        if (!(dist > limit))
        {
            return (dx, dy);
        }
        // Projects onto the limit circle: pointer at (120, 60) gives (60, 0), clamped to (45, 0).
        return (dx / dist * limit, dy / dist * limit);
    }

    /// <summary>Captures the pointer and highlights the accent until release.</summary>
    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // If capture fails no drag starts, and later moves are ignored.
        if (!_canvas.CapturePointer(e.Pointer))
        {
            return;
        }
        _dragging = true;
        _knob.Fill = PtzUi.TryRes("ActionBrush") ?? _knob.Fill;
        Drag(e);
    }

    /// <summary>Follows the captured pointer.</summary>
    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        // Moves without a press, such as hovering, send nothing.
        if (_dragging)
        {
            Drag(e);
        }
    }

    /// <summary>Positions the knob and sends the clamped offset as a velocity.</summary>
    private void Drag(PointerRoutedEventArgs e)
    {
        var (dx, dy) = Offset(e);
        Place(dx, dy);
        // Sent in pixels, each axis within ±45, with Y growing downward.
        _vm.JoystickMove(dx, dy);
    }

    /// <summary>Releases the pointer and ends the move.</summary>
    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        // Releasing capture may also raise PointerCaptureLost, which calls End again; the
        // _dragging guard keeps JoystickEnd to one call.
        _canvas.ReleasePointerCapture(e.Pointer);
        End();
    }

    /// <summary>Snaps the knob back, clears the highlight, and stops the move once.</summary>
    private void End()
    {
        if (!_dragging)
        {
            return;
        }
        // Cleared before calling out, so a re-entrant End returns early.
        _dragging = false;
        _knob.Fill = PtzUi.Res("ControlBrush");
        Center();
        _vm.JoystickEnd();
    }

    private readonly PtzPadViewModel _vm;
    private readonly Canvas _canvas = new() { Width = Size, Height = Size };
    private readonly Ellipse _knob;
    private bool _dragging;
}
