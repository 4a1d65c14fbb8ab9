/*
 * Builds a size³ lookup cube that maps each RGB lattice colour to a premultiplied RGBA value,
 * using a key matte as alpha. Alpha picks one of three mattes: luma thresholds for the light and
 * dark modes, green dominance when there is no key colour, or YCbCr distance from a key parsed
 * from hex. Data walks blue outermost and red innermost, so red changes fastest in the flat array.
 */
using System.Globalization;

namespace PelvaLia.Core.Compositing;

public static class ChromaKeyCube
{
    public const int DefaultSize = 64;

    /// <summary>Key colour from `#RRGGBB[AA]`; null when unusable (design §2.5).</summary>
    public static (double R, double G, double B)? ParseKey(string? hex)
    {
        if (string.IsNullOrEmpty(hex)) return null;
        String clean = hex.StartsWith('#') ? hex[1..] : hex;
        // Only the first six hex digits are read, so any alpha pair is ignored.
        if (clean.Length < 6) return null;
        if (!int.TryParse(clean.AsSpan(0, 6), NumberStyles.HexNumber,
                          CultureInfo.InvariantCulture, out Int32 v)) return null;
        // For example, "#00FF00" gives (0, 1, 0).
        return ((v >> 16 & 0xFF) / 255.0, (v >> 8 & 0xFF) / 255.0, (v & 0xFF) / 255.0);
    }

    /// <summary>The key matte: green dominance when no colour is chosen, YCbCr distance when one is.</summary>
    /// <param name="mode">`light`/`dark` key out a bright/dark background by luma;
    /// anything else uses the colour key.</param>
    public static Double Alpha(Double r, Double g, Double b, Double tolerance,
                               (Double r, Double g, Double b)? key,
                               String? mode)
    {
        Double luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
        // The clamp only applies to the two luma modes; the colour key uses the tolerance as
        // given.
        Double t = Math.Clamp(tolerance, 0, 1);
        if (mode == "light")                       // light keys out bright walls
        {
            // At t=0 the ramp runs from 0.95 to 1.07 luma; at t=1 it runs from 0.55 to 0.67. Luma
            // above the ramp is fully keyed.
            Double e0 = 0.95 - 0.40 * t;
            return 1 - Smoothstep(e0, e0 + 0.12, luma);
        }
        if (mode == "dark")                        // dark keys out a black wall
        {
            // At t=0 the ramp runs from 0 to 0.05; at t=1 it runs from 0.33 to 0.45. Luma below
            // the ramp is fully keyed.
            Double e1 = 0.05 + 0.40 * t;
            return Smoothstep(Math.Max(0, e1 - 0.12), e1, luma);
        }
        return Alpha(r, g, b, tolerance, key);
    }

    private static Double Smoothstep(Double e0, Double e1, Double x)
    {
        // The 0.0001 floor keeps a zero-width ramp from dividing by zero.
        Double t = Math.Clamp((x - e0) / Math.Max(e1 - e0, 0.0001), 0, 1);
        return t * t * (3 - 2 * t);
    }

    public static Double Alpha(Double r, Double g, Double b, Double tolerance,
                               (Double r, Double g, Double b)? key)
    {
        if (key == null)
        {
            // For example, (0.2, 0.9, 0.2) at tolerance 0.5 gives (0.9-0.2)/0.51, capped at 1, so
            // alpha is 0.
            if (!(g > 0.4 && g > 1.4 * r && g > 1.4 * b)) return 1;
            return 1 - Math.Min((g - Math.Max(r, b)) / (tolerance + 0.01), 1);
        }
        (Double y, Double cb, Double cr) = Ycbcr(r, g, b);
        (Double ky, Double kcb, Double kcr) = Ycbcr(key.Value.r, key.Value.g, key.Value.b);
        // Luma difference counts at a quarter weight, so chroma mostly decides the distance.
        Double dist = Math.Sqrt((cb - kcb) * (cb - kcb) + (cr - kcr) * (cr - kcr) + 0.25 * (y - ky) * (y - ky));
        Double lo = 0.040 + 0.160 * tolerance;
        Double hi = 0.040 + 0.120 * tolerance;
        // At tolerance 0.5, lo is 0.12 and hi is 0.10, so a distance of 0.17 gives alpha 0.5.
        return Math.Clamp((dist - lo) / hi, 0, 1);
    }

    internal static (Double y, Double cb, Double cr) Ycbcr(Double r, Double g, Double b)
    {
        Double y = 0.299 * r + 0.587 * g + 0.114 * b;
        return (y, (b - y) * 0.564, (r - y) * 0.713);
    }

    /// <summary>Premultiplied RGBA float cube for the live-graph filter.</summary>
    public static Single[] Data(Int32 size, VisualEffectsSpec fx) =>
        Data(size, fx.GreenScreenFadeLevel, ParseKey(fx.GreenScreenKeyColor), fx.GreenScreenKeyMode);

    public static Single[] Data(Int32 size, Double tolerance, (Double r, Double g, Double b)? key,
                                String? mode = null)
    {
        // Four floats per lattice point, so size 64 gives 1,048,576 floats.
        Single[] data = new Single[size * size * size * 4];
        Int32 i = 0;
        Double scale = size - 1;
        for (Int32 bi = 0; bi < size; bi++)
            for (Int32 gi = 0; gi < size; gi++)
                for (Int32 ri = 0; ri < size; ri++)
                {
                    Double r = ri / scale, g = gi / scale, b = bi / scale;
                    Double a = Alpha(r, g, b, tolerance, key, mode);
                    // RGB is multiplied by alpha, which makes the cube premultiplied.
                    data[i++] = (Single)(r * a);
                    data[i++] = (Single)(g * a);
                    data[i++] = (Single)(b * a);
                    data[i++] = (Single)a;
                }
        return data;
    }
}
