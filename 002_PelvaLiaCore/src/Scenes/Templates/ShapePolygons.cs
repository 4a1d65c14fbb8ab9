/*
 * Builds closed outlines, as lists of points, for each camera shape kind, fitted to a frame
 * rectangle. Points first narrows the frame through Basis and then picks a generator by kind.
 * Curved outlines are approximated by sampling arcs, superellipses or cubic Béziers at fixed step
 * counts. Outset grows the frame on every side before calling Points, so the same shape is rebuilt
 * larger rather than offset.
 */
using Comp = PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Scenes.Templates;

/// <summary>
/// Generates polygon paths for each <see cref="CameraShapeKind"/>, laid out within the given frame.
/// </summary>
public static class ShapePolygons
{
    /// <summary>
    /// Cubic appends this many samples for each Bézier segment, not counting the segment's start
    /// point.
    /// </summary>
    private const int CurveSteps = 24;

    /// <summary>Returns the centred square inside <paramref name="frame"/> when <paramref name="shape"/> keeps its proportions, otherwise the frame itself.</summary>
    public static Comp.RectD Basis(CameraShape shape, Comp.RectD frame)
    {
        if (!shape.KeepsProportions) return frame;
        // For example, a 200×100 frame at the origin gives s = 100 and the square (50, 0, 100,
        // 100).
        double s = Math.Min(frame.Width, frame.Height);
        return new Comp.RectD(frame.MidX - s / 2, frame.MidY - s / 2, s, s);
    }

    public static List<Comp.PointD> Points(CameraShape shape, Comp.RectD frame)
    {
        var r = Basis(shape, frame);
        return shape.Kind switch
        {
            CameraShapeKind.Rectangle => Rect(r),
            CameraShapeKind.Rounded => RoundedRect(r, Math.Max(8, Math.Min(r.Width, r.Height) * 0.08)),
            CameraShapeKind.Capsule => RoundedRect(r, Math.Min(r.Width, r.Height) / 2),
            CameraShapeKind.Circle => Ellipse(r),
            CameraShapeKind.Squircle => Squircle(r),
            CameraShapeKind.Star => Star(r, shape.Points),
            CameraShapeKind.Hexagon => Regular(r, 6),
            CameraShapeKind.Diamond => [new(r.MidX, r.MinY), new(r.MaxX, r.MidY), new(r.MidX, r.MaxY), new(r.MinX, r.MidY)],
            CameraShapeKind.Heart => Heart(r),
            CameraShapeKind.Arch => Arch(r),
            _ => Shield(r), // CameraShapeKind.Shield
        };
    }

    public static List<Comp.PointD> Rect(Comp.RectD r) =>
        [new(r.MinX, r.MinY), new(r.MaxX, r.MinY), new(r.MaxX, r.MaxY), new(r.MinX, r.MaxY)];

