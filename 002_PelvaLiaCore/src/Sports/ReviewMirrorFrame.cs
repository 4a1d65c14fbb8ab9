/*
 * Renders the play-review tile layout into one opaque BGRA byte buffer on the CPU. Compose starts
 * from a black, fully opaque canvas and asks PlayReviewLayoutInfo for the tile rectangles. For
 * each tile whose angle has a picture, it crops the frame by that angle's normalised zoom, fits
 * the crop into the tile and resamples it with DrawCrop. It then stamps that angle's strokes on
 * top as round dots, clipped to the fitted rectangle. Scale reuses the same bilinear DrawCrop to
 * resize a whole buffer.
 */
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Pure CPU render of the tile layout — crop-zoom plus ink baked in — for the
/// review mirror.
/// </summary>
public static class ReviewMirrorFrame
{
    /// <summary>
    /// Composite the layout. <paramref name="pictureFor"/> maps a camera angle to
    /// its frame — null where unknown, in which case the tile stays black.
    /// </summary>
    public static byte[] Compose(int canvasWidth, int canvasHeight, PlayReviewViewState state,
        Func<int, Picture?> pictureFor)
    {
        var canvas = new byte[canvasWidth * canvasHeight * 4];
        // Only the alpha bytes are set, so tiles that get no picture stay black and opaque.
        for (var i = 3; i < canvas.Length; i += 4) canvas[i] = 255;

        var tiles = PlayReviewLayoutInfo.Tiles(state.Layout, canvasWidth, canvasHeight);
        var angles = state.TileAngles;
        // Stops at whichever list is shorter, so extra tiles stay black.
        for (var i = 0; i < tiles.Length && i < angles.Count; i++)
        {
            // A null picture or a zero-sized frame leaves the tile empty, and none of its strokes
            // are drawn.
            if (pictureFor(angles[i]) is not { Width: > 0, Height: > 0 } pic) continue;

            var zoom = state.ZoomFor(angles[i]);   // normalised — valid for any frame size
            // Turns the normalised zoom into source pixels; for example, zoom X 0.25 to 0.75 on a
            // 1920-wide frame gives crop X 480 and width 960. Max(1, ...) keeps a collapsed zoom
            // from giving a zero-sized crop.
            var crop = new RectD(zoom.MinX * pic.Width, zoom.MinY * pic.Height,
                                 Math.Max(1, zoom.Width * pic.Width),
                                 Math.Max(1, zoom.Height * pic.Height));
            // Both the picture and its ink are drawn into this fitted rectangle rather than the
            // raw tile.
            var dest = PlayReviewLayoutInfo.Fit(crop.Width, crop.Height, tiles[i]);

            DrawCrop(canvas, canvasWidth, canvasHeight, dest, pic, crop);

            foreach (var stroke in state.Strokes)
                if (stroke.Angle == angles[i])
                    DrawStroke(canvas, canvasWidth, canvasHeight, dest, zoom, stroke);
        }
        return canvas;
    }

    /// <summary>
    /// Bilinear scale, BGRA, alpha ignored (the mirror is opaque).
    /// </summary>
    public static void Scale(byte[] src, int sw, int sh, byte[] dst, int dw, int dh)
    {
        // With equal sizes the bytes are copied directly, so src must hold at least dw*dh*4 bytes.
        if (sw == dw && sh == dh) { Buffer.BlockCopy(src, 0, dst, 0, dw * dh * 4); return; }
        DrawCrop(dst, dw, dh, new RectD(0, 0, dw, dh), new Picture(src, sw, sh),
                 new RectD(0, 0, sw, sh));
    }

    private static void DrawCrop(byte[] canvas, int cw, int ch, RectD dest, Picture pic, RectD crop)
    {
        // The destination is rounded to whole pixels and clamped to the canvas; if nothing is left
        // after clamping, nothing is drawn.
        var x0 = Math.Max(0, (int)Math.Round(dest.MinX));
        var x1 = Math.Min(cw, (int)Math.Round(dest.MaxX));
        var y0 = Math.Max(0, (int)Math.Round(dest.MinY));
        var y1 = Math.Min(ch, (int)Math.Round(dest.MaxY));
        if (x1 <= x0 || y1 <= y0) return;

        // Source pixels per destination pixel; a 960-wide crop drawn into 480 pixels gives sx = 2.
        var sx = crop.Width / (x1 - x0);
        var sy = crop.Height / (y1 - y0);
        // Bilinear: nearest-neighbour aliases badly when scaling down.
        for (var y = y0; y < y1; y++)
        {
            // Maps the centre of destination row y into the crop, then subtracts 0.5 to land on
            // source pixel centres; with sy = 2 the first row gives fy = MinY + 0.5.
            var fy = crop.MinY + (y - y0 + 0.5) * sy - 0.5;
            var y1i = (int)Math.Floor(fy); var y2 = y1i + 1; var wy = fy - y1i;
            // The weight is taken before clamping, so at the edges both taps hit the same border
            // pixel instead of reading outside the frame.
            y1i = Math.Clamp(y1i, 0, pic.Height - 1); y2 = Math.Clamp(y2, 0, pic.Height - 1);

            for (var x = x0; x < x1; x++)
            {
                var fx = crop.MinX + (x - x0 + 0.5) * sx - 0.5;
                var x1i = (int)Math.Floor(fx); var x2 = x1i + 1; var wx = fx - x1i;
                x1i = Math.Clamp(x1i, 0, pic.Width - 1); x2 = Math.Clamp(x2, 0, pic.Width - 1);

                var d = (y * cw + x) * 4;
                for (var c = 0; c < 3; c++)
                {
                    double p(int px, int py) => pic.Bgra[(py * pic.Width + px) * 4 + c];
                    var top = p(x1i, y1i) * (1 - wx) + p(x2, y1i) * wx;
                    var bot = p(x1i, y2) * (1 - wx) + p(x2, y2) * wx;
                    canvas[d + c] = (byte)Math.Round(top * (1 - wy) + bot * wy);
                }
                // Alpha is forced to 255 whatever the source holds.
                canvas[d + 3] = 255;
            }
        }
    }

