using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>Per-run measurements the renderer needs each frame. Immutable.</summary>
/// <param name="Texts">The items it was measured from, in order.</param>
/// <param name="ItemWidths">Each item's caption width, parallel to <paramref name="Texts"/>.</param>
/// <param name="SeparatorWidth">The separator glyph's caption width.</param>
/// <param name="LineHeight">The scaled font's line height.</param>
/// <param name="CycleWidth">One full repetition of the items and separators, gaps included. Zero for an empty run.</param>
/// <param name="LabelWidth">The anchored block's width, including its padding on both sides. Zero when hidden.</param>
/// <param name="BandHeight">Band height, padding above and below included.</param>
/// <param name="CrawlWidth">Width left for moving text beside the anchored block: the whole canvas when there is none.</param>
public sealed record TickerMetrics(
    IReadOnlyList<string> Texts, IReadOnlyList<double> ItemWidths,
    double SeparatorWidth, double LineHeight, double CycleWidth,
    double LabelWidth, double BandHeight, double CrawlWidth);

/// <summary>
/// Lower-third ticker: measurement, timing and the draw list of the scrolling band,
/// as pure functions, so renderers keep no formulas of their own.
/// </summary>
public static class TickerEngine
{
    /// <summary>
    /// Horizontal padding added to each rounded-up caption width, as slack for rounding
    /// between measuring and drawing.
    /// </summary>
    public const double TextWidthPadding = 2;

    /// <summary>
    /// Horizontal padding on each side of the anchored block, as a multiple of the scaled
    /// font size, so a tiny canvas doesn't pay a fixed whitespace margin.
    /// </summary>
    public const double LabelPaddingFactor = 0.6;

    /// <summary>
    /// Never let the band take more than this fraction of the canvas height in the squeeze
    /// layouts, so the picture beside it never shrinks into a useless sliver.
    /// </summary>
    public const double MaxSqueezeFraction = 0.9;

    /// <summary>Edge-fade ramp as a fraction of the crawl width, per side.</summary>
    public const double EdgeFadeFraction = 0.1;

    /// <summary>Edge-fade ramp cap as a multiple of the font size, so a wide crawl keeps a short ramp.</summary>
    public const double EdgeFadeFontFactor = 2;

    /// <summary>
    /// Numeric CSS <c>font-weight</c> from the settings string. Any unknown value falls back
    /// to 600 rather than throwing, so a hand-edited layout file can't break the ticker.
    /// </summary>
    public static int WeightValue(string weight) => weight switch
    {
        "regular" => 400,
        "medium" => 500,
        "bold" => 700,
        "heavy" => 800,
        _ => 600, // "semibold" and any unrecognized value
    };

    /// <summary>
    /// The crawl font: the settings font, scaled. "system-ui" (or empty) means the system UI
    /// face rather than a family literally named "system-ui".
    /// </summary>
    public static FontSpec Font(TickerSettings t, double scale = 1) => new(
        FontFallback.IsSystem(t.FontName) ? null : t.FontName,
        t.FontSize * scale,
        WeightValue(t.FontWeight));

    /// <summary>
    /// The anchored block's font: the crawl font, scaled, forced to 800. The block is colored
    /// text on its own band, so it reads stronger regardless of the crawl's color and weight.
    /// </summary>
    public static FontSpec LabelFont(TickerSettings t, double scale = 1) => Font(t, scale) with { Weight = 800 };

    /// <summary>
    /// The settings layout mapped onto <see cref="TickerPicture"/>: <c>"squeezeFit"</c> and
    /// <c>"squeezeStretch"</c> squeeze the picture, anything else overlays it.
    /// </summary>
    public static TickerPicture PictureOf(TickerSettings t) => t.Layout switch
    {
        "squeezeFit" => TickerPicture.SqueezeFit,
        "squeezeStretch" => TickerPicture.SqueezeStretch,
        _ => TickerPicture.Overlay,
    };

    /// <summary>True unless the band is placed at the top.</summary>
    public static bool IsBottom(TickerSettings t) => t.Position != "top";

