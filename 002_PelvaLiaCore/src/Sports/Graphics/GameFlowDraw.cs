/*
 * Builds resolution-independent draw lists for three sports graphics: a full-frame break screen, a
 * game card showing a title and the two team scores, and a corner sponsor bug. Every size is a
 * fraction of the output width or height. Text is measured through the supplied measurer, and
 * image files are used only when the exists callback accepts their path. BreakScreen and the
 * full-screen Card collect blocks as a height plus a draw callback, stack them around the vertical
 * centre, and run each callback with its block's middle y.
 */
using System.Linq;

namespace PelvaLia.Core.Sports.Graphics;

/// <summary>Pure renderers for break screens, team cards and sponsor bugs.</summary>
public static class GameFlowDraw
{
    /// <summary>
    /// Returns an image's pixel size, or null when it is unknown; callers then use a square or
    /// fixed-ratio box.
    /// </summary>
    public delegate (double W, double H)? ImageSize(string path);

    public static PelvaLia.Core.Overlays.DrawList BreakScreen(
        PelvaLia.Core.Overlays.ITextMeasurer m, BreakSnapshot s,
        double w, double h, System.Func<string, bool> exists,
        ImageSize? size = null)
    {
        // Picture holds fractions of the frame, so on 1920x1080 a Picture of (0.5, 0.1, 0.45, 0.8)
        // becomes the pixel rectangle (960, 108, 864, 864).
        var picture = s.Picture is null ? (PelvaLia.Core.Compositing.RectD?)null
            : new PelvaLia.Core.Compositing.RectD(
                s.Picture.Value.X * w, s.Picture.Value.Y * h,
                s.Picture.Value.Width * w, s.Picture.Value.Height * h);

        var background = new PelvaLia.Core.Overlays.RectItem(new(0, 0, w, h))
        {
            Gradient = PelvaLia.Core.Overlays.LinearGradient.Vertical(new(0, 0, w, h),
                [new(0, PelvaLia.Core.Overlays.OverlayColor.Gray(0.08)),
                 new(1, PelvaLia.Core.Overlays.OverlayColor.Gray(0.18))])
        };

        var content = new System.Collections.Generic.List<PelvaLia.Core.Overlays.DrawItem>();
        // Text width is 90% of the frame, or the left 60% when a picture takes the rest, minus a
        // 6% margin on each side: on 1920 wide this gives 1497.6 or 921.6.
        var maxW = w * (picture is null ? 0.9 : 0.6) - 2 * w * 0.06;
        // Each block records its height first so the whole stack can be centred before anything is
        // drawn.
        var blocks = new System.Collections.Generic.List<(double H, System.Action<double> Draw)>();

        var titleFont = SportsPaint.SystemFont(h * 0.07, 900, false);
        // Line may shrink the font down to 40% of its starting size to fit maxW.
        var title = SportsPaint.Line(m, s.Title.ToUpperInvariant(), titleFont,
            maxW, 0.4, h * 0.004);
        var contentW = title.Width;
        // The draw callbacks place text centred on x = 0; the shift further down moves it to its
        // final horizontal position.
        blocks.Add((SportsPaint.Height(m, title.Font), mid =>
            content.Add(SportsPaint.TextAt(m, title.Text, title.Font,
                PelvaLia.Core.Overlays.OverlayColor.White, 0, mid, 0,
                PelvaLia.Core.Overlays.TextAlign.Center, h * 0.004))));

        // A logo whose path is missing on disk falls through to the sponsor name, if one is set.
        if (!string.IsNullOrEmpty(s.LogoPath) && exists(s.LogoPath))
        {
            var (lw, lh) = Fit(size?.Invoke(s.LogoPath), w * 0.4, h * 0.3);
            contentW = System.Math.Max(contentW, lw);
            // The image is centred on x = 0, so its left edge is at -lw / 2 until it is shifted.
            blocks.Add((lh, mid => content.Add(new PelvaLia.Core.Overlays.ImageItem(s.LogoPath,
                new(-lw / 2, mid - lh / 2, lw, lh))
                { Fit = PelvaLia.Core.Overlays.ImageFit.Contain })));
        }
        else if (!string.IsNullOrEmpty(s.SponsorName))
        {
            var nl = SportsPaint.Line(m, s.SponsorName!, SportsPaint.SystemFont(h * 0.08, 800, false),
                maxW, 0.4, 0);
            contentW = System.Math.Max(contentW, nl.Width);
            blocks.Add((SportsPaint.Height(m, nl.Font), mid =>
                content.Add(SportsPaint.TextAt(m, nl.Text, nl.Font,
                    PelvaLia.Core.Overlays.OverlayColor.White, 0, mid, 0,
                    PelvaLia.Core.Overlays.TextAlign.Center, 0))));
        }

        if (s.Tagline.Length > 0)
        {
            var (lines, lf) = TwoLines(m, s.Tagline, SportsPaint.SystemFont(h * 0.035, 500, false),
                maxW, 0.5);
            var lh = SportsPaint.Height(m, lf);
            // contentW tracks the widest block, so a picture layout can size its text column to
            // fit it.
            contentW = System.Math.Max(contentW, lines.Max(l => m.Width(l, lf)));
            blocks.Add((lh * lines.Count, mid =>
            {
                // The lines start half the block height above mid, and each line is drawn at the
                // middle of its own slot.
                var y = mid - lh * lines.Count / 2;
                foreach (var l in lines)
                {
                    content.Add(SportsPaint.TextAt(m, l, lf,
                        PelvaLia.Core.Overlays.OverlayColor.White.WithAlpha(0.8), 0, y + lh / 2, 0,
                        PelvaLia.Core.Overlays.TextAlign.Center, 0));
                    y += lh;
                }
            }));
        }

        var gap = h * 0.03;
        // With blocks of 80, 200 and 60 and h = 1080 (gap 32.4), total is 404.8 and the first
        // block starts at 540 - 202.4 = 337.6.
        var total = blocks.Sum(static b => b.H) + gap * (blocks.Count - 1);
        var cy = h / 2 - total / 2;
        foreach (var (bh, draw) in blocks)
        {
            // Each callback gets the middle y of its block, not its top.
            draw(cy + bh / 2);
            cy += bh + gap;
        }

        var slotW = System.Math.Min(maxW, contentW);
        // Next to a picture, the content is centred in a column that starts at the 6% margin and
        // is as wide as the widest block, capped at maxW; with no picture it is centred in the
        // frame.
        var centerX = picture is { } p
            ? w * 0.06 + slotW / 2
            : w / 2;
        // Text boxes are widened to maxW around centerX so that centred text keeps its alignment,
        // and image X values, drawn relative to zero, are offset by centerX.
        var shifted = content.Select(i => i switch
        {
            PelvaLia.Core.Overlays.TextItem text =>
                text with { Box = new(centerX - maxW / 2, text.Box.Y, maxW, text.Box.Height) },
            PelvaLia.Core.Overlays.ImageItem image =>
                image with { Dest = new(centerX + image.Dest.X, image.Dest.Y, image.Dest.Width, image.Dest.Height) },
            _ => i
        }).ToList();

        System.Collections.Generic.List<PelvaLia.Core.Overlays.DrawItem> items = new();
        if (picture is { } pic)
        {
            var under = new System.Collections.Generic.List<PelvaLia.Core.Overlays.DrawItem> { background };
            under.AddRange(shifted);
            // These are the top and bottom strips plus the left and right strips beside the
            // picture, spanning its height. Each strip draws the same background and content, so
            // the picture rectangle itself is left uncovered.
            foreach (var region in new[]
            {
                new PelvaLia.Core.Compositing.RectD(0, 0, w, System.Math.Max(0, pic.MinY)),
                new PelvaLia.Core.Compositing.RectD(0, pic.MaxY, w, System.Math.Max(0, h - pic.MaxY)),
                new PelvaLia.Core.Compositing.RectD(0, pic.MinY, System.Math.Max(0, pic.MinX), pic.Height),
                new PelvaLia.Core.Compositing.RectD(pic.MaxX, pic.MinY, System.Math.Max(0, w - pic.MaxX), pic.Height),
            })
            {
                // Strips of zero size are skipped, for example when the picture touches an edge.
                if (!region.IsEmpty)
                    items.Add(new PelvaLia.Core.Overlays.GroupItem(under) { Clip = region });
            }
            // No outline is drawn when the picture nearly fills the frame width.
            if (pic.Width < w * 0.99)
            {
                // The stroke is at least 1 unit wide, and the rectangle grows by half a stroke on
                // every side.
                var sw = System.Math.Max(1, h * 0.004);
                items.Add(new PelvaLia.Core.Overlays.RectItem(
                    new(pic.X - sw / 2, pic.Y - sw / 2, pic.Width + sw, pic.Height + sw))
                {
                    StrokeColor = PelvaLia.Core.Overlays.OverlayColor.White.WithAlpha(0.85),
                    StrokeWidth = sw
                });
            }
        }
        else
        {
            items.Add(background);
            items.AddRange(shifted);
        }

        return new PelvaLia.Core.Overlays.DrawList(w, h, items);
    }

