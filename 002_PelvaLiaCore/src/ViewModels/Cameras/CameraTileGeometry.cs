namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>
/// How a camera preview tile is sized.
/// </summary>
public static class CameraTileGeometry
{
    /// <summary>
    /// 240 is 144 × 5/3, the width TileSize gives at scale 1.
    /// </summary>
    public const double BaseWidth = 240, BaseHeight = 144;
    /// <summary>
    /// This is 16/15. It is the scale at which 135 × scale passes 144, where TileSize switches to
    /// 16:9.
    /// </summary>
    public const double AspectLockScale = 1.0666666666666667;

    /// <summary>
    /// The tile size for a preview-width scale. The width is 5/3 of the base
    /// height times the scale; once a 16:9 height for it would exceed the base
    /// height, the tile becomes 16:9 with its height capped at maxHeight.
    /// </summary>
    public static (double Width, double Height) TileSize(double scale, double baseHeight, double maxHeight)
    {
        // Despite its name, this holds the tile width. At scale 1 with base 144 it is 240.
        double height = baseHeight * 1.6666666666666667 * scale;
        // At scale 1, 240 × 9/16 = 135 ≤ 144, so the height stays at base.
        if (height * 9 / 16 <= baseHeight) return (height, baseHeight);

        // Past the switch, height follows 9/16 of the width until maxHeight caps it, and the width
        // shrinks to stay 16:9.
        double small = Math.Min(height * 9 / 16, maxHeight);
        return (small * 16 / 9, small);
    }

    /// <summary>
    /// The chrome scales with the tile up to <see cref="AspectLockScale"/>.
    /// Beyond that the tile width keeps growing, but the label, dots, and tally
    /// pills stop scaling with it.
    /// </summary>
    public static double ChromeScale(double scale) => Math.Min(scale, AspectLockScale);

    /// <summary>
    /// The active border stroke. The border is the only mark that a tile has
    /// the keyboard, so it outgrows the chrome it frames.
    /// </summary>
    public static double BorderWidth(double scale) => Math.Max(1.0, 3.0 * ChromeScale(scale)) * 1.68;

    public const double CompactChromeWidth = 180;

    /// <summary>
    /// A tile narrower than <see cref="CompactChromeWidth"/> uses compact chrome.
    /// </summary>
    public static bool IsCompact(double width) => width < CompactChromeWidth;

    /// <summary>
    /// The shared chrome scale for a row of tiles, capped by the height those
    /// same tiles ended up with. The cap is floored at 0.72 rather than followed down.
    /// </summary>
    public static double TileChromeScale(double height, double chromeScale) =>
        Math.Min(chromeScale, Math.Max(0.72, height / BaseHeight));

    /// <summary>
    /// The height a preview tile must at least be before the number and pills overlap, for a chrome scale.
    /// </summary>
    public static double SpeedDialRequiredHeight(double scale) => 125.9 * scale;

    /// <summary>
    /// The narrowest 16:9 tile width, from 40 to 600, whose height reaches
    /// <see cref="SpeedDialRequiredHeight"/> at its chrome scale for the given preview-width scale;
    /// 600 when none does.
    /// </summary>
    public static double SpeedDialFitWidth(double previewWidthScale, double fontScale = 1)
    {
        // BorderWidth is 3 × 1.68 = 5.04 at scale 1 and 1.68 at its floor.
        double chromeScale = ChromeScale(previewWidthScale);

        for (double width = 40; width <= 600; width++)
        {
            double height = width * 9 / 16;
            // At scale 1 and font scale 1, width 161 gives height 90.5625, short of 125.9 × 0.72 =
            // 90.648. Width 162 gives 91.125, so 162 is returned.
            if (height >= SpeedDialRequiredHeight(TileChromeScale(height, chromeScale) * fontScale))
                return width;
        }

        return 600;
    }
}
