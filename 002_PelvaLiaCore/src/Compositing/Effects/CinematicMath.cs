/*
 * Per-pixel colour functions on doubles, mostly in 0..1, built from a few shared primitives. Rec.
 * 709 luma weights feed Saturate, Selective and SplitTone, and Smoothstep feeds Scurve. Film
 * presets and DayForNight chain these primitives in fixed orders. No function keeps state, so
 * calls are independent of order.
 */
using System;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>CPU reference models of the colour kernels.</summary>
public static class CinematicMath
{
    public static double Luma(double r, double g, double b)
        => 0.2126 * r + 0.7152 * g + 0.0722 * b;

    public static double Smoothstep(double e0, double e1, double x)
    {
        // The denominator is floored at 1e-6, so equal or reversed edges give a hard step at e0
        // rather than a division by zero. Example: Smoothstep(0, 1, 0.25) gives t 0.25 and
        // 0.0625·2.5 = 0.15625.
        double t = Math.Min(1d, Math.Max(0d, (x - e0) / Math.Max(1e-6, e1 - e0)));
        return t * t * (3 - 2 * t);
    }

    public static double Scurve(double x, double k)
    {
        // The input is clamped to 0..1 and then blended toward smoothstep by k. With k 0 it is the
        // identity, with k 1 it is full smoothstep, and negative k flattens contrast, as Fade
        // uses. Example: x 0.25, k 0.3 gives 0.25 + (0.15625 − 0.25)·0.3 = 0.221875.
        double v = Math.Min(1d, Math.Max(0d, x));
        return v + (Smoothstep(0, 1, v) - v) * k;
    }

    public static Vec3 Saturate(Vec3 c, double s)
    {
        // Each channel's distance from luma is scaled by s, so luma is unchanged. s 0 gives grey,
        // and s above 1 can push channels outside 0..1 because nothing clamps.
        double l = Luma(c.X, c.Y, c.Z);
        return new Vec3(l + (c.X - l) * s, l + (c.Y - l) * s, l + (c.Z - l) * s);
    }

    /// <summary>Standard 6-sector HSV → RGB (h,s,v in [0,1]).</summary>
    public static Vec3 HsvToRgb(double h, double s, double v)
    {
        // Hue wraps into [0,1) by its fractional part and is scaled to six sectors. If rounding
        // makes hh exactly 6, the modulo sends i back to sector 0.
        double hh = (h - Math.Floor(h)) * 6;
        int i = (int)hh % 6;
        double f = hh - (int)hh;
        // p is the minimum channel, q falls and t rises across a sector. Example: h 0.25, s 1, v 1
        // gives hh 1.5, i 1, f 0.5 and q 0.5, so the result is (0.5, 1, 0).
        double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return i switch
        {
            0 => new Vec3(v, t, p),
            1 => new Vec3(q, v, p),
            2 => new Vec3(p, v, t),
            3 => new Vec3(p, q, v),
            4 => new Vec3(t, p, v),
            _ => new Vec3(v, p, q),
        };
    }

    /// <summary>RGB → HSV, returns h,s,v in [0,1] (h=0 for achromatic).</summary>
    public static Vec3 RgbToHsv(double r, double g, double b)
    {
        double mx = Math.Max(r, Math.Max(g, b));
        double mn = Math.Min(r, Math.Min(g, b));
        double d = mx - mn;
        double h = 0;
        // A spread at or below 1e-6 counts as grey and leaves hue at 0. Each branch gives hue in
        // sixths relative to the largest channel, and dividing by 6 and wrapping negatives lands
        // it in [0,1). Example: (1, 0, 0.5) gives −0.5 % 6 = −0.5, then −0.0833, then about 0.917.
        if (d > 1e-6)
        {
            if (mx == r) h = ((g - b) / d) % 6;
            else if (mx == g) h = (b - r) / d + 2;
            else h = (r - g) / d + 4;
            h /= 6;
            if (h < 0) h += 1;
        }
        // Saturation is spread over maximum, or 0 for near-black, and value is the largest
        // channel.
        return new Vec3(h, mx > 1e-6 ? d / mx : 0, mx);
    }

