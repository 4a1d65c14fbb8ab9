using System.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.ViewModels.Audio;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// The audio chain drawn as wires. One overlay canvas positions the cable
/// runs — each input's signal into its effect, each row's bundle down to
/// the one shared mix console, the console out to its output legs — from
/// the rendered geometry of the real elements.
///
/// The whole geometry is computed from live layout on demand and the
/// children are replaced in one synchronous pass, only when the measured
/// layout, the flow states or the theme changed.
/// </summary>
internal sealed class RoutingWireLayer : Canvas
{
    public const double WireWidth = 3.5;

    /// <summary>
    /// For example, four rows give 22 + 3 × 8 = 46. Zero or one row gives 22.
    /// </summary>
    public static double MixApproachLane(int rowCount) =>
        22 + Math.Max(0, rowCount - 1) * GatherLineGap;

    /// <summary>One row of the chain: the row itself, its input, its effect,
    /// its person node, and the live reads of its flow state and dimming.</summary>
    private sealed record RowEntry(
        FrameworkElement Row,
        FrameworkElement Input,
        FrameworkElement Fx,
        FrameworkElement Person,
        Func<RowFlowState> State,
        Func<bool> Dimmed);

    /// <summary>Clearance kept at a row's right edge: a row without an
    /// effect and person node ends its cable this far short of it, and the
    /// row's join starts there.</summary>
    public const double GatherGutter = 44;

    /// <summary>Vertical spacing between the stacked lanes of the joins.</summary>
    public const double GatherLineGap = 8;

    private FrameworkElement? _mixRow, _mixNode, _mixFx;
    private readonly List<RowEntry> _rows = new();
    /// <summary>Output legs from the console, kept apart from the input rows.</summary>
    private sealed record LegEntry(FrameworkElement Node, Func<RowFlowState> State);

    private readonly List<LegEntry> _legs = new();
    private Func<RowFlowState> _mixState = () => RowFlowState.Flowing;
    private string _drawn = "";

    public RoutingWireLayer()
    {
        IsHitTestVisible = false;
        // LayoutUpdated fires after every layout pass, including the one caused by replacing the
        // children here. The signature check in Refresh is what stops that from redrawing forever.
        LayoutUpdated += (_, _) => Refresh();
        // The cables draw theme-dependent tones — they must follow the
        // switch even when nothing about their geometry changed.
        ActualThemeChanged += (_, _) => { _drawn = ""; Refresh(); };
    }

    /// <summary>Drops every registered row, leg and mix element and clears
    /// the drawn cables.</summary>
    public void Reset()
    {
        _rows.Clear();
        _legs.Clear();
        _mixRow = _mixNode = _mixFx = null;
        // Clearing the signature makes re-registered rows redraw even if their geometry matches
        // what was drawn before.
        _drawn = "";
        Children.Clear();
    }

    /// <summary>
    /// Registration order sets each row's lane, drop column and stagger in the join. The new row
    /// reaches the screen on the next layout pass.
    /// </summary>
    public void AddRow(
        FrameworkElement row,
        FrameworkElement input,
        FrameworkElement fx,
        FrameworkElement person,
        Func<RowFlowState> state,
        Func<bool> dimmed) =>
        _rows.Add(new(row, input, fx, person, state, dimmed));

    public void SetMix(
        FrameworkElement mixRow,
        FrameworkElement mixNode,
        FrameworkElement? mixFx,
        Func<RowFlowState> state)
    {
        (_mixRow, _mixNode, _mixFx, _mixState) = (mixRow, mixNode, mixFx, state);
    }

    /// <summary>Adds a terminal route from the console to the given node.</summary>
    public void AddLeg(FrameworkElement node, Func<RowFlowState> state) =>
        _legs.Add(new(node, state));

    private Rect? Measure(FrameworkElement? e)
    {
        // An element with no size, or one outside a visual tree, measures as null and is left out
        // of the drawing and the signature.
        if (e is null || e.ActualWidth <= 0 || e.ActualHeight <= 0 ||
            e.XamlRoot is null || XamlRoot is null) return null;
        try
        {
            // TransformToVisual throws ArgumentException when the element is not in this canvas's
            // tree, so that case also measures as null.
            var o = e.TransformToVisual(this).TransformPoint(new Point(0, 0));
            return new Rect(o.X, o.Y, e.ActualWidth, e.ActualHeight);
        }
        catch (ArgumentException) { return null; }
    }

