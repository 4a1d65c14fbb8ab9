namespace PelvaLia.Core.Overlays;

/// <summary>Result of fitting a run of text into a box.</summary>
public sealed record FittedText(
    FontSpec Font,
    IReadOnlyList<string> Lines,
    double Width,
    double Height,
    double LineHeight,
    bool Fits)
{
    /// <summary>No lines, no ink.</summary>
    public static readonly FittedText Empty = new(new FontSpec(null, 1, 400), [], 0, 0, 0, true);
}

/// <summary>
/// Pure text layout: word wrap and autoscale, driven entirely by
/// <see cref="ITextMeasurer.Width"/> and <see cref="TextMeasure.LineHeight"/>.
/// <para>
/// <c>maxLines</c> of 0 or less means unlimited.
/// </para>
/// <para>
/// Everything is deterministic and side-effect free; the only input beyond the arguments is
/// the supplied <see cref="ITextMeasurer"/>.
/// </para>
/// </summary>
public static class TextFit
{
    /// <summary>
    /// Greedy word wrap. Existing <c>\n</c> are honoured; each resulting paragraph is wrapped
    /// word by word, breaking a line before the word that would overflow it. Widths are compared
    /// with no epsilon on purpose: a line that exactly fits breaks rather than overhanging.
    /// </summary>
    /// <param name="maxWidth">Wrap width in pixels. A single word wider than this keeps its own line, overhanging it.</param>
    public static List<string> Wrap(ITextMeasurer m, string text, FontSpec font, double maxWidth, double tracking = 0)
    {
        var lines = new List<string>();
        // Windows line ends become one break, and a lone \r stays inside the paragraph text. A
        // trailing \n yields a final empty paragraph, so the result ends with a blank line.
        foreach (var paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // Runs of spaces collapse to one, and leading or trailing spaces vanish. Only the
            // space character separates words.
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                // A blank line keeps its slot.
                lines.Add("");
                continue;
            }
            // The first word goes down unmeasured, which is why a word wider than the box keeps
            // its own line.
            var line = words[0];
            for (var i = 1; i < words.Length; i++)
            {
                var candidate = line + " " + words[i];
                // The whole candidate line is measured, not the word alone.
                if (TextMeasure.Width(m, candidate, font, tracking) <= maxWidth)
                {
                    line = candidate;
                }
                else
                {
                    lines.Add(line);
                    line = words[i];
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Width of the widest single word, splitting on spaces and line breaks.</summary>
    public static double LongestWord(ITextMeasurer m, string text, FontSpec font, double tracking = 0)
    {
        var widest = 0.0;
        // Unlike Wrap, this also splits on a lone \r, so no measured word contains a line break.
        foreach (var word in text.Split([' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            widest = Math.Max(widest, TextMeasure.Width(m, word, font, tracking));
        }
        return widest;
    }

    /// <summary>Widest line of an already-wrapped run. The width a "fits" check bounds, not the wrap width.</summary>
    public static double WidestLine(ITextMeasurer m, IEnumerable<string> lines, FontSpec font, double tracking = 0)
        => lines.Select(l => TextMeasure.Width(m, l, font, tracking)).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Fit <paramref name="text"/> into a box, trading size before lines.
    /// <para>
    /// The requested size is tried first. If it overflows, the sizes between the floor and the
    /// requested size are bisected for the largest one that fits, assuming that a size which fits
    /// stays fitting at any smaller size.
    /// </para>
    /// </summary>
    /// <param name="maxWidth">Width budget for wrapping and for the fit check.</param>
    /// <param name="maxHeight">Height budget. A value of zero or less, or a non-finite one, skips the height check.</param>
    /// <param name="maxLines">Line cap. 0 and negative mean unlimited.</param>
    /// <param name="minScale">Floor as a fraction of the requested size, clamped to 0.01..1. <see cref="FittedText.Fits"/> is <c>false</c> when even this size overflows.</param>
    /// <param name="lineSpacingFactor">Extra line gap, as a factor of the font size.</param>
    public static FittedText Fit(ITextMeasurer m, string text, FontSpec font,
        double maxWidth, double maxHeight, int maxLines, double minScale,
        double lineSpacingFactor = 0, double tracking = 0)
    {
        // Nothing to lay out, so this counts as fitting and carries the requested font.
        if (string.IsNullOrEmpty(text) || maxWidth <= 0)
        {
            return FittedText.Empty with { Font = font };
        }
        // Suppress the height bound when the caller sent a non-finite or non-positive height.
        // A NaN bound would make every `<=` return false, so layout would "fit" nothing no matter how small.
        var minSize = Math.Clamp(minScale, 0.01, 1) * font.Size;
        var limitedHeight = maxHeight > 0 && double.IsFinite(maxHeight);

        FittedText Layout(double size)
        {
            var sized = font.At(size);
            var lines = Wrap(m, text, sized, maxWidth, tracking);
            var lineHeight = TextMeasure.LineHeight(m, sized);
            var gap = lineSpacingFactor * size;
            // n lines carry n - 1 gaps. Three 24 px lines with a 4 px gap give 72 + 8 = 80.
            var height = lines.Count * lineHeight + Math.Max(0, lines.Count - 1) * gap;
            var width = WidestLine(m, lines, sized, tracking);
            // The 0.01 px slack lets summed floating-point widths and heights that land a hair
            // over the budget still count as fitting.
            var fits = width <= maxWidth + 0.01
                && (maxLines <= 0 || lines.Count <= maxLines)
                && (!limitedHeight || height <= maxHeight + 0.01);
            return new FittedText(sized, lines, width, height, lineHeight, fits);
        }

        var layout = Layout(font.Size);
        if (layout.Fits)
        {
            return layout;
        }
        var atMin = Layout(minSize);
        if (!atMin.Fits)
        {
            // Even the floor overflows. When the longest single word alone is wider than the box,
            // shrink below the floor to the size where that word just fits.
            if (layout.Width > 0
                && LongestWord(m, text, font.At(minSize), tracking) > maxWidth)
            {
                // Floor: half a pixel, so the search is bounded.
                var lo = 0.5;
                var hi = minSize;
                // 24 halvings shrink the bracket to about a millionth of a pixel. lo keeps the
                // largest size tried whose longest word fits, or 0.5 if none did.
                for (var i = 0; i < 24; i++)
                {
                    var mid = (lo + hi) / 2;
                    if (LongestWord(m, text, font.At(mid), tracking) <= maxWidth)
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid;
                    }
                }
                // Reported as not fitting, since the size is below the floor and the line count or
                // height may still overflow.
                return Layout(lo) with { Fits = false };
            }
            return atMin with { Fits = false };
        }
        var best = atMin;
        var lower = minSize;
        var upper = font.Size;
        // The search stops once the bracket is under 0.05 px, so 20..40 takes nine halvings. best
        // always holds a fitting layout, starting from the floor.
        for (var i = 0; i < 24 && upper - lower > 0.05; i++)
        {
            var mid = (lower + upper) / 2;
            var attempt = Layout(mid);
            if (attempt.Fits) { best = attempt; lower = mid; }
            else { upper = mid; }
        }
        return best;
    }

    /// <summary>
    /// Shrink <paramref name="font"/> so <paramref name="text"/> fits one line into
    /// <paramref name="maxWidth"/>. Returns the font unchanged when it already fits.
    /// </summary>
    /// <remarks>
    /// A single proportional pass: <c>size × (maxWidth / width)</c>, floored at
    /// <paramref name="minScale"/> and at 1 px. If the ratio was not floored and the string is
    /// still wider at the new size, one more proportional correction is applied.
    /// </remarks>
    public static FontSpec FitOneLine(ITextMeasurer m, string text, FontSpec font,
        double maxWidth, double minScale, double tracking = 0)
    {
        if (string.IsNullOrEmpty(text) || maxWidth <= 0)
        {
            return font;
        }
        var natural = TextMeasure.Width(m, text, font, tracking);
        if (natural <= maxWidth)
        {
            return font;
        }
        var ratio = maxWidth / natural;
        // Text at 40 px that is 500 px wide, in a 400 px box, gives a ratio of 0.8 and 32 px. With
        // minScale 0.9 it gives 36 px, which may overflow.
        var size = Math.Max(font.Size * Math.Max(ratio, minScale), 1);
        var sized = font.At(size);
        var width = TextMeasure.Width(m, text, sized, tracking);
        // The correction runs only when minScale did not floor the ratio. The 1 px floor can still
        // leave the result wider than the box.
        if (width > maxWidth && ratio >= minScale)
        {
            sized = font.At(Math.Max(size * maxWidth / width, 1));
        }
        return sized;
    }
}
