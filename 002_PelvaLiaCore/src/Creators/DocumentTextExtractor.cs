using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Exceptions;

namespace PelvaLia.Core.Creators;

/// <summary>
/// The built-in <see cref="IDocumentTextExtractor"/>: Word (.docx) paragraphs read with the Open XML
/// SDK, RTF turned to HTML by RtfPipe, HTML with its tags removed, and a PDF's text in content
/// order read by PdfPig. A PDF that holds its words only as images yields nothing, and the import
/// then reports that no words were found.
/// </summary>
public sealed partial class DocumentTextExtractor : IDocumentTextExtractor
{
    // RtfPipe reads \ansicpgN code pages, which .NET serves only through this provider.
    static DocumentTextExtractor() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static DocumentTextExtractor Default { get; } = new();

    public string? RichText(string path, string extension)
    {
        try
        {
            return extension switch
            {
                "docx" => Docx(path),
                "rtf" => Rtf(File.ReadAllText(path, Encoding.Latin1)),
                // An .rtfd package keeps its text in TXT.rtf.
                "rtfd" when File.Exists(Path.Combine(path, "TXT.rtf")) =>
                    Rtf(File.ReadAllText(Path.Combine(path, "TXT.rtf"), Encoding.Latin1)),
                "html" or "htm" => Html(File.ReadAllText(path)),
                _ => null,
            };
        }
        catch (Exception e) when (e is IOException or InvalidDataException or XmlException or UnauthorizedAccessException
                                      or OpenXmlPackageException or FileFormatException)
        {
            return null;
        }
    }

    /// <summary>Each paragraph of the main document part as one line; tabs and breaks kept.</summary>
    private static string? Docx(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        if (document.MainDocumentPart?.Document?.Body is not { } body) return null;
        var text = new StringBuilder();
        AppendText(body, text);
        return text.ToString();
    }

    private static void AppendText(OpenXmlElement element, StringBuilder text)
    {
        foreach (var child in element.ChildElements)
        {
            switch (child)
            {
                case Text t: text.Append(t.Text); break;
                case TabChar: text.Append('\t'); break;
                case Break or CarriageReturn: text.Append('\n'); break;
                default: AppendText(child, text); break;
            }
            if (child is Paragraph) text.Append('\n');
        }
    }

    /// <summary>RTF to plain text through RtfPipe's HTML, so destinations (fonts, colours,
    /// pictures) are dropped and paragraphs and line breaks become line breaks. RtfPipe draws a
    /// tab as an empty spacer span and an empty paragraph as one holding a break.</summary>
    internal static string Rtf(string rtf)
    {
        var html = RtfTab().Replace(RtfPipe.Rtf.ToHtml(rtf), "\t").Replace("<br></p>", "</p>");
        return Html(html).TrimEnd('\n');
    }

    [GeneratedRegex(@"<span style=""display:inline-block;width:\d+px""></span>")]
    private static partial Regex RtfTab();

    [GeneratedRegex(@"<(script|style)[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptOrStyle();

    [GeneratedRegex(@"<\s*(br|/p|/div|/h[1-6]|/li|/tr)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreakTag();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex AnyTag();

    internal static string Html(string html)
    {
        var text = ScriptOrStyle().Replace(html, "");
        text = LineBreakTag().Replace(text, "\n");
        text = AnyTag().Replace(text, "");
        return WebUtility.HtmlDecode(text);
    }

    /// <summary>The text of each page in content order, one line per text line, pages in file order.</summary>
    public string? PdfText(Stream pdf)
    {
        try
        {
            using var document = PdfDocument.Open(pdf);
            var text = new StringBuilder();
            foreach (var page in document.GetPages())
            {
                var pageText = ContentOrderTextExtractor.GetText(page);
                if (pageText.Length == 0) continue;
                if (text.Length > 0) text.Append('\n');
                text.Append(pageText);
            }
            return text.Length == 0 ? null : text.ToString();
        }
        catch (Exception e) when (e is PdfDocumentFormatException or PdfDocumentEncryptedException or IOException or InvalidDataException)
        {
            return null;
        }
    }
}
