using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

/// <summary>The timing knobs of the reveal, bundled so no caller hauls
/// three doubles around. Off is the rest value: under it every curve
/// resolves to 1, and the renderers' IsOff check puts back the items
/// they were handed untouched—no walk, no rebuild, no measuring.</summary>
public sealed record GlyphRevealTiming(
    double Stagger = 0.028,
    double Duration = 0.22,
    double Budget = 0.6)
{
    public static readonly GlyphRevealTiming Default = new();

    /// <summary>Every value 0, the reduced-motion value: caption reveals
    /// settle on their first frame.</summary>
    public static readonly GlyphRevealTiming Off = new(0, 0, 0);

    /// <summary>
    /// Budget is not consulted. A zero Stagger with a positive Duration still animates, with every
    /// element fading in together.
    /// </summary>
    public bool IsOff => Stagger <= 0 && Duration <= 0;
}

/// <summary>Letter-by-letter highlight entrance shared by the emoji and
/// caption renderers — one curve, one stagger, one fade, so the two
/// never drift apart in feel.</summary>
public static class GlyphReveal
{
    /// <summary>Element <paramref name="index"/>'s progress at
    /// <paramref name="elapsed"/>: 0 until its stagger turn arrives,
    /// then a duration-long ramp to 1.</summary>
    public static double Progress(int index, double elapsed, double stagger, double duration)
    {
        var begin = index * stagger;
        if (elapsed < begin) return 0;
        // A zero duration makes an element jump from 0 to 1 at its turn. With the defaults, index
        // 3 begins at 0.084 s and is at 0.5 by 0.194 s.
        return duration <= 0 ? 1 : Math.Min(1, (elapsed - begin) / duration);
    }

    /// <summary>When every one of <paramref name="count"/> elements is
    /// fully revealed: the last begins count-1 staggers in, then takes
    /// one duration.</summary>
    public static double Total(int count, double stagger, double duration) =>
        Math.Max(0, count - 1) * stagger + duration;

    /// <summary>Whether the reveal has finished by
    /// <paramref name="elapsed"/>: every element fully risen, nothing
    /// left mid-stagger or mid-fade.</summary>
    public static bool IsComplete(int count, double elapsed, double stagger, double duration) =>
        elapsed >= Total(count, stagger, duration);

    /// <summary>The per-element stagger that shortens a reveal to fit a
    /// time <paramref name="budget"/>: one element now lands every
    /// this many seconds. Shortening it squeezes the stagger TERM only
    /// — each element's own fade is left alone. Budget of zero, one
    /// or fewer elements: the authored stagger untouched — the budget
    /// only ever shortens.</summary>
    public static double FittedStagger(int count, double stagger, double duration, double budget)
    {
        // With one element or none, the stagger adds nothing to the total, so there is nothing to
        // fit.
        if (budget <= 0 || count <= 1) return stagger;
        // For 20 elements at the defaults, (0.6 − 0.22) / 19 = 0.02, which is below 0.028, and the
        // total becomes 19 × 0.02 + 0.22 = 0.6. When the duration alone meets the budget, the
        // stagger is 0 and the total is the duration, which may exceed the budget.
        var fit = (budget - duration) / (count - 1);
        // No stagger room at all (the duration alone spends the budget):
        // every element lands together.
        return fit <= 0 ? 0 : Math.Min(stagger, fit);
    }

    /// <summary>The rise/fade ease both renderers share, so one element's
    /// motion never differs between renderers. Cubic ease-out.</summary>
    public static double Eased(double p) => 1 - Math.Pow(1 - p, 3);

    /// <summary>Fade over the whole <paramref name="p"/> ramp—the
    /// clipped-element contract: "every glyph fades in over the duration".
    /// Same curve as the rise, so the strokes sharpen as they land.</summary>
    public static double Alpha(double p) => Eased(p);

    /// <summary>The rise both renderers share: a short drift up under the
    /// fade (no overshoot) as the stencil develops into the stroke.</summary>
    public static double Rise(double p, double lineHeight) =>
        (1 - Eased(p)) * 0.3 * lineHeight;

    /// <summary>Total reveal time for lines of
    /// <paramref name="lineLengths"/> elements each, every line's stagger
    /// fitted to <paramref name="t"/>'s budget then run back to back
    /// on one clock—the single place that sum is computed, so the
    /// renderers and a snapshot gate can never disagree on how long a
    /// caption takes.</summary>
    public static double TotalFor(IReadOnlyList<int> lineLengths, GlyphRevealTiming t)
    {
        var sum = 0.0;
        foreach (var n in lineLengths)
            sum += Total(n, FittedStagger(n, t.Stagger, t.Duration, t.Budget), t.Duration);
        return sum;
    }

