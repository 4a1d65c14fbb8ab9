/*
 * Turns scripture content (verse, reference, version, header, palette) into a canvas-sized draw
 * list for one of the named layouts, or rebuilds the older option-driven style. Build switches on
 * the layout name: ten layouts are drawn inline, the six logo names go to BuildLogoLayout, and
 * every other string falls through to BuildCameraLeft. Each path appends background shapes to a
 * shared item list before emitting its text fragments, so backgrounds paint beneath text. Verse
 * text is shrunk to fit by TextBlock.Fit, and the fitted fragment's size then drives band heights,
 * minimum widths and centering. IsLayout and LayoutOf check a stored layout name; LegacyFrom and
 * BuildLegacy turn the old margin, font and background settings into a draw list.
 */
using System.Text.Json;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// The scripture layout system.
/// All sizes are authored in the 1920×1080 reference frame.
/// </summary>
public static class ScriptureLayouts
{
    /// <summary>The 20 options in ScriptureLayoutStyle.PickerOptions order.</summary>
    public static readonly string[] PickerOrder =
    [
        "logoRibbon", "logoFloatingCard", "logoSplitBand", "logoGlassLine", "logoSteppedTab", "logoMinimalRule",
        "cameraLeftPanel", "cameraLeftGlass", "cameraLeftBracket", "cameraLeftStack",
        "centeredCard", "lowerBanner", "fullScreenQuote", "leftRail", "topReferenceBar",
        "gradientScrim", "minimalCaption", "boxedReference", "twoTone", "cinematicLetterbox",
    ];

    /// <summary>
    /// Single shadow shared by the verse in centeredCard, fullScreenQuote and topReferenceBar; the
    /// other layouts pass no shadow or their own.
    /// </summary>
    private static readonly ShadowSpec TextShadow = new(new OverlayColor(0, 0, 0, 0.55), 6, 0, 2);

    /// <summary>
    /// Exact, case-sensitive match against PickerOrder; null is rejected before the scan.
    /// </summary>
    public static bool IsLayout(string? raw) =>
        raw != null && Array.IndexOf(PickerOrder, raw) >= 0;

    /// <summary>
    /// Yields a name only when the JSON value is a string naming a known layout; a number, object
    /// or unknown name gives null rather than a string.
    /// </summary>
    public static string? LayoutOf(Overlay o) =>
        o.ScriptureLayout is { ValueKind: JsonValueKind.String } j && IsLayout(j.GetString())
            ? j.GetString()
            : null;

    /// <summary>
    /// Legacy synthesis: when ScriptureLayout is absent/invalid, the old style +
    /// Overlay.Frame produce an equivalent (frame, textSize).
    /// </summary>
    public static (RectD Frame, double TextSize) LegacyPreset(string style, RectD overlayFrame) =>
        style switch
        {
            "leftHalf" => (new RectD(0, 0, 960, 1080), 72),
            "rightTwoThirds" => (new RectD(640, 0, 1280, 1080), 84),
            "leftTwoThirds" => (new RectD(0, 0, 1280, 1080), 84),
            "fullscreen" => (new RectD(0, 0, 1920, 1080), 108),
            "lowerThird" => (new RectD(75, 50, 1745, 200), 48),
            "custom" => (overlayFrame, 96),
            _ => (new RectD(960, 0, 960, 1080), 72),
        };

    // MARK: entry point

