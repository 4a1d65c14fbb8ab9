using PelvaLia.Core.Models;

namespace PelvaLia.Core.Scenes.Templates;

public sealed record SceneTemplate(
    string Id,
    string Name,
    TemplateGroup Group,
    TemplateLayout Layout,
    TemplatePalette Palette,
    TemplateDecor Decor,
    IReadOnlyList<string> Motif,
    string Title = "",
    string Subtitle = "",
    string PanelTitle = "",
    TemplateFont Font = TemplateFont.Heavy,
    TemplateFrameStyle? Frame = null,
    string? TitleOverride = null,
    string? SubtitleOverride = null,
    string? Narration = null)
{
    /// <summary>The title shown: an override wins over the theme's own line.</summary>
    public string Title { get; init; } = TitleOverride ?? Title;

    /// <summary>The subtitle shown: an override wins over the theme's own line.</summary>
    public string Subtitle { get; init; } = SubtitleOverride ?? Subtitle;

    /// <summary>The frame drawn around the slots: the given one, else the font's own style.</summary>
    public TemplateFrameStyle FrameStyle { get; init; } = Frame ?? TemplateFrameStyle.ForFont(Font);

    public LayoutSpec Spec => TemplateLayouts.For(Layout);

    /// <summary>
    /// When set, this list replaces every slot's default shape as a whole; it is not merged per
    /// slot.
    /// </summary>
    public IReadOnlyList<CameraShape>? SlotShapes { get; init; }

    public string? LookId { get; init; }

    /// Grafik look'tan alınır; yerleşim, metinler ve slot şekilleri bu template'te kalır.
    public SceneTemplate Styled(SceneTemplate look) =>
        this with
        {
            Palette = look.Palette,
            Decor = look.Decor,
            Motif = look.Motif,
            Font = look.Font,
            FrameStyle = look.FrameStyle,
            LookId = look.Id,
        };

    public CameraShape DefaultShape(int slot)
    {
        // slot must be a valid index into this layout's slots.
        var nominal = Spec.Slots[slot].Shape;
        // Rounded slots take their corner kind from the frame style, so a borrowed look changes
        // the corners; other kinds keep the spec's own kind and points.
        return nominal.Kind == CameraShapeKind.Rounded
            ? new CameraShape { Kind = FrameStyle.Corner }
            : new CameraShape { Kind = nominal.Kind, Points = nominal.Points };
    }

    /// Gerçek render için şekiller her zaman bu liste üzerinden iner: atanmış şekil yoksa
    /// template'in spec'i, rounded ise grafiğin köşesi olur.
    public IReadOnlyList<CameraShape> ResolvedShapes() =>
        SlotShapes
        ?? Enumerable.Range(0, Spec.Slots.Count).Select(DefaultShape).ToList();
}
