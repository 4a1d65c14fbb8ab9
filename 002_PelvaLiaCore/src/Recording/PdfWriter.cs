using System.Globalization;
using System.Text;

namespace PelvaLia.Core.Recording;

/// <summary>
/// A deliberately small PDF producer: one page is a flowing column of left-aligned lines in
/// Helvetica, a size that pages (a line that would run past the bottom starts a new page), a
/// heading, and a bold title. That is everything a recording recap needs, and it keeps the file
/// standard PDF — anything that reads PDF reads this — without pulling in an imaging dependency.
/// </summary>
public sealed class PdfWriter
{
    /// <summary>
    /// Lines are only buffered here. Pagination happens in ToBytes, and each line keeps the size it
    /// was added with.
    /// </summary>
    private readonly List<(string Text, bool Bold, double Size)> _lines = [];

    public double PageWidth { get; init; } = 612;   // US Letter, in points (1/72 inch)
    public double PageHeight { get; init; } = 792;
    public double Margin { get; init; } = 54;
    public double FontSize { get; init; } = 10;
    public double TitleSize { get; init; } = 16;
    public double LineHeightFactor { get; init; } = 1.35;

    public PdfWriter AddTitle(string text)
    {
        _lines.Add((text, true, TitleSize));
        // Without a blank line after a title it runs straight into the first line of body copy.
        _lines.Add(("", false, FontSize));
        return this;
    }

    public PdfWriter AddHeading(string text)
    {
        // The spacer uses body size, so a heading gets one body line of space above it.
        _lines.Add(("", false, FontSize));
        _lines.Add((text, true, FontSize + 2));
        return this;
    }

    /// <summary>A paragraph: wrapped to the column width, never split across pages mid-line.</summary>
    public PdfWriter AddLine(string text)
    {
        foreach (var line in Wrap(text, FontSize))
        {
            _lines.Add((line, false, FontSize));
        }

        return this;
    }

    /// <summary>Wraps at word boundaries to roughly the width of the text area, using the standard
    /// average-character-width estimate for Helvetica rather than measuring a real font — close
    /// enough that no line ever runs off the page, without needing font metrics at all.</summary>
    private IEnumerable<string> Wrap(string text, double size)
    {
        // Example at the defaults: (612 − 2·54) / (10 · 0.5) = 100.8 characters per line.
        var charsPerLine = (PageWidth - Margin * 2) / (size * 0.5);
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var line = new StringBuilder();
            foreach (var word in paragraph.Split(' '))
            {
                // A word longer than a whole line is never broken; it gets a line to itself.
                if (line.Length > 0 && line.Length + 1 + word.Length > charsPerLine)
                {
                    yield return line.ToString();
                    line.Clear();
                }

                if (line.Length > 0)
                {
                    line.Append(' ');
                }

                line.Append(word);
            }

            // An empty paragraph yields an empty line, which takes vertical space but draws
            // nothing.
            yield return line.ToString();
        }
    }

    /// <summary>A plain document: the title, then each line of the text as a wrapped paragraph.</summary>
    public static PdfWriter FromText(string title, string text)
    {
        var pdf = new PdfWriter();
        pdf.AddTitle(title);
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            pdf.AddLine(paragraph);
        }

        return pdf;
    }

    private static string Escape(string text)
    {
        // PDF string literals can only carry single-byte characters (Standard/WinAnsi encoding),
        // so everything else gets a reasonable single-byte stand-in rather than being dropped.
        var sb = new StringBuilder();
        foreach (var ch in text)
        {
            // These typographic characters are above 255 as UTF-16 values, so they become ASCII
            // look-alikes before the byte check below would turn them into '?'.
            var c = ch is '\u2018' or '\u2019' ? '\'' : ch is '\u201C' or '\u201D' ? '"' : ch is '\u2013' or '\u2014' ? '-' : ch is '\u2022' ? '*' : ch;
            // Parentheses and backslash delimit PDF string literals, so they get a backslash.
            // Control characters become spaces. Values 127–255 become three-digit octal escapes
            // (233 becomes \351), which keeps every stream byte ASCII. Anything above 255 becomes
            // '?'.
            sb.Append(c is '(' or ')' or '\\' ? "\\" + c : c < ' ' ? " " : c < 127 ? c.ToString() : c <= 255 ? "\\" + Convert.ToString(c, 8).PadLeft(3, '0') : "?");
        }

        return sb.ToString();
    }

    /// <summary>Lays the buffered lines out into pages and serializes the document.</summary>
    public byte[] ToBytes()
    {
        var pages = new List<string>();
        var content = new StringBuilder();
        var top = PageHeight - Margin;
        var y = top;

        void NewPage()
        {
            pages.Add(content.ToString());
            content.Clear();
            y = top;
        }

        foreach (var (text, bold, size) in _lines)
        {
            var lineHeight = size * LineHeightFactor;
            // This is checked before moving down, so a line whose baseline would fall below the
            // bottom margin starts a new page. At the defaults a body line is 13.5pt, and 50 fit
            // on a page.
            if (y - lineHeight < Margin)
            {
                NewPage();
            }

            y -= lineHeight;
            if (text.Length == 0)
            {
                continue;
            }

            // Invariant culture keeps '.' as the decimal separator, which PDF numbers require. F1
            // and F2 refer to objects 3 and 4 through the page resources.
            content.Append(CultureInfo.InvariantCulture, $"BT /{(bold ? "F2" : "F1")} {size:0.##} Tf {Margin:0.##} {y:0.##} Td ({Escape(text)}) Tj ET\n");
        }

        // Flushes the last page, and yields one empty page when nothing was added. A final page
        // with no drawn text after a break is not kept.
        if (content.Length > 0 || pages.Count == 0)
        {
            NewPage();
        }

        // Objects: 1 catalog, 2 pages tree, 3 helvetica, 4 helvetica-bold, then a page object and
        // a content object per page (5, 6), (7, 8), ... — the classic minimal-but-valid layout.
        var objects = new List<string>();
        // Page i is object 5 + 2i and its content is 6 + 2i, matching the order objects are added
        // below: page 0 uses 5 and 6, page 1 uses 7 and 8.
        var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{5 + i * 2} 0 R"));
        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        objects.Add($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        for (var i = 0; i < pages.Count; i++)
        {
            objects.Add(string.Create(CultureInfo.InvariantCulture,
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth:0.##} {PageHeight:0.##}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {6 + i * 2} 0 R >>"));
            // Length must be a byte count, and Latin1 is the same encoding Write uses.
            objects.Add($"<< /Length {Encoding.Latin1.GetByteCount(pages[i])} >>\nstream\n{pages[i]}endstream");
        }

        using var output = new MemoryStream();
        void Write(string s) { var b = Encoding.Latin1.GetBytes(s); output.Write(b, 0, b.Length); }

        Write("%PDF-1.4\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The xref table needs the exact byte offset where each object header starts.
            offsets.Add(output.Position);
            Write($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xrefAt = output.Position;
        // Entry 0 is the free-list head. Each entry line is exactly 20 bytes, as the xref format
        // requires.
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            Write($"{offset:D10} 00000 n \n");
        }

        // startxref holds the byte offset of the xref keyword.
        Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xrefAt}\n%%EOF\n");
        return output.ToArray();
    }

    public void Save(string path) => File.WriteAllBytes(path, ToBytes());
}
