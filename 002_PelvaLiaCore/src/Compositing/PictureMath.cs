using System.Numerics;

namespace PelvaLia.Core.Compositing;

/// <summary>The per-pixel colour recipe — single source for host parity tests
/// (PictureCorrect.metal consumes the same values, packed identically).</summary>
public static class ColorEffectsMath
{
    /// <summary>CIColorControls: luma-weighted desaturation, then brightness.</summary>
    public static Vec3 ColorControls(Vec3 c, Double brightness, Double saturation)
    {
        // Rec. 709 luma weights, so a grey input is unchanged by saturation.
        Double luma = 0.2126 * c.X + 0.7152 * c.Y + 0.0722 * c.Z;
        Vec3 sat = new(luma + (c.X - luma) * saturation,
                       luma + (c.Y - luma) * saturation,
                       luma + (c.Z - luma) * saturation);
        // Brightness is an additive offset applied after saturation.
        return new Vec3(sat.X + brightness, sat.Y + brightness, sat.Z + brightness);
    }

    /// <summary>Blackbody RGB at `kelvin` (polynomial approximation) — the
    /// warmth reference neutral temperature maps against.</summary>
    public static Vec3 KelvinWhite(Double kelvin)
    {
        // Kelvin is clamped to 1000–40000 and counted in hundreds; 6500 K gives t = 65.
        Double t = Math.Clamp(kelvin, 1000, 40000) / 100;
        Double red = t <= 66 ? 255 : 329.698727446 * Math.Pow(t - 60, -0.1332047592);
        Double green = t <= 66
            ? 99.4708025861 * Math.Log(t) - 161.1195681661
            : 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
        Double blue = t >= 66
            ? 255
            : t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
        return new Vec3(Math.Clamp(red, 0, 255) / 255,
                        Math.Clamp(green, 0, 255) / 255,
                        Math.Clamp(blue, 0, 255) / 255);
    }

    /// <summary>CITemperatureAndTint: white-point scaling from the input temperature,
    /// green scaled by the tint offset.</summary>
    public static Vec3 TemperatureAndTint(Vec3 c, Double temperature, Double tint)
    {
        // Temperature −1 to +1 maps to 4000–9000 K; at 0 the ratio m is exactly (1, 1, 1).
        Vec3 inputWhite = KelvinWhite(6500 + 2500 * temperature);
        Vec3 neutral = KelvinWhite(6500);
        // At +1 (9000 K), m is about 1.22 for red, 1.14 for green and 0.98 for blue, so positive
        // temperature warms the image.
        Vec3 m = new(neutral.X / inputWhite.X, neutral.Y / inputWhite.Y, neutral.Z / inputWhite.Z);
        // Tint 1 scales green by 0.85 and tint −1 by 1.15.
        Double tintFactor = 1 - 0.15 * tint;       // −tint → CITemperatureAndTint green/magenta
        return new Vec3(c.X * m.X, c.Y * m.Y * tintFactor, c.Z * m.Z);
    }

    /// <summary>pow clamp to 0 first (Metal pow(negative) is NaN). Foundation pow
    /// agrees on negatives, so the negative-base contract is pinned GPU-side.</summary>
    public static Vec3 Gamma(Vec3 c, Double power) => c.Map(v => Math.Pow(Math.Max(v, 0), power));
    public static Vec3 Exposure(Vec3 c, Double ev) => c * Math.Pow(2, ev);

    /// <summary>ColorControls with explicit contrast (not in the recipe, but the
    /// fallback filter chain passes the full CIColorControls set).</summary>
    public static Vec3 ColorControls(Vec3 c, Double brightness, Double contrast, Double saturation)
    {
        c = ColorControls(c, brightness, saturation);
        // Contrast pivots on 0.5; at exactly 1 the value is returned untouched.
        return contrast == 1 ? c : c.Map(v => (v - 0.5) * contrast + 0.5);
    }

    /// <summary>Catmull-Rom through (0, .25+sh/5, .5+(sh+hi)/10, .75+hi/5, 1)
    /// (←CIToneCurve); shaders evaluate the same four-segment spline
    /// inlined in Metal — identity while both are zero.</summary>
    public static Double ToneCurve(Double x, Double shadows, Double highlights)
    {
        Double sh = shadows * 0.2, hi = highlights * 0.2;
        // Knots sit at x = 0, 0.25, 0.5, 0.75, 1; shadows 1 lifts the 0.25 point to 0.45 and the
        // midpoint to 0.6.
        Span<Double> xs = stackalloc Double[] { 0, 0.25 + sh, 0.5 + (sh + hi) / 2, 0.75 + hi, 1 };
        // Values outside 0–1 pass through uncurved.
        if (x <= 0) return x;
        if (x >= 1) return x;
        // The segment index is capped at 3; x = 0.6 gives segment 2 with t = 0.4.
        Int32 i = Math.Min(3, (Int32)(x / 0.25));
        Double t = (x - i * 0.25) / 0.25;
        Double p0 = xs[i], p1 = xs[i + 1];
        // At the ends the missing neighbour is reflected through the endpoint, so the curve needs
        // no points beyond 0 or 1.
        Double m0 = i > 0 ? xs[i - 1] : 2 * p0 - p1;
        Double m2 = i < 3 ? xs[i + 2] : 2 * p1 - p0;
        return 0.5 * (2 * p0 + (-m0 + p1) * t + (2 * m0 - 5 * p0 + 4 * p1 - m2) * t * t
            + (-m0 + 3 * p0 - 3 * p1 + m2) * t * t * t);
    }