    /// <summary>
    /// Scales px to fit inside maxW by maxH while keeping its aspect ratio. For example, 400x200 in
    /// a 768x324 box gives a scale of min(1.92, 1.62) = 1.62, so 648x324.
    /// </summary>
    private static (double W, double H) Fit((double W, double H)? px, double maxW, double maxH)
    {
        // With an unknown or non-positive size, a square with the box's shorter side is used.
        if (px is not { W: > 0, H: > 0 }) return (System.Math.Min(maxW, maxH), System.Math.Min(maxW, maxH));
        var sc = System.Math.Min(maxW / px.Value.W, maxH / px.Value.H);
        return (px.Value.W * sc, px.Value.H * sc);
    }

    /// <summary>Greedy word-wrap into at most two lines, shrinking down to <paramref name="minScale"/>.</summary>
    public static (System.Collections.Generic.IReadOnlyList<string> Lines,
        PelvaLia.Core.Overlays.FontSpec F)
        TwoLines(PelvaLia.Core.Overlays.ITextMeasurer m, string text,
            PelvaLia.Core.Overlays.FontSpec font, double maxW, double minScale)
    {
        // Text that already fits is returned unwrapped, at its original font.
        if (m.Width(text, font) <= maxW) return (new[] { text }, font);
        var f = font;
        while (true)
        {
            // Each pass wraps again at the current font size, since a smaller font lets more words
            // fit on the first line.
            var words = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            var first = "";
            var i = 0;
            for (; i < words.Length; i++)
            {
                string cand = first.Length == 0 ? words[i] : first + " " + words[i];
                // A break happens only once the first line has at least one word, so a single word
                // wider than maxW still goes on the first line and is ellipsized later.
                if (m.Width(cand, f) > maxW && first.Length > 0) break;
                first = cand;
            }
            // Every remaining word goes on the second line, which can still be too wide; the loop
            // then shrinks the font.
            var second = string.Join(' ', words.Skip(i));
            // The result is returned when both lines fit, or once the font has reached minScale of
            // its start size. With minScale 0.5 that happens after at most 14 steps of 5%, since
            // 0.95^14 ≈ 0.488.
            if (m.Width(first, f) <= maxW && m.Width(second, f) <= maxW || f.Size <= font.Size * minScale)
                return (second.Length == 0
                    ? new[] { SportsPaint.Ellipsize(m, first, f, maxW, 0) }
                    : new[] { SportsPaint.Ellipsize(m, first, f, maxW, 0), SportsPaint.Ellipsize(m, second, f, maxW, 0) }, f);
            // Shrinks the font by 5% and wraps again.
            f = f.At(f.Size * 0.95);
        }
    }

