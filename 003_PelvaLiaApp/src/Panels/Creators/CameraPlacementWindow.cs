/*
 * Draws a top-down studio plan on a canvas from a CameraPlacementViewModel and lets the user drag
 * the presenter and placed cameras to new positions in meters. Draw() and Side() each clear and
 * rebuild their whole panel, so every change redraws from scratch. Pointer positions go through
 * ToMeters into the view model. Its Changed event triggers Draw(), while the side panel is rebuilt
 * only by explicit Side() calls. Plan coordinates are meters with x to the right and y upward from
 * the PC.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Sports;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Creators;
using PelvaLia.Core.ViewModels.Overlays;
using Windows.UI;

namespace PelvaLia.App.Panels.Creators;

/// A top-down plan of the studio: one meter per square, the PC in the middle,
/// and the presenter and every camera drawn where they really are. The point of a
/// dot is the direction it looks, so a value never has to be guessed from a number.
public sealed class CameraPlacementWindow : Window
{
    private readonly CameraPlacementViewModel _vm;
    private readonly Canvas _plan = new() { Background = new SolidColorBrush(Color.FromArgb(255, 24, 24, 28)) };
    private readonly StackPanel _side = Kit.VStack(10);
    /// <summary>
    /// Kept within 16–90 by both the mouse wheel and the zoom slider. ToScreen, ToMeters and the
    /// grid spacing all use it.
    /// </summary>
    private double _scale = 48;        // pixels per meter
    /// <summary>
    /// Holds "presenter" or a camera source name while a drag is active, and null otherwise. OnMove
    /// ignores moves while it is null.
    /// </summary>
    private string? _dragging;

    public CameraPlacementWindow(Studio studio)
    {
        _vm = new CameraPlacementViewModel(studio);
        Title = L10n.Get("Camera Placement");

        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });

        var planBorder = new Border { Child = _plan, CornerRadius = new CornerRadius(6) };
        grid.Children.Add(Kit.VStack(6,
            Kit.Caption(L10n.Get("Drag to place. The arrow is where it points. 1 square = 1 meter."), 11, .7),
            planBorder));
        _plan.Height = 520;

        var scroll = new ScrollViewer { Content = _side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);

        Content = grid;

        // Draw depends on ActualWidth and ActualHeight, so the plan must be redrawn whenever the
        // canvas is resized.
        _plan.SizeChanged += (_, _) => Draw();
        _plan.PointerMoved += OnMove;
        // Rebuilds the side panel after a drag so the cue and sliders show the final position.
        _plan.PointerReleased += (_, _) => { _dragging = null; Side(); };
        _plan.PointerWheelChanged += (_, e) =>
        {
            // One standard wheel notch (delta 120) changes the scale by 2 pixels per meter, for
            // example 48 + 120/60 = 50.
            _scale = Math.Clamp(_scale + e.GetCurrentPoint(_plan).Properties.MouseWheelDelta / 60.0, 16, 90);
            Draw();
        };
        // Only the plan listens here. Slider edits therefore redraw the plan without rebuilding
        // the side panel, which keeps the slider being dragged in place.
        _vm.Changed += Draw;

        AppWindow.Resize(new Windows.Graphics.SizeInt32(1000, 640));
        Draw();
        Side();
    }

    /// Where the PC sits on the plan — the middle, just above the bottom edge.
    private Windows.Foundation.Point Origin => new(_plan.ActualWidth / 2, _plan.ActualHeight - 30);

    /// <summary>
    /// Screen y grows downward, so meters y is subtracted. At scale 48, the point (1, 2) lands 48
    /// px right of and 96 px above Origin.
    /// </summary>
    private Windows.Foundation.Point ToScreen(double x, double y)
        => new(Origin.X + x * _scale, Origin.Y - y * _scale);

    /// <summary>
    /// The exact inverse of ToScreen, turning a canvas point back into meters.
    /// </summary>
    private (double x, double y) ToMeters(Windows.Foundation.Point p)
        => ((p.X - Origin.X) / _scale, (Origin.Y - p.Y) / _scale);

    private void OnMove(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_dragging is null) return;
        // Ends the drag if the button was released where no release event reached this window, so
        // a later hover cannot move a marker.
        if (!e.Pointer.IsInContact) { _dragging = null; Side(); return; }
        var (x, y) = ToMeters(e.GetCurrentPoint(_plan).Position);
        // Any key other than "presenter" is treated as a camera source name.
        if (_dragging == "presenter") _vm.MovePresenter(x, y);
        else _vm.Place(_dragging, x, y);
    }

    private void Draw()
    {
        _plan.Children.Clear();
        // Before the first layout the width is 0, so there is nothing to measure. The canvas is
        // still cleared first.
        if (_plan.ActualWidth <= 0) return;

        if (!_vm.Unlocked)
        {
            var note = Kit.Label(_vm.LockedText, 14, true);
            Canvas.SetLeft(note, 20); Canvas.SetTop(note, 20);
            _plan.Children.Add(note);
            return;
        }

        var grid = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
        // Starting at Origin.X % _scale puts a grid line through the PC. With width 600 and scale
        // 48, lines fall at 12, 60 and so on up to 300.
        for (var x = Origin.X % _scale; x < _plan.ActualWidth; x += _scale)
            _plan.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = _plan.ActualHeight, Stroke = grid, StrokeThickness = 1 });
        for (var y = Origin.Y % _scale; y < _plan.ActualHeight; y += _scale)
            _plan.Children.Add(new Line { X1 = 0, Y1 = y, X2 = _plan.ActualWidth, Y2 = y, Stroke = grid, StrokeThickness = 1 });

        var pc = Label(L10n.Get("PC"), Origin, Color.FromArgb(255, 160, 160, 170));
        _plan.Children.Add(pc);

        var p = _vm.Presenter;
        Marker("presenter", L10n.Get("Presenter"), p.X, p.Y, p.FacingDegrees,
            Color.FromArgb(255, 255, 196, 0), "");
        // Cameras without a placement are not drawn. PTZ cameras are shown in cyan and the others
        // in violet.
        foreach (var cam in _vm.Cameras)
            if (cam.Placement is { } k)
                Marker(cam.SourceName, cam.Label, k.X, k.Y, k.FacingDegrees,
                    k.IsPtz ? Color.FromArgb(255, 80, 200, 255) : Color.FromArgb(255, 170, 120, 255), _vm.Cue(k));
    }

    private Microsoft.UI.Xaml.Controls.TextBlock Label(string text, Windows.Foundation.Point at, Color color)
    {
        var t = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = new SolidColorBrush(color),
        };
        // Places the text just below and slightly left of the given point.
        Canvas.SetLeft(t, at.X - 8); Canvas.SetTop(t, at.Y + 4);
        return t;
    }

    private void Marker(string key, string title, double x, double y, double facing, Color color, string cue)
    {
        var at = ToScreen(x, y);
        // Facing is measured clockwise from plan-up. Sin gives the x offset and cos the upward
        // offset, so 0° points up and 90° points right. The heading line is 26 px long.
        var rad = facing * Math.PI / 180.0;
        var nose = new Windows.Foundation.Point(at.X + Math.Sin(rad) * 26, at.Y - Math.Cos(rad) * 26);
        _plan.Children.Add(new Line { X1 = at.X, Y1 = at.Y, X2 = nose.X, Y2 = nose.Y, Stroke = new SolidColorBrush(color), StrokeThickness = 3 });

        // The selected marker gets a thick white outline.
        var selected = _vm.Selected == key;
        var dot = new Ellipse
        {
            Width = 18, Height = 18,
            Fill = new SolidColorBrush(color),
            Stroke = new SolidColorBrush(selected ? Colors.White : Color.FromArgb(120, 0, 0, 0)),
            StrokeThickness = selected ? 3 : 1,
        };
        Canvas.SetLeft(dot, at.X - 9); Canvas.SetTop(dot, at.Y - 9);
        // Capturing the pointer keeps move and release events coming to this dot even when the
        // cursor leaves it during a fast drag.
        dot.PointerPressed += (_, e) => { _dragging = key; _vm.Selected = key; dot.CapturePointer(e.Pointer); e.Handled = true; Side(); };
        dot.PointerMoved += OnMove;
        // Redraws so the selection outline is shown, then refreshes the panel.
        dot.PointerReleased += (_, e) => { _dragging = null; dot.ReleasePointerCapture(e.Pointer); Draw(); Side(); };
        _plan.Children.Add(dot);

        var tag = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = cue.Length > 0 ? $"{title}\n{cue}" : title,
            FontSize = 11,
            Foreground = new SolidColorBrush(Colors.White),
        };
        Canvas.SetLeft(tag, at.X + 12); Canvas.SetTop(tag, at.Y - 8);
        _plan.Children.Add(tag);
    }

    private void Side()
    {
        _side.Children.Clear();
        if (!_vm.Unlocked) return;

        // The zoom slider shows no value text.
        _side.Children.Add(Kit.SliderRow(L10n.Get("Zoom"), 16, 90, 1, _scale, v => { _scale = v; Draw(); }, v => ""));

        if (_vm.Selected == "presenter")
        {
            var p = _vm.Presenter;
            _side.Children.Add(Kit.Label(L10n.Get("Presenter"), 13, true));
            _side.Children.Add(Kit.Caption(L10n.Get("Every glance cue is measured from here."), 11, .7));
            _side.Children.Add(Kit.SliderRow(L10n.Get("Facing"), 0, 359, 1, p.FacingDegrees,
                v => _vm.Presenter = _vm.Presenter with { FacingDegrees = v }, v => $"{v:0}°"));
            _side.Children.Add(Kit.SliderRow(L10n.Get("Eye height"), 0.5, 3.0, 0.05, p.EyeHeight,
                v => _vm.Presenter = _vm.Presenter with { EyeHeight = v }, v => $"{v:0.00} m"));
        }
        else if (_vm.Cameras.FirstOrDefault(c => c.SourceName == _vm.Selected && c.Placement is not null) is { Placement: { } placement } cam)
        {
            var name = cam.SourceName;
            _side.Children.Add(Kit.Label(cam.Label, 13, true));
            if (cam.Label != name)
                _side.Children.Add(Kit.Caption(name, 11, .7));
            if (!cam.IsConnected)
                _side.Children.Add(Kit.Caption(L10n.Get("Not connected right now — the placement is kept."), 11, .7));
            _side.Children.Add(Kit.Label(_vm.Cue(placement), 12));

            _side.Children.Add(Kit.SliderRow(L10n.Get("Points"), 0, 359, 1, placement.FacingDegrees,
                v => _vm.Update(name, c => c with { FacingDegrees = v }), v => $"{v:0}°"));
            _side.Children.Add(Kit.SliderRow(L10n.Get("Height"), 0, 6.0, 0.05, placement.Height,
                v => _vm.Update(name, c => c with { Height = v }), v => $"{v:0.00} m"));
            _side.Children.Add(Kit.Check(L10n.Get("PTZ — this is its home direction"), placement.IsPtz,
                on => _vm.Update(name, c => c with { IsPtz = on })));
            _side.Children.Add(Kit.Row(L10n.Get("Cue"),
                Kit.Field(L10n.Get("e.g. the balcony"), placement.CustomCue,
                    t => _vm.Update(name, c => c with { CustomCue = t }), width: 160), labelWidth: 50));
            // Rebuilds the panel right away because the removed camera's controls no longer apply.
            _side.Children.Add(Kit.TextButton(L10n.Get("Take Off the Plan"), () => { _vm.Remove(name); Side(); }));
        }
        else
        {
            _side.Children.Add(Kit.Caption(L10n.Get("Select a camera or the presenter."), 11, .7));
        }

        // Taken once so the count check and the pill loop see the same list.
        var unplaced = _vm.Unplaced.ToList();
        _side.Children.Add(Kit.Divider());
        _side.Children.Add(Kit.Label(L10n.Get("Not on the plan"), 12, true));
        if (unplaced.Count == 0)
            _side.Children.Add(Kit.Caption(L10n.Get("Every camera is on the plan."), 11, .7));
        else
            _side.Children.Add(Kit.Caption(L10n.Get("Press one to drop it near the PC, then drag it into place."), 11, .7));

        var flow = SportsUi.Flow();
        foreach (var cam in unplaced)
            flow.Children.Add(SportsUi.Pill(cam.Label, () => { _vm.PlaceNearOrigin(cam.SourceName); Side(); }));
        _side.Children.Add(flow);

        // Redraws too, so the selection outline moves to the presenter.
        _side.Children.Add(SportsUi.Pill(L10n.Get("Presenter"), () => { _vm.Selected = "presenter"; Draw(); Side(); }));
    }
}
