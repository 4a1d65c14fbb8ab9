/*
 * Decodes image files, and asks a host callback for "poster:" sources, into premultiplied BGRA
 * pixels. It turns them into Direct2D bitmaps cached per device context and source. Get reuses a
 * bitmap only while a decoded entry exists whose stamp still matches the file's last-write time.
 * Otherwise it decodes again outside the lock and replaces the bitmap. Retain and Dispose remove
 * bitmaps and decoded entries in bulk under the same lock.
 */
using System.Runtime.InteropServices;
using PelvaLia.Core.Overlays;
using Vortice.Direct2D1;
using Vortice.DCommon;
using Vortice.Mathematics;
using Vortice.WIC;

namespace PelvaLia.Media.Graphics;

/// <summary>
/// Decodes overlay images + emoji posters (WIC → premultiplied BGRA32, the layer format) and
/// uploads them to D2D bitmaps cached per device. Keyed by source path/spec; change detection
/// uses file mtime. Thread-safe; the D2D bitmaps themselves must be used on the device-owning
/// thread.
/// </summary>
public sealed partial class ImageStore : IOverlayBitmaps, IDisposable
{
    private readonly IWICImagingFactory _wic = new();
    private readonly Dictionary<string, (long stamp, DecodedImage? img)> _decoded = new();
    /// <summary>
    /// Keyed by the device context's native pointer, so two contexts rendering the same source each
    /// get their own bitmap.
    /// </summary>
    private readonly Dictionary<(nint ctx, string src), ID2D1Bitmap> _bitmaps = new();
    private readonly object _gate = new();

    /// <summary>Resample decoded images whose longest side exceeds this.</summary>
    public int MaxSide { get; set; } = 8192;
    /// <summary>LRU cap on retained decoded (CPU-side) bitmaps.</summary>
    public int MaxDecoded { get; set; } = 48;
    /// <summary>Host-supplied poster renderer.</summary>
    public Func<string, DecodedImage?>? PosterProvider { get; set; }

    private static long StampOf(string source)
    {
        // Poster sources and files whose time cannot be read both get stamp 0, so they never count
        // as changed.
        if (source.StartsWith("poster:", StringComparison.Ordinal)) return 0;
        try { return File.GetLastWriteTimeUtc(source).Ticks; }
        catch (Exception) { return 0; }
    }

    private DecodedImage? DecodeFile(string path)
    {
        // Only the first frame is used, so an animated or multi-page file shows its first image.
        using var decoder = _wic.CreateDecoderFromFileName(path, FileAccess.Read, DecodeOptions.CacheOnDemand);
        using var frame = decoder.GetFrame(0);
        using var converter = _wic.CreateFormatConverter();
        converter.Initialize(frame, Vortice.WIC.PixelFormat.Format32bppPBGRA);
        int w = converter.Size.Width, h = converter.Size.Height;
        IWICBitmapSource source = converter;
        IWICBitmapScaler? scaler = null;
        if (Math.Max(w, h) > MaxSide)
        {
            // The scale keeps the aspect ratio: a 10000×5000 image with MaxSide 8192 gives k =
            // 0.8192 and a 8192×4096 result.
            double k = (double)MaxSide / Math.Max(w, h);
            w = Math.Max(1, (int)(w * k));
            h = Math.Max(1, (int)(h * k));
            scaler = _wic.CreateBitmapScaler();
            scaler.Initialize(converter, (uint)w, (uint)h, Vortice.WIC.BitmapInterpolationMode.Fant);
            source = scaler;
        }
        // Rows are packed with no padding, so the stride is exactly width × 4, matching
        // DecodedImage.Stride.
        var pixels = new byte[w * h * 4];
        source.CopyPixels((uint)(w * 4), pixels);
        // The scaler is disposed only after CopyPixels, because it pulls pixels lazily from the
        // converter.
        scaler?.Dispose();
        return new DecodedImage(pixels, w, h);
    }

    /// <summary>The device bitmap for a source, creating (and caching) it on first request.</summary>
    public ID2D1Bitmap? Get(ID2D1DeviceContext context, string source, out int width, out int height)
    {
        width = height = 0;
        var key = (context.NativePointer, source);
        lock (_gate)
        {
            // A hit needs both a cached bitmap and a decoded entry whose stamp is current; if
            // either is missing, the source is decoded again.
            if (_bitmaps.TryGetValue(key, out var bitmap) && _decoded.TryGetValue(source, out var entry)
                && entry.stamp == StampOf(source) && entry.img is { } cached)
            {
                width = cached.Width;
                height = cached.Height;
                return bitmap;
            }
        }
        var decoded = Decode(source);
        if (decoded is null) return null;
        lock (_gate)
        {
            // Any older bitmap for this context and source is disposed before the new one takes
            // its key.
            if (_bitmaps.Remove(key, out var stale)) stale.Dispose();
        }
        ID2D1Bitmap created;
        // The array is pinned so the garbage collector cannot move it while CreateBitmap reads
        // from its address.
        var pin = GCHandle.Alloc(decoded.Bgra, GCHandleType.Pinned);
        try
        {
            created = context.CreateBitmap(
                new SizeI(decoded.Width, decoded.Height), pin.AddrOfPinnedObject(), (uint)decoded.Stride,
                new BitmapProperties1(new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
                                      96f, 96f, BitmapOptions.None));
        }
        finally
        {
            pin.Free();
        }
        lock (_gate) _bitmaps[key] = created;
        width = decoded.Width;
        height = decoded.Height;
        return created;
    }

    /// <summary>Drops bitmaps whose source is no longer referenced (timeline GC).</summary>
    public void Retain(IReadOnlySet<string> sources)
    {
        lock (_gate)
        {
            // Removal covers every device context holding an unreferenced source; keys are copied
            // to a list first because the dictionary changes during the loop.
            foreach (var key in _bitmaps.Keys.Where(k => !sources.Contains(k.src)).ToList())
            {
                _bitmaps[key].Dispose();
                _bitmaps.Remove(key);
            }
            foreach (var key in _decoded.Keys.Where(k => !sources.Contains(k)).ToList()) _decoded.Remove(key);
        }
    }

    /// <summary>
    /// Callers must already hold the lock.
    /// </summary>
    private void ClearLocked()
    {
        foreach (var b in _bitmaps.Values) b.Dispose();
        _bitmaps.Clear();
        _decoded.Clear();
    }

    public void Dispose()
    {
        lock (_gate) ClearLocked();
        _wic.Dispose();
    }
}
