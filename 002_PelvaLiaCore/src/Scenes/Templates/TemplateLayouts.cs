/*
 * Maps every TemplateLayout to a fixed LayoutSpec: one or more camera slots plus title, optional
 * subtitle and optional panel boxes, all in 1920×1080 pixel coordinates. SceneTemplate.Spec reads
 * these specs through For, and CropFor works out which centred part of a 16:9 camera feed fills a
 * slot of another shape.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Scenes.Templates;

/// Templates are built from a small set of reusable layouts, each with one or more camera frames.
/// Preset tile rectangles (x,y,w,h in 1920×1080).
public static class TemplateLayouts
{
    /// <summary>
    /// Only a slot covering exactly 1920×1080 is a plain Rectangle. Every smaller tile is Rounded,
    /// a placeholder that SceneTemplate.DefaultShape later replaces with the frame style's corner
    /// kind.
    /// </summary>
    private static TemplateSlot Rect(double x, double y, double w, double h) =>
        new(new RectD(x, y, w, h),
            new CameraShape { Kind = w == 1920 && h == 1080 ? CameraShapeKind.Rectangle : CameraShapeKind.Rounded });

    /// <summary>
    /// Unlike Rect, the kind here is given explicitly and kept whatever the size, as for the circle
    /// and arch slots.
    /// </summary>
    private static TemplateSlot Shaped(double x, double y, double w, double h, CameraShapeKind kind) =>
        new(new RectD(x, y, w, h), new CameraShape { Kind = kind });

    private static RectD R(double x, double y, double w, double h) => new(x, y, w, h);
    /// <summary>
    /// Argument order is slots, title, subtitle, panel, pill. Layouts without a subtitle or panel
    /// leave them null, and pill stays false unless named.
    /// </summary>
    private static LayoutSpec L(TemplateSlot[] slots, RectD title, RectD? sub = null, RectD? panel = null, bool pill = false) =>
        new(slots, title, sub, panel, pill);

    private static readonly Dictionary<TemplateLayout, LayoutSpec> Table = new()
    {
        [TemplateLayout.Fullscreen] = L([Rect(0, 0, 1920, 1080)], R(60, 50, 700, 80), pill: true),

        [TemplateLayout.FullLowerBand] = L([Rect(0, 0, 1920, 1080)], R(100, 870, 1300, 110), R(100, 980, 1300, 60)),

        [TemplateLayout.FramedCenter] = L([Rect(240, 170, 1440, 810)], R(240, 40, 1440, 110), R(240, 995, 1440, 60)),

        [TemplateLayout.HeroTitle] = L([Rect(1220, 650, 620, 349)], R(100, 200, 1720, 220), R(100, 440, 1720, 90)),

        [TemplateLayout.CircleCenter] = L([Shaped(680, 250, 560, 560, CameraShapeKind.Circle)], R(100, 70, 1720, 150), R(100, 860, 1720, 90)),

        [TemplateLayout.ArchCenter] = L([Shaped(580, 90, 760, 880, CameraShapeKind.Arch)], R(80, 980, 1760, 80)),

        [TemplateLayout.CamLeftPanel] = L(
            [Rect(60, 150, 1160, 653)],
            R(1280, 190, 580, 110), R(1280, 310, 580, 60), R(1260, 150, 620, 653)),

        [TemplateLayout.PanelLeftCam] = L(
            [Rect(700, 150, 1160, 653)],
            R(60, 190, 580, 110), R(60, 310, 580, 60), R(40, 150, 620, 653)),

        [TemplateLayout.SideBySide] = L([Rect(60, 260, 880, 495), Rect(980, 260, 880, 495)], R(100, 80, 1720, 140), R(100, 800, 1720, 80)),

        [TemplateLayout.ThreeUp] = L([Rect(60, 330, 580, 326), Rect(670, 330, 580, 326), Rect(1280, 330, 580, 326)], R(100, 80, 1720, 140), R(100, 720, 1720, 80)),

        [TemplateLayout.Grid4] = L([Rect(130, 110, 820, 461), Rect(970, 110, 820, 461), Rect(130, 591, 820, 461), Rect(970, 591, 820, 461)], R(100, 22, 1720, 76)),

        [TemplateLayout.Grid6] = L(
            [Rect(60, 180, 580, 326), Rect(670, 180, 580, 326), Rect(1280, 180, 580, 326),
             Rect(60, 536, 580, 326), Rect(670, 536, 580, 326), Rect(1280, 536, 580, 326)],
            R(100, 40, 1720, 120), R(100, 920, 1720, 80)),

        [TemplateLayout.ScreenFacecam] = L([Rect(0, 0, 1920, 1080), Rect(60, 730, 480, 270)], R(60, 660, 480, 60), pill: true),

        [TemplateLayout.MainPip] = L([Rect(0, 0, 1920, 1080), Rect(1380, 60, 480, 270)], R(60, 50, 700, 80), pill: true),

        [TemplateLayout.ScreenCamColumn] = L(
            [Rect(40, 130, 1400, 788), Rect(1480, 130, 400, 225)],
            R(40, 30, 1400, 84), R(1480, 390, 400, 60), R(1480, 375, 400, 543)),

        [TemplateLayout.Chatting] = L(
            [Rect(60, 90, 1300, 731)],
            R(60, 850, 1300, 110), R(60, 960, 1300, 60), R(1420, 90, 440, 900)),

        [TemplateLayout.ReactionStack] = L(
            [Rect(40, 90, 1240, 698), Rect(1320, 90, 560, 315), Rect(1320, 455, 560, 315)],
            R(40, 820, 1840, 110), R(40, 935, 1840, 60)),

        [TemplateLayout.PortraitCenter] = L([Rect(690, 40, 540, 960)], R(40, 380, 610, 160), R(1270, 400, 610, 120)),

        [TemplateLayout.PolaroidRow] = L([Rect(140, 290, 500, 375), Rect(710, 290, 500, 375), Rect(1280, 290, 500, 375)], R(100, 80, 1720, 140), R(100, 780, 1720, 80)),

        [TemplateLayout.Jumbotron] = L([Rect(400, 150, 1120, 630)], R(100, 840, 1720, 120), R(100, 965, 1720, 70)),

        [TemplateLayout.Versus] = L([Rect(60, 250, 820, 461), Rect(1040, 250, 820, 461)], R(100, 80, 1720, 140), R(100, 780, 1720, 80)),

        [TemplateLayout.Booth] = L(
            [Rect(40, 40, 1300, 731), Rect(1380, 40, 500, 281), Rect(1380, 361, 500, 281)],
            R(40, 810, 1840, 120), R(40, 935, 1840, 70)),
    };

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for any layout value that has no entry in
    /// Table.
    /// </summary>
    public static LayoutSpec For(TemplateLayout layout) => Table[layout];

    /// Slot oranı 16:9 kaynakla uyuşmuyorsa kamera kadrajı: kaynağın ortasından seçilen,
    /// 0..1 aralığında normalize kırpma dikdörtgeni. Uyuşuyorsa null.
    public static RectD? CropFor(double slotWidth, double slotHeight)
    {
        var slot = slotWidth / slotHeight;
        const double source = 16.0 / 9.0;
        // The 0.01 tolerance lets rounded pixel sizes count as 16:9. For example, 620×349 gives
        // 1.7765 against 1.7778, and 580×326 gives 1.7791, so both get no crop.
        if (Math.Abs(slot - source) < 0.01)
        {
            return null;
        }
        // A slot narrower than 16:9 keeps the full source height and trims the sides.
        if (slot < source)
        {
            var width = slot / source;
            // For a 560×560 circle, slot = 1, so width = 1 / 1.7778 = 0.5625 and x = (1 − 0.5625)
            // / 2 = 0.21875.
            return new RectD((1 - width) / 2, 0, width, 1);
        }
        // A slot wider than 16:9 keeps the full width and trims top and bottom. For example,
        // 1920×540 gives slot = 3.5556, so height = 0.5 and y = 0.25.
        var height = source / slot;
        return new RectD(0, (1 - height) / 2, 1, height);
    }
}
