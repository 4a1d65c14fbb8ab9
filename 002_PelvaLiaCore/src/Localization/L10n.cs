using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace PelvaLia.Core.Localization;

/// <summary>
/// Process-wide lookup plus the render-time formatter for strings that are produced at
/// presentation time.
/// </summary>
public static class L10n
{
    /// <summary>
    /// Gate guards _locale, _chain, _catalog and _embeddedFor together, so a reader never sees a
    /// chain from one locale with a catalog loaded for another.
    /// </summary>
    private static readonly object Gate = new();
    private static StringCatalog? _catalog;
    private static string _locale = "en";
    private static string[] _chain = ["en"];

    // The languages the current catalog was loaded from embedded resources for; null when the
    // catalog was handed over through UseCatalog and so is not ours to reload.
    private static HashSet<string>? _embeddedFor;

    /// <summary>The catalog and locale in effect inside a scope, or null outside one.</summary>
    private static readonly AsyncLocal<Override?> Scoped = new();

    /// <summary>
    /// Renders every lookup on this flow with <paramref name="catalog"/> in <paramref name="locale"/>
    /// until the returned scope is disposed, which restores whatever was in effect before.
    /// </summary>
    public static IDisposable Scope(StringCatalog catalog, string locale)
    {
        // The previous value is captured so that disposal restores it. Nested scopes unwind
        // correctly only when they are disposed in reverse order.
        var previous = Scoped.Value;
        var chain = Chain(locale.Replace('_', '-')).ToArray();
        Scoped.Value = new Override(catalog, locale.Replace('_', '-'), chain);
        return new ScopeRestore(previous);
    }

    /// <summary>The locale in effect: the scoped one inside a scope, the process one otherwise.</summary>
    public static string Locale
    {
        get
        {
            var over = Scoped.Value;
            if (over != null) return over.Locale;
            lock (Gate) return _locale;
        }
    }

    /// <summary>
    /// Switches the process locale; a null or blank locale falls back to the system's. A catalog
    /// loaded here for languages the new chain is not covered by is dropped, so the next lookup
    /// reloads it.
    /// </summary>
    public static void SetLocale(string? locale)
    {
        lock (Gate)
        {
            _locale = string.IsNullOrWhiteSpace(locale) ? SystemLocale() : locale.Replace('_', '-');
            _chain = Chain(_locale).ToArray();
            // Only a catalog that was built *here* is ours to invalidate — one handed over via
            // UseCatalog has to survive a chain change around it.
            if (_embeddedFor is not null && !_chain.All(_embeddedFor.Contains))
            {
                _catalog = null;
                _embeddedFor = null;
            }
        }
    }

    /// <summary>Hands over an already-built catalog and optionally the locale with it. A catalog installed here isn't reloaded by SetLocale.</summary>
    public static void UseCatalog(StringCatalog catalog, string? locale = null)
    {
        lock (Gate)
        {
            _catalog = catalog;
            _embeddedFor = null;
            if (locale is not null) { _locale = locale.Replace('_', '-'); _chain = Chain(_locale).ToArray(); }
        }
    }

    /// <summary>
    /// The operating system's UI language as a locale id, so a fresh install starts on the
    /// language the rest of the system is in. Falls back to English for anything the OS can't name.
    /// </summary>
    public static string SystemLocale()
    {
        // The invariant culture has an empty name, which is why "en" is used in that case.
        var name = CultureInfo.CurrentUICulture.Name; // "fr-FR"
        return string.IsNullOrEmpty(name) ? "en" : name;
    }

    /// <summary>Looks up a key for the current locale and formats it with <paramref name="args"/>.</summary>
    public static string Get(string key, params object[] args) => GetFor(null, key, args);

    /// <summary>Looks up a key for a locale other than the current one; still English when the catalog has no entry at all.</summary>
    public static string GetFor(string? locale, string key, params object[] args)
    {
        // Inside a scope, the scope's catalog and chain win over the process ones.
        var over = Scoped.Value;
        // A scope is per async flow and carries its own catalog, so this path needs neither the
        // lock nor the embedded reload.
        if (over is not null)
            return Resolve(over.Catalog, locale is null ? over.Chain : Chain(locale.Replace('_', '-')).ToArray(),
                key, args);

        StringCatalog catalog;
        string[] chain;
        lock (Gate)
        {
            // The set is assigned only when the catalog is actually loaded, because ??= skips its
            // right side otherwise. A catalog installed through UseCatalog therefore leaves
            // _embeddedFor null and is never reloaded below.
            _catalog ??= StringCatalog.LoadEmbedded(
                _embeddedFor = new HashSet<string>(_chain.Append("en"), StringComparer.OrdinalIgnoreCase));
            chain = locale is null ? _chain : Chain(locale.Replace('_', '-')).ToArray();
            // No-op whenever chain is already covered; otherwise the catalog is reloaded for
            // languages that cover the whole chain.
            if (_embeddedFor is not null && !chain.All(_embeddedFor.Contains))
            {
                // The set only grows. A reload keeps every language loaded before and adds the
                // requested chain, so an earlier GetFor for another locale is not undone.
                _embeddedFor.UnionWith(chain);
                _catalog = StringCatalog.LoadEmbedded(_embeddedFor);
            }
            // The catalog is copied to a local so that Resolve can run outside the lock. A
            // SetLocale that drops _catalog meanwhile does not affect this lookup.
            catalog = _catalog;
        }
        return Resolve(catalog, chain, key, args);
    }

