/*
 * Builds the draw list for one full-frame sports graphic: lane strips, event boards, lower thirds,
 * tickers, player and bout bugs, and brackets. Canvas creates one Painter for the frame size,
 * picks a layout method from the content's runtime type, and then wraps the Painter's accumulated
 * Items in a DrawList. Every layout method appends shapes and text to that one list, sizing
 * everything from fractions of the frame width and height. Board, LowerThird, PlayerBug, BoutBug
 * and Bracket build a private inner list and hand it to Framed, which adds the shadow, the rounded
 * clip and the border around it. Text is fitted and measured through the ITextMeasurer, so layouts
 * adapt to the fonts in use.
 */
using System.Globalization;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Sports.Graphics;

/// <summary>
/// The renderer's per-kind compositions. Each function turns event content into a
/// <see cref="DrawList"/>.
/// </summary>
public static class EventGraphicsDraw
{
    /// <summary>
    /// Red used by Ticker for an item value when the item is flagged Negative.
    /// </summary>
    public static readonly OverlayColor Negative = new(1.0, 0.35, 0.3);

    /// <summary>Gold, silver, bronze; translucent white otherwise.</summary>
    public static OverlayColor PlaceColor(int place)
    {
        // Places 1, 2 and 3 get fixed opaque colours. Every other value, including 0 and negative
        // numbers, gets white at 0.85 alpha.
        return place switch
        {
            1 => new OverlayColor(1.0, 0.84, 0.04),
            2 => new OverlayColor(0.82, 0.82, 0.84),
            3 => new OverlayColor(0.78, 0.49, 0.23),
            _ => OverlayColor.White.WithAlpha(0.85)
        };
    }

    /// <summary>
    /// A full-frame event-graphics canvas.
    /// </summary>
    public static DrawList Canvas(
        ITextMeasurer m, SportsEventGraphicContent content, SportsGraphicTheme theme,
        string? accentHex, double w, double h)
    {
        // The accent colour comes from SportsPaint.Hex, which is given accentHex and
        // SportsPaint.Blue. The theme, measurer and frame size are captured once and shared by
        // every layout call on this painter.
        var p = new Painter(m, theme, SportsPaint.Hex(accentHex, SportsPaint.Blue), w, h);
        // Content of a type not matched here adds nothing, so the result is an empty DrawList that
        // still has the full frame size.
        switch (content)
        {
            case SportsEventGraphicContent.LaneStrip s:
                p.LaneStrip(s.Lanes, s.Record);
                break;
            case SportsEventGraphicContent.Board b:
                // Dim is called before Board and Bracket, so the dark full-frame wash comes ahead
                // of the panel in the item list.
                p.Dim();
                p.Board(b.Content);
                break;
            case SportsEventGraphicContent.LowerThird t:
                p.LowerThird(t.Title, t.Subtitle, t.Badge);
                break;
            case SportsEventGraphicContent.Ticker t:
                p.Ticker(t.Label, t.Items);
                break;
            case SportsEventGraphicContent.PlayerBug pb:
                p.PlayerBug(pb.Value, pb.Name, pb.Detail, pb.Negative);
                break;
            case SportsEventGraphicContent.BoutBug bb:
                p.BoutBug(bb.Content);
                break;
            case SportsEventGraphicContent.Bracket bk:
                p.Dim();
                p.Bracket(bk.Content);
                break;
        }
        // The painter's list is handed over as the canvas content; the painter is not used again
        // after this.
        return new DrawList(w, h, p.Items);
    }

