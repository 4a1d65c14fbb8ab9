/*
 * Reads per-translation Bible text files into in-memory dictionaries of verses and answers
 * single-verse and verse-range lookups from them. A version id is first normalized through
 * BibleVersionInfo.ForId. FindFile then locates the file, Parse turns each "reference|text" line
 * into a BibleVerse, and the result is cached per normalized id. The GetVerse family rebuilds the
 * same "Abbreviation Chapter:Verse" key from a BibleBook, so a lookup succeeds only when that
 * abbreviation matches the book text written in the file after KeyFixes. ClearCache makes the next
 * load reread the files.
 */
using System.Text.RegularExpressions;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// A single verse from a Bible translation.
/// </summary>
public sealed record BibleVerse(
    string BookAbbreviation,
    int Chapter,
    int Verse,
    string Text)
{
    /// <summary>
    /// This "Gen 1:1" form is the key Parse stores under, and GetVerse and GetVerses rebuild it by
    /// hand, so all three must keep the same format.
    /// </summary>
    public string Id => $"{BookAbbreviation} {Chapter}:{Verse}";
}

/// <summary>
/// Metadata for a Bible translation file. A fixed set of versions is known;
/// further translations are discovered by scanning the user folder.
/// </summary>
public sealed record BibleVersionInfo(string Id, string DisplayName, bool PublicDomain)
{
    public static readonly BibleVersionInfo Kjv = new("KJV", "King James Version", true);
    public static readonly BibleVersionInfo Ylt = new("YLT", "Young's Literal Translation", true);
    public static readonly BibleVersionInfo Nlt = new("NLT", "New Living Translation", false);
    public static readonly BibleVersionInfo Nkjv = new("NKJV", "New King James Version", false);
    public static readonly BibleVersionInfo Amp = new("AMP", "Amplified Bible", false);

    /// <summary>The known versions.</summary>
    public static readonly IReadOnlyList<BibleVersionInfo> Known = new[] { Kjv, Ylt, Nlt, Nkjv, Amp };

    /// <summary>ESV has been removed from the app.</summary>
    public static bool IsRemoved(string id) =>
        string.Equals(id, "ESV", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "ESV" resolves to KJV. Known ids match case-insensitively and return the shared instance.
    /// Any other id becomes a new non-public-domain entry with the upper-cased id as its display
    /// name, e.g. "web" gives "WEB".
    /// </summary>
    public static BibleVersionInfo ForId(string id)
    {
        if (IsRemoved(id)) return Kjv;
        return Known.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? new BibleVersionInfo(id.ToUpperInvariant(), id.ToUpperInvariant(), false);
    }

    /// <summary>The backing file name, e.g. "KJV.txt".</summary>
    public string FileName => Id + ".txt";
}

/// <summary>
/// Loads Bible verse text from per-translation text files. Files can live
/// in the bundled Resources/Bibles folder or the user folder; user files
/// override bundled ones.
/// </summary>
public sealed partial class BibleLoader
{
    private readonly string _bundledFolder;
    private readonly string? _userFolder;
    /// <summary>
    /// Keys are normalized ids compared case-insensitively. Wrapping Read in Lazy with
    /// ExecutionAndPublication means concurrent callers for one version share a single file read,
    /// even if GetOrAdd builds spare Lazy objects that are then discarded.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<IReadOnlyDictionary<string, BibleVerse>>> _cache
        = new(StringComparer.OrdinalIgnoreCase);

    // Normalized book names that don't match an abbreviation key directly.
    private static readonly Dictionary<string, string> KeyFixes = new(StringComparer.Ordinal)
    {
        ["Due"] = "Deu",
    };

    /// <summary>
    /// The second argument becomes the user folder that FindFile searches before the bundled one.
    /// </summary>
    public BibleLoader(string? bundledResourceFolder = null, string? bundledDocumentFolder = null)
    {
        _bundledFolder = bundledResourceFolder ?? DefaultBundledFolder();
        _userFolder = bundledDocumentFolder;
    }

    public static string DefaultBundledFolder() =>
        Path.Combine(AppContext.BaseDirectory, "Resources", "Bibles");

