using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

public static class TextBlock
{
    public sealed record Options
    {
        public double MaxWidth { get; init; }
        public double MaxHeight { get; init; }
        public int MaxLines { get; init; } = 1;
        public double MinScale { get; init; } = 0.3;
        public double LineSpacing { get; init; }
        public double Tracking { get; init; }
        public TextAlign Align { get; init; } = TextAlign.Leading;
        public ShadowSpec? Shadow { get; init; }
        // Extra draw-only ink passes, topmost = first. The lower third feeds a rim glow,
        // a crisp-black cut stroke, and a room-tone drop (Overlay.DepthEffect) this way;
        // absent for every other caller, so the draw order is unchanged.
        public IReadOnlyList<ShadowSpec>? ExtraShadows { get; init; }
        public OverlayColor? OutlineColor { get; init; }
        public double OutlineWidth { get; init; }
        /// <summary>Fragment presentation width. Production layouts set this so the
        /// fragment occupies its laid rectangle when the line is narrower. Defaults OFF
        /// for every existing caller: production layouts opt in explicitly.</summary>
        public bool FillWidth { get; init; }
    }

    /// <summary>Resolves a text fragment: owns the fit, returns presentation.</summary>
    public static Frag Fit(ITextMeasurer m, string text, FontSpec font, OverlayColor color, Options o)
    {
        var fitted = TextFit.Fit(m, text, font, o.MaxWidth, o.MaxHeight,
                                 o.MaxLines, o.MinScale, o.LineSpacing, o.Tracking);

        return From(m, fitted, color, o);
    }

    /// <summary>Presents an already-resolved payload under the fragment contract.</summary>
    public static Frag From(ITextMeasurer m, FittedText fitted, OverlayColor color, Options o)
    {
        // No laid lines means no fragment at all, not an empty box.
        if (fitted.Lines.Count == 0) return Frag.Nothing;

        // Extents honour the text's own width — UNLESS the laid fragment fills (a
        // producer whose rectangle was column-ruled: lower-third stanzas, slate kickers).
        // Never widened for a counter-centered head: a wider advertised rectangle can steer
        // the parent row's Start tail-fit into filing the tie instead of the name.
        double w = o.FillWidth ? o.MaxWidth : fitted.Width;
        // The gap scales with the fitted font: spacing 0.2 at a fitted size of 40 gives 8 between
        // lines.
        double gap = o.LineSpacing * fitted.Font.Size;
        double h = fitted.Height;

        // Alignment uses the width the parent allocates, not w, so a centred line centres in
        // whatever the parent gives it.
        return new Frag(w, h, (x, y, allocW, _) =>
        {
            var items = new List<DrawItem>(fitted.Lines.Count);
            double lineY = y;
            foreach (var line in fitted.Lines)
            {
                // Each line is measured on its own, so a short last line aligns independently of
                // the longest one.
                double lw = TextMeasure.Width(m, line, fitted.Font, o.Tracking);
                double lx = o.Align switch
                {
                    TextAlign.Center => x + (allocW - lw) / 2,
                    TextAlign.Trailing => x + allocW - lw,
                    _ => x,
                };
                items.Add(new TextItem(line, fitted.Font, color,
                    new RectD(lx, lineY, lw + 1, fitted.LineHeight))
                {
                    Tracking = o.Tracking, Shadow = o.Shadow, ExtraShadows = o.ExtraShadows,
                    OutlineColor = o.OutlineColor, OutlineWidth = o.OutlineWidth,
                });
                // The gap is also added after the last line, but h comes from fitted.Height, so it
                // never grows the fragment.
                lineY += fitted.LineHeight + gap;
            }
            return items;
        });
    }
}
