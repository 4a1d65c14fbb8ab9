using PelvaLia.Core.Companion.Link;
using PelvaLia.Media.Compositor;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PelvaLia.Media.Jpeg;

/// <summary>
/// The companion-link preview JPEG producer. Acts as a program sink, keeps the most
/// recent <see cref="ProgramFrame"/> and serves preview requests from it — one readback
/// serves every requested tier.
///
/// The retained frame is AddRef'd under the gate and released only after the readback
/// returns, so the compositor cannot recycle the texture being read back.
/// </summary>
public sealed class ProgramPreviewSource : IProgramPreviewSource, IProgramFrameSink, IDisposable
{
    private readonly ProgramCompositor _compositor;
    private readonly object _gate = new();
    private ProgramFrame? _latest;

    // Readback cache: `_pixels` is the BGRA copy for the most recent frame sequence that
    // was read back, so the same frame is never read back twice.
    private byte[]? _pixels;
    private long _pixelsSequence = -1;
    private int _pixelsWidth;
    private int _pixelsHeight;

    public ProgramPreviewSource(ProgramCompositor compositor) => _compositor = compositor;

    /// <inheritdoc />
    public bool IsLive => true;

    /// <summary>Program sink: retains the frame for the next preview request.</summary>
    public void OnProgramFrame(ProgramFrame frame)
    {
        // Take the reference before the swap. It is owned by _latest until it is replaced or
        // disposed.
        frame.AddRef();
        ProgramFrame? released;
        lock (_gate)
        {
            released = _latest;
            _latest = frame;
        }

        // The replaced frame is released outside the gate.
        released?.Release();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<int, EncodedPreview>?> EncodeAsync(IReadOnlyCollection<int> maxHeights)
    {
        ProgramFrame? frame;
        byte[]? cached = null;
        int width = 0, height = 0;
        lock (_gate)
        {
            frame = _latest;
            if (frame == null) return null;

            // An extra reference taken under the gate keeps the frame alive after the lock, even
            // if OnProgramFrame replaces and releases _latest meanwhile.
            frame.AddRef();

            // Same sequence as the last readback: reuse those pixels instead of reading the
            // texture again.
            if (_pixels != null && _pixelsSequence == frame.Sequence)
            {
                cached = _pixels;
                width = _pixelsWidth;
                height = _pixelsHeight;
            }
        }

        byte[] pixels;
        try
        {
            if (cached == null)
            {
                // Synchronous readback on the caller's thread, outside the gate.
                pixels = _compositor.ReadBack(frame);
                width = frame.Width;
                height = frame.Height;
                lock (_gate)
                {
                    _pixels = pixels;
                    _pixelsSequence = frame.Sequence;
                    _pixelsWidth = width;
                    _pixelsHeight = height;
                }
            }
            else
            {
                pixels = cached;
            }
        }
        finally
        {
            // The frame is released once its pixels are in a CPU array, so the JPEG encoding below
            // never holds the texture.
            frame.Release();
        }

        var result = new Dictionary<int, EncodedPreview>();
        // Duplicate heights are encoded once. An empty request yields an empty dictionary; null
        // means no frame has arrived yet.
        foreach (int maxHeight in maxHeights.Distinct())
        {
            var (w, h) = ProgramPreview.Fit(width, height, maxHeight);
            // A tier whose fitted width is not positive is left out, so the result may lack some
            // requested heights.
            if (w <= 0) continue;
            var jpeg = await WicJpeg.EncodeAsync(pixels, width, height, w, h, ProgramPreview.JpegQuality(maxHeight))
                .ConfigureAwait(false);
            result[maxHeight] = new EncodedPreview(jpeg, w, h);
        }

        return result;
    }

    public void Dispose()
    {
        ProgramFrame? latest;
        lock (_gate)
        {
            latest = _latest;
            _latest = null;
        }

        latest?.Release();
    }
}

/// <summary>
/// Companion-link JPEG encoding through the <c>Windows.Graphics.Imaging</c> encoder.
/// </summary>
public static class WicJpeg
{
    public static async Task<byte[]> EncodeAsync(
        ReadOnlyMemory<byte> bgra, int width, int height, int outWidth, int outHeight, double quality)
    {
        using var stream = new InMemoryRandomAccessStream();
        var properties = new BitmapPropertySet
        {
            { "ImageQuality", new BitmapTypedValue((float)Math.Clamp(quality, 0, 1), Windows.Foundation.PropertyType.Single) },
        };

        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, properties);
        // Rows are taken as tightly packed, with exactly width*height*4 bytes. Alpha is ignored
        // and 96 dpi is nominal.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            (uint)width, (uint)height, 96, 96, bgra.Slice(0, width * height * 4).ToArray());
        // The scaling transform is set only when the output size differs from the source.
        if (outWidth != width || outHeight != height)
        {
            encoder.BitmapTransform.ScaledWidth = (uint)outWidth;
            encoder.BitmapTransform.ScaledHeight = (uint)outHeight;
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }

        await encoder.FlushAsync();
        // Flushing leaves the position at the end, so rewind before copying the encoded bytes out.
        stream.Seek(0);

        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream);
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }
}
