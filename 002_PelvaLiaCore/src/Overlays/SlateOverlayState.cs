using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// The CLAPPERBOARD's render contract: what the state-driven overlay draws, independent
/// of how it got there. The macOS window builds this from the cam's effective account +
/// clock + the one-click phase; the build stays pure (PRODUCT.md "no window import").
///
/// The BLACK FRAME IS THE GEOMETRY. A DrawList has one canvas, so the slate draws only
/// the boxed caption at its natural size — the painter centers the canvas on the display,
/// which IS the bottom-center placement — and the window
/// (<see cref="PelvaLia.Core.Compositing.SlateCaptionController"/>) resizes and
/// re-seats the panel to the frame's exact rect. No cropping, no replay.
/// </summary>
public sealed record SlateOverlayState(
    string Production,
    string Headline,
    string Note,
    SlatePhase Phase)
{
    /// <summary>SCENE A7B · TAKE 4 — or "TAKE 4" when no scene; the operator writes
    /// either. The scene is UPPERCASED: it is a SLATE — the one surface that yells —
    /// while TITLE and emphasis keep their own case (standard case stays sacred).</summary>
    public static string HeadlineFor(string scene, int take)
        => string.IsNullOrWhiteSpace(scene) ? $"TAKE {take}" : $"SCENE {scene.Trim().ToUpperInvariant()} · TAKE {take}";
}

/// <summary>Builds the slate's flat boxed caption — one frame, black, callsign above
/// HEADLINE with the optional NOTE below, on a striped clapper bar that opens and closes
/// around 0° (the hinge at the bar's left end). The box is the geometry: it draws at its
/// natural size and the painter centers it on whatever canvas the window sized to it.
/// This is the one place clapperboard visual policy lives (PRODUCT.md).</summary>
public static class SlateLayout
{
    static readonly string Mono = "Menlo";

    public const int Stripes = 10;
    public const double ClapperHeight = 26;
    public const double ClapperRaise = 6;
    public const double ClapperOpenDegrees = -7;

    public static DrawList Build(
        ITextMeasurer m, SlateOverlayState s, double width, double height, double scale)
    {
        // Every slate font is Menlo with its size multiplied by scale, so the sizes below are at
        // scale 1.
        FontSpec F(double size, int weight)
            => new(Mono, size * scale, weight, false, false, true);

        // Hidden still returns a canvas of the requested size, just with nothing on it.
        if (s.Phase == SlatePhase.Hidden)
            return new DrawList(width, height, Array.Empty<DrawItem>());

        OverlayColor ink = OverlayColor.White;
        var captionFrags = new List<Frag>();

        // PROD — the bar's plate code, small mono above the headline ("wintergarden").
        if (s.Production.Length > 0)
            captionFrags.Add(Frag.Text(m, s.Production.ToUpperInvariant(), F(ClapperHeight, 600),
                ink.WithAlpha(0.75), 0, null, TextAlign.Leading, null, false));

        // The headline is always added, so the caption stack is never empty even with no
        // production and no note.
        captionFrags.Add(Frag.Text(m, s.Headline, F(64, 800), ink, 0, null, TextAlign.Leading, null, false));

        // NOTE — operator-entered, ONLY when present (never an auto filename).
        if (s.Note.Length > 0)
            captionFrags.Add(Frag.Text(m, s.Note, F(22, 400), ink.WithAlpha(0.7),
                0, null, TextAlign.Leading, null, false));

        var caption = Frag.VStack(10 * scale, Frag.Cross.Start, captionFrags.ToArray());

        // Pads are per side. At scale 1, a 400-wide caption gives a 488-wide frame.
        double pad = 44 * scale, captionPadY = 30 * scale;
        double capW = caption.W, barH = ClapperHeight * scale;
        // The sticks + gap sit below the caption.
        var framed = Frag.VStack(10 * scale, Frag.Cross.Start,
            caption,
            Frag.Spacer(capW, barH + 6 * scale)
        ).Pad(pad, captionPadY);           // PER-SIDE: the 44px text gutter

        // The frame is centred on the canvas. Once the window sizes the canvas to the frame, this
        // comes to 0.
        double frameX = (width - framed.W) / 2;
        double frameY = (height - framed.H) / 2;
        var items = new List<DrawItem>
        {
            new RectItem(new RectD(frameX, frameY, framed.W, framed.H))
            { Fill = OverlayColor.Black.WithAlpha(0.88), Radii = CornerRadii.Uniform(12 * scale),
              StrokeColor = ink.WithAlpha(0.35), StrokeWidth = 2 * scale },
        };
        // The caption is emitted inside the gutters, not at the frame edge.
        items.AddRange(caption.Emit(frameX + pad, frameY + captionPadY, capW, caption.H));

        // The bar sits below the panel (inside the same frame). Its left edge is the
        // shared left text gutter (= cam padding = caption inset) NOT the panel edge,
        // and it narrows to the laid text width — the panel follows the text's inset,
        // no longer its container's symmetric fat pad. When it closes the whole bar
        // snaps to that left gutter.
        double barX = frameX + pad;
        // The bar fills the bottom of the spacer. The spacer's extra 6 adds to the 10 stack gap,
        // leaving 16 above the closed bar at scale 1.
        double barY = frameY + framed.H - captionPadY - barH;
        // Example: a 400-wide caption gives ten stripes, each 40 wide.
        double barW = capW, barStickW = barW / Stripes;
        var stripes = new List<DrawItem>();
        // Even stripes are ink and odd ones black, so the stripe at the hinge is ink.
        for (int i = 0; i < Stripes; i++)
            stripes.Add(new RectItem(new RectD(barX + i * barStickW, barY, barStickW, barH))
            { Fill = i % 2 == 0 ? ink : OverlayColor.Black });
        // Added after the stripes, this outlines the whole bar as one rect.
        stripes.Add(new RectItem(new RectD(barX, barY, barW, barH))
        { StrokeColor = ink.WithAlpha(0.5), StrokeWidth = 1 * scale });
        // HINGE: the bar swings open around its LEFT end. Pivot = left end on the bar's
        // own base line (post-Translate, pre-Rotate); the open rotation is negative
        // (counter-clockwise) — a real ± so the right end RISES (skirt check: an
        // open/close that barely moves is a dud). Transform in SCREEN COORDS: clockwise
        // positive (Painter.Brush).
        bool open = s.Phase == SlatePhase.Open;
        // Stripes and outline share one group, so a single raise and rotation moves them together.
        // When closed, both are 0 and the bar sits flat.
        items.Add(new GroupItem(stripes)
        {
            OffsetY = open ? -ClapperRaise * scale : 0, // lifts UP as it opens
            RotationDegrees = open ? ClapperOpenDegrees : 0,
            Pivot = new PointD(barX, barY + barH),
        });

        // The list keeps the caller's canvas size. The frame's own size lives only in framed.
        return new DrawList(width, height, items);
    }
}
