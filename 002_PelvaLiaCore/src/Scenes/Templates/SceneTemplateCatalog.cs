/*
 * Declares the records that describe a scene template: a listing group that is either a theme
 * category or an audience with a uniqueness flag, a colour palette with default text and panel
 * colours, frame-style presets chosen by font, camera slots on a 1920×1080 canvas, and a layout
 * pairing slots with title, subtitle and panel areas.
 */
namespace PelvaLia.Core.Scenes.Templates;

using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

// MARK: - TemplateGroup

/// <summary>Which section a template is listed under.</summary>
public readonly record struct TemplateGroup(SceneThemeCategory? Category, SceneTemplateAudience? Audience, bool Unique)
{
    /// <summary>
    /// Category alone decides this, so a group built directly with both Category and Audience still
    /// counts as a theme; the two factories never set both.
    /// </summary>
    public bool IsTheme => Category.HasValue;

    public static TemplateGroup Theme(SceneThemeCategory c)                     => new(c, null, false);
    public static TemplateGroup Template(SceneTemplateAudience a, bool unique)  => new(null, a, unique);
}

// MARK: - TemplatePalette

public sealed record TemplatePalette(
    IReadOnlyList<string> Background,
    string Accent,
    string Text = "#FFFFFF",
    string Panel = "#000000B3");

// MARK: - TemplateFrameStyle

public sealed record TemplateFrameStyle(
    CameraShapeKind Corner,
    double BorderWidth,
    double Glow,
    double Gap,
    double TitleScale)
{
    /// <summary>
    /// Arguments run corner, border width, glow, gap, title scale, so NeonStyle has the strongest
    /// glow (36) and ElegantStyle the smallest title (0.94).
    /// </summary>
    public static readonly TemplateFrameStyle GlowStyle = new(CameraShapeKind.Rounded,   8,  18, 0,  1);
    public static readonly TemplateFrameStyle BoldStyle = new(CameraShapeKind.Rounded,  14,   0, 0, 1.12);
    public static readonly TemplateFrameStyle ClassicStyle = new(CameraShapeKind.Rectangle, 6,  6,  6, 1);
    public static readonly TemplateFrameStyle ElegantStyle = new(CameraShapeKind.Rounded,  3,   0, 12, 0.94);
    public static readonly TemplateFrameStyle PlayfulStyle = new(CameraShapeKind.Squircle, 12, 10,  0, 1.08);
    public static readonly TemplateFrameStyle NeonStyle = new(CameraShapeKind.Rounded,   6,  36,  8, 1);

    /// <summary>
    /// Any font not listed falls through to NeonStyle.
    /// </summary>
    public static TemplateFrameStyle ForFont(TemplateFont font) => font switch
    {
        TemplateFont.Heavy => BoldStyle,
        TemplateFont.Serif => ClassicStyle,
        TemplateFont.Script => ElegantStyle,
        TemplateFont.Rounded => PlayfulStyle,
        _ => NeonStyle,
    };
}

// MARK: - TemplateSlot

public sealed record TemplateSlot(RectD Rect, CameraShape Shape)
{
    /// <summary>
    /// Equality is exact, so a slot off by a fraction of a pixel is not full canvas.
    /// </summary>
    public bool IsFullCanvas => Rect.X == 0 && Rect.Y == 0 && Rect.Width == 1920 && Rect.Height == 1080;
    /// <summary>
    /// Width over height, so 1920×1080 gives about 1.78; as double division, a zero height yields
    /// infinity or NaN instead of throwing.
    /// </summary>
    public double AspectRatio => Rect.Width / Rect.Height;
}

// MARK: - LayoutSpec

public sealed record LayoutSpec(
    IReadOnlyList<TemplateSlot> Slots,
    RectD TitleRect,
    RectD? SubtitleRect,
    RectD? PanelRect,
    bool TitleOnPill);