    /// <summary>Ink, mapped from picture coordinates into the tile.</summary>
    public static PointD TilePoint(PointD picture, RectD zoom, RectD tile) =>
        new(tile.MinX + (picture.X - zoom.MinX) / zoom.Width * tile.Width,
            tile.MinY + (picture.Y - zoom.MinY) / zoom.Height * tile.Height);

    private static void DrawStroke(byte[] canvas, int cw, int ch, RectD tile, RectD zoom, PlayReviewStroke stroke)
    {
        // An empty stroke or a collapsed zoom draws nothing, which also keeps TilePoint from
        // dividing by zero.
        if (stroke.Points.Count == 0 || zoom.Width <= 0 || zoom.Height <= 0) return;
        // An unparseable colour falls back to a fixed colour.
        if (!TryColor(stroke.ColorHex, out var r, out var g, out var b)) { r = 255; g = 59; b = 48; }

        var pts = stroke.Points.Select(p => TilePoint(p, zoom, tile)).ToList();
        // Stroke width and points share the zoom's normalised units, so width scales by tile.Width
        // / zoom.Width and is then halved to a radius of at least 0.5; width 0.01, tile 800, zoom
        // width 0.5 gives radius 8.
        var width = Math.Max(1, stroke.Width * tile.Width / zoom.Width) / 2;

        if (pts.Count == 1) { Dot(canvas, cw, ch, tile, pts[0], width, r, g, b); return; }
        for (var i = 1; i < pts.Count; i++)
        {
            var dx = pts[i].X - pts[i - 1].X;
            var dy = pts[i].Y - pts[i - 1].Y;
            // Dots are spaced at most half a radius apart (but no less than 0.5 px) so the line
            // looks continuous; dx = 40 with radius 8 gives 10 steps.
            var steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy)) / Math.Max(0.5, width / 2)));
            for (var s = 0; s <= steps; s++)
                Dot(canvas, cw, ch, tile,
                    new PointD(pts[i - 1].X + dx * s / steps, pts[i - 1].Y + dy * s / steps),
                    width, r, g, b);
        }
    }

    /// <summary>Round brush tip, clipped to the tile — ink does not spill into its neighbour.</summary>
    private static void Dot(byte[] canvas, int cw, int ch, RectD clip, PointD center,
        double radius, byte r, byte g, byte b)
    {
        // The circle's bounding box is intersected with the clip rectangle here and with the
        // canvas in the loops below.
        var x0 = Math.Max((int)Math.Floor(clip.MinX), (int)Math.Floor(center.X - radius));
        var x1 = Math.Min((int)Math.Ceiling(clip.MaxX), (int)Math.Ceiling(center.X + radius));
        var y0 = Math.Max((int)Math.Floor(clip.MinY), (int)Math.Floor(center.Y - radius));
        var y1 = Math.Min((int)Math.Ceiling(clip.MaxY), (int)Math.Ceiling(center.Y + radius));

        for (var y = Math.Max(0, y0); y < Math.Min(ch, y1); y++)
            for (var x = Math.Max(0, x0); x < Math.Min(cw, x1); x++)
            {
                // A pixel is inked when its centre lies within the radius.
                var dx = x + 0.5 - center.X;
                var dy = y + 0.5 - center.Y;
                if (dx * dx + dy * dy > radius * radius) continue;
                var d = (y * cw + x) * 4;
                // Written in BGRA order; alpha is left as it was.
                canvas[d] = b; canvas[d + 1] = g; canvas[d + 2] = r;
            }
    }

    /// <summary>
    /// Parses "RRGGBB" or "#RRGGBB".
    /// </summary>
    private static bool TryColor(string hex, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        // TrimStart removes every leading '#', not only one.
        hex = hex.TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var v)) return false;
        // Six hex digits fit in 24 bits, so the shifts and byte casts pick out R, G and B.
        r = (byte)(v >> 16); g = (byte)(v >> 8); b = (byte)v;
        return true;
    }

    /// <summary>
    /// Row-major BGRA, 4 bytes per pixel; Bgra must hold at least Width*Height*4 bytes.
    /// </summary>
    public readonly record struct Picture(byte[] Bgra, int Width, int Height);
}
