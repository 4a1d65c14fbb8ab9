/*
 * Turns an overlay's scripture settings into ready-to-render text and colors.
 * ScriptureContent.From resolves the reference line, version and verse text, and takes its palette
 * from ScripturePalette.From, so one call yields everything the backplate renderer reads.
 */
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>Scripture palette resolved from an overlay config (hex strings → sRGB, empty → default).</summary>
public sealed record ScripturePalette(OverlayColor Background, OverlayColor Verse, OverlayColor Reference,
    OverlayColor Accent, OverlayColor Version, OverlayColor BandSecondary, OverlayColor LogoPanel)
{
    public static readonly OverlayColor Navy = new(0.06, 0.07, 0.12);
    public static readonly OverlayColor Ink = new(0.98, 0.97, 0.94);
    public static readonly OverlayColor Gold = new(0.86, 0.74, 0.46);

    /// <summary>
    /// Each entry matches the fallback that From passes for the same slot, including Ink at 0.7
    /// alpha for the version text.
    /// </summary>
    public static readonly ScripturePalette Default = new(
        Navy, Ink, Gold, Gold, Ink.WithAlpha(0.7), Gold, Navy);

    /// <summary>
    /// Each color slot passes HexColor.Parse its config string plus the matching Default color as
    /// the fallback.
    /// </summary>
    public static ScripturePalette From(Overlay o) => new(
        Background: HexColor.Parse(o.ScriptureColorBackground, Navy),
        Verse: HexColor.Parse(o.ScriptureColorVerse, Ink),
        Reference: HexColor.Parse(o.ScriptureColorReference, Gold),
        Accent: HexColor.Parse(o.ScriptureColorAccent, Gold),
        Version: HexColor.Parse(o.ScriptureColorVersion, Ink.WithAlpha(0.7)),
        BandSecondary: HexColor.Parse(o.ScriptureColorBandSecondary, Gold),
        LogoPanel: HexColor.Parse(o.ScriptureColorLogoPanel, Navy));
}

/// <summary>Resolved scripture content + palette for one overlay instance — everything the bundled lower-thirds
/// backplate renderer needs.</summary>
public sealed record ScriptureContent(string Reference, string Version, string Verse, ScripturePalette Palette)
{
    /// <summary>
    /// Reference "John 3:16" with Version "KJV" gives "John 3:16  ·  KJV"; an empty Version leaves
    /// the reference alone.
    /// </summary>
    public string Header => Version.Length > 0 ? Reference + "  ·  " + Version : Reference;

    /// <summary>The reference line: explicit ScriptureReference, else composed from Book/Chapter/Verses, else the
    /// overlay name.</summary>
    public static string ResolveReference(Overlay o)
    {
        if (!string.IsNullOrWhiteSpace(o.ScriptureReference)) return o.ScriptureReference;
        // Without both a book abbreviation and a chapter, the overlay name is used instead.
        if (string.IsNullOrEmpty(o.ScriptureBookAbbreviation) || o.ScriptureChapter is not { } ch) return o.Name;
        // Book "Jn", chapter 3, start 16, end 18 gives "Jn 3:16-18". An end equal to the start
        // gives "Jn 3:16". An end without a start is ignored, giving "Jn 3".
        var verses = o.ScriptureStartVerse is { } sv
            ? $":{sv}" + (o.ScriptureEndVerse is { } ev && ev != sv ? $"-{ev}" : "")
            : "";
        return $"{o.ScriptureBookAbbreviation} {ch}{verses}";
    }

    /// <summary>
    /// A blank version becomes "KJV", so Header always gets a suffix here. A null verse text
    /// becomes an empty string.
    /// </summary>
    public static ScriptureContent From(Overlay o) => new(
        Reference: ResolveReference(o),
        Version: string.IsNullOrWhiteSpace(o.ScriptureVersion) ? "KJV" : o.ScriptureVersion,
        Verse: o.ScriptureText ?? "",
        Palette: ScripturePalette.From(o));
}
