/*
 * Turns one PlayerGraphicContent variant into a flat DrawList of rectangles, images, text and
 * groups sized to a w×h canvas. Canvas picks a layout by matching the variant, and a short-lived
 * Painter appends items to its Items list in paint order. Layout values are fractions of w and h,
 * so one layout scales to any resolution. The full-screen variants add a dimming rect before their
 * layout, while the lower-third variants draw only a bar near the bottom edge. Image paths are
 * checked through the caller's exists callback, and when a picture is missing the code draws a
 * placeholder instead.
 */
using System.Globalization;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Sports.Graphics;

public static class PlayerGraphicDraw
{
    public static DrawList? Canvas(ITextMeasurer m, PlayerGraphicContent content, SportsGraphicTheme theme,
        double w, double h, Func<string, bool> exists)
    {
        // One Painter per call, so Items only holds this graphic's output.
        var p = new Painter(m, theme, w, h, exists);
        switch (content)
        {
            case PlayerGraphicContent.LowerThird x:
                // The headshot falls back to the logo only when it is null; an empty headshot path
                // still wins and then fails Has, so no picture is drawn.
                p.LowerThird(x.Card.ColorHex, x.Card.HeadshotPath ?? x.Card.LogoPath, x.Card.Number,
                    x.Card.Name, Join(x.Card.TeamName, x.Card.Detail));
                break;
            case PlayerGraphicContent.Staff x:
                p.LowerThird(x.ColorHex, x.LogoPath, null, x.Name, Join(x.Role, x.Team));
                break;
            case PlayerGraphicContent.Reveal x:
                // Dim is added before the layout, so the dark full-canvas rect comes ahead of the
                // graphic in the item list.
                p.Dim();
                p.Reveal(x.Card);
                break;
            case PlayerGraphicContent.Players x:
                p.Dim();
                p.HeadToHead(x.First, x.Second);
                break;
            case PlayerGraphicContent.Teams x:
                p.Dim();
                p.Teams(x.First, x.Second);
                break;
            case PlayerGraphicContent.BoxScore x:
                p.Dim();
                p.Box(x.First, x.FirstLines, x.Second, x.SecondLines);
                break;
            default:
                // Unknown variants produce no drawing at all rather than an empty list.
                return null;
        }
        return new DrawList(w, h, p.Items);
    }

