using System.Globalization;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Photo Finish and Spotlight: still moments taken from the replay buffer.
/// </summary>
public static class StillFrames
{
    /// <summary>Spotlight's target is the box closest to the frame's centre.</summary>
    public static RectD? SpotlightTarget(IReadOnlyList<RectD> boxes)
    {
        RectD? best = null;
        var bestDistance = double.MaxValue;
        foreach (var b in boxes)
        {
            var d = Math.Sqrt((b.MidX - 0.5) * (b.MidX - 0.5) + (b.MidY - 0.5) * (b.MidY - 0.5));
            // The comparison is strict, so on equal distances the earlier box wins. An empty list
            // leaves best null.
            if (d >= bestDistance) continue;
            bestDistance = d;
            best = b;
        }
        return best;
    }

    /// <summary>
    /// DimStrength keeps 40% of each channel's distance from luminance, and Darkness is then
    /// subtracted from the result.
    /// </summary>
    const double DimStrength = 0.4;
    const double Darkness = 0.35;
    const double BandWidth = 0.08;

    /// <summary>Dims and desaturates the frame outside the target's soft mask, then draws a ring around the target.</summary>
    public static void RenderSpotlight(byte[] bgra, int width, int height, int stride, RectD target)
    {
        // The target is in 0–1 frame units, so its centre is scaled to pixels here.
        var fx = target.MidX * width;
        var fy = target.MidY * height;
        var radius = Radius(target, width, height);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var distance = Math.Sqrt((x + 0.5 - fx) * (x + 0.5 - fx) + (y + 0.5 - fy) * (y + 0.5 - fy));
            var m = Mask(distance, radius);
            // Pixels fully inside the radius are left untouched.
            if (m >= 1) continue;
            // Four bytes per pixel, with stride bytes per row; alpha at o + 3 is never changed.
            var o = y * stride + x * 4;
            var b = bgra[o] / 255.0;
            var g = bgra[o + 1] / 255.0;
            var r = bgra[o + 2] / 255.0;
            // ITU-R 709 luminance: 0.2125R + 0.7154G + 0.0721B.
            var lum = 0.2125 * r + 0.7154 * g + 0.0721 * b;
            // Example: with luminance 0.5 and a channel of 1.0, the result is 0.5 + 0.5 × 0.4 −
            // 0.35 = 0.35, and it is clamped to 0–1.
            double Dim(double c) => Math.Min(1, Math.Max(0, lum + (c - lum) * DimStrength - Darkness));
            // Inside the band, m blends the dimmed value back toward the original.
            bgra[o] = (byte)Math.Round((Dim(b) * (1 - m) + b * m) * 255);
            bgra[o + 1] = (byte)Math.Round((Dim(g) * (1 - m) + g * m) * 255);
            bgra[o + 2] = (byte)Math.Round((Dim(r) * (1 - m) + r * m) * 255);
        }
        // The ring is drawn after dimming, so it keeps full strength.
        var w = RingWidth(height);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // This is the distance outside the stroke: 0.5 or more is clear, and −0.5 or less is
            // fully inside, which gives a one-pixel antialiased edge.
            var ring = Math.Abs(Math.Sqrt((x + 0.5 - fx) * (x + 0.5 - fx) + (y + 0.5 - fy) * (y + 0.5 - fy)) - radius) - w / 2;
            if (ring > 0.5) continue;
            var a = Math.Min(1, Math.Max(0, 0.5 - ring));
            var o = y * stride + x * 4;
            // The stroke is written in B, G, R order at 0.2, 0.85 and 1.0 of full scale.
            bgra[o] = (byte)Math.Round(bgra[o] * (1 - a) + 51 * a);
            bgra[o + 1] = (byte)Math.Round(bgra[o + 1] * (1 - a) + 216.75 * a);
            bgra[o + 2] = (byte)Math.Round(bgra[o + 2] * (1 - a) + 255 * a);
        }
    }

    /// <summary>A target's mask radius: a fraction of its larger side in pixels.</summary>
    public static double Radius(RectD target, int width, int height)
        => Math.Max(target.Width * width, target.Height * height) * 0.6;

    /// <summary>The ring's width: a 180th of the height, at least four pixels.</summary>
    public static double RingWidth(int height) => Math.Max(4, height / 180.0);

    /// <summary>Hard inside the radius, a linear band out through eight percent past it, nothing beyond.</summary>
    public static double Mask(double distance, double radius)
    {
        if (distance <= radius) return 1;
        var fadeEnd = radius * (1 + BandWidth);
        if (distance >= fadeEnd) return 0;
        // Example: with radius 129.6, the band ends at 129.6 × 1.08 ≈ 139.97. Halfway through it,
        // at distance 134.8, the mask is 0.5.
        return 1 - (distance - radius) / (radius * BandWidth);
    }

    /// <summary>The moment a still is taken at: Photo Finish uses the latest end when known, everything else now.</summary>
    public static double MomentFor(HeldFrameKind kind, double? latestEnd, double now)
        => kind == HeldFrameKind.PhotoFinish ? latestEnd ?? now : now;

    /// <summary>"Photo Finish 14-32-08.png" / "Spotlight 14-32-08.png".</summary>
    public static string StillFileName(HeldFrameKind kind, DateTime local)
        => (kind == HeldFrameKind.PhotoFinish ? "Photo Finish" : "Spotlight") + " " + local.ToString("HH-mm-ss", CultureInfo.InvariantCulture) + ".png";

    /// <summary>The message shown when no player is found to spotlight.</summary>
    public static string NoPlayerFound => L10n.Get("No player was found to spotlight, so the frame is held as it is.");

    public static string NoFrame => L10n.Get("That moment is no longer in the replay buffer.");
}