    public void Refresh()
    {
        // Build a signature of everything drawn; nothing is redrawn while
        // it matches the last one.
        var sb = new StringBuilder();
        var rowSpans = new List<(Rect row, Rect input, Rect? fx, Rect? person,
            RowFlowState state, bool dimmed)>();
        foreach (var e in _rows)
        {
            // A row whose row or input element is not measured gets neither a cable nor a join.
            if (Measure(e.Row) is not { } er || Measure(e.Input) is not { } ir) continue;
            var fx = Measure(e.Fx);
            var person = Measure(e.Person);
            var rowState = e.State();
            var rowDimmed = e.Dimmed();
            rowSpans.Add((er, ir, fx, person, rowState, rowDimmed));
            // Rectangles are rounded to whole pixels, so sub-pixel jitter (10.4 against 10.6) does
            // not count as a change unless it crosses a rounding boundary.
            Sig(sb, er); Sig(sb, ir); Sig(sb, fx); Sig(sb, person);
            sb.Append((int)rowState).Append(rowDimmed ? 'd' : 'n');
        }
        var mixRow = Measure(_mixRow);
        var mixNode = Measure(_mixNode);
        var mixFx = Measure(_mixFx);
        var mixState = _mixState();
        Sig(sb, mixRow); Sig(sb, mixNode); Sig(sb, mixFx);
        sb.Append((int)mixState);
        var legSpans = new List<(Rect rect, RowFlowState state)>();
        foreach (var leg in _legs)
        {
            if (Measure(leg.Node) is not { } rect) continue;
            var state = leg.State();
            legSpans.Add((rect, state));
            Sig(sb, rect); sb.Append((int)state);
        }
        sb.Append(ActualTheme);
        var sig = sb.ToString();
        // When the signature matches, the pass ends here. The redraw's own layout pass therefore
        // settles on the second call instead of looping.
        if (sig == _drawn) return;
        _drawn = sig;

        Children.Clear();

        if (mixNode is { } mn)
            DrawGather(rowSpans.Select(g => (
                join: g.person is { } p
                    ? new Point(p.Right, Mid(g.input))
                    : new Point(g.row.Right - GatherGutter, Mid(g.input)),
                state: g.state, dimmed: g.dimmed)).ToList(),
                new Point(mn.Right, mn.Top),
                mixRow is { } mr ? mr.Top : mn.Top,
                mn.Left);

        foreach (var (er, ir, fx, person, rowState, dimmed) in rowSpans)
        {
            var midY = Mid(ir);
            var path = new WirePath();
            // The segment across the effect node is left open, so the cable seems to pass behind
            // it. This needs both effect and person measured.
            if (fx is { } fxNode && person is { } personNode)
            {
                path.Move(new Point(ir.Right, midY)).Line(new Point(fxNode.Left, midY));
                path.Move(new Point(fxNode.Right, midY)).Line(new Point(personNode.Left, midY));
            }
            else path.Move(new Point(ir.Right, midY)).Line(new Point(er.Right - GatherGutter, midY));
            var cableOpacity = dimmed ? 0.22 : rowState == RowFlowState.Idle ? 0.45 : 0.85;
            Cable(path, rowState, cableOpacity);
        }

        if (mixNode is { } mix)
        {
            var trunkY = Mid(mix);
            var input = WireFlow(mixState);
            // Without an effect, the trunk ends 18 px past the console, and every output leg
            // starts from that point.
            var trunkEnd = mixFx is { } fxRect ? fxRect.Right : mix.Right + 18;
            var trunk = new WirePath().Move(new Point(mix.Right, trunkY))
                .Line(new Point(mixFx is { } fxNode ? fxNode.Left : trunkEnd, trunkY));
            Cable(trunk, input, input == RowFlowState.Idle ? 0.45 : 0.85);

            foreach (var (rect, state) in legSpans)
            {
                var y = Mid(rect);
                // The control points at 55% and 45% of the horizontal run give an S-curve that is
                // level at both ends. For example, a run from 100 to 300 puts them at x 210 and
                // 190.
                var rise = rect.Left - trunkEnd;
                var path = new WirePath()
                    .Move(new Point(trunkEnd, trunkY))
                    .Cubic(new Point(trunkEnd + rise * 0.55, trunkY),
                           new Point(trunkEnd + rise * 0.45, y),
                           new Point(rect.Left, y));
                var output = WireFlow(state);
                Cable(path, output, output == RowFlowState.Idle ? 0.6 : 1.0);
            }
        }
    }

    /// <summary>
    /// Quiet is drawn the same as Flowing on the trunk and the legs.
    /// </summary>
    private static RowFlowState WireFlow(RowFlowState s) =>
        s == RowFlowState.Quiet ? RowFlowState.Flowing : s;
    private static double Mid(Rect r) => r.Top + r.Height / 2;
    private static void Sig(StringBuilder sb, Rect? r)
    {
        if (r is { } v)
            sb.Append((int)Math.Round(v.X)).Append(',')
              .Append((int)Math.Round(v.Y)).Append(',')
              .Append((int)Math.Round(v.Width)).Append(',')
              .Append((int)Math.Round(v.Height)).Append(';');
        else sb.Append("-;");
    }

