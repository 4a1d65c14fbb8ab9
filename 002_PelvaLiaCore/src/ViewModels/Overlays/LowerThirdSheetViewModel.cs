using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// The lower third sheet's form — one model behind both the new and the edit sheet.
/// Owns the form's draft state and its derived captions and choices.
/// <see cref="Save"/> writes it back and <see cref="CanSave"/> says when saving is allowed.
/// </summary>
public sealed partial class LowerThirdSheetViewModel(Studio studio, Overlay? existing = null) : ObservableObject
{
    private readonly Studio _studio = studio;
    private readonly Overlay? _existing = existing;

    /// <summary>The styles the draft chooses between.</summary>
    public IReadOnlyList<LowerThirdStyle> Styles { get; } = Enum.GetValues<LowerThirdStyle>();

    /// <summary>The fonts offered: the system font, then a fixed set of common ones.</summary>
    public static readonly IReadOnlyList<string> Fonts =
    [
        "System", "Helvetica Neue", "Arial", "Avenir", "Avenir Next", "Georgia", "Times New Roman",
        "Futura", "Gill Sans", "Verdana", "Palatino",
    ];

    /// <summary>The font styles offered.</summary>
    public static readonly IReadOnlyList<string> FontStyles = OverlayRaw.LowerThirdFontStyles;

    /// <summary>The automatic display intervals the draft can pick from; 0 is off.</summary>
    public static readonly IReadOnlyList<int> AutoDisplayChoices = [0, 5, 10, 15];

    /// <summary>The smallest the draft's font may be, in points.</summary>
    public const double MinFontSize = 12;

    /// <summary>The largest the draft's font may be, in points.</summary>
    public const double MaxFontSize = 84;

    /// <summary>How far each Larger/Smaller step moves the font size, in points.</summary>
    public const double FontSizeStep = 2;

    /// <summary>The font size a new lower third starts at, in points.</summary>
    public const double DefaultFontSize = 42;

    /// <summary>
    /// CanSave is derived from PrimaryText, so it is re-raised on every change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    public partial string PrimaryText { get; set; } = existing?.PrimaryText ?? "";

    [ObservableProperty]
    public partial string SecondaryText { get; set; } = existing?.SecondaryText ?? "";

    [ObservableProperty]
    public partial string OverlayName { get; set; } = existing is null ? "" : existing.Name;

    [ObservableProperty]
    public partial LowerThirdStyle Style { get; set; } = existing?.LowerThirdStyle ?? default;

    [ObservableProperty]
    public partial string FontName { get; set; } = existing?.FontName ?? "System";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontSizeText))]
    public partial double FontSize { get; set; } = existing?.FontSize ?? DefaultFontSize;

    [ObservableProperty]
    public partial string BackgroundColor { get; set; } = existing?.BackgroundColor ?? "#000000CC";

    [ObservableProperty]
    public partial string TextColor { get; set; } = existing?.TextColor ?? "#FFFFFF";

    [ObservableProperty]
    public partial string AccentColor { get; set; } = existing?.AccentColor ?? "#007AFFFF";

    [ObservableProperty]
    public partial string FontStyle { get; set; } = existing?.LowerThirdFontStyle ?? "regular";

    /// <summary>
    /// Both picker flags are derived from BackgroundStyle, so both are re-raised.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsImagePicker))]
    [NotifyPropertyChangedFor(nameof(ShowsVideoPicker))]
    public partial string BackgroundStyle { get; set; } = existing?.LowerThirdBackgroundStyle ?? "solidColor";

    [ObservableProperty]
    public partial string? ImagePath { get; set; } = existing?.LowerThirdBackgroundImagePath;

    [ObservableProperty]
    public partial string? VideoPath { get; set; } = existing?.LowerThirdBackgroundVideoPath;

    /// <summary>0 for no automatic display, or the interval between automatic displays.</summary>
    [ObservableProperty]
    public partial int AutoDisplayMinutes { get; set; } = existing?.AutoDisplayInterval ?? 0;

    /// <summary>Adding one needs some text at least.</summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(PrimaryText);

    /// <summary>
    /// This is an exact, case-sensitive match; any style other than "image" or "video" shows
    /// neither picker.
    /// </summary>
    public bool ShowsImagePicker => BackgroundStyle == "image";

    public bool ShowsVideoPicker => BackgroundStyle == "video";

    /// <summary>The screen's title: new or edit.</summary>
    public string Header => L10n.Get(_existing is null ? "New Lower Third" : "Edit Lower Third");

    /// <summary>The note on video backgrounds.</summary>
    public string VideoNote => L10n.Get("Video backgrounds display as a still frame on output.");

    /// <summary>The draft's font size as the screen reads it — "42pt".</summary>
    public string FontSizeText => $"{(int)FontSize}pt";

    /// <summary>
    /// Writes the draft back — into the lower third the sheet was opened for, or into a
    /// new one added to the studio. Returns it, or null when <see cref="CanSave"/> is
    /// not met.
    /// </summary>
    public Overlay? Save()
    {
        // Returns before touching the existing overlay or the studio.
        if (!CanSave)
        {
            return null;
        }

        // The factory only supplies a fresh overlay; its empty texts and Classic style are
        // overwritten just below.
        var overlay = _existing ?? OverlayFactory.LowerThird("", "", "", LowerThirdStyle.Classic);
        // A blank name falls back to the primary text, which CanSave guarantees is not blank.
        overlay.Name = string.IsNullOrWhiteSpace(OverlayName) ? PrimaryText : OverlayName;
        overlay.PrimaryText = PrimaryText;
        // Blank or whitespace-only secondary text is stored as null, never as an empty string.
        overlay.SecondaryText = string.IsNullOrWhiteSpace(SecondaryText) ? null : SecondaryText;
        overlay.LowerThirdStyle = Style;
        overlay.BackgroundColor = BackgroundColor;
        overlay.TextColor = TextColor;
        overlay.AccentColor = AccentColor;
        // "System" is stored as null, and a null font reads back as "System" when the sheet opens,
        // so the round trip is stable.
        overlay.FontName = FontName == "System" ? null : FontName;
        // Only the saved size is clamped, not the draft: 90 saves as 84 and 10 saves as 12.
        overlay.FontSize = Math.Clamp(FontSize, MinFontSize, MaxFontSize);
        // 0 is stored as null, and null reads back as 0 when the sheet opens.
        overlay.AutoDisplayInterval = AutoDisplayMinutes == 0 ? null : AutoDisplayMinutes;
        overlay.LowerThirdFontStyle = FontStyle;
        overlay.LowerThirdBackgroundStyle = BackgroundStyle;
        overlay.LowerThirdBackgroundImagePath = ImagePath;
        // Both bookmarks are cleared on every save, so only the paths carry over from the draft.
        overlay.LowerThirdBackgroundImageBookmark = null;
        overlay.LowerThirdBackgroundVideoPath = VideoPath;
        overlay.LowerThirdBackgroundVideoBookmark = null;

        // A new overlay is added to the studio; an edited one was changed in place, so only an
        // autosave is triggered.
        if (_existing is null)
        {
            _studio.AddOverlay(overlay);
        }
        else
        {
            _studio.TriggerAutosave();
        }

        return overlay;
    }
}