    /// <summary>
    /// The strip's content: enabled items first, then score and sponsors if the toggles
    /// are on, uppercased if requested.
    /// </summary>
    public static List<string> Texts(TickerSettings t, string? scoreLine, IEnumerable<string>? sponsorLines)
    {
        // User items are trimmed and blank ones dropped. The score and sponsor lines below are
        // added untrimmed.
        var texts = t.Items
            .Where(i => i.IsEnabled)
            .Select(i => i.Text.Trim())
            .Where(s => s.Length > 0)
            .ToList();
        if (t.IncludeScore && !string.IsNullOrWhiteSpace(scoreLine))
        {
            texts.Add(scoreLine);
        }
        if (t.IncludeSponsors && sponsorLines is not null)
        {
            texts.AddRange(sponsorLines.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
        if (t.IsUppercase)
        {
            // Invariant uppercasing keeps the strip the same whatever the machine's culture.
            texts = [.. texts.Select(s => s.ToUpperInvariant())];
        }
        return texts;
    }

    /// <summary>The built-in score line: <c>"CAN 24 – USA 17"</c>, plus the period text if given.</summary>
    public static string ScoreLine(string firstShort, int firstScore, string secondShort, int secondScore,
        string? periodText = null)
    {
        var line = $"{firstShort} {firstScore} – {secondShort} {secondScore}";
        return string.IsNullOrWhiteSpace(periodText) ? line : line + " · " + periodText;
    }

    /// <summary>One sponsor in the strip: "Name" or, with a tagline, "Name — tagline".</summary>
    public static string SponsorLine(string name, string? tagline)
        => string.IsNullOrWhiteSpace(tagline) ? name : $"{name} — {tagline}";

    // ---- Geometry -------------------------------------------------------------------------

    /// <summary>
    /// Measure the run once per content change, so the per-frame draw list costs no
    /// measurement. Caption widths are rounded up and padded by <see cref="TextWidthPadding"/>.
    /// </summary>
    /// <param name="canvasWidth">Canvas width in pixels; bounds the crawl drawing region.</param>
    /// <param name="scale">Font size multiplier; padding and gaps are multiplied by it.</param>
    public static TickerMetrics Measure(ITextMeasurer m, TickerSettings t,
        IReadOnlyList<string> texts, double canvasWidth, double scale = 1)
    {
        var font = Font(t, scale);
        // Widths round up, then gain the padding, so a 123.2 px caption takes 126 px.
        var widths = texts.Select(s => Math.Ceiling(m.Width(s, font)) + TextWidthPadding).ToList();
        var separator = Math.Ceiling(m.Width(t.SeparatorGlyph, font)) + TextWidthPadding;
        var gap = t.ItemGap * scale;
        // Each item is followed by a gap, the separator and another gap. Two items of 100 and 80
        // with a 12 px separator and 8 px gaps make 180 + 2 × 28 = 236. Draw advances x in the
        // same order, and the two must agree or copies overlap or leave holes at the seams.
        var cycle = widths.Sum() + texts.Count * (separator + 2 * gap);
        var lineHeight = Math.Ceiling(TextMeasure.LineHeight(m, font));
        // The block is measured in the heavier label font. Its padding uses the crawl font's size,
        // which is the same scaled size.
        var label = t.ShowLabel && t.LabelText.Length > 0
            ? Math.Ceiling(m.Width(t.LabelText, LabelFont(t, scale))) + TextWidthPadding
            + 2 * LabelPaddingFactor * font.Size
            : 0;
        // A negative padding setting counts as zero.
        var bandHeight = lineHeight + 2 * Math.Max(0, t.BandPadding * scale);
        // The crawl width bottoms out at zero when the block is wider than the canvas.
        return new TickerMetrics(texts, widths, separator, lineHeight, cycle, label, bandHeight, Math.Max(0, canvasWidth - label));
    }

    /// <summary>
    /// The crawl offset after <paramref name="elapsed"/> seconds at <paramref name="speed"/>
    /// pixels per second, wrapped into <c>[0, cycleWidth)</c>.
    /// </summary>
    /// <returns>Always 0 for an empty strip (<paramref name="cycleWidth"/> of 0) or a non-positive clock.</returns>
    public static double Offset(double elapsed, double speed, double cycleWidth)
    {
        if (cycleWidth <= 0 || elapsed <= 0)
        {
            return 0;
        }
        // 10 s at 50 px/s over a 236 px cycle gives 500 % 236 = 28. At -50 px/s it gives -28,
        // which is shifted to 208.
        var raw = elapsed * speed % cycleWidth;
        // C#'s % follows the dividend's sign, so a negative speed leaves raw below zero.
        // Shift it back into [0, cycleWidth).
        return raw < 0 ? raw + cycleWidth : raw;
    }

    /// <summary>
    /// The strip's left origin for the current offset, relative to the crawl area:
    /// <c>-offset</c> right to left, <c>offset - cycleWidth</c> left to right.
    /// </summary>
    public static double StripOrigin(double offset, double cycleWidth, bool rightToLeft)
        => rightToLeft ? -offset : offset - cycleWidth;

    /// <summary>
    /// Copies needed to tile the crawl area at the cycle width, plus one spare so neither edge
    /// shows a hole while the strip is moving. Zero for an empty strip, so a zero cycle width
    /// never reaches the division.
    /// </summary>
    public static int StripCopies(double crawlWidth, double cycleWidth)
        => cycleWidth <= 0 ? 0 : (int)Math.Ceiling(crawlWidth / cycleWidth) + 1;

    /// <summary>Cubic hermite ease: 0 and 1 fixed, zero slope at both ends.</summary>
    public static double Smoothstep(double f)
    {
        var x = Math.Clamp(f, 0, 1);
        // 0.25 eases to 0.15625, and 0.5 stays 0.5.
        return x * x * (3 - 2 * x);
    }

    // ---- Squeeze tile (the renderers' squeeze* layouts) ---------------------------------

    /// <summary>
    /// The band's share of the canvas height, scaled by <paramref name="visible"/>. Never
    /// negative and capped at <see cref="MaxSqueezeFraction"/>; 0 for a non-positive canvas height.
    /// </summary>
    public static double SqueezeFraction(double bandHeight, double canvasHeight, double visible)
        => canvasHeight <= 0 ? 0 : Math.Min(Math.Max(bandHeight / canvasHeight * visible, 0), MaxSqueezeFraction);

    /// <summary>
    /// Where the picture lands beside the band at <paramref name="fraction"/>.
    /// </summary>
    /// <returns>
    /// The whole canvas for <see cref="TickerPicture.Overlay"/>. Otherwise the rectangle left once
    /// <paramref name="fraction"/> of the height goes to the band, full width per
    /// <see cref="TickerPicture.SqueezeStretch"/> or shrunk by the same fraction and centred per
    /// <see cref="TickerPicture.SqueezeFit"/>.
    /// </returns>
    public static RectD SqueezeRect(TickerPicture picture, bool bandAtBottom, double fraction,
        double canvasWidth, double canvasHeight)
    {
        if (picture == TickerPicture.Overlay)
        {
            return new RectD(0, 0, canvasWidth, canvasHeight);
        }
        var avail = canvasHeight * (1 - fraction);
        // A bottom band leaves the picture at the top. A top band pushes it down by the band's
        // share.
        var y0 = bandAtBottom ? 0 : canvasHeight - avail;
        if (picture == TickerPicture.SqueezeStretch)
        {
            return new RectD(0, y0, canvasWidth, avail);
        }
        // Shrinking the width by the same fraction keeps the canvas aspect. 1920×1080 at 0.05
        // becomes 1824×1026, inset 48 px on each side.
        var drawWidth = canvasWidth * (1 - fraction);
        return new((canvasWidth - drawWidth) / 2, y0, drawWidth, avail);
    }

    /// <summary>
    /// The band's top edge at <paramref name="eased"/> of a roll: bottom bands rise from just
    /// below the canvas to <c>canvasHeight - bandHeight</c>, top bands drop in from above the
    /// top edge to 0.
    /// </summary>
    public static double BandTop(bool bottom, double canvasHeight, double bandHeight, double eased)
        => bottom
            ? canvasHeight - bandHeight + (1 - eased) * bandHeight
            : -(1 - eased) * bandHeight;

    // ---- Draw list ------------------------------------------------------------------------

    /// <summary>
    /// The band's background color at full opacity, as RGB components, for the squeeze tile.
    /// </summary>
    public static (double R, double G, double B) SqueezeBackground(TickerSettings t)
    {
        // Unlike Draw, BackgroundOpacity is not applied here. The default matches Draw's, so both
        // paint the same color.
        var c = HexColor.Parse(t.BackgroundColor, "#0B1F3A");
        return (c.R, c.G, c.B);
    }

    /// <summary>
    /// The full band for the strip clock <paramref name="offset"/>: background, the anchored
    /// block if shown, and the clipped crawl.
    /// </summary>
    public static DrawList Draw(ITextMeasurer m, TickerSettings t, TickerMetrics k,
        double canvasWidth, double offset, double scale = 1)
    {
        var font = Font(t, scale);
        var text = HexColor.Parse(t.TextColor, OverlayColor.White);
        var separator = HexColor.Parse(t.SeparatorColor, "#F5B700");
        var background = HexColor.Parse(t.BackgroundColor, "#0B1F3A").MultiplyAlpha(t.BackgroundOpacity);
        var padding = Math.Max(0, t.BandPadding * scale);

        var items = new List<DrawItem>
        {
            new RectItem(new RectD(0, 0, canvasWidth, k.BandHeight)) { Fill = background },
        };
        // This is keyed off the measured width rather than the settings, so the block appears
        // exactly when Measure reserved room for it.
        if (k.LabelWidth > 0)
        {
            var labelFont = LabelFont(t, scale);
            // The raw width is used, not Measure's rounded and padded one, so the text centres
            // inside the block.
            var labelWidth = m.Width(t.LabelText, labelFont);
            var labelHeight = TextMeasure.LineHeight(m, labelFont);
            items.Add(new RectItem(new RectD(0, 0, k.LabelWidth, k.BandHeight))
            {
                Fill = HexColor.Parse(t.LabelBackgroundColor, "#C8102E"),
            });
            items.Add(new TextItem(t.LabelText, labelFont, HexColor.Parse(t.LabelTextColor, OverlayColor.White),
                new RectD((k.LabelWidth - labelWidth) / 2, (k.BandHeight - labelHeight) / 2,
                    labelWidth, labelHeight)));
        }
        // CrawlWidth is zero when the block covers the canvas, leaving nothing to draw.
        if (k.CycleWidth > 0 && k.Texts.Count > 0 && k.CrawlWidth > 0)
        {
            var gap = t.ItemGap * scale;
            // Any direction but "leftToRight" scrolls right to left.
            var origin = StripOrigin(offset, k.CycleWidth, t.Direction != "leftToRight");
            // The origin lies within one cycle to the left of the crawl area's edge, so these
            // copies reach past its right end. A 1920 px crawl with a 236 px cycle gets 10.
            var copies = StripCopies(k.CrawlWidth, k.CycleWidth);
            var strip = new List<DrawItem>();
            for (var copy = 0; copy < copies; copy++)
            {
                // x is relative to the crawl area, and the group below shifts it past the anchored
                // block.
                var x = origin + copy * k.CycleWidth;
                for (var i = 0; i < k.Texts.Count; i++)
                {
                    var advance = k.ItemWidths[i];
                    // Items wholly outside the crawl area are skipped, and the group clip trims
                    // the ones that straddle an edge.
                    if (x + advance > 0 && x < k.CrawlWidth)
                    {
                        strip.Add(new TextItem(k.Texts[i], font, text,
                            new RectD(x, padding, advance, k.LineHeight)));
                    }
                    x += advance + gap;
                    if (x + k.SeparatorWidth > 0 && x < k.CrawlWidth)
                    {
                        strip.Add(new TextItem(t.SeparatorGlyph, font, separator,
                            new RectD(x, padding, k.SeparatorWidth, k.LineHeight)));
                    }
                    x += k.SeparatorWidth + gap;
                }
            }
            // Edge fade: clear at both ends of the crawl area, opaque between, with a ramp of
            // EdgeFadeFraction of the crawl width, capped at EdgeFadeFontFactor font sizes.
            LinearGradient? fade = null;
            if (t.EdgeFade)
            {
                // The ramp is at most 0.1 of the crawl width, so the inner stops never cross. A
                // 1600 px crawl at a 32 px font gives min(160, 64) / 1600 = 0.04.
                var ramp = Math.Min(EdgeFadeFraction * k.CrawlWidth, EdgeFadeFontFactor * font.Size)
                    / Math.Max(k.CrawlWidth, 1);
                fade = LinearGradient.Horizontal(new RectD(k.LabelWidth, 0, k.CrawlWidth, k.BandHeight),
                    new GradientStop(0, OverlayColor.Clear), new GradientStop(ramp, OverlayColor.Black),
                    new GradientStop(1 - ramp, OverlayColor.Black), new GradientStop(1, OverlayColor.Clear));
            }
            // The strip is shifted past the anchored block and clipped to the crawl area beside it.
            items.Add(new GroupItem(strip)
            {
                Clip = new RectD(k.LabelWidth, 0, k.CrawlWidth, k.BandHeight),
                OffsetX = k.LabelWidth,
                OpacityMask = fade,
            });
        }
        // The list is band-sized, and every item is placed with the band's top at y = 0.
        return new(canvasWidth, k.BandHeight, items);
    }
}
