using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Help;

/// <summary>
/// Produces the Windows version of the Help text.
///
/// The content is shared with the Mac app. The difference is naming: Mac
/// modifier keys and symbols are rewritten to their Windows names in every
/// language, and Mac-only words such as "Finder" are rewritten in English.
/// </summary>
public static class HelpText
{
    /// <summary>English-only replacements: what Mac says, Windows doesn't.</summary>
    private static readonly (Regex Pattern, string English)[] EnglishWords =
    {
        (new Regex(@"\bthe Finder\b", RegexOptions.Compiled),      "File Explorer"),
        (new Regex(@"\bFinder\b", RegexOptions.Compiled),          "File Explorer"),
        (new Regex(@"\bSystem Settings\b", RegexOptions.Compiled), "Windows Settings"),
        (new Regex(@"\byour Mac\b", RegexOptions.Compiled),        "your PC"),
        (new Regex(@"\bthe Mac\b", RegexOptions.Compiled),         "the PC"),
        (new Regex(@"\bthis Mac\b", RegexOptions.Compiled),        "this PC"),
        (new Regex(@"\bone Mac\b", RegexOptions.Compiled),         "one PC"),
        (new Regex(@"\bMacs\b", RegexOptions.Compiled),            "PCs"),
    };

    /// <summary>Modifier names, in every language. Ordered: longest first.</summary>
    private static readonly (Regex Pattern, string Windows)[] KeyNames =
    {
        (new Regex(@"\bCmd\+Control\+", RegexOptions.Compiled), "Ctrl+Win+"),
        (new Regex(@"\bCmd\+", RegexOptions.Compiled),          "Ctrl+"),
        (new Regex(@"\bCommand\+", RegexOptions.Compiled),      "Ctrl+"),
        (new Regex(@"\bOption\+", RegexOptions.Compiled),       "Alt+"),
        (new Regex(@"\bOpt\+", RegexOptions.Compiled),          "Alt+"),
        (new Regex(@"\bReturn\b", RegexOptions.Compiled),       "Enter"),
        (new Regex(@"⌘", RegexOptions.Compiled),                "Ctrl+"),
        (new Regex(@"⌥", RegexOptions.Compiled),                "Alt+"),
        (new Regex(@"⇧", RegexOptions.Compiled),                "Shift+"),
        (new Regex(@"⌃", RegexOptions.Compiled),                "Ctrl+"),
    };

    public static string Get(string key) =>
        Windows(L10n.Get(key));

    /// <summary>
    /// Rewrites a help string for Windows. Idempotent — already-Windows text is
    /// returned unchanged — so it is safe to run anywhere it is needed.
    /// </summary>
    public static string Windows(string text)
    {
        // Order matters: "Cmd+Control+" must run before "Cmd+", or it would become
        // "Ctrl+Control+". Symbols map straight to prefixes, so "⌘⇧S" becomes "Ctrl+Shift+S".
        foreach (var (pattern, replacement) in KeyNames)
            text = pattern.Replace(text, replacement);

        // The prefix test covers every English region, such as "en-GB". In EnglishWords, "the
        // Finder" runs before "Finder" so the article goes too.
        if (L10n.Locale.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            foreach (var (pattern, replacement) in EnglishWords)
                text = pattern.Replace(text, replacement);

        return text;
    }

    /// <summary>The key name on its own, for the reference sheets.</summary>
    public static string Key(string key)
    {
        // Only key names are rewritten here, whatever the locale; the English word swaps never
        // apply.
        foreach (var (pattern, replacement) in KeyNames)
            key = pattern.Replace(key, replacement);
        return key;
    }

    // ─────────────────────────────────────────────────────────────
    // Search. Accent- and case-insensitive, so a search for "pero" finds "Perō",
    // and one for "bokeh" finds "Bokeh" — in every language at once.
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Lower-cases and strips diacritics after compatibility decomposition, so
    /// that finding "pero" finds "Perō".
    /// </summary>
    public static string Fold(string s)
    {
        // Compatibility decomposition splits "ō" into "o" plus a combining macron, and also breaks
        // ligatures into plain letters.
        var decomposed = s.Normalize(NormalizationForm.FormKD);
        var sb = new StringBuilder(decomposed.Length);
        // Only non-spacing marks are dropped. Spacing and enclosing marks stay.
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        // Recomposing and then lower-casing invariantly keeps the result the same under every
        // culture. For example, "Perō" becomes "pero".
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }
}
