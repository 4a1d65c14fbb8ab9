namespace PelvaLia.Core.Overlays;

/// <summary>
/// Some renderers in the wild request fonts by their Apple/system
/// names (".AppleSystemUIFont", weight-suffixed "-Bold" siblings from
/// Windows enumeration, "-MediumItalic" compounds). On a machine
/// where the Apple system font is absent this turns into silently
/// variable widths that fail the layout contract. We map to the
/// Windows equivalents the reference stack would render with, and
/// then resolve through so the fallback chain picks the
/// best installed one.
/// </summary>
public static class FontFallback
{
    public const string SystemUiText = "Segoe UI Variable Text";
    public const string SystemUiDisplay = "Segoe UI Variable Display";
    public const string SegoeUi = "Segoe UI";
    public const string Serif = "Georgia";
    public const string Mono = "Cascadia Mono";

    /// <summary>
    /// The reference webview stacks already carry these as fallbacks
    /// ("Helvetica Neue", "SF Pro Text", "Helvetica", "Arial").
    /// The socket-side table mirrors that list: try the author's face
    /// first, then the metric-compatible neighbour, never drop back
    /// to the system UI face until you're out of family.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["helveticaneue"] = ["Arial"],
        ["helvetica"] = ["Arial"],
        ["arial"] = ["Arial"],
        ["avenir"] = ["Segoe UI"],
        ["avenirnext"] = ["Segoe UI"],
        ["futura"] = ["Century Gothic", "Segoe UI"],
        ["gillsans"] = ["Gill Sans MT", "Segoe UI"],
        ["palatino"] = ["Palatino Linotype", "Book Antiqua", "Georgia"],
        ["optima"] = ["Candara", "Segoe UI"],
        ["didot"] = ["Bodoni MT", "Georgia"],
        ["copperplate"] = ["Copperplate Gothic Bold", "Copperplate Gothic Light", "Georgia"],
        ["baskerville"] = ["Baskerville Old Face", "Georgia"],
        ["georgia"] = ["Georgia"],
        ["timesnewroman"] = ["Times New Roman"],
        ["timesnewromanpsmt"] = ["Times New Roman"],
        ["times"] = ["Times New Roman"],
        ["verdana"] = ["Verdana"],
        ["menlo"] = ["Cascadia Mono", "Consolas"],
        ["monaco"] = ["Cascadia Mono", "Consolas"],
        ["courier"] = ["Courier New"],
        ["couriernew"] = ["Courier New"],
        ["sfmono"] = ["Cascadia Mono", "Consolas"],
        ["sfpro"] = [SystemUiText],
        ["sfprotext"] = [SystemUiText],
        ["sfprodisplay"] = [SystemUiDisplay],
        ["sfprorounded"] = [SystemUiDisplay],
        ["sfrounded"] = [SystemUiDisplay],
        ["sanfrancisco"] = [SystemUiText],
        ["appleSystemUIFont"] = [SystemUiText],
        ["system"] = [SystemUiText],
    };

    /// <summary>
    /// Anything below this point the reference renderers hand through to
    /// the system UI font anyway; above it we want the optical-size
    /// variant where one is installed (matches iOS San Francisco
    /// switching over to SF Pro Display at 20pt).
    /// </summary>
    public const double DisplayFromSize = 20;

    /// <summary>True for the family names we treat as "the platform's
    /// own UI face" and route through the system fallback list.</summary>
    public static bool IsSystem(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        var key = Key(name);
        // Compared on the Key form, so "SF Pro Display" and "SFProDisplay-Bold" both match
        // "sfprodisplay". A null or blank name counts as system, so Candidates never passes one to
        // Key or Table.
        return key is "system" or "sfpro" or "sfprotext" or "sfprodisplay" or "sanfrancisco"
                  or "applesystemuifont" or "systemfont";
    }

    /// <summary>Lower-cased alnum-only form so cosmetic variants
    /// ("Helvetica-Bold" / "Helvetica Bold" / "Helvetica") share a key.</summary>
    static string Key(string name)
    {
        var s = name.Trim();
        // Windows font-enumeration style: "Family-Weight-Style"
        var dash = s.IndexOf('-');
        // Only a dash after the first character splits the name; a name that starts with a dash
        // keeps its whole text.
        if (dash > 0) s = s[..dash];
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        }
        // If trimming a trailing weight/style word yields a known family, prefer that
        // ("Helvetica-Oblique" already split; "HelveticaNeueBold" →
        // "helveticaneue").
        var full = sb.ToString();
        foreach (var suffix in new[] { "regular", "bold", "italic", "medium", "light", "heavy", "black" })
        {
            // At least four letters must remain, and at most one suffix is stripped: the first in
            // list order whose stem is a Table key. "HelveticaNeueBold" gives "helveticaneue", but
            // "ArialBoldItalic" stays whole because "arialbold" is not a key.
            if (full.Length > suffix.Length + 3 && full.EndsWith(suffix, StringComparison.Ordinal)
                && Table.ContainsKey(full[..^suffix.Length]))
                return full[..^suffix.Length];
        }
        return full;
    }

    /// <summary>Heaviest weight suggested by a Windows-style "-Suffix"
    /// family name (Condensed*Bold) when the author didn't pass an
    /// explicit weight. Returned on the same 100-900 scale as
    /// OverlayFont.Weight; null means "no hint".</summary>
    public static int? WeightHint(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var f = name.Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();
        // Heavy and black are tested before bold. Each test is a plain suffix match, so
        // "ExtraBold" gives 700 and "SemiLight" gives 300.
        if (f.EndsWith("heavy", StringComparison.Ordinal) || f.EndsWith("black", StringComparison.Ordinal)) return 800;
        if (f.EndsWith("bold", StringComparison.Ordinal)) return 700;
        if (f.EndsWith("medium", StringComparison.Ordinal)) return 500;
        if (f.EndsWith("light", StringComparison.Ordinal)) return 300;
        return null;
    }

    /// <summary>
    /// Face names to try, in preference order; every entry is a
    /// non-empty face name.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string name, double size = 24,
        bool monospaced = false, bool serif = false)
    {
        // Serif wins over monospaced when both are set. Both flags apply only to system names; a
        // mapped or unknown face ignores them.
        if (serif && IsSystem(name))
            return [Serif];
        if (monospaced && IsSystem(name))
            return [Mono, "Consolas"];
        // The boundary is inclusive: size 20 picks the Display face and 19.9 picks Text.
        if (IsSystem(name))
            return [size >= DisplayFromSize ? SystemUiDisplay : SystemUiText, SegoeUi];
        if (Table.TryGetValue(Key(name), out var mapped))
        {
            // Keep the author's face too for hinted/condensed family
            // names that actually are installed somewhere down the list.
            var list = new List<string>();
            // Only these five keep the author's own face first, cut at the first dash.
            // "Arial-BoldMT" yields "Arial", "Arial", "Segoe UI", and the repeat is harmless
            // because Resolve stops at the first installed face.
            if (Key(name) is "georgia" or "verdana" or "arial" or "timesnewroman" or "couriernew")
                list.Add(name.Contains('-') ? name[..name.IndexOf('-')] : name);
            list.AddRange(mapped);
            // Every mapped chain ends in Segoe UI, after the family's own neighbours.
            list.Add(SegoeUi);
            return list;
        }
        // An unknown family is tried as given, trimmed, and is never empty because blank names
        // were routed to the system list above.
        return [name.Trim(), SegoeUi];
    }

    /// <summary>
    /// Installed-name resolution. <paramref name="isInstalled"/>
    /// receives each candidate in order until one returns true; the
    /// final answer is always a non-empty face name.
    /// </summary>
    public static string Resolve(string name, Func<string, bool> isInstalled,
        double size = 24, bool monospaced = false, bool serif = false)
    {
        foreach (var c in Candidates(name, size, monospaced, serif))
            if (isInstalled(c)) return c;
        // This is reached only when isInstalled rejected every candidate. Segoe UI is returned
        // without asking isInstalled about it.
        return SegoeUi;
    }
}
