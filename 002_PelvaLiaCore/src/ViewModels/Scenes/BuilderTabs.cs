/*
 * Maps each BuilderTab to what its rail button shows: a localized title, an icon-font glyph and a
 * theme-brush resource key. Each mapping is a switch whose last arm catches any tab not named, so
 * Settings and any unlisted value share that fallback. Green Room and Guests resolve to the same
 * brush key.
 */
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>
/// Display metadata for the rail's tab buttons.
/// </summary>
public static class BuilderTabs
{
    /// <summary>
    /// L10n.Get runs on every call with the English text as its key, so a changed language shows on
    /// the next read.
    /// </summary>
    public static string Title(this BuilderTab t) => t switch
    {
        BuilderTab.Layers => L10n.Get("Layers"),
        BuilderTab.GreenRoom => L10n.Get("Green Room"),
        BuilderTab.Overlays => L10n.Get("Overlays"),
        BuilderTab.Effects => L10n.Get("Effects"),
        BuilderTab.PtzControl => L10n.Get("PTZ Control"),
        BuilderTab.Guests => L10n.Get("Guests"),
        _ => L10n.Get("Settings"),
    };

    // Icon-font glyphs for the tab icons.
    public static string Glyph(this BuilderTab t) => t switch
    {
        BuilderTab.Layers => "\uE81E", BuilderTab.GreenRoom => "\uE902", BuilderTab.Overlays => "\uE8B9",
        BuilderTab.Effects => "\uE790", BuilderTab.PtzControl => "\uE722", BuilderTab.Guests => "\uE716", _ => "\uE713",
    };

    /// <summary>Theme-brush resource key the tab's glyph resolves to at render time.</summary>
    public static string ColorKey(this BuilderTab t) => t switch
    {
        BuilderTab.Layers => "BrandAmberBrush", BuilderTab.GreenRoom => "StatusWarningBrush", BuilderTab.Overlays => "BrandPurpleBrush",
        BuilderTab.Effects => "TintAutoSwitcherBrush", BuilderTab.PtzControl => "StatusPreviewBrush", BuilderTab.Guests => "StatusWarningBrush", _ => "InkTertiaryBrush"
    };
}
