/*
 * Normalises camera frames into tightly packed 4-byte pixel buffers and shrinks them. BgraFromBgrx
 * copies each padded source row, optionally flipping and forcing alpha to 255; BgraFromUyvy
 * decodes packed pairs through WritePixel. Downsample keeps every step-th pixel, and StepFor picks
 * a step that fits a longest-edge limit.
 */
namespace PelvaLia.Core.Cameras;

/// <summary>Pixel-format normalisation to tightly packed BGRA: padded row pitches, BGRX
/// and packed UYVY sources.</summary>
public static class PixelConvert
{
    public static void BgraFromBgrx(ReadOnlySpan<byte> src, int srcStride, int width, int height, Span<byte> dst, bool forceOpaque, bool flipVertical = false)
    {
        var row = width * 4;
        for (var y = 0; y < height; y++)
        {
            var s = src.Slice(y * srcStride, row);
            // A flip writes source row y to destination row height-1-y; with height 4, row 0 lands
            // in row 3.
            var d = dst.Slice((flipVertical ? height - 1 - y : y) * row, row);
            s.CopyTo(d);
            // Offset 3 of each 4-byte pixel is alpha.
            if (forceOpaque) for (var i = 3; i < row; i += 4) d[i] = 255;
        }
    }

    /// Packed 8-bit UYVY. No alpha in the source, so every pixel is written opaque.
    public static void BgraFromUyvy(ReadOnlySpan<byte> src, int srcStride, int width, int height, Span<byte> dst)
    {
        var row = width * 4;
        for (var y = 0; y < height; y++)
        {
            var s = src.Slice(y * srcStride);
            var d = dst.Slice(y * row, row);
            // Each 4-byte group U Y0 V Y1 yields two pixels sharing one chroma pair; with an odd
            // width the second pixel of the last group is skipped.
            for (var x = 0; x + 1 < width + 1; x += 2)
            {
                var u = s[x * 2] - 128; var y0 = s[x * 2 + 1];
                var v = s[x * 2 + 2] - 128; var y1 = s[x * 2 + 3];
                WritePixel(d, x, y0, u, v);
                if (x + 1 < width) WritePixel(d, x + 1, y1, u, v);
            }
        }
    }

    private static void WritePixel(Span<byte> d, int x, int y, int u, int v)
    {
        var c = y - 16;
        c = Math.Max(0, c);                       // clamp the luma code below black.
        const int s = 298;                        // fixed point /256
        // The coefficients are fixed point scaled by 256: luma 235 gives c=219, (298*219+128)>>8 =
        // 255, full white.
        var r = (s * c + 459 * v + 128) >> 8;
        var g = (s * c - 55 * u - 136 * v + 128) >> 8;
        var b = (s * c + 541 * u + 128) >> 8;
        var o = x * 4;
        d[o] = (byte)Math.Clamp(b, 0, 255);
        d[o + 1] = (byte)Math.Clamp(g, 0, 255);
        d[o + 2] = (byte)Math.Clamp(r, 0, 255);
        d[o + 3] = 255;
    }

    /// Nearest-neighbour decimate by an integer step.
    public static BgraFrame Downsample(BgraFrame src, int step)
    {
        step = Math.Max(1, step);
        if (step == 1) return src;
        // Dividing by step keeps at least one pixel per axis; width 3 at step 4 still gives w=1.
        var w = Math.Max(1, src.Width / step);
        var h = Math.Max(1, src.Height / step);
        var data = new byte[w * h * 4];
        var srcSpan = src.Data.Span;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
                srcSpan.Slice(y * step * src.Stride + x * step * 4, 4).CopyTo(data.AsSpan((y * w + x) * 4, 4));
        }
        return new BgraFrame(data, w, h, w * 4, src.Order);
    }

    /// <summary>
    /// Example: 1920x1080 with maxEdge 640 gives step 3, while 1921 wide gives 4; maxEdge below 1
    /// counts as 1.
    /// </summary>
    public static int StepFor(int width, int height, int maxEdge) =>
        Math.Max(1, (int)Math.Ceiling((double)Math.Max(width, height) / Math.Max(1, maxEdge)));
}