    public static List<Comp.PointD> RoundedRect(Comp.RectD r, double radius)
    {
        // Capping at half the shorter side keeps the four corner centres from crossing each other.
        radius = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
        var pts = new List<Comp.PointD>();
        // Each call appends 9 points that span a quarter turn, both ends included. The straight
        // edges come only from the gap between one corner's last point and the next corner's
        // first.
        void Corner(double cx, double cy, double from)
        {
            const int steps = 8;
            for (int i = 0; i <= steps; i++)
            {
                double a = from + i * (Math.PI / 2) / steps;
                pts.Add(new Comp.PointD(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a)));
            }
        }
        // The corners run top-right, bottom-right, bottom-left, top-left, and the angles keep
        // rising from one to the next, so the arcs chain into a single loop.
        Corner(r.MaxX - radius, r.MinY + radius, -Math.PI / 2);
        Corner(r.MaxX - radius, r.MaxY - radius, 0);
        Corner(r.MinX + radius, r.MaxY - radius, Math.PI / 2);
        Corner(r.MinX + radius, r.MinY + radius, Math.PI);
        return pts;
    }

    private static List<Comp.PointD> Ellipse(Comp.RectD r)
    {
        // The loop stops before i = n, so the start point is not repeated.
        const int n = 96;
        var pts = new List<Comp.PointD>();
        for (int i = 0; i < n; i++)
        {
            double a = i * 2 * Math.PI / n;
            pts.Add(new Comp.PointD(r.MidX + r.Width / 2 * Math.Cos(a), r.MidY + r.Height / 2 * Math.Sin(a)));
        }
        return pts;
    }

    /// <summary>Rounded-square ("squircle") via a superellipse n≈5 curve.</summary>
    private static List<Comp.PointD> Squircle(Comp.RectD r)
    {
        const int n = 160;
        // The superellipse |x|^5 + |y|^5 = 1 is sampled as sign(cos)·|cos|^(2/5). The small
        // exponent pushes the points toward the corners, and Math.Sign keeps each point in its
        // quadrant.
        const double exp = 0.4; // 2 / n≈5
        var pts = new List<Comp.PointD>();
        for (int i = 0; i < n; i++)
        {
            double a = i * 2 * Math.PI / n;
            double cos = Math.Cos(a), sin = Math.Sin(a);
            pts.Add(new Comp.PointD(
                r.MidX + r.Width / 2 * Math.Sign(cos) * Math.Pow(Math.Abs(cos), exp),
                r.MidY + r.Height / 2 * Math.Sign(sin) * Math.Pow(Math.Abs(sin), exp)));
        }
        return pts;
    }

    private static List<Comp.PointD> Star(Comp.RectD r, int points)
    {
        // The inner-to-outer radius ratio is 0.5 for up to 6 points, 0.68 for 7 to 12, and 0.82
        // beyond that. A count of zero or less gives an empty list.
        double inner = points <= 6 ? 0.50 : points <= 12 ? 0.68 : 0.82;
        var pts = new List<Comp.PointD>();
        for (int i = 0; i < points * 2; i++)
        {
            bool outer = i % 2 == 0;
            double rr = outer ? 1.0 : inner;
            // The first vertex is at the top, and each step turns π/points. A 5-point star
            // therefore has 10 vertices 36° apart, with outer and inner vertices alternating.
            double a = -Math.PI / 2 + i * Math.PI / points;
            pts.Add(new Comp.PointD(r.MidX + r.Width / 2 * rr * Math.Cos(a), r.MidY + r.Height / 2 * rr * Math.Sin(a)));
        }
        return pts;
    }

    private static List<Comp.PointD> Regular(Comp.RectD r, int sides)
    {
        var pts = new List<Comp.PointD>();
        for (int i = 0; i < sides; i++)
        {
            // The top vertex comes first. A non-square basis stretches the polygon to the
            // rectangle.
            double a = -Math.PI / 2 + i * 2 * Math.PI / sides;
            pts.Add(new Comp.PointD(r.MidX + r.Width / 2 * Math.Cos(a), r.MidY + r.Height / 2 * Math.Sin(a)));
        }
        return pts;
    }

    private static void Cubic(List<Comp.PointD> pts, Comp.PointD p0, Comp.PointD c1, Comp.PointD c2, Comp.PointD p3)
    {
        const int steps = CurveSteps;
        // Sampling starts at i = 1, so p0 is never appended, and the caller must already have
        // added it.
        for (int i = 1; i <= steps; i++)
        {
            double t = i / (double)steps, mt = 1 - t;
            pts.Add(new Comp.PointD(
                mt * mt * mt * p0.X + 3 * mt * mt * t * c1.X + 3 * mt * t * t * c2.X + t * t * t * p3.X,
                mt * mt * mt * p0.Y + 3 * mt * mt * t * c1.Y + 3 * mt * t * t * c2.Y + t * t * t * p3.Y));
        }
    }

    private static List<Comp.PointD> Heart(Comp.RectD r)
    {
        // P maps unit coordinates (0 to 1 on each axis) into r.
        Comp.PointD P(double x, double y) => new(r.MinX + x * r.Width, r.MinY + y * r.Height);
        var pts = new List<Comp.PointD> { P(0.5, 0.95) };
        // Four segments trace the left lobe down to the top dip at (0.5, 0.2) and then mirror it
        // on the right. That gives 1 + 4·24 = 97 points, and the last one lands back on the first.
        Cubic(pts, P(0.5, 0.95), P(0.20, 0.75), P(0.00, 0.55), P(0.00, 0.32));
        Cubic(pts, P(0.00, 0.32), P(0.00, 0.05), P(0.40, 0.00), P(0.50, 0.20));
        Cubic(pts, P(0.50, 0.20), P(0.60, 0.00), P(1.00, 0.05), P(1.00, 0.32));
        Cubic(pts, P(1.00, 0.32), P(1.00, 0.55), P(0.80, 0.75), P(0.50, 0.95));
        return pts;
    }

    /// <summary>Doorway/arch: flat bottom with a semicircular top.</summary>
    private static List<Comp.PointD> Arch(Comp.RectD r)
    {
        // Capping the radius at the height keeps the semicircle inside short, wide frames. The
        // arc's centre sits at (MidX, MinY + radius).
        double radius = Math.Min(r.Width / 2, r.Height);
        var pts = new List<Comp.PointD> { new(r.MinX, r.MaxY), new(r.MinX, r.MinY + radius) };
        for (int i = 0; i <= 48; i++)
        {
            // The angle runs from π down to 0. Subtracting sin in y makes the arc bulge upward: at
            // a = π/2 the point reaches MinY.
            double a = Math.PI - i * Math.PI / 48;
            pts.Add(new Comp.PointD(r.MidX + radius * Math.Cos(a), r.MinY + radius - radius * Math.Sin(a)));
        }
        // The closing edge from here back to the first point forms the flat bottom.
        pts.Add(new Comp.PointD(r.MaxX, r.MaxY));
        return pts;
    }

    /// <summary>Heraldic shield: clipped top corners, straight sides, pointed bottom.</summary>
    private static List<Comp.PointD> Shield(Comp.RectD r)
    {
        Comp.PointD P(double x, double y) => new(x, y);
        // The corner clip is 6% of the shorter side.
        double clip = Math.Min(r.Width, r.Height) * 0.06;
        var pts = new List<Comp.PointD> { P(r.MinX, r.MinY + clip) };
        // top-left clip → top edge
        for (int i = 1; i <= 8; i++)
        {
            double t = i / 8.0;
            // quadratic from (MinX, MinY+clip) via control (MinX, MinY) to (MinX+clip, MinY)
            pts.Add(P((1 - t) * (1 - t) * r.MinX + 2 * (1 - t) * t * r.MinX + t * t * (r.MinX + clip),
                      (1 - t) * (1 - t) * (r.MinY + clip) + 2 * (1 - t) * t * r.MinY + t * t * r.MinY));
        }
        // The top-left curve ended at (MinX + clip, MinY), so this point completes the straight
        // top edge.
        pts.Add(P(r.MaxX - clip, r.MinY));
        for (int i = 1; i <= 8; i++)
        {
            double t = i / 8.0;
            // This quadratic uses (MaxX, MinY) as its control point and ends at (MaxX, MinY +
            // clip).
            pts.Add(P((1 - t) * (1 - t) * (r.MaxX - clip) + 2 * (1 - t) * t * r.MaxX + t * t * r.MaxX,
                      (1 - t) * (1 - t) * r.MinY + 2 * (1 - t) * t * r.MinY + t * t * (r.MinY + clip)));
        }
        // The right side runs straight down to 45% of the height. Two cubics then meet at the
        // bottom tip (MidX, MaxY) and end at the matching left-side point, and the closing edge
        // forms the left side.
        pts.Add(P(r.MaxX, r.MinY + 0.45 * r.Height));
        Cubic(pts, P(r.MaxX, r.MinY + 0.45 * r.Height), P(r.MaxX, r.MinY + 0.75 * r.Height),
                   P(r.MidX + 0.25 * r.Width, r.MaxY - 0.08 * r.Height), P(r.MidX, r.MaxY));
        Cubic(pts, P(r.MidX, r.MaxY), P(r.MidX - 0.25 * r.Width, r.MaxY - 0.08 * r.Height),
                   P(r.MinX, r.MinY + 0.75 * r.Height), P(r.MinX, r.MinY + 0.45 * r.Height));
        return pts;
    }

    /// <summary>Scale the shape outward by <paramref name="amount"/>.</summary>
    public static List<Comp.PointD> Outset(CameraShape shape, Comp.RectD frame, double amount)
    {
        // For example, a 100×100 frame with amount 10 becomes 120×120, grown 10 on every side. A
        // negative amount shrinks it. Basis and radii are then recomputed from the new frame.
        var r = new Comp.RectD(frame.X - amount, frame.Y - amount, frame.Width + 2 * amount, frame.Height + 2 * amount);
        return Points(shape, r);
    }
}
