namespace PelvaLia.App.Panels.Guests;

/// <summary>The icons the guest stage's guides draw with.</summary>
internal enum GuideIcon
{
    CheckOn,
    CheckOff,
}

internal static class GuideIconInfo
{
    /// <summary>The icon font's glyph: a ticked or an empty box.</summary>
    public static string Glyph(this GuideIcon icon) => icon switch
    {
        GuideIcon.CheckOn => "\uE73A",
        _ => "\uE739",
    };
}
