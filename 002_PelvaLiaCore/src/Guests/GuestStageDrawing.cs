using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Guests;

/// <summary>The guest stage's map-to-canvas geometry and its two overlay
/// layers, built from pure data. <see cref="Under"/> is drawn below the video
/// and <see cref="Over"/> above it.</summary>
/// <remarks>
/// The under layer carries the background and the placeholder silhouettes,
/// which sit beneath a participant's video. The over layer carries the borders
/// and the names, which must sit above it; an overflow tile's "+N more" is
/// over-layer too, as it needs neither video nor mask.
/// <see cref="VideoLayers"/> contributes the video participants' layers,
/// masked to the tile's shape.
/// </remarks>
public static class GuestStageDrawing
{
    // The placeholder look: an identity ramp for a camera-off tile, a head and
    // shoulders in slate, and a badge glyph in its own accent — so a tile with
    // no frame reads as a participant, not as a hole in the stage.
    public static readonly OverlayColor PlaceholderTop = Col(0.13, 0.14, 0.19); // #21232f
    public static readonly OverlayColor PlaceholderBottom = Col(0.08, 0.09, 0.13); // #14161f
    public static readonly OverlayColor Silhouette = Col(0.42, 0.45, 0.56); // #6b7390
    public static readonly OverlayColor BadgeFill = Col(1.00, 0.62, 0.04); // #ff9e0a
    public static readonly OverlayColor BadgeGlyph = Col(0.07, 0.07, 0.09); // #131318
    public static readonly OverlayColor CaptionColor = Col(0.86, 0.88, 0.93); // #dce1ed

    // The border perimeter, in steps per cycle: the cycle length times the
    // redraw rate, clamped to this range.
    public const int MinimumAnimationSteps = 8;
    public const int MaximumAnimationSteps = 24;

    /// <summary>How many precomputed position steps a border cycles through: enough
    /// that one advances in steps of about 1/<paramref name="maximumRedrawsPerSecond"/>
    /// seconds, clamped to <see cref="MinimumAnimationSteps"/>..<see cref="MaximumAnimationSteps"/>.</summary>
    public static int AnimationSteps(double cycleSeconds, double maximumRedrawsPerSecond)
    {
        // A zero or negative cycle has no sensible step count, so it falls back to the minimum
        // rather than producing zero or a negative count that would later divide the phase.
        if (cycleSeconds <= 0) return MinimumAnimationSteps;
        // Banker's rounding, then clamping: a 1.5 s cycle at 12 redraws per second gives 18 steps,
        // while 0.5 s at 10 gives 5, which is raised to 8.
        var wanted = (int)Math.Round(cycleSeconds * maximumRedrawsPerSecond, MidpointRounding.ToEven);
        return Math.Min(MaximumAnimationSteps, Math.Max(MinimumAnimationSteps, wanted));
    }

    /// <summary>The cached step for a playback time: zero for a steady border
    /// (one image serves every time) and for a zero-length cycle.</summary>
    public static int PhaseStep(double time, GuestBorderAnimation animation, double cycleSeconds,
                                double maximumRedrawsPerSecond)
    {
        // Steady borders and empty cycles always map to step 0, so the over-layer signature stays
        // the same and one cached image serves every time.
        if (animation == GuestBorderAnimation.None || cycleSeconds <= 0) return 0;
        var steps = AnimationSteps(cycleSeconds, maximumRedrawsPerSecond);
        // In C#, % keeps the sign of the dividend, so a negative time leaves a negative remainder;
        // adding one cycle brings it back into range.
        double phase = time % cycleSeconds;
        if (phase < 0) phase += cycleSeconds;
        phase /= cycleSeconds;
        // A tiny negative remainder plus the cycle can round to exactly one full cycle, making
        // phase * steps equal steps; the clamp keeps the result at most steps - 1.
        return Math.Min(Math.Max((int)(phase * steps), 0), steps - 1);
    }

    /// <summary>The stage, in canvas points — the section's frame fraction of
    /// the canvas, or the whole canvas when it has none.</summary>
    public static RectD StageRect(GuestStageSection section, double canvasW, double canvasH)
    {
        // With no frame fraction, the stage is the whole canvas. For example, (0.5, 0, 0.5, 1) on
        // 1920×1080 gives (960, 0, 960, 1080).
        var f = section.FrameFraction ?? new RectD(0, 0, 1, 1);
        return new RectD(f.X * canvasW, f.Y * canvasH, f.Width * canvasW, f.Height * canvasH);
    }

    /// <summary>A normalized tile rectangle in canvas points.</summary>
    public static RectD TileRect(RectD normalized, RectD stage)
        => new(stage.X + normalized.X * stage.Width,
               stage.Y + normalized.Y * stage.Height,
               normalized.Width * stage.Width,
               normalized.Height * stage.Height);

