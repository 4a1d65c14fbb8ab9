using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// A measured, not-yet-placed chunk of decoration. Layout happens in
/// two passes: each renderer composes Frags (a word sized at its font,
/// a card sized to its copy, all children of whichever subtree they
/// live in) so the container can anchor and justify them before a
/// pixel is drawn.
/// </summary>
public sealed class Frag(double w, double h, Frag.EmitFn emit)
{
    /// <summary>
    /// x and y are the slot's origin. w and h are the allotted slot, which can be larger than the
    /// measured W and H when a stack stretches a child.
    /// </summary>
    public delegate IEnumerable<DrawItem> EmitFn(double x, double y, double w, double h);

    public double W { get; } = w;
    public double H { get; } = h;

    public EmitFn Emit { get; } = emit;

    /// <summary>Emit at the frag's own size, collected into a fresh
    /// list.</summary>
    public List<DrawItem> EmitAt(double x, double y) => Emit(x, y, W, H).ToList();

    public static readonly Frag Nothing = new(0, 0, static (_, _, _, _) => []);

    public static Frag Spacer(double w, double h) => new(w, h, static (_, _, _, _) => []);

    public static Frag Text(ITextMeasurer m, string text, FontSpec font, OverlayColor color,
        double tracking = 0, ShadowSpec shadow = null, TextAlign align = TextAlign.Leading,
        OverlayColor? highlight = null, bool reveal = false)
    {
        var w = TextMeasure.Width(m, text, font, tracking);
        var h = TextMeasure.LineHeight(m, font);
        // The box is never narrower than the measured width, so a tight slot cannot squeeze the
        // text.
        return new Frag(w, h, (x, y, aw, _) => new[]
        {
            new TextItem(text, font, color, new RectD(x, y, Math.Max(aw, w), h))
            {
                Align = align, Tracking = tracking, Shadow = shadow, Highlight = highlight,
                Reveal = reveal,
            },
        });
    }

    /// <summary>
    /// Rect and Image ignore the allotted size and always draw at their measured size.
    /// </summary>
    public static Frag Rect(double w, double h, OverlayColor color, CornerRadii radii = default)
        => new(w, h, (x, y, _, _) => new[] { new RectItem(new RectD(x, y, w, h)) { Fill = color, Radii = radii } });

    public static Frag Image(string source, double w, double h, ImageFit fit)
        => new(w, h, (x, y, _, _) => new[] { new ImageItem(source, new RectD(x, y, w, h)) { Fit = fit } });

    public enum Cross { Start, Center, End }

    public static Frag VStack(double spacing, Cross align, params Frag[] children)
    {
        // Null children are dropped. With none left, the result is the shared Nothing: 0×0,
        // emitting nothing.
        var kids = children.Where(c => c is not null).Cast<Frag>().ToList();
        if (kids.Count == 0) return Nothing;
        var w = kids.Max(k => k.W);
        // Spacing falls only between children. For example, heights 10 and 20 with spacing 4 give
        // 34.
        var h = kids.Sum(k => k.H) + spacing * (kids.Count - 1);
        return new Frag(w, h, (x, y, aw, ah) =>
        {
            var items = new List<DrawItem>();
            var cy = y;
            foreach (var k in kids)
            {
                var dx = align switch { Cross.Center => x + (aw - k.W) / 2, Cross.End => x + aw - k.W, _ => x };
                // Start children get at least the slot width, so leading text spans the column.
                // Center and End children keep their own width and are offset within aw.
                items.AddRange(k.Emit(dx, cy, align == Cross.Start ? Math.Max(k.W, aw) : k.W, k.H));
                cy += k.H + spacing;
            }
            return items;
        });
    }

    public static Frag HStack(double spacing, Cross align, params Frag[] children)
    {
        var kids = children.Where(c => c is not null).Cast<Frag>().ToList();
        if (kids.Count == 0) return Nothing;
        var w = kids.Sum(k => k.W) + spacing * (kids.Count - 1);
        var h = kids.Max(k => k.H);
        return new Frag(w, h, (x, y, aw, ah) =>
        {
            var items = new List<DrawItem>();
            var cx = x;
            foreach (var k in kids)
            {
                var dy = align switch { Cross.Center => y + (ah - k.H) / 2, Cross.End => y + ah - k.H, _ => y };
                // Children always receive their own measured size; alignment only moves them
                // vertically within ah.
                items.AddRange(k.Emit(cx, dy, k.W, align == Cross.Start ? k.H : k.H));
                cx += k.W + spacing;
            }
            return items;
        });
    }

    public Frag Pad(double horizontal, double vertical) => Pad(horizontal, vertical, horizontal, vertical);

    public Frag Pad(double left, double top, double right, double bottom)
    {
        var inner = this;
        // Pad(8, 4) on a 100×20 frag gives 116×28, and the child's slot shrinks by the same
        // amounts.
        return new Frag(W + left + right, H + top + bottom,
            (x, y, aw, ah) => inner.Emit(x + left, y + top, aw - left - right, ah - top - bottom));
    }

    public Frag Behind(Func<RectD, IEnumerable<DrawItem>> back)
    {
        var inner = this;
        // The back items come first in the list, so they sit beneath the content.
        return new Frag(W, H, (x, y, aw, ah) =>
            new List<DrawItem>(back(new RectD(x, y, aw, ah))) { }
                .Concat(inner.Emit(x, y, aw, ah)).ToList());
    }

    /// <summary>Everything else already down, then <paramref name="front"/>
    /// on top: dim scrims over an image.</summary>
    public Frag InFront(Func<RectD, IEnumerable<DrawItem>> front)
    {
        var inner = this;
        return new Frag(W, H, (x, y, aw, ah) =>
            new List<DrawItem>(inner.Emit(x, y, aw, ah)).Concat(front(new RectD(x, y, aw, ah))).ToList());
    }

    /// <summary>Clip to a rounded window.</summary>
    public Frag Clipped(Func<RectD, CornerRadii> radii)
    {
        var inner = this;
        return new Frag(W, H, (x, y, aw, ah) =>
        {
            var clip = new RectD(x, y, aw, ah);
            // The clip is the allotted slot, and its radii are computed from that slot at emit
            // time.
            return new DrawItem[] { new GroupItem([.. inner.Emit(x, y, aw, ah)])
                { Clip = clip, ClipRadii = radii(clip) } };
        });
    }

    /// <summary>Guarantee a minimum slot so a reserved region survives a
    /// row whose other cells emit nothing (every reveal layer at rest).</summary>
    public Frag MinSize(double minW, double minH, bool center = false)
    {
        var inner = this;
        var w = Math.Max(W, minW);
        var h = Math.Max(H, minH);
        return new Frag(w, h, (x, y, aw, ah) =>
            center ? inner.Emit(x + (aw - inner.W) / 2, y + (ah - inner.H) / 2, inner.W, inner.H)
                   : inner.Emit(x, y, aw, ah));
    }

    public Frag Offset(double dx, double dy)
    {
        var inner = this;
        // The measured size is unchanged, so siblings in a stack do not move.
        return new Frag(W, H, (x, y, aw, ah) => inner.Emit(x + dx, y + dy, aw, ah));
    }

    /// <summary>Reserve trailing space: the frag grows by the given
    /// width and height, but the children are emitted into the slot
    /// minus that space, so the extra stays an empty margin.</summary>
    public Frag WithTrailingSpace(double w, double h = 0) =>
        new(W + w, H + h, (x, y, aw, ah) => Emit(x, y, aw - w, ah - h));
}
