using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// Lays out lower-third blocks in each of their styles and places them in a box.
/// </summary>
public static class LowerThirdLayout
{
    public const double SpacerMinimum = 8;

    /// <summary>
    /// The font size a block is measured at before it is scaled to the requested size.
    /// </summary>
    public const double MeasureFontSize = 100;

    /// <returns>Whether <paramref name="s"/> shows the social handle.</returns>
    public static bool UsesSocial(LowerThirdStyle s)
        => s is LowerThirdStyle.LogoBadge or LowerThirdStyle.LogoStack or LowerThirdStyle.LogoCard
            or LowerThirdStyle.LogoInline;

    /// <returns>Whether <paramref name="s"/> shows the secondary line.</returns>
    public static bool UsesTitle(LowerThirdStyle s)
        => !(s is LowerThirdStyle.LogoBadge or LowerThirdStyle.LogoInline);

    /// <summary>
    /// The unscaled natural pixel size of the block as described, built at
    /// <paramref name="fontSize"/>.
    /// </summary>
    /// <returns>The block's natural pixel size.</returns>
    public static (double Width, double Height) Natural(ITextMeasurer m, LowerThirdContent c,
        double fontSize)
    {
        var built = Build(m, c, fontSize);
        return (built.Frag.W, built.Frag.H);
    }

    /// <summary>
    /// Places the block in <paramref name="box"/> at the requested font size, scaled down when it
    /// would not fit the box at that size.
    /// </summary>
    /// <returns>The placed block together with the font size and fit factor it was built at.</returns>
    public static LowerThirdPlacement Fit(ITextMeasurer m, LowerThirdContent c,
        double requestedFontSize, RectD box)
    {
        // Each block is measured once at 100 and divided down to a per-point size, which assumes
        // its size grows linearly with font size. For example, a natural width of 600 at size 100
        // gives 6 per point.
        var (natW, natH) = Natural(m, c, MeasureFontSize);
        var measuredW = natW / MeasureFontSize;
        var measuredH = natH / MeasureFontSize;

        var fontSize = requestedFontSize;
        var fit = 1.0;

        // A zero size on either side would divide by zero, so the block keeps the requested size
        // and a fit of 1.
        if (measuredW > 0 && measuredH > 0 && fontSize > 0 && box.Width > 0 && box.Height > 0)
        {
            // Taking the smaller of the two ratios makes the block fit on both axes. For example,
            // 6 per point at size 28 is 168 wide, so a 120-wide box gives 0.714 and a font size of
            // 20.
            var factor = Math.Min(box.Width / (measuredW * fontSize),
                                  box.Height / (measuredH * fontSize));

            // Only ever scale down — a block that already fits keeps its requested size.
            if (factor < 1)
            {
                fit = factor;
                fontSize = requestedFontSize * factor;
            }
        }

        // The fit factor is passed along so callers can tell how far the block was shrunk.
        return Place(m, c, fontSize, box, fit);
    }

    /// <returns>The block built at <paramref name="fontSize"/> and placed at the bottom of <paramref name="box"/>, together with the geometry it lays out at.</returns>
    public static LowerThirdPlacement Place(ITextMeasurer m, LowerThirdContent c, double fontSize,
        RectD box, double fitFactor = 1.0)
    {
        var built = Build(m, c, fontSize);
        var f = built.Frag;

        // A full-width style takes the box's whole width; a block pushed right sits against the
        // box's trailing edge.
        var w = built.FillsWidth ? box.Width : f.W;
        // Pushing right uses the block's own width, so the block ends exactly at the box's
        // trailing edge.
        var x = built.PushRight ? box.MaxX - f.W : box.X;
        // The block is bottom-aligned, so a block taller than the box starts above the box's top
        // edge.
        var y = box.MaxY - f.H;

        // Full-width styles draw across the box width, but the placement still reports the block's
        // own width.
        var items = f.Emit(x, y, w, f.H).ToList();
        return new LowerThirdPlacement(fontSize, fitFactor, f.W, f.H, items);
    }