    /// <summary>The corner radii for a shape in a rect: a circle is fully
    /// rounded, every other shape is eased.</summary>
    public static CornerRadii Radii(GuestTileShape shape, RectD rect)
        => CornerRadii.Uniform(shape == GuestTileShape.Circle
            ? Math.Min(rect.Width, rect.Height) / 2
            : Math.Min(rect.Width, rect.Height) * 0.06);

    private static OverlayColor Col(double r, double g, double b, double a = 1)
        => new(r, g, b, a);

    // MARK: Under — background and placeholders

    public static DrawList Under(GuestStageSection section,
                                 IReadOnlyList<GuestTile> tiles,
                                 double canvasW, double canvasH,
                                 ITextMeasurer measurer)
    {
        var stage = StageRect(section, canvasW, canvasH);
        var items = new List<DrawItem>();

        if (section.Options.Background.Kind == GuestBackgroundKind.Colour)
        {
            var colour = section.Options.Background;
            // The background is always opaque; any alpha in the option is ignored.
            items.Add(new RectItem(stage)
            {
                Fill = Col(colour.Red, colour.Green, colour.Blue, 1)
            });
        }

        // Participants without a frame get the identity tile; tiles WITH a frame
        // get their video from VideoLayers, and own nothing here.
        foreach (var tile in tiles.OrderBy(t => t.Placement.ZIndex))
        {
            // Overflow tiles are skipped here because their whole look is drawn in Over.
            if (tile.HasFrame || tile.Placement.Role == GuestTileRole.Overflow) continue;
            var rect = TileRect(tile.Placement.Rect, stage);
            // The same under-one-point cutoff appears in Over and VideoLayers, so a degenerate
            // tile is dropped from every layer alike.
            if (rect.Width < 1 || rect.Height < 1) continue;
            items.Add(Placeholder(measurer, rect, tile.Placement.Shape, tile.Label));
        }

        return new DrawList(canvasW, canvasH, items);
    }

    public static DrawItem Placeholder(ITextMeasurer measurer, RectD rect, GuestTileShape shape,
                                       string caption)
    {
        // Local point -> absolute: the whole assembly is built in a local space
        // (every measurement is in points) and translated into the tile once.
        RectD At(RectD r) => new(rect.X + r.X, rect.Y + r.Y, r.Width, r.Height);

        var art = GuestPlaceholderArt.LayoutIn(rect.Width, rect.Height, caption.Length > 0 ? 1 : 0);

        var items = new List<DrawItem>
        {
            new RectItem(rect)
            {
                Gradient = LinearGradient.Vertical(rect, new GradientStop(0, PlaceholderTop),
                                                         new GradientStop(1, PlaceholderBottom))
            },
            new RectItem(At(art.Head)) { Fill = Silhouette, Radii = CornerRadii.Uniform(art.Head.Width / 2) },
            new RectItem(At(art.Shoulders)) { Fill = Silhouette,
                                              Radii = CornerRadii.Uniform(art.ShoulderCornerRadius) },
            new RectItem(At(art.Badge)) { Fill = BadgeFill, Radii = CornerRadii.Uniform(art.Badge.Width / 2) },
        };
        // The badge glyph starts at two thirds of the badge's height and is shrunk further if too
        // wide.
        items.Add(Fit(measurer, "?", art.Badge.Height * 0.66, 800, BadgeGlyph, At(art.Badge)));
        // A caption is drawn only when the art layout found room for it.
        if (caption.Length > 0 && art.Caption is { } captionRect)
            items.Add(Fit(measurer, caption, art.CaptionFontSize, 600, CaptionColor, At(captionRect)));

        // Clipped to the tile and its shape's corners.
        return new GroupItem(items) { Clip = rect, ClipRadii = Radii(shape, rect) };
    }

    /// <summary>A single line, shrunk to fit its box and centred in it — what the
    /// placeholder's caption needs, and never overflowing the tile it names.</summary>
    private static TextItem Fit(ITextMeasurer measurer, string text, double size, int weight,
                                OverlayColor color, RectD box)
    {
        // The size floor of one point keeps a tiny tile from yielding a zero or negative font.
        var font = new FontSpec(null, Math.Max(1, size), weight);
        double width = measurer.Width(text, font);
        // Shrinks in proportion to the overflow: a 200-point line in a 150-point box turns size 20
        // into 15. The width > 0 check keeps the division defined.
        if (width > box.Width && width > 0) font = font.At(Math.Max(1, size * box.Width / width));
        double height = TextMeasure.LineHeight(measurer, font);
        return new TextItem(text, font, color,
                            new RectD(box.X, box.MidY - height / 2, box.Width, height))
        { Align = TextAlign.Center };
    }

