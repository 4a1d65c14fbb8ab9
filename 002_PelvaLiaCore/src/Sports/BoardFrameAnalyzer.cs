using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The picture side of the board reader: reads each drawn box of a venue from a camera frame
/// (text through the recognizer, lamps by colour), proposes boxes from a frame's text, and keeps
/// and finds a small grey anchor patch so a moved board can be noticed and lined up again.
/// Boxes are fractions of the frame (0…1); recognizer line boxes are in pixels.
/// </summary>
public static class BoardFrameAnalyzer
{
    /// <summary>The anchor patch's longest side, in samples.</summary>
    public const int AnchorSide = 48;

    /// <summary>How far (as a fraction of the frame) the anchor is searched for around where it was.</summary>
    public const double SearchMargin = 0.12;

    /// <summary>The lowest match score (normalized cross-correlation) that still counts as found.</summary>
    public const double MatchFloor = 0.6;

    /// <summary>One reading per box of the venue; lamps by colour, everything else by text.</summary>
    public static List<BoardReading> Read(BgraFrame frame, BoardVenue venue, int? maxScore, IBoardTextRecognizer? ocr)
    {
        var readings = new List<BoardReading>();
        foreach (var region in venue.Regions)
        {
            if (region.Field.IsLamp())
            {
                if (AverageColor(frame, region.Rect) is not { } c) continue;
                double? baseline = venue.LampBaseline.TryGetValue(region.Field, out var b) ? b : null;
                readings.Add(new BoardReading
                {
                    Field = region.Field,
                    Text = "",
                    LampLit = BoardParsing.LampLit(c.R, c.G, c.B, baseline, wantRed: region.Field == BoardField.FirstLamp),
                    Brightness = (c.R + c.G + c.B) / 3,
                    Confidence = 1,
                });
                continue;
            }
            if (ocr is null) continue;
            var best = ocr.Recognize(frame, region.Rect)
                .SelectMany(l => l.Candidates)
                .OrderByDescending(c => c.conf)
                .Select(c => ((string value, double conf)?)c)
                .FirstOrDefault();
            if (best is not { } text) continue;
            var reading = new BoardReading { Field = region.Field, Text = text.value, Confidence = text.conf };
            if (region.Field is BoardField.Clock or BoardField.ShotClock)
                reading.Seconds = BoardParsing.Clock(text.value);
            else
                reading.Number = BoardParsing.Score(text.value, region.Field == BoardField.Period ? null : maxScore);
            readings.Add(reading);
        }
        return readings;
    }

    /// <summary>The box's mean red, green and blue, each 0–1; null when the box holds no pixel.</summary>
    public static (double R, double G, double B)? AverageColor(BgraFrame frame, RectD box)
    {
        var (x0, y0, x1, y1) = Pixels(frame, box);
        if (x1 <= x0 || y1 <= y0) return null;
        var data = frame.Data.Span;
        // Large boxes are sampled on a grid of at most about 64×64 points.
        int stepX = Math.Max(1, (x1 - x0) / 64), stepY = Math.Max(1, (y1 - y0) / 64);
        double r = 0, g = 0, b = 0;
        long n = 0;
        for (int y = y0; y < y1; y += stepY)
            for (int x = x0; x < x1; x += stepX)
            {
                var (pr, pg, pb) = Rgb(data, frame, x, y);
                r += pr; g += pg; b += pb; n++;
            }
        return n == 0 ? null : (r / n / 255, g / n / 255, b / n / 255);
    }

