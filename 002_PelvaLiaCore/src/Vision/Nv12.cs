namespace PelvaLia.Core.Vision;

public static class Nv12
{
    // Convert an NV12 frame (video range, any stride) to BGRA.
    // bgra must hold width * height * 4 bytes.
    public static void ToBgra(System.ReadOnlySpan<byte> data, int stride, int uvOffset, int width,
                              int height, Span<byte> bgra, YuvMatrix matrix = YuvMatrix.Bt709)
    {
        // Each Y row must hold width bytes, so a stride narrower than width cannot be read.
        if (width <= 0 || height <= 0 || stride < width)
            throw new ArgumentException("Bad NV12 geometry.");
        if (bgra.Length < width * height * 4)
            throw new ArgumentException("Destination too small.");

        // Coefficients (ITU-R BT.709 / BT.601).
        var (rv, gu, gv, bu) = matrix == YuvMatrix.Bt709
            ? (1.792741f, 0.213249f, 0.532909f, 2.112402f)
            : (1.596027f, 0.391762f, 0.812968f, 2.017232f);

        for (var y = 0; y < height; y++)
        {
            var yRow = data.Slice(y * stride, width);
            // Two rows share one chroma row, hence y >> 1. An odd width rounds up to the next pair
            // so the last V byte is still read, for example width 5 reads 6 bytes.
            var uvRow = data.Slice(uvOffset + (y >> 1) * stride, (width + 1) & ~1);
            var dst = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                // Video range: Y is 16-235, chroma is offset-binary.
                float Y = (yRow[x] - 16) * 1.164383f;
                // Each horizontal pixel pair shares one interleaved U, V pair, with U at the even
                // byte and V right after it.
                float u = uvRow[x & ~1] - 128;
                float v = uvRow[(x & ~1) + 1] - 128;

                bgra[dst] = Clamp(Y + bu * u);
                bgra[dst + 1] = Clamp(Y - gu * u - gv * v);
                bgra[dst + 2] = Clamp(Y + rv * v);
                bgra[dst + 3] = 255;
                dst += 4;
            }
        }
    }

    // Number of logical rows a capture of `bufferLength` bytes with `stride`
    // can describe.  NV12 is Y (stride x height rows) + UV (stride x height/2).
    public static int PlaneRows(int bufferLength, int stride, int height)
    {
        // Each logical row takes 1.5 strides. For example, 3,110,400 bytes at stride 1920 gives
        // 1080 rows, and the result is never below height.
        var rows = bufferLength * 2 / (3 * Math.Max(1, stride));
        return Math.Max(height, rows);
    }

    /// <summary>
    /// Rounds to the nearest byte instead of truncating.
    /// </summary>
    private static byte Clamp(float v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5f);
}
