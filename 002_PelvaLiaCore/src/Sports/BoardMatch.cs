namespace PelvaLia.Core.Sports;

/// <summary>
/// Pixel-template matching for reading a dot-matrix scoreboard's digits. A digit is identified by
/// zero-mean normalized cross-correlation of a stored render against the captured luminance,
/// found by a coarse 2 px grid search followed by a ±1 px refinement around the best coarse hit.
/// This class holds no pixel data.
/// </summary>
public static class BoardMatch
{
    /// <summary>Population standard deviation of the pixel values; 0 for an empty input.</summary>
    public static double Spread(IReadOnlyList<byte> pixels)
    {
        if (pixels.Count == 0) return 0;
        double mean = pixels.Sum(p => (double)p) / pixels.Count, ss = pixels.Sum(p => (p - mean) * (p - mean));
        return Math.Sqrt(ss / pixels.Count);
    }

    /// <summary>Best zero-mean NCC of <paramref name="template"/> (tw×th, row-major luminance) against
    /// the captured luminance region (iw×ih, row-major). Returns (dx, dy, score) where dx ∈ [0, iw−tw]
    /// and dy ∈ [0, ih−th] is the offset whose window correlates best.
    /// Null if the geometry is degenerate (image smaller than the template, size mismatch, or zero
    /// template variance).</summary>
    public static (int dx, int dy, double score)? Best(IReadOnlyList<byte> template, int tw, int th,
        IReadOnlyList<byte> image, int iw, int ih)
    {
        if (tw <= 0 || th <= 0 || iw < tw || ih < th
            || template.Count != tw * th || image.Count != iw * ih) return null;
        double n = tw * th;
        double tMean = template.Sum(p => (double)p) / n;
        double[] t = template.Select(p => p - tMean).ToArray();
        double tNorm = Math.Sqrt(t.Sum(v => v * v));
        // A flat template has no variance to correlate against.
        if (tNorm <= 0) return null;
        double[] img = image.Select(p => (double)p).ToArray();
        (int dx, int dy, double score) best = (0, 0, -2);
        double score(int x, int y)
        {
            // The window mean is never subtracted: the template terms sum to zero, so Σv·t already
            // equals the centered cross term.
            double S = 0, SS = 0, St = 0;
            for (int ty = 0; ty < th; ty++)
            {
                int row = (y + ty) * iw + x, nrow = ty * tw;
                for (int tx = 0; tx < tw; tx++)
                {
                    double v = img[row + tx]; S += v; SS += v * v; St += v * t[nrow + tx];
                }
            }
            // This is the window's sum of squared deviations, SS − S²/n. A flat window gives 0 and
            // scores −1, still above the −2 start, so an offset is always recorded.
            double num = SS - S * S / n;
            return num > 0 ? St / (Math.Sqrt(num) * tNorm) : -1;
        }
        // Only even offsets are tried. With ih−th = 5, rows 0, 2 and 4 are scanned, and refinement
        // can still reach 5.
        for (int dy = 0; dy <= ih - th; dy += 2)
            for (int dx = 0; dx <= iw - tw; dx += 2)
            {
                double r = score(dx, dy);
                if (r > best.score) best = (dx, dy, r);
            }
        // Snapshot the coarse hit so the refinement box stays fixed while best moves.
        var c = best;
        for (int dy = Math.Max(0, c.dy - 1); dy <= Math.Min(ih - th, c.dy + 1); dy++)
            for (int dx = Math.Max(0, c.dx - 1); dx <= Math.Min(iw - tw, c.dx + 1); dx++)
            {
                double r = score(dx, dy);
                if (r > best.score) best = (dx, dy, r);
            }
        return best;
    }
}
