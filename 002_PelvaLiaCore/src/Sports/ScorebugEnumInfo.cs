using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>Display names for the scorebug's setting enums — picker labels, status lines,
/// design names.</summary>
public static class ScorebugEnumInfo
{
    /// <summary>
    /// The enum member name is the localization key, so renaming a member changes the label lookup.
    /// </summary>
    public static string DisplayName(this ScorebugLayout l) => L10n.Get(l.ToString());

    public static string DisplayName(this ScorebugStyle s) => L10n.Get(s.ToString());

    public static string DisplayName(this TeamColorUse u) => L10n.Get(u.ToString());

    public static string DisplayName(this ScorebugTypeface t) => L10n.Get(t.ToString());

    /// <summary>Capsules and Minimal: the layouts with their own free-form frames.</summary>
    public static bool IsFreeform(this ScorebugLayout l) => l is ScorebugLayout.Capsules or ScorebugLayout.Minimal;
}