    /// <returns>The font size the overlay renders at in <paramref name="box"/>, scaled against the lower-third reference box.</returns>
    public static double RenderedFontSize(Overlay o, RectD box, double scale = 1)
        => (o.FontSize ?? 28) * scale * Overlay.ContentScale(box, Overlay.LowerThirdReferenceBox);

    private static Built Build(ITextMeasurer m, LowerThirdContent c, double fs)
    {
        // The trailing space is a fixed amount and does not scale with the font size.
        Built Pushed(Frag g) => new Built(g.WithTrailingSpace(8, 0), FillsWidth: false, PushRight: false);

        var k = new Metrics(fs);
        // Bold raises each line by one weight step.
        var b = c.Bold;
        // The primary line uses weight 600, or 700 when bold. The secondary line is 0.75 of the
        // size, so size 40 gives 30, and uses weight 400, or 500 when bold.
        var primaryFont = new FontSpec(c.FontName, fs, b ? 700 : 600, c.Italic);
        var secondaryFont = new FontSpec(c.FontName, fs * 0.75, b ? 500 : 400, c.Italic);
        var text = c.Text;
        var accent = c.Accent;
        // This is false when the secondary text is empty or the style hides it, and every stack
        // below drops the secondary line in that case.
        var hasSecondary = c.Secondary.Length > 0 && UsesTitle(c.Style);

        // Tracking is given as a fraction of the font size, so it scales with the block.
        Frag Title(double trackFactor = 0) =>
            Frag.Text(m, c.Primary, primaryFont, text, trackFactor * fs, null, TextAlign.Leading, null, true);

        Frag? Second(double alpha = 0.8) =>
            Frag.Text(m, c.Secondary, secondaryFont, text.MultiplyAlpha(alpha), 0, null, TextAlign.Leading, null, true);

        Frag StackCol(Frag.Cross align = Frag.Cross.Start, double secondaryAlpha = 0.8) =>
            Frag.VStack(k.RowSpacing, align, Title(), hasSecondary ? Second(secondaryAlpha) : null);

        Frag? Logo()
        {
            if (c.LogoSource is not { Length: > 0 }) return null;
            return Frag.Image(c.LogoSource, k.LogoSide, k.LogoSide, ImageFit.Contain);
        }

        Frag? Social(double size, int weight, OverlayColor color)
        {
            if (c.Social is not { Length: > 0 }) return null;
            return Frag.Text(m, c.Social,
                new FontSpec(c.FontName, size, weight, c.Italic), color, 0, null, TextAlign.Leading, null, false);
        }

        IEnumerable<DrawItem> Background(RectD r, CornerRadii radii = default)
        {
            // An "image" or "video" style without a source falls back to the flat colour fill
            // below.
            if (c.BackgroundStyle is "image" or "video" && c.BackgroundSource is { Length: > 0 })
            {
                var group = new GroupItem(new[] { new ImageItem(c.BackgroundSource, r) { Fit = ImageFit.Fill } })
                {
                    Clip = r,
                    ClipRadii = radii
                };
                return new[] { (DrawItem)group };
            }
            return new[] { (DrawItem)new RectItem(r) { Fill = c.Background, Radii = radii } };
        }

        // The block's background behind the inner block, clipped to the given corners when there are any.
        Frag Wash(Frag inner, CornerRadii? clip = null) =>
            clip is CornerRadii cr
                ? inner.Behind(r => Background(r)).Clipped(_ => cr)
                : inner.Behind(r => Background(r));

        // A non-null source with any style other than "solidColor" goes to Background. Background
        // still draws a flat fill unless the style is "image" or "video" and the source is
        // non-empty, so the gradient appears only for solidColor or a null source.
        IEnumerable<DrawItem> ImageFillTopRight(RectD r)
        {
            if (c.BackgroundStyle != "solidColor" && c.BackgroundSource is not null)
                return Background(r);
            // The gradient runs from the full background colour to 70% alpha, layered over a solid
            // fill of the same colour.
            return new DrawItem[]
            {
                new RectItem(r) { Fill = c.Background },
                new RectItem(r)
                {
                    Gradient = LinearGradient.Horizontal(r,
                        new GradientStop(0, c.Background),
                        new GradientStop(1, c.Background.MultiplyAlpha(0.7)))
                }
            };
        }
        // This ignores the rectangle and always rounds with the full corner radius.
        CornerRadii Classic(RectD a) => CornerRadii.Uniform(k.Corner);

        // A 90% alpha flat fill is used whether or not a background image is set.
        IEnumerable<DrawItem> ScrimEdge(RectD r) =>
            new[] { (DrawItem)new RectItem(r) { Fill = c.Background.MultiplyAlpha(0.9) } };
        IEnumerable<DrawItem> InBackground(RectD r) => Background(r);

        switch (c.Style)
        {
            case LowerThirdStyle.Classic:
                return Pushed(Wash(StackCol().Pad(k.HPad, k.VPad)));

            case LowerThirdStyle.Modern:
            {
                var title = StackCol(Frag.Cross.Start, 0.8).Pad(k.HPad, k.VPad)
                    .Behind(ImageFillTopRight)
                    .Clipped(Classic);
                return Pushed(title);
            }

            case LowerThirdStyle.Minimal:
            {
                // The shadow is sized from the stroke metric, so it grows with the font size.
                var sh = new ShadowSpec(new OverlayColor(0, 0, 0, 0.6), k.Stroke, 0.5 * k.Stroke, 0.5 * k.Stroke);
                var block = Frag.VStack(k.RowSpacing, Frag.Cross.Start,
                    Frag.Text(m, c.Primary, primaryFont, text, 0, sh, TextAlign.Leading, null, true),
                    hasSecondary
                        ? Frag.Text(m, c.Secondary, secondaryFont, text.MultiplyAlpha(0.9), 0, sh, TextAlign.Leading, null, true)
                        : null);
                return Pushed(block.Pad(k.HPad, k.VPad));
            }

            case LowerThirdStyle.Banner:
            {
                var title = Wash(StackCol(Frag.Cross.Start, 0.8).Pad(k.HPad, k.VPad));
                // Place gives this style the full box width.
                return new Built(title, FillsWidth: true, PushRight: false);
            }

            case LowerThirdStyle.LeftAccent:
            {
                var title = Wash(StackCol().Pad(k.HPad, k.VPad));
                // The bar takes the washed block's height, so the two line up edge to edge.
                var hPt = title.H;
                var bar = new Frag(k.AccentBar, hPt, (x, y, _, _) =>
                    new[] { (DrawItem)new RectItem(new RectD(x, y, k.AccentBar, hPt)) { Fill = accent } });
                var block = Frag.HStack(0, Frag.Cross.Start, bar, title);
                return Pushed(block);
            }

            case LowerThirdStyle.Boxed:
            {
                var title = Wash(StackCol().Pad(k.HPad, k.VPad))
                    .InFront(r => new[] { (DrawItem)new RectItem(r)
                    {
                        StrokeColor = c.Accent,
                        StrokeWidth = k.Stroke,
                        Radii = CornerRadii.Uniform(k.Corner * 0.5)
                    }});
                return Pushed(title);
            }

            case LowerThirdStyle.SplitLine:
            {
                var ruleW = 2.5 * fs;
                // The rule is always at least 2 high. Its width of 2.5 × font size keeps it
                // proportional to the name.
                var ruleH = Math.Max(2, 0.1 * fs);
                var title = Frag.VStack(1.5 * k.RowSpacing, Frag.Cross.Start,
                    Title(),
                    hasSecondary ? Frag.Rect(ruleW, ruleH, c.Accent) : null,
                    hasSecondary ? Second() : null);
                return Pushed(Wash(title.Pad(k.HPad, k.VPad)));
            }

            case LowerThirdStyle.CornerTag:
            {
                // Right-aligned lines suit a block that sits against the trailing edge.
                var title = StackCol(Frag.Cross.End).Pad(0.8 * k.HPad, 0.8 * k.VPad);
                // Pushed against the box's trailing edge.
                return new Built(Wash(title, CornerRadii.Uniform(k.Corner * 0.5)).WithTrailingSpace(8, 8),
                    FillsWidth: false, PushRight: true);
            }

            case LowerThirdStyle.NewsStyle:
            {
                var side = 2 * fs;
                // First two characters of the name.
                var initials = c.Primary.Length >= 2
                    ? c.Primary.Substring(0, 2)
                    : c.Primary;

                // This ignores the content's font name and italic setting.
                var initialFont = new FontSpec(null, 0.8 * fs, 700);
                var initialBlock = new Frag(side, side, (x, y, w, h) =>
                {
                    // Uppercasing happens at draw time, so the square's size never depends on the
                    // initials.
                    var str = initials.ToUpperInvariant();
                    var lh = TextMeasure.LineHeight(m, initialFont);
                    var sw = m.Width(str, initialFont);
                    // The initials are centred in the square. For example, side 80 and text width
                    // 40 gives an inset of 20, and text wider than the square overflows on both
                    // sides.
                    return new DrawItem[]
                    {
                        new RectItem(new RectD(x, y, side, side)) { Fill = c.Accent },
                        new TextItem(str, initialFont, OverlayColor.White,
                            new RectD(x + (side - sw) / 2, y + (side - lh) / 2, sw, lh))
                    };
                });

                var title = Wash(StackCol().Pad(0.8 * k.HPad, k.VPad));
                return Pushed(Frag.HStack(0, Frag.Cross.Start, initialBlock, title));
            }

            case LowerThirdStyle.Elegant:
            {
                var ruleH = 2 * fs;
                // Absent when there is no supporting line.
                var social = hasSecondary
                    ? Frag.Text(m, c.Secondary.ToUpperInvariant(), secondaryFont, c.Accent,
                        0.1 * fs, null, TextAlign.Leading, null, false)
                    : null;
                var stackRow = Frag.HStack(0.8 * k.HPad, Frag.Cross.Center,
                    Rule(), Frag.VStack(k.RowSpacing, Frag.Cross.Start,
                        Title(trackFactor: 0.05), social), Rule()).Pad(k.HPad, k.VPad);
                // This is a local function, so the row above can call it before its declaration.
                Frag Rule() => Frag.Rect(k.Stroke, ruleH, c.Accent);
                var body = stackRow.Behind(ScrimEdge);
                // This checks for a null source only, so an empty source reaches Background and
                // gets the flat fill instead of the scrim.
                if (c.BackgroundStyle is "image" or "video" && c.BackgroundSource is not null)
                    body = stackRow.Behind(InBackground);
                return Pushed(body);
            }

            case LowerThirdStyle.LogoBadge:
            {
                var body = Frag.VStack(k.RowSpacing, Frag.Cross.Start,
                    Title(), Social(0.46 * fs, 500, c.Accent));
                var block = Frag.HStack(0.7 * k.HPad, Frag.Cross.Center, Logo(), body)
                    .Pad(k.HPad, k.VPad);
                return Pushed(Wash(block, CornerRadii.Uniform(k.Corner)));
            }

            case LowerThirdStyle.LogoBar:
            {
                var block = Wash(Frag.HStack(0.7 * k.HPad, Frag.Cross.Center, Logo(), StackCol())
                    .Pad(k.HPad, k.VPad));
                // As in LeftAccent, the bar matches the height of the block it sits beside.
                var hPt = block.H;
                var bar = new Frag(k.AccentBar, hPt, (x, y, _, _) =>
                    new[] { (DrawItem)new RectItem(new RectD(x, y, k.AccentBar, hPt)) { Fill = accent } });
                return Pushed(Frag.HStack(0, Frag.Cross.Start, bar, block));
            }

            case LowerThirdStyle.LogoStack:
            {
                var body = Frag.VStack(k.RowSpacing, Frag.Cross.Start,
                    Title(),
                    hasSecondary ? Second(0.85) : null,
                    Social(0.46 * fs, 500, c.Accent));
                var block = Frag.HStack(0.7 * k.HPad, Frag.Cross.Center, Logo(), body)
                    .Pad(k.HPad, k.VPad);
                return Pushed(Wash(block, CornerRadii.Uniform(k.Corner)));
            }

            case LowerThirdStyle.LogoCard:
            {
                // The social handle runs as a caption strip on an accent fill below the row.
                var body = Frag.VStack(k.RowSpacing, Frag.Cross.Start, Title(), hasSecondary ? Second(0.85) : null);
                var row = Frag.HStack(0.7 * k.HPad, Frag.Cross.Center, Logo(), body)
                    .Pad(k.HPad, k.VPad);
                Frag? caption = null;
                if (c.Social is { Length: > 0 })
                {
                    // The handle is white on an accent fill at 0.44 of the font size.
                    caption = Frag.Text(m, c.Social!,
                            new FontSpec(c.FontName, 0.44 * fs, 600, c.Italic),
                            OverlayColor.White, 0, null, TextAlign.Leading, null, false)
                        .Pad(k.HPad, 0.5 * k.VPad)
                        .Behind(r => new[] { (DrawItem)new RectItem(r) { Fill = accent } });
                }
                // Zero spacing makes the caption strip sit directly against the row.
                var content = Frag.VStack(0, Frag.Cross.Start, row, caption);
                // Clipping comes before the outline, so the stroke is drawn over the rounded edge
                // instead of being cut by it.
                return Pushed(Wash(content).Clipped(_ => CornerRadii.Uniform(k.Corner))
                    .InFront(r => new[] { (DrawItem)new RectItem(r)
                    {
                        StrokeColor = c.Accent.MultiplyAlpha(0.6),
                        StrokeWidth = 0.6 * k.Stroke,
                        Radii = CornerRadii.Uniform(k.Corner)
                    }}));
            }

            case LowerThirdStyle.LogoInline:
            {
                Frag? dot = null, social = null;
                if (c.Social is { Length: > 0 })
                {
                    // The separator uses the primary font so it matches the name's size.
                    dot = Frag.Text(m, "·", primaryFont, c.Accent, 0, null, TextAlign.Leading, null, false);
                    social = Frag.Text(m, c.Social!,
                        new FontSpec(c.FontName, 0.62 * fs, 500, c.Italic), c.Accent, 0, null, TextAlign.Leading, null, false);
                }
                var inline = Frag.HStack(0.5 * k.HPad, Frag.Cross.Center,
                    Logo(), Title(), dot, social).Pad(k.HPad, 0.7 * k.VPad);
                // A radius of half the height gives a pill shape. For example, a block 50 high
                // gets a radius of 25.
                return Pushed(Wash(inline)
                    .Clipped(r => CornerRadii.Uniform(r.Height / 2.0)));
            }

            default:
                // Unlisted styles lay out the same way as Classic.
                return Pushed(Wash(StackCol().Pad(k.HPad, k.VPad)));
        }
    }

