/*
 * Lays out caption lines as a draw list. It picks a font from the settings, then sizes one band to
 * the widest line, limited by a fraction of the box width. The band goes at the top, middle or
 * bottom of the box. It emits an optional dark card, then one centred text item per line,
 * optionally outlined. Measurement comes from the ITextMeasurer passed in, and nothing is kept
 * between calls.
 */
using PelvaLia.Core.Captions;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

/// <summary>Draws live caption lines: centred text in a band, on a card ("broadcastCard") or outlined ("outlined").</summary>
internal static class CaptionOverlay
{
    /// <summary>
    /// FontWeightRaw indexes this table after clamping: 3 gives 500, 9 gives 800, and -1 gives 100.
    /// </summary>
    private static readonly int[] Weights = { 100, 300, 400, 500, 600, 700, 800 };

    /// <summary>The caption lines laid out in a <paramref name="width"/> × <paramref name="height"/> box.</summary>
    public static DrawList Build(ITextMeasurer m, LiveCaptionsSettings s, IReadOnlyList<string> lines, double width, double height)
    {
        // When there is nothing to draw, or the box is degenerate, an empty list of at least 1 × 1
        // is returned.
        if (lines.Count == 0 || width <= 0 || height <= 0) return new DrawList(Math.Max(1, width), Math.Max(1, height), []);
        var font = new FontSpec(string.IsNullOrEmpty(s.FontFamily) ? "Segoe UI" : s.FontFamily, Math.Max(1, s.FontSize),
            Weights[Math.Clamp(s.FontWeightRaw, 0, Weights.Length - 1)], s.IsItalic);
        var color = HexColor.Parse(s.ForegroundHex, OverlayColor.White);
        var lineHeight = m.Metrics(font).LineHeight;
        var pad = s.Style == "broadcastCard" ? Math.Max(0, s.CardPadding) : 0;
        // The band is at most WidthFraction of the box; each line is at most that wide.
        var maxText = Math.Max(1, width * Math.Clamp(s.WidthFraction, 0.1, 1) - 2 * pad);
        // A line wider than maxText still gets a box only maxText wide. With a box 1000 wide,
        // WidthFraction 0.8 and padding 12, maxText is 800 − 24 = 776.
        var textW = Math.Min(maxText, lines.Max(l => m.Width(l, font)));
        var cardW = textW + 2 * pad;
        var cardH = lines.Count * lineHeight + 2 * pad;
        var x = (width - cardW) / 2;
        // The margin is 5% of the box height. Any Position other than the named ones puts the
        // band's bottom that far above the box's bottom.
        var margin = height * 0.05;
        var y = s.Position switch
        {
            "upperBand" => margin,
            "center" or "customFrame" => (height - cardH) / 2,
            _ => height - margin - cardH,
        };

        var items = new List<DrawItem>();
        if (s.Style == "broadcastCard")
            items.Add(new RectItem(new RectD(x, y, cardW, cardH))
            {
                Fill = OverlayColor.Black.WithAlpha(Math.Clamp(s.CardOpacity, 0, 1)),
                Radii = CornerRadii.Uniform(Math.Max(0, s.CardCornerRadius)),
            });
        for (var i = 0; i < lines.Count; i++)
        {
            var item = new TextItem(lines[i], font, color, new RectD(x + pad, y + pad + i * lineHeight, textW, lineHeight))
            {
                Align = TextAlign.Center,
            };
            // Outlines apply only to the "outlined" style with a positive thickness; `with` copies
            // the record with both outline fields set.
            if (s.Style == "outlined" && s.OutlineThickness > 0)
                item = item with { OutlineColor = HexColor.Parse(s.OutlineHex, OverlayColor.Black), OutlineWidth = s.OutlineThickness };
            items.Add(item);
        }
        return new DrawList(width, height, items);
    }
}