    public static Vec3 Film(FilmLookPreset preset, double r, double g, double b)
    {
        // The local curves share tonal shapes. Roll is an exponential shoulder mapping 0 to 0.04
        // and 1 to 0.97. Fade maps 0..1 onto 0.09..0.95 with reduced contrast. Fgn maps it onto
        // 0.05..0.95 with mild extra contrast.
        double Roll(double x) => 0.04 + (x * 0.5 + (1 - Math.Exp(-1.8 * x)) /
            (1 - Math.Exp(-1.8)) * 0.5) * 0.93;
        double Fade(double x) => 0.09 + Scurve(x, -0.25) * 0.86;
        double Fgn(double x) => 0.05 + Scurve(x, 0.2) * 0.9;
        // Luma comes from the unmodified input before any per-preset channel gains.
        double l = Luma(r, g, b);
        switch (preset)
        {
            case FilmLookPreset.TealOrange:
            {
                // Shadow weight (1−l)² and highlight weight l² shift the channels in opposite
                // directions before a 1.1 saturation boost and a 0.3 S-curve. Example: l 0.2 gives
                // sh 0.64 and hi 0.04, so red is scaled by 1 − 0.0768 + 0.004 = 0.9272.
                double sh = (1 - l) * (1 - l), hi = l * l;
                var o = Saturate(new Vec3(r * (1 - 0.12 * sh + 0.1 * hi),
                                          g * (1 + 0.02 * sh - 0.02 * hi),
                                          b * (1 + 0.14 * sh - 0.12 * hi)), 1.1);
                return new Vec3(Scurve(o.X, 0.3), Scurve(o.Y, 0.3), Scurve(o.Z, 0.3));
            }
            case FilmLookPreset.PrintFilm:
                return Saturate(new Vec3(Roll(r) * 1.04, Roll(g), Roll(b) * 0.93), 0.93);
            case FilmLookPreset.BleachBypass:
            {
                var o = Saturate(new Vec3(r, g, b), 0.45);
                return new Vec3(Scurve(o.X, 0.65), Scurve(o.Y, 0.65), Scurve(o.Z, 0.65));
            }
            case FilmLookPreset.FadedPastel:
                return Saturate(new Vec3(Fade(r) * 1.02, Fade(g), Fade(b) * 1.04), 0.78);
            case FilmLookPreset.CrossProcess:
            {
                // Red gets a strong S-curve, and green gets a 0.92 power after negatives are
                // clamped so Pow has a non-negative base. Blue is remapped from 0.12 at 0 to 0.84
                // at 1 with a mid bump. The result is oversaturated by 1.25 and green is raised by
                // 0.02 without clamping.
                double rr = Scurve(r, 0.9), gg = Math.Pow(Math.Max(0, g), 0.92);
                double bb = 0.12 + b * 0.72 + 0.12 * (1 - b) * b * 2;
                var o = Saturate(new Vec3(rr * 1.02, gg, bb), 1.25);
                return new Vec3(o.X, o.Y + 0.02, o.Z);
            }
            case FilmLookPreset.SilverBW:
            {
                // The output is monochrome from input luma with slight per-channel gains, and blue
                // is capped at 1.
                double s = Scurve(l, 0.5);
                return new Vec3(s * 0.99, s, Math.Min(1, s * 1.02));
            }
            case FilmLookPreset.WarmVintage:
                return Saturate(new Vec3(Fgn(r) * 1.08, Fgn(g), Fgn(b) * 0.85), 0.85);
            default:
            {
                // Unlisted preset values land here. Blue gain rises from 1.06 toward 1.12 as luma
                // falls. Each channel then drops by 0.02 before a 0.35 S-curve, whose input clamp
                // turns the shifted blacks into 0.
                double sh = (1 - l) * (1 - l);
                var o = Saturate(new Vec3(r * 0.93, g, b * (1.06 + 0.06 * sh)), 0.8);
                return new Vec3(Scurve(o.X - 0.02, 0.35), Scurve(o.Y - 0.02, 0.35),
                                Scurve(o.Z - 0.02, 0.35));
            }
        }
    }

    public static Vec3 DayForNight(double r, double g, double b, double a)
    {
        //underexpose up to 1.5 stops, slight blue tint, desaturate, gentle floor
        double ev = Math.Pow(2, -1.5 * a);
        // With a 1, ev is 2^−1.5 ≈ 0.354. a is not clamped, so values above 1 darken and tint
        // further.
        var c = new Vec3(r * ev, g * ev, b * ev);
        c = new Vec3(c.X * (1 - 0.28 * a), c.Y * (1 - 0.08 * a), c.Z * (1 + 0.14 * a));
        c = Saturate(c, 1 - 0.45 * a);
        // Lift pulls each channel 15%·a toward 0.18 grey.
        double lift = 0.15 * a;
        c = new Vec3(c.X + (0.18 - c.X) * lift, c.Y + (0.18 - c.Y) * lift,
                     c.Z + (0.18 - c.Z) * lift);
        // Crush maps the crush level to 0 and keeps 1 at 1, clamping anything below crush to 0.
        double crush = 0.03 * a;
        double L(double x) => Math.Max(0, (x - crush) / (1 - crush));
        return new Vec3(L(c.X), L(c.Y), L(c.Z));
    }

    public static Vec3 Selective(double r, double g, double b,
        double hue, double range, double softness)
    {
        // Hue distance is measured round the circle. The target hue is wrapped into [0,1), the
        // absolute gap is taken, and then the shorter way round is used, so 0.95 and 0.05 are 0.1
        // apart.
        var z = RgbToHsv(r, g, b);
        double d = Math.Abs(z.X - (hue - Math.Floor(hue)));
        d = Math.Min(d, 1 - d);
        // The softness band is at least 0.005 wide. Pixels with HSV saturation below about 0.02
        // get mask 0, as do pixels outside range plus the band, and both are pulled to their luma.
        double s = Math.Max(0.005, softness * 0.2);
        double m = (1 - Smoothstep(range, range + s, d)) * Smoothstep(0.02, 0.15, z.Y);
        double l = Luma(r, g, b);
        return new Vec3(l + (r - l) * m, l + (g - l) * m, l + (b - l) * m);
    }

    public static Vec3 SplitTone(double r, double g, double b,
        Vec3 shadow, Vec3 highlight, double balance, double amount)
    {
        double l = Luma(r, g, b);
        double bal = Math.Min(1, Math.Max(0, balance));
        // Shadow weight falls from 1 to 0 as luma crosses bal ± 0.35, and highlight weight is its
        // complement.
        double ws = 1 - Smoothstep(bal - 0.35, bal + 0.35, l);
        double wh = 1 - ws;
        double ls = Luma(shadow.X, shadow.Y, shadow.Z);
        double lh = Luma(highlight.X, highlight.Y, highlight.Z);
        // Only each tint's chroma (tint minus its own luma) is added, scaled by 0.3·amount, so a
        // neutral tint changes nothing. Results are not clamped.
        double k = amount * 0.3;
        return new Vec3(r + k * (ws * (shadow.X - ls) + wh * (highlight.X - lh)),
                        g + k * (ws * (shadow.Y - ls) + wh * (highlight.Y - lh)),
                        b + k * (ws * (shadow.Z - ls) + wh * (highlight.Z - lh)));
    }
}
