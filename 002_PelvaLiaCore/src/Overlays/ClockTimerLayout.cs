using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>Small text-style helpers used by the clock/timer
/// layout. A bold style is promoted to at least weight 700.</summary>
public static class TextStyleExtensions
{
    private static readonly int[] Weights = { 100, 300, 400, 500, 600, 700, 800 };

    public static int CssWeight(this TextStyle s)
    {
        // An out-of-range Weight is clamped into the table, so a Weight of 9 gives 800 and −1
        // gives 100.
        int w = Weights[Math.Clamp(s.Weight, 0, Weights.Length - 1)];
        // Bold only raises the weight to 700 and never lowers a heavier one such as 800.
        return s.Bold ? Math.Max(w, 700) : w;
    }

    // Tabular digits depend on a settings flag outside TextStyle, so
    // callers pass it as a plain parameter.
    public static FontSpec Font(this TextStyle s, double pixelSize, bool tabular = false)
        => new(
            string.IsNullOrEmpty(s.FontName) || s.FontName == "System" ? null : s.FontName,
            Math.Max(1, pixelSize), s.CssWeight(), s.Italic, s.Underline, tabular);

    /// <summary>
    /// An unparsable color falls back to white, and TextOpacity scales its alpha.
    /// </summary>
    public static OverlayColor Color(this TextStyle s)
        => HexColor.Parse(s.TextColorHex, OverlayColor.White).MultiplyAlpha(s.TextOpacity);

    public static TextAlign TextAlign(this TextStyle s)
        => s.Alignment switch { "leading" => PelvaLia.Core.Overlays.TextAlign.Leading, "trailing" => PelvaLia.Core.Overlays.TextAlign.Trailing, _ => PelvaLia.Core.Overlays.TextAlign.Center };
}

/// <summary>
/// Shared CLOCK/TIMER element layout — renderers consume it.
/// </summary>
/// <remarks>
/// Stacks the optional label, the digits or message, the optional
/// footer, and a label placed below; measures each line, optionally
/// draws a card or outline behind them with padding, and positions
/// each line according to the digit style's alignment. Each line's
/// highlight pads by a fraction of that line's own font size.
/// </remarks>
public static class ClockTimerLayout
{
    // All in image pixels at scale 1 — the scale multiplies at the end.
    public const double LineSpacing = 6; // gap between stacked rows
    public const double CardPaddingX = 28, CardPaddingY = 16; // the padding axes
    public const double OutlineStrokeWidth = 2;               // outline border
    public const double AutoFitMinScale = 0.1;

    // Highlight padding, per line, as a fraction of that line's font
    // size.
    public const double HighlightPaddingFactor = 0.15;

