using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Sports;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using OcrLine = PelvaLia.Core.Sports.OcrLine;

namespace PelvaLia.Media.Sports;

/// <summary>
/// On-device OCR through Windows' own engine. No model file, installer, or network: the engine is created from
/// the user's profile languages, falling back to en-US.
/// </summary>
/// <remarks>
/// Each request copies its region out of the source frame and never retains the frame.
/// </remarks>
public sealed class WindowsBoardOcr : IBoardTextRecognizer
{
    /// <summary>
    /// Smallest side, in pixels, a crop is enlarged towards before recognition.
    /// </summary>
    public const int MinimumSide = 96;

    /// <summary>
    /// Confidence reported for every recognised line; Windows OCR does not supply one.
    /// </summary>
    public const double LineConfidence = 0.7;

    /// <summary>
    /// Created once per instance. It stays null only when neither the profile languages nor en-US
    /// yield an engine.
    /// </summary>
    private readonly OcrEngine? _engine = OcrEngine.TryCreateFromUserProfileLanguages()
        ?? OcrEngine.TryCreateFromLanguage(new Language("en-US"));

    /// <summary>
    /// False only on a system with no usable OCR language.
    /// </summary>
    public bool IsAvailable => _engine is not null;

    /// <summary>
    /// Recognises <paramref name="region"/> of the frame. A blocking call for the board engine's worker; engine
    /// failures are swallowed and yield no lines.
    /// </summary>
    public IReadOnlyList<OcrLine> Recognize(BgraFrame frame, RectD? region)
    {
        if (_engine is null)
            return [];
        try
        {
            // The async work runs on the thread pool, so its continuation never needs the blocked
            // caller's synchronization context to resume.
            return Task.Run(() => RecognizeAsync(frame, region)).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or COMException)
        {
            return [];
        }
    }

    private async Task<IReadOnlyList<OcrLine>> RecognizeAsync(BgraFrame frame, RectD? region)
    {
        var crop = new RectD(0, 0, 1, 1);
        // Clipping to the unit square drops any part of the region outside the frame. A null
        // region means the whole frame.
        var bounds = region is { } requested ? crop.Intersection(requested) : crop;

        // Clamp to whole pixels inside the frame.
        int x = (int)Math.Floor(bounds.MinX * frame.Width);
        int y = (int)Math.Floor(bounds.MinY * frame.Height);
        int width = Math.Max(1, (int)Math.Ceiling(bounds.Width * frame.Width));
        int height = Math.Max(1, (int)Math.Ceiling(bounds.Height * frame.Height));
        // Keeps the crop inside the frame. For example, x = 1900 on a 1920-wide frame with a
        // computed width of 96 leaves width 20.
        width = Math.Min(width, frame.Width - x);
        height = Math.Min(height, frame.Height - y);
        // An empty intersection, or a region starting on the far edge, ends up here and yields no
        // lines.
        if (width < 1 || height < 1)
            return [];

        // Rows are packed at width * 4 bytes. Source rows are Stride apart and may carry padding,
        // so they are copied one at a time.
        var pixels = new byte[width * height * 4];
        var source = frame.Data.Span;
        for (int row = 0; row < height; row++)
            source.Slice((y + row) * frame.Stride + x * 4, width * 4).CopyTo(pixels.AsSpan(row * width * 4, width * 4));

        // Small crops are enlarged (at most 8x, and within the engine's size limit) so short text is tall enough
        // to be read.
        double scale = Math.Max(1, Math.Max(MinimumSide / (double)width, MinimumSide / (double)height));
        // For example, a 40x20 crop gives max(2.4, 4.8) = 4.8, so 192x96. A 10x8 crop would need
        // 12 and is capped to 8, giving 80x64.
        scale = Math.Min(scale, 8);
        int upWidth = Math.Min((int)OcrEngine.MaxImageDimension, (int)Math.Round(width * scale));
        int upHeight = Math.Min((int)OcrEngine.MaxImageDimension, (int)Math.Round(height * scale));
        byte[] upscaled = pixels;
        if (upWidth != width || upHeight != height)
        {
            upscaled = new byte[upWidth * upHeight * 4];
            ReviewMirrorFrame.Scale(pixels, width, height, upscaled, upWidth, upHeight);
        }

        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(upscaled.AsBuffer(),
            BitmapPixelFormat.Bgra8, upWidth, upHeight, BitmapAlphaMode.Premultiplied);
        var result = await _engine.RecognizeAsync(bitmap);
        var lines = new List<OcrLine>();
        foreach (var line in result.Lines)
        {
            // The box comes from the words, so a line without words has no position to report.
            if (line.Words.Count == 0 || string.IsNullOrWhiteSpace(line.Text))
                continue;

            // Word boxes are never negative, so 0 is a safe start for right and bottom.
            double left = double.MaxValue, top = double.MaxValue, right = 0, bottom = 0;
            foreach (var word in line.Words)
            {
                var r = word.BoundingRect;
                left = Math.Min(left, r.X);
                top = Math.Min(top, r.Y);
                right = Math.Max(right, r.X + r.Width);
                bottom = Math.Max(bottom, r.Y + r.Height);
            }

            // Word boxes are in enlarged crop pixels; map them back to normalised frame coordinates.
            var rect = new RectD((x + left / scale) / frame.Width, (y + top / scale) / frame.Height,
                (right - left) / scale / frame.Width, (bottom - top) / scale / frame.Height);
            lines.Add(new OcrLine([(line.Text, LineConfidence)], rect));
        }
        return lines;
    }
}