/// <summary>Clears a logo's near-white background where it touches the image's edges.</summary>
public static class LogoCleanup
{
    /// <summary>How far below white a channel may sit and still count as background.</summary>
    public const byte DefaultTolerance = 24;

    /// <summary>Clears, in place, the near-white pixels reachable from the edges of a row-major RGBA frame; returns the pixels cleared.</summary>
    public static int ClearEdgeWhite(byte[] rgba, int width, int height, byte tolerance = DefaultTolerance)
    {
        // An empty frame is left untouched and reports zero pixels cleared.
        if (width <= 0 || height <= 0) return 0;
        // With the default tolerance of 24, each of R, G and B must be at least 231.
        var floor = 255 - tolerance;
        // Pixels that are already fully transparent are not background here, so the fill does not
        // pass through them.
        bool IsBackground(int t) => rgba[t + 3] > 0 && rgba[t] >= floor && rgba[t + 1] >= floor && rgba[t + 2] >= floor;
        // Corners and one-pixel-wide frames push the same index more than once; visited makes each
        // pixel count once.
        var visited = new bool[width * height];
        var stack = new Stack<int>();
        for (var x = 0; x < width; x++)
        { stack.Push(x); stack.Push((height - 1) * width + x); }
        for (var y = 0; y < height; y++) { stack.Push(y * width); stack.Push(y * width + width - 1); }
        var cleared = 0;
        while (stack.Count > 0)
        {
            var p = stack.Pop();
            if (visited[p]) continue;
            visited[p] = true;
            var i = p * 4;
            if (!IsBackground(i)) continue; // a kept pixel bounds the fill
            rgba[i] = rgba[i + 1] = rgba[i + 2] = rgba[i + 3] = 0;
            ++cleared;
            // The fill is four-connected, so white regions touching only diagonally stay separate.
            // The explicit stack avoids recursion depth on large images.
            var x = p % width;
            var y = p / width;
            if (x > 0) stack.Push(p - 1);
            if (x < width - 1) stack.Push(p + 1);
            if (y > 0) stack.Push(p - width);
            if (y < height - 1) stack.Push(p + width);
        }
        return cleared;
    }
}
