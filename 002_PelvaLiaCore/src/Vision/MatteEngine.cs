namespace PelvaLia.Core.Vision;

/// <summary>Preprocess/postprocess pass for a portrait matting model (NCHW float planes):
/// the input size for a short-edge target rounded to a divisor, a bilinear BGRA8 → RGB
/// fill with mean/std normalisation, and the matte → 8-bit alpha conversion.</summary>
public static class MatteMath
{
    /// <returns>Input dimensions for a source, a short-edge target, and a rounding divisor.</returns>
    public static (int Width, int Height) InputSize(int sourceWidth, int sourceHeight, int shortEdge, int divisor = 32)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0) return (0, 0);
        // The short edge lands on shortEdge before rounding. Example: 1920 × 1080 at 512 gives
        // scale 0.474, width 910.2 → 896, height 512.
        double scale = (double)shortEdge / Math.Min(sourceWidth, sourceHeight);
        return (Round(sourceWidth * scale, divisor), Round(sourceHeight * scale, divisor));
    }

    /// <summary>
    /// Nearest multiple of d, halves rounded up, never less than d.
    /// </summary>
    internal static int Round(double v, int d) => System.Math.Max(d, (int)System.Math.Round(v / d, MidpointRounding.AwayFromZero) * d);

    /// <summary>BGRA8 → RGB float planes with two-tap bilinear sampling, normalised as
    /// (value / 255 - mean) / std.</summary>
    public static void FillInput(ReadOnlySpan<byte> bgra, int stride, int sourceWidth, int sourceHeight,
        int width, int height, Span<float> destination, float mean = 0.5f, float std = 0.5f)
    {
        int plane = width * height;
        double xScale = (double)sourceWidth / width;
        double yScale = (double)sourceHeight / height;
        for (int y = 0; y < height; y++)
        {
            // Aligns pixel centres, so the sample grid covers the source evenly in both
            // directions.
            double sy = (y + 0.5) * yScale - 0.5;
            double y0 = Math.Floor(sy);
            // Clamping repeats edge pixels instead of reading outside the image.
            int row0 = Math.Clamp((int)y0, 0, sourceHeight - 1) * stride;
            int row1 = Math.Clamp((int)y0 + 1, 0, sourceHeight - 1) * stride;
            float fy = (float)(sy - y0);
            for (int x = 0; x < width; x++)
            {
                double sx = (x + 0.5) * xScale - 0.5;
                double x0 = Math.Floor(sx);
                int col0 = Math.Clamp((int)x0, 0, sourceWidth - 1) * 4;
                int col1 = Math.Clamp((int)x0 + 1, 0, sourceWidth - 1) * 4;
                float fx = (float)(sx - x0);
                for (int c = 0; c < 3; c++)
                {
                    int channel = 2 - c; // planes are R,G,B; BGRA8 bytes are B,G,R,A
                    float top = bgra[row0 + col0 + channel] * (1f - fx) + bgra[row0 + col1 + channel] * fx;
                    float bottom = bgra[row1 + col0 + channel] * (1f - fx) + bgra[row1 + col1 + channel] * fx;
                    // Output is planar: all R, then all G, then all B; the defaults map 0..255 to
                    // −1..1.
                    destination[c * plane + y * width + x] = ((top * (1f - fy) + bottom * fy) / 255f - mean) / std;
                }
            }
        }
    }

    /// <summary>Foreground probability → 8-bit alpha.</summary>
    public static byte[] ToAlpha(ReadOnlySpan<float> matte)
    {
        var alpha = new byte[matte.Length];
        for (int i = 0; i < alpha.Length; i++)
            alpha[i] = (byte)Math.Clamp((int)MathF.Round(matte[i] * 255f), 0, 255);
        return alpha;
    }
}

public sealed record ModelInfo(string Id, string FileName, string Url, string Sha256, long SizeBytes,
    string License, string UsedFor);

/// <summary>8-bit person alpha mask of Width × Height pixels.</summary>
public sealed record PersonMatte(int Width, int Height, byte[] Alpha);
