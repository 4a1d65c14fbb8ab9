/*
 * Holds a 3D colour lookup table as a flat float array of lattice points, four floats per point
 * with alpha 1, with the red index varying fastest, then green, then blue. Generate fills the
 * lattice by evaluating a colour function at evenly spaced coordinates and clamping the result to
 * 0..1. MixedWithIdentity blends a table toward unchanged colour. Sample reads a colour back by
 * trilinear interpolation between the eight surrounding points.
 */
using System;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>3D LUT as an N^3 float lattice of colours.</summary>
public sealed record ColorCube(int Size, float[] Data)
{
    /// <summary>Data length must equal Size³·4.</summary>
    public bool IsValid => Size >= 2 && Data.Length == Size * Size * Size * 4;

    public static ColorCube Identity(int size) => Generate(size, (r, g, b) => new Vec3(r, g, b));

    public static ColorCube Generate(int size, Func<double, double, double, Vec3> transform)
    {
        // Sizes below 2 are raised to 2 so the spacing 1/(n−1) is defined. Example: size 33 places
        // points 1/32 apart.
        int n = Math.Max(2, size);
        var d = new float[n * n * n * 4];
        double inv = 1.0 / (n - 1);
        int i = 0;
        for (int bi = 0; bi < n; bi++)
        for (int gi = 0; gi < n; gi++)
        for (int ri = 0; ri < n; ri++)
        {
            var c = transform(ri * inv, gi * inv, bi * inv);
            d[i] = (float)Math.Min(1, Math.Max(0, c.X));
            d[i + 1] = (float)Math.Min(1, Math.Max(0, c.Y));
            d[i + 2] = (float)Math.Min(1, Math.Max(0, c.Z));
            d[i + 3] = 1;
            i += 4;
        }
        return new ColorCube(n, d);
    }

    /// <summary>Mix toward identity by k (intensity semantics: 0 = bypass).</summary>
    public ColorCube MixedWithIdentity(double k)
    {
        double a = Math.Min(1, Math.Max(0, k));
        // k is clamped to 0..1. At 1, or when the cube is invalid, the same instance is returned;
        // at 0 every point becomes its own grid coordinate. Alpha comes through unchanged from the
        // clone.
        if (!IsValid || a >= 1) return this;
        int n = Size;
        double inv = 1.0 / (n - 1);
        var d = (float[])Data.Clone();
        int i = 0;
        for (int bi = 0; bi < n; bi++)
        for (int gi = 0; gi < n; gi++)
        for (int ri = 0; ri < n; ri++)
        {
            d[i] = (float)(ri * inv + (Data[i] - ri * inv) * a);
            d[i + 1] = (float)(gi * inv + (Data[i + 1] - gi * inv) * a);
            d[i + 2] = (float)(bi * inv + (Data[i + 2] - bi * inv) * a);
            i += 4;
        }
        return new ColorCube(n, d);
    }

    /// <summary>Trilinear CPU sample; rgb∈[0,1]; x varies fastest (r, then g, then b).</summary>
    public Vec3 Sample(double r, double g, double b)
    {
        int n = Size;
        // The flat index ((b·n + g)·n + r)·4 + channel matches the loop order in Generate.
        double S(int ri, int gi, int bi, int ch) => Data[((bi * n + gi) * n + ri) * 4 + ch];

        double maxIndex = n - 1;
        double xr = Math.Min(1, Math.Max(0, r)) * maxIndex;
        double xg = Math.Min(1, Math.Max(0, g)) * maxIndex;
        double xb = Math.Min(1, Math.Max(0, b)) * maxIndex;
        // Lower indices are capped at n−2 so an input of 1.0 still has an upper neighbour; the
        // fraction then becomes 1 and the top point is returned exactly. Example: n 33, r 1 gives
        // xr 32, ri0 31 and fr 1.
        int ri0 = Math.Min(n - 2, (int)xr), ri1 = ri0 + 1;
        int gi0 = Math.Min(n - 2, (int)xg), gi1 = gi0 + 1;
        int bi0 = Math.Min(n - 2, (int)xb), bi1 = bi0 + 1;
        double fr = xr - ri0, fg = xg - gi0, fb = xb - bi0;
        var o = new double[3];
        for (int ch = 0; ch < 3; ch++)
        {
            // Each channel is interpolated along red first, then green, then blue.
            double Edge(int bi, int gi) =>
                S(ri0, gi, bi, ch) * (1 - fr) + S(ri1, gi, bi, ch) * fr;
            double c00 = Edge(bi0, gi0), c10 = Edge(bi0, gi1), c01 = Edge(bi1, gi0), c11 = Edge(bi1, gi1);
            double c0 = c00 * (1 - fg) + c10 * fg, c1 = c01 * (1 - fg) + c11 * fg;
            o[ch] = c0 * (1 - fb) + c1 * fb;
        }
        return new Vec3(o[0], o[1], o[2]);
    }
}