    public static DrawList Build(ITextMeasurer m, string layout, ScriptureContent c, double cw, double ch)
    {
        // Items are painted in list order, so each case adds its backgrounds before calling Emit
        // for text.
        var items = new List<DrawItem>();
        // p is the per-content palette used by the band layouts; ink, gold and navy are the fixed
        // palette used by the card and rail layouts.
        var p = c.Palette;
        var ink = ScripturePalette.Ink;
        var gold = ScripturePalette.Gold;
        var navy = ScripturePalette.Navy;

        // Serif always uses Georgia, while Sans passes a null family to FontSpec.
        FontSpec Serif(double size, int weight = 400) => new("Georgia", size, weight);
        FontSpec Sans(double size, int weight) => new(null, size, weight);
        Frag Text(string text, FontSpec f, OverlayColor color, double tracking = 0,
            TextAlign align = TextAlign.Leading, ShadowSpec? shadow = null) =>
            Frag.Text(m, text, f, color, tracking, shadow, align);
        // The size is the starting font size handed to TextBlock.Fit; every other argument maps
        // onto a field of TextBlock.Options.
        Frag Verse(double size, double maxW, double maxH, OverlayColor color, TextAlign align,
            int maxLines, double minScale, double lineSpacing, int weight = 400,
            IReadOnlyList<ShadowSpec>? extra = null, ShadowSpec? shadow = null, bool fill = false) =>
            TextBlock.Fit(m, c.Verse, Serif(size, weight), color, new TextBlock.Options
            {
                MaxWidth = maxW, MaxHeight = maxH, MaxLines = maxLines, MinScale = minScale,
                LineSpacing = lineSpacing, Align = align, Shadow = shadow, ExtraShadows = extra, FillWidth = fill,
            });
        // A negative w or h, the default, means the fragment's own size; passing a wider width
        // lets a fill-width verse spread over a whole column, as topReferenceBar and
        // cinematicLetterbox do.
        void Emit(Frag f, double x, double y, double w = -1, double h = -1) =>
            items.AddRange(f.Emit(x, y, w < 0 ? f.W : w, h < 0 ? f.H : h));

        switch (layout)
        {
            case "centeredCard":
            {
                // The card is capped at 1280 wide and at cw - 400; at 1920 that gives 1280, and
                // the verse gets 1280 - 180 = 1100, where 180 is twice the first Pad argument.
                var maxW = Math.Min(1280, cw - 400);
                var verse = Verse(76, maxW - 180, ch - 420, ink, TextAlign.Center, 0, 0.3, 0.18,
                    shadow: TextShadow);
                // When c.Version is empty, null stands in place of the version line.
                var card = Frag.VStack(28, Frag.Cross.Center,
                [
                    verse,
                    Frag.Rect(120, 2, gold.WithAlpha(0.85)),
                    Text(c.Reference, Sans(34, 600), gold),
                    c.Version.Length > 0 ? Text(c.Version.ToUpperInvariant(), Sans(20, 500), ink.WithAlpha(0.7), tracking: 3) : null,
                ]).Pad(90, 80);
                // The padded card is centered on both axes, and the same origin is used for its
                // background and its text.
                var cx = (cw - card.W) / 2;
                var cy = (ch - card.H) / 2;
                // The navy card rectangle is sized from the padded fragment and added before Emit
                // so it sits behind the text.
                items.Add(new RectItem(new RectD(cx, cy, card.W, card.H))
                {
                    Fill = navy.WithAlpha(0.82), Radii = CornerRadii.Uniform(28),
                    StrokeColor = gold.WithAlpha(0.55), StrokeWidth = 1.5,
                    Shadow = new ShadowSpec(new OverlayColor(0, 0, 0, 0.5), 24, 0, 10),
                });
                Emit(card, cx, cy);
                break;
            }
            case "lowerBanner":
            {
                // Usable width is capped at 1480; the verse width subtracts 156, the sum of the
                // first and third Pad arguments (84 + 72).
                var uw = Math.Min(1480, cw);
                var header = Text(c.Header, Sans(30, 700), p.Reference, tracking: 2);
                var verse = Verse(48, uw - 156, ch * 0.6, p.Verse, TextAlign.Leading, 4, 0.4, 0.15);
                var band = Frag.VStack(10, Frag.Cross.Start,
                    [header, verse]).Pad(84, 36, 72, 46);
                // Short text still gets a band at least min(uw, 700) wide: with band.W = 500 on a
                // 1920 canvas, bw becomes 700.
                var bw = Math.Max(band.W, Math.Min(uw, 700));
                // The band sits on the bottom edge at x 0, its height taken from the fitted header
                // and verse.
                var body = new RectD(0, ch - band.H, bw, band.H);
                items.Add(new GroupItem(
                    [
                        new RectItem(body)
                        {
                            // The fill darkens downward, from 0.72 to 0.92 alpha of the palette
                            // background.
                            Gradient = LinearGradient.Vertical(body,
                                [new GradientStop(0, p.Background.WithAlpha(0.72)),
                                 new GradientStop(1, p.Background.WithAlpha(0.92))]),
                        },
                        new RectItem(new RectD(body.X, body.Y, body.Width, 4)) { Fill = p.Accent },
                    ])
                {
                    // Only the second of the four radii is nonzero, so one corner is rounded, and
                    // the 4-px accent strip along the top is clipped to the same shape.
                    Clip = body, ClipRadii = new CornerRadii(0, 26, 0, 0),
                });
                // The band is emitted at its own width, so when bw is wider the extra area is
                // background only.
                Emit(band, body.X, body.Y);
                break;
            }
            case "fullScreenQuote":
            {
                // Dims the whole canvas with 0.72 black before anything else is drawn.
                items.Add(new RectItem(new RectD(0, 0, cw, ch)) { Fill = OverlayColor.Black.WithAlpha(0.72) });
                var contentW = cw - 360;
                var quoteFont = Serif(220, 400);
                var lh = TextMeasure.LineHeight(m, quoteFont);
                var quoteW = m.Width("“", quoteFont);
                // The quote fragment takes only 110 px of height, but its glyph box is lh tall, so
                // the glyph is shifted up by (lh - 110) / 2 + 10; for lh = 250 that is 80 px above
                // the slot's top.
                var quote = new Frag(quoteW, 110, (x, y, _, _) => new DrawItem[]
                {
                    new TextItem("“", quoteFont, gold.WithAlpha(0.5),
                        new RectD(x, y - (lh - 110) / 2 - 10, quoteW, lh)),
                });
                // The verse height budget takes 280, the 110 quote slot and 120 off the canvas
                // height: 1080 - 510 = 570.
                var verse = Verse(96, contentW, ch - 280 - 110 - 120, ink, TextAlign.Center, 0, 0.25, 0.16,
                    shadow: TextShadow);
                var refLine = Frag.HStack(14, Frag.Cross.Center,
                [
                    Frag.Rect(60, 3, gold),
                    Text(c.Reference + "  " + c.Version, Sans(38, 500), gold),
                ]);
                // Quote, verse and reference line are stacked and centered as one block on both
                // axes.
                var stack = Frag.VStack(24, Frag.Cross.Center, [quote, verse, refLine]);
                Emit(stack, (cw - stack.W) / 2, (ch - stack.H) / 2);
                break;
            }
            case "leftRail":
            {
                // The rail is a fixed 700 px wide on the left, whatever the canvas width.
                var rail = new RectD(0, 0, 700, ch);
                items.Add(new RectItem(rail)
                {
                    Gradient = LinearGradient.Vertical(rail,
                    [new GradientStop(0, navy.WithAlpha(0.95)), new GradientStop(1, navy.WithAlpha(0.82))]),
                });
                // The 4-px gold line covers the rail's last 4 px, from 696 to 700.
                items.Add(new RectItem(new RectD(696, 0, 4, ch)) { Fill = gold });
                // Text starts at x 64 and is at most 572 wide, so it ends at 636, 64 px short of
                // the rail's outer edge.
                var innerW = 572;
                var stack = Frag.VStack(18, Frag.Cross.Start,
                [
                    Text(c.Reference, Sans(40, 700), gold),
                    c.Version.Length > 0 ? Text(c.Version.ToUpperInvariant(), Sans(22, 500), ink.WithAlpha(0.65), tracking: 3) : null,
                    Frag.Rect(80, 2, gold),
                    Verse(56, innerW, ch - 180 - 200, ink, TextAlign.Leading, 0, 0.3, 0.15),
                ]);
                // The stack is vertically centered; the verse budget ch - 380 leaves room for the
                // lines above it.
                Emit(stack, 64, (ch - stack.H) / 2);
                break;
            }
            case "topReferenceBar":
            {
                // The bar height follows the header: header.H + 44 with the header at y 22 gives
                // 22 px above and below it.
                var header = Text(c.Header, Sans(32, 700), ink, tracking: 2);
                var barH = header.H + 44;
                items.Add(new RectItem(new RectD(0, 0, cw, barH)) { Fill = navy.WithAlpha(0.95) });
                items.Add(new RectItem(new RectD(0, barH, cw, 3)) { Fill = gold });
                Emit(header, 80, 22);
                // The verse height excludes the bar, the 3-px gold line and 70-px gaps above and
                // below; with a 40-px header on 1080 that is 1080 - 84 - 3 - 140 = 853.
                var verse = Verse(64, cw - 280, ch - barH - 3 - 70 - 70, ink, TextAlign.Center, 0, 0.3, 0.15,
                    shadow: TextShadow, fill: true);
                // The verse is laid out across the full cw - 280 column, so fill-width centered
                // text spans it; it starts 70 px below the gold line.
                Emit(verse, 140, barH + 3 + 70, cw - 280);
                break;
            }
            case "gradientScrim":
            {
                // Same frame as lowerBanner, but the verse comes first with the reference and
                // version below it.
                var innerW = Math.Min(1480, cw);
                var verse = Verse(60, innerW - 156, ch * 0.55, p.Verse, TextAlign.Leading, 0, 0.4, 0.15);
                var sub = Text(c.Reference + "  ·  " + c.Version, Sans(30, 600), p.Reference, tracking: 1.5);
                var scrim = Frag.VStack(14, Frag.Cross.Start, [verse, sub]).Pad(84, 90, 72, 46);
                // Width rule as in lowerBanner: at least min(innerW, 700), wider if the content
                // needs it.
                var sw = Math.Max(scrim.W, Math.Min(innerW, 700));
                var body = new RectD(0, ch - scrim.H, sw, scrim.H);
                // The scrim is fully transparent at its top edge, reaches 0.45 alpha at 45% of its
                // height and 0.85 at the bottom.
                items.Add(new RectItem(body)
                {
                    Gradient = LinearGradient.Vertical(body,
                    [
                        new GradientStop(0, p.Background.WithAlpha(0)),
                        new GradientStop(0.45, p.Background.WithAlpha(0.45)),
                        new GradientStop(1, p.Background.WithAlpha(0.85)),
                    ]),
                });
                Emit(scrim, body.X, body.Y);
                break;
            }
            case "minimalCaption":
            {
                var innerW = Math.Min(1480, cw);
                // Two shadows passed as ExtraShadows instead of the single Shadow option, over a
                // background only half opaque.
                var edge = new[]
                {
                    new ShadowSpec(new OverlayColor(0, 0, 0, 0.8), 3, 0, 1),
                    new ShadowSpec(new OverlayColor(0, 0, 0, 0.6), 10, 0, 2),
                };
                // At most 3 lines and 40% of the canvas height.
                var verse = Verse(44, innerW - 110, ch * 0.4, p.Verse, TextAlign.Leading, 3, 0.4, 0.12, extra: edge);
                var cap = Frag.VStack(8, Frag.Cross.Start,
                    [verse, Text(c.Header, Sans(24, 600), p.Reference, tracking: 2)]).Pad(60, 26, 50, 30);
                // Unlike lowerBanner, the background matches the caption's width exactly, with no
                // minimum width.
                var body = new RectD(0, ch - cap.H, cap.W, cap.H);
                items.Add(new RectItem(body) { Fill = p.Background.WithAlpha(0.5) });
                Emit(cap, body.X, body.Y);
                break;
            }
            case "boxedReference":
            {
                var maxW = Math.Min(1320, cw - 400);
                var verse = Verse(58, maxW - 160, ch - 400, ink, TextAlign.Center, 0, 0.3, 0.15);
                // The badge is black text on gold, padded before it is measured for the pill.
                var badge = Text(c.Reference + "  " + c.Version, Sans(30, 700), OverlayColor.Black, tracking: 2)
                    .Pad(36, 14);
                var panel = verse.Pad(80, 70, 80, 56);
                // The panel widens to fit the badge with 40 px each side, up to maxW: panel.W 600
                // and badge.W 700 give min(1320, 780) = 780.
                var pw = Math.Max(panel.W, Math.Min(maxW, badge.W + 80));
                var px = (cw - pw) / 2;
                var py = (ch - panel.H) / 2;
                items.Add(new RectItem(new RectD(px, py, pw, panel.H))
                {
                    Fill = OverlayColor.Black.WithAlpha(0.78), Radii = CornerRadii.Uniform(22),
                    StrokeColor = gold.WithAlpha(0.4), StrokeWidth = 1.5,
                });
                // When the panel was widened for the badge, the verse block is centered inside the
                // wider rectangle.
                Emit(panel, px + (pw - panel.W) / 2, py);
                var bx = (cw - badge.W) / 2;
                // The badge's vertical center sits on the panel's top edge, so it straddles the
                // border.
                var by = py - badge.H / 2;
                // A radius of half the badge height makes a pill; drawn after the panel so it
                // overlaps the panel's edge.
                items.Add(new RectItem(new RectD(bx, by, badge.W, badge.H))
                {
                    Fill = gold, Radii = CornerRadii.Uniform(badge.H / 2),
                });
                Emit(badge, bx, by);
                break;
            }
            case "twoTone":
            {
                var innerW = Math.Min(1480, cw);
                // The band is a fixed 320 px tall on the bottom edge, with a fixed 460-px label
                // column on its left.
                var band = new RectD(0, ch - 320, innerW, 320);
                var left = new RectD(0, band.Y, 460, 320);
                var right = new RectD(460, band.Y, innerW - 460, 320);
                var children = new List<DrawItem>
                {
                    new RectItem(left) { Fill = p.BandSecondary },
                    new RectItem(right) { Fill = p.Background.WithAlpha(0.94) },
                };
                // A clear rectangle with the band's radii paints only its shadow; the clipped
                // group after it paints the two fills in the same rounded shape, so the shadow
                // must come first.
                items.Add(new RectItem(band) { Fill = OverlayColor.Clear, Radii = new CornerRadii(0, 26, 0, 0),
                    Shadow = new ShadowSpec(new OverlayColor(0, 0, 0, 0.4), 18, 0, 6) });
                items.Add(new GroupItem(children) { Clip = band, ClipRadii = new CornerRadii(0, 26, 0, 0) });
                var label = Frag.VStack(8, Frag.Cross.Start,
                [
                    Text(c.Reference, Sans(44, 800), p.Background),
                    c.Version.Length > 0 ? Text(c.Version, Sans(22, 700), p.Background) : null,
                ]);
                // The label uses the palette background color over the secondary band and is
                // centered vertically in the 320-px band.
                Emit(label, 40, band.Y + (320 - label.H) / 2);
                // The verse keeps 50 px each side of the right column and is at most 260 tall, 60
                // less than the band: at 1920 the width is 1020 - 100 = 920.
                var verse = Verse(50, right.Width - 100, 260, p.Verse, TextAlign.Leading, 0, 0.4, 0.15);
                Emit(verse, right.X + 50, band.Y + (320 - verse.H) / 2);
                break;
            }
            case "cinematicLetterbox":
            {
                // Letterbox bars, 150 px each, at top and bottom.
                items.Add(new RectItem(new RectD(0, 0, cw, 150)) { Fill = OverlayColor.Black });
                items.Add(new RectItem(new RectD(0, ch - 150, cw, 150)) { Fill = OverlayColor.Black });
                // The verse is confined to the space between the bars and spans the full cw - 320
                // column from x 160.
                var verse = Verse(58, cw - 320, ch - 300, ink, TextAlign.Center, 0, 0.3, 0.15, fill: true);
                // Vertically centered in the ch - 300 gap that starts at y 150.
                Emit(verse, 160, 150 + (ch - 300 - verse.H) / 2, cw - 320);
                var foot = Text(c.Header.ToUpperInvariant(), Sans(26, 600), gold, tracking: 4);
                // The uppercased header is centered inside the bottom bar.
                Emit(foot, (cw - foot.W) / 2, ch - 150 + (150 - foot.H) / 2);
                break;
            }
            // Only these six names reach BuildLogoLayout.
            case "logoMinimalRule": case "logoSplitBand": case "logoGlassLine":
            case "logoSteppedTab": case "logoRibbon": case "logoFloatingCard":
                BuildLogoLayout(m, layout, c, cw, ch, items);
                break;
            // Any other string, including unknown names, goes to BuildCameraLeft; Build does not
            // check IsLayout.
            default:
                BuildCameraLeft(m, layout, c, cw, ch, items);
                break;
        }

        // The list carries the canvas size given by the caller along with the items in paint
        // order.
        return new DrawList(cw, ch, items);
    }

