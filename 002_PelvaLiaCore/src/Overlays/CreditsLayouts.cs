/*
 * Lists the credits-layout slugs and builds the resolved credits content from an Overlay model.
 * From copies the overlay's credits fields, turning unset sizes, styles and colours into defaults
 * and an empty layout into null. Fingerprint flattens every setting and entry into one string, so
 * equal contents give equal text.
 */
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>The ten credits-roll layouts, keyed by the `CreditsLayout` slug
/// the model stores.</summary>
public static class CreditsLayouts
{
    public static readonly string[] Raw = new[] {
        "centeredScroll", "roleNameLedger", "leftAligned", "sideBySidePairs", "groupedSections",
        "boxedCards", "minimalList", "titleThenList", "wideSpacedCinematic", "dualColumnList",
    };
}

/// <summary>A laid-out column of credits text plus its measured bounds.</summary>
public sealed record CreditsColumn(double Width, double Height, Frag Frag);

/// <summary>The resolved content a credits overlay draws: its entries, per-block
/// font/size/colour, and layout id.</summary>
public sealed record CreditsContent
{
    public IReadOnlyList<RollingCreditsEntry> Entries { get; init; } = Array.Empty<RollingCreditsEntry>();
    public string? Layout { get; init; }
    public string? FontName { get; init; }
    public string? NameFontName { get; init; }
    public string? TitleFontName { get; init; }
    /// <summary>
    /// These defaults match the fallbacks in From (48 name, 28 title), so an initializer-built
    /// content agrees with one from an overlay with no sizes set.
    /// </summary>
    public double NameSize { get; init; } = 48;
    public double TitleSize { get; init; } = 28;
    public OverlayColor NameColor { get; init; } = OverlayColor.White;
    public OverlayColor TitleColor { get; init; } = new OverlayColor(0.7333333333333333, 0.7333333333333333, 0.7333333333333333, 1);
    public bool NameBold { get; init; }
    public bool NameItalic { get; init; }
    public bool NameUnderline { get; init; }
    public bool TitleBold { get; init; }
    public bool TitleItalic { get; init; }
    public bool TitleUnderline { get; init; }

    /// <summary>
    /// A null entry list becomes an empty list, so Entries is never null. The name colour is read
    /// from TextColor and falls back to white.
    /// </summary>
    public static CreditsContent From(Overlay o) => new CreditsContent
    {
        Entries = o.CreditsEntries ?? new List<RollingCreditsEntry>(),
        Layout = string.IsNullOrEmpty(o.CreditsLayout) ? null : o.CreditsLayout,
        FontName = o.FontName,
        NameFontName = o.CreditsNameFontName,
        TitleFontName = o.CreditsTitleFontName,
        NameSize = o.CreditsNameFontSize ?? 48,
        TitleSize = o.CreditsTitleFontSize ?? 28,
        NameColor = HexColor.Parse(o.TextColor, OverlayColor.White),
        TitleColor = HexColor.Parse(o.CreditsTitleColor, "#BBBBBB"),
        NameBold = o.CreditsNameBold ?? false,
        NameItalic = o.CreditsNameItalic ?? false,
        NameUnderline = o.CreditsNameUnderline ?? false,
        TitleBold = o.CreditsTitleBold ?? false,
        TitleItalic = o.CreditsTitleItalic ?? false,
        TitleUnderline = o.CreditsTitleUnderline ?? false,
    };

    public static readonly OverlayColor Champagne = new OverlayColor(0.92, 0.84, 0.62, 1);

    /// <summary>
    /// Fields join with 0x1F in fixed order, entries with 0x1E, an entry's name, title and groups
    /// with 0x1D, group names with 0x1C. Values use their ToString, so NameSize 48 appears as 48.
    /// </summary>
    public string Fingerprint() => string.Join('\x1f', new object?[] {
        Layout, FontName, NameFontName, TitleFontName, NameSize, TitleSize, NameColor, TitleColor,
        NameBold, NameItalic, NameUnderline, TitleBold, TitleItalic, TitleUnderline,
        string.Join('\x1e', Entries.Select(e => e.Name + "\x1d" + e.Title + "\x1d" + string.Join('\x1c', e.GroupNames)))
    });
}