    // MARK: Over — borders, names, overflow

    /// <summary>One phase-step of the over layer.</summary>
    public static DrawList Over(GuestStageSection section,
                                IReadOnlyList<GuestTile> tiles,
                                double canvasW, double canvasH,
                                int phaseStep, double maximumRedrawsPerSecond,
                                ITextMeasurer measurer,
                                Func<int, string> moreLabel)
    {
        var stage = StageRect(section, canvasW, canvasH);
        var style = section.Options.Border;
        // Divides by the same step count PhaseStep uses, so the phase lies in [0, 1) only when
        // both receive the same cycle and redraw rate.
        double phase = (double)phaseStep / AnimationSteps(style.AnimationCycleSeconds,
                                                          maximumRedrawsPerSecond);
        var items = new List<DrawItem>();

        foreach (var tile in tiles)
        {
            var rect = TileRect(tile.Placement.Rect, stage);
            if (rect.Width < 1 || rect.Height < 1) continue;

            var placement = tile.Placement;
            if (placement.Role == GuestTileRole.Overflow)
            {
                // The tile stands for the participants that did not fit, with
                // their count.
                items.Add(new RectItem(rect)
                {
                    Fill = Col(0.10, 0.11, 0.15, 0.92),
                    Radii = Radii(placement.Shape, rect)
                });
                items.Add(Fit(measurer, moreLabel(placement.Represents),
                              rect.Height * 0.22, 800, Col(0.92, 0.93, 0.96), rect));
            }

            // Overflow tiles also receive a border in their role's colour.
            AddBorder(items, placement, rect, style, phase, canvasH);
            if (section.ShowsNameLabels && placement.Role != GuestTileRole.Overflow
                && tile.Label.Length > 0)
                AddName(items, measurer, tile.Label, rect, placement.Shape, canvasH);
        }

        return new DrawList(canvasW, canvasH, items);
    }

    private static void AddBorder(List<DrawItem> items, GuestStagePlacement placement,
                                  RectD rect, GuestBorderStyle style, double phase,
                                  double canvasH)
    {
        var colour = style.Colour(placement.Role);
        // Width is a fraction of canvas height, so borders scale with the output size, with a
        // floor of one point. For example, 0.004 of 1080 gives 4.32.
        double width = Math.Max(1, style.WidthFraction(placement.Role) * canvasH);
        bool prominent = placement.Role is GuestTileRole.Speaking or GuestTileRole.CoSpeaking;

        double alpha = colour.Alpha;
        // Alpha scales from 1.0 of the colour's alpha at phase 0 down to 0.55 at phase 0.5.
        if (style.Animation == GuestBorderAnimation.Pulse && prominent)
        {
            // A gentle ease between a dimmed and a full border, once per cycle.
            alpha *= 0.55 + 0.45 * (0.5 + 0.5 * Math.Cos(phase * 2 * Math.PI));
        }

        // Inset by half the width so the stroke sits inside the tile.
        var ring = new RectD(rect.X + width / 2, rect.Y + width / 2,
                             rect.Width - width, rect.Height - width);
        // Radii come from the inset ring, not the tile, so a circle's stroke follows a radius that
        // matches its own smaller box.
        var radii = Radii(placement.Shape, ring);

        items.Add(new RectItem(ring)
        {
            StrokeColor = Col(colour.Red, colour.Green, colour.Blue, alpha),
            StrokeWidth = width, Radii = radii
        });

        if (style.Animation == GuestBorderAnimation.Chase && prominent)
        {
            // A bright arc running the perimeter: the same ring redrawn in a
            // lightened colour, clipped to a window whose centre travels with
            // the phase.
            double angle = phase * 2 * Math.PI - Math.PI / 2;
            // The angle starts at -π/2, so phase 0 is the top centre, and it moves clockwise
            // because y grows downward. The point runs on the ellipse that touches each edge at
            // its midpoint.
            double window = Math.Max(rect.Width, rect.Height);
            var cx = rect.MidX + Math.Cos(angle) * rect.Width * 0.5;
            var cy = rect.MidY + Math.Sin(angle) * rect.Height * 0.5;
            // The clip is a square 0.32 of the tile's longer side: 614.4 points for a
            // 1920-point-wide tile.
            var clip = new RectD(cx - window * 0.16, cy - window * 0.16,
                                 window * 0.32, window * 0.32);
            // Each channel is lightened by 0.35 and capped at 1. The arc keeps the colour's own
            // alpha, since Pulse and Chase never apply together.
            var bright = Col(Math.Min(1, colour.Red + 0.35),
                             Math.Min(1, colour.Green + 0.35),
                             Math.Min(1, colour.Blue + 0.35), colour.Alpha);
            items.Add(new GroupItem(new[]
            {
                new RectItem(ring)
                {
                    // The stroke is 1.6 times wider and centred on the same ring, so the bright
                    // arc covers the base stroke on both sides.
                    StrokeColor = bright, StrokeWidth = width * 1.6, Radii = radii
                }
            })
            { Clip = clip });
        }
    }

