using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Creators;

/// <summary>
/// Reading the words out of a document into a teleprompter script. Plain text is
/// read here; PDF and rich formats go through an <see cref="IDocumentTextExtractor"/>.
/// </summary>
public static class TeleprompterImport
{
    /// <summary>
    /// The name a pasted script comes in under.
    /// </summary>
    public const string PastedTitle = "Pasted Script";

    public const string DroppedTitle = "Dropped Script";

    /// <summary>
    /// The preview PDF a Pages document keeps in itself, tried in this order.
    /// </summary>
    static readonly string[] PagesPreviewNames = { "Preview.pdf", "QuickLook/Preview.pdf", "preview.pdf" };

    /// <summary>
    /// Extensions read directly as text.
    /// </summary>
    static readonly HashSet<string> PlainExtensions = new() { "txt", "text", "md", "markdown", "csv", "vtt", "srt" };

    public static readonly IReadOnlyList<string> ReadableExtensions =
        [.. PlainExtensions, "rtf", "rtfd", "html", "htm", "docx", "pdf", "pages", "webarchive"];

    /// <summary>
    /// A script read from a file, titled after the file; a file with no words is an error.
    /// </summary>
    public static TeleprompterScript Script(string path, IDocumentTextExtractor? extractor = null)
    {
        var text = Text(path, extractor);
        // RichText results are not checked for blanks, so whitespace-only text is caught here.
        if (text.Trim().Length == 0) throw new ScriptImportException(Path.GetFileName(path));
        return new TeleprompterScript(Path.GetFileNameWithoutExtension(path), text);
    }

    /// <summary>
    /// The words a document holds, whatever format it is in.
    /// </summary>
    public static string Text(string path, IDocumentTextExtractor? extractor = null)
    {
        var name = Path.GetFileName(path);
        // The extension is matched without its dot and in lower case, so "Notes.TXT" reads as
        // text.
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (PlainExtensions.Contains(ext)) return ReadPlain(path);

        if (ext == "pdf")
        {
            using var stream = File.OpenRead(path);
            // Without an extractor, or when it finds only whitespace, the PDF is an import error.
            return NonBlank(extractor?.PdfText(stream)) ?? throw new ScriptImportException(name);
        }

        if (ext == "pages")
        {
            // A Pages package is a ZIP whose preview is a PDF. A damaged ZIP index falls
            // through to the import error rather than escaping.
            try
            {
                using var package = ZipFile.OpenRead(path);
                foreach (var previewName in PagesPreviewNames)
                {
                    var entry = package.GetEntry(previewName);
                    if (entry is null) continue;
                    using var stream = entry.Open();
                    // The PDF reader gets a seekable in-memory copy, since a zip entry stream only
                    // reads forward.
                    var copy = new MemoryStream();
                    stream.CopyTo(copy);
                    copy.Position = 0;
                    var reading = NonBlank(extractor?.PdfText(copy));
                    // A blank preview moves on to the next name.
                    if (reading is not null) return reading;
                }
            }
            catch (InvalidDataException) { }
            throw new ScriptImportException(name);
        }

        var rich = extractor?.RichText(path, ext);
        if (rich is not null) return rich;

        // Without rich text the file is tried as UTF-8 only. There is no Latin-1 fallback here, so
        // undecodable content becomes an import error.
        var raw = File.ReadAllBytes(path);
        return TryUtf8(raw) ?? throw new ScriptImportException(name);
    }

    private static string ReadPlain(string path)
    {
        var raw = File.ReadAllBytes(path);
        // Latin-1 maps every byte to a character, so a plain-text file always reads, even when it
        // is not UTF-8.
        return TryUtf8(raw) ?? System.Text.Encoding.Latin1.GetString(raw);
    }

    /// <summary>Null rather than a replacement character, so Latin-1 still has a chance.</summary>
    private static string? TryUtf8(byte[] bytes)
    {
        // throwOnInvalidBytes makes bad UTF-8 fail instead of decoding to replacement characters.
        try { return new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
        catch (System.Text.DecoderFallbackException) { return null; }
    }

    /// <summary>
    /// A reader that finds only whitespace has found nothing.
    /// </summary>
    static string? NonBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>The clipboard's text as a script, or why it could not be one.</summary>
    public static (TeleprompterScript? Script, string? Error) FromClipboard(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? (null, L10n.Get("There's no text on the clipboard."))
            : (new TeleprompterScript(L10n.Get(PastedTitle), text), null);
}

/// <summary>
/// A document that could not be read into words, naming the file.
/// </summary>
public sealed partial class ScriptImportException : Exception
{
    public ScriptImportException(string fileName)
        : base(L10n.Get("Couldn't read any words in \u201C%@\u201D. Try saving it as plain text.", fileName))
        => FileName = fileName;

    public string FileName { get; }
}

/// <summary>
/// Reads the words out of formats plain text can't: PDF, and rich documents such as Word or RTF.
/// Null (or blank) means nothing could be read.
/// </summary>
public interface IDocumentTextExtractor
{
    /// <summary>The text of a PDF, read from a seekable stream.</summary>
    string? PdfText(Stream pdf);
    /// <summary>The text of a rich document; <paramref name="extension"/> is lower case, without its dot.</summary>
    string? RichText(string path, string extension);
}
