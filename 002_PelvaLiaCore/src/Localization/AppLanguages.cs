/*
 * Keeps a fixed table of the languages on offer, each with its code, its name in its own language
 * and a right-to-left flag. Find looks an entry up by exact code. IsRightToLeft does not read that
 * flag: it decides from the language part of a locale, which PluralRules.LanguageOf extracts.
 */
namespace PelvaLia.Core.Localization;

/// <summary>The languages the app offers, each with its own name for itself.
/// A regional variant is a separate entry only where the app has one.</summary>
public static class AppLanguages
{
    /// <summary>
    /// IsRightToLeft defaults to false and is set only on the ar-SA and he entries.
    /// </summary>
    public sealed record Language(string Code, string NativeName, bool IsRightToLeft = false);

    /// <summary>
    /// Codes mix bare languages, regions (en-AU) and scripts (zh-Hans). There is no bare "pt" or
    /// "zh" entry, so a lookup for either finds nothing.
    /// </summary>
    public static readonly IReadOnlyList<Language> All =
    [
        new("ar-SA", "العربية", IsRightToLeft: true),
        new("ca", "Català"),
        new("cs", "Čeština"),
        new("da", "Dansk"),
        new("de", "Deutsch"),
        new("el", "Ελληνικά"),
        new("en", "English"),
        new("en-AU", "English (Australia)"),
        new("en-CA", "English (Canada)"),
        new("en-GB", "English (UK)"),
        new("es", "Español"),
        new("es-419", "Español (México)"),
        new("fi", "Suomi"),
        new("fr", "Français"),
        new("fr-CA", "Français (Canada)"),
        new("he", "עברית", IsRightToLeft: true),
        new("hi", "हिन्दी"),
        new("hr", "Hrvatski"),
        new("hu", "Magyar"),
        new("id", "Bahasa Indonesia"),
        new("it", "Italiano"),
        new("ja", "日本語"),
        new("ko", "한국어"),
        new("ms", "Bahasa Melayu"),
        new("nl", "Nederlands"),
        new("nb", "Norsk Bokmål"),
        new("pl", "Polski"),
        new("pt-BR", "Português (Brasil)"),
        new("pt-PT", "Português (Portugal)"),
        new("ro", "Română"),
        new("ru", "Русский"),
        new("sk", "Slovenčina"),
        new("sv", "Svenska"),
        new("th", "ไทย"),
        new("tr", "Türkçe"),
        new("uk", "Українська"),
        new("vi", "Tiếng Việt"),
        new("zh-Hans", "简体中文"),
        new("zh-Hant", "繁體中文"),
    ];

    /// <summary>Whether the panels' layout flips when that language is active.</summary>
    public static bool IsRightToLeft(string locale) =>
        PluralRules.LanguageOf(locale) is "ar" or "he";

    /// <summary>
    /// The match ignores case, so "EN-gb" returns en-GB. There is no fallback to the base language:
    /// "fr-BE" gives null, not fr.
    /// </summary>
    public static Language? Find(string code) =>
        All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
}
