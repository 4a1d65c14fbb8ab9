/*
 * Turns a scorebug corner into a localized label and tells top corners from bottom ones.
 */
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>Display names and placement helpers for the scorebug corner.</summary>
public static class ScorebugCornerInfo
{
    /// <summary>
    /// The discard arm catches BottomRight and any undefined value, so both get the Bottom Right
    /// label.
    /// </summary>
    public static string DisplayName(this ScorebugCorner c) => c switch
    {
        ScorebugCorner.TopLeft => L10n.Get("Top Left"),
        ScorebugCorner.TopCenter => L10n.Get("Top Center"),
        ScorebugCorner.TopRight => L10n.Get("Top Right"),
        ScorebugCorner.BottomLeft => L10n.Get("Bottom Left"),
        ScorebugCorner.BottomCenter => L10n.Get("Bottom Center"),
        _ => L10n.Get("Bottom Right"),
    };

    /// <summary>
    /// Any value other than the three Top corners returns false.
    /// </summary>
    public static bool IsTop(this ScorebugCorner c) => c is ScorebugCorner.TopLeft or ScorebugCorner.TopCenter or ScorebugCorner.TopRight;
}
