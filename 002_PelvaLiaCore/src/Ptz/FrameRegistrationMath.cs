namespace PelvaLia.Core.Ptz;

/// <summary>How far the four frame corners drift under a 3×3 warp — the pixels-per-frame scale in the image.</summary>
public static class FrameRegistrationMath
{
    /// <summary>
    /// Largest distance any frame corner moves under the warp, in pixels. Null when the warp is not
    /// 3×3, sends a corner to infinity, or gives a non-finite result.
    /// </summary>
    public static double? MaximumCornerTravel(ReadOnlySpan<double> warp, double width, double height)
    {
        // Exactly nine entries, read row-major. Any other length yields no measurement rather than
        // a guess.
        if (warp.Length != 9) return null;
        double maximum = 0;

        // The 4 corners of the frame: (0,0) (w,0) (0,h) (w,h). The 3x3 transform is applied as a
        // full projective warp, including its perspective row.
        var points = new (double X, double Y)[] { (0, 0), (width, 0), (0, height), (width, height) };
        foreach (var (x, y) in points)
        {
            double mappedX = warp[0] * x + warp[1] * y + warp[2];
            double mappedY = warp[3] * x + warp[4] * y + warp[5];
            double denominator = warp[6] * x + warp[7] * y + warp[8];
            // A near-zero homogeneous divisor sends a corner to infinity, so no travel is reported
            // at all.
            if (Math.Abs(denominator) <= 1e-6) return null;
            // For example, an identity warp with warp[2] = 5 moves every corner by 5 px, so the
            // result is 5.
            double dx = mappedX / denominator - x, dy = mappedY / denominator - y;
            if (!double.IsFinite(dx) || !double.IsFinite(dy)) return null;
            maximum = Math.Max(maximum, Math.Sqrt(dx * dx + dy * dy));
        }
        return maximum;
    }
}

/// <summary>
/// Mean absolute per-channel difference between two frames, over a sparse sample grid — how much
/// the whole image changed, as a fraction from 0 to 1. Zero when either frame is missing or empty.
/// </summary>
public static class FrameDifference
{
    public static double Between(PelvaLia.Core.Cameras.BgraFrame? a, PelvaLia.Core.Cameras.BgraFrame? b, int step = 24)
    {
        if (a is not { } first || b is not { } second) return 0;
        // Only the overlapping top-left region is compared when the two frames differ in size.
        int width = Math.Min(first.Width, second.Width), height = Math.Min(first.Height, second.Height);
        if (width <= 0 || height <= 0) return 0;
        // 765 = 3 channels × 255: per-pixel difference, normalised to 0...1.
        var p = first.Data.Span;
        var q = second.Data.Span;
        double total = 0;
        int samples = 0;
        for (int y = 0; y < height; y += step)
            for (int x = 0; x < width; x += step)
            {
                // Four bytes per pixel are assumed. Only the first three are compared, so alpha
                // never counts.
                int i = y * first.Stride + x * 4, j = y * second.Stride + x * 4;
                // Samples that would read past either buffer are skipped and do not enter the
                // average.
                if (i + 2 >= p.Length || j + 2 >= q.Length) continue;
                int d = Math.Abs(p[i] - q[j]) + Math.Abs(p[i + 1] - q[j + 1]) + Math.Abs(p[i + 2] - q[j + 2]);
                // For example, a full 255 difference in one channel adds 255 / 765 ≈ 0.33 for that
                // sample.
                total += d / 765.0;
                samples++;
            }
        return samples > 0 ? total / samples : 0;
    }
}
