using System;
using System.Collections.Generic;
using System.Linq;

using Windows.UI;

namespace PelvaLia.App.Theme;

/// <summary>
/// WCAG luminance-and-mix helpers for accent colors that land on tinted fills
/// or are laid over different surfaces.
/// </summary>
public static class Contrast
{
    /// <summary>
    /// BestInk and InkOn choose between this near-black and White. Opaque composites over pure
    /// black instead.
    /// </summary>
    private static readonly Color Black = Color.FromArgb(0xFF, 0x1C, 0x1C, 0x1E);
    private static readonly Color White = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);

    /// <summary>
    /// The surface stack a pane's chrome controls sit on — canvas, pane, tile,
    /// with the pane and tile composited over the opaque canvas — stored by
    /// <see cref="ThemeApplier"/> on every apply. Empty until then.
    /// </summary>
    public static Color[] Surfaces { get; set; } = Array.Empty<Color>();

    /// <summary>Body-copy contrast target (WCAG AA).</summary>
    public const double Text = 4.5;

    /// <summary>
    /// Porter-Duff source-over: composite <paramref name="top"/> over
    /// <paramref name="under"/>. Opaque colors pass through untouched.
    /// </summary>
    public static Color Over(Color top, Color under)
    {
        // Alpha acts as a 0 to 1 weight. At 255 the under color drops out, and at 0 the result is
        // under. Example: top R 255 at A 128 over R 0 gives 128.
        var a = top.A / 255d;
        byte Mix(byte t, byte u) => (byte)Math.Round(t * a + u * (1 - a));
        // The result is always opaque, and under's own alpha is ignored.
        return Color.FromArgb(0xFF, Mix(top.R, under.R), Mix(top.G, under.G), Mix(top.B, under.B));
    }

    /// <summary>
    /// The theme-safe color for an accent: an opaque color is held to the
    /// body-copy target against the applied <see cref="Surfaces"/>; a
    /// translucent color, or any color before a theme is applied, passes
    /// through unchanged.
    /// </summary>
    public static Color ForTheme(Color c) =>
        c.A < 0xFF || Surfaces.Length == 0 ? c : Readable(c, Surfaces);

    /// <summary>
    /// <paramref name="c"/> composited over the theme's opaque defaults
    /// (white by day, black by night) — pickable inks must be opaque.
    /// </summary>
    public static Color Opaque(Color c, bool day) =>
        c.A == 0xFF ? c : Over(c, day ? White : Color.FromArgb(0xFF, 0, 0, 0));

    /// <summary>WCAG relative luminance, 0 (black) to 1 (white).</summary>
    public static double Luminance(Color c)
    {
        double Ch(byte v)
        {
            double u = v / 255d;
            // This is sRGB linearisation with the 0.03928 cutoff, and alpha is ignored. Example:
            // channel 128 becomes about 0.216.
            return u <= 0.03928 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }

    /// <summary>WCAG contrast ratio, 1 (identical) to 21 (black on white).</summary>
    public static double Ratio(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // The 0.05 term keeps the ratio finite against black and caps it at 21, which is 1.05 /
        // 0.05. Argument order does not matter.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// The ink for text on a tinted <paramref name="fill"/>:
    /// <paramref name="preferred"/> while it clears the body-copy target on
    /// that fill, else whichever of the dark and light endpoints has the
    /// higher contrast ratio.
    /// </summary>
    public static Color BestInk(Color fill, Color preferred)
    {
        // Exactly 4.5 counts as clearing, so the preferred ink is kept.
        if (Ratio(preferred, fill) >= Text) return preferred;
        // A tie between the endpoints goes to the dark one.
        return Ratio(Black, fill) >= Ratio(White, fill) ? Black : White;
    }

    /// <summary>
    /// The more legible of the dark and light endpoints over an arbitrary
    /// <paramref name="fill"/>, with no preferred color in the running.
    /// </summary>
    public static Color InkOn(Color fill) =>
        Ratio(Black, fill) >= Ratio(White, fill) ? Black : White;

    /// <summary>
    /// <paramref name="color"/> blended the minimum amount that clears
    /// <paramref name="target"/> against every background: returned as is
    /// when it already clears them all, else blended toward black (when the
    /// first background is light) or toward white in 2.5% steps; the first
    /// blend that clears every background wins, and the full blend is
    /// returned when none does.
    /// </summary>
    public static Color Readable(Color color, IReadOnlyList<Color> backgrounds, double target = Text)
    {
        if (backgrounds.Count == 0 || backgrounds.All(b => Ratio(color, b) >= target))
            return color;
        // Only the first background sets the direction; the rest are only checked. Mid grey 128
        // has luminance about 0.216, so it darkens.
        bool darken = Luminance(backgrounds[0]) > 0.18;
        Color c = color;
        for (int step = 1; step <= 40; step++)
        {
            // t runs from 0.025 to 1, so step 40 is pure black or pure white and the loop always
            // ends.
            double t = step / 40d;
            byte Mix(byte v) => (byte)Math.Round(darken ? v * (1 - t) : v + (255 - v) * t);
            // The input alpha is kept.
            c = Color.FromArgb(color.A, Mix(color.R), Mix(color.G), Mix(color.B));
            if (backgrounds.All(b => Ratio(c, b) >= target)) return c;
        }
        // This is reached only when even the full blend misses some background.
        return c;
    }
}
