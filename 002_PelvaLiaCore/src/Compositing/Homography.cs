namespace PelvaLia.Core.Compositing;

/// <summary>Projective maps for corner-pinned layers.</summary>
public static class Homography
{
    /// <summary>
    /// The map from a layer's own frame (0,0)–(width,height) to its corner-pinned quad, so the
    /// frame's corners land on <see cref="PerspectiveCorners.Displaced"/>. An empty frame gives identity.
    /// </summary>
    public static Mat3 ForLayer(PerspectiveCorners corners, double width, double height)
    {
        if (!(width > 0) || !(height > 0)) return Mat3.Identity;
        var (tl, tr, bl, br) = corners.Displaced(width, height);
        return SquareToQuad(tl, tr, br, bl) * Mat3.Scale(1 / width, 1 / height);
    }

    /// <summary>The map from the unit square's corners (0,0), (1,0), (1,1), (0,1) to p0, p1, p2, p3.</summary>
    public static Mat3 SquareToQuad(PointD p0, PointD p1, PointD p2, PointD p3)
    {
        double dx1 = p1.X - p2.X, dx2 = p3.X - p2.X, dx3 = p0.X - p1.X + p2.X - p3.X;
        double dy1 = p1.Y - p2.Y, dy2 = p3.Y - p2.Y, dy3 = p0.Y - p1.Y + p2.Y - p3.Y;
        if (dx3 == 0 && dy3 == 0)
        {
            // A parallelogram: the map is affine.
            return new Mat3(p1.X - p0.X, p2.X - p1.X, p0.X,
                            p1.Y - p0.Y, p2.Y - p1.Y, p0.Y,
                            0, 0, 1);
        }
        double den = dx1 * dy2 - dx2 * dy1;
        if (den == 0) return Mat3.Identity;
        double g = (dx3 * dy2 - dx2 * dy3) / den;
        double h = (dx1 * dy3 - dx3 * dy1) / den;
        return new Mat3(p1.X - p0.X + g * p1.X, p3.X - p0.X + h * p3.X, p0.X,
                        p1.Y - p0.Y + g * p1.Y, p3.Y - p0.Y + h * p3.Y, p0.Y,
                        g, h, 1);
    }
}
