using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using PelvaLia.Core.Sports;
using PelvaLia.Media.Recording;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Sponsor media for the booth: images are decoded and PNGs written through the Windows imaging API, and
/// video durations and poster frames come from the Media Foundation file reader.
/// </summary>
public sealed class WicSponsorMedia : ISponsorMedia
{
    /// <summary>An image as BGRA, or null when the file does not decode to one.</summary>
    public (byte[] Pixels, int Width, int Height)? DecodeImage(string path)
    {
        try
        {
            // On the thread pool, and waited for.
            return Task.Run(async () =>
            {
                using var file = File.OpenRead(path);
                var decoder = await BitmapDecoder.CreateAsync(file.AsRandomAccessStream());
                var pixels = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                    new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
                return (pixels.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight);
            }).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or InvalidOperationException)
        {
            return null;   // an unreadable file is not a broken booth — its asset simply contributes nothing
        }
    }

    public bool WritePng(string path, byte[] bgra, int width, int height)
    {
        try
        {
            Task.Run(async () =>
            {
                using var stream = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                encoder.SetPixelData(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                    (uint)width, (uint)height, 96, 96, bgra);
                await encoder.FlushAsync();
                // Rewind so the encoded bytes are read back from the start.
                stream.Seek(0);

                var bytes = new byte[stream.Size];
                using var reader = new DataReader(stream);
                await reader.LoadAsync((uint)stream.Size);
                reader.ReadBytes(bytes);
                await File.WriteAllBytesAsync(path, bytes);
            }).GetAwaiter().GetResult();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or InvalidOperationException)
        {
            return false;
        }
    }

    public double? VideoDuration(string path)
    {
        using var reader = MfRecordingTools.MfFileReader.Open(path, withAudio: false);
        // A file that will not open, or a duration of zero or less, reports no duration.
        return reader is { Duration: > 0 } r ? r.Duration : null;
    }

    public (byte[] Pixels, int Width, int Height)? PosterFrame(string path, double seconds, int maxWidth, int maxHeight)
    {
        using var reader = MfRecordingTools.MfFileReader.Open(path, withAudio: false);
        if (reader == null)
        {
            return null;
        }
        // Seek, and take the first frame the reader gives from there.
        reader.Seek(seconds);
        var frame = reader.NextVideo(double.MaxValue, CancellationToken.None, true);
        if (frame == null)
        {
            return null;
        }
        // Fits the frame inside the box and never enlarges it. For example, 1920×1080 into 480×480
        // gives a scale of 0.25, so 480×270.
        var scale = Math.Min(1, Math.Min((double)maxWidth / reader.Width, (double)maxHeight / reader.Height));
        // Each side is at least 2 pixels, however small the box.
        var w = Math.Max(2, (int)(reader.Width * scale));
        var h = Math.Max(2, (int)(reader.Height * scale));
        var bgra = new byte[w * h * 4];
        ReviewMirrorFrame.Scale(frame.Bgra, reader.Width, reader.Height, bgra, w, h);
        return (bgra, w, h);
    }
}