    public static PelvaLia.Core.Overlays.DrawList Card(
        PelvaLia.Core.Overlays.ITextMeasurer m, GameCardSnapshot c,
        double w, double h, System.Func<string, bool> exists,
        ImageSize? size = null)
    {
        var t = c.Theme;
        var text = SportsPaint.Text(t);
        var items = new System.Collections.Generic.List<PelvaLia.Core.Overlays.DrawItem>();

        PelvaLia.Core.Overlays.FontSpec F(double s, int weight, bool digits = false) =>
            SportsPaint.Font(t.Design, s, weight, digits);

        // The full-screen card dims the frame and stacks the title, subtitle, score pair and
        // sponsor line the same way BreakScreen stacks its blocks.
        if (c.FullScreen)
        {
            items.Add(new PelvaLia.Core.Overlays.RectItem(new(0, 0, w, h))
            { Fill = PelvaLia.Core.Overlays.OverlayColor.Black.WithAlpha(0.65) });
            var blocks = new System.Collections.Generic.List<(double H, System.Action<double> Draw)>();
            var tf = F(h * 0.09, 900);
            blocks.Add((SportsPaint.Height(m, tf), mid => items.Add(SportsPaint.TextAt(m, c.Title, tf,
                text, 0, mid, w, PelvaLia.Core.Overlays.TextAlign.Center, h * 0.006))));
            if (c.Subtitle.Length > 0)
            {
                var sl = SportsPaint.Line(m, c.Subtitle, F(h * 0.045, 600), w * 0.9, 0.5, 0);
                blocks.Add((SportsPaint.Height(m, sl.Font), mid => items.Add(SportsPaint.TextAt(m, sl.Text, sl.Font,
                    text.MultiplyAlpha(0.85), 0, mid, w, PelvaLia.Core.Overlays.TextAlign.Center, 0))));
            }
            var blockW = w * 0.28;
            var nf = F(h * 0.04, 800);
            var sf = F(h * 0.14, 900, true);
            // The height mirrors ScoreBlock's layout: 0.03h top padding, the name, a 0.01h gap,
            // the score, then 0.03h bottom padding, which adds up to the extra 0.06h.
            var blockH = SportsPaint.Height(m, nf) + h * 0.01 + SportsPaint.Height(m, sf) + h * 0.06;
            blocks.Add((blockH, mid =>
            {
                // The two blocks sit either side of the centre line, each 2% of the width away
                // from it.
                var x0 = w / 2 - blockW - w * 0.02;
                ScoreBlock(m, items, t, c.FirstName, c.FirstScore, c.FirstColorHex,
                    new(x0, mid - blockH / 2, blockW, blockH), h);
                ScoreBlock(m, items, t, c.SecondName, c.SecondScore, c.SecondColorHex,
                    new(w / 2 + w * 0.02, mid - blockH / 2, blockW, blockH), h);
            }));
            var pb = PresentedBy(m, c, h * 0.06, exists, size);
            // The sponsor line is centred horizontally by offsetting its left edge by half its
            // width.
            if (pb is not null)
                blocks.Add((pb.Height, mid => items.AddRange(pb.Draw(w / 2 - pb.Width / 2, mid))));

            var gap = h * 0.03;
            var total = blocks.Sum(static b => b.H) + gap * (blocks.Count - 1);
            var cy = h / 2 - total / 2;
            foreach (var (bh, draw) in blocks)
            {
                draw(cy + bh / 2);
                cy += bh + gap;
            }
            return new PelvaLia.Core.Overlays.DrawList(w, h, items);
        }

        // The non-full-screen card is a single band whose size comes from its content: the title,
        // an optional subtitle to its right, and an optional sponsor line below.
        var band = h * 0.12;
        var titleF = F(band * 0.42, 900);
        var titleW = m.Width(c.Title, titleF);
        // Without a subtitle, subTxt, subF and subW keep their default values, and they are only
        // read when Subtitle is non-empty.
        var (subTxt, subF, subW) = c.Subtitle.Length == 0 ? default
            : SportsPaint.Line(m, c.Subtitle, F(band * 0.28, 600), w * 0.5, 0.5, 0);
        var contentW = titleW + (c.Subtitle.Length > 0 ? band * 0.25 + subW : 0);
        var textH = System.Math.Max(SportsPaint.Height(m, titleF),
            c.Subtitle.Length > 0 ? SportsPaint.Height(m, subF) : 0);
        var presented = PresentedBy(m, c, h * 0.035, exists, size);
        var bandW = System.Math.Max(contentW, presented?.Width ?? 0) + band * 0.6;
        var bandH = textH + (presented is null ? 0 : band * 0.05 + presented.Height) + band * 0.3;

        // Left corners use a 6% margin, centre corners centre the band, and every other corner is
        // placed against the right margin.
        double bx = c.Corner switch
        {
            ScorebugCorner.TopLeft or ScorebugCorner.BottomLeft => w * 0.06,
            ScorebugCorner.TopCenter or ScorebugCorner.BottomCenter => (w - bandW) / 2,
            _ => w - w * 0.06 - bandW
        };
        var by = ScorebugCornerInfo.IsTop(c.Corner) ? h * 0.08 : h - h * 0.08 - bandH;
        var r = new PelvaLia.Core.Compositing.RectD(bx, by, bandW, bandH);

        var under = new System.Collections.Generic.List<PelvaLia.Core.Overlays.DrawItem>
        {
            new PelvaLia.Core.Overlays.RectItem(r) { Fill = SportsPaint.Base(t) },
            new PelvaLia.Core.Overlays.RectItem(new(r.X, r.Y, band * 0.06, r.Height))
            { Fill = SportsPaint.Orange }
        };
        // Title and subtitle share this centre line, and the block's top padding is 0.15 band.
        var ty = r.Y + band * 0.15 + textH / 2;
        under.Add(SportsPaint.TextAt(m, c.Title, titleF, text, r.X + band * 0.3, ty,
            titleW + 1, PelvaLia.Core.Overlays.TextAlign.Leading));
        if (c.Subtitle.Length > 0)
            under.Add(SportsPaint.TextAt(m, subTxt, subF, text.MultiplyAlpha(0.85),
                r.X + band * 0.3 + titleW + band * 0.25, ty, subW + 1,
                PelvaLia.Core.Overlays.TextAlign.Leading));
        if (presented is not null)
            under.AddRange(presented.Draw(r.X + band * 0.3, r.Y + band * 0.15 + textH + band * 0.05 + presented.Height / 2));

        var radii = SportsPaint.Round(t.Radius(band));
        // Content is clipped to the rounded band. The border is added after the group and outside
        // it, so it is not clipped and draws on top.
        items.Add(new PelvaLia.Core.Overlays.GroupItem(under) { Clip = r, ClipRadii = radii });
        if (t.Design.BorderWidth > 0)
            items.Add(new PelvaLia.Core.Overlays.RectItem(r) { Radii = radii,
                StrokeColor = SportsPaint.Border(t), StrokeWidth = t.BorderWidth(band) });
        return new PelvaLia.Core.Overlays.DrawList(w, h, items);
    }