    /// <summary>
    /// The lower-third family: an uppercase header above an auto-fit serif verse.
    /// </summary>
    private static void BuildLogoLayout(ITextMeasurer m, string layout, ScriptureContent c,
        double cw, double ch, List<DrawItem> items)
    {
        var p = c.Palette;
        var ink = ScripturePalette.Ink;
        var gold = ScripturePalette.Gold;
        var navy = ScripturePalette.Navy;
        // Usable band width, capped at 1480 like the banner layouts.
        var uw = Math.Min(1480, cw);

        FontSpec Serif(double size, int weight = 400) => new("Georgia", size, weight);
        FontSpec Sans(double size, int weight) => new(null, size, weight);
        // The header width defaults to a fixed 1340, independent of the canvas width.
        Frag Header(double size, int weight, OverlayColor color, double tracking = 1, int lines = 1,
            double maxW = 1340) =>
            TextBlock.Fit(m, c.Header.ToUpperInvariant(), Sans(size, weight), color, new TextBlock.Options
            {
                MaxWidth = maxW, MaxLines = lines, MinScale = 0.5, Tracking = tracking,
            });
        // Verses here are limited to 3 lines and 45% of the height; the line spacing 7 / size is
        // 0.146 at size 48 and 0.14 at size 50.
        Frag Verse(double size, OverlayColor color, double maxW) =>
            TextBlock.Fit(m, c.Verse, Serif(size), color, new TextBlock.Options
            {
                MaxWidth = maxW, MaxHeight = ch * 0.45, MaxLines = 3, MinScale = 0.4,
                LineSpacing = 7.0 / size,
            });
        void Emit(Frag f, double x, double y) => items.AddRange(f.Emit(x, y, f.W, f.H));

        switch (layout)
        {
            case "logoRibbon":
            {
                // MinSize(uw, 210) makes the ribbon at least the usable width and 210 px tall even
                // for short text.
                var band = Frag.VStack(10, Frag.Cross.Start,
                [
                    Header(27, 700, p.Reference, tracking: 2),
                    Verse(48, p.Verse, 1340),
                ]).Pad(68, 28, 50, 32).MinSize(uw, 210);
                var body = new RectD(0, ch - band.H, band.W, band.H);
                // An 8-px accent strip runs down the left edge, and both fills are clipped to the
                // one-corner rounded band.
                items.Add(new GroupItem(
                [
                    new RectItem(body) { Fill = p.Background.WithAlpha(0.94) },
                    new RectItem(new RectD(0, body.Y, 8, body.Height)) { Fill = p.Accent },
                ])
                { Clip = body, ClipRadii = new CornerRadii(0, 26, 0, 0) });
                Emit(band, 0, body.Y);
                break;
            }
            case "logoFloatingCard":
            {
                // The card's minimum width leaves at least 70 px each side: at 1920 it is
                // min(1480, 1780) = 1480.
                var cardW = Math.Min(uw, cw - 140);
                var card = Frag.VStack(10, Frag.Cross.Start,
                [
                    Header(27, 700, gold, tracking: 2),
                    Verse(50, ink, 1340),
                ]).Pad(70, 28).MinSize(cardW, 220);
                var x = (cw - card.W) / 2;
                // The card floats 30 px above the bottom edge and is centered horizontally; only
                // its first two corners are rounded.
                var y = ch - card.H - 30;
                var body = new RectD(x, y, card.W, card.H);
                items.Add(new RectItem(body)
                {
                    Fill = OverlayColor.Black.WithAlpha(0.82),
                    Radii = new CornerRadii(24, 24, 0, 0),
                    StrokeColor = OverlayColor.White.WithAlpha(0.18), StrokeWidth = 1.5,
                    Shadow = new ShadowSpec(new OverlayColor(0, 0, 0, 0.4), 16, 0, 6),
                });
                Emit(card, x, y);
                break;
            }
            case "logoSplitBand":
            {
                // The name column is 340 px wide; the header may take two lines within 310 px and
                // starts at x 30.
                var name = Header(28, 800, p.Background, tracking: 2, lines: 2, maxW: 340 - 30);
                // The verse column starts at 340, fits within uw - 440 (1040 at 1920) and is
                // forced to at least uw - 340 by 224; its height sets the band's height.
                var verse = Verse(48, p.Verse, uw - 340 - 100).Pad(50, 28).MinSize(uw - 340, 224);
                var bandH = verse.H;
                var body = new RectD(0, ch - bandH, uw, bandH);
                items.Add(new GroupItem(
                [
                    new RectItem(new RectD(0, body.Y, 340, bandH)) { Fill = p.BandSecondary },
                    new RectItem(new RectD(340, body.Y, uw - 340, bandH)) { Fill = p.Background.WithAlpha(0.94) },
                ])
                { Clip = body, ClipRadii = new CornerRadii(0, 26, 0, 0) });
                // The name is centered vertically in the band; 30 + 310 ends exactly at the 340
                // column split.
                Emit(name, 30, body.Y + (bandH - name.H) / 2);
                Emit(verse, 340, body.Y);
                break;
            }
            case "logoGlassLine":
            {
                var band = Frag.VStack(10, Frag.Cross.Start,
                [
                    Header(27, 700, p.Reference, tracking: 2),
                    Verse(48, p.Verse, 1340),
                ]).Pad(68, 28, 50, 36).MinSize(uw, 190);
                var body = new RectD(0, ch - band.H, band.W, band.H);
                items.Add(new RectItem(body) { Fill = p.Background.WithAlpha(0.56) });
                // A 4-px line along the bottom edge, over the band, fading from full accent to
                // 0.15 alpha left to right.
                var line = new RectD(0, ch - 4, band.W, 4);
                items.Add(new RectItem(line)
                {
                    Gradient = LinearGradient.Horizontal(line,
                        [new GradientStop(0, p.Accent), new GradientStop(1, p.Accent.WithAlpha(0.15))]),
                });
                Emit(band, 0, body.Y);
                break;
            }
            case "logoSteppedTab":
            {
                // The tab rectangle is a fixed 54 px tall; the header's second Pad argument is
                // half the difference between 54 and the header height.
                var tag = Header(27, 700, OverlayColor.Black, tracking: 2);
                var tab = tag.Pad(40, (54 - tag.H) / 2);
                // In this layout the band holds only the verse; the header lives in the tab.
                var band = Verse(48, ink, 1340).Pad(68, 28, 50, 32).MinSize(uw, 170);
                var bandTop = ch - band.H;
                items.Add(new RectItem(new RectD(0, bandTop, band.W, band.H))
                { Fill = navy.WithAlpha(0.94) });
                // The gold tab sits directly above the band's top edge, as wide as the padded
                // header.
                items.Add(new RectItem(new RectD(0, bandTop - 54, tab.W, 54))
                { Fill = gold, Radii = new CornerRadii(0, 14, 0, 0) });
                Emit(tab, 0, bandTop - 54);
                Emit(band, 0, bandTop);
                break;
            }
            // Build routes only the six logo names here, so this branch serves logoMinimalRule
            // alone.
            default: // logoMinimalRule
            {
                var text = Frag.VStack(8, Frag.Cross.Start,
                [
                    Header(26, 700, gold, tracking: 2),
                    Verse(48, ink, 1340),
                ]).Pad(64, 24, 50, 28).MinSize(uw, 182);
                var body = new RectD(0, ch - text.H, text.W, text.H);
                // Darkens downward from 0.28 to 0.78 black, with a 4-px gold strip on the left
                // edge.
                items.Add(new RectItem(body)
                {
                    Gradient = LinearGradient.Vertical(body,
                    [new GradientStop(0, OverlayColor.Black.WithAlpha(0.28)), new GradientStop(1, OverlayColor.Black.WithAlpha(0.78))]),
                });
                items.Add(new RectItem(new RectD(0, body.Y, 4, body.Height)) { Fill = gold });
                Emit(text, 0, body.Y);
                break;
            }
        }
    }