    /// <summary>The shared chain walk, ending at the catalog's source language and then the key itself.</summary>
    public static string Resolve(StringCatalog catalog, IReadOnlyList<string> chain,
        string key, object?[] args)
    {
        // The source language is tried even if the chain already contains it. When no tag has a
        // usable value, the key itself is formatted.
        foreach (var tag in chain.Append(catalog.SourceLanguage))
        {
            if (catalog.TryGetValue(key, tag, out var value))
            {
                var picked = value.Plural != null ? PickPlural(value, tag, args) : value.Text;
                // A null pick means the value had neither the plural form nor plain text, so the
                // walk moves on to the next, broader tag.
                if (picked != null) return PrintfFormatter.Format(picked, args);
            }
        }
        return PrintfFormatter.Format(key, args);
    }

    /// <summary>Picks the plural form for the first integral argument under the locale's rule, falling back to "other" and then the plain text.</summary>
    private static string PickPlural(CatalogValue value, string locale, object?[] args)
    {
        // Only the first integral argument counts. With none, for example only a double, the
        // "other" form is used.
        var n = args.Select(NumericArgument).FirstOrDefault(v => v.HasValue);
        if (n.HasValue)
        {
            var name = PluralRules.Name(PluralRules.For(locale, n.Value));
            if (value.Plural!.TryGetValue(name, out var chosen)) return chosen;
        }
        return value.Plural!.GetValueOrDefault("other") ?? value.Text!;
    }

    /// <summary>An integral argument read back as a count; anything else is not a count.</summary>
    private static long? NumericArgument(object? a) => a switch
    {
        int i => i, long l => l, short s => s, byte b => b,
        uint u => u, ulong ul => (long)ul, _ => null,
    };

    /// <summary>
    /// Most specific first, each tag once: zh-TW → zh-Hant → zh-Hans → zh, so Traditional-only
    /// strings still render as Traditional before falling back to Simplified.
    /// </summary>
    public static IEnumerable<string> Chain(string locale)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tag in Candidates(locale))
            if (seen.Add(tag)) yield return tag;
    }

    private static IEnumerable<string> Candidates(string locale)
    {
        // Legacy language codes map to their current ones.
        locale = locale.Replace('_', '-');
        // The tag exactly as given comes first, before any legacy rename. For example, "iw-IL" is
        // tried before "he".
        yield return locale;
        var parts = locale.Split('-');
        var language = parts[0].ToLowerInvariant() switch
        {
            "iw" => "he",
            "in" => "id",
            "no" or "nn" => "nb",
            { } other => other,
        };
        var region = parts.Length > 1 ? parts[^1].ToUpperInvariant() : "";
        // A four-letter second part is read as a script, as in "zh-Hant". In that case region also
        // picks it up, as "HANT", which matches none of the region checks.
        var script = parts.Length > 2 || (parts.Length == 2 && parts[1].Length == 4) ? parts[1] : "";

        // Worked chains: es-MX gives es-MX, es-419, es. zh-TW gives zh-TW, zh-Hant, zh-Hans, zh.
        // ar-EG gives ar-EG, ar-SA, ar.
        string? widened = language switch
        {
            "zh" => script.Equals("Hant", StringComparison.OrdinalIgnoreCase) || region is "TW" or "HK" or "MO"
                ? "zh-Hant" : "zh-Hans",
            "es" => region is "" or "ES" ? null : "es-419", // broader Latin-American variant, before plain es
            "pt" => region == "PT" ? "pt-PT" : "pt-BR",
            "fr" => region == "CA" ? "fr-CA" : "fr",
            "en" => region is "AU" or "CA" or "GB" ? $"en-{region}" : "en",
            "ar" => "ar-SA",
            _ => language, // bare language code
        };

        if (widened is not null) yield return widened;
        // The other Chinese script, or the other Portuguese variant, is tried before the bare
        // language. Duplicates such as pt-BR twice are removed by Chain.
        if (language == "zh") yield return widened == "zh-Hans" ? "zh-Hant" : "zh-Hans";
        if (language == "pt") yield return widened == "pt-PT" ? "pt-BR" : "pt-PT";
        yield return language;
    }

    private sealed record Override(StringCatalog Catalog, string Locale, string[] Chain);

    private sealed class ScopeRestore(Override? previous) : IDisposable
    {
        public void Dispose() => Scoped.Value = previous;
    }
}