    /// <summary>CIVibrance: saturate the least-saturated colours.</summary>
    public static Vec3 Vibrance(Vec3 c, Double amount)
    {
        Double maxc = Math.Max(c.X, Math.Max(c.Y, c.Z));
        Double avg = (c.X + c.Y + c.Z) / 3;
        // Grey has maxc equal to avg, so adj is 0 and grey is unchanged. (1, 0.5, 0.5) at amount
        // 0.5 gives adj −0.5, which moves green and blue to 0.25.
        Double adj = (maxc - avg) * (-amount * 3);
        return new Vec3(c.X + (maxc - c.X) * adj, c.Y + (maxc - c.Y) * adj, c.Z + (maxc - c.Z) * adj);
    }

    /// <summary>CIHueAdjust: rotate about the grey axis in YIQ by `radians`.</summary>
    public static Vec3 HueRotate(Vec3 c, Double radians)
    {
        Double y = 0.299 * c.X + 0.587 * c.Y + 0.114 * c.Z;
        Double i = 0.596 * c.X - 0.274 * c.Y - 0.322 * c.Z;
        Double q = 0.211 * c.X - 0.523 * c.Y + 0.312 * c.Z;
        Double cos = Math.Cos(radians), sin = Math.Sin(radians);
        Double i2 = i * cos - q * sin, q2 = i * sin + q * cos;
        return new Vec3(y + 0.956 * i2 + 0.621 * q2,
                        y - 0.272 * i2 - 0.647 * q2,
                        y - 1.106 * i2 + 1.703 * q2);
    }

    public static Vec3 Sepia(Vec3 c, Double intensity)
    {
        Vec3 s = new(0.393 * c.X + 0.769 * c.Y + 0.189 * c.Z,
                     0.349 * c.X + 0.686 * c.Y + 0.168 * c.Z,
                     0.272 * c.X + 0.534 * c.Y + 0.131 * c.Z);
        // Intensity 0 returns the input and 1 gives full sepia; values above 1 extrapolate.
        return c + (s - c) * intensity;
    }

    /// <summary>Multiplicative falloff from the clip's own centre
    /// (CIVignette's centre parameter stays the default).</summary>
    public static Double VignetteFactor(Double u, Double v, Double vignette)
    {
        // u and v in 0–1 map to −1–1, so r2 is 1 at the corners.
        Double dx = (u - 0.5) * 2, dy = (v - 0.5) * 2;
        Double r2 = (dx * dx + dy * dy) / 2;
        // The centre always keeps factor 1; the corners get 1 − vignette, floored at 0.
        return Math.Clamp(1 - vignette * r2 * r2, 0, 1);
    }

    /// <summary>The whole fallback recipe order, in applied order.</summary>
    public static Vec3 Apply(VisualEffectsSpec e, Vec3 c, Double u = 0.5, Double v = 0.5)
    {
        // Each step is skipped at its identity value. The order must match the shader's, because
        // the steps do not commute.
        if (e.Brightness != 0 || e.Saturation != 1 || e.Contrast != 1)
            c = ColorControls(c, e.Brightness, e.Contrast, e.Saturation);
        if (e.Highlights != 0 || e.Shadows != 0)
            c = c.Map(x => ToneCurve(x, e.Shadows, e.Highlights));
        if (e.Temperature != 0 || e.Tint != 0)
            c = TemperatureAndTint(c, e.Temperature, e.Tint);
        if (e.Vibrance != 0)
            c = Vibrance(c, e.Vibrance);
        if (e.Hue != 0)
            c = HueRotate(c, e.Hue * Math.PI);
        if (e.Gamma != 1)
            c = Gamma(c, e.Gamma);
        if (e.WhiteBalance != 0)
            c = Exposure(c, 2 * e.WhiteBalance);
        if (e.Sepia != 0)
            c = Sepia(c, e.Sepia);
        if (e.Invert)
            c = new Vec3(1 - c.X, 1 - c.Y, 1 - c.Z);
        if (e.Vignette != 0)
            c *= VignetteFactor(u, v, e.Vignette);
        return c;
    }
}

/// <summary>Uniform packing shared with PictureRenderer on both paths.</summary>
public static class PictureConstants
{
    /// <summary>
    /// Pack must return exactly this many values, in the order the shader reads them; the last slot
    /// is padding.
    /// </summary>
    public const Int32 Floats = 16;

    public static Single[] Pack(VisualEffectsSpec?e)
    {
        // A null spec packs the defaults.
        e ??= new VisualEffectsSpec();
        return new[]
        {
            (Single)e.Brightness,
            (Single)e.Saturation,
            (Single)e.Gamma,
            (Single)(2 * e.WhiteBalance),
            (Single)e.Temperature,
            (Single)e.Tint,
            (Single)e.Contrast,
            (Single)e.Highlights,
            (Single)e.Shadows,
            (Single)e.Vibrance,
            (Single)(e.Hue * Math.PI),
            (Single)e.Sepia,
            e.Invert ? 1f : 0f,
            (Single)e.Vignette,
            (Single)e.Sharpness,
            0
        };
    }

    /// <summary>Unsharp-mask gain — CISharpenLuminance.sharpness analog.</summary>
    public static Double SharpenGain(Double sharpness) => 2 * sharpness;
}
