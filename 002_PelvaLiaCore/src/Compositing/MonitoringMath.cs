namespace PelvaLia.Core.Compositing;

/// <summary>Exposure-tool colouring — luma, skin, and the band ladder. Mirrors FalseColorGPU.swift:
/// identical constants, identical decisions.</summary>
public static class FalseColorMath
{
    /// <summary>The top band, for a meter that needs to name its marks.</summary>
    public enum Band
    {
        /// <summary>
        /// MidGray covers two separate ranges around MiddleGray. BandOf never returns Skin; that
        /// value exists so Skin has a colour and a name.
        /// </summary>
        Crushed = 0, Underexposed, MidGray, MiddleGray, Skin, HighlightGray, NearClip, Clipped
    }

    /// <summary>The flesh window, on 0‒1 luma — shared with every check that must agree with the overlay.</summary>
    public const double SkinLumaMin = 0.08;
    public const double SkinLumaMax = 0.92;

    /// <summary>Rec. 709 luma of a 0‒1 RGB meter.</summary>
    public static double Luma(double r, double g, double b) => 0.2126 * r + 0.7152 * g + 0.0722 * b;

    /// <summary>True for flesh: warm hue, distinct chroma, CbCr inside the skin window, luma within
    /// SkinLumaMin…SkinLumaMax. Every ingredient must hold.</summary>
    public static bool IsSkin(double r, double g, double b)
    {
        var mx = Math.Max(r, Math.Max(g, b));
        var mn = Math.Min(r, Math.Min(g, b));
        // Requires r ≥ g ≥ b. When mx is 0, s is NaN, and take already fails.
        var take = mx > 0 && r >= g && g >= b && r == mx;
        var c = mx - mn;
        var s = c / mx;
        // With red the largest, this is the hue in degrees from red toward yellow. Neutral greys
        // give 0 here but fail the saturation test.
        var hueOk = s >= 0.15 && s <= 0.68 && (c == 0 ? 0 : 60.0 * (g - b) / c) is >= 0 and <= 50;
        var l = Luma(r, g, b);
        var lumaOk = l >= SkinLumaMin && l <= SkinLumaMax;
        // Full-range YCbCr chroma on a 0‒255 scale.
        var cb = 128.0 - 0.168736 * (r * 255.0) - 0.331264 * (g * 255.0) + 0.5 * (b * 255.0);
        var cr = 128.0 + 0.5 * (r * 255.0) - 0.418688 * (g * 255.0) - 0.081312 * (b * 255.0);
        var uvOk = cb >= 77 && cb <= 127 && cr >= 133 && cr <= 173;
        return take && hueOk && lumaOk && uvOk;
    }

    /// <summary>The ladder's bands, on 0‒1 luma: purple under 5%, blue 5–15, grey 15–42, green 42–52,
    /// grey 52–60, highlight grey 60–90, yellow 90–98, red 98–100.</summary>
    public static Band BandOf(double luma)
    {
        // Out-of-range luma falls into the end bands.
        var l = Math.Clamp(luma, 0, 1);
        return l < 0.05 ? Band.Crushed : l < 0.15 ? Band.Underexposed : l < 0.42 ? Band.MidGray
            : l < 0.52 ? Band.MiddleGray : l < 0.6 ? Band.MidGray : l < 0.9 ? Band.HighlightGray
            : l < 0.98 ? Band.NearClip : Band.Clipped;
    }

    /// <summary>A band's colour; null for the two greys (rendered as the matching luma).</summary>
    public static (double R, double G, double B)? BandColor(Band band) => band switch {
        Band.Crushed => (0.45, 0, 0.7),
        Band.Underexposed => (0.1, 0.25, 0.95),
        Band.MiddleGray => (0, 0.72, 0.2),
        Band.Skin => (0.72, 0.44, 0.57),
        Band.NearClip => (1, 0.9, 0),
        Band.Clipped => (1, 0, 0),
        _ => null
    };

    /// <summary>The skin rose at one flesh luma — dim downward, pale upward.</summary>
    public static (double R, double G, double B) SkinColor(double luma)
    {
        // Luma 0.5 gives t = 0.5 and (0.725, 0.44, 0.57), about the Skin band colour.
        var t = Math.Clamp((luma - SkinLumaMin) / (SkinLumaMax - SkinLumaMin), 0, 1);
        static double Mix(double a, double b, double f) => a + (b - a) * f;
        return (Mix(0.45, 1, t), Mix(0.1, 0.78, t), Mix(0.28, 0.86, t));
    }

    /// <summary>The false-colour value for an RGB meter — skin keeps its ramp (the hue tells the exposure),
    /// everything else takes its band's flat colour, the greys their own luma.</summary>
    public static (double R, double G, double B) Color(double r, double g, double b)
    {
        var l = Luma(r, g, b);
        // Skin is tested before the ladder, so flesh within its luma window never takes a band
        // colour.
        if (IsSkin(r, g, b))
        {
            return SkinColor(l);
        }

        // The greys step in 8-bit — a banded patch still reads its band.
        var idx = Math.Round(l * 255.0) / 255.0;
        return BandColor(BandOf(idx)) is var bc && bc is not null
            ? bc.Value
            : (idx, idx, idx);
    }

    /// <summary>True where a meter sits at or above the threshold percent, clamped to 0…100; the 1e-4 slack
    /// absorbs rounding.</summary>
    public static bool IsZebra(double luma, double thresholdPercent) => luma * 100.0 >= Math.Clamp(thresholdPercent, 0, 100) - 1e-4;
}

/// <summary>Safe-area geometry over the 0‒1 picture, matching DataModel.swift's SafeGuide.</summary>
public static class SafeGuideMath
{
    public const double ActionSafe = 0.93;
    public const double TitleSafe = 0.9;
    public const double CrossLength = 0.06;

    /// <summary>The guide rectangle, centred. The fraction is clamped first.</summary>
    public static RectD SafeRect(double fraction)
    {
        var f = Math.Clamp(fraction, 0, 1);
        // A fraction of 0.9 gives (0.05, 0.05, 0.9, 0.9).
        return new RectD((1 - f) / 2, (1 - f) / 2, f, f);
    }

    /// <summary>The widest aspect that fits `pictureAspect`, centred; ratio or picture ≤ 0 gives the full
    /// picture.</summary>
    public static RectD AspectFrame(double ratio, double pictureAspect)
    {
        if (ratio <= 0 || pictureAspect <= 0)
        {
            return new RectD(0, 0, 1, 1);
        }

        // A wider guide spans the full width with bars above and below. 2.39 on 16:9 gives a
        // height of 0.744 from y 0.128; narrower ratios get bars at the sides instead.
        if (ratio >= pictureAspect)
        {
            var h = pictureAspect / ratio;
            return new RectD(0, (1 - h) / 2, 1, h);
        }

        var w = ratio / pictureAspect;
        return new RectD((1 - w) / 2, 0, w, 1);
    }
}
