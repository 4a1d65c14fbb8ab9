using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace PelvaLia.Core.Creators;

/// <summary>
/// The built-in <see cref="IDocumentTextExtractor"/>: Word (.docx) paragraphs from the package's
/// document part, RTF with its control words removed, HTML with its tags removed, and the text a
/// PDF shows through its literal-string text operators (Flate-compressed content included). A PDF
/// that draws text through embedded font encodings or as images yields nothing, and the import
/// then reports that no words were found.
/// </summary>
public sealed partial class DocumentTextExtractor : IDocumentTextExtractor
{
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
        catch (Exception e) when (e is IOException or InvalidDataException or XmlException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Each <c>w:p</c> of word/document.xml as one line; tabs and breaks kept.</summary>
    private static string? Docx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        if (zip.GetEntry("word/document.xml") is not { } entry) return null;
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var text = new StringBuilder();
        while (reader.Read())
        {
            if (reader.NamespaceURI != W) continue;
            if (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.LocalName)
                {
                    case "t": text.Append(reader.ReadElementContentAsString()); break;
                    case "tab": text.Append('\t'); break;
                    case "br" or "cr": text.Append('\n'); break;
                }
            }
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "p")
                text.Append('\n');
        }
        return text.ToString();
    }

    /// <summary>RTF to plain text: groups that are destinations (fonts, colours, pictures) are
    /// skipped; \par and \line become line breaks; \'hh and \uN escapes are decoded.</summary>
    internal static string Rtf(string rtf)
    {
        var text = new StringBuilder();
        var skipDepth = new Stack<bool>();
        var skipping = false;
        var i = 0;
        var ucSkip = 1;
        while (i < rtf.Length)
        {
            var c = rtf[i];
            if (c == '{') { skipDepth.Push(skipping); i++; continue; }
            if (c == '}') { skipping = skipDepth.Count > 0 && skipDepth.Pop(); i++; continue; }
            if (c == '\\')
            {
                i++;
                if (i >= rtf.Length) break;
                var next = rtf[i];
                if (next is '\\' or '{' or '}') { if (!skipping) text.Append(next); i++; continue; }
                if (next == '*') { skipping = true; i++; continue; }
                if (next == '\'' && i + 2 < rtf.Length)
                {
                    if (!skipping && int.TryParse(rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
                        text.Append(Encoding.Latin1.GetString([(byte)b]));
                    i += 3;
                    continue;
                }
                var start = i;
                while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
                var word = rtf[start..i];
                var numStart = i;
                if (i < rtf.Length && (rtf[i] == '-' || char.IsAsciiDigit(rtf[i]))) { i++; while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++; }
                int.TryParse(rtf.AsSpan(numStart, i - numStart), out var arg);
                if (i < rtf.Length && rtf[i] == ' ') i++;
                switch (word)
                {
                    case "fonttbl" or "colortbl" or "stylesheet" or "info" or "pict" or "header" or "footer" or "listtable" or "listoverridetable":
                        skipping = true; break;
                    case "par" or "line" or "sect" when !skipping: text.Append('\n'); break;
                    case "tab" when !skipping: text.Append('\t'); break;
                    case "uc": ucSkip = arg; break;
                    case "u" when !skipping:
                        text.Append((char)(arg < 0 ? arg + 65536 : arg));
                        // The ANSI stand-ins after \uN are skipped.
                        for (var k = 0; k < ucSkip && i < rtf.Length; k++)
                            i = rtf[i] == '\\' && i + 3 < rtf.Length && rtf[i + 1] == '\'' ? i + 4 : i + 1;
                        break;
                }
                continue;
            }
            if (c is '\r' or '\n') { i++; continue; }
            if (!skipping) text.Append(c);
            i++;
        }
        return text.ToString();
    }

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

    [GeneratedRegex(@"(?<!end)stream\r?\n")]
    private static partial Regex StreamStart();

    /// <summary>The text of the PDF's literal strings shown by Tj, TJ, ' and ", page content in
    /// file order; compressed (FlateDecode) streams are inflated first.</summary>
    public string? PdfText(Stream pdf)
    {
        byte[] bytes;
        using (var copy = new MemoryStream())
        {
            pdf.CopyTo(copy);
            bytes = copy.ToArray();
        }
        var raw = Encoding.Latin1.GetString(bytes);
        var text = new StringBuilder();
        foreach (Match m in StreamStart().Matches(raw))
        {
            var begin = m.Index + m.Length;
            var end = raw.IndexOf("endstream", begin, StringComparison.Ordinal);
            if (end < 0) break;
            var dictionaryStart = raw.LastIndexOf("<<", m.Index, Math.Min(m.Index, 2048), StringComparison.Ordinal);
            var dictionary = dictionaryStart >= 0 ? raw[dictionaryStart..m.Index] : "";
            var content = raw[begin..end];
            if (dictionary.Contains("/FlateDecode", StringComparison.Ordinal))
            {
                try
                {
                    using var input = new MemoryStream(bytes, begin, end - begin);
                    using var z = new ZLibStream(input, CompressionMode.Decompress);
                    using var output = new MemoryStream();
                    z.CopyTo(output);
                    content = Encoding.Latin1.GetString(output.ToArray());
                }
                catch (InvalidDataException) { continue; }
            }
            else if (dictionary.Contains("/Filter", StringComparison.Ordinal)) continue;
            if (!content.Contains("BT", StringComparison.Ordinal)) continue;
            AppendShownText(content, text);
        }
        return text.Length == 0 ? null : text.ToString();
    }

    /// <summary>Walks one content stream: literal strings are collected and flushed when a show
    /// operator follows; line moves (Td, TD, T*, ', ") and ET start a new line.</summary>
    private static void AppendShownText(string content, StringBuilder text)
    {
        var pending = new StringBuilder();
        var i = 0;
        while (i < content.Length)
        {
            var c = content[i];
            if (c == '(')
            {
                i = ReadLiteral(content, i, pending);
                continue;
            }
            if (char.IsAsciiLetter(c) || c is '\'' or '"' or '*')
            {
                var start = i;
                while (i < content.Length && (char.IsAsciiLetter(content[i]) || content[i] is '\'' or '"' or '*')) i++;
                var op = content[start..i];
                switch (op)
                {
                    case "Tj" or "TJ": text.Append(pending); pending.Clear(); break;
                    case "'" or "\"": text.Append('\n').Append(pending); pending.Clear(); break;
                    case "Td" or "TD" or "T*" or "ET": if (text.Length > 0 && text[^1] != '\n') text.Append('\n'); pending.Clear(); break;
                    default: if (op != "BT") pending.Clear(); break;
                }
                continue;
            }
            // A large negative kerning inside TJ stands for a space between words.
            if (c == '-' && i + 1 < content.Length && char.IsAsciiDigit(content[i + 1]))
            {
                var start = i++;
                while (i < content.Length && (char.IsAsciiDigit(content[i]) || content[i] == '.')) i++;
                if (double.TryParse(content.AsSpan(start, i - start), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var kern) && kern < -200 && pending.Length > 0)
                    pending.Append(' ');
                continue;
            }
            i++;
        }
    }

    private static int ReadLiteral(string s, int i, StringBuilder into)
    {
        var depth = 0;
        i++;
        while (i < s.Length)
        {
            var c = s[i];
            if (c == '\\' && i + 1 < s.Length)
            {
                var e = s[i + 1];
                switch (e)
                {
                    case 'n': into.Append('\n'); i += 2; continue;
                    case 'r': i += 2; continue;
                    case 't': into.Append('\t'); i += 2; continue;
                    case 'b' or 'f': i += 2; continue;
                    case >= '0' and <= '7':
                        var j = i + 1;
                        var value = 0;
                        while (j < s.Length && j < i + 4 && s[j] is >= '0' and <= '7') value = value * 8 + (s[j++] - '0');
                        into.Append((char)value);
                        i = j;
                        continue;
                    case '\r' or '\n': i += 2; continue;
                    default: into.Append(e); i += 2; continue;
                }
            }
            if (c == '(') depth++;
            else if (c == ')') { if (depth == 0) return i + 1; depth--; }
            into.Append(c);
            i++;
        }
        return i;
    }
}
