using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PelvaLia.Media.Recording;

/// <summary>
/// Still-image helpers: thumbnails are 1280×720 landscape JPEGs normalised from whatever the user picked
/// (16:9, target under 2 MB, oversized imports resized and recompressed rather than rejected).
/// </summary>
public static class StillImages
{
    public const int ThumbnailWidth = 1280, ThumbnailHeight = 720;
    /// <summary>
    /// 2 MiB, i.e. 2,097,152 bytes.
    /// </summary>
    public const long ThumbnailMaxBytes = 2 * 1024 * 1024;

    /// <summary>Encode a BGRA buffer to PNG.</summary>
    public static async Task WritePngAsync(string path, ReadOnlyMemory<byte> bgra, int width, int height)
    {
        using var target = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, target);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            (uint)width, (uint)height, 96, 96, bgra.ToArray());
        await encoder.FlushAsync();
        var bytes = await ReadAll(target);
        await File.WriteAllBytesAsync(path, bytes);
    }

    /// <summary>
    /// Decode <paramref name="source"/> (any format Windows can decode), centre-crop to 16:9 and resize to
    /// exactly <see cref="ThumbnailWidth"/>×<see cref="ThumbnailHeight"/>, then encode as JPEG at falling
    /// quality until the result fits <see cref="ThumbnailMaxBytes"/>.
    /// </summary>
    public static async Task NormalizeThumbnailAsync(Stream source, string destination, string displayName,
        double quality = 0.9)
    {
        BitmapDecoder decoder;
        try
        {
            // Any decode failure becomes an IOException naming the file, and the original
            // exception is dropped.
            decoder = await BitmapDecoder.CreateAsync(source.AsRandomAccessStream());
        }
        catch
        {
            throw new IOException($"“{displayName}” could not be read as an image.");
        }

        // Scale so the source covers a 1280×720 box on both axes, then crop the overflow.
        var scale = Math.Max((double)ThumbnailWidth / decoder.OrientedPixelWidth, (double)ThumbnailHeight / decoder.OrientedPixelHeight);
        // Example: a 4000×3000 source gives scale max(0.32, 0.24) = 0.32, so 1280×960, cropped at
        // Y = 120. Math.Max keeps the unsigned crop offsets from wrapping if rounding lands one
        // pixel short.
        var scaledWidth = (uint)Math.Max(ThumbnailWidth, Math.Ceiling(decoder.OrientedPixelWidth * scale));
        var scaledHeight = (uint)Math.Max(ThumbnailHeight, Math.Ceiling(decoder.OrientedPixelHeight * scale));
        // The scale applies before EXIF rotation, so for a quarter turn its width and height swap;
        // the crop bounds are in the rotated image.
        var turned = decoder.OrientedPixelWidth != decoder.PixelWidth;
        var transform = new BitmapTransform
        {
            ScaledWidth = turned ? scaledHeight : scaledWidth, ScaledHeight = turned ? scaledWidth : scaledHeight,
            InterpolationMode = BitmapInterpolationMode.Fant,
            Bounds = new BitmapBounds
            {
                X = (scaledWidth - ThumbnailWidth) / 2, Y = (scaledHeight - ThumbnailHeight) / 2,
                Width = ThumbnailWidth, Height = ThumbnailHeight,
            },
        };

        // EXIF rotation is applied before the crop, so portrait phone photos are cropped upright.
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        var bgra = pixels.DetachPixelData();

        // Re-encode with decreasing quality until the requested budget is met or quality runs out.
        while (true)
        {
            using var target = new InMemoryRandomAccessStream();
            var properties = new BitmapPropertySet { { "ImageQuality", new BitmapTypedValue((float)quality, Windows.Foundation.PropertyType.Single) } };
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, target, properties);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                ThumbnailWidth, ThumbnailHeight, 96, 96, bgra);
            await encoder.FlushAsync();

            var encoded = await ReadAll(target);
            // Quality steps down by 0.1 per attempt. A starting quality of 0.3 or less gives a
            // single attempt.
            quality -= 0.1;
            // The last attempt is written even if it is still over ThumbnailMaxBytes.
            if (encoded.Length <= ThumbnailMaxBytes || quality <= 0.2)
            {
                // Writing to a .tmp sibling and then moving it means a partly written file never
                // replaces the destination.
                var tmp = destination + ".tmp";
                await File.WriteAllBytesAsync(tmp, encoded);
                File.Move(tmp, destination, overwrite: true);
                break;
            }
        }
    }

    private static async Task<byte[]> ReadAll(InMemoryRandomAccessStream ras)
    {
        // The encoder leaves the stream position at the end, so rewind before reading.
        ras.Seek(0);
        var bytes = new byte[ras.Size];
        using var reader = new Windows.Storage.Streams.DataReader(ras);
        await reader.LoadAsync((uint)ras.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }
}
