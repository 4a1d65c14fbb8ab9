using System.Text;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Reads seven-segment digits, colons and decimal points off a binary
/// picture of one region of a board.
/// </summary>
/// <remarks>
/// The decoder knows three pieces — a seven-segment digit, a colon between
/// minutes and seconds, and a decimal point — and places them by where they
/// sit: digits are full height, a colon is narrow and carries its dots
/// apart, a point is narrow and small and sits on the baseline.
/// </remarks>
public static class SevenSegment
{
    /// <summary>How much of a segment's area must be lit for the segment to
    /// count as lit.</summary>
    private const double OnShare = 0.3;

    /// <summary>The canonical a–g pattern each character lights.</summary>
    private static readonly Dictionary<int, char> Patterns = BuildPatterns();

    /// <summary>The seven segments as rectangles — the top, upper-right,
    /// lower-right, bottom, lower-left, upper-left and middle of a digit cell,
    /// each in cell fractions: left, top, width, height.</summary>
    private static readonly (double Left, double Top, double Width, double Height)[] Regions =
    [
        (0.30, 0.00, 0.40, 0.18), // a
        (0.70, 0.12, 0.30, 0.30), // b
        (0.70, 0.58, 0.30, 0.30), // c
        (0.30, 0.82, 0.40, 0.18), // d
        (0.00, 0.58, 0.30, 0.30), // e
        (0.00, 0.12, 0.30, 0.30), // f
        (0.30, 0.41, 0.40, 0.18), // g
    ];

    /// <summary>The decoded text and how plausibly it is a board's writing.</summary>
    /// <remarks>Null when there is nothing lit, when the lit rows are too
    /// short to be digits, or when a glyph is not a numeral.</remarks>
    public static (string Text, double Confidence)? Decode(SegmentImage image)
    {
        var w = image.Width;
        var h = image.Height;
        // The number of lit pixels in each row.
        var rowLit = Enumerable.Range(0, h)
            .Select(y => Enumerable.Range(0, w).Count(x => image.IsLit(x, y))).ToArray();
        // Rows need at least two lit pixels to bound the writing, so a lone stray pixel does not
        // stretch the height.
        var top = Array.FindIndex(rowLit, c => c >= 2);
        var bottom = Array.FindLastIndex(rowLit, c => c >= 2);
        if (top < 0 || bottom < 0) return null;
        var digitHeight = bottom - top + 1;
        // The writing must span at least 0.3 of the image height (OnShare reused): with h = 40, at
        // least 12 rows.
        if (digitHeight < h * OnShare) return null;

        // A column counts as lit when a twentieth of the digit height in it
        // is lit.
        var columnFloor = Math.Max(1, digitHeight / 20);
        // columnFloor is at least 1; with a digit height of 40 it is 2 pixels.
        var columns = Enumerable.Range(0, w).Select(x =>
            Enumerable.Range(top, digitHeight).Count(y => image.IsLit(x, y)) >= columnFloor).ToArray();

        // The runs of adjacent lit columns, each a candidate piece.
        var runs = new List<(int Start, int End)>();
        for (var x = 0; x < w; x++)
        {
            if (!columns[x]) continue;
            if (runs.Count > 0 && runs[^1].End == x - 1)
                runs[^1] = (runs[^1].Start, x);
            else
                runs.Add((x, x));
        }
        // Pieces no wider and no taller than a fifth of the digit height are dots.
        var dotSize = digitHeight * 0.2;
        var pieces = new List<(PieceKind Kind, int From, int To)>();
        foreach (var run in runs)
        {
            var bands = LitBands(image, top, bottom, run);
            if (bands.Count == 0) continue;
            var first = bands[0];
            var last = bands[^1];
            // A run's width, not its height, is compared with dotSize. A narrow "1" still stays a
            // digit because its band is taller than a dot.
            var tall = run.End - run.Start + 1 > dotSize;

            // A narrow run whose bands are all dots is a colon or a point,
            // not a digit.
            if (!tall && bands.All(b => b.End - b.Start + 1 <= dotSize))
            {
                // A single dot ending in the bottom quarter is a point. One below the top quarter
                // counts as a colon, where only one of its dots was seen. One in the top quarter
                // is dropped.
                if (bands.Count >= 2) pieces.Add((PieceKind.Colon, 0, 0));
                else if (last.End - top >= digitHeight * 0.75) pieces.Add((PieceKind.Point, 0, 0));
                else if (first.Start - top > digitHeight / 4) pieces.Add((PieceKind.Colon, 0, 0));
                else continue; // noise at the line's top
                continue;
            }

            // A digit whose segments do not touch can split into several
            // runs; a run that follows almost without a gap and keeps the
            // whole within a digit's width is joined to the digit before it.
            if (pieces.Count > 0 && pieces[^1].Kind == PieceKind.Digit
                && run.Start - pieces[^1].To - 1 <= digitHeight * 0.07
                && run.End - pieces[^1].From + 1 <= digitHeight * 0.72)
                pieces[^1] = (PieceKind.Digit, pieces[^1].From, run.End);
            else
                pieces.Add((PieceKind.Digit, run.Start, run.End));
        }

        var widths = pieces.Where(p => p.Kind == PieceKind.Digit).Select(p => p.To - p.From + 1).ToList();
        if (widths.Count == 0) return null; // nothing the display could have said
        // The cell is the widest digit and at least half the height, so a narrow "1" is sampled in
        // a full cell and lights only b and c.
        var width = Math.Max(widths.Max(), digitHeight / 2);

        var sb = new StringBuilder();
        // The decode's confidence is the worst over every segment of every digit.
        double confidence = 1;
        foreach (var piece in pieces)
        {
            switch (piece.Kind)
            {
                case PieceKind.Colon:
                    sb.Append(':');
                    continue;
                case PieceKind.Point:
                    sb.Append('.');
                    continue;
            }
            var lit = 0;
            for (var i = 0; i < Regions.Length; i++)
            {
                var region = Regions[i];
                // The cell is right-aligned on the piece's last column; a cell reaching past the
                // left edge is clamped below.
                var x0 = piece.To + 1 - width + (int)(region.Left * width);
                var x1 = piece.To + 1 - width + (int)((region.Left + region.Width) * width);
                var y0 = top + (int)(region.Top * digitHeight);
                var y1 = top + (int)((region.Top + region.Height) * digitHeight);

                var count = 0;
                var total = 0;
                // Max(y0 + 1, y1) samples at least one row and column even when rounding makes a
                // segment empty.
                for (var y = Math.Max(0, y0); y < Math.Min(h, Math.Max(y0 + 1, y1)); y++)
                for (var x = Math.Max(0, x0); x < Math.Min(w, Math.Max(x0 + 1, x1)); x++)
                {
                    total++;
                    if (image.IsLit(x, y)) count++;
                }
                var share = total > 0 ? (double)count / total : 0;
                // Bit i is segment i (a is bit 0, g is bit 6), matching the masks BuildPatterns
                // builds.
                if (share >= OnShare) lit |= 1 << i;
                // The nearer the counts sit to the threshold, the less the
                // reading is worth.
                confidence = Math.Min(confidence,
                    share >= OnShare ? Math.Min(1, (share - OnShare) / OnShare + 0.5) : (OnShare - share) / OnShare);
            }
            // One unknown pattern rejects the whole region, not just that digit.
            if (!Patterns.TryGetValue(lit, out var ch))
                return null; // what is there is not a numeral
            sb.Append(ch);
        }
        return sb.Length > 0 ? (sb.ToString(), confidence) : null;
    }

