/*
 * Pairs each live-translation state with the sentence the overlay shows for it: fixed sentences go
 * through L10n.Get, while a failure shows its own Message text.
 */
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Captions;

/// <summary>Where live translation stands, as the overlay's window sees it.</summary>
public enum CaptionTranslationStatusKind
{
    Off,
    NoEngine,
    Checking,
    NeedsDownload,
    Downloading,
    Ready,
    UnsupportedPair,
    SameLanguage,
    Failed
}

/// <summary>
/// Live translation state for the overlay window, with the text shown to the user for it.
/// </summary>
public sealed record CaptionTranslationStatus(CaptionTranslationStatusKind Kind, string? Message = null)
{
    /// <summary>
    /// A shared instance for the switched-off state; it carries no Message, and its Text is empty.
    /// </summary>
    public static readonly CaptionTranslationStatus Off = new(CaptionTranslationStatusKind.Off);

    /// <summary>
    /// Off matches no arm and falls to the default, giving an empty string; Failed shows Message
    /// unlocalized, or empty when it is null, and every other kind ignores Message.
    /// </summary>
    public string Text => Kind switch
    {
        CaptionTranslationStatusKind.NoEngine => L10n.Get("Live translation is not available on this computer yet."),
        CaptionTranslationStatusKind.Checking => L10n.Get("Checking the language…"),
        CaptionTranslationStatusKind.NeedsDownload => L10n.Get("This language must be downloaded before it can translate."),
        CaptionTranslationStatusKind.Downloading => L10n.Get("Waiting for the language download…"),
        CaptionTranslationStatusKind.Ready => L10n.Get("Ready. Translation runs on this computer."),
        CaptionTranslationStatusKind.UnsupportedPair => L10n.Get("This language pair is not supported."),
        CaptionTranslationStatusKind.SameLanguage => L10n.Get("The spoken language and the translation language are the same."),
        CaptionTranslationStatusKind.Failed => Message ?? "",
        _ => ""
    };
}
