namespace PelvaLia.Core.Vision;

/// <summary>
/// Pure homography helpers for the stabilizer — the rescale of a homography estimated on a
/// downscaled work frame back into source pixels, the median translation magnitude of the
/// matches, and the work scale for a frame size.
/// </summary>
public static class HomographyMath
{
    /// <summary>3×3 H estimated on the work frame is rescaled as H_full = S⁻¹ · H_work · S,
    /// where S = diag(scale, scale, 1): the translation terms [2] and [5] are divided by the
    /// scale, the perspective terms [6] and [7] are multiplied by it, the rest stay.
    /// Exactly 9 values with a positive scale, else empty.</summary>
    public static double[] RescaleToSource(ReadOnlySpan<double> h, double scale)
    {
        // Any other length, or a zero or negative scale, gives an empty array.
        if (h.Length != 9 || scale <= 0) return Array.Empty<double>();
        // Works on a copy; the caller's span is not modified.
        var rescaled = h.ToArray();
        // Example: scale 0.5 (half-size work frame) turns a 10 px work translation into 20 source
        // px.
        rescaled[2] /= scale;
        rescaled[5] /= scale;
        rescaled[6] *= scale;
        rescaled[7] *= scale;
        return rescaled;
    }

    /// <summary>Length of the vector of per-axis medians of the match displacements
    /// to − from, using <see cref="Median"/>. Returns null below
    /// <paramref name="minimum"/> matches.</summary>
    public static double? MedianShift(
        ReadOnlySpan<(double X, double Y)> from,
        ReadOnlySpan<(double X, double Y)> to,
        int minimum = 3)
    {
        // Extra points in the longer span are ignored.
        int n = Math.Min(from.Length, to.Length);
        if (n < minimum) return null;
        var dx = new double[n];
        var dy = new double[n];
        for (int i = 0; i < n; i++)
        {
            dx[i] = to[i].X - from[i].X;
            dy[i] = to[i].Y - from[i].Y;
        }
        // Per-axis medians keep a minority of outlier matches from moving the shift.
        double mx = Median(dx);
        double my = Median(dy);
        return Math.Sqrt(mx * mx + my * my);
    }

    /// <summary>Median (sorts in place): middle element, or the mean of the two middle
    /// elements for even counts.</summary>
    public static double Median(double[] values)
    {
        // Callers passing their own array see it reordered.
        Array.Sort(values);
        int mid = values.Length / 2;
        // Example: {1, 4, 2, 9} sorts to {1, 2, 4, 9}, giving (2 + 4) / 2 = 3.
        return values.Length % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2.0;
    }

    /// <summary>min(1, maxEdge / max(width, height)); the caller picks maxEdge.</summary>
    public static double WorkScale(int width, int height, int maxEdge)
        => Math.Min(1.0, (double)maxEdge / Math.Max(1, Math.Max(width, height)));
}
