namespace PelvaLia.Core.Sports;

using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;

/// <summary>The two renders the strip has for a still frame, and their file names.</summary>
public static class HeldStillRender
{
    /// <summary>
    /// Normalizes a camera frame of any pixel order to opaque BGRA, so every consumer
    /// shares the same result.
    /// </summary>
    public static BgraImage Pack(BgraFrame frame)
    {
        var src = frame.Data.Span;
        // Output rows are packed at Width×4 bytes. The source is indexed by Stride, which may
        // include row padding.
        var dst = new byte[frame.Width * frame.Height * 4];
        for (var y = 0; y < frame.Height; y++)
            for (var x = 0; x < frame.Width; x++)
            {
                var s = y * frame.Stride + x * 4;
                var d = (y * frame.Width + x) * 4;
                switch (frame.Order)
                {
                    // Only the color bytes are copied; source alpha is dropped in every order.
                    case PixelOrder.Argb: // A R G B
                        dst[d + 0] = src[s + 3];
                        dst[d + 1] = src[s + 2];
                        dst[d + 2] = src[s + 1];
                        break;
                    case PixelOrder.Rgba: // R G B A
                        dst[d + 0] = src[s + 2];
                        dst[d + 1] = src[s + 1];
                        dst[d + 2] = src[s + 0];
                        break;
                    default: // B G R A
                        dst[d + 0] = src[s + 0];
                        dst[d + 1] = src[s + 1];
                        dst[d + 2] = src[s + 2];
                        break;
                }
                dst[d + 3] = 255;
            }
        return new(dst, frame.Width, frame.Height);
    }

    /// <summary>The person whose center is nearest the frame's center — the spotlight's pick and default.</summary>
    public static RectD? NearestToCenter(IReadOnlyList<RectD> people, int width, int height) =>
        people.Count == 0 ? null : people.OrderBy(p =>
            Math.Pow(p.MidX - width / 2.0, 2) + Math.Pow(p.MidY - height / 2.0, 2)).First();

    /// <summary>Radius = largest side of the person's box × this.</summary>
    public const double SpotlightRadiusFactor = 0.6;
    /// <summary>Outer edge of the dim's falloff, as a multiple of the radius.</summary>
    public const double SpotlightFeather = 1.08;
    /// <summary>Dimmed pixels shed 35% of their brightness and 60% of their color.</summary>
    public const double DimBrightness = -0.35;
    /// <summary>
    /// A dimmed color keeps 40% of its distance from luma.
    /// </summary>
    public const double DimSaturation = 0.4;
    /// <summary>Warm yellow.</summary>
    public static readonly (double R, double G, double B) RingColor = (1.0, 0.85, 0.2);

    /// <summary>Smoothstep between the feather's edges.</summary>
    static double Smooth(double e0, double e1, double x)
    {
        // Expects e0 < e1. x at or below e0 gives 0, and x at or beyond e1 gives 1.
        var t = Math.Clamp((x - e0) / (e1 - e0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Spotlight from a person's box in pixels: inside the person's radius the frame stays
    /// as shot; beyond it everything dims toward its own BT.709 luma, smoothstepped up to
    /// full dim at <see cref="SpotlightFeather"/>× that radius; a ring strokes the radius
    /// in warm yellow. Output opaque.
    /// </summary>
    public static BgraImage Spotlight(BgraImage image, RectD person)
    {
        var w = image.Width;
        var h = image.Height;
        var cx = person.MidX; var cy = person.MidY;
        // A 200×300 box gives r = 180, with full dim from 194.4 outward.
        var r = SpotlightRadiusFactor * Math.Max(person.Width, person.Height);
        // The ring is at least 4 px wide; on a 1080-row frame it is 6 px.
        var ring = Math.Max(4, h / 180.0);
        var src = image.Bgra;
        var dst = new byte[src.Length];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                double b = src[i] / 255.0, g = src[i + 1] / 255.0, rr = src[i + 2] / 255.0;
                // Distance is measured from the pixel's center, not its corner.
                var dist = Math.Sqrt((x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy));
                var mix = Smooth(r, r * SpotlightFeather, dist);
                // Within r the mix is 0 and the pixel passes through as shot.
                if (mix > 0)
                {
                    var luma = 0.2126 * rr + 0.7152 * g + 0.0722 * b;
                    // A mid-gray pixel (luma 0.5) dims to 0.15.
                    var dr = Math.Clamp(luma + (rr - luma) * DimSaturation + DimBrightness, 0, 1);
                    var dg = Math.Clamp(luma + (g - luma) * DimSaturation + DimBrightness, 0, 1);
                    var db = Math.Clamp(luma + (b - luma) * DimSaturation + DimBrightness, 0, 1);
                    rr += (dr - rr) * mix; g += (dg - g) * mix; b += (db - b) * mix;
                }
                // Ring: a stroke centered on r, width `ring`.
                var d2 = Math.Abs(dist - r);
                if (d2 < ring / 2)
                {
                    // With a 6 px ring, coverage is full within 2.5 px of r and falls to 0.5 at
                    // the 3 px edge.
                    var cov = Math.Clamp(ring / 2 - d2 + 0.5, 0, 1); // half-pixel coverage, both edges
                    rr += (RingColor.R - rr) * cov; g += (RingColor.G - g) * cov; b += (RingColor.B - b) * cov;
                }
                dst[i] = (byte)Math.Round(Math.Clamp(b, 0, 1) * 255);
                dst[i + 1] = (byte)Math.Round(Math.Clamp(g, 0, 1) * 255);
                dst[i + 2] = (byte)Math.Round(Math.Clamp(rr, 0, 1) * 255);
                dst[i + 3] = 255;
            }
        return new(dst, w, h);
    }

    /// <summary>"Photo Finish 14-23-05.png" / "Spotlight 14-23-05.png".</summary>
    public static string FileName(HeldFrameKind kind, DateTime time) =>
        $"{(kind == HeldFrameKind.PhotoFinish ? "Photo Finish" : "Spotlight")} {time:HH-mm-ss}.png";
}