    /// <summary>The runs of rows, between <paramref name="top"/> and
    /// <paramref name="bottom"/>, lit anywhere within a column run.</summary>
    private static List<(int Start, int End)> LitBands(SegmentImage image, int top, int bottom, (int Start, int End) run)
    {
        var bands = new List<(int Start, int End)>();
        // Contiguous lit rows merge into one band, so a colon yields two bands and a digit's side
        // yields one tall band.
        for (var y = top; y <= bottom; y++)
        {
            var lit = false;
            for (var x = run.Start; x <= run.End && !lit; x++)
                lit = image.IsLit(x, y);
            if (!lit) continue;
            if (bands.Count > 0 && bands[^1].End == y - 1)
                bands[^1] = (bands[^1].Start, y);
            else
                bands.Add((y, y));
        }
        return bands;
    }

    /// <summary>A piece of the display and what it reads as.</summary>
    private enum PieceKind
    {
        /// <summary>A seven-segment digit.</summary>
        Digit,

        /// <summary>Two dots between minutes and seconds.</summary>
        Colon,

        /// <summary>A decimal point on the baseline.</summary>
        Point,
    }

    /// <summary>The seven-segment patterns, each character read as the
    /// segments it lights — including the alternate forms some displays
    /// draw for six, seven and nine.</summary>
    private static Dictionary<int, char> BuildPatterns()
    {
        (string Segments, char Char)[] glyphs =
        [
            ("abcdef", '0'),
            ("bc", '1'),
            ("abdeg", '2'),
            ("abcdg", '3'),
            ("bcfg", '4'),
            ("acdfg", '5'),
            ("acdefg", '6'),
            ("abc", '7'),
            ("abcdefg", '8'),
            ("abcdfg", '9'),
            ("cdefg", '6'),
            ("abcfg", '9'),
            ("abcf", '7'),
        ];
        var map = new Dictionary<int, char>();
        foreach (var (segments, ch) in glyphs)
            map[segments.Aggregate(0, (m, c) => m | (1 << (c - 'a')))] = ch;
        return map;
    }
}

/// <summary>A binary picture sized for the seven-segment decoder.</summary>
public sealed class SegmentImage(int width, int height, bool[] lit)
{
    public int Width { get; } = width;
    public int Height { get; } = height;

    /// <summary>
    /// lit is row-major and must hold at least width × height entries.
    /// </summary>
    public bool IsLit(int x, int y) => lit[y * Width + x];

    /// <summary>How concentrated the lit pixels are across columns, 0 to 1 —
    /// the sum of each column's squared share of them.</summary>
    /// <remarks>Zero when nothing is lit.</remarks>
    public double Sharpness
    {
        get
        {
            var intersections = new double[Width];
            for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                if (IsLit(x, y)) intersections[x]++;
            var total = intersections.Sum();
            // All lit pixels in one column give 1; spread evenly over 10 columns they give 0.1.
            return total > 0 ? intersections.Sum(c => c * c) / (total * total) : 0;
        }
    }
}
