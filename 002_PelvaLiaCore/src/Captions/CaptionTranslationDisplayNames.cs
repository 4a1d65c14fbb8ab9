using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Captions;

/// <summary>How translated captions appear on screen.</summary>
public static class CaptionTranslationDisplayNames
{
    /// <summary>The settings name: persisting enum indices would silently change
    /// meaning if the cases were ever reordered.</summary>
    public static string Raw(this CaptionTranslationDisplay d) => d switch
    {
        CaptionTranslationDisplay.TranslatedOnly => "translatedOnly",
        _ => "originalAndTranslated"
    };

    /// <summary>
    /// Returns null for null or unrecognized text so the caller picks the default; Raw and Parse
    /// round-trip both cases.
    /// </summary>
    public static CaptionTranslationDisplay? Parse(string? raw) => raw switch
    {
        "translatedOnly" => CaptionTranslationDisplay.TranslatedOnly,
        "originalAndTranslated" => CaptionTranslationDisplay.OriginalAndTranslated,
        _ => null
    };

    /// <summary>
    /// Any case other than TranslatedOnly falls into the default arm, matching Raw.
    /// </summary>
    public static string DisplayName(this CaptionTranslationDisplay d) => d switch
    {
        CaptionTranslationDisplay.TranslatedOnly => L10n.Get("Translation Only"),
        _ => L10n.Get("Original and Translation")
    };
}