    /// <summary>
    /// Boxes for the clock and the two scores, read from the text in the whole frame: the biggest
    /// line that reads as a clock, then the two biggest that read as scores, left one first.
    /// With lamps, the reddest and greenest lit spots become the two lamp boxes.
    /// </summary>
    public static IEnumerable<BoardRegion> ProposeRegions(BgraFrame frame, IBoardTextRecognizer ocr, bool findLamps)
    {
        var found = new List<BoardRegion>();
        if (frame.Width <= 0 || frame.Height <= 0) return found;
        var lines = ocr.Recognize(frame, null)
            .Select(l => (Line: l, Text: l.Candidates.OrderByDescending(c => c.conf).Select(c => c.value).FirstOrDefault() ?? ""))
            .Where(l => l.Text.Length > 0)
            .OrderByDescending(l => l.Line.Box.Height)
            .ToList();

        var clock = lines.FirstOrDefault(l => l.Text.Contains(':') && BoardParsing.Clock(l.Text) is not null);
        if (clock.Line is not null)
            found.Add(new BoardRegion { Field = BoardField.Clock, Rect = Normalized(frame, clock.Line.Box) });

        var scores = lines.Where(l => l.Line != clock.Line && BoardParsing.Score(l.Text) is not null)
            .Take(2).OrderBy(l => l.Line.Box.X).ToList();
        if (scores.Count == 2)
        {
            found.Add(new BoardRegion { Field = BoardField.FirstScore, Rect = Normalized(frame, scores[0].Line.Box) });
            found.Add(new BoardRegion { Field = BoardField.SecondScore, Rect = Normalized(frame, scores[1].Line.Box) });
        }

        if (findLamps)
        {
            if (LitSpot(frame, red: true) is { } redLamp) found.Add(new BoardRegion { Field = BoardField.FirstLamp, Rect = redLamp });
            if (LitSpot(frame, red: false) is { } greenLamp) found.Add(new BoardRegion { Field = BoardField.SecondLamp, Rect = greenLamp });
        }
        return found;
    }

