using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Guests;

/// <summary>
/// The empty-tile artwork: a head-and-shoulders silhouette with a small badge, and an optional
/// caption band at the bottom. Geometry only, as fractions of the tile.
/// </summary>
public static class GuestPlaceholderArt
{
    /// <summary>Badge diameter ÷ silhouette side.</summary>
    public const double BadgeDiameter = 0.3;

    /// <summary>Head diameter ÷ silhouette side.</summary>
    public const double HeadDiameter = 0.36;

    /// <summary>Head top gap ÷ silhouette side.</summary>
    public const double HeadTop = 0.04;

    /// <summary>Shoulder width ÷ silhouette side.</summary>
    public const double ShoulderWidth = 0.84;

    /// <summary>Shoulder top ÷ silhouette side.</summary>
    public const double ShoulderTop = 0.52;

    /// <summary>Shoulder height ÷ silhouette side.</summary>
    public const double ShoulderHeight = 0.62;

    /// <summary>Silhouette side ÷ the shorter side of the band left above the caption (the whole
    /// tile when there is no caption).</summary>
    public const double SilhouetteFraction = 0.62;

    /// <summary>Smallest tile height the caption is still drawn into.</summary>
    public const double MinimumCaptionTileHeight = 64;

    /// <summary>Lays out the placeholder in a tile of the given size, reserving a caption band of
    /// up to two lines at the bottom.</summary>
    public static Layout LayoutIn(double boundsWidth, double boundsHeight, int captionLines = 0)
    {
        // Clamped to 1 so zero or negative bounds still give a positive size to lay out in.
        var width = System.Math.Max(boundsWidth, 1);
        var height = System.Math.Max(boundsHeight, 1);

        // At most two caption lines, and none at all in tiles under 64 high.
        var lines = captionLines > 0 && height >= MinimumCaptionTileHeight ? System.Math.Min(captionLines, 2) : 0;
        var lineHeight = height * 0.055 * 2.0;
        // Example: height 200 gives a line height of 22, so two lines need 44 + 10 = 54, under the
        // cap of 60; the band above is 146.
        var scrim = lines > 0 ? System.Math.Min(height * 0.3, lines * lineHeight + height * 0.05) : 0;
        var band = height - scrim;
        var side = System.Math.Min(width, band) * SilhouetteFraction;

        // Horizontal center; vertical center of the remaining band.
        var originX = width / 2 - side / 2;
        // Centering in the band, not the whole tile, keeps the silhouette above the caption.
        var originY = band / 2 - side / 2;

        var head = new RectD(originX + side * (1 - HeadDiameter) / 2, originY + side * HeadTop, side * HeadDiameter, side * HeadDiameter);
        var shoulders = new RectD(originX + side * (1 - ShoulderWidth) / 2, originY + side * ShoulderTop, side * ShoulderWidth, side * ShoulderHeight);

        // The badge hangs over the head's lower right corner.
        var badgeDiameter = side * BadgeDiameter;
        // Offset by 0.45 of its diameter, so 55% of the badge reaches past the head's corner.
        var badge = new RectD(
            head.MaxX - badgeDiameter * 0.45,
            head.MaxY - badgeDiameter * 0.45,
            badgeDiameter, badgeDiameter);

        RectD? caption = scrim > 0 ? new RectD(width * 0.05, height - scrim, width * 0.9, scrim) : null;
        // The caption font never drops below 9, however small the tile.
        return new Layout(head, shoulders, shoulders.Width * 0.3, badge, caption, System.Math.Max(9, lineHeight * 0.74));
    }

    /// <summary>The placeholder's geometry in tile coordinates.</summary>
    public sealed record Layout(RectD Head, RectD Shoulders, double ShoulderCornerRadius, RectD Badge, RectD? Caption, double CaptionFontSize);
}