    /// <summary>cameraLeft family: verse-forward panel on a 920-px right rail.</summary>
    private static void BuildCameraLeft(ITextMeasurer m, string layout, ScriptureContent c,
        double cw, double ch, List<DrawItem> items)
    {
        var ink = ScripturePalette.Ink;
        var gold = ScripturePalette.Gold;
        var navy = ScripturePalette.Navy;
        // The rail is a fixed 920 px wide on the right edge; at 1920 it starts at x 1000.
        var railX = cw - 920;
        var rail = new RectD(railX, 0, 920, ch);

        FontSpec Serif(double size, int weight = 400) => new("Georgia", size, weight);
        FontSpec Sans(double size, int weight) => new(null, size, weight);
        // Used only by the stack variant; its height budget subtracts the 118-px gold header strip
        // and 160 more.
        Frag Serif58() => TextBlock.Fit(m, c.Verse, Serif(58), ink, new TextBlock.Options
        {
            MaxWidth = 792, MaxHeight = ch - 118 - 160, MinScale = 0.3, LineSpacing = 0.15,
        });
        // Uppercased gold header, up to two lines within 790 px, with a short gold rule beneath
        // it.
        Frag Header() => Frag.VStack(14, Frag.Cross.Start,
        [
            TextBlock.Fit(m, c.Header.ToUpperInvariant(), Sans(30, 700), gold, new TextBlock.Options
            {
                MaxWidth = 790, MaxLines = 2, MinScale = 0.5, Tracking = 2.5,
            }),
            Frag.Rect(92, 3, gold),
        ]);
        Frag Verse(double size, double maxW, double maxH) => TextBlock.Fit(m, c.Verse, Serif(size), ink,
            new TextBlock.Options
            {
                MaxWidth = maxW, MaxHeight = maxH, MinScale = 0.3, LineSpacing = 0.15,
            });
        void Emit(Frag f, double x, double y) => items.AddRange(f.Emit(x, y, f.W, f.H));

        switch (layout)
        {
            case "cameraLeftPanel":
            {
                // Solid navy rail with a 5-px gold line on its inner (left) edge.
                items.Add(new RectItem(rail) { Fill = navy.WithAlpha(0.94) });
                items.Add(new RectItem(new RectD(railX, 0, 5, ch)) { Fill = gold });
                // Text starts 64 px into the rail, and 64 + 792 = 856 leaves 64 px on the right of
                // the 920 rail.
                var stack = Frag.VStack(24, Frag.Cross.Start,
                [
                    Header(),
                    Verse(56, 792, ch - 184 - 160),
                ]);
                Emit(stack, railX + 64, (ch - stack.H) / 2);
                break;
            }
            case "cameraLeftGlass":
            {
                // The rail darkens toward the outer edge, from 0.42 to 0.78 black.
                items.Add(new RectItem(rail)
                {
                    Gradient = LinearGradient.Horizontal(rail,
                    [
                        new GradientStop(0, OverlayColor.Black.WithAlpha(0.42)),
                        new GradientStop(1, OverlayColor.Black.WithAlpha(0.78)),
                    ]),
                });
                // The 3-px gold edge is brightest at mid-height and fades to transparent at the
                // top and bottom.
                var edge = new RectD(railX, 0, 3, ch);
                items.Add(new RectItem(edge)
                {
                    Gradient = LinearGradient.Vertical(edge,
                    [
                        new GradientStop(0, gold.WithAlpha(0)), new GradientStop(0.5, gold),
                        new GradientStop(1, gold.WithAlpha(0)),
                    ]),
                });
                // This variant puts the verse above the header and starts it at 58 instead of 56.
                var stack = Frag.VStack(24, Frag.Cross.Start,
                [
                    Verse(58, 792, ch - 184 - 160),
                    Header(),
                ]);
                Emit(stack, railX + 64, (ch - stack.H) / 2);
                break;
            }
            case "cameraLeftBracket":
            {
                items.Add(new RectItem(rail) { Fill = OverlayColor.Black.WithAlpha(0.66) });
                // The dashed frame is inset 42 px on every side: 920 - 84 = 836 wide and ch - 84
                // tall; one dash period is 100/3 + 8.
                items.Add(new RectItem(new RectD(railX + 42, 42, 836, ch - 84))
                {
                    StrokeColor = gold.WithAlpha(0.85), StrokeWidth = 3, Dash = [100.0 / 3.0, 8],
                });
                // The text starts at railX + 82 and ends at 82 + 756 = 838, inside the frame's
                // inner edge at 878.
                var stack = Frag.VStack(24, Frag.Cross.Start,
                [
                    Header(),
                    Verse(54, 756, ch - 220 - 160),
                ]);
                Emit(stack, railX + 82, (ch - stack.H) / 2);
                break;
            }
            // Serves cameraLeftStack and every other name that reached this method unmatched.
            default: // cameraLeftStack
            {
                // A 118-px gold strip across the rail's top, with navy filling the rest below it.
                items.Add(new RectItem(new RectD(railX, 0, 920, 118)) { Fill = gold });
                items.Add(new RectItem(new RectD(railX, 118, 920, ch - 118)) { Fill = navy.WithAlpha(0.94) });
                // Navy text on the gold strip, held to one line within 820 px.
                var header = TextBlock.Fit(m, c.Header.ToUpperInvariant(), Sans(32, 800), navy,
                    new TextBlock.Options { MaxWidth = 820, MaxLines = 1, MinScale = 0.5, Tracking = 3 });
                Emit(header, railX + 50, (118 - header.H) / 2);
                var verse = Serif58();
                // The verse is centered in the area below the strip.
                Emit(verse, railX + 64, 118 + (ch - 118 - verse.H) / 2);
                break;
            }
        }
    }

