/*
 * Maps a Dynamic Media overlay's design and placement strings to fixed frames, lower-third styles
 * and backdrop draw items, and lays out its text. PlacementFor chooses the text or media placement
 * string by kind, and PlacementFrame turns that string into a rect sized for a 1920×1080 canvas.
 * StyleFor and Treatment both switch on the same design string, so a new design needs a case in
 * each. Text runs the lower-third content and layout path with the overlay's own text as its
 * single line.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>Build Dynamic Media's resize-independent content. Platform half/panel
/// interaction stays in the native window, but the corridor is named here.</summary>
public static class DynamicMediaLayout
{
    public static RectD PlacementFrame(string placement, string? side) => placement switch
    {
        "sideScreen" => new RectD(side == "left" ? 0 : 960, 0, 960, 1080),
        "lowerThird" => new RectD(100, 830, 1720, 200),
        _ => new RectD(0, 0, 1920, 1080),
    };

    public static string PlacementFor(Overlay o)
        => o.DynamicMediaKind == "text" ? o.DynamicMediaTextPlacement
                                        : o.DynamicMediaMediaPlacement;

    public static LowerThirdStyle StyleFor(string design) => design switch
    {
        "cinematic" => LowerThirdStyle.Modern,
        "glass" => LowerThirdStyle.Boxed,
        "accent" => LowerThirdStyle.LeftAccent,
        "poster" => LowerThirdStyle.Banner,
        _ => LowerThirdStyle.Minimal,
    };

    public static IReadOnlyList<DrawItem> Treatment(string design, OverlayColor accent,
        double width, double height)
    {
        var bounds = new RectD(0, 0, width, height);
        switch (design)
        {
            case "cinematic":
                return new[] { (DrawItem)new RectItem(bounds)
                { Gradient = LinearGradient.Vertical(bounds,
                    new GradientStop(0, OverlayColor.Black.WithAlpha(0.42)),
                    new GradientStop(0.5, OverlayColor.Clear),
                    new GradientStop(1, OverlayColor.Black.WithAlpha(0.50))) } };
            case "glass":
                // Glass insets 10 units on each side; Math.Max keeps width and height at 0 on
                // small canvases, e.g. width 15 gives 0.
                return new[] { (DrawItem)new RectItem(new RectD(10, 10,
                    Math.Max(0, width - 20), Math.Max(0, height - 20)))
                { Fill = OverlayColor.Black.WithAlpha(0.16), Radii = CornerRadii.Uniform(18),
                  StrokeColor = OverlayColor.White.WithAlpha(0.35), StrokeWidth = 2 } };
            case "accent":
                return new[] { (DrawItem)new RectItem(new RectD(0, 0, 8, height)) { Fill = accent } };
            case "poster":
                return new[] { (DrawItem)new RectItem(bounds)
                { Fill = OverlayColor.Black.WithAlpha(0.22) } };
            default:
                return Array.Empty<DrawItem>();
        }
    }

    public static DrawList Text(ITextMeasurer m, Overlay o, double width, double height,
        double scale, Func<string, string>? logo = null)
    {
        // The with-expression replaces Primary with the Dynamic Media text and blanks Secondary,
        // so only one line is laid out.
        var content = LowerThirdContent.From(o, logo, StyleFor(o.DynamicMediaDesign)) with
        {
            Primary = o.DynamicMediaText,
            Secondary = "",
        };
        // A missing FontSize falls back to 28 before scaling; e.g. scale 1.5 gives 42.
        double fontSize = (o.FontSize ?? 28) * scale;
        var placement = LowerThirdLayout.Place(m, content, fontSize,
            new RectD(0, 0, width, height), 1);
        return new DrawList(width, height, placement.Items);
    }
}