    /// <summary>Draws each row's join as its own lane: right from the join,
    /// down to a lane halfway between the lowest join and the console, left
    /// along that lane to its own column over the console, and down into
    /// the console. Corners are quarter curves of radius 9; joins whose
    /// route has no room for them are not drawn.</summary>
    private void DrawGather(
        List<(Point join, RowFlowState state, bool dimmed)> joins,
        Point inlet,
        double mixRowTop,
        double mixNodeLeading)
    {
        // The drop columns spread evenly across the console's top edge,
        // 22 px in from either side.
        var fanLeading = mixNodeLeading + 22;
        // A console narrower than 44 px would put trailing before leading. Clamping makes all
        // drops share one column.
        var fanTrailing = Math.Max(fanLeading, inlet.X - 22);
        var columns = Math.Max(1, joins.Count);
        // For example, a leading edge of 122, a trailing edge of 378 and five joins give a 64 px
        // pitch. A single join drops at the trailing column.
        var fanPitch = columns > 1 ? (fanTrailing - fanLeading) / (columns - 1) : 0;
        var staggerCap = 22.0;
        var lowestJoin = joins.Count <= 0 ? 0 : joins.Max(g => g.join.Y);
        var bundleTop = Math.Min(mixRowTop, inlet.Y);
        var laneY = (lowestJoin + bundleTop) / 2;
        var droop = Math.Max(0, joins.Count - 1) * GatherLineGap;

        for (var i = 0; i < joins.Count; i++)
        {
            var (j, joinState, jDimmed) = joins[i];
            // Each row steps 6 px further right to keep the risers apart. The step stops growing
            // at 22 px, so indices 4 and up share the same offset.
            var riseX = j.X + 14 + Math.Min(i * 6.0, staggerCap);
            // Lanes stack around laneY. Index 0 takes the lowest lane and each later row sits 8 px
            // higher, e.g. three joins give laneY+8, laneY, laneY-8.
            var stackedY = laneY + droop / 2 - i * GatherLineGap;
            var dropX = columns > 1 ? fanLeading + i * fanPitch : fanTrailing;
            // Both corners need 9 px of room: the join must sit more than 9 px above its lane, and
            // its rise column must be more than 9 px right of its drop column. Otherwise the join
            // is skipped, not squeezed.
            if (j.Y + 9 < stackedY && riseX > dropX + 9)
            {
                var run = new WirePath()
                    .Move(j)
                    .Line(new Point(riseX - 9, j.Y))
                    .Quad(new Point(riseX, j.Y), new Point(riseX, j.Y + 9))
                    .Line(new Point(riseX, stackedY - 9))
                    .Quad(new Point(riseX, stackedY), new Point(riseX - 9, stackedY))
                    .Line(new Point(dropX + 9, stackedY))
                    .Quad(new Point(dropX, stackedY), new Point(dropX, stackedY + 9))
                    .Line(new Point(dropX, inlet.Y));

                var alpha = jDimmed
                    ? 0.45
                    : joinState == RowFlowState.Idle ? 0.7 : 1.0;
                Cable(run, joinState, alpha);
            }
        }
    }

    /// <summary>One wire language for every signal path this renderer draws:
    /// a dashed, thinner cable for the idle state, otherwise a shadowed
    /// cable in the state's colour with a light rim.</summary>
    private void Cable(WirePath path, RowFlowState state, double opacity)
    {
        var light = ActualTheme == ElementTheme.Light;
        var armor = Kit.Flow(state);

        if (state == RowFlowState.Idle)
        {
            // 3.5 × 0.7 = 2.45 px. The idle cable has no rim.
            const double W = WireWidth * 0.7;
            Stroke(path, Shade(Colors.Black), W, light ? 0.12 : 0.30, 1, true);
            Stroke(path, armor, W, opacity * 0.85, 0, true);
            return;
        }

        // The shadow sits 1.5 px below the cable and the rim about 0.77 px above it.
        Stroke(path, Shade(Colors.Black), 4.5, light ? 0.20 : 0.40, 1.5, false);
        Stroke(path, armor, WireWidth, opacity, 0, false);
        Stroke(path, Shade(Colors.White), Math.Max(0.8, 0.77),
            light ? 0.50 : 0.28, -0.77, false);
    }

    /// <summary>A SolidColorBrush for one rim — always a fresh instance, never
    /// a shared one.</summary>
    private static SolidColorBrush Shade(Windows.UI.Color c)
        => new(c);

    private void Stroke(WirePath path, Brush brush, double thickness,
                        double opacity, double dy, bool dashed)
    {
        var stroke = new Path
        {
            Data = path.Build(),
            Stroke = brush,
            StrokeThickness = thickness,
            Opacity = opacity,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        };
        // Dash lengths are in stroke widths, so 4 / thickness keeps a
        // 4 px on / 4 px off rhythm at any width.
        if (dashed)
        {
            stroke.StrokeDashArray = new DoubleCollection { 4 / thickness, 4 / thickness };
            stroke.StrokeDashCap = PenLineCap.Round;
        }
        if (dy != 0) stroke.RenderTransform = new TranslateTransform { Y = dy };
        Children.Add(stroke);
    }
}
