/*
 * Builds the replay badge as a canvas-sized draw list: either a rounded colored box with centered
 * white text, or a single image, placed in the snapshot's corner with a margin of 4% of canvas
 * height. TextBadgeBox and the text branch of Canvas share TextMetrics and the same margin, so the
 * box TextBadgeBox returns matches where the text badge is drawn.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Sports.Graphics;

/// <summary>Renders the live replay indicator onto a draw list.</summary>
public static class ReplayBadgeDraw
{
    /// <summary>
    /// Returns the text badge's rectangle whatever the mode and even for empty text.
    /// </summary>
    public static RectD TextBadgeBox(ITextMeasurer m, ReplayIndicatorSnapshot s, double canvasW, double canvasH) {
        var (w, h, _, _) = TextMetrics(m, s, canvasW);
        var p = SportsPaint.Place(s.Corner, w, h, canvasW, canvasH, canvasH * 0.04);
        return new RectD(p.X, p.Y, w, h);
    }

    /// <summary>Builds a canvas-sized draw list holding just the badge (null result = nothing to draw).</summary>
    public static DrawList? Canvas(ITextMeasurer m, ReplayIndicatorSnapshot s, double canvasW, double canvasH,
        Func<string, (double W, double H)?>? imageSize = null) {
        double margin = canvasH * 0.04;
        switch (s.Mode) {
            case ReplayIndicatorMode.Text: {
                // Empty text means no badge, so null is returned.
                if (s.Text.Length == 0) return null;
                var (w, h, font, text) = TextMetrics(m, s, canvasW);
                var o = SportsPaint.Place(s.Corner, w, h, canvasW, canvasH, margin);
                var box = new RectD(o.X, o.Y, w, h);
                // SportsPaint.Red is passed as the fallback color.
                var bg = SportsPaint.Hex(s.ColorHex, SportsPaint.Red);
                var items = new DrawItem[]
                {
                    new RectItem(box) { Fill = bg, Radii = SportsPaint.Round(w * 0.06),
                        Shadow = new ShadowSpec(OverlayColor.Black.WithAlpha(0.4), Radius: w * 0.03, OffsetX: 0, OffsetY: 0) },
                    SportsPaint.TextAt(m, text, font, OverlayColor.White, box.X, box.MidY, box.Width, TextAlign.Center, w * 0.01),
                };
                return new DrawList(canvasW, canvasH, items);
            }
            case ReplayIndicatorMode.Image:
            case ReplayIndicatorMode.Gif: {
                // Image and Gif share this path, and a missing path means nothing to draw.
                if (string.IsNullOrEmpty(s.ImagePath)) return null;
                double w = canvasW * s.WidthFraction;
                var nat = imageSize?.Invoke(s.ImagePath);
                // Height keeps the image's aspect ratio, so width 400 with a natural size of
                // 800x200 gives 100; with no size callback or a non-positive dimension the badge
                // is square.
                double h = nat is { W: > 0, H: > 0 } n ? w * n.H / n.W : w;
                var o = SportsPaint.Place(s.Corner, w, h, canvasW, canvasH, margin);
                return new DrawList(canvasW, canvasH,
                    new DrawItem[] { new ImageItem(s.ImagePath, new RectD(o.X, o.Y, w, h)) { Fit = ImageFit.Contain } });
            }
            default:
                // Any other mode draws nothing.
                return null;
        }
    }

    private static (double W, double H, FontSpec Font, string Text) TextMetrics(ITextMeasurer m, ReplayIndicatorSnapshot s, double canvasW) {
        double width = canvasW * s.WidthFraction;
        // Font size starts at 20% of badge width, and Line may shrink it to 40% of that to fit.
        var font = SportsPaint.SystemFont(width * 0.20, weight: 900);
        // Text must fit the width minus 8% padding on each side, so a width of 200 leaves 168.
        var fit = SportsPaint.Line(m, s.Text, font, width - 2 * width * 0.08, minScale: 0.4);
        // Height is the fitted font's line height plus 4% of width above and below.
        double h = SportsPaint.Height(m, fit.Font) + 2 * width * 0.04;
        return (width, h, fit.Font, fit.Text);
    }
}