    /// <summary>
    /// Draws one team panel into items: a team-coloured fill, an optional bottom stripe, the team
    /// name, and the score below it.
    /// </summary>
    private static void ScoreBlock(PelvaLia.Core.Overlays.ITextMeasurer m,
        System.Collections.Generic.List<PelvaLia.Core.Overlays.DrawItem> items,
        SportsGraphicTheme t, string name, int score, string hex,
        PelvaLia.Core.Compositing.RectD r, double h)
    {
        // band is a reference size used only for the corner radius, the stripe thickness and the
        // border width.
        var band = h * 0.26;
        // The corners are rounded by at least 0.01h even when the theme's radius is smaller.
        var radius = System.Math.Max(t.Radius(band), h * 0.01);
        var radii = SportsPaint.Round(radius);
        var under = new System.Collections.Generic.List<PelvaLia.Core.Overlays.DrawItem>
        {
            new PelvaLia.Core.Overlays.RectItem(r) { Fill = SportsPaint.TeamFill(t, hex) }
        };
        var stripe = SportsPaint.TeamStripe(t, hex);
        if (stripe is { } sc)
            under.Add(new PelvaLia.Core.Overlays.RectItem(new(r.X, r.MaxY - band * 0.05, r.Width, band * 0.05))
            { Fill = sc });
        var nl = SportsPaint.Line(m, t.Name(name), SportsPaint.Font(t.Design, h * 0.04, 800), r.Width - h * 0.06, 0.4, 0);
        var sf = SportsPaint.Font(t.Design, h * 0.14, 900, true);
        var nameH = SportsPaint.Height(m, nl.Font);
        under.Add(SportsPaint.TextAt(m, nl.Text, nl.Font, SportsPaint.Text(t), r.X,
            r.Y + h * 0.03 + nameH / 2, r.Width, PelvaLia.Core.Overlays.TextAlign.Center));
        // The invariant culture keeps score digits the same whatever the machine's locale is.
        under.Add(SportsPaint.TextAt(m, score.ToString(System.Globalization.CultureInfo.InvariantCulture),
            sf, SportsPaint.Text(t), r.X, r.Y + h * 0.03 + nameH + h * 0.01 + SportsPaint.Height(m, sf) / 2,
            r.Width, PelvaLia.Core.Overlays.TextAlign.Center));
        items.Add(new PelvaLia.Core.Overlays.GroupItem(under) { Clip = r, ClipRadii = radii });
        if (t.Design.BorderWidth > 0)
            items.Add(new PelvaLia.Core.Overlays.RectItem(r) { Radii = radii,
                StrokeColor = SportsPaint.Border(t), StrokeWidth = t.BorderWidth(band) });
    }