    // ── Scaled metrics ──

    /// <summary>The style's paddings, radii, accent-bar width, stroke, row spacing and logo side, all derived from <paramref name="FontSize"/>.</summary>
    /// <param name="FontSize">The font size the block is built at, layout-space.</param>
    public readonly record struct Metrics(double FontSize)
    {
        public double HPad => 0.6 * FontSize;
        public double VPad => 0.32 * FontSize;
        public double Corner => 0.35 * FontSize;
        /// <summary>
        /// The floor keeps the bar visible at small sizes. For example, size 10 gives 1.6, which is
        /// raised to 2.
        /// </summary>
        public double AccentBar => Math.Max(2, 0.16 * FontSize);
        /// <summary>
        /// The floor keeps the stroke at least one pixel wide. For example, size 10 gives 0.8,
        /// which is raised to 1.
        /// </summary>
        public double Stroke => Math.Max(1, 0.08 * FontSize);
        public double RowSpacing => 0.12 * FontSize;
        public double LogoSide => 2.1 * FontSize;
    }

    /// <summary>
    /// What <see cref="Build"/> produces: the block, whether a full-width style's background fills
    /// the box's whole width, and whether the block is pushed against the trailing edge — both of
    /// which <see cref="Place"/> only needs once the block's own width is known.
    /// </summary>
    /// <param name="Frag">The built block.</param>
    /// <param name="FillsWidth">A full-width style whose background spans the box's width rather than the block's own.</param>
    /// <param name="PushRight">A block pushed flush against its box's trailing edge rather than placed at its leading edge.</param>
    private readonly record struct Built(Frag Frag, bool FillsWidth, bool PushRight);
}