    private static void AddName(List<DrawItem> items, ITextMeasurer measurer, string name,
                                RectD rect, GuestTileShape shape, double canvasH)
    {
        // The label is at least 2.6% of canvas height: a 100-point tile on a 1080 canvas gets
        // 28.08, not 17.
        double height = Math.Max(rect.Height * 0.17, canvasH * 0.026);
        double y = rect.MaxY - rect.Height * 0.04 - height;
        // A circle's bottom is narrower, so its label is inset further to stay inside the shape.
        double inset = shape == GuestTileShape.Circle ? rect.Width * 0.14 : rect.Width * 0.05;
        var box = new RectD(rect.X + inset, y, rect.Width - inset * 2, height);
        // Boxes of 4 points or less are dropped rather than drawn as slivers.
        if (box.Width <= 4 || box.Height <= 4) return;

        items.Add(new RectItem(box)
        {
            Fill = Col(0.05, 0.05, 0.07, 0.72), Radii = CornerRadii.Uniform(box.Height / 2)
        });
        double pad = box.Height * 0.35;
        items.Add(Fit(measurer, name, box.Height * 0.62, 600, Col(1, 1, 1),
                      new RectD(box.X + pad, box.Y, box.Width - pad * 2, box.Height)));
    }

    /// <summary>A signature of the visible state, so the composite cache knows
    /// when its contents have actually changed. The phase step participates
    /// only in the over layer.</summary>
    public static string Signature(GuestStageSection section,
                                   IReadOnlyList<GuestTile> tiles,
                                   double canvasW, double canvasH, int phaseStep, bool over)
    {
        var parts = new List<string>
        {
            $"{canvasW:0}x{canvasH:0}",
            StageRect(section, canvasW, canvasH).ToString(),
            "p" + (over ? phaseStep : 0),
            over ? "o" : "u",
            section.ShowsNameLabels ? "n1" : "n0",
            section.Options.Border.Animation.ToString(),
            section.Options.Background.ToString()
        };
        foreach (var tile in tiles)
        {
            var r = tile.Placement.Rect;
            // Coordinates are scaled by 10000 and rounded, so moves smaller than about 0.00005 of
            // the stage leave the signature unchanged.
            parts.Add($"{tile.Placement.Role}|{tile.Placement.Shape}|" +
                      $"{r.X * 10000:0},{r.Y * 10000:0},{r.Width * 10000:0},{r.Height * 10000:0}|" +
                      $"{tile.Placement.Represents}|{tile.Label}|{(over ? "" : tile.HasFrame ? "f" : "-")}");
        }
        return string.Join(";", parts);
    }

    /// <summary>A tile's video as a renderer layer — the participant's own frames,
    /// in the stage rectangle, masked to the tile's shape. Placeholder tiles
    /// contribute none: their identity tile is drawn by <see cref="Under"/>.</summary>
    /// <remarks>
    /// A source layer keyed by the participant's id, with the shape carried on
    /// the layer's own mask (<see cref="LayerMask"/>).
    /// </remarks>
    public static IEnumerable<RenderLayer> VideoLayers(GuestStageSection section,
                                                       IReadOnlyList<GuestTile> tiles,
                                                       double canvasW, double canvasH)
    {
        var stage = StageRect(section, canvasW, canvasH);
        // Filtering on ParticipantId guarantees that the ! below never sees an empty value.
        foreach (var tile in tiles
            .Where(t => t.HasFrame && t.Placement.ParticipantId.HasValue)
            .OrderBy(t => t.Placement.ZIndex))
        {
            var rect = TileRect(tile.Placement.Rect, stage);
            if (rect.Width < 1 || rect.Height < 1) continue;
            yield return new RenderLayer
            {
                Kind = LayerKind.Source,
                ContentKey = tile.Placement.ParticipantId!.Value.ToString("D").ToUpperInvariant(),
                Frame = rect,
                Fit = FitMode.Fill, // a grid cell is already its own aspect
                Mask = Mask(tile.Placement.Shape, rect)
            };
        }
    }

    /// <summary>The mask for a tile shape: a rounded rect with the radius of
    /// <see cref="Radii"/>, or a true circle.</summary>
    public static LayerMask Mask(GuestTileShape shape, RectD rect) => shape == GuestTileShape.Circle
        ? new LayerMask { Shape = LayerMaskShape.Circle }
        : new LayerMask { Radius = Radii(shape, rect).TopLeft };
}
