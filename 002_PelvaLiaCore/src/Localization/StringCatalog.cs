/*
 * Loads string catalogs in .xcstrings JSON into a map from key to locale to CatalogValue. Parse
 * streams the JSON with a forward-only Utf8JsonReader through nested readers, one per object
 * level, each returning with the reader past that object. Only each locale's stringUnit value and
 * its plural variations are kept, and an optional locale filter drops other locales while reading.
 * LoadEmbedded decompresses the main gzip resource, parses it, and then parses the uncompressed
 * Windows resource with the same filter. It merges that second catalog in without overwriting any
 * row the main catalog has. Key lookups are ordinal, and locale lookups ignore case.
 */
using System.Text.Json;

namespace PelvaLia.Core.Localization;

/// <summary>
/// One localized unit. <see cref="Text"/> is the plain form; <see cref="Plural"/> holds the
/// plural category ("one"/"other"/...) rows when the entry has plural variations. Other variations
/// are ignored at load.
/// </summary>
public sealed class CatalogValue
{
    /// <summary>
    /// Can be null when the entry has only plural rows.
    /// </summary>
    public string? Text { get; init; }

    /// <summary>
    /// Keys are category names exactly as written, compared ordinally.
    /// </summary>
    public Dictionary<string, string>? Plural { get; init; }
}

/// <summary>
/// A string catalog in the .xcstrings format, keyed by string key and then by locale. The main catalog is
/// embedded as a gzip resource; an optional Windows-only catalog only fills in keys and locales the main
/// catalog lacks.
/// </summary>
public sealed class StringCatalog
{
    public const string EmbeddedResourceName = "PelvaLia.Core.Resources.Localizable.xcstrings.gz";

    /// <summary>
    /// Outer keys are compared ordinally. The inner locale maps, created in ReadStrings, ignore
    /// case.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, CatalogValue>> _entries;

    public const string WindowsResourceName = "PelvaLia.Core.Resources.Windows.xcstrings";

    private StringCatalog(string sourceLanguage, string version, Dictionary<string, Dictionary<string, CatalogValue>> entries, HashSet<string> loadedLocales)
    {
        SourceLanguage = sourceLanguage;
        Version = version;
        _entries = entries;
        LoadedLocales = loadedLocales;
    }

    public string SourceLanguage { get; }

    public string Version { get; }

    /// <summary>Locales requested at load time, or the locales found in the catalog when none were requested.</summary>
    public IReadOnlySet<string> LoadedLocales { get; }

    /// <summary>
    /// This counts keys with no kept localizations too, because ReadStrings still records them with
    /// an empty map.
    /// </summary>
    public int KeyCount => _entries.Count;

    public bool ContainsKey(string key) => _entries.ContainsKey(key);

    public IEnumerable<string> Keys => _entries.Keys;

    /// <summary>
    /// Returns false when either the key or the locale is absent; the locale matches
    /// case-insensitively, so "EN" finds "en".
    /// </summary>
    public bool TryGetValue(string key, string locale, out CatalogValue? value)
    {
        value = null;
        return _entries.TryGetValue(key, out var byLocale) && byLocale.TryGetValue(locale, out value);
    }

    /// <summary>
    /// An unknown key gives an empty sequence rather than throwing.
    /// </summary>
    public IEnumerable<string> LocalesFor(string key) => _entries.TryGetValue(key, out var byLocale) ? byLocale.Keys : [];

    /// <summary>
    /// Throws InvalidOperationException when the main resource is missing. The locale filter
    /// applies to both catalogs.
    /// </summary>
    public static StringCatalog LoadEmbedded(IEnumerable<string>? locales = null)
    {
        var assembly = typeof(StringCatalog).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException("Localizable.xcstrings.gz is not embedded in PelvaLia.Core.");
        using var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
        using var ms = new MemoryStream();
        gzip.CopyTo(ms);
        // GetBuffer avoids a copy, but its array can be longer than the data, so it is sliced to
        // Length.
        var catalog = Parse(ms.GetBuffer().AsSpan(0, (int)ms.Length), locales);

        // Optional Windows-only catalog: adds only keys and locales the main catalog does not have.
        using Stream? windows = assembly.GetManifestResourceStream(WindowsResourceName);
        if (windows is not null)
        {
            using var wms = new MemoryStream();
            windows.CopyTo(wms);
            // LoadedLocales is not changed by the merge, so locales found only in the Windows
            // catalog are not reported.
            catalog.MergeMissing(Parse(wms.GetBuffer().AsSpan(0, (int)wms.Length), locales));
        }
        return catalog;
    }

    /// <summary>
    /// A key the main catalog lacks is adopted whole; for a shared key, only its missing locales
    /// are added. If main has "Save" in en and the other catalog has "Save" in en and fr, only fr
    /// is added.
    /// </summary>
    private void MergeMissing(StringCatalog other)
    {
        foreach (var (key, byLocale) in other._entries)
        {
            if (!_entries.TryGetValue(key, out var mine))
            {
                // The other catalog's locale map instance is stored as is, without a copy.
                _entries[key] = byLocale;
                continue;
            }
            foreach (var (locale, value) in byLocale)
            {
                mine.TryAdd(locale, value);
            }
        }
    }

