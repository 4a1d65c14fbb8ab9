namespace PelvaLia.Core.Companion.Link;

/// <summary>One scaled still rendered from a received frame.</summary>
public sealed record EncodedPreview(byte[] Jpeg, int Width, int Height)
{
    public string Base64 => Convert.ToBase64String(Jpeg);
}

/// <summary>
/// The Program Preview's size and render pacing: the fixed heights offered, the fitted 16:9
/// box for a received frame, the JPEG quality each height is rendered at, and the frame rate
/// range.
/// </summary>
public static class ProgramPreview
{
    public static readonly int[] Heights = [180, 360, 720, 1080];
    public const double MinFps = 1.0;
    public const double MaxFps = 30.0;

    /// <summary>The option an asked height is closest to, by absolute distance.</summary>
    public static int SnapHeight(int asked) =>
        Heights.MinBy(h => Math.Abs(h - asked));

    /// <summary>JPEG quality for a rendered height: 180/360 render lighter (0.5) than
    /// 720/1080 (0.7).</summary>
    public static double JpegQuality(int maxHeight) => maxHeight > 360 ? 0.7 : 0.5;

    /// <summary>The frame's own size fitted inside maxHeight × the proportional width at 16:9
    /// without ever upscaling.</summary>
    public static (int width, int height) Fit(int sourceWidth, int sourceHeight, int maxHeight)
    {
        // Zero or negative source sizes give (0, 0) rather than dividing by zero.
        if (sourceWidth <= 0 || sourceHeight <= 0) return (0, 0);
        double boxW = maxHeight * 16.0 / 9.0, boxH = maxHeight;
        // Capping scale at 1 prevents upscaling. For example, maxHeight 360 gives a 640×360 box,
        // so 1920×1080 scales by 1/3 to 640×360, while 320×240 stays 320×240.
        double scale = Math.Min(1, Math.Min(boxW / sourceWidth, boxH / sourceHeight));
        return ((int)Math.Round(sourceWidth * scale, MidpointRounding.AwayFromZero),
                (int)Math.Round(sourceHeight * scale, MidpointRounding.AwayFromZero));
    }
}