    /// <param name="m">The app's text measurer.</param>
    /// <param name="scale">Supersampling factor — every constant above
    ///  multiplies by it.</param>
    public static DrawList Build(
        ITextMeasurer m, CountdownSettings s, ClockTimerReading reading,
        double width, double height, double scale)
    {
        // A hidden reading still returns a full-size canvas, just with nothing drawn on it.
        if (reading.Hidden)
            return new DrawList(width, height, Array.Empty<DrawItem>());

        var digitStyle = s.DigitStyle;
        var labelStyle = s.LabelStyle;

        // ---- stacked text lines, top→bottom ----
        // (text, style, factor, monoable, color)
        var lines = new List<(string Text, TextStyle Style, double Factor, bool IsDigits,
                              ClockTimerColor TColor)>();
        var label = ClockTimerReader.Label(s);
        // Any value other than "below", including an empty one, puts the label above.
        bool labelAbove = s.LabelPosition != "below";  // default above

        if (label != null && labelAbove)
            lines.Add((label, labelStyle, 1, false, ClockTimerColor.Normal));

        // A message that replaces the digits at normal size is drawn in
        // the label style; the end-of-count message keeps the digit
        // style at its own size factor.
        {
            var text = reading.Message ?? reading.Digits;
            if (text.Length > 0)
            {
                bool firstMessage = reading.Message != null;
                // A message alone at factor 1, such as "No broadcast scheduled", uses the label
                // style. The end-of-count message has factor 0.6, so it keeps the digit style.
                var fit = firstMessage && reading.Digits.Length == 0
                          && reading.DigitSizeFactor == 1;
                // Messages are never flagged as digits, so monospaced digits apply only to real
                // digit text.
                lines.Add((text, fit ? labelStyle : digitStyle, fit ? 1 : reading.DigitSizeFactor,
                           IsDigits: !firstMessage, reading.Color));
            }
        }

        if (reading.Footer is { Length: > 0 } foot)
            lines.Add((foot, labelStyle, 1, false, ClockTimerColor.Normal));

        if (label != null && !labelAbove)
            lines.Add((label, labelStyle, 1, false, ClockTimerColor.Normal));

        // This early return also guarantees that items is non-empty for the Max below.
        if (lines.Count == 0)
            return new DrawList(width, height, Array.Empty<DrawItem>());

        // ---- styling & measured geometry (supersampled) ----
        string st = s.Style;
        bool hasCard = st is "card" or "outline";
        double padX = hasCard ? CardPaddingX * scale : 0;
        double padY = hasCard ? CardPaddingY * scale : 0;
        // Both paddings are taken off the fit width. The floor of 1 keeps it positive on a narrow
        // canvas: width 100 at scale 2 gives 100 − 112, which becomes 1.
        double maxContentW = Math.Max(1, width - 2 * padX);

        var items = new List<(TextItem Item, double W, double H)>();
        double tracking = s.LetterSpacing * scale;
        var align = digitStyle.TextAlign();

        foreach (var (text, style, factor, monoable, tColor) in lines)
        {
            // For example, size 48, factor 0.6 and scale 2 give 57.6 pixels before any auto-fit.
            double nominal = style.Size * factor * scale;
            var font = style.Font(nominal, s.IsMonospacedDigits && monoable);
            // Auto-fit is decided per line by that line's style, so lines in one element can
            // shrink by different amounts.
            if (style.AutoFit) // each line fits its own width against the shared cap
                font = TextFit.FitOneLine(m, text, font, maxContentW,
                                          AutoFitMinScale, tracking);

            double tw = TextMeasure.Width(m, text, font, tracking);
            double th = TextMeasure.LineHeight(m, font);
            var color = tColor switch
            {
                ClockTimerColor.Urgent => HexColor.Parse(s.UrgentForegroundHex, "#FFD60A").MultiplyAlpha(style.TextOpacity),
                ClockTimerColor.Overtime => HexColor.Parse(s.OvertimeHex, "#FF453A").MultiplyAlpha(style.TextOpacity),
                _ => style.Color(),
            };
            // The box is a placeholder at the origin until it is positioned below. Highlight
            // padding uses the fitted font size, not the nominal one.
            var item = new TextItem(text, font, color, new RectD(0, 0, tw, th))
            {
                Tracking = tracking,
                Highlight = style.HighlightHex is { Length: > 0 } hl ? HexColor.Parse(hl, OverlayColor.Clear) : null,
                HighlightPadding = HighlightPaddingFactor * font.Size,
                OutlineColor = s.OutlineEnabled ? HexColor.Parse(s.OutlineHex, OverlayColor.Black) : null,
                OutlineWidth = s.OutlineEnabled ? s.OutlineWidth * scale : 0,
                Shadow = s.ShadowEnabled
                    ? new ShadowSpec(HexColor.Parse(s.ShadowHex, OverlayColor.Black),
                                     s.ShadowRadius * scale, s.ShadowDistance * scale,
                                     s.ShadowDistance * scale)
                    : null,
            };
            items.Add((item, tw, th));
        }
        double maxW = items.Max(i => i.W), gap = LineSpacing * scale;
        double totalH = items.Sum(i => i.H) + gap * (items.Count - 1);

        double w = maxW + 2 * padX, h = totalH + 2 * padY;
        // The block is placed within the full canvas width, so leading sits flush at x 0 and
        // trailing sits flush at the right edge.
        double x0 = align == TextAlign.Leading ? 0
            : align == TextAlign.Trailing ? width - w : (width - w) / 2;
        double y0 = (height - h) / 2;

        var drawList = new List<DrawItem>();
        // Padding applies to both card and outline. Only "card" fills, while "outline" strokes in
        // the digit color.
        if (s.Style == "card")
        {
            drawList.Add(new RectItem(new RectD(x0, y0, w, h))
            {
                Fill = HexColor.Parse(s.BackgroundHex, OverlayColor.Black).MultiplyAlpha(s.BackgroundOpacity),
                Radii = CornerRadii.Uniform(s.CornerRadius * scale),
            });
        }
        else if (s.Style == "outline")
        {
            drawList.Add(new RectItem(new RectD(x0, y0, w, h))
            {
                StrokeColor = digitStyle.Color(),
                StrokeWidth = OutlineStrokeWidth * scale,
                Radii = CornerRadii.Uniform(s.CornerRadius * scale),
            });
        }

        double cy = y0 + padY;
        foreach (var (item, iw, ih) in items)
        {
            double cx = align switch
            {
                TextAlign.Leading => x0 + padX,
                TextAlign.Trailing => x0 + w - padX - iw,
                _ => x0 + (w - iw) / 2,
            };
            drawList.Add(item with { Box = new RectD(cx, cy, iw, ih) });
            // The gap is added after every row. Its last addition is unused, which matches totalH
            // counting Count − 1 gaps.
            cy += ih + gap;
        }

        return new DrawList(width, height, drawList);
    }
}