    /// <summary>
    /// Null and empty parts are dropped before joining, so Join("Lakers", "", "Guard") gives
    /// "Lakers · Guard" and an all-empty call gives "".
    /// </summary>
    private static string Join(params string[] parts) => string.Join(" · ",
        parts.Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>
    /// Collects draw items for one canvas; each public layout method appends to Items and several
    /// helpers (Picture, Versus, Panel) add directly as well.
    /// </summary>
    private sealed class Painter
    {
        public readonly List<DrawItem> Items = new();
        private readonly ITextMeasurer m;
        private readonly SportsGraphicTheme t;
        private readonly double w, h;
        private readonly Func<string, bool> exists;
        /// <summary>
        /// Theme colours are resolved once in the constructor and reused by every layout.
        /// </summary>
        private readonly OverlayColor _text, _base, _border;

        public Painter(ITextMeasurer m, SportsGraphicTheme t, double w, double h, Func<string, bool> exists)
        {
            this.m = m; this.t = t; this.w = w; this.h = h; this.exists = exists;
            _text = SportsPaint.Text(t); _base = SportsPaint.Base(t); _border = SportsPaint.Border(t);
        }

        private FontSpec Font(double size, int weight, bool digits = false) => SportsPaint.Font(t.Design, size, weight, digits);
        /// <summary>
        /// Null or empty paths are rejected before the exists callback runs, so the callback never
        /// sees them.
        /// </summary>
        private bool Has(string path) => !string.IsNullOrEmpty(path) && exists(path);
        private void Add(DrawItem i) => Items.Add(i);

        public void Dim() => Add(new RectItem(new RectD(0, 0, w, h)) { Fill = OverlayColor.Black.WithAlpha(0.6) });

        /// <summary>
        /// Forwards width + 1 to TextAt, the same one-unit extra used for the TextItem rects built
        /// directly in Reveal.
        /// </summary>
        private TextItem Line(string text, FontSpec font, OverlayColor color, double x, double midY, double width,
            TextAlign align = TextAlign.Leading, double tracking = 0)
            => SportsPaint.TextAt(m, text, font, color, x, midY, width + 1, align, tracking);

        /// <summary>
        /// Builds a single bar from left to right: optional picture square, optional number box,
        /// then a name panel, all clipped to one rounded plate.
        /// </summary>
        public void LowerThird(string colorHex, string? picture, string? number, string title, string subtitle)
        {
            // For h=1080 the bar is 140.4 tall and its top sits at 1080 − 86.4 − 140.4 = 853.2,
            // leaving 8% of the height below it.
            var bar = h * 0.13;
            var team = SportsPaint.Hex(colorHex, SportsPaint.Blue);
            var x = w * 0.06;
            var y = h - h * 0.08 - bar;
            var items = new List<DrawItem>();
            // cx is the running left edge; each optional block advances it, so the panel always
            // starts right after whatever was drawn.
            var cx = x;
            if (Has(picture!))
            {
                items.Add(new ImageItem(picture!, new RectD(cx, y, bar, bar)) { Fit = ImageFit.Fill });
                cx += bar;
            }
            if (!string.IsNullOrEmpty(number))
            {
                var nf = Font(bar * 0.55, 900, digits: true);
                // The number box is the measured digits plus 0.44 bar of padding, centred text
                // inside.
                var nw = m.Width(number!, nf) + bar * 0.44;
                items.Add(new RectItem(new RectD(cx, y, nw, bar)) { Fill = SportsPaint.TeamFill(t, colorHex) });
                items.Add(Line(number!, nf, _text, cx, y + bar / 2, nw, TextAlign.Center));
                cx += nw;
            }
            var panel = new RectD(cx, y, w * 0.42, bar);
            items.Add(new RectItem(panel) { Fill = _base });
            // A team-coloured strip 6% of the bar tall along the panel's bottom edge.
            items.Add(new RectItem(new RectD(panel.X, panel.MaxY - bar * 0.06, panel.Width, bar * 0.06)) { Fill = team });

            // Quarter-bar padding on each side of the text; the text starts at panel.X + bar *
            // 0.25.
            var textW = panel.Width - bar * 0.5;
            var line1 = SportsPaint.Line(m, t.Name(title), Font(bar * 0.34, 800), textW, 0.5);
            var lineH = SportsPaint.Height(m, line1.Font);
            // With a subtitle the two lines and their 0.04-bar gap are stacked as one block
            // centred on the panel's middle; otherwise the title alone is centred.
            if (subtitle.Length > 0)
            {
                var line2 = SportsPaint.Line(m, subtitle, Font(bar * 0.20, 500), textW, 0.5);
                var lines = lineH + bar * 0.04 + SportsPaint.Height(m, line2.Font);
                var tY = panel.MidY - lines / 2;
                items.Add(Line(line1.Text, line1.Font, _text, panel.X + bar * 0.25, tY + lineH / 2, line1.Width));
                items.Add(Line(line2.Text, line2.Font, _text.MultiplyAlpha(0.85),
                    panel.X + bar * 0.25, tY + lineH + bar * 0.04 + SportsPaint.Height(m, line2.Font) / 2, line2.Width));
            }
            else items.Add(Line(line1.Text, line1.Font, _text, panel.X + bar * 0.25, panel.MidY, line1.Width));

            // The plate spans from the bar's start to the panel's right edge, so its width
            // includes the picture and number blocks.
            var plate = new RectD(x, y, panel.MaxX - x, bar);
            var radii = SportsPaint.Round(t.Radius(bar));
            var shadow = SportsPaint.PanelShadow(t, bar * 0.1, 0.4);
            // The shadow is a separate unclipped rect added before the clipped group; the border
            // is added after it.
            if (shadow != null) Add(new RectItem(plate) { Radii = radii, Shadow = shadow });
            Add(new GroupItem(items) { Clip = plate, ClipRadii = radii });
            if (t.Design.BorderWidth > 0)
                Add(new RectItem(plate) { Radii = radii, StrokeColor = _border, StrokeWidth = t.BorderWidth(bar) });
        }

        /// <summary>
        /// Draws a square picture with a team-coloured outline, or a silhouette placeholder when
        /// the image is missing.
        /// </summary>
        private void Picture(string? path, double x, double y, double side, OverlayColor color)
        {
            var r = new RectD(x, y, side, side);
            // Corner radius is at least 2% of the side even when the theme radius is smaller.
            var radii = SportsPaint.Round(Math.Max(t.Radius(side), side * 0.02));
            var items = new List<DrawItem>();
            if (Has(path!))
            {
                items.Add(new ImageItem(path!, r) { Fit = ImageFit.Fill });
            }
            else
            {
                items.Add(new RectItem(r) { Fill = color.MultiplyAlpha(0.35) });
                // Placeholder example, side=100: pad 20, inner 60, head circle 25.2 wide at the
                // top of the inner area, shoulders 48×27 ending at y+80.
                var pad = side * 0.2;
                var inner = side - 2 * pad;
                var fg = _text.MultiplyAlpha(0.6);
                var headR = inner * 0.42;
                items.Add(new RectItem(new RectD(x + side / 2 - headR / 2, y + pad, headR, headR))
                    { Fill = fg, Radii = SportsPaint.Round(headR / 2) });
                var shoulderW = inner * 0.8;
                var shoulderH = inner * 0.45;
                items.Add(new RectItem(new RectD(x + side / 2 - shoulderW / 2, y + pad + inner - shoulderH,
                    shoulderW, shoulderH))
                    { Fill = fg, Radii = new CornerRadii(shoulderH * 0.9, shoulderH * 0.9, shoulderH * 0.15, shoulderH * 0.15) });
            }
            Add(new GroupItem(items) { Clip = r, ClipRadii = radii });
            // The outline is drawn in both branches, at 2.5% of the side.
            Add(new RectItem(r)
            {
                Radii = radii,
                StrokeColor = color,
                StrokeWidth = side * 0.025
            });
        }

        /// <summary>
        /// Centres a half-height picture and a text column as one horizontal group; the text column
        /// is never drawn as a panel, only measured for centring.
        /// </summary>
        public void Reveal(PlayerCard card)
        {
            var team = SportsPaint.Hex(card.ColorHex, SportsPaint.Blue);
            var pic = h * 0.50;
            var gap = w * 0.04;
            var col = w * 0.50 - 2 * h * 0.04;
            var teamFont = Font(h * 0.035, 800);
            var teamTitle = SportsPaint.Line(m, t.Name(card.TeamName), teamFont, col, 0.5, h * 0.004);
            // Non-empty numbers get a "#" prefix; the name's allowed width shrinks by the number's
            // width plus a 1.5%-of-w gap.
            var number = card.Number.Length > 0 ? "#" + card.Number : "";
            var numberFont = Font(h * 0.09, 900, digits: true);
            var numberW = number.Length > 0 ? m.Width(number, numberFont) : 0.0;
            var nameTitle = SportsPaint.Line(m, t.Name(card.Name), Font(h * 0.09, 900),
                col - (numberW > 0 ? numberW + w * 0.015 : 0), 0.4);
            var position = card.Detail.Length > 0
                ? SportsPaint.Line(m, card.Detail, Font(h * 0.04, 500), col, 0.5)
                : default;
            var points = card.Points is { } p ? p.ToString(CultureInfo.InvariantCulture) + " PTS" : null;
            var pointsFont = Font(h * 0.05, 800, digits: true);
            var gapSmall = h * 0.015;

            // blockHeights lists the stacked rows in drawing order: team, name row, optional
            // detail, optional points pill, accent bar. The index i below walks this same list, so
            // adding or removing a row must change both places together.
            var blockHeights = new List<double>
            {
                SportsPaint.Height(m, teamTitle.Font),
                Math.Max(numberW > 0 ? SportsPaint.Height(m, numberFont) : 0,
                    SportsPaint.Height(m, nameTitle.Font))
            };
            if (card.Detail.Length > 0) blockHeights.Add(SportsPaint.Height(m, position.Font));
            // The points row is the text height plus 0.016 h so the pill has vertical padding.
            if (points != null) blockHeights.Add(SportsPaint.Height(m, pointsFont) + h * 0.016);
            blockHeights.Add(h * 0.006);
            // Gaps are only between rows: with four rows there are three gapSmall gaps.
            var blockH = blockHeights.Sum() + gapSmall * (blockHeights.Count - 1);
            var textH = blockH + 2 * h * 0.04;
            // The widest row sets the content width, never below the 12%-of-w accent bar.
            var contentW = new[]
            {
                teamTitle.Width, (numberW > 0 ? numberW + w * 0.015 : 0) + nameTitle.Width, position.Width,
                points == null ? 0 : m.Width(points, pointsFont) + h * 0.04, w * 0.12
            }.Max();
            // 0.04 h of padding on each side, capped at half the canvas width.
            var panelW = Math.Min(w * 0.5, contentW + 2 * h * 0.04);
            var groupW = pic + gap + panelW;
            var x0 = (w - groupW) / 2;
            Picture(card.HeadshotPath, x0, h / 2 - pic / 2, pic, team);
            var x1 = x0 + pic + gap + h * 0.04;
            var y = h / 2 - textH / 2 + h * 0.04;

            var i = 0;
            Add(Line(teamTitle.Text, teamTitle.Font, _text.MultiplyAlpha(0.8), x1, y + blockHeights[i] / 2,
                teamTitle.Width, tracking: h * 0.004));
            y += blockHeights[i++] + gapSmall;
            var nameMetrics = m.Metrics(nameTitle.Font);
            var numberMetrics = m.Metrics(numberFont);
            // Number and name share one baseline: each TextItem's top is the baseline minus its
            // own font's ascent, so differing fonts sit on the same line.
            var firstBaseline = y + Math.Max(nameMetrics.Ascent, numberW > 0 ? numberMetrics.Ascent : 0);
            var x2 = x1;
            if (numberW > 0)
            {
                Add(new TextItem(number, numberFont, _text.MultiplyAlpha(0.7),
                    new RectD(x2, firstBaseline - numberMetrics.Ascent, numberW + 1, numberMetrics.LineHeight)));
                x2 += numberW + w * 0.015;
            }
            Add(new TextItem(nameTitle.Text, nameTitle.Font, _text,
                new RectD(x2, firstBaseline - nameMetrics.Ascent, nameTitle.Width + 1, nameMetrics.LineHeight)));
            y += blockHeights[i++] + gapSmall;
            if (card.Detail.Length > 0)
            {
                Add(Line(position.Text, position.Font, _text.MultiplyAlpha(0.85), x1, y + blockHeights[i] / 2,
                    position.Width));
                y += blockHeights[i++] + gapSmall;
            }
            if (points != null)
            {
                var pw = m.Width(points, pointsFont) + h * 0.04;
                var pillWidth = new RectD(x1, y, pw, blockHeights[i]);
                // The pill is fully rounded because its radius is half its height.
                Add(new RectItem(pillWidth) { Fill = SportsPaint.TeamFill(t, card.ColorHex), Radii = SportsPaint.Round(pillWidth.Height / 2) });
                // The optional stripe is a thin left-edge bar clipped to the pill's rounded shape.
                if (SportsPaint.TeamStripe(t, card.ColorHex) is { } stripe)
                    Add(new GroupItem([new RectItem(new RectD(pillWidth.X, pillWidth.Y, h * 0.008, pillWidth.Height)) { Fill = stripe }])
                        { Clip = pillWidth, ClipRadii = SportsPaint.Round(pillWidth.Height / 2) });
                Add(Line(points, pointsFont, _text, pillWidth.X, pillWidth.MidY, pillWidth.Width, TextAlign.Center));
                y += blockHeights[i++] + gapSmall;
            }
            Add(new RectItem(new RectD(x1, y, w * 0.12, h * 0.006)) { Fill = team });
        }

        /// <summary>
        /// Draws "VS" left-aligned at x and returns its width; callers measuring the gap must use
        /// the same h*0.08, weight-900 font or the layout drifts off centre.
        /// </summary>
        double Versus(double x, double midY)
        {
            var f = Font(h * 0.08, 900);
            var ww = m.Width("VS", f);
            Add(Line("VS", f, _text, x, midY, ww));
            return ww;
        }

        public void HeadToHead(PlayerCard first, PlayerCard second)
        {
            var col = w * 0.36;
            var gap = w * 0.03;
            var vsW = m.Width("VS", Font(h * 0.08, 900));
            // Two columns, the VS text and two gaps, centred; at w=1920 that is 1497.6 plus the VS
            // width.
            var total = col * 2 + vsW + gap * 2;
            var x = (w - total) / 2;
            PlayerColumn(first, x, col);
            Versus(x + col + gap, h / 2);
            PlayerColumn(second, x + col + gap + vsW + gap, col);
        }

        /// <summary>
        /// Stacks picture, name, team name, accent bar and optional points, centred vertically as
        /// one block.
        /// </summary>
        void PlayerColumn(PlayerCard card, double x, double colW)
        {
            var team = SportsPaint.Hex(card.ColorHex, SportsPaint.Blue);
            var pic = h * 0.38;
            var gap = h * 0.015;
            var nameLine = card.Number.Length == 0
                ? t.Name(card.Name)
                : "#" + card.Number + " " + t.Name(card.Name);
            var name = SportsPaint.Line(m, nameLine, Font(h * 0.045, 900), colW, 0.4);
            var teamName = SportsPaint.Line(m, card.TeamName, Font(h * 0.03, 600), colW, 0.5);
            var pointsFont = Font(h * 0.035, 800, digits: true);
            var points = card.Points is { } p ? p.ToString(CultureInfo.InvariantCulture) + " PTS" : null;
            // Fixed indices 1–3 below refer to name, team name and bar; points is index 4 and
            // exists only when the card has points.
            var blocks = new List<double>
                { pic, SportsPaint.Height(m, name.Font), SportsPaint.Height(m, teamName.Font), h * 0.006 };
            if (points != null) blocks.Add(SportsPaint.Height(m, pointsFont));
            var blockH = blocks.Sum() + gap * (blocks.Count - 1);
            var y = h / 2 - blockH / 2;
            Picture(card.HeadshotPath, x + colW / 2 - pic / 2, y, pic, team);
            y += pic + gap;
            Add(Line(name.Text, name.Font, _text, x, y + blocks[1] / 2, colW, TextAlign.Center));
            y += blocks[1] + gap;
            Add(Line(teamName.Text, teamName.Font, _text.MultiplyAlpha(0.8), x, y + blocks[2] / 2, colW, TextAlign.Center));
            y += blocks[2] + gap;
            Add(new RectItem(new RectD(x + colW / 2 - w * 0.04, y, w * 0.08, h * 0.006)) { Fill = team });
            y += blocks[3] + gap;
            if (points != null)
                Add(Line(points, pointsFont, _text.MultiplyAlpha(0.85), x, y + blocks[4] / 2, colW, TextAlign.Center));
        }

        /// <summary>
        /// Inserts the base fill at index 0 of the caller's list, so it comes first inside the
        /// clipped group; the list is changed in place.
        /// </summary>
        void Panel(RectD r, double height, List<DrawItem> inner)
        {
            // The height argument, not r.Height, scales radius, shadow and border; callers pass
            // h*0.16 or row*6.
            var radii = SportsPaint.Round(t.Radius(height));
            var shadow = SportsPaint.PanelShadow(t, height * 0.03, 0.4);
            if (shadow != null) Add(new RectItem(r) { Radii = radii, Shadow = shadow });
            inner.Insert(0, new RectItem(r) { Fill = _base });
            Add(new GroupItem(inner) { Clip = r, ClipRadii = radii });
            if (t.Design.BorderWidth > 0)
                Add(new RectItem(r) { Radii = radii, StrokeColor = _border, StrokeWidth = t.BorderWidth(height) });
        }

        public void Teams(TeamCard first, TeamCard second)
        {
            var col = w * 0.34;
            var gap = w * 0.04;
            var vsW = m.Width("VS", Font(h * 0.08, 900));
            var total = col * 2 + vsW + gap * 2;
            var x = (w - total) / 2;
            TeamColumn(first, x, col);
            Versus(x + col + gap, h / 2);
            TeamColumn(second, x + col + gap + vsW + gap, col);
        }

        /// <summary>
        /// Shows the logo, or a team-coloured tile with the short name when the logo is missing,
        /// above a panel holding name and score.
        /// </summary>
        void TeamColumn(TeamCard card, double x, double colW)
        {
            var side = h * 0.32;
            var nameFont = Font(h * 0.045, 900);
            var scoreFont = Font(h * 0.08, 900, digits: true);
            // The panel is w*0.3 wide while the column is w*0.34, and it is centred in the column.
            var panelWidth = w * 0.3;
            var nameTitle = SportsPaint.Line(m, t.Name(card.Name), nameFont, panelWidth - h * 0.06, 0.4);
            // Name, 0.005 h gap, score, plus 0.01 h padding above and below (the 0.02 h).
            var blockH = SportsPaint.Height(m, nameTitle.Font) + h * 0.005 + SportsPaint.Height(m, scoreFont) + h * 0.02;
            var groupH = side + h * 0.02 + blockH;
            var y = h / 2 - groupH / 2;
            var pic = new RectD(x + colW / 2 - side / 2, y, side, side);
            if (Has(card.LogoPath))
            {
                // Logos use Contain, unlike headshots, which use Fill.
                Add(new ImageItem(card.LogoPath!, pic) { Fit = ImageFit.Contain });
            }
            else
            {
                var radii = SportsPaint.Round(Math.Max(t.Radius(side), side * 0.02));
                var items = new List<DrawItem>
                {
                    new RectItem(pic) { Fill = SportsPaint.TeamFill(t, card.ColorHex) }
                };
                if (SportsPaint.TeamStripe(t, card.ColorHex) is { } shortStripe)
                    items.Add(new RectItem(new RectD(pic.X, pic.MaxY - side * 0.06, side, side * 0.06))
                        { Fill = shortStripe });
                var sf = Font(h * 0.09, 900);
                var shortTitle = SportsPaint.Line(m, card.ShortName, sf, side - side * 0.12, 0.4);
                items.Add(Line(shortTitle.Text, shortTitle.Font, _text, pic.X, pic.MidY, pic.Width, TextAlign.Center));
                Add(new GroupItem(items) { Clip = pic, ClipRadii = radii });
                if (t.Design.BorderWidth > 0)
                    Add(new RectItem(pic) { Radii = radii, StrokeColor = _border, StrokeWidth = t.BorderWidth(side) });
            }
            y += side + h * 0.02;
            var blockW = panelWidth;
            var panel = new RectD(x + colW / 2 - blockW / 2, y, blockW, blockH);
            var nameHeight = SportsPaint.Height(m, nameTitle.Font);
            var inner = new List<DrawItem>
            {
                Line(nameTitle.Text, nameTitle.Font, _text, panel.X, panel.Y + h * 0.01 + nameHeight / 2, panel.Width,
                    TextAlign.Center),
                Line(card.Score.ToString(CultureInfo.InvariantCulture), scoreFont, _text, panel.X,
                    panel.Y + h * 0.01 + nameHeight + h * 0.005 + SportsPaint.Height(m, scoreFont) / 2, panel.Width, TextAlign.Center)
            };
            Panel(panel, h * 0.16, inner);
        }

        /// <summary>
        /// Two side-by-side score tables of up to ten rows each, top-aligned and centred on the
        /// taller one.
        /// </summary>
        public void Box(TeamCard first, IReadOnlyList<BoxScoreLine> firstLines, TeamCard second, IReadOnlyList<BoxScoreLine> secondLines)
        {
            var width = w * 0.40;
            var gap = w * 0.03;
            var row = h * 0.05;
            // Header is 1.3 rows; an empty table gets the message height plus 0.6 row. For
            // example, 3 lines give 4.3 rows and 12 lines give 11.3 rows, because the count is
            // capped at 10.
            double Height(IReadOnlyList<BoxScoreLine> lines)
                => row * 1.3 + (lines.Count == 0
                    ? SportsPaint.Height(m, Font(row * 0.45, 500)) + row * 0.6
                    : Math.Min(10, lines.Count) * row);
            // Both columns share this top y, so the shorter table hangs from the same top edge as
            // the taller one.
            var y = h / 2 - Math.Max(Height(firstLines), Height(secondLines)) / 2;
            var total = width * 2 + gap;
            var x = (w - total) / 2;
            BoxColumn(first, firstLines, x, y, width, row, Height(firstLines));
            BoxColumn(second, secondLines, x + width + gap, y, width, row, Height(secondLines));
        }

        /// <summary>
        /// The header holds the name on the left and the score right-aligned, with 0.3-row insets
        /// and a 0.3-row gap between them.
        /// </summary>
        void BoxColumn(TeamCard team, IReadOnlyList<BoxScoreLine> lines, double x, double y, double colW, double row, double height)
        {
            var full = new RectD(x, y, colW, height);
            var items = new List<DrawItem>();
            var header = new RectD(x, y, colW, row * 1.3);
            items.Add(new RectItem(header) { Fill = SportsPaint.TeamFill(t, team.ColorHex) });
            if (SportsPaint.TeamStripe(t, team.ColorHex) is { } stripe)
                items.Add(new RectItem(new RectD(x, header.MaxY - row * 0.1, colW, row * 0.1)) { Fill = stripe });
            var scoreFont = Font(row * 0.70, 900, digits: true);
            var scoreText = team.Score.ToString(CultureInfo.InvariantCulture);
            var scoreW = m.Width(scoreText, scoreFont);
            var nameTitle = SportsPaint.Line(m, t.Name(team.Name),
                Font(row * 0.6, 900), colW - row * 0.6 - scoreW - row * 0.3, 0.5);
            items.Add(Line(nameTitle.Text, nameTitle.Font, _text, x + row * 0.3, header.MidY, nameTitle.Width));
            items.Add(Line(scoreText, scoreFont, _text, x + colW - row * 0.3 - scoreW, header.MidY, scoreW));
            var top = header.MaxY;
            var i = 0;
            // Take(10) matches the Math.Min(10, …) cap in Box's height calculation.
            foreach (var line in lines.Take(10))
            {
                var r = new RectD(x, top, colW, row);
                // Rows alternate between 0.08 and 0.03 text-colour shading by index.
                items.Add(new RectItem(r) { Fill = _text.MultiplyAlpha(i % 2 == 0 ? 0.08 : 0.03) });
                var numberFont = Font(row * 0.45, 700, digits: true);
                // The number column is at least 0.8 row wide and trailing-aligned, so numbers line
                // up on their right edge.
                var numberW = Math.Max(row * 0.8, m.Width(line.Number, numberFont));
                items.Add(Line(line.Number, numberFont, _text.MultiplyAlpha(0.6),
                    x + row * 0.3, r.MidY, numberW, TextAlign.Trailing));
                var pointsFont = Font(row * 0.50, 800, digits: true);
                var pointsText = line.Points.ToString(CultureInfo.InvariantCulture);
                var pointsW = m.Width(pointsText, pointsFont);
                var nx = x + row * 0.3 + numberW + row * 0.3;
                // The player name fills the space between the number column and the right-aligned
                // points.
                var playerName = SportsPaint.Line(m, line.Name, Font(row * 0.45, 600),
                    x + colW - row * 0.3 - pointsW - row * 0.3 - nx, 0.5);
                items.Add(Line(playerName.Text, playerName.Font, _text, nx, r.MidY, playerName.Width));
                items.Add(Line(pointsText, pointsFont, _text, x + colW - row * 0.3 - pointsW, r.MidY, pointsW));
                top += row; i++;
            }
            // The localized placeholder is shown only when there are no lines.
            if (lines.Count == 0)
            {
                var emptyFont = Font(row * 0.45, 500);
                var text = L10n.Get("No points yet");
                items.Add(Line(text, emptyFont, _text.MultiplyAlpha(0.6), x + row * 0.3,
                    top + row * 0.3 + SportsPaint.Height(m, emptyFont) / 2, m.Width(text, emptyFont)));
            }
            // row*6 sets the scale of the panel's radius, shadow and border, not its height, which
            // is full.Height.
            Panel(full, row * 6, items);
        }
    }
}
