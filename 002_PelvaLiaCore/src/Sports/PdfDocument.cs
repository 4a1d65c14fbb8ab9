using System.Globalization;
using System.Text;

namespace PelvaLia.Core.Sports;

/// <summary>
/// A self-contained <b>PDF 1.4 writer</b>. PDF 1.4 is a text-spine format: a table of numbered
/// objects, a page tree, content streams of plain operators, and a cross-reference table saying
/// where each object begins. The producer below writes exactly that and nothing more: three of the
/// <b>standard fourteen Type-1 fonts</b>, which every reader is obliged to have, so no font is
/// embedded; flat-fill rectangles for table banding; and byte offsets for the cross-reference table.
///
/// Text rules that keep the PDF opening in every viewer: text is WinAnsi-encoded, and a character
/// outside that page degrades to <c>?</c> rather than aborting the document; the content-stream
/// string escape covers the three characters that would terminate or corrupt it; and the caller's
/// tabs split the line into cells placed at tab stops, because a tab inside a PDF string is a
/// literal tab the viewer prints as whatever it pleases.
///
/// A line is placed, or a new page is opened first; nothing is ever drawn past the printable band.
/// </summary>
public sealed class PdfDocument
{
    /// <summary>US Letter, in PDF user-space points (1 pt = 1/72 inch).</summary>
    public const double PageWidth = 612;
    public const double PageHeight = 792;

    /// <summary>The printable-band edge on every side. Nothing is ever drawn outside it.</summary>
    public const double Margin = 54;

    /// <summary>
    /// The document starts with one page, so even an empty document serialises with one blank page.
    /// </summary>
    readonly List<Page> _pages = [new()];
    /// <summary>
    /// _y is the top of the next row. It starts at 792 − 54 = 738.
    /// </summary>
    double _y = PageHeight - Margin;

    public int PageCount => _pages.Count;

    /// <summary>
    /// Places one line. A new page is opened whenever the incoming line would cross the bottom
    /// margin, so no line is ever clipped by the viewer's page edge and nothing overlaps anything.
    /// <paramref name="tabs"/> are the tab stops, measured from the left margin; with no tab in
    /// the text the line ignores them.
    /// </summary>
    public void Line(string text, double size = 10.0, Face face = Face.Regular,
        Rgb? color = null, double[]? tabs = null, Rgb? background = null, double after = 3.0)
    {
        // Leading is 1.2x the point size.
        double height = size * 1.2;
        if (_y - height < Margin)
        {
            _pages.Add(new Page());
            _y = PageHeight - Margin;
        }

        Page page = _pages[^1];
        // The text baseline sits one point size below the row top, so a background fill behind it
        // reads as a band spanning the same row the text occupies.
        double baseline = _y - size;

        if (background is { } fill)
            page.Fills.Add(new Fill(Margin, _y - height, PageWidth - 2 * Margin, height, fill));

        string[] cells = text.Split('\t');
        for (int c = 0; c < cells.Length; c++)
        {
            // An empty cell still uses up its column index, so "a\t\tb" places b at the second tab
            // stop.
            if (cells[c].Length == 0) continue;
            // Columns beyond the supplied stops fall back to 80 points per column. For example,
            // the fourth cell with two stops lands at 240 points from the margin.
            double x = Margin + (c == 0 ? 0
                : tabs is not null && c - 1 < tabs.Length ? tabs[c - 1] : c * 80);
            page.Pieces.Add(new Piece(x, baseline, cells[c], size, face, color ?? Rgb.Black));
        }
        // The spacing after a line is added even when it triggers no page break. A 10-point line
        // therefore uses 12 + 3 = 15 points.
        _y -= height + after;
    }

    /// <summary>
    /// Empty text produces no pieces and only advances the row.
    /// </summary>
    public void Blank(double size = 10.0) => Line(string.Empty, size);