/// <summary>
/// Each language's own cardinal plural rule rather than a shared two-form split — Russian, Czech,
/// Arabic and Japanese all want something other than English's one/other.
/// </summary>
public static class PluralRules
{
    /// <summary>The plural-form name a catalog value is keyed under.</summary>
    public static string Name(PluralCategory c) => c switch
    {
        PluralCategory.Zero => "zero",
        PluralCategory.One => "one",
        PluralCategory.Two => "two",
        PluralCategory.Few => "few",
        PluralCategory.Many => "many",
        _ => "other",
    };

    /// <summary>n is a count, so the integer form of each rule is enough — CLDR's i/v/f/t operands exist for decimals this catalog never renders.</summary>
    public static PluralCategory For(string locale, long n)
    {
        var language = LanguageOf(locale);
        // A negative count takes the same form as its absolute value.
        var a = Math.Abs(n);
        // The Slavic rules look at the last one and two digits.
        var mod10 = a % 10;
        var mod100 = a % 100;

        switch (language)
        {
            // No grammatical number at all.
            case "ja" or "ko" or "zh" or "th" or "vi" or "id" or "ms":
                return PluralCategory.Other;

            case "fr" or "pt":
                // French's "one" is i = 0..1; Portuguese-Portugal's is exactly 1.
                if (language == "pt" && locale.StartsWith("pt-PT", StringComparison.OrdinalIgnoreCase))
                    return a == 1 ? PluralCategory.One : PluralCategory.Other;
                if (a <= 1) return PluralCategory.One;
                // 1000000 and 2000000 give many, 0 and 1 give one, and 2 gives other.
                return a != 0 && a % 1_000_000 == 0 ? PluralCategory.Many : PluralCategory.Other;

            case "hi": // Hindi: 0–1 singular, everything else plural.
                return a <= 1 ? PluralCategory.One : PluralCategory.Other;

            case "it" or "es" or "ca": // Distinguish 1000000 as "many", unlike English.
                if (a == 1) return PluralCategory.One;
                return a != 0 && a % 1_000_000 == 0 ? PluralCategory.Many : PluralCategory.Other;

            // East Slavic three-form split, with the teens 12..14 falling to "many".
            case "ru" or "uk":
                if (mod10 == 1 && mod100 != 11) return PluralCategory.One;
                // The teens exception, worked through: 22 gives few, 12 gives many, 21 gives one
                // and 11 gives many.
                if (mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14) return PluralCategory.Few;
                return PluralCategory.Many;

            case "pl": // Polish: "few" also covers 22–24 but not 12–14.
                if (a == 1) return PluralCategory.One;
                if (mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14) return PluralCategory.Few;
                return PluralCategory.Many;

            case "cs" or "sk": // Czech/Slovak: 1 singular, 2–4 "few" (no teens exception).
                if (a == 1) return PluralCategory.One;
                return a is >= 2 and <= 4 ? PluralCategory.Few : PluralCategory.Other;

            case "hr": // Croatian: like Russian, but the rest is "other".
                if (mod10 == 1 && mod100 != 11) return PluralCategory.One;
                if (mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14) return PluralCategory.Few;
                return PluralCategory.Other;

            case "ro": // Romanian: 0 and 19 are Few, 20 and 121 revert to Other.
                if (a == 1) return PluralCategory.One;
                // Since 1 is already handled, 0, 2..19 and 101..119 give few, while 20 and 120
                // give other.
                return a == 0 || mod100 is >= 1 and <= 19 ? PluralCategory.Few : PluralCategory.Other;

            case "ar": // Arabic: all six forms.
                if (a == 0) return PluralCategory.Zero;
                if (a == 1) return PluralCategory.One;
                if (a == 2) return PluralCategory.Two;
                if (mod100 is >= 3 and <= 10) return PluralCategory.Few;
                // 103 gives few, 111 gives many, and 100 and 102 give other, because mod100 falls
                // to 0 and 2.
                return mod100 is >= 11 and <= 99 ? PluralCategory.Many : PluralCategory.Other;

            case "he":
                if (a == 1) return PluralCategory.One;
                return a == 2 ? PluralCategory.Two : PluralCategory.Other;

            default: // English, German and most others.
                return a == 1 ? PluralCategory.One : PluralCategory.Other;
        }
    }

    /// <summary>The language subtag alone — "es-419" and "es-MX" both pluralise as "es".</summary>
    public static string LanguageOf(string locale)
    {
        var dash = locale.IndexOfAny(['-', '_']);
        // Underscores are accepted here too, so "pt_PT" gives "pt".
        return (dash < 0 ? locale : locale[..dash]).ToLowerInvariant();
    }
}

/// <summary>The CLDR cardinal plural categories.</summary>
public enum PluralCategory
{
    Zero,
    One,
    Two,
    Few,
    Many,
    Other,
}
