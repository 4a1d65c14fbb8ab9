/*
 * Produces two kinds of overlay draw lists. The first is a fixed 1920x1080 slate: black
 * background, a striped header band, and one label/value row per input pair with a thin rule under
 * each, optionally turned 180 degrees about its centre. The second is a name card sized from the
 * frame height, either lower-left with an accent bar beside the text or centred with an accent
 * rule between name and subtitle. Text widths and line heights come from the supplied measurer,
 * and every box size is derived from them.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Creators;

/// <summary>
/// Shared-overlay (DrawList) geometry for the creator cards: the slate (label/value rows,
/// optional 180 degree flip) and the lower-left or centred name/title card.
/// </summary>
public static class CinematicCards
{
    public const double SlateWidth = 1920, SlateHeight = 1080;

    public static DrawList Slate(
        ITextMeasurer m,
        IReadOnlyList<(string Label, string Value)> rows,
        bool upsideDown)
    {
        var children = new List<DrawItem> { new RectItem(new RectD(0, 0, SlateWidth, SlateHeight)) { Fill = OverlayColor.Black } };
        const double stripH = 120;
        // Twelve 160-wide cells span exactly 1920, alternating white and black from white at phase
        // 0. Each cell sits in a group clipped to the 120-high strip.
        for (var phase = 0; phase < 12; phase++)
        {
            var phaseX = phase * 160.0;
            var rect = new RectD(phaseX, 0, 160, stripH);
            children.Add(new GroupItem([
                new RectItem(rect) { Fill = phase % 2 == 0 ? OverlayColor.White : OverlayColor.Black },
            ]) { Clip = new RectD(0, 0, SlateWidth, stripH) });
        }

        var y = stripH + 20;
        var labelFont = new FontSpec("Consolas", 34, 600);
        foreach (var (label, value) in rows)
        {
            // Only a label exactly equal to "TAKE" gets the taller 170 row and a 120-size value
            // font; other rows use 110 and 72.
            var isTake = label == "TAKE";
            var rowH = isTake ? 170.0 : 110.0;
            var valueFont = new FontSpec("Consolas", isTake ? 120 : 72, 700);
            var valueW = m.Width(value, valueFont);
            const double maxValueW = SlateWidth - 600;
            // Values wider than 1320 shrink proportionally, but never below 40% of their size or
            // below 1. A 72-size value measuring 2640 becomes 36; one measuring 6600 stops at 28.8
            // and stays wider than 1320.
            if (valueW > maxValueW && valueW > 0) valueFont = valueFont.At(Math.Max(1, valueFont.Size * Math.Max(.4, maxValueW / valueW)));
            var labelH = TextMeasure.LineHeight(m, labelFont);
            var valueH = TextMeasure.LineHeight(m, valueFont);
            // Label and value are both centred on the row's vertical midline; the label sits at
            // x=100 with 60% alpha, the value at x=460.
            children.Add(new TextItem(label, labelFont, OverlayColor.White.WithAlpha(.6), new RectD(100, y + rowH / 2 - labelH / 2, 320, labelH)));
            children.Add(new TextItem(value, valueFont, OverlayColor.White, new RectD(460, y + rowH / 2 - valueH / 2, maxValueW + 40, valueH)));
            y += rowH;
            // A 2-high rule at 35% alpha spans x 100 to 1820 under each row, and y then advances
            // past it.
            children.Add(new RectItem(new RectD(100, y, SlateWidth - 200, 2)) { Fill = OverlayColor.White.WithAlpha(.35) });
            y += 2;
        }

        // Rotation wraps the whole slate about its centre, so a flipped slate still fills the same
        // 1920x1080 area.
        var composed = new GroupItem(children) { RotationDegrees = upsideDown ? 180 : 0, Pivot = new PointD(SlateWidth / 2, SlateHeight / 2) };
        return new DrawList(SlateWidth, SlateHeight, [composed]);
    }

    public static DrawList NameCard(ITextMeasurer m, string name, string subtitle, bool centered, double w, double h, OverlayColor accent)
    {
        // At h=1080 the name size is 62.6 and the subtitle size 36.7.
        var nameSize = h * .058;
        var subtitleSize = h * .034;
        var card = OverlayColor.Black.WithAlpha(.62);
        var items = new List<DrawItem>();
        if (!centered)
        {
            var nameFont = new FontSpec(null, nameSize, 700);
            var subtitleFont = new FontSpec(null, subtitleSize, 400);
            // Empty strings measure as zero width and height, so a missing line takes no space.
            var nameW = name.Length > 0 ? m.Width(name, nameFont) : 0;
            var subW = subtitle.Length > 0 ? m.Width(subtitle, subtitleFont) : 0;
            var nameH = name.Length > 0 ? TextMeasure.LineHeight(m, nameFont) : 0;
            var subH = subtitle.Length > 0 ? TextMeasure.LineHeight(m, subtitleFont) : 0;
            var gap = h * .006;
            // The gap is added only when both name and subtitle are present.
            var textBlockH = nameH + subH + (nameH > 0 && subH > 0 ? gap : 0);
            var barW = h * .01;
            var textPadX = h * .018;
            var textPadY = h * .018;
            var padRight = h * .04;
            var barGap = h * .012;
            var rowW = barW + textPadX + Math.Max(nameW, subW);
            // At h=1080 the fixed parts (bar gap 12.96, bar 10.8, text padding 19.44, right
            // padding 43.2) add 86.4 to the widest text.
            var cardW = barGap + rowW + padRight;
            var cardH = textBlockH + textPadY * 2;
            var cardX = w * .06;
            // The card's left edge is 6% of the width in; its bottom edge sits 10% of the height
            // above the frame bottom.
            var cardY = h - h * .1 - cardH;
            items.Add(new RectItem(new RectD(cardX, cardY, cardW, cardH)) { Fill = card });
            items.Add(new RectItem(new RectD(cardX + barGap, cardY + textPadY, barW, textBlockH)) { Fill = accent });
            var textX = cardX + barGap + barW + textPadX;
            var textY = cardY + textPadY;
            if (nameH > 0)
            {
                items.Add(new TextItem(name, nameFont, OverlayColor.White, new RectD(textX, textY, nameW + 2, nameH)));
                textY += nameH + gap;
            }
            if (subH > 0)
                items.Add(new TextItem(subtitle, subtitleFont, OverlayColor.White.WithAlpha(.85), new RectD(textX, textY, subW + 2, subH)));
        }
        else
        {
            // The centred variant enlarges the name font by 15% and the subtitle font by 10%.
            var nameFont = new FontSpec(null, nameSize * 1.15, 700);
            var subtitleFont = new FontSpec(null, subtitleSize * 1.1, 400);
            var nameW = name.Length > 0 ? m.Width(name, nameFont) : 0;
            var subW = subtitle.Length > 0 ? m.Width(subtitle, subtitleFont) : 0;
            var nameH = name.Length > 0 ? TextMeasure.LineHeight(m, nameFont) : 0;
            var subH = subtitle.Length > 0 ? TextMeasure.LineHeight(m, subtitleFont) : 0;
            var barW = w * .12;
            var barH = h * .004;
            var lineGap = h * .01;
            // The accent rule height always counts; one line gap follows each present text line,
            // giving name, gap, rule, gap, subtitle when both exist.
            var textBlockH = nameH + barH + subH + lineGap * ((nameH > 0 ? 1 : 0) + (subH > 0 ? 1 : 0));
            // The card is never narrower than the accent rule, which is 12% of the frame width.
            var contentW = Math.Max(Math.Max(nameW, subW), barW);
            var padX = h * .06;
            var padY = h * .03;
            var cardW = contentW + padX * 2;
            var cardH = textBlockH + padY * 2;
            var cardX = (w - cardW) / 2;
            var cardY = h * .5 - cardH / 2;
            items.Add(new RectItem(new RectD(cardX, cardY, cardW, cardH)) { Fill = card });
            var textY = cardY + padY;
            if (nameH > 0)
            {
                items.Add(new TextItem(name, nameFont, OverlayColor.White, new RectD(w / 2 - nameW / 2, textY, nameW + 2, nameH)));
                textY += nameH + lineGap;
            }
            // The accent rule is drawn even when both name and subtitle are empty.
            items.Add(new RectItem(new RectD(w / 2 - barW / 2, textY, barW, barH)) { Fill = accent });
            textY += barH + lineGap;
            if (subH > 0)
                items.Add(new TextItem(subtitle, subtitleFont, OverlayColor.White.WithAlpha(.85), new RectD(w / 2 - subW / 2, textY, subW + 2, subH)));
        }
        return new DrawList(w, h, items);
    }
}