    /// <summary>
    /// A measured sponsor line: its size, plus a callback that draws it from a left x and a middle
    /// y.
    /// </summary>
    private sealed record Presented(
        double Width, double Height,
        System.Func<double, double, System.Collections.Generic.IEnumerable<PelvaLia.Core.Overlays.DrawItem>> Draw);

    private static Presented? PresentedBy(PelvaLia.Core.Overlays.ITextMeasurer m,
        GameCardSnapshot c, double size, System.Func<string, bool> exists, ImageSize? imageSize)
    {
        // Returns null when the card has no sponsor name or logo.
        if (c.PresentedBy is null && c.PresentedByLogoPath is null) return null;

        var label = PelvaLia.Core.Localization.L10n.Get("PRESENTED BY");
        var lf = SportsPaint.SystemFont(size * 0.45, 700);
        var lw = SportsPaint.Width(m, label, lf, size * 0.04);
        var gap = size * 0.4;

        // A logo that exists on disk wins over the name. A missing logo with no name still returns
        // null further down.
        if (c.PresentedByLogoPath is { } logo && exists(logo))
        {
            var px = imageSize?.Invoke(logo);
            // The logo is size tall and as wide as its aspect ratio gives, or twice the size when
            // its pixels are unknown.
            var iw = px is { W: > 0, H: > 0 } p ? size * p.W / p.H : size * 2;
            return new Presented(lw + gap + iw, size, (x, mid) =>
                [SportsPaint.TextAt(m, label, lf,
                    PelvaLia.Core.Overlays.OverlayColor.White.WithAlpha(0.7), x, mid, lw + 1,
                    PelvaLia.Core.Overlays.TextAlign.Leading, size * 0.04),
                 new PelvaLia.Core.Overlays.ImageItem(logo,
                    new(x + lw + gap, mid - size / 2, iw, size))
                 { Fit = PelvaLia.Core.Overlays.ImageFit.Contain }]);
        }

        if (c.PresentedBy is not { } name) return null;
        var nf = SportsPaint.SystemFont(size * 0.6, 800);
        var nw = m.Width(name, nf);
        // For text, the height is the taller of the label font and the name font.
        return new Presented(lw + gap + nw, System.Math.Max(SportsPaint.Height(m, lf), SportsPaint.Height(m, nf)),
            (x, mid) =>
            [SportsPaint.TextAt(m, label, lf, PelvaLia.Core.Overlays.OverlayColor.White.WithAlpha(0.7),
                x, mid, lw + 1, PelvaLia.Core.Overlays.TextAlign.Leading, size * 0.04),
             SportsPaint.TextAt(m, name, nf, PelvaLia.Core.Overlays.OverlayColor.White,
                x + lw + gap, mid, nw + 1, PelvaLia.Core.Overlays.TextAlign.Leading, 0)]);
    }

