using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// The BLACK FRAME's geometry. A scripture <see cref="ScriptureRenderer"/> build is
/// full-canvas by design — <see cref="ScriptureRenderer.Reference(double,double,double)"/>'s
/// own doc names the constraint exactly: release it and a single verse hugs its own
/// ink instead of a fixed caption box. So the canvas has to be reflowed to what the
/// build actually draws, AFTER it is built — geometry only; the renderer owns every
/// fit decision, this re-asks nothing. Unmeasurable (a bare measurer) → null → the
/// caller keeps the full canvas.
/// </summary>
public static class ScriptureVisibleBounds
{
    /// <summary>Ink below this alpha is treated as invisible — a measured frame must be
    /// real ink, not the softest long-shadow haze.</summary>
    public const double AlphaThreshold = 24.0 / 255.0;

    public static RectD? Measure(DrawList list, ITextMeasurer measurer)
    {
        RectD? box = null;
        // Starts fully opaque, unshifted and unclipped. If nothing clears the threshold, the box
        // stays null and the caller keeps the full canvas.
        Walk(list.Items, 1, 0, 0, null, measurer, ref box);
        return box;
    }

    static void Add(ref RectD? box, RectD r, RectD? clip, double dx, double dy)
    {
        // Shift before clipping, because clip rects arrive already moved by the same accumulated
        // offset.
        r = new RectD(r.X + dx, r.Y + dy, r.Width, r.Height);
        if (clip is RectD c) r = r.Intersection(c);
        // A rect wholly outside the clip adds nothing to the box.
        if (r.IsEmpty) return;
        box = box is RectD b ? Union(b, r) : r;
    }

    static RectD Union(RectD a, RectD b)
    {
        // Example: (0,0,10,10) joined with (5,5,10,10) gives (0,0,15,15).
        double x = Math.Min(a.MinX, b.MinX), y = Math.Min(a.MinY, b.MinY);
        return new RectD(x, y,
            Math.Max(a.MaxX, b.MaxX) - x, Math.Max(a.MaxY, b.MaxY) - y);
    }

    static void Walk(IReadOnlyList<DrawItem> items, double opacity, double dx, double dy,
        RectD? clip, ITextMeasurer m, ref RectD? box)
    {
        foreach (var item in items)
        {
            switch (item)
            {
                case RectItem rect:
                    // A gradient counts by its most opaque stop. With no fill and no gradient the
                    // value is 0, so only the stroke can qualify.
                    double fillA = rect.Gradient is { } g ? g.Stops.Max(s => s.Color.A) : rect.Fill?.A ?? 0;
                    // The stroke is only tried when the fill fails. It is centred on the edge, so
                    // width 2 grows the rect by 1 per side.
                    if (fillA * (opacity * rect.Opacity) > AlphaThreshold) Add(ref box, rect.Rect, clip, dx, dy);
                    else if (rect.StrokeColor is { } s && rect.StrokeWidth > 0
                        && s.A * (opacity * rect.Opacity) > AlphaThreshold)
                        Add(ref box, new RectD(
                            rect.Rect.X - rect.StrokeWidth / 2, rect.Rect.Y - rect.StrokeWidth / 2,
                            rect.Rect.Width + rect.StrokeWidth, rect.Rect.Height + rect.StrokeWidth), clip, dx, dy);
                    break;

                case TextItem text:
                    // Opacity multiplies in. A 0.5 alpha colour under 0.15 opacity gives 0.075,
                    // which is below 24/255, so it is skipped.
                    if (text.Text.Length == 0 || text.Color.A * opacity * text.Opacity <= AlphaThreshold) break;
                    // The painter CENTERS/trails the laid width inside the laid box (Painter.cs).
                    double tw = Math.Min(text.Box.Width, TextMeasure.Width(m, text.Text, text.Font, text.Tracking));
                    double ox = text.Align switch
                    {
                        TextAlign.Center => text.Box.X + (text.Box.Width - tw) / 2,
                        TextAlign.Trailing => text.Box.MaxX - tw,
                        _ => text.Box.X,
                    };
                    // Example: a centred 400-wide box at X 100 holding 200 of text gives a rect at
                    // X 200 that is 200 wide.
                    Add(ref box, new RectD(ox, text.Box.Y, tw, text.Box.Height), clip, dx, dy);
                    break;

                case ImageItem img:
                    // Images count by opacity only, and their whole Dest is taken as ink.
                    if (opacity * img.Opacity > AlphaThreshold) Add(ref box, img.Dest, clip, dx, dy);
                    break;

                case GroupItem group:
                    // A group clip is local, so it is shifted by the offset and intersected with
                    // any outer clip. Nesting can only narrow it.
                    RectD? inner = group.Clip is { } cr
                        ? (clip is RectD c0 ? c0.Intersection(new RectD(cr.X + dx, cr.Y + dy, cr.Width, cr.Height))
                                            : new RectD(cr.X + dx, cr.Y + dy, cr.Width, cr.Height))
                        : clip;
                    Walk(group.Children, opacity * group.Opacity, dx + group.OffsetX, dy + group.OffsetY,
                        inner, m, ref box);
                    break;
            }
        }
    }
}