    /// <summary>Reveal every item through its <see cref="TextItem.Reveal"/>
    /// flag each element settling one stagger after the last, a carrier
    /// rising into place as its letters form. Items without the flag pass
    /// through untouched; an elapsed past a carrier's total passes it
    /// through untouched too.</summary>
    public static IReadOnlyList<DrawItem> Apply(IReadOnlyList<DrawItem> items, ITextMeasurer m,
        double elapsed, GlyphRevealTiming timing)
    {
        // At rest (the Off value: reduced motion, or the caller's timing
        // turned off) every progress curve resolves to 1 — each Reveal
        // flag would pass through as itself. Hand the authored items back
        // instead of rebuilding every TextItem across every groups tree per
        // frame to reproduce them record-equal.
        if (timing.IsOff) return items;
        // Reveal-flagged items run back to back on one clock: each starts
        // its clock after the ones before it have finished.
        var lineOffset = 0.0;
        // lineOffset is shared across the recursion. Captions take their turns depth-first in list
        // order, including those nested inside groups.
        IReadOnlyList<DrawItem> Walk(IReadOnlyList<DrawItem> list)
        {
            var output = new List<DrawItem>(list.Count);
            foreach (var item in list)
            switch (item)
            {
                case GroupItem g:
                    output.Add(g with { Children = Walk(g.Children) });
                    break;
                case TextItem { Reveal: true, Text.Length: > 0 } t:
                    int n = t.Text.Length;
                    var stagger = FittedStagger(n, timing.Stagger, timing.Duration, timing.Budget);
                    var total = Total(n, stagger, timing.Duration);
                    var localElapsed = elapsed - lineOffset;
                    // The offset advances before the early exits, so a caption that is skipped or
                    // already finished still holds its place on the clock.
                    lineOffset += total;
                    // A caption whose turn hasn't come is left out; one
                    // whose run is over passes through untouched.
                    if (localElapsed >= total) { output.Add(t); break; }
                    // A caption whose turn has not come emits nothing at all this frame.
                    if (localElapsed < 0) break;
                    var lineHeight = TextMeasure.LineHeight(m, t.Font);
                    // Prefix widths place each glyph in the authored layout.
                    var baseX = t.Box.X;
                    if (t.Align != TextAlign.Leading)
                    {
                        var whole = TextMeasure.Width(m, t.Text, t.Font, t.Tracking);
                        // Per-glyph boxes are leading-aligned, so the start of a centred or
                        // trailing line is computed once from the whole-line width.
                        baseX = t.Align == TextAlign.Center
                            ? t.Box.X + (t.Box.Width - whole) / 2
                            : t.Box.MaxX - whole;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        var p = Progress(i, localElapsed, stagger, timing.Duration);
                        // Spaces emit nothing but keep their index. They still use a stagger slot
                        // and still count in the prefix width.
                        if (p <= 0 || t.Text[i] == ' ') continue;
                        // Each position is measured on the whole prefix, so a glyph lands where it
                        // sits in the measured line rather than at a sum of single widths.
                        var x = baseX + (i == 0 ? 0 : TextMeasure.Width(
                            m, t.Text[..i], t.Font, t.Tracking));
                        // Pitch = one character's own width plus tracking,
                        // so tracking gaps stay authored; the pad keeps a
                        // wide glyph's ink from being cut off.
                        var pitch = TextMeasure.Width(m, t.Text[i].ToString(), t.Font, t.Tracking);
                        // Align becomes Leading because x is already final. Opacity scales the
                        // authored value. With a 20-unit line at p = 0.5, alpha is 0.875 and the
                        // rise is 0.125 × 0.3 × 20 = 0.75.
                        output.Add(t with
                        {
                            Text = t.Text[i].ToString(),
                            Box = new RectD(x, t.Box.Y + Rise(p, lineHeight), pitch + 1, t.Box.Height),
                            Align = TextAlign.Leading,
                            Opacity = t.Opacity * Alpha(p),
                            Reveal = false,
                        });
                    }
                    break;
                default:
                    output.Add(item);
                    break;
            }
            return output;
        }
        return Walk(items);
    }

}