    public static PelvaLia.Core.Overlays.DrawList SponsorBug(
        PelvaLia.Core.Overlays.ITextMeasurer m, SponsorBugSnapshot b,
        double w, double h, System.Func<string, bool> exists,
        ImageSize? size = null)
    {
        // WidthFraction sets the bug's width as a share of the frame width; the margin from the
        // edges is 4% of the height.
        var bw = w * b.WidthFraction;
        var margin = h * 0.04;
        if (!string.IsNullOrEmpty(b.LogoPath) && exists(b.LogoPath))
        {
            var px = size?.Invoke(b.LogoPath);
            // A logo bug keeps the image's aspect ratio at that width, and is square when the size
            // is unknown.
            var bh = px is { W: > 0, H: > 0 } p ? bw * p.H / p.W : bw;
            var at = SportsPaint.Place(b.Corner, bw, bh, w, h, margin);
            return new PelvaLia.Core.Overlays.DrawList(w, h,
            [new PelvaLia.Core.Overlays.ImageItem(b.LogoPath, new(at.X, at.Y, bw, bh))
             { Fit = PelvaLia.Core.Overlays.ImageFit.Contain }]);
        }
        // With no usable logo, the name is drawn on a dark rounded band, its font shrunk to as
        // little as 40% to fit 90% of the width.
        var tl = SportsPaint.Line(m, b.Name, SportsPaint.SystemFont(bw * 0.16, 800), bw * 0.9, 0.4, 0);
        var bandH = SportsPaint.Height(m, tl.Font) + bw * 0.1;
        var o = SportsPaint.Place(b.Corner, bw, bandH, w, h, margin);
        var r = new PelvaLia.Core.Compositing.RectD(o.X, o.Y, bw, bandH);
        return new PelvaLia.Core.Overlays.DrawList(w, h,
        [new PelvaLia.Core.Overlays.RectItem(r)
         { Fill = PelvaLia.Core.Overlays.OverlayColor.Black.WithAlpha(0.6), Radii = SportsPaint.Round(bw * 0.05) },
         SportsPaint.TextAt(m, tl.Text, tl.Font, PelvaLia.Core.Overlays.OverlayColor.White,
            r.X, r.MidY, r.Width, PelvaLia.Core.Overlays.TextAlign.Center)]);
    }
}