    /// <summary>
    /// The whole reference must match, e.g. "1 Cor 13:4" gives book "1 Cor", chapter 13 and verse
    /// 4. A book name with two words of letters fails and its line is skipped.
    /// </summary>
    [GeneratedRegex(@"^(\d?\s?[A-Za-z]+)\s+(\d+):(\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex ReferenceRegex();

    /// <summary>Known versions that have a file, plus any extra *.txt files in the user folder.</summary>
    public IReadOnlyList<BibleVersionInfo> AvailableVersions()
    {
        var result = new List<BibleVersionInfo>();
        foreach (var info in BibleVersionInfo.Known)
        {
            // Known versions come first, in Known order, whether their file sits in the user or
            // the bundled folder.
            if (FindFile(info.Id) != null) result.Add(info);
        }
        if (_userFolder != null && Directory.Exists(_userFolder))
        {
            foreach (var file in Directory.EnumerateFiles(_userFolder, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var id = Path.GetFileNameWithoutExtension(file);
                if (BibleVersionInfo.IsRemoved(id)) continue;
                // Skips user files whose name matches an id already listed, so "kjv.txt" does not
                // add a second KJV.
                if (result.All(r => !string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)))
                {
                    result.Add(BibleVersionInfo.ForId(id));
                }
            }
        }
        return result;
    }

    private string? FindFile(string versionId)
    {
        // Searching the user folder first is what lets a user file override a bundled one of the
        // same name.
        foreach (var folder in new[] { _userFolder, _bundledFolder })
        {
            if (folder == null) continue;
            var path = Path.Combine(folder, versionId + ".txt");
            if (File.Exists(path)) return path;
            // A file named in other casing is found too, as on a case-insensitive file system.
            if (Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.txt").FirstOrDefault(f =>
                    string.Equals(Path.GetFileNameWithoutExtension(f), versionId, StringComparison.OrdinalIgnoreCase)) is { } other)
                return other;
        }
        return null;
    }

    /// <summary>Verse dictionary for a version, keyed by "Abbreviation Chapter:Verse" (e.g. "Gen 1:1").</summary>
    public IReadOnlyDictionary<string, BibleVerse> LoadVerses(string versionId = "KJV")
    {
        // Because of ForId, asking for "ESV" returns the cached KJV verses.
        return _cache.GetOrAdd(BibleVersionInfo.ForId(versionId).Id,
            id => new Lazy<IReadOnlyDictionary<string, BibleVerse>>(() => Read(id), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// The id is looked up as given, without ForId, so "ESV" reports false even after KJV is
    /// loaded.
    /// </summary>
    public bool IsCached(string versionId) =>
        _cache.TryGetValue(versionId, out var lazy) && lazy.IsValueCreated;

    public void ClearCache() => _cache.Clear();

    private IReadOnlyDictionary<string, BibleVerse> Read(string versionId)
    {
        var file = FindFile(versionId);
        // The empty result is cached like any other, so a file added later is only seen after
        // ClearCache.
        if (file == null) return new Dictionary<string, BibleVerse>();
        return Parse(File.ReadAllText(file));
    }

    /// <summary>
    /// Parses lines of the form <c>Book chapter:verse|text</c>.
    /// </summary>
    public static IReadOnlyDictionary<string, BibleVerse> Parse(string content)
    {
        // Ordinal keys make lookups case-sensitive on the book abbreviation.
        var verses = new Dictionary<string, BibleVerse>(32000, StringComparer.Ordinal);
        var regex = ReferenceRegex();
        // Splitting on '\n' and trimming '\r' below accepts both LF and CRLF files.
        foreach (var rawLine in content.Split('\n'))
        {
            if (rawLine.Length == 0) continue;
            var pipe = rawLine.IndexOf('|');
            if (pipe < 0) continue;
            // Only the first pipe splits the line; any later pipes stay in the verse text.
            var reference = rawLine[..pipe].Trim(' ', '\t', '\r');
            var text = rawLine[(pipe + 1)..].Trim(' ', '\t', '\r');
            var match = regex.Match(reference);
            if (!match.Success) continue;
            var book = match.Groups[1].Value;
            if (KeyFixes.TryGetValue(book, out var fixedBook)) book = fixedBook;
            // Numbers too large for int fail TryParse, and their line is skipped.
            if (!int.TryParse(match.Groups[2].Value, out var chapter) ||
                !int.TryParse(match.Groups[3].Value, out var verse)) continue;
            var bibleVerse = new BibleVerse(book, chapter, verse, text);
            // A repeated reference overwrites the earlier line, so the last one wins.
            verses[bibleVerse.Id] = bibleVerse;
        }
        return verses;
    }

    public BibleVerse? GetVerse(BibleBook book, int chapter, int verse, string versionId = "KJV") =>
        LoadVerses(versionId).TryGetValue($"{book.Abbreviation} {chapter}:{verse}", out var v) ? v : null;

    public string GetVerseText(BibleBook book, int chapter, int verse, string versionId = "KJV") =>
        GetVerse(book, chapter, verse, versionId)?.Text ?? "";

    public IReadOnlyList<BibleVerse> GetVerses(BibleBook book, int chapter, int startVerse, int endVerse, string versionId = "KJV")
    {
        var verses = LoadVerses(versionId);
        var result = new List<BibleVerse>();
        // Missing verses are skipped silently. If startVerse is greater than endVerse, the result
        // is empty.
        for (var i = startVerse; i <= endVerse; i++)
        {
            if (verses.TryGetValue($"{book.Abbreviation} {chapter}:{i}", out var v))
                result.Add(v);
        }
        return result;
    }

    public string GetVerseTextRange(BibleBook book, int chapter, int startVerse, int endVerse, string versionId = "KJV") =>
        string.Join(' ', GetVerses(book, chapter, startVerse, endVerse, versionId).Select(v => v.Text));

    public string GetFormattedVerseRange(BibleBook book, int chapter, int startVerse, int endVerse, string versionId = "KJV")
    {
        var verses = GetVerses(book, chapter, startVerse, endVerse, versionId);
        // A single verse comes back without its number. A range is numbered, e.g. "16 For God… 17
        // For God…". No verses gives "".
        if (verses.Count == 1) return verses[0].Text;
        return string.Join(' ', verses.Select(v => $"{v.Verse} {v.Text}"));
    }
}
