/*
 * Collects open, unfilled figures as a start point plus a list of line, quadratic and cubic
 * segments, then converts them into a XAML PathGeometry in one pass. Move starts a figure and the
 * segment methods append to the most recent one, so Move must come first; each returns the builder
 * for chaining.
 */
using System.Numerics;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Audio;
using Windows.Foundation;
using Windows.UI;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// A minimal path builder in DIPs that produces a XAML path geometry.
/// </summary>
internal sealed class WirePath {
    /// <summary>
    /// Kind 0 is a line to a, 1 a quadratic with control a ending at b, 2 a cubic with controls a
    /// and b ending at c; unused points stay default.
    /// </summary>
    private readonly List<(Point start, List<(int kind, Point a, Point b, Point c)>)> _figures = new();

    public WirePath Move(Point p) { _figures.Add((p, new())); return this; }
    /// <summary>
    /// Appending through _figures[^1] throws when no figure has been started.
    /// </summary>
    public WirePath Line(Point to) { _figures[^1].Item2.Add((0, to, default, default)); return this; }
    public WirePath Quad(Point control, Point to) { _figures[^1].Item2.Add((1, control, to, default)); return this; }
    public WirePath Cubic(Point c1, Point c2, Point to) { _figures[^1].Item2.Add((2, c1, c2, to)); return this; }

    public PathGeometry Build() {
        var g = new PathGeometry();
        foreach (var (start, segs) in _figures) {
            // Figures stay open and unfilled, so the geometry only shows when stroked.
            var f = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
            foreach (var (kind, a, b, c) in segs)
                f.Segments.Add(kind switch {
                    0 => new LineSegment { Point = a },
                    1 => new QuadraticBezierSegment { Point1 = a, Point2 = b },
                    _ => new BezierSegment { Point1 = a, Point2 = b, Point3 = c },
                });
            g.Figures.Add(f);
        }
        return g;
    }
}