    /// <summary>
    /// Collects items for one frame in the order the layout methods append them. Each public method
    /// lays out one graphic kind against the captured width w and height h.
    /// </summary>
    private sealed class Painter(
        ITextMeasurer m, SportsGraphicTheme t, OverlayColor accent, double w, double h)
    {
        /// <summary>
        /// Every call appends to this list, so the order of calls is the order of items in the
        /// resulting DrawList.
        /// </summary>
        public readonly List<DrawItem> Items = [];

        /// <summary>
        /// Theme colours are resolved once per painter and reused by every layout method.
        /// </summary>
        private readonly OverlayColor _text = SportsPaint.Text(t);
        private readonly OverlayColor _base = SportsPaint.Base(t);
        private readonly OverlayColor _border = SportsPaint.Border(t);

        private void Add(DrawItem i)
        {
            Items.Add(i);
        }

        private FontSpec Font(double size, int weight, bool digits = false)
        {
            return SportsPaint.Font(t.Design, size, weight, digits);
        }

        public void Dim()
        {
            // A 55% black rectangle covering the whole frame.
            Add(new RectItem(new RectD(0, 0, w, h)) { Fill = OverlayColor.Black.WithAlpha(0.55) });
        }

        private (string Text, FontSpec Font, double Width) Fit(
            string text, double size, int weight, double maxWidth, bool digits = false)
        {
            // Fits text to maxWidth with the theme font through SportsPaint.Line, passing 0.4 as
            // its last argument. Callers use the returned Width to place whatever follows the
            // text.
            return SportsPaint.Line(m, text, Font(size, weight, digits), maxWidth, 0.4);
        }

        private void Text(
            (string Text, FontSpec Font, double Width) line,
            OverlayColor color, double x, double midY,
            double? width = null, TextAlign align = TextAlign.Leading)
        {
            // Draws a fitted line centred vertically on midY. The box width is the explicit width,
            // or else the measured width, plus one unit.
            Add(SportsPaint.TextAt(m, line.Text, line.Font, color, x, midY, (width ?? line.Width) + 1, align));
        }

        /// <summary>
        /// A framed panel: shadow, clip to the rounded rect, let the inner list draw.
        /// </summary>
        private void Framed(RectD r, double radiusHeight, double borderHeight, double shadowRadius, List<DrawItem> inner)
        {
            // Corner radii come from the theme, scaled by radiusHeight. A shadow rectangle is
            // added only when shadowRadius is positive and the theme returns a shadow, so Bracket,
            // which passes 0, gets none.
            var radii = SportsPaint.Round(t.Radius(radiusHeight));
            if (shadowRadius > 0)
            {
                var shadow = SportsPaint.PanelShadow(t, shadowRadius, 0.4, y: 0);
                if (shadow is not null)
                {
                    Add(new RectItem(r) { Radii = radii, Shadow = shadow });
                }
            }
            // All inner content goes into one group clipped to the rounded panel, so fills that
            // reach the edges take on its corners.
            Add(new GroupItem(inner) { Clip = r, ClipRadii = radii });
            // The border is appended after the content so it comes last. It is skipped when the
            // theme border width is zero or the caller passes borderHeight 0, as PlayerBug does.
            if (t.Design.BorderWidth > 0 && borderHeight > 0)
            {
                Add(new RectItem(r) { Radii = radii, StrokeColor = _border, StrokeWidth = t.BorderWidth(borderHeight) });
            }
        }

        // ------------------------------------------------------------------
        // Lane strip
        // ------------------------------------------------------------------

        public void LaneStrip(IReadOnlyList<LaneStripLine> lanes, string? record)
        {
            // The lane count is clamped to at least 1 so an empty list does not divide by zero;
            // with no lanes only the record tag can be drawn.
            var lanesN = Math.Max(lanes.Count, 1);
            var rowHeight = h / lanesN;
            // The square cell is half a row, capped at 4.5% of the frame height. For example,
            // h=1080 with 8 lanes gives rowHeight 135 and cell min(67.5, 48.6) = 48.6.
            var cell = Math.Min(rowHeight * 0.5, h * 0.045);

            for (var i = 0; i < lanes.Count; i++)
            {
                var line = lanes[i];
                double x = w * 0.02;
                // The cell is vertically centred in its row, and mid is the shared text centre
                // line for every element in that row.
                var y = rowHeight * i + (rowHeight - cell) / 2;
                var mid = y + cell / 2;
                Add(new RectItem(new RectD(x, y, cell, cell))
                {
                    Fill = accent,
                    Radii = SportsPaint.Round(cell * 0.18)
                });
                // The lane number is drawn in black, centred on the accent square, with a digit
                // font fitted to the cell width.
                Text(Fit(line.Lane.ToString(CultureInfo.InvariantCulture), cell * 0.62, 800, cell, digits: true),
                    OverlayColor.Black, x, mid, width: cell, align: TextAlign.Center);
                // After each piece, x advances by that piece's width plus a gap of 0.3 cell.
                x += cell + cell * 0.3;

                var name = Fit(line.Name, cell * 0.55, 700, 1e6);
                var team = Fit(line.Team, cell * 0.45, 500, 1e6);
                // The name pill is the name width plus 0.35 cell of padding on each side. The team
                // text and its 0.25 cell gap add to this only when the fitted team text has a
                // nonzero width.
                var nameW = cell * 0.7 + name.Width + (team.Width > 0 ? cell * 0.25 + team.Width : 0);
                Add(new RectItem(new RectD(x, y, nameW, cell))
                {
                    Fill = _base,
                    Radii = SportsPaint.Round(cell * 0.15)
                });
                Text(name, _text, x + cell * 0.35, mid);
                // The team is drawn after the name at 65% alpha. An empty team adds no width and
                // no text.
                if (team.Width > 0)
                {
                    Text(team, _text.MultiplyAlpha(0.65), x + cell * 0.35 + name.Width + cell * 0.25, mid);
                }
                x += nameW + cell * 0.3;

                // The optional mark gets a white pill with 0.3 cell of padding on each side and
                // black centred text.
                if (line.Mark is not null)
                {
                    var markFit = Fit(line.Mark, cell * 0.58, 800, 1e6, digits: true);
                    var markW = markFit.Width + cell * 0.6;
                    Add(new RectItem(new RectD(x, y, markW, cell))
                    {
                        Fill = OverlayColor.White,
                        Radii = SportsPaint.Round(cell * 0.15)
                    });
                    Text(markFit, OverlayColor.Black, x, mid, width: markW, align: TextAlign.Center);
                    x += markW + cell * 0.3;
                }
                // The place pill is drawn only when the lane has a place; it is coloured by
                // PlaceColor, so places 1 to 3 get medal colours.
                if (line.Place is { } place)
                {
                    var placeFit = Fit(place.ToString(CultureInfo.InvariantCulture), cell * 0.6, 900, 1e6, digits: true);
                    // The place pill is at least square, so one-digit places stay as wide as the
                    // lane square.
                    var placeW = Math.Max(cell, placeFit.Width);
                    Add(new RectItem(new RectD(x, y, placeW, cell))
                    {
                        Fill = PlaceColor(place),
                        Radii = SportsPaint.Round(cell * 0.15)
                    });
                    Text(placeFit, OverlayColor.Black, x, mid, width: placeW, align: TextAlign.Center);
                }
            }

            // The record tag is right-aligned 3% of the width in from the frame edge and placed
            // near the top of the first row.
            if (record is not null)
            {
                var f = Fit(record, cell * 0.5, 700, 1e6);
                var recordWidth = f.Width + cell * 0.8;
                // The tag's width is the record text plus 0.4 cell of padding on each side, and
                // its height is 0.9 cell.
                var r = new RectD(w - w * 0.03 - recordWidth, rowHeight * 0.1, recordWidth, cell * 0.9);
                // A base-coloured fill with a narrow accent stripe on its left edge, both clipped
                // to the rounded tag.
                Add(new GroupItem([
                    new RectItem(r) { Fill = _base },
                    new RectItem(new RectD(r.X, r.Y, cell * 0.12, r.Height)) { Fill = accent }
                ]) { Clip = r, ClipRadii = SportsPaint.Round(cell * 0.15) });
                Text(f, _text, r.X, r.MidY, width: r.Width, align: TextAlign.Center);
            }
        }

        // ------------------------------------------------------------------
        // The event board
        // ------------------------------------------------------------------

        public void Board(BoardContent board)
        {
            // The board panel is 62% of the frame wide and centred in both directions.
            var barWidth = w * 0.62;
            var rows = Math.Max(board.Rows.Count, 6);
            // Row height is 5.5% of h, reduced when the rows would take more than 62% of h. The
            // row count used here is never below 6, so short boards do not get taller rows. For
            // h=1080: six rows or fewer give 59.4; twelve rows give 669.6/12 = 55.8.
            var rowHeight = Math.Min(h * 0.055, h * 0.62 / rows);
            var cellSize = rowHeight * 0.55;
            // The number and note columns are reserved for every row if any single row uses them,
            // which keeps the columns aligned.
            var hasNumbers = board.Rows.Any(r => r.Number.Length > 0);
            var hasNotes = board.Rows.Any(r => r.Note.Length > 0);
            var gutter = rowHeight * 0.4;

            var headerFont = Font(rowHeight * 0.75, 800);
            var headerHeight = SportsPaint.Height(m, headerFont) + rowHeight * 0.7;
            // The cut band height is computed whenever CutAfter is set, but it is only added to
            // the panel height when hasCut holds.
            var cutHeight = board.CutAfter is not null ? rowHeight * 0.6 : 0;
            var footerFont = Font(rowHeight * 0.4, 700);
            // A separate footer band exists only when there is no cut. When a cut exists, the
            // footer text is drawn inside the cut line instead.
            var footerBandHeight = board.CutAfter is null && board.Footer is not null
                ? SportsPaint.Height(m, footerFont) + rowHeight * 0.6 : 0;
            // A cut counts only when its index is below the row count, which matches the only
            // indexes at which the row loop draws it.
            var hasCut = board.CutAfter is { } c && c < board.Rows.Count;
            // The panel height is the header, all rows, the optional cut, the optional footer
            // band, and 0.2 row of bottom padding.
            var barHeight = headerHeight + board.Rows.Count * rowHeight
                + (hasCut ? cutHeight : 0) + footerBandHeight + rowHeight * 0.2;
            var bar = new RectD((w - barWidth) / 2, (h - barHeight) / 2, barWidth, barHeight);

            // Board content is collected here, not in Items, so Framed can clip it to the rounded
            // panel. The base fill comes first.
            var inner = new List<DrawItem> { new RectItem(bar) { Fill = _base } };
            var x = bar.X + gutter;

            // The title may use up to 60% of the panel width. The subtitle gets what is left after
            // both gutters, the title and a 0.4 row gap, so a long title leaves less room for it.
            var titleFit = SportsPaint.Line(m, board.Title, headerFont, barWidth * 0.6, 0.4);
            var metaFit = SportsPaint.Line(m, board.Subtitle,
                Font(rowHeight * 0.48, 700), barWidth - 2 * gutter - titleFit.Width - rowHeight * 0.4, 0.4);
            var titleMetrics = m.Metrics(titleFit.Font);
            var metaMetrics = m.Metrics(metaFit.Font);
            // headerY is the shared baseline for the title and subtitle. Each text box is moved up
            // by its own font's ascent, so the two fonts line up on that baseline.
            var headerY = bar.Y + rowHeight * 0.35 + titleMetrics.Ascent;
            // Push and PushText mirror Add and Text but write into the board's inner list.
            void Push(DrawItem i)
            {
                inner.Add(i);
            }
            void PushText((string Text, FontSpec Font, double Width) line,
                OverlayColor color, double x, double midY,
                double? width = null, TextAlign align = TextAlign.Leading)
            {
                inner.Add(SportsPaint.TextAt(m, line.Text, line.Font, color, x, midY, (width ?? line.Width) + 1, align));
            }
            Push(new TextItem(titleFit.Text, titleFit.Font, _text,
                new RectD(x, headerY - titleMetrics.Ascent, titleFit.Width + 1, titleMetrics.LineHeight)));
            // The subtitle is drawn in the accent colour only if the fitted text is not empty.
            if (metaFit.Text.Length > 0)
            {
                Push(new TextItem(metaFit.Text, metaFit.Font, accent,
                    new RectD(x + titleFit.Width + rowHeight * 0.4, headerY - metaMetrics.Ascent,
                        metaFit.Width + 1, metaMetrics.LineHeight)));
            }
            // An accent rule along the bottom of the header, 5% of a row thick but never thinner
            // than 1.
            Push(new RectItem(new RectD(bar.X, bar.Y + headerHeight - Math.Max(1, rowHeight * 0.05),
                barWidth, Math.Max(1, rowHeight * 0.05))) { Fill = accent });

            // The row cursor y starts under the header and moves down one row height per row, plus
            // the cut height once.
            var y = bar.Y + headerHeight;
            for (var i = 0; i < board.Rows.Count; i++)
            {
                var row = board.Rows[i];
                // The cut band goes before the row whose index equals CutAfter. With CutAfter 8,
                // rows 0 to 7 sit above the line and row 8 onward below it.
                if (board.CutAfter == i)
                {
                    var yy = y + cutHeight / 2;
                    var tick = Math.Max(1, rowHeight * 0.04);
                    var tickColor = SportsPaint.Orange.MultiplyAlpha(0.7);
                    if (board.Footer is { } footer)
                    {
                        var f = Fit(footer, rowHeight * 0.36, 700, barWidth, false);
                        // With footer text, the orange line is split into two equal segments on
                        // each side of the text, with a 0.3 row gap around it. Each segment is
                        // clamped at zero width when the text is too wide.
                        var segment = (barWidth - 2 * gutter - f.Width - 2 * rowHeight * 0.3) / 2;
                        Push(new RectItem(new RectD(x, yy - tick / 2, Math.Max(0, segment), tick))
                        { Fill = tickColor });
                        PushText(f, SportsPaint.Orange, x + segment + rowHeight * 0.3, yy);
                        Push(new RectItem(new RectD(x + segment + rowHeight * 0.6 + f.Width,
                            yy - tick / 2, Math.Max(0, segment), tick)) { Fill = tickColor });
                    }
                    else
                    {
                        // Without footer text, one orange rule spans the panel between the
                        // gutters.
                        Push(new RectItem(new RectD(x, yy - tick / 2, barWidth - 2 * gutter, tick))
                        { Fill = tickColor });
                    }
                    // Rows after the cut move down by the cut height.
                    y += cutHeight;
                }

                var rect = new RectD(bar.X, y, barWidth, rowHeight);
                // Every odd-indexed row gets a faint white stripe for alternating shading.
                if (i % 2 == 1)
                {
                    Push(new RectItem(rect) { Fill = OverlayColor.White.WithAlpha(0.05) });
                }
                // Dimmed rows draw every element at 60% of its normal alpha.
                var alpha = row.Dimmed ? 0.6 : 1.0;
                var midY = rect.MidY;
                double left = x;

                // Ordinal · number · merged value text · name/detail · trailing note.
                PushText(Fit(row.Place, cellSize, 800, rowHeight * 0.9, digits: true),
                    _text.MultiplyAlpha(alpha), left, midY);
                left += rowHeight * 0.9 + rowHeight * 0.3;
                // The number column takes the same 0.9 row plus 0.3 gap as the place column. It is
                // reserved even for rows with an empty number, so names stay aligned.
                if (hasNumbers)
                {
                    PushText(Fit(row.Number, cellSize * 0.9, 600, rowHeight * 0.9, digits: true),
                        _text.MultiplyAlpha(0.7 * alpha), left, midY);
                    left += rowHeight * 0.9 + rowHeight * 0.3;
                }

                var right = bar.MaxX - gutter;
                // Columns are laid out from the right as well: the note is right-aligned in a 1.5
                // row box at the gutter, and the value comes before it.
                if (hasNotes)
                {
                    PushText(Fit(row.Note, cellSize * 0.75, 700, rowHeight * 1.5, digits: true),
                        accent.MultiplyAlpha(alpha), right - rowHeight * 1.5, midY,
                        width: rowHeight * 1.5, align: TextAlign.Trailing);
                    right -= rowHeight * 1.5 + rowHeight * 0.3;
                }

                // The value may use up to 30% of the panel width and is right-aligned in a block
                // at least 1.6 rows wide.
                var block = Fit(row.Value, cellSize, 800, barWidth * 0.3, digits: true);
                var blockWidth = Math.Max(rowHeight * 1.6, block.Width);
                PushText(block, _text.MultiplyAlpha(alpha), right - blockWidth, midY,
                    width: blockWidth, align: TextAlign.Trailing);
                right -= blockWidth + rowHeight * 0.2;

                // The name gets whatever lies between the left columns and the value block, never
                // negative. The detail follows at 60% alpha only if more than the 0.25 row gap is
                // left after the name.
                var nameWidth = Math.Max(0, right - left);
                var name = Fit(row.Name, cellSize, 700, nameWidth);
                PushText(name, _text.MultiplyAlpha(alpha), left, midY);
                if (row.Detail.Length > 0 && nameWidth - name.Width - rowHeight * 0.25 > 0)
                {
                    PushText(Fit(row.Detail, cellSize * 0.8, 500, nameWidth - name.Width - rowHeight * 0.25,
                        false), _text.MultiplyAlpha(0.6 * alpha),
                        left + name.Width + rowHeight * 0.25, midY);
                }
                y += rowHeight;
            }

            // The footer band text is drawn under the last row, centred vertically in the band.
            if (footerBandHeight > 0 && board.Footer is { } footerText)
            {
                PushText(Fit(footerText, rowHeight * 0.4, 700, barWidth - 2 * gutter, false),
                    SportsPaint.Orange, x, y + footerBandHeight / 2);
            }

            // The shadow radius is 1% of h. The radius and border scales are h*0.5 and h*0.3,
            // interpreted by the theme.
            Framed(bar, h * 0.5, h * 0.3, h * 0.01, inner);
        }

        // ------------------------------------------------------------------
        // Lower third / ticker / bugs
        // ------------------------------------------------------------------

        public void LowerThird(string title, string subtitle, string? badge)
        {
            // The bar is 12% of the frame tall, sits 8% of h above the bottom edge, and starts 6%
            // of w from the left.
            var barHeight = h * 0.12;
            var x = w * 0.06;
            var left = x;
            // left keeps the starting x so the framed outline can cover both the badge and the
            // bar.
            var rowY = h - h * 0.08 - barHeight;
            var items = new List<DrawItem>();

            // The badge box is at least square and otherwise the badge text plus 0.22 bar of
            // padding on each side; the bar then starts right after it.
            if (badge is not null)
            {
                var f = SportsPaint.Line(m, badge, Font(barHeight * 0.55, 900, digits: true), w, 0.4);
                var width = Math.Max(barHeight, f.Width + barHeight * 0.44);
                items.Add(new RectItem(new RectD(x, rowY, width, barHeight)) { Fill = accent });
                items.Add(SportsPaint.TextAt(m, f.Text, f.Font, OverlayColor.Black, x, rowY + barHeight / 2, width,
                    TextAlign.Center));
                x += width;
            }

            // The bar is always 46% of the frame width, so a badge moves the bar right without
            // shrinking it.
            var bar = new RectD(x, rowY, w * 0.46, barHeight);
            items.Add(new RectItem(bar) { Fill = _base });
            // A thin accent strip along the bottom 6% of the bar.
            items.Add(new RectItem(new RectD(bar.X, bar.MaxY - barHeight * 0.06, bar.Width, barHeight * 0.06))
            { Fill = accent });

            // The text may use the bar width minus 0.25 bar of padding on each side. The title
            // first goes through the theme's Name function.
            var textWidth = bar.Width - barHeight * 0.5;

            var nameFit = SportsPaint.Line(m, t.Name(title), Font(barHeight * 0.32, 800), textWidth, 0.4);
            var nameH = SportsPaint.Height(m, nameFit.Font);
            // With a subtitle, the name and subtitle are stacked with a 0.04 bar gap and the pair
            // is centred on the bar. Without one, the name alone is centred.
            if (subtitle.Length > 0)
            {
                var metaFit = SportsPaint.Line(m, subtitle, Font(barHeight * 0.2, 500), textWidth, 0.4);
                var metaH = SportsPaint.Height(m, metaFit.Font);
                var y = bar.MidY - (nameH + barHeight * 0.04 + metaH) / 2;
                items.Add(SportsPaint.TextAt(m, nameFit.Text, nameFit.Font, _text,
                    bar.X + barHeight * 0.25, y + nameH / 2, nameFit.Width + 1));
                items.Add(SportsPaint.TextAt(m, metaFit.Text, metaFit.Font,
                    _text.MultiplyAlpha(0.85), bar.X + barHeight * 0.25, y + nameH + barHeight * 0.04 + metaH / 2,
                    metaFit.Width + 1));
            }
            else
            {
                items.Add(SportsPaint.TextAt(m, nameFit.Text, nameFit.Font, _text,
                    bar.X + barHeight * 0.25, bar.MidY, nameFit.Width + 1));
            }
            // One frame spans the badge and the bar, so they share the shadow, the rounded clip
            // and the border.
            Framed(new RectD(left, rowY, bar.MaxX - left, barHeight), barHeight, barHeight,
                barHeight * 0.1, items);
        }

        public void Ticker(string label, IReadOnlyList<TickerItem> items)
        {
            // A full-width bar 4.5% of the frame tall, flush with the bottom edge.
            var barHeight = h * 0.045;
            var y = h - barHeight;
            var fullRect = new RectD(0, y, w, barHeight);
            Add(new RectItem(fullRect) { Fill = _base });

            // The label sits on an accent block that is the label text plus 0.4 bar of padding on
            // each side.
            var tagFit = SportsPaint.Line(m, label, Font(barHeight * 0.5, 900), w, 0.4);
            var tagWidth = tagFit.Width + barHeight * 0.8;
            Add(new RectItem(new RectD(0, y, tagWidth, barHeight)) { Fill = accent });
            Add(SportsPaint.TextAt(m, tagFit.Text, tagFit.Font, OverlayColor.Black, 0,
                y + barHeight / 2, tagWidth, TextAlign.Center));

            // Item text goes into a separate list so it can be clipped between the label block and
            // the right edge.
            var itemInner = new List<DrawItem>();
            var x = tagWidth + barHeight * 0.5;
            for (var i = 0; i < items.Count; i++)
            {
                // Consecutive items are separated by 0.6 bar, added before every item but the
                // first.
                if (i > 0)
                {
                    x += barHeight * 0.6;
                }
                var item = items[i];
                // Each item is drawn as position, name and value, in that order. The value turns
                // red when the item is negative.
                foreach (var (text, size, weight, color) in new (string, double, int, OverlayColor)[]
                             {
                                 (item.Position, barHeight * 0.45, 600, _text.MultiplyAlpha(0.75)),
                                 (item.Name, barHeight * 0.48, 700, _text),
                                 (item.Value, barHeight * 0.48, 800, item.Negative ? Negative : _text)
                             })
                {
                    // Empty parts are skipped entirely and add no spacing.
                    if (text.Length == 0)
                    {
                        continue;
                    }
                    // A digit font is used for the position and value (weights 600 and 800) but
                    // not for the name (weight 700).
                    var segment = Font(size, weight, digits: weight != 700);
                    var width = m.Width(text, segment);
                    itemInner.Add(SportsPaint.TextAt(m, text, segment, color, x, y + barHeight / 2, width + 1));
                    x += width + barHeight * 0.18;
                }
                // Removes the 0.18 bar spacing added after the item's last part, so only the 0.6
                // separator lies between items. If all three parts are empty, this still moves x
                // back.
                x -= barHeight * 0.18;
            }
            // Items running past w minus half a bar height are clipped, not wrapped or scaled.
            Add(new GroupItem(itemInner)
            {
                Clip = new RectD(tagWidth, y, w - tagWidth - barHeight * 0.5, barHeight)
            });
            // An accent line across the top of the ticker, at least 1 unit thick.
            Add(new RectItem(new RectD(0, y, w, Math.Max(1, barHeight * 0.06))) { Fill = accent });
        }

        public void PlayerBug(string value, string name, string detail, bool negative)
        {
            // The bug is 8.5% of the frame tall, sits 7.5% of h above the bottom, and starts 4% of
            // w from the left.
            var barHeight = h * 0.085;
            var x = w * 0.04;
            var y = h - h * 0.075 - barHeight;

            var valueFit = SportsPaint.Line(m, value, Font(barHeight * 0.5, 900, digits: true), w, 0.4);
            // The value box is the value text plus 0.25 bar of padding on each side, but at least
            // 1.1 bars wide.
            var valueWidth = Math.Max(barHeight * 1.1, valueFit.Width + barHeight * 0.5);
            var nameFit = Font(barHeight * 0.3, 800);
            var detailFit = Font(barHeight * 0.2, 600);
            var nameWidth = m.Width(name, nameFit);
            var detailWidth = m.Width(detail, detailFit);
            // The name block is sized to the wider of the name and the detail plus half a bar of
            // padding. These texts are measured, not fitted, so they are never shortened.
            var nameBlock = Math.Max(nameWidth, detailWidth) + barHeight * 0.5;

            var bug = new RectD(x, y, valueWidth + nameBlock, barHeight);
            var items = new List<DrawItem>
            {
                new RectItem(new RectD(x, y, valueWidth, barHeight))
                { Fill = negative ? new OverlayColor(0.86, 0.18, 0.16) : SportsPaint.Gray },
                SportsPaint.TextAt(m, valueFit.Text, valueFit.Font, _text, x, y + barHeight / 2,
                    valueWidth, TextAlign.Center),
                new RectItem(new RectD(x + valueWidth, y, nameBlock, barHeight)) { Fill = _base }
            };

            var nameHeight = SportsPaint.Height(m, nameFit);
            // An empty detail has zero height, so the name alone is centred in the bar. Otherwise
            // the name and detail are stacked with a 0.05 bar gap and centred as a pair.
            var detailHeight = detail.Length > 0 ? SportsPaint.Height(m, detailFit) : 0;
            var nameY = y + barHeight / 2 - (nameHeight + (detailHeight > 0
                ? barHeight * 0.05 + detailHeight : 0)) / 2;
            items.Add(SportsPaint.TextAt(m, name, nameFit, _text, x + valueWidth + barHeight * 0.25,
                nameY + nameHeight / 2, nameWidth + 1));
            if (detailHeight > 0)
            {
                items.Add(SportsPaint.TextAt(m, detail, detailFit, _text.MultiplyAlpha(0.75),
                    x + valueWidth + barHeight * 0.25, nameY + nameHeight + barHeight * 0.05 + detailHeight / 2,
                    detailWidth + 1));
            }
            // A borderHeight of 0 means Framed adds no outline to this bug.
            Framed(bug, barHeight, 0, barHeight * 0.1, items);
        }

        public void BoutBug(BoutBugContent bug)
        {
            // The bug is one band, 7.5% of the frame tall, centred horizontally and 6% of h above
            // the bottom. The left side is drawn in red and the right in green.
            var band = h * 0.075;
            var hotColor = new OverlayColor(0.92, 0.2, 0.18);
            var coolColor = new OverlayColor(0.2, 0.78, 0.35);
            var nameFont = Font(band * 0.36, 800);
            var clubFont = Font(band * 0.2, 600);
            var scoreFont = Font(band * 0.6, 900, digits: true);
            // A name column is as wide as the wider of the name and the club, plus half a band of
            // padding.
            double NameW(BoutBugSide s)
            {
                return Math.Max(m.Width(s.Name, nameFont), m.Width(s.Club, clubFont)) + band * 0.5;
            }
            // A score box is at least 0.95 band wide, so single digits keep a steady width.
            double ScoreW(string v)
            {
                return Math.Max(band * 0.95, m.Width(v, scoreFont));
            }
            var timerFont = Font(band * 0.18, 700);
            var clockFont = Font(band * 0.34, 800, digits: true);
            // Joins Round and Period with a middle dot, dropping empty ones. Both empty give an
            // empty string, and the upper line is then omitted.
            var centerText = string.Join(" · ", new[] { bug.Round, bug.Period }.Where(x => x.Length > 0));
            // The centre column fits the wider of the round and period line and the clock. When
            // Clock is null, Place is shown and measured in its place.
            var centerWidth = Math.Max(m.Width(centerText, timerFont), m.Width(bug.Clock ?? bug.Place, clockFont))
                + band * 0.5;

            // Five segments from left to right: name, score, centre, score, name. Their sum is the
            // bug width.
            double[] sides = [NameW(bug.Left), ScoreW(bug.Left.Score), centerWidth, ScoreW(bug.Right.Score),
                NameW(bug.Right)];
            var width = sides.Sum();
            var x = (w - width) / 2;
            var y = h - h * 0.06 - band;
            var bugRect = new RectD(x, y, width, band);
            var inner = new List<DrawItem> { new RectItem(bugRect) { Fill = _base } };
            var topY = y;
            var mid = topY + band / 2;

            // Centres the name, and the club line under it when the club is not empty, on the
            // band's midline. The local h here is the name font height, not the frame height.
            void Name(BoutBugSide s, double left, double width, bool trailing)
            {
                var h = SportsPaint.Height(m, nameFont);
                var ch = s.Club.Length > 0 ? SportsPaint.Height(m, clubFont) : 0;
                var top = mid - (h + (ch > 0 ? band * 0.02 + ch : 0)) / 2;
                // The left name is trailing-aligned so it sits against its score box, and the
                // right name is leading-aligned.
                var align = trailing ? TextAlign.Trailing : TextAlign.Leading;
                inner.Add(SportsPaint.TextAt(m, s.Name, nameFont, _text, left + band * 0.25,
                    top + h / 2, width - band * 0.5, align));
                if (ch > 0)
                {
                    inner.Add(SportsPaint.TextAt(m, s.Club, clubFont, _text.MultiplyAlpha(0.7), left + band * 0.25,
                        top + h + band * 0.02 + ch / 2, width - band * 0.5, align));
                }
            }

            void Score(string value, OverlayColor color, bool lit, double left, double width)
            {
                var r = new RectD(left, topY, width, band);
                // A lit score box stays at full alpha and gets a white outline 6% of a band thick.
                // An unlit box is filled at 85% alpha with no outline.
                inner.Add(new RectItem(r) { Fill = color.MultiplyAlpha(lit ? 1 : 0.85) });
                if (lit)
                {
                    inner.Add(new RectItem(r) { StrokeColor = OverlayColor.White, StrokeWidth = band * 0.06 });
                }
                inner.Add(SportsPaint.TextAt(m, value, scoreFont, OverlayColor.White, left, mid, width,
                    TextAlign.Center));
            }

            // x walks across the five segments in order, advancing by each segment width after
            // that segment is drawn.
            Name(bug.Left, x, sides[0], trailing: true);
            x += sides[0];
            Score(bug.Left.Score, hotColor, bug.LeftLamp, x, sides[1]);
            x += sides[1];
            // The round and period line and the clock are stacked and centred on the midline. The
            // 0.02 band gap is used only when the upper line is present.
            var timerH = centerText.Length > 0 ? SportsPaint.Height(m, timerFont) : 0;
            var clockH = SportsPaint.Height(m, clockFont);
            var top2 = mid - (timerH + (timerH > 0 ? band * 0.02 : 0) + clockH) / 2;
            if (timerH > 0) inner.Add(SportsPaint.TextAt(m, centerText, timerFont, _text.MultiplyAlpha(0.75),
                  x, top2 + timerH / 2, sides[2], TextAlign.Center));
            inner.Add(SportsPaint.TextAt(m, bug.Clock ?? bug.Place, clockFont, _text,
              x, top2 + timerH + (timerH > 0 ? band * 0.02 : 0) + clockH / 2, sides[2], TextAlign.Center));
            x += sides[2];
            Score(bug.Right.Score, coolColor, bug.RightLamp, x, sides[3]);
            x += sides[3];
            // The frame uses the band for the radius and border scale, and 10% of the band for the
            // shadow.
            Name(bug.Right, x, sides[4], trailing: false);
            Framed(bugRect, band, band, band * 0.1, inner);
        }

        // ------------------------------------------------------------------
        // Bracket
        // ------------------------------------------------------------------

        public void Bracket(BracketContent bracket)
        {
            // Each column is one round, and its cells are the matches in that round.
            var columns = bracket.Columns;
            // The first column's cell count sets the cell height. It is clamped to at least 1,
            // also for an empty bracket.
            var firstRound = Math.Max(columns.Count > 0 ? columns[0].Count : 1, 1);
            // The cell height is 13% of h, shrunk so the first round fits in 60% of h. For h=1080
            // with 8 first-round cells: min(140.4, 81) = 81.
            var cellHeight = Math.Min(h * 0.13, h * 0.6 / firstRound);
            var cardWidth = w * 0.2;
            double gap = w * 0.025;
            double bandEdge = h * 0.03;

            var titleFont = Font(h * 0.03, 800);
            var subFont = Font(h * 0.026, 800);
            var headerHeight = Math.Max(SportsPaint.Height(m, titleFont), SportsPaint.Height(m, subFont));
            // Column i spaces its cells 2^i cell heights apart. The tallest column sets the
            // bracket height: 8, 4, 2 and 1 cells at 81 each give 648 in every column.
            var bracketHeight = columns.Count == 0
                ? 0
                : columns.Select((c, i) => c.Count * cellHeight * Math.Pow(2, i)).Max();
            // The h*0.06 added to the width equals the two bandEdge margins, matching the
            // bandEdge*2 in the height.
            var height = bandEdge * 2 + headerHeight + h * 0.02 + bracketHeight;
            var width = cardWidth * Math.Max(columns.Count, 1) + gap * Math.Max(columns.Count - 1, 0) + h * 0.06;
            var card = new RectD((w - width) / 2, (h - height) / 2, width, height);

            var inner = new List<DrawItem> { new RectItem(card) { Fill = _base } };

            // The title may use 60% of the card width and is drawn left in the accent colour. The
            // subtitle gets the rest and is right-aligned against the far margin.
            var titleFit = SportsPaint.Line(m, bracket.Title, titleFont, width * 0.6, 0.4);
            var subFit = SportsPaint.Line(m, bracket.Subtitle, subFont,
                width - 2 * bandEdge - titleFit.Width - w * 0.02, 0.4);
            var titleMetrics = m.Metrics(titleFit.Font);
            var subMetrics = m.Metrics(subFit.Font);
            // Both header texts share a baseline set by the larger ascent of their two fonts.
            var headerY = card.Y + bandEdge + Math.Max(titleMetrics.Ascent, subMetrics.Ascent);
            inner.Add(new TextItem(titleFit.Text, titleFit.Font, accent,
                new RectD(card.X + bandEdge, headerY - titleMetrics.Ascent, titleFit.Width + 1,
                    titleMetrics.LineHeight)));
            inner.Add(new TextItem(subFit.Text, subFit.Font, _text,
                new RectD(card.MaxX - bandEdge - subFit.Width - 1, headerY - subMetrics.Ascent,
                    subFit.Width + 1, subMetrics.LineHeight)));

            var firstY = card.Y + bandEdge + headerHeight + h * 0.02;
            for (var i = 0; i < columns.Count; i++)
            {
                // Each column is centred vertically in the bracket area. Cells are spaced 2^i cell
                // heights apart, so every later-round card sits midway between the two cards that
                // feed it.
                var cellDistance = cellHeight * Math.Pow(2, i);
                var blockHeight = columns[i].Count * cellDistance;
                var y = firstY + (bracketHeight - blockHeight) / 2;
                // Columns step right by one card width plus the gap.
                var x = card.X + bandEdge + i * (cardWidth + gap);
                foreach (var cell in columns[i])
                {
                    // The card is 72% of the cell height, centred in its cell slot.
                    var cardHeight = cellHeight * 0.72;
                    BracketCell(inner, cell, new RectD(x, y + cellDistance / 2 - cardHeight / 2, cardWidth,
                        cardHeight));
                    y += cellDistance;
                }
            }
            // No shadow is added for the bracket card.
            Framed(card, h * 0.5, h * 0.3, 0, inner);
        }

        /// <summary>
        /// Draws one match card: the top and bottom entrant lines, a divider between them, an
        /// outline and an optional note pill. All items go into the caller's inner list.
        /// </summary>
        private void BracketCell(List<DrawItem> inner, BracketCellContent cell, RectD r)
        {
            // Each entrant line takes half the card height.
            var line = r.Height / 2;

            void Row(BracketLineContent l, double top)
            {
                // A line is dimmed to 0.55 only when the other line won. If both or neither are
                // marked won, both stay at full alpha.
                var alpha = l.Won || cell.Top.Won == cell.Bottom.Won ? 1.0 : 0.55;
                var mid = top + line / 2;
                var nameLeft = r.X + line * 0.3;
                var contentRight = r.MaxX - line * 0.3;
                // An optional seed is drawn at the left and pushes the name to the right.
                if (l.Seed.Length > 0)
                {
                    var seedFont = Font(line * 0.42, 600, digits: true);
                    var seedWidth = m.Width(l.Seed, seedFont);
                    inner.Add(SportsPaint.TextAt(m, l.Seed, seedFont, _text.MultiplyAlpha(0.6 * alpha),
                        nameLeft, mid, seedWidth + 1));
                    nameLeft += seedWidth + line * 0.25;
                }
                var scoreFont = Font(line * 0.48, 800, digits: true);
                // The score is right-aligned at the card's right padding and skipped when its
                // measured width is zero.
                var scoreWidth = m.Width(l.Score, scoreFont);
                if (scoreWidth > 0)
                {
                    inner.Add(SportsPaint.TextAt(m, l.Score, scoreFont, _text.MultiplyAlpha(alpha),
                        contentRight - scoreWidth, mid, scoreWidth + 1));
                }
                // The name gets the space between the seed and the score, never negative. The
                // winner is set bolder, at weight 800 instead of 600.
                var name = SportsPaint.Line(m, l.Name,
                    Font(line * 0.48, l.Won ? 800 : 600),
                    Math.Max(0, contentRight - scoreWidth - line * 0.25 - nameLeft), 0.4);
                // Empty entrants are drawn at 45% alpha before the win or loss alpha is applied.
                inner.Add(SportsPaint.TextAt(m, name.Text, name.Font,
                    (l.IsEmpty ? _text.MultiplyAlpha(0.45) : _text).MultiplyAlpha(alpha),
                    nameLeft, mid, name.Width + 1));
            }

            var radius = SportsPaint.Round(line * 0.15);
            inner.Add(new RectItem(r) { Fill = OverlayColor.White.WithAlpha(0.07), Radii = radius });
            Row(cell.Top, r.Y);
            // The divider between the two lines is at least 1 unit thick and centred on the card's
            // midline.
            var rule = Math.Max(1, line * 0.03);
            inner.Add(new RectItem(new RectD(r.X, r.Y + line - rule / 2, r.Width, rule))
            { Fill = _text.MultiplyAlpha(0.12) });
            Row(cell.Bottom, r.Y + line);
            // The outline is drawn after the contents. A live match is outlined in red, others in
            // a faint accent.
            inner.Add(new RectItem(r)
            {
                Radii = radius,
                StrokeWidth = Math.Max(1, line * 0.05),
                StrokeColor = cell.Live ? new OverlayColor(1, 0.27, 0.23) : accent.MultiplyAlpha(0.35)
            });
            // The note pill is shown only for a non-empty note that either has no en dash or
            // contains a space.
            if (cell.Note.Length > 0 && (!cell.Note.Contains('–') || cell.Note.Contains(' ')))
            {
                var noteFont = Font(line * 0.3, 800);
                var noteW = m.Width(cell.Note, noteFont) + line * 0.3;
                var pillH = SportsPaint.Height(m, noteFont);
                // The pill is right-aligned to the card, rises 0.2 line above its top edge, and
                // has radii of half its height.
                var pill = new RectD(r.MaxX - noteW, r.Y - line * 0.2, noteW, pillH);
                inner.Add(new RectItem(pill) { Fill = _base, Radii = SportsPaint.Round(pillH / 2) });
                inner.Add(SportsPaint.TextAt(m, cell.Note, noteFont, accent,
                    pill.X, pill.MidY, pill.Width, TextAlign.Center));
            }
        }
    }
}
