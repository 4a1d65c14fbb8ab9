namespace PelvaLia.Core.Compositing;

/// <summary>A width and height in doubles.</summary>
public readonly record struct SizeD(double Width, double Height);

/// <summary>An axis-aligned rectangle in doubles: origin at the top-left, Y down.</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public SizeD Size => new(Width, Height);
    public bool IsEmpty => !(Width > 0) || !(Height > 0);

    public bool Contains(double x, double y) => x >= X && x <= MaxX && y >= Y && y <= MaxY;
    public bool Contains(PointD p) => Contains(p.X, p.Y);

    /// <summary>The overlap of the two rectangles; zero-sized at this origin when they do not overlap.</summary>
    public RectD Intersection(RectD other)
    {
        double x0 = Math.Max(X, other.X), y0 = Math.Max(Y, other.Y);
        double x1 = Math.Min(MaxX, other.MaxX), y1 = Math.Min(MaxY, other.MaxY);
        return x1 > x0 && y1 > y0 ? new RectD(x0, y0, x1 - x0, y1 - y0) : new RectD(X, Y, 0, 0);
    }
}
