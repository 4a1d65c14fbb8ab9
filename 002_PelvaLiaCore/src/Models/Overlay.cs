/*
 * Defines the persisted record shared by every overlay kind, plus extension helpers that turn its
 * enums into display text. One flat Overlay holds the fields of all kinds side by side, and Type
 * tells which group applies. Keys with no matching property are kept in UnknownKeys when
 * System.Text.Json reads the record, and written back when it saves.
 * ApplyLowerThirdSizeGenerationIfNeeded rescales lower-third font sizes stamped with an older
 * generation number, using ContentScale against a fixed reference box. Clone copies an overlay by
 * serializing it and reading it back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Models;

public sealed class Overlay
{
    /// <summary>
    /// Box that a lower-third font size is measured against. A frame of this size gives a
    /// ContentScale of 1, so its font size is used unchanged.
    /// </summary>
    public static readonly RectD LowerThirdReferenceBox = new(0, 0, 600, 150);
    public const double LowerThirdEnlargement = 1.75;
    /// <summary>
    /// Generation number stamped on lower thirds whose FontSize is already in the current sizing
    /// rule. Overlays with a lower or missing stamp are rescaled once by
    /// ApplyLowerThirdSizeGenerationIfNeeded.
    /// </summary>
    public const int CurrentLowerThirdSizeGeneration = 2;
    /// <summary>
    /// Size used when a lower third being migrated has no FontSize at all.
    /// </summary>
    public const double FallbackLowerThirdFontSize = 28;

    public Guid Id { get; set; } = Guid.NewGuid();
    public OverlayType Type { get; set; }
    public string Name { get; set; } = "";
    public bool IsVisible { get; set; }
    public RectD? CropRect { get; set; }
    /// <summary>
    /// Against the lower-third reference box this default frame scales by 0.667, because 400/600
    /// and 100/150 are equal.
    /// </summary>
    public RectD Frame { get; set; } = new(0, 0, 400, 100);
    public RectD? LastUsedFrame { get; set; }
    public string? KeyboardShortcut { get; set; }

    public string? ImagePath { get; set; }
    public byte[]? ImageBookmark { get; set; }

    public string? PrimaryText { get; set; }
    public string? SecondaryText { get; set; }
    public string? LowerThirdLogoFileName { get; set; }
    public string? LowerThirdSocialText { get; set; }
    public LowerThirdStyle? LowerThirdStyle { get; set; }
    public int? AutoDisplayInterval { get; set; }

    public string? ScriptureReference { get; set; }
    public string? ScriptureText { get; set; }
    public string? ScriptureVersion { get; set; }
    public JsonElement? ScriptureLayout { get; set; }
    public string? ScriptureLayoutStyle { get; set; }
    public bool ScriptureShowReferenceBar { get; set; } = true;
    public OverlayMargins ScriptureTextMargins { get; set; } = new();
    public OverlayMargins ScriptureBackgroundMargins { get; set; } = new();
    public string? ScriptureBackgroundStyle { get; set; }
    public string? ScriptureTextAlignment { get; set; }
    public string? ScriptureFontStyle { get; set; }
    public string? ScriptureTransitionStyle { get; set; }
    public bool IsAutoScripture { get; set; }
    public string? ScriptureColorBackground { get; set; }
    public string? ScriptureColorVerse { get; set; }
    public string? ScriptureColorReference { get; set; }
    public string? ScriptureColorAccent { get; set; }
    public string? ScriptureColorVersion { get; set; }
    public string? ScriptureColorBandSecondary { get; set; }
    public string? ScriptureColorLogoPanel { get; set; }
    public string? ScriptureBookAbbreviation { get; set; }
    public int? ScriptureChapter { get; set; }
    public int? ScriptureStartVerse { get; set; }
    public int? ScriptureEndVerse { get; set; }
    public int ScriptureCurrentVerseIndex { get; set; }
    public string? ScriptureBackgroundImagePath { get; set; }
    public byte[]? ScriptureBackgroundImageBookmark { get; set; }
    public string? ScriptureBackgroundVideoPath { get; set; }
    public byte[]? ScriptureBackgroundVideoBookmark { get; set; }
    public double? ScriptureBackgroundOpacity { get; set; }

    public Guid? NdiSourceId { get; set; }
    public Guid? WindowSourceId { get; set; }
    public AutoSwitcherOverlaySettings? AutoSwitcherSettings { get; set; }
    public bool IsDefaultAutoSwitcher { get; set; }

    public bool IsQuickLowerThird { get; set; }

    public string? VideoPath { get; set; }
    public byte[]? VideoBookmark { get; set; }
    public VideoLoopMode VideoLoopMode { get; set; }
    public double VideoLoopCrossfade { get; set; }
    public bool VideoBlurBackground { get; set; }
    public bool VideoChromaKeyEnabled { get; set; }
    public string VideoChromaKeyColor { get; set; } = "#00FF00";
    public double VideoChromaKeyThreshold { get; set; } = 0.4;
    public bool VideoPlayAudio { get; set; }
    public bool VideoLowCutEnabled { get; set; }
    public bool VideoHighCutEnabled { get; set; }
    public bool VideoCompressorEnabled { get; set; }
    public bool VideoDeEsserEnabled { get; set; }
    public bool VideoNoiseGateEnabled { get; set; }
    public bool VideoRestartOnSceneChange { get; set; } = true;
    public double VideoVolume { get; set; } = 1.0;
    public float VideoLowCutFrequency { get; set; } = 80.0f;
    public float VideoHighCutFrequency { get; set; } = 12000.0f;
    public float VideoNoiseGateThreshold { get; set; } = -40.0f;

    public List<RollingCreditsEntry>? CreditsEntries { get; set; }
    public double? CreditsScrollSpeed { get; set; }
    public string? CreditsTitleColor { get; set; }
    public double? CreditsNameFontSize { get; set; }
    public double? CreditsTitleFontSize { get; set; }
    public string? CreditsLayout { get; set; }
    public CreditsVideoPanel? CreditsVideoPanel1 { get; set; }
    public CreditsVideoPanel? CreditsVideoPanel2 { get; set; }
    public List<CreditsMusicTrack>? CreditsMusicTracks { get; set; }
    public string? CreditsAfterAction { get; set; }
    public Guid? CreditsAfterSceneId { get; set; }
    public string? CreditsBackgroundType { get; set; }
    public string? CreditsBackgroundImagePath { get; set; }
    public byte[]? CreditsBackgroundImageBookmark { get; set; }
    public string? CreditsBackgroundVideoPath { get; set; }
    public byte[]? CreditsBackgroundVideoBookmark { get; set; }
    public bool? CreditsBackgroundVideoLoop { get; set; }
    public bool? CreditsBackgroundVideoMuted { get; set; }
    public string? CreditsNameFontName { get; set; }
    public string? CreditsTitleFontName { get; set; }
    public bool? CreditsNameBold { get; set; }
    public bool? CreditsNameItalic { get; set; }
    public bool? CreditsNameUnderline { get; set; }
    public bool? CreditsTitleBold { get; set; }
    public bool? CreditsTitleItalic { get; set; }
    public bool? CreditsTitleUnderline { get; set; }

    public string? BackgroundColor { get; set; }
    public string? TextColor { get; set; }
    public string? AccentColor { get; set; }
    public string? FontName { get; set; }
    public double? FontSize { get; set; }
    public int? LowerThirdSizeGeneration { get; set; }
    public string? LowerThirdFontStyle { get; set; }
    public string? LowerThirdBackgroundStyle { get; set; }
    public string? LowerThirdBackgroundImagePath { get; set; }
    public byte[]? LowerThirdBackgroundImageBookmark { get; set; }
    public string? LowerThirdBackgroundVideoPath { get; set; }
    public byte[]? LowerThirdBackgroundVideoBookmark { get; set; }

    public VisualEffects VisualEffects { get; set; } = new();
    public LayerBlendMode? BlendMode { get; set; }
    public OverlayTransitionKind Transition { get; set; } = OverlayTransitionKind.Crossfade;
    public double? TransitionDuration { get; set; }

    public JsonElement? LiveCaptionsSettings { get; set; }

    public string DynamicMediaKind { get; set; } = "none";
    public string DynamicMediaText { get; set; } = "";
    public string DynamicMediaPlacement { get; set; } = "lowerThird";
    public string DynamicMediaSide { get; set; } = "right";
    public string DynamicMediaDesign { get; set; } = "clean";
    public string DynamicMediaMediaPlacement { get; set; } = "fullScreen";
    public string DynamicMediaTextPlacement { get; set; } = "lowerThird";

    public CountdownSettings? CountdownSettings { get; set; }
    public NetworkLogoSettings? NetworkLogoSettings { get; set; }
    public TickerSettings? TickerSettings { get; set; }

    /// <summary>
    /// System.Text.Json puts every JSON property with no matching member here and writes them back
    /// on serialization. Unrecognised keys therefore survive a load and save, and they also survive
    /// Clone.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    /// <summary>
    /// Not persisted. An explicit TransitionDuration wins, including 0; when it is null the kind's
    /// default applies, so a Flash transition with no duration gives 0.15.
    /// </summary>
    [JsonIgnore]
    public double EffectiveTransitionDuration => TransitionDuration ?? Transition.DefaultDuration();

    /// <summary>
    /// Returns true only when it changed FontSize and the stamp, so callers can tell whether the
    /// overlay needs saving. Other overlay types, and lower thirds already at the current
    /// generation, are left alone. Because the stamp is raised at the end, a second call does
    /// nothing.
    /// </summary>
    public bool ApplyLowerThirdSizeGenerationIfNeeded()
    {
        if (Type != OverlayType.LowerThird) return false;
        int generation = LowerThirdSizeGeneration ?? 0;
        if (generation >= CurrentLowerThirdSizeGeneration) return false;

        // Worked example: generation 0, FontSize null, Frame 400x100. The size starts at 28, the
        // 1.75 enlargement makes it 49, and ContentScale is 0.667, so the stored size becomes
        // 73.5. A generation-1 overlay skips the enlargement and is only divided by the scale.
        double size = FontSize ?? FallbackLowerThirdFontSize;
        if (generation < 1) size *= LowerThirdEnlargement;
        // Reached only when the generation is below the current one, so this division runs for
        // both generation 0 and generation 1.
        if (generation < CurrentLowerThirdSizeGeneration)
            size /= ContentScale(Frame, LowerThirdReferenceBox);
        FontSize = size;
        LowerThirdSizeGeneration = CurrentLowerThirdSizeGeneration;
        return true;
    }

    /// <summary>
    /// Uniform fit factor of box over authored, taking the smaller of the width and height ratios
    /// so content fits both ways. It returns 1 when authored is 1 or less in either dimension, or
    /// when box is zero or negative in either dimension.
    /// </summary>
    public static double ContentScale(RectD box, RectD authored)
    {
        if (authored.Width <= 1 || authored.Height <= 1 ||
            box.Width <= 0 || box.Height <= 0) return 1;
        double scale = Math.Min(box.Width / authored.Width, box.Height / authored.Height);
        // Clamped to 0.25..4, and 1 if the division produced infinity or NaN. A 1920x1080 box over
        // 600x150 gives min(3.2, 7.2) = 3.2. A 100x20 box gives min(0.167, 0.133), which is raised
        // to 0.25.
        return double.IsFinite(scale) ? Math.Clamp(scale, 0.25, 4.0) : 1;
    }

    /// <summary>
    /// The JSON round trip yields new objects for the nested settings, lists and byte arrays, so
    /// editing the copy does not touch the original. Only what the serializer options write is
    /// carried over. Without newId the copy keeps the same Id.
    /// </summary>
    public Overlay Clone(bool newId = false)
    {
        JsonSerializerOptions opts = SwiftJson.SettingsOptions;
        string json = JsonSerializer.Serialize(this, opts);
        var copy = JsonSerializer.Deserialize<Overlay>(json, opts)!;
        if (newId) copy.Id = Guid.NewGuid();
        return copy;
    }
}

public static class OverlayTypeInfo
{
    /// <summary>
    /// Kinds without a case here show their enum member name.
    /// </summary>
    public static string DisplayName(this OverlayType t) => t switch
    {
        OverlayType.LowerThird => "Lower Third",
        OverlayType.NdiGraphics => "NDI Graphics",
        OverlayType.WindowCapture => "Window Capture",
        OverlayType.AutoSwitcher => "Auto Switcher",
        OverlayType.RollingCredits => "Rolling Credits",
        OverlayType.LiveCaptions => "Live Captions",
        OverlayType.DynamicMedia => "Dynamic Media",
        OverlayType.Countdown => "Clock & Timer",
        OverlayType.NetworkLogo => "Network Logo",
        _ => t.ToString(),
    };
}

public static class LowerThirdStyleInfo
{
    public static string DisplayName(this LowerThirdStyle s) => s switch
    {
        LowerThirdStyle.LeftAccent => "Left Accent",
        LowerThirdStyle.SplitLine => "Split Line",
        LowerThirdStyle.CornerTag => "Corner Tag",
        LowerThirdStyle.NewsStyle => "News Style",
        LowerThirdStyle.LogoBadge => "Logo Badge",
        LowerThirdStyle.LogoBar => "Logo Bar",
        LowerThirdStyle.LogoStack => "Logo Stack",
        LowerThirdStyle.LogoCard => "Logo Card",
        LowerThirdStyle.LogoInline => "Logo Inline",
        _ => s.ToString(),
    };

    /// <summary>
    /// Decided by enum order, not by name. Every style whose numeric value is at or above LogoBadge
    /// counts as a logo style, so a new non-logo style must be declared before LogoBadge.
    /// </summary>
    public static bool UsesLogo(this LowerThirdStyle s) => (int)s >= (int)LowerThirdStyle.LogoBadge;
}

public static class VideoLoopModeInfo
{
    /// <summary>
    /// Any unlisted value is shown as "Loop Forever".
    /// </summary>
    public static string DisplayName(this VideoLoopMode m) => m switch
    {
        VideoLoopMode.Infinite => "Loop Forever",
        VideoLoopMode.Once => "Once",
        VideoLoopMode.Twice => "2 Times",
        VideoLoopMode.Thrice => "3 Times",
        VideoLoopMode.FourTimes => "4 Times",
        VideoLoopMode.FiveTimes => "5 Times",
        _ => "Loop Forever",
    };

    /// <summary>
    /// Infinite means no limit (null). Every other mode is its numeric value plus one, so each
    /// member's number must be one less than the play count it names.
    /// </summary>
    public static int? PlayCount(this VideoLoopMode m) =>
        m == VideoLoopMode.Infinite ? null : (int)m + 1;
}
