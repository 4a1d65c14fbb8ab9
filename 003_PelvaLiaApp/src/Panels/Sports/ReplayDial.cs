/*
 * Draws a round replay control and turns pointer input on it into calls on SportsReplayViewModel.
 * Refresh copies the view model's playing, paused and remaining state into the glyph, tooltip,
 * ring and opacity, and the handlers call it after acting. When nothing plays, a press starts a
 * one-shot hold timer; if it fires while the pointer is still down, it loads the newest paused
 * replay and marks the press as held. Moves during playback scrub through TurnDial, and release
 * uses the flags set by press and moves to choose a pause toggle, a replay start or nothing.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using PelvaLia.App.Panels.Recording;
using PelvaLia.App.Platform;
using PelvaLia.Core.ViewModels.Sports;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// The replay playhead as a dial: a ring showing how much of the replay remains,
/// around a play/pause glyph. A quick click starts or pauses the replay, a long
/// press loads the newest paused replay, and turning around the ring scrubs.
/// </summary>
internal sealed class ReplayDial : UserControl
{
    /// <summary>
    /// Size is the dial's width and height, and its half, 33, is the centre used by the geometry
    /// below; Ring is the stroke width of both track and arc.
    /// </summary>
    private const double Size = 66;
    private const double Ring = 5;

    private readonly SportsReplayViewModel _vm;
    private readonly Grid _root;
    private readonly Ellipse _track;
    private readonly Path _remaining;
    private readonly FontIcon _glyph;
    private readonly DispatcherQueueTimer _hold;

    private double _lastDegrees;
    /// <summary>
    /// These flags last one press: _down while the pointer is captured, _turned once a move
    /// scrubbed, _held once the hold timer loaded a replay, and _inMiddle when the press began near
    /// the centre.
    /// </summary>
    private bool _down, _turned, _held, _inMiddle;

    public ReplayDial(SportsReplayViewModel vm)
    {
        _root = new Grid { Width = Size, Height = Size, Background = new SolidColorBrush(Colors.Transparent) };
        _track = new Ellipse { Width = Size, Height = Size, StrokeThickness = Ring };
        _remaining = new Path { StrokeThickness = Ring, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        _glyph = new FontIcon { FontFamily = (FontFamily)Application.Current.Resources["IconFont"], FontSize = 22 };
        _vm = vm;
        _track.Stroke = RecordingUi.Brush("SeparatorBrush");
        _remaining.Stroke = RecordingUi.Brush("BrandGreenBrush");
        _glyph.Foreground = RecordingUi.Brush("InkBrush");

        _root.Children.Add(_track);
        _root.Children.Add(_remaining);
        _root.Children.Add(_glyph);
        Content = _root;

        _hold = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _hold.IsRepeating = false;
        _hold.Tick += (_, _) =>
        {
            _hold.Stop();
            if (_down && !_vm.IsPlaying)
            {
                _held = true;
                _vm.LoadLatestPausedAsync();
            }
        };

        ToolTipService.SetToolTip(this, _vm.IsPlaying ? _vm.DialHelp : _vm.DialIdleHelp);
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += OnReleased;
        PointerCanceled += (_, _) => Reset();
        Refresh();
    }

    public void Refresh()
    {
        var playing = _vm.IsPlaying;
        _glyph.Glyph = playing ? (_vm.IsPaused ? "\uE768" : "\uE769") : "\uE768";
        ToolTipService.SetToolTip(this, playing ? _vm.DialHelp : _vm.DialIdleHelp);
        DrawRing(playing ? _vm.RingRemaining : 1);
        Opacity = _vm.CanReplay || playing ? 1 : 0.5;
    }

    private void DrawRing(double share)
    {
        // Capped below 1 because an arc ending on its own start point draws nothing, so a full
        // share still shows a near-full ring.
        share = Math.Clamp(share, 0, 0.9999);
        const double centre = 33, radius = 30.5;
        // The arc starts at the top (−π/2) and runs clockwise on screen; share 0.25 gives angle 0
        // and an end point of (63.5, 33), the right edge.
        var angle = -Math.PI / 2 + (share * 2 * Math.PI);

        var figure = new PathFigure { StartPoint = new Windows.Foundation.Point(centre, centre - radius), IsClosed = false };
        if (share > 0.001)
        {
            // IsLargeArc picks the longer of the two possible arcs once more than half remains.
            figure.Segments.Add(new ArcSegment
            {
                Point = new Windows.Foundation.Point(centre + (radius * Math.Cos(angle)), centre + (radius * Math.Sin(angle))),
                Size = new Windows.Foundation.Size(radius, radius),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = share > 0.5,
            });
        }
        _remaining.Data = new PathGeometry { Figures = { figure } };
    }

    private double Degrees(PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_root).Position;
        // With screen Y pointing down, Atan2 gives 0 at the right, 90 at the bottom and ±180 at
        // the left.
        return Math.Atan2(point.Y - 33, point.X - 33) * 180 / Math.PI;
    }

    private bool InMiddle(PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_root).Position;
        return Math.Sqrt(Math.Pow(point.X - 33, 2) + Math.Pow(point.Y - 33, 2)) < 18.48;
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        CapturePointer(e.Pointer);
        _down = true;
        _turned = false;
        _held = false;
        _inMiddle = InMiddle(e);
        _lastDegrees = Degrees(e);
        if (!_vm.IsPlaying)
        {
            // The hold only runs when nothing plays, since a long press acts only in that state.
            _hold.Interval = TimeSpan.FromMilliseconds(NativeMethods.GetDoubleClickTime());
            _hold.Start();
        }
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        // Scrubbing needs a playing replay and a press that began on the ring rather than inside
        // the 18.48 radius.
        if (!_down || !_vm.IsPlaying || _inMiddle) return;
        var degrees = Degrees(e);
        // Changes under half a degree are dropped, so jitter does not set _turned and swallow the
        // click.
        if (Math.Abs(degrees - _lastDegrees) < 0.5) return;
        _turned = true;
        _vm.TurnDial(_lastDegrees, degrees);
        _lastDegrees = degrees;
        Refresh();
    }

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        var wasDown = _down;
        _hold.Stop();
        ReleasePointerCapture(e.Pointer);
        _down = false;
        // A release without a matching press, or after the hold already loaded a replay, only
        // redraws.
        if (!wasDown || _held) { Refresh(); return; }

        if (_vm.IsPlaying)
        {
            // A press that scrubbed does not also count as a click.
            if (!_turned) _vm.TogglePause();
        }
        else if (_vm.CanReplay)
        {
            _vm.ReplayStartAsync();
        }
        Refresh();
    }

    private void Reset()
    {
        // After a cancel, _down is cleared, so a later tick or release does nothing.
        _hold.Stop();
        _down = false;
    }
}