    // MARK: legacy synthesis

    public sealed record LegacyOptions(
        string Background, bool Centered, bool Serif, string FontName, double FontSize,
        bool ShowReferenceBar, OverlayMargins TextMargins, OverlayMargins BackgroundMargins,
        OverlayColor BackgroundColor, OverlayColor TextColor, double? BackgroundOpacity,
        string ImagePath);

    /// <summary>
    /// Font size defaults to 48 when absent; only the exact strings "centered" and "serif" turn
    /// those flags on; colors fall back to the given defaults when parsing needs them.
    /// </summary>
    public static LegacyOptions LegacyFrom(Overlay o) => new(
        o.ScriptureBackgroundStyle, o.ScriptureTextAlignment == "centered",
        o.ScriptureFontStyle == "serif", o.FontName, o.FontSize ?? 48,
        o.ScriptureShowReferenceBar, o.ScriptureTextMargins, o.ScriptureBackgroundMargins,
        HexColor.Parse(o.BackgroundColor, "#000000CC"),
        HexColor.Parse(o.TextColor, OverlayColor.White), o.ScriptureBackgroundOpacity,
        o.ScriptureBackgroundImagePath);

    public static DrawList BuildLegacy(ITextMeasurer m, ScriptureContent c, LegacyOptions o,
        double width, double height, double scale)
    {
        var items = new List<DrawItem>();
        // A null background becomes "solidColor", which takes the default branch below.
        var bg = o.Background ?? "solidColor";
        var bgm = o.BackgroundMargins;
        // The background rectangle is shrunk by the scaled margins and clamped to zero size: width
        // 1920, margins 40 and 40, scale 0.5 give x 20 and width 1880.
        var inset = new RectD(bgm.Leading * scale, bgm.Top * scale,
            Math.Max(0, width - (bgm.Leading + bgm.Trailing) * scale),
            Math.Max(0, height - (bgm.Top + bgm.Bottom) * scale));
        switch (bg)
        {
            // An image with a path fills the inset and is clipped to it; opacity defaults to 1.
            case "image" when !string.IsNullOrEmpty(o.ImagePath):
                items.Add(new GroupItem([new ImageItem(o.ImagePath, inset)
                {
                    Fit = ImageFit.Fill, Opacity = o.BackgroundOpacity ?? 1,
                }]) { Clip = inset });
                break;
            // An image without a path, or a video, gets a 0.8 black placeholder rectangle.
            case "image":
            case "video":
                items.Add(new RectItem(inset) { Fill = OverlayColor.Black.WithAlpha(0.8) });
                break;
            // Transparent adds no background at all.
            case "transparent":
                break;
            // solidColor and any other value fill the inset; a set BackgroundOpacity replaces the
            // color's alpha rather than combining with it.
            default:
                items.Add(new RectItem(inset)
                {
                    Fill = o.BackgroundOpacity is { } op
                        ? o.BackgroundColor.WithAlpha(op) : o.BackgroundColor,
                });
                break;
        }
        var tm = o.TextMargins;
        // A font-relative padding: size 48 at scale 1 adds 19.2 px on every side.
        var basePad = o.FontSize * 0.4 * scale;
        // Each side's text padding adds the background and text margins, scales them, then adds
        // basePad: margins 40 and 20 at scale 1 with size 48 give 79.2.
        var pl = (bgm.Leading + tm.Leading) * scale + basePad;
        var pr = (bgm.Trailing + tm.Trailing) * scale + basePad;
        var pt = (bgm.Top + tm.Top) * scale + basePad;
        var pb = (bgm.Bottom + tm.Bottom) * scale + basePad;
        // The text width never drops below 1 px.
        var innerW = Math.Max(1, width - pl - pr);
        var align = o.Centered ? TextAlign.Center : TextAlign.Leading;

        Frag? reference = null;
        if (o.ShowReferenceBar)
        {
            // The version is appended in uppercase inside parentheses only when present.
            var referenceText = c.Reference + (c.Version.Length > 0 ? " (" + c.Version.ToUpperInvariant() + ")" : "");
            // The reference line is half the verse size, bold, one line, with the text color's
            // alpha multiplied by 0.9.
            reference = TextBlock.Fit(m, referenceText, new FontSpec(null, o.FontSize * 0.5 * scale, 700),
                o.TextColor.MultiplyAlpha(0.9),
                new TextBlock.Options { MaxWidth = innerW, MaxLines = 1, MinScale = 0.5, Align = align, FillWidth = true });
        }
        // Serif always means Georgia; an empty name or "System" passes a null family; any other
        // name is used as given.
        var family = o.Serif ? "Georgia"
            : string.IsNullOrEmpty(o.FontName) || o.FontName == "System" ? null : o.FontName;
        // The verse's height budget removes the paddings, the reference line and the 8 * scale
        // gap, clamped to at least 1.
        var verse1 = TextBlock.Fit(m, c.Verse, new FontSpec(family, o.FontSize * scale, 400),
            o.TextColor, new TextBlock.Options
            {
                MaxWidth = innerW,
                MaxHeight = Math.Max(1, height - pt - pb - (reference?.H ?? 0) - 8 * scale),
                MinScale = 0.3, LineSpacing = 0.15, Align = align, FillWidth = true,
            });
        // When the reference bar is off, null stands in place of the reference line.
        var stack = Frag.VStack(8 * scale, Frag.Cross.Start,
            [reference, verse1]);
        // The stack is centered in the padded area; when it is taller than that space, Math.Max
        // pins it to the top padding.
        var y = pt + Math.Max(0, (height - pt - pb - stack.H) / 2);
        // Emitted at the full inner width so fill-width, centered lines align across the whole
        // text area.
        items.AddRange(stack.Emit(pl, y, innerW, stack.H));
        return new DrawList(width, height, items);
    }
}
