/*
 * Builds a template's look as vector drawing ops in a fixed 1920×1080 space and returns them as a
 * Picture. Compose always starts with the gradient background, then scattered decor and emoji
 * motif. It stops there for the Background layer; otherwise it adds cleared slot shapes, frames,
 * panel and titles to the same list. Decor and Motif draw from one SplitMix64 generator seeded by
 * hashing the template's LookId (or Id), so the same look always yields the same scatter. Because
 * they share the stream in that order, changing how many values Decor draws also moves every motif
 * emoji.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Scenes.Templates;

/// <summary>
/// Draws a template as vector ops — background, decorative motif, slot scrims, and
/// frame drawing. No rasters: every image is regenerable from the template and slot
/// geometry alone.
/// </summary>
public static class TemplateComposer
{
    /// <summary>
    /// Under holds the Preview layer's numbered camera placeholders and is empty for every other
    /// layer. Layer holds the background, the cleared slot shapes and the frame drawing, in drawing
    /// order.
    /// </summary>
    public sealed record Picture(
        IReadOnlyList<ArtOp> Under,
        IReadOnlyList<ArtOp> Layer);

    /// <summary>
    /// Every hard-coded coordinate below assumes this canvas: the rays centre (960, 540) is its
    /// midpoint, and the lower band starts at y = 760.
    /// </summary>
    public const double Width = 1920, Height = 1080;

    /// <summary>
    /// Builds the background first, then returns early or continues depending on layer. Slot i
    /// takes shapes[i] when the caller supplied that many shapes, else the template's own shape, so
    /// a short shapes list overrides only the leading slots.
    /// </summary>
    public static Picture Compose(
        SceneTemplate t, string title, string subtitle, string panelTitle,
        IReadOnlyList<CameraShape> shapes, TemplateLayer layer,
        SceneTemplateAudience? audience = null)
    {
        List<ArtOp> back = [];
        Background(t, back);

        // Returns before the slots, shapes or text are read, so the Background layer ignores all
        // of them.
        if (layer == TemplateLayer.Background)
        {
            return new Picture(Array.Empty<ArtOp>(), back);
        }

        // Slot rects + shapes (runtime-overridden shapes win per slot index).
        var slots = t.Spec.Slots.Select((s, i) =>
            (s.Rect, Shape: i < shapes.Count ? shapes[i] : s.Shape)).ToList();

        // Placeholders are labelled from 1, so slot index 0 reads "Camera 1".
        List<ArtOp> preview = [];
        if (layer == TemplateLayer.Preview)
        {
            for (var i = 0; i < slots.Count; i++)
            {
                preview.Add(new ArtPlaceholder(slots[i].Rect,
                    ShapePolygons.Points(slots[i].Shape, slots[i].Rect),
                    $"Camera {i + 1}"));
            }
        }

        // Scrims.
        foreach (var (rect, shape) in slots)
        {
            // These are appended after the background and decor, so each slot's shape is flagged
            // Clear on top of everything drawn so far; the frame drawing follows.
            back.Add(new ArtPolygon(ShapePolygons.Points(shape, rect)) { Clear = true });
        }

        // Receives the already-resolved slot shapes, so frames follow any runtime override.
        FrameDrawing(t, title, subtitle, panelTitle, slots, audience, back);
        return new Picture(preview, back);
    }

    /// <summary>
    /// Every palette string in this class goes through here, with OverlayColor.Black passed as the
    /// second argument of HexColor.Parse.
    /// </summary>
    private static OverlayColor Color(string hex) =>
        HexColor.Parse(hex, OverlayColor.Black);

    private static void Background(SceneTemplate t, List<ArtOp> ops)
    {
        // Gradient stops keep palette order and run diagonally from the top-left to the
        // bottom-right corner across the full canvas.
        var colors = t.Palette.Background.Select(Color).ToList();
        ops.Add(new ArtGradient(colors, new PointD(0, 0), new PointD(Width, Height),
            new RectD(0, 0, Width, Height)));
        // A null LookId falls back to Id, so templates that share a LookId get identical decor and
        // motif. A fresh generator is made on each call, so repeated Compose calls reproduce the
        // same output.
        var rng = new SplitMix64(Fnv1a(t.LookId ?? t.Id));
        Decor(t, rng, ops);
        Motif(t, rng, ops);
    }

    /// <summary>64-bit FNV-1a over the UTF-8 bytes of <paramref name="text"/>.</summary>
    public static ulong Fnv1a(string text)
    {
        // Standard 64-bit FNV offset basis; an empty string hashes to this value unchanged.
        ulong h = 14695981039346656037UL;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
        {
            // XOR before multiply is the FNV-1a order. The multiply by the FNV prime relies on
            // ulong wrapping modulo 2^64.
            h ^= b;
            h *= 1099511628211UL;
        }

        return h;
    }

    private static void Decor(SceneTemplate t, SplitMix64 rng, List<ArtOp> ops)
    {
        var accent = Color(t.Palette.Accent);
        var light = OverlayColor.White;
        // Pick() source order: background stops, then accent, then white.
        var palette = t.Palette.Background.Select(Color).Append(accent).Append(light).ToList();
        // The palette always has at least two entries (accent and white), so the modulo never
        // divides by zero. Example: three background stops give five entries, and Next() % 5 == 3
        // picks the accent.
        OverlayColor Pick() => palette[(int)(rng.Next() % (ulong)palette.Count)];

        // Decor values without a case here add nothing. C# evaluates arguments left to right, so
        // within each op the random draws happen in source order, which keeps the stream
        // reproducible.
        switch (t.Decor)
        {
            case TemplateDecor.Confetti:
                // 140 rectangles of 18×8, each drawing x, y, a palette colour, an alpha and a
                // third value from 0 to 360, in that order.
                for (var i = 0; i < 140; i++)
                {
                    ops.Add(new ArtRectOp(new RectD(rng.Range(0, Width),
                        rng.Range(0, Height), 18, 8), Pick().WithAlpha(rng.Range(0.5, 0.9)),
                        rng.Range(0, 360)));
                }

                break;
            case TemplateDecor.Stars or TemplateDecor.Sparkle:
                for (var i = 0; i < 160; i++)
                {
                    // Dots are 2 to 5 px. Roughly 30% take the accent and the rest white.
                    var s = rng.Range(2, 5);
                    ops.Add(new ArtEllipseOp(new RectD(rng.Range(0, Width),
                        rng.Range(0, Height), s, s),
                        (rng.Unit() < 0.3 ? accent : light).WithAlpha(rng.Range(0.4, 1))));
                }

                break;
            case TemplateDecor.Snow:
                // 220 white flakes, from 2 to 9 px and mostly opaque.
                for (var i = 0; i < 220; i++)
                {
                    var s = rng.Range(2, 9);
                    ops.Add(new ArtEllipseOp(new RectD(rng.Range(0, Width),
                        rng.Range(0, Height), s, s), light.WithAlpha(rng.Range(0.4, 0.95))));
                }

                break;
            case TemplateDecor.Bokeh:
                for (var i = 0; i < 26; i++)
                {
                    var s = rng.Range(60, 220);
                    // Starting at −40 lets circles of 60 to 220 px spill off every edge. Their low
                    // alpha keeps the large overlaps faint.
                    ops.Add(new ArtEllipseOp(new RectD(rng.Range(-40, Width),
                        rng.Range(-40, Height), s, s), Pick().WithAlpha(rng.Range(0.05, 0.16))));
                }

                break;
            case TemplateDecor.Hearts:
                for (var i = 0; i < 40; i++)
                {
                    ops.Add(new ArtEmoji("❤", new PointD(rng.Range(0, Width),
                        rng.Range(0, Height)), rng.Range(24, 70)));
                }

                break;
            case TemplateDecor.Stripes:
                // Each band slants Height pixels to the left from top to bottom, so x runs to
                // Width + Height to keep the bottom-right filled. Example: the last x = 2880 has
                // its top off-canvas, but its bottom edge spans 1800 to 1850. No random draws are
                // used.
                for (var x = 0.0; x < Width + Height; x += 120)
                {
                    ops.Add(new ArtPolygon([
                        new PointD(x, 0), new PointD(x + 50, 0),
                        new PointD(x + 50 - Height, Height), new PointD(x - Height, Height)])
                    { Fill = accent.WithAlpha(0.12) });
                }

                break;
            case TemplateDecor.Waves:
                for (var k = 0; k < 4; k++)
                {
                    List<PointD> pts = [new(0, Height)];
                    // For k = 0..3 the baseline sits at 594, 702, 810 and 918 px. Each wave has a
                    // 28 px amplitude and is phase-shifted 1.3 rad from the previous one. The
                    // first and last points close the polygon along the bottom edge.
                    var baseY = Height * (0.55 + (k * 0.1));
                    for (var x = 0.0; x <= Width; x += 40)
                    {
                        pts.Add(new PointD(x, baseY + (28 * Math.Sin((x / 160.0) + (k * 1.3)))));
                    }

                    pts.Add(new PointD(Width, Height));
                    ops.Add(new ArtPolygon(pts) { Fill = accent.WithAlpha(0.08 + (k * 0.02)) });
                }

                break;
            case TemplateDecor.Beams:
                for (var i = 0; i < 7; i++)
                {
                    // Each beam is narrow at the top (0.3 × spread) and widens toward the bottom.
                    // Each bottom corner is jittered independently by up to ±200 px.
                    var cx = rng.Range(0, Width);
                    var spread = rng.Range(60, 160);
                    ops.Add(new ArtPolygon([
                        new PointD(cx, 0), new PointD(cx + (spread * 0.3), 0),
                        new PointD(cx + spread + rng.Range(-200, 200), Height),
                        new PointD(cx - spread + rng.Range(-200, 200), Height)])
                    { Fill = light.WithAlpha(0.06) });
                }

                break;
            case TemplateDecor.Rays:
                for (var i = 0; i < 18; i++)
                {
                    // 18 wedges spaced 20° apart, each 0.08 rad wide. Their 2400 px length exceeds
                    // the roughly 1101 px distance from the centre to a corner, so every tip
                    // leaves the canvas.
                    var a = i * 2 * Math.PI / 18.0;
                    const double cx = 960, cy = 540;
                    const double len = 2400;
                    ops.Add(new ArtPolygon([
                        new PointD(cx, cy),
                        new PointD(cx + (len * Math.Cos(a)), cy + (len * Math.Sin(a))),
                        new PointD(cx + (len * Math.Cos(a + 0.08)), cy + (len * Math.Sin(a + 0.08)))])
                    { Fill = accent.WithAlpha(0.10) });
                }

                break;
            case TemplateDecor.Grid:
                // Both edges are included: 25 vertical lines from 0 to 1920, and 14 horizontal
                // lines from 0 to 1040, since 1120 exceeds Height.
                for (var x = 0.0; x <= Width; x += 80)
                {
                    ops.Add(new ArtLineOp(new PointD(x, 0), new PointD(x, Height),
                        accent.WithAlpha(0.18), 1));
                }

                for (var y = 0.0; y <= Height; y += 80)
                {
                    ops.Add(new ArtLineOp(new PointD(0, y), new PointD(Width, y),
                        accent.WithAlpha(0.18), 1));
                }

                break;
            case TemplateDecor.Halftone:
                for (var y = 0.0; y < Height; y += 24)
                {
                    for (var x = 0.0; x < Width; x += 24)
                    {
                        // The grid is 80×45 dots on a 24 px pitch. Dot diameter grows with depth,
                        // from 2 px at the top to just under 10 px on the last row.
                        var d = 2 + (8 * (y / Height));
                        ops.Add(new ArtEllipseOp(new RectD(x, y, d, d), accent.WithAlpha(0.20)));
                    }
                }

                break;
            case TemplateDecor.Scanlines:
                // 2 px dark lines every 6 px, giving 180 rows.
                for (var y = 0.0; y < Height; y += 6)
                {
                    ops.Add(new ArtRectOp(new RectD(0, y, Width, 2),
                        OverlayColor.Black.WithAlpha(0.25)));
                }

                break;
            case TemplateDecor.Wood:
                // Each 54 px plank gets its own random darkness and a 2 px seam at its left edge.
                for (var x = 0.0; x < Width; x += 54)
                {
                    ops.Add(new ArtRectOp(new RectD(x, 0, 54, Height),
                        OverlayColor.Black.WithAlpha(rng.Range(0.02, 0.14))));
                    ops.Add(new ArtLineOp(new PointD(x, 0), new PointD(x, Height),
                        OverlayColor.Black.WithAlpha(0.25), 2));
                }

                break;
            case TemplateDecor.YardLines:
                // 11 white stripes at x = 60, 240, …, 1860.
                for (var x = 60.0; x < Width; x += 180)
                {
                    ops.Add(new ArtRectOp(new RectD(x, 0, 6, Height), light.WithAlpha(0.35)));
                }

                break;
            case TemplateDecor.Diagonal:
                // A single fixed band: 1152 and 768 are 0.6 and 0.4 of Width. It uses no random
                // draws, so Motif sees the stream from its start.
                ops.Add(new ArtPolygon([
                    new PointD(0, Height), new PointD(1152, 0),
                    new PointD(Width, 0), new PointD(768, Height)])
                { Fill = accent.WithAlpha(0.12) });

                break;
            case TemplateDecor.Skyline:
                {
                    var x = 0.0;
                    var skyline = new List<RectD>();
                    // Each pass adds a building plus a 2 to 12 px gap until x reaches Width, so
                    // the last building may overrun the right edge. x starts at 0, so at least one
                    // building exists, which the modulo below depends on.
                    while (x < Width)
                    {
                        var bw = rng.Range(60, 150);
                        var bh = rng.Range(140, 420);
                        var bRect = new RectD(x, Height - bh, bw, bh);
                        skyline.Add(bRect);
                        ops.Add(new ArtRectOp(bRect, OverlayColor.Black.WithAlpha(0.45)));
                        x += bw + rng.Range(2, 12);
                    }

                    // Lit windows.
                    for (var i = 0; i < 160; i++)
                    {
                        // The Math.Max(7, …) keeps each upper bound above the lower bound of 6
                        // even for a small rect. Windows are 6×8 and land inside the chosen
                        // building's rectangle.
                        var bRect = skyline[(int)(rng.Next() % (ulong)skyline.Count)];
                        ops.Add(new ArtRectOp(new RectD(
                            bRect.X + rng.Range(6, Math.Max(7, bRect.Width - 14)),
                            bRect.Y + rng.Range(6, Math.Max(7, bRect.Height - 14)), 6, 8),
                            accent.WithAlpha(0.7)));
                    }
                }

                break;
        }
    }

    private static void Motif(SceneTemplate t, SplitMix64 rng, List<ArtOp> ops)
    {
        // With no glyphs, nothing is placed and no further values are drawn.
        if (t.Motif.Count == 0)
        {
            return;
        }

        // Keep-out incl. a breathing-margin halo around each text rect.
        var spec = t.Spec;
        List<RectD> keepOut = [];
        foreach (var r in new[] { spec.TitleRect }
            .Concat(spec.SubtitleRect is { } s2 ? new[] { s2 } : Array.Empty<RectD>())
            .Concat(spec.PanelRect is { } p ? new[] { p } : Array.Empty<RectD>()))
        {
            // Each text rect grows by 24 px on every side, including the subtitle and panel rects
            // when present.
            keepOut.Add(new RectD(r.X - 24, r.Y - 24, r.Width + 48, r.Height + 48));
        }

        // Emoji placement: per item, 12 candidates from the same stream.
        for (var i = 0; i < 18; i++)
        {
            // 18 items cycle through the glyph list. Example: three glyphs each appear up to six
            // times.
            var glyph = t.Motif[i % t.Motif.Count];
            var size = rng.Range(60, 140);
            // Up to 12 candidate spots are tried and the first clear one wins. If all 12 hit a
            // keep-out rect, that item is dropped. Only text rects are checked, so emoji may
            // overlap each other and camera slots.
            for (var c = 0; c < 12; c++)
            {
                // The centre is confined so the whole size×size box stays on the canvas.
                var p = new PointD(rng.Range(size / 2, Width - (size / 2)),
                    rng.Range(size / 2, Height - (size / 2)));
                var box = new RectD(p.X - (size / 2), p.Y - (size / 2), size, size);
                if (keepOut.Any(k => !k.Intersection(box).IsEmpty))
                {
                    continue;
                }

                ops.Add(new ArtEmoji(glyph, p, size));
                break;
            }
        }
    }

    /// <summary>Rec. 709 luminance of an opaque colour.</summary>
    private static double Luminance(OverlayColor c) => (0.2126 * c.R) + (0.7152 * c.G) + (0.0722 * c.B);

    /// <summary>Source-over of <paramref name="top"/> onto an opaque <paramref name="under"/>.</summary>
    private static OverlayColor Over(OverlayColor top, OverlayColor under) => new(
        (top.R * top.A) + (under.R * (1 - top.A)),
        (top.G * top.A) + (under.G * (1 - top.A)),
        (top.B * top.A) + (under.B * (1 - top.A)),
        1);

    /// <summary>
    /// The solved text colour for the panel band: the backdrop is the card fill over
    /// the MIDDLE background stop; the style's own text colour wins unless its
    /// luminance is within 0.45 of the backdrop's.
    /// </summary>
    public static OverlayColor PanelTextColor(TemplatePalette palette)
    {
        // Count / 2 picks the middle stop: index 1 of 3 stops, index 2 of 4.
        var backdrop = Color(palette.Background[palette.Background.Count / 2]);
        // The panel fill is blended by its alpha over that stop first, so a translucent panel is
        // judged by what actually shows. Example: black at alpha 0.5 over white gives luminance
        // 0.5, so white text (1.0) differs by 0.5 and is kept.
        var bgLum = Luminance(Over(Color(palette.Panel), backdrop));
        var own = Color(palette.Text);
        if (Math.Abs(Luminance(own) - bgLum) >= 0.45)
        {
            return own;
        }

        // The fallback picks near-black on light backdrops and white otherwise. A backdrop of
        // exactly 0.5 gets white.
        return bgLum > 0.5
            ? new OverlayColor(0.08, 0.08, 0.08, 1)
            : OverlayColor.White;
    }

    /// <summary>
    /// Draws in a fixed order: lower band, panel, slot frames, VS, title, then subtitle. Everything
    /// is appended after the cleared slot shapes in the same list.
    /// </summary>
    private static void FrameDrawing(
        SceneTemplate t, string title, string subtitle, string panelTitle,
        List<(RectD Rect, CameraShape Shape)> slots, SceneTemplateAudience? audience, List<ArtOp> ops)
    {
        var spec = t.Spec;
        var accent = Color(t.Palette.Accent);
        var text = Color(t.Palette.Text);
        var style = t.FrameStyle;
        // Only the Heavy font makes panel and plain titles bold. Pill titles and VS are bold
        // regardless, and subtitles never are.
        var bold = t.Font == TemplateFont.Heavy;

        // Full-width lower third: fading band plus an accent bar.
        if (t.Layout == TemplateLayout.FullLowerBand)
        {
            // The band covers y = 760 to 1080, fading from transparent to 0.8 black. The accent
            // bar spans y = 852 to 1032 at x = 100.
            ops.Add(new ArtBand(new RectD(0, 760, Width, 320),
                OverlayColor.Black.WithAlpha(0), OverlayColor.Black.WithAlpha(0.8)));
            ops.Add(new ArtRectOp(new RectD(100, 852, 12, 180), accent));
        }

        // Panel plate + band title.
        if (spec.PanelRect is { } pr)
        {
            // A rounded plate in the palette's panel colour with a translucent accent outline.
            ops.Add(new ArtRoundRect(pr, 22,
                Color(t.Palette.Panel), accent.WithAlpha(0.8), 4));
            if (!string.IsNullOrEmpty(panelTitle))
            {
                // The title box is inset 24 px horizontally and 20 px from the top. Its colour
                // comes from PanelTextColor, so it stays readable against the plate.
                ops.Add(new ArtText(panelTitle, new RectD(pr.X + 24, pr.Y + 20,
                    pr.Width - 48, 56), 40, t.Font, bold,
                    PanelTextColor(t.Palette), TextAlign.Leading));
            }
        }

        // Per-slot frames.
        foreach (var (rect, shape) in slots)
        {
            // A slot exactly the size of the canvas gets no frame. The match uses exact equality,
            // so a slot even slightly smaller is framed.
            if (rect.Width == Width && rect.Height == Height)
            {
                continue;
            }

            // Polaroid slots get a card instead of the stroked outline below.
            if (t.Layout == TemplateLayout.PolaroidRow)
            {
                // The card extends 18 pixels on every side, plus 60 more at the bottom. The shadow
                // is added before the white card, so it sits behind it.
                var borderBox = new RectD(rect.X - 18, rect.Y - 18,
                    rect.Width + 36, rect.Height + 36 + 60);
                ops.Add(new ArtPolygon(ShapePolygons.Rect(borderBox))
                {
                    ShadowRadius = 24, ShadowOffsetY = 10,
                });
                ops.Add(new ArtRoundRect(borderBox, 4, OverlayColor.White));
                // The card covers the slot cut out above, so the slot is cut out of it again.
                ops.Add(new ArtPolygon(ShapePolygons.Points(shape, rect)) { Clear = true });
                continue;
            }

            var border = style.BorderWidth;
            if (t.Layout == TemplateLayout.Jumbotron)
            {
                // Jumbotron borders are at least 22 px thick.
                border = Math.Max(22, style.BorderWidth);
            }

            // The outline is pushed out by Gap plus half the border. With a stroke centred on it,
            // the border's inner edge lies Gap pixels outside the slot. Example: Gap 6 and border
            // 10 give an outset of 11, so the stroke spans 6 to 16 px out.
            ops.Add(new ArtPolygon(ShapePolygons.Outset(
                shape, rect, style.Gap + (border / 2)))
            {
                Stroke = accent,
                StrokeWidth = border,
                GlowRadius = style.Glow,
                GlowColor = style.Glow > 0 ? accent.WithAlpha(0.8) : null,
            });

            if (t.Layout == TemplateLayout.Jumbotron)
            {
                // LED dots along the top and bottom edges.
                for (var x = rect.X; x < rect.MaxX; x += 28)
                {
                    // Dots step 28 px from the slot's left edge. The 10 px dots sit 24 px clear of
                    // the slot both above (Y−34 to Y−24) and below (MaxY+24 to MaxY+34).
                    ops.Add(new ArtEllipseOp(new RectD(x, rect.Y - 34, 10, 10), accent));
                    ops.Add(new ArtEllipseOp(new RectD(x, rect.MaxY + 24, 10, 10), accent));
                }
            }
        }

        // Versus layout: the central "VS", for sports audiences only.
        if (t.Layout == TemplateLayout.Versus &&
            audience.GetValueOrDefault() == SceneTemplateAudience.Sports)
        {
            // A null audience becomes the enum's default value, so VS appears only when the
            // audience is explicitly Sports. The 160 px box is horizontally centred on the canvas.
            ops.Add(new ArtText("VS", new RectD(880, 430, 160, 100), 80, t.Font, true,
                OverlayColor.White, TextAlign.Center));
        }

        // Titles: onto the pill (pill frames) or into the title rect.
        if (!string.IsNullOrEmpty(title))
        {
            // Half-height corners give the pill fully round ends. The text switches to near-black
            // when the accent's luminance exceeds 0.6. Text is 34 pt for ScreenFacecam and 44 pt
            // otherwise.
            if (spec.TitleOnPill)
            {
                var size = t.Layout == TemplateLayout.ScreenFacecam ? 34.0 : 44.0;
                ops.Add(new ArtRoundRect(spec.TitleRect, spec.TitleRect.Height / 2, accent));
                ops.Add(new ArtText(title, new RectD(
                    spec.TitleRect.X + 24, spec.TitleRect.Y + 6,
                    spec.TitleRect.Width - 48, spec.TitleRect.Height - 12),
                    size, t.Font, true,
                    Luminance(accent) > 0.6 ? new OverlayColor(0.08, 0.08, 0.08, 1) : OverlayColor.White,
                    TextAlign.Center));
            }
            else
            {
                // Example: a 100 px high title rect with TitleScale 1 gives 70 pt text.
                var size = spec.TitleRect.Height * 0.7 * style.TitleScale;
                // In the lower-band layout the box's left edge moves 40 px right while its right
                // edge stays put, and the text is leading-aligned. Every other layout uses the
                // rect as is, centred.
                var box = t.Layout == TemplateLayout.FullLowerBand
                    ? new RectD(spec.TitleRect.X + 40, spec.TitleRect.Y,
                        spec.TitleRect.Width - 40, spec.TitleRect.Height)
                    : spec.TitleRect;
                ops.Add(new ArtText(title, box, size, t.Font, bold, text,
                    t.Layout == TemplateLayout.FullLowerBand ? TextAlign.Leading : TextAlign.Center)
                { Shadow = true });
            }
        }

        // Drawn only when both the text and a subtitle rect exist. It uses 0.6 of the rect's
        // height, no bold, and the text colour at 0.85 alpha.
        if (!string.IsNullOrEmpty(subtitle) && spec.SubtitleRect is { } st)
        {
            var size = st.Height * 0.6 * style.TitleScale;
            var box = t.Layout == TemplateLayout.FullLowerBand
                ? new RectD(st.X + 40, st.Y, st.Width - 40, st.Height)
                : st;
            ops.Add(new ArtText(subtitle, box, size, t.Font, false,
                text.WithAlpha(0.85),
                t.Layout == TemplateLayout.FullLowerBand ? TextAlign.Leading : TextAlign.Center));
        }
    }

    /// <summary>
    /// SplitMix64 pseudo-random generator, deterministic for a given seed.
    /// </summary>
    public sealed class SplitMix64
    {
        /// <summary>
        /// The whole generator state. Each Next() advances it by a fixed odd increment and then
        /// mixes the result.
        /// </summary>
        private ulong _s;

        public SplitMix64(ulong seed) => _s = seed;

        public ulong Next()
        {
            // Addition wraps modulo 2^64, so the state cycles through every 64-bit value.
            _s += 0x9E3779B97F4A7C15UL;
            var z = _s;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// Keeps the top 53 bits and scales by 2^-53, giving a double in [0, 1) that never reaches
        /// 1.
        /// </summary>
        public double Unit() => (Next() >> 11) * (1.0 / 9007199254740992.0);

        /// <summary>
        /// Gives a value in [low, high) when low &lt; high. Each call consumes exactly one Next(),
        /// which keeps draw counts predictable.
        /// </summary>
        public double Range(double low, double high) => low + ((high - low) * Unit());
    }
}
