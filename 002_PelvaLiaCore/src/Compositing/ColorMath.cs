namespace PelvaLia.Core.Compositing;

/// <summary>A straight-alpha colour, channels in 0...1, as the CPU reference shaders sample it.</summary>
public readonly record struct Rgba(double R, double G, double B, double A)
{
    public static Rgba Clear { get; } = new(0, 0, 0, 0);

    /// <summary>Rec. 709 luma of the colour channels.</summary>
    public double Luminance709 => 0.2126 * R + 0.7152 * G + 0.0722 * B;

    /// <summary>Linear mix of every channel, alpha included: t = 0 gives a, t = 1 gives b.</summary>
    public static Rgba Mix(Rgba a, Rgba b, double t) =>
        new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);

    /// <summary>Scales every channel, alpha included.</summary>
    public static Rgba operator *(Rgba c, double k) => new(c.R * k, c.G * k, c.B * k, c.A * k);
    public static Rgba operator *(double k, Rgba c) => c * k;
    public static Rgba operator +(Rgba a, Rgba b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);

    /// <summary>Porter-Duff source-over of straight-alpha colours.</summary>
    public static Rgba Over(Rgba src, Rgba dst)
    {
        double a = src.A + dst.A * (1 - src.A);
        if (a <= 0) return Clear;
        double w = dst.A * (1 - src.A);
        return new Rgba((src.R * src.A + dst.R * w) / a, (src.G * src.A + dst.G * w) / a,
            (src.B * src.A + dst.B * w) / a, a);
    }
}

/// <summary>Three doubles: an RGB colour or a 3D vector.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    /// <summary>Applies <paramref name="f"/> to each component.</summary>
    public Vec3 Map(Func<double, double> f) => new(f(X), f(Y), f(Z));

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vec3 operator *(double k, Vec3 a) => a * k;
}

/// <summary>
/// A 3×3 matrix for 2D homogeneous transforms (row-major, column vectors: p' = M·p).
/// The product <c>a * b</c> applies b first.
/// </summary>
public readonly record struct Mat3(
    double M11, double M12, double M13,
    double M21, double M22, double M23,
    double M31, double M32, double M33)
{
    public static Mat3 Identity { get; } = new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    public static Mat3 Translate(double x, double y) => new(1, 0, x, 0, 1, y, 0, 0, 1);
    public static Mat3 Scale(double x, double y) => new(x, 0, 0, 0, y, 0, 0, 0, 1);

    /// <summary>Rotation by <paramref name="radians"/>; positive turns +X toward +Y.</summary>
    public static Mat3 Rotate(double radians)
    {
        double c = Math.Cos(radians), s = Math.Sin(radians);
        return new(c, -s, 0, s, c, 0, 0, 0, 1);
    }

    public bool IsIdentity => this == Identity;

    public static Mat3 operator *(Mat3 a, Mat3 b) => new(
        a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31,
        a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32,
        a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33,
        a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31,
        a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32,
        a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33,
        a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31,
        a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32,
        a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33);

    public double Determinant =>
        M11 * (M22 * M33 - M23 * M32) - M12 * (M21 * M33 - M23 * M31) + M13 * (M21 * M32 - M22 * M31);

    /// <summary>The inverse, or null when the matrix is singular.</summary>
    public Mat3? Inverse()
    {
        double det = Determinant;
        if (det == 0 || !double.IsFinite(det)) return null;
        double k = 1 / det;
        return new Mat3(
            (M22 * M33 - M23 * M32) * k, (M13 * M32 - M12 * M33) * k, (M12 * M23 - M13 * M22) * k,
            (M23 * M31 - M21 * M33) * k, (M11 * M33 - M13 * M31) * k, (M13 * M21 - M11 * M23) * k,
            (M21 * M32 - M22 * M31) * k, (M12 * M31 - M11 * M32) * k, (M11 * M22 - M12 * M21) * k);
    }

    /// <summary>Maps a point, with the perspective divide.</summary>
    public PointD Apply(PointD p)
    {
        double w = M31 * p.X + M32 * p.Y + M33;
        return new PointD((M11 * p.X + M12 * p.Y + M13) / w, (M21 * p.X + M22 * p.Y + M23) / w);
    }
}
