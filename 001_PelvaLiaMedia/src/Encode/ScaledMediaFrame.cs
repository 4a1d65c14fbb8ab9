/*
 * Shows another frame at a smaller size. Retain retains the source and wraps it. The wrapper runs
 * Downscale on the source's BGRA at its first ReadBgra and caches the result. Disposing the
 * wrapper disposes only the inner retained frame.
 */
using PelvaLia.Core.Recording;

namespace PelvaLia.Media.Encode;

// Presents another frame at a smaller size; the pixels are box-filtered on first read.
public sealed class ScaledMediaFrame : IMediaFrame, IVideoFrameHandle
{
    private readonly IMediaFrame _source;
    private readonly int _width;
    private readonly int _height;

    public ScaledMediaFrame(IMediaFrame source, int width, int height)
    {
        _source = source;
        _width = width;
        _height = height;
    }

    public int Width => _width;
    public int Height => _height;

    public IRetainedFrame Retain() => new Retained(_source.Retain(), _width, _height);

    // Area-average BGRA downscale: each destination pixel is the mean of the source
    // pixels it covers (at least one).
    public static byte[] Downscale(ReadOnlySpan<byte> src, int sw, int sh, int dw, int dh)
    {
        var dst = new byte[dw * dh * 4];
        // When any size is zero or less, nothing is averaged.
        if (sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0) return dst;

        for (int dy = 0; dy < dh; dy++)
        {
            // Integer division maps each destination row to a span of source rows. Math.Max keeps
            // at least one row when upscaling. With sh=1080, dh=720 and dy=1: y0=1 and y1=3, so
            // rows 1 and 2 are averaged.
            int y0 = dy * sh / dh;
            int y1 = Math.Max(y0 + 1, (dy + 1) * sh / dh);
            for (int dx = 0; dx < dw; dx++)
            {
                int x0 = dx * sw / dw;
                int x1 = Math.Max(x0 + 1, (dx + 1) * sw / dw);
                int b = 0, g = 0, r = 0, a = 0, count = 0;
                for (int y = y0; y < y1; y++)
                {
                    // Rows are read at a stride of sw*4, so the source must be tightly packed.
                    var row = src.Slice(y * sw * 4, sw * 4);
                    for (int x = x0; x < x1; x++)
                    {
                        int i = x * 4;
                        b += row[i];
                        g += row[i + 1];
                        r += row[i + 2];
                        a += row[i + 3];
                        count++;
                    }
                }
                int o = (dy * dw + dx) * 4;
                // Integer division truncates the mean: channel values 10 and 11 give 10.
                dst[o] = (byte)(b / count);
                dst[o + 1] = (byte)(g / count);
                dst[o + 2] = (byte)(r / count);
                dst[o + 3] = (byte)(a / count);
            }
        }
        return dst;
    }

    private sealed class Retained : IRetainedFrame, IDisposable
    {
        private readonly IRetainedFrame _inner;
        private readonly int _width;
        private readonly int _height;
        private byte[]? _scaled;

        public Retained(IRetainedFrame inner, int width, int height)
        {
            _inner = inner;
            _width = width;
            _height = height;
        }

        public int Width => _width;
        public int Height => _height;

        public ReadOnlyMemory<byte> ReadBgra() =>
            _scaled ??= Downscale(_inner.ReadBgra().Span, _inner.Width, _inner.Height, _width, _height);

        public void Dispose() => _inner.Dispose();
    }
}