    /// <summary>A grey patch of the area the boxes cover, kept to find the board again; null without boxes.</summary>
    public static BoardAnchor? MakeAnchor(BgraFrame frame, IEnumerable<BoardRegion> regions)
    {
        var list = regions.ToList();
        if (list.Count == 0 || frame.Width <= 0 || frame.Height <= 0) return null;
        double minX = list.Min(r => r.Rect.MinX), minY = list.Min(r => r.Rect.MinY);
        double maxX = list.Max(r => r.Rect.MinX + r.Rect.Width), maxY = list.Max(r => r.Rect.MinY + r.Rect.Height);
        var rect = new RectD(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY));
        var (w, h) = PatchSize(frame, rect);
        if (w < 2 || h < 2) return null;
        return new BoardAnchor { Rect = rect, Width = w, Height = h, Pixels = Patch(frame, rect, w, h).ToList() };
    }

    /// <summary>
    /// How far the board moved since the anchor was taken, as fractions of the frame; null when
    /// the anchor patch cannot be found near where it was.
    /// </summary>
    public static (double Horizontal, double Vertical)? BoardShift(BgraFrame frame, BoardAnchor anchor)
    {
        if (anchor.Width < 2 || anchor.Height < 2 || anchor.Pixels.Count != anchor.Width * anchor.Height
            || anchor.Rect.Width <= 0 || anchor.Rect.Height <= 0 || frame.Width <= 0 || frame.Height <= 0)
            return null;
        // One search step is one anchor sample, so the search runs at the anchor's own scale.
        double stepX = anchor.Rect.Width / anchor.Width, stepY = anchor.Rect.Height / anchor.Height;
        int rangeX = (int)Math.Ceiling(SearchMargin / stepX), rangeY = (int)Math.Ceiling(SearchMargin / stepY);
        var want = anchor.Pixels.Select(p => (double)p).ToArray();
        double bestScore = double.NegativeInfinity;
        (int X, int Y) best = (0, 0);
        // A coarse pass every other step, then a fine pass around the best.
        for (int pass = 0; pass < 2; pass++)
        {
            int stride = pass == 0 ? 2 : 1;
            var (cx, cy) = best;
            int rx = pass == 0 ? rangeX : 2, ry = pass == 0 ? rangeY : 2;
            for (int dy = -ry; dy <= ry; dy += stride)
                for (int dx = -rx; dx <= rx; dx += stride)
                {
                    int ox = (pass == 0 ? 0 : cx) + dx, oy = (pass == 0 ? 0 : cy) + dy;
                    var rect = new RectD(anchor.Rect.MinX + ox * stepX, anchor.Rect.MinY + oy * stepY, anchor.Rect.Width, anchor.Rect.Height);
                    if (rect.MinX < 0 || rect.MinY < 0 || rect.MinX + rect.Width > 1 || rect.MinY + rect.Height > 1) continue;
                    var score = Correlation(want, Patch(frame, rect, anchor.Width, anchor.Height));
                    if (score > bestScore) { bestScore = score; best = (ox, oy); }
                }
        }
        return bestScore >= MatchFloor ? (best.X * stepX, best.Y * stepY) : null;
    }

    // ---- helpers ----

    private static (int X0, int Y0, int X1, int Y1) Pixels(BgraFrame frame, RectD box)
    {
        int x0 = Math.Clamp((int)Math.Floor(box.MinX * frame.Width), 0, frame.Width);
        int y0 = Math.Clamp((int)Math.Floor(box.MinY * frame.Height), 0, frame.Height);
        int x1 = Math.Clamp((int)Math.Ceiling((box.MinX + box.Width) * frame.Width), 0, frame.Width);
        int y1 = Math.Clamp((int)Math.Ceiling((box.MinY + box.Height) * frame.Height), 0, frame.Height);
        return (x0, y0, x1, y1);
    }

    private static (byte R, byte G, byte B) Rgb(ReadOnlySpan<byte> data, BgraFrame frame, int x, int y)
    {
        int i = y * frame.Stride + x * 4;
        if (i < 0 || i + 3 >= data.Length) return (0, 0, 0);
        return frame.Order switch
        {
            PixelOrder.Rgba => (data[i], data[i + 1], data[i + 2]),
            PixelOrder.Argb => (data[i + 1], data[i + 2], data[i + 3]),
            _ => (data[i + 2], data[i + 1], data[i]),
        };
    }

    private static RectD Normalized(BgraFrame frame, RectD pixels)
    {
        // A little room around the text, so a wider number still fits the box.
        double padX = pixels.Width * 0.1, padY = pixels.Height * 0.1;
        double x = Math.Clamp((pixels.MinX - padX) / frame.Width, 0, 1), y = Math.Clamp((pixels.MinY - padY) / frame.Height, 0, 1);
        double w = Math.Min(1 - x, (pixels.Width + 2 * padX) / frame.Width), h = Math.Min(1 - y, (pixels.Height + 2 * padY) / frame.Height);
        return new RectD(x, y, Math.Max(0, w), Math.Max(0, h));
    }

    private static (int W, int H) PatchSize(BgraFrame frame, RectD rect)
    {
        double pw = rect.Width * frame.Width, ph = rect.Height * frame.Height;
        if (pw <= 0 || ph <= 0) return (0, 0);
        double scale = Math.Min(1, AnchorSide / Math.Max(pw, ph));
        return (Math.Max(1, (int)Math.Round(pw * scale)), Math.Max(1, (int)Math.Round(ph * scale)));
    }

    /// <summary>The rect sampled to a w×h grey patch (nearest pixel at each cell's centre).</summary>
    private static byte[] Patch(BgraFrame frame, RectD rect, int w, int h)
    {
        var data = frame.Data.Span;
        var patch = new byte[w * h];
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                int x = Math.Clamp((int)((rect.MinX + (i + 0.5) / w * rect.Width) * frame.Width), 0, frame.Width - 1);
                int y = Math.Clamp((int)((rect.MinY + (j + 0.5) / h * rect.Height) * frame.Height), 0, frame.Height - 1);
                var (r, g, b) = Rgb(data, frame, x, y);
                patch[j * w + i] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
            }
        return patch;
    }

    /// <summary>Normalized cross-correlation of two equal-length patches, −1…1; 0 for a flat patch.</summary>
    private static double Correlation(double[] a, byte[] b)
    {
        double ma = a.Average(), mb = b.Average(v => (double)v);
        double num = 0, da = 0, db = 0;
        for (int i = 0; i < a.Length; i++)
        {
            double x = a[i] - ma, y = b[i] - mb;
            num += x * y; da += x * x; db += y * y;
        }
        return da <= 0 || db <= 0 ? 0 : num / Math.Sqrt(da * db);
    }

    /// <summary>The cell of a 32×18 grid that reads most strongly as a lit red (or green) lamp.</summary>
    private static RectD? LitSpot(BgraFrame frame, bool red)
    {
        const int cols = 32, rows = 18;
        RectD? best = null;
        double bestStrength = 0;
        for (int j = 0; j < rows; j++)
            for (int i = 0; i < cols; i++)
            {
                var cell = new RectD((double)i / cols, (double)j / rows, 1.0 / cols, 1.0 / rows);
                if (AverageColor(frame, cell) is not { } c || !BoardParsing.LampLit(c.R, c.G, c.B, null, red)) continue;
                var strength = red ? c.R - Math.Max(c.G, c.B) : c.G - Math.Max(c.R, c.B);
                if (strength > bestStrength) { bestStrength = strength; best = cell; }
            }
        return best;
    }
}