    /// <summary>
    /// The invariant culture keeps the decimal point a "." in the PDF operators. At most three
    /// decimals are written, so 612 prints as "612" and 0.25 as "0.25".
    /// </summary>
    static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// WinAnsi encoding, with the three characters that would otherwise end or corrupt the string
    /// escaped. Everything outside Latin-1, and every control character but the tab, degrades to
    /// <c>?</c>: the standard fonts carry no CJK or symbol repertoire, so a character that cannot
    /// be drawn is rendered as a marker instead of aborting the whole document.
    /// </summary>
    static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length + 2);
        foreach (char ch in text)
        {
            // The pattern groups as "256 or above" or "below space and not tab", so a tab
            // survives. A control character such as a newline turns into "?".
            char drawn = ch is >= (char)256 or < ' ' and not '\t' ? '?' : ch;
            if (drawn is '(' or ')' or '\\') sb.Append('\\');
            sb.Append(drawn);
        }
        return sb.ToString();
    }

    string Content(Page page)
    {
        var sb = new StringBuilder();
        // Fills first, so a band is always painted under the text that lands on it.
        foreach (Fill f in page.Fills)
            sb.Append(CultureInfo.InvariantCulture,
                $"{Num(f.Color.R)} {Num(f.Color.G)} {Num(f.Color.B)} rg {Num(f.X)} {Num(f.Y)} {Num(f.Width)} {Num(f.Height)} re f\n");

        foreach (Piece p in page.Pieces)
        {
            // F1–F3 are the resource names each page maps to font objects 3–5.
            string font = p.Face switch { Face.Bold => "F2", Face.Mono => "F3", _ => "F1" };
            sb.Append(CultureInfo.InvariantCulture,
                $"BT /{font} {Num(p.Size)} Tf {Num(p.Color.R)} {Num(p.Color.G)} {Num(p.Color.B)} rg {Num(p.X)} {Num(p.Y)} Td ({Escape(p.Text)}) Tj ET\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Serialises the document. Objects 1–5 are the catalog, the page tree and the three fonts;
    /// every page then contributes a page object and a content-stream object. The cross-reference
    /// table is the PDF's whole random-access index, so every offset is taken off the real byte
    /// stream as it is produced rather than predicted.
    /// </summary>
    public byte[] ToBytes()
    {
        // Numbering is flat and fixed — objects 1–5 reserved, then page, content, page, content …
        // The page tree is filled in once every page has been numbered.
        // `/Encoding /WinAnsiEncoding` rides on every font dictionary, so the font declares its
        // own encoding rather than leaving the choice to the viewer.
        var objects = new List<string>(5 + _pages.Count * 2)
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "",  // 2: the page tree, written once the page count is known
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>",
        };

        var kids = new List<string>();
        foreach (Page page in _pages)
        {
            // Object numbers are the list index plus one. With five fixed objects, the first page
            // is object 6 with content 7, and the second page is 8 with 9.
            int pageObject = objects.Count + 1;
            int contentObject = pageObject + 1;
            kids.Add($"{pageObject} 0 R");
            objects.Add(
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Num(PageWidth)} {Num(PageHeight)}] "
              + $"/Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R >> >> /Contents {contentObject} 0 R >>");

            // The stream is written Latin-1: the producer escapes to WinAnsi text and degrades
            // the rest, so every byte that actually reaches the wire is below 256 and a one-byte
            // encoding is an exact round trip rather than a loss.
            string content = Content(page);
            // /Length counts the bytes between the newline after "stream" and "endstream". Every
            // character is below 256, so the Latin-1 byte count equals the character count.
            objects.Add($"<< /Length {Latin1(content).Length} >>\nstream\n{content}endstream");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {_pages.Count} >>";

        using var output = new MemoryStream();
        static void Write(Stream s, string text) { byte[] b = Latin1(text); s.Write(b, 0, b.Length); }

        Write(output, "%PDF-1.4\n");
        var offsets = new List<long>();
        for (int i = 0; i < objects.Count; i++)
        {
            // The offset is taken before the "N 0 obj" header, because the cross-reference entry
            // must point at the header itself.
            offsets.Add(output.Position);
            Write(output, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        // startxref records the byte offset of the "xref" keyword.
        long xref = output.Position;
        // The count is one more than the object list because entry 0 heads the free list. Every
        // entry is exactly 20 bytes, newline included, which readers rely on to seek by object
        // number.
        Write(output, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (long offset in offsets)
            Write(output, offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
        Write(output, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        return output.ToArray();
    }

    static byte[] Latin1(string s) => Encoding.Latin1.GetBytes(s);

    public void Save(string path)
    {
        // The full path guarantees a non-empty directory name for a bare file name like "r.pdf".
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, ToBytes());
    }

    /// <summary>DeviceRGB, three channels 0..1.</summary>
    public readonly record struct Rgb(double R, double G, double B)
    {
        public static readonly Rgb Black = new(0, 0, 0);
        public static readonly Rgb Gray = new(0.25, 0.25, 0.25);
    }

    /// <summary>The three standard roles; writing anything fancier would re-embed a font.</summary>
    public enum Face { Regular, Bold, Mono }

    sealed record Piece(double X, double Y, string Text, double Size, Face Face, Rgb Color);
    sealed record Fill(double X, double Y, double Width, double Height, Rgb Color);

    sealed class Page { public readonly List<Fill> Fills = []; public readonly List<Piece> Pieces = []; }
}