    public static StringCatalog Parse(string json, IEnumerable<string>? locales = null) => Parse(System.Text.Encoding.UTF8.GetBytes(json), locales);

    public static StringCatalog Parse(ReadOnlySpan<byte> utf8, IEnumerable<string>? locales = null)
    {
        // A null filter keeps every locale, and locale names match regardless of case.
        var wanted = locales is null ? null : new HashSet<string>(locales, StringComparer.OrdinalIgnoreCase);
        // Comments and trailing commas in the catalog are tolerated instead of causing a parse
        // failure.
        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });

        // These defaults apply when the properties are absent or null.
        string source = "en", version = "1.0";
        var entries = new Dictionary<string, Dictionary<string, CatalogValue>>(12000, StringComparer.Ordinal);
        // Collects every locale actually read, which means only those that passed the filter.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Input whose root is not a JSON object is rejected with a JsonException.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) { throw new JsonException("String catalog must be an object"); }
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            string name = reader.GetString()!;
            reader.Read();
            switch (name)
            {
                case "sourceLanguage": source = reader.GetString() ?? "en"; break;
                case "version": version = reader.GetString() ?? "1.0"; break;
                case "strings": ReadStrings(ref reader, entries, wanted, seen); break;
                // Skip moves past the whole value of an unknown property, including nested objects
                // and arrays.
                default: reader.Skip(); break;
            }
        }
        // LoadedLocales is the requested set when a filter was given; otherwise it is the set of
        // locales actually found.
        return new StringCatalog(source, version, entries, wanted ?? seen);
    }

    private static void ReadStrings(ref Utf8JsonReader reader, Dictionary<string, Dictionary<string, CatalogValue>> entries, HashSet<string>? wanted, HashSet<string> seen)
    {
        if (reader.TokenType != JsonTokenType.StartObject) { throw new JsonException("'strings' must be an object"); }
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            string key = reader.GetString()!;
            reader.Read();
            var byLocale = new Dictionary<string, CatalogValue>(StringComparer.OrdinalIgnoreCase);
            // A key whose value is not an object is skipped and not recorded.
            if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); continue; }
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                string name = reader.GetString()!;
                reader.Read();
                if (name == "localizations" && reader.TokenType == JsonTokenType.StartObject)
                {
                    ReadLocalizations(ref reader, byLocale, wanted, seen);
                }
                else
                {
                    reader.Skip(); // comment, extractionState, and other metadata
                }
            }
            // A repeated key replaces the earlier one only when it has localizations. A key with
            // none is still stored once so that ContainsKey finds it.
            if (byLocale.Count > 0 || !entries.ContainsKey(key)) { entries[key] = byLocale; }
        }
    }

    private static void ReadLocalizations(ref Utf8JsonReader reader, Dictionary<string, CatalogValue> byLocale, HashSet<string>? wanted, HashSet<string> seen)
    {
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            string locale = reader.GetString()!;
            reader.Read();
            if (wanted is not null && !wanted.Contains(locale))
            {
                reader.Skip();
                continue;
            }
            // A locale is recorded as seen even when its unit turns out empty and no row is
            // stored.
            seen.Add(locale);
            var value = ReadUnit(ref reader);
            if (value is not null) { byLocale[locale] = value; }
        }
    }

    private static CatalogValue? ReadUnit(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); return null; }
        string? text = null;
        Dictionary<string, string>? plural = null;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            string name = reader.GetString()!;
            reader.Read();
            if (name == "stringUnit")
            {
                text = ReadStringUnit(ref reader);
            }
            else if (name == "variations" && reader.TokenType == JsonTokenType.StartObject)
            {
                plural = ReadVariations(ref reader);
            }
            else
            {
                reader.Skip();
            }
        }
        // A unit with plural rows is kept even without plain text. A plain unit with a missing or
        // empty value returns null, so that locale gets no row.
        if (plural is not null)
        {
            return new CatalogValue { Text = text, Plural = plural };
        }
        return string.IsNullOrEmpty(text) ? null : new CatalogValue { Text = text };
    }

    private static string? ReadStringUnit(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); return null; }
        string? text = null;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            string name = reader.GetString()!;
            reader.Read();
            // The value is taken only when it is a JSON string; other fields, such as state, are
            // skipped.
            if (name == "value" && reader.TokenType == JsonTokenType.String)
            {
                text = reader.GetString();
            }
            else
            {
                reader.Skip();
            }
        }
        return text;
    }

    /// <summary>
    /// Only the "plural" axis is read; other axes are skipped. If there is no plural axis the
    /// result is null, and a plural object with no usable categories gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string>? ReadVariations(ref Utf8JsonReader reader)
    {
        Dictionary<string, string>? plural = null;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            string axis = reader.GetString()!;
            reader.Read();
            if (axis != "plural" || reader.TokenType != JsonTokenType.StartObject)
            {
                reader.Skip();
                continue;
            }
            plural = new Dictionary<string, string>();
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                string category = reader.GetString()!;
                reader.Read();
                // Categories whose value is not an object are ignored.
                if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); continue; }
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    string name = reader.GetString()!;
                    reader.Read();
                    if (name == "stringUnit")
                    {
                        var text = ReadStringUnit(ref reader);
                        // A category whose stringUnit has no string value is left out.
                        if (text is not null) plural[category] = text;
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }
        }
        return plural;
    }
}
