/*
 * Lays out and paints a broadcast scorebug as a list of draw items, in a unit `_u` that is one
 * hundredth of the width it is given, so every size scales with that width. `Build` makes a fresh
 * `Painter`, whose `Paint` picks one of eight layout routines by the design's layout. Each routine
 * appends items to the painter's shared list, moves a y cursor down the board, and returns the
 * final height. For boxed layouts, `Paint` wraps those items in a clip with rounded corners, with
 * an optional shadow beneath and an optional border on top; Capsules and Minimal return their
 * items bare. `Canvas` and `Tiles` then call `Build` and `Origin` to place each laid-out board,
 * either on a whole stage or inside a tile cell that clips it.
 */
using System.Globalization;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;
using static PelvaLia.Core.Sports.Graphics.SportsPaint;

namespace PelvaLia.Core.Sports.Graphics;

// ────────────────────────────────────────────────────────────────────────────
// The scorebug painter. Two sizes reach it: a single (ScorebugSnapshot sized
// by stage) and a tile row (TileScorebug sized by the cell it sits in).
//
// Every element — each swatch, each lamp, each card — is laid out on the
// line, measured, and positioned. Clocks use tabular digits so a sweeping
// timer never shifts anything. Each layout is built at its natural height.
// ────────────────────────────────────────────────────────────────────────────

/// <summary>A broadcast scorebug's drawing.</summary>
public static class ScorebugDraw
{
    /// <summary>
    /// Lamp colours: the first team's lamp is always red and the second's green, whether it sits in
    /// a lamp strip, a stacked row, a capsule or a Minimal dot.
    /// </summary>
    public static readonly OverlayColor RedLamp = new(0.95, 0.12, 0.12);
    public static readonly OverlayColor GreenLamp = new(0.10, 0.85, 0.25);

    /// <summary>
    /// Lay one scorebug out at its natural size, origin at (0, 0). The height
    /// is only known once the layout has run.
    /// </summary>
    public static (double Width, double Height, IReadOnlyList<DrawItem> Items) Build(
        ITextMeasurer m, ScorebugSnapshot s, double width)
    {
        // A `Painter` collects items in its own list as it lays out, so each build gets a new one
        // and calls `Paint` once.
        var painter = new Painter(m, s, width);
        return painter.Paint();
    }

    /// <summary>The top-left of a scorebug of natural size
    /// <c>width × height</c> on a <c>canvasW × canvasH</c> stage: the
    /// free-floating position (a fraction of the stage) if it was dragged
    /// anywhere, otherwise its corner.</summary>
    public static PointD Origin(ScorebugSnapshot s, double width, double height,
        double canvasW, double canvasH)
        => s.Position is { } p
            ? new PointD(canvasW * p.X, canvasH * p.Y)
            : Place(s.Corner, width, height, canvasW, canvasH, canvasH * 0.04);

    /// <summary>One board on a stage of its own.</summary>
    public static DrawList Canvas(ITextMeasurer m, ScorebugSnapshot s,
        double canvasW, double canvasH)
    {
        // The board's width is a fraction of the stage; for example, a 1920 stage with
        // WidthFraction 0.3 gives a 576-wide board, so `_u` is 5.76.
        var (w, h, items) = Build(m, s, canvasW * s.WidthFraction);
        // The origin can only be found after `Build`, because a corner placement needs the height
        // that only the layout produces.
        var o = Origin(s, w, h, canvasW, canvasH);
        return new DrawList(canvasW, canvasH,
        [
            new GroupItem(items)
            {
                // The board's items were laid out from (0, 0), so one offset on the group moves
                // all of them together.
                OffsetX = o.X,
                OffsetY = o.Y,
            },
        ]);
    }

    /// <summary>
    /// A tile's bugs, composed onto the stage at each cell's own frame. Each
    /// bug is laid out to its cell's width (so text fits the cell, not the
    /// stage), placed within the cell, then the whole thing clipped to the
    /// cell.
    /// </summary>
    public static DrawList Tiles(ITextMeasurer m,
        IReadOnlyList<TileScorebug> bugs, double canvasW, double canvasH)
    {
        var items = new List<DrawItem>();
        foreach (var b in bugs)
        {
            // The width comes from the cell, not the stage; for example, a 960-wide cell with
            // fraction 0.5 lays out a 480-wide board, with `_u` equal to 4.8.
            var line = Build(m, b.Snapshot, b.Frame.Width * b.Snapshot.WidthFraction);
            // `Origin` is called with the cell's size as the stage, so a dragged position is a
            // fraction of the cell and a corner margin is 4% of the cell's height.
            var o = Origin(b.Snapshot, line.Width, line.Height, b.Frame.Width, b.Frame.Height);

            // Two nested groups: the inner one offsets the board to its origin within the cell,
            // and the outer one moves the cell into place and clips to the cell's own rectangle,
            // so a board bigger than its cell is cut at the cell's edge.
            items.Add(new GroupItem(
                [new GroupItem(line.Items) { OffsetX = o.X, OffsetY = o.Y }])
            {
                // The cell's frame places the group; the bug's origin inside
                // it is in cell coordinates.
                OffsetX = b.Frame.X,
                OffsetY = b.Frame.Y,
                Clip = new RectD(0, 0, b.Frame.Width, b.Frame.Height),
            });
        }

        // Each cell's group is added in the order of `bugs`, all on a list sized to the full
        // stage.
        return new DrawList(canvasW, canvasH, items);
    }

    // ── the painter ──────────────────────────────────────────────────────────

    private sealed class Painter
    {
        /// <summary>
        /// Measures text widths, heights and font metrics for every layout decision.
        /// </summary>
        private readonly ITextMeasurer _m;
        private readonly ScorebugSnapshot _s;
        private readonly ScorebugDesign _d;
        /// <summary>
        /// Board width, never below 1, so `_u` is never zero or negative.
        /// </summary>
        private readonly double _w;
        /// <summary>
        /// One hundredth of the width; every size, gap, font and radius in the painter is a
        /// multiple of it.
        /// </summary>
        private readonly double _u;
        private readonly OverlayColor _text;
        private readonly OverlayColor _base;
        private readonly OverlayColor _border;
        private readonly OverlayColor _first;
        private readonly OverlayColor _second;
        /// <summary>
        /// The items every layout helper appends to; `Paint` either returns them as they are or
        /// wraps them.
        /// </summary>
        private readonly List<DrawItem> _items = [];

        public Painter(ITextMeasurer m, ScorebugSnapshot s, double width)
        {
            _m = m;
            _s = s;
            _d = s.Design;
            // A zero or negative width becomes 1, which gives `_u` = 0.01.
            _w = Math.Max(1, width);
            _u = _w / 100;
            _text = Hex(_d.TextColorHex, OverlayColor.White);
            // Opacity is clamped to 0..1 before it scales the base's alpha; 1.4 acts as 1, and
            // -0.2 acts as 0, which leaves a transparent base that `Fill` then skips.
            _base = Hex(_d.BaseColorHex, OverlayColor.Black)
                .MultiplyAlpha(Math.Clamp(_d.BaseOpacity, 0, 1));
            _border = Hex(_d.BorderColorHex, OverlayColor.White);
            // Both team colours fall back to the same Blue, so two teams without colours look
            // alike.
            _first = Hex(s.FirstColorHex, Blue);
            _second = Hex(s.SecondColorHex, Blue);
        }

        /// <summary>
        /// Lamps are drawn only when the snapshot has them and the design turns them on.
        /// </summary>
        private bool ShowLamps => _s.HasLamps && _d.ShowLamps;
        /// <summary>
        /// Each of these is null when its design switch is off, so downstream code treats null as
        /// "not shown" and leaves no gap for it.
        /// </summary>
        private string? Period => _d.ShowPeriod ? _s.PeriodText : null;
        private string? Clock => _d.ShowClock ? _s.ClockText : null;
        private string? Shot => _d.ShowShotClock ? _s.ShotClockText : null;
        private string? Down => _d.ShowDownAndDistance ? _s.DownText : null;
        /// <summary>
        /// `HasInfo` leaves out `Down`: boxed layouts draw it as a separate footer, while Capsules
        /// and Minimal add it to their info row themselves.
        /// </summary>
        private bool HasInfo => Clock is not null || Period is not null || Shot is not null;

        /// <summary>The bigger of the name and score scales is every rule's
        /// row height.</summary>
        private double RowScale => Math.Max(_d.NameScale, _d.ScoreScale);

        /// <summary>
        /// Uppercasing uses the invariant culture, so the result does not change with the machine's
        /// culture.
        /// </summary>
        private string Label(string text) => _d.UppercaseNames ? text.ToUpperInvariant() : text;
        /// <summary>
        /// Sizes are given in units of `_u`; for example, size 4.6 on a 500-wide board is a
        /// 23-point font.
        /// </summary>
        private FontSpec Font(double size, int weight, bool digits = false)
            => SportsPaint.Font(_d, _u * size, weight, digits);

        public (double, double, IReadOnlyList<DrawItem>) Paint()
        {
            // Freeform layouts have no box, so they skip the clip, shadow and border below and
            // give each element its own shadow instead.
            if (ScorebugEnumInfo.IsFreeform(_d.Layout))
            {
                // Any freeform layout other than Capsules is drawn as Minimal.
                var freeHeight = _d.Layout == ScorebugLayout.Capsules ? Capsules() : Minimal();
                return (_w, freeHeight, _items);
            }

            // Any layout value not named here, including Bar itself, is drawn as Bar.
            var height = _d.Layout switch
            {
                ScorebugLayout.Stacked => Stacked(),
                ScorebugLayout.Block => Block(),
                ScorebugLayout.Ribbon => Ribbon(),
                ScorebugLayout.Tiles => Tiles(),
                ScorebugLayout.Duel => Duel(),
                _ => Bar(),
            };

            // One radius is shared by the shadow, the clip and the border, so the three edges line
            // up.
            var radius = Round(_u * _d.CornerRadius);
            var allItems = new List<DrawItem>();
            // The shadow rectangle goes in before the content group, so it sits underneath; its
            // blur and offset are in units, like everything else.
            if (_d.Shadow)
            {
                allItems.Add(new RectItem(new RectD(0, 0, _w, height))
                {
                    Radii = radius,
                    Shadow = new ShadowSpec(OverlayColor.Black.WithAlpha(0.45), _u * 1.2, 0, _u * 0.4),
                });
            }
            // The content is copied into a group clipped to the rounded board, so team bands and
            // fills cannot spill past the rounded corners.
            allItems.Add(new GroupItem(_items.ToList())
            {
                Clip = new RectD(0, 0, _w, height),
                ClipRadii = radius,
            });
            // The border goes in last, over the content; a width of zero or less draws none.
            if (_d.BorderWidth > 0)
            {
                allItems.Add(new RectItem(new RectD(0, 0, _w, height))
                {
                    Radii = radius,
                    StrokeColor = _border,
                    StrokeWidth = _u * _d.BorderWidth,
                });
            }
            // The result is the wrapped list, not `_items`.
            return (_w, height, allItems);
        }

        private void Add(DrawItem item) => _items.Add(item);

        /// <summary>A rounded bar of colour — a team swatch, a lamp housing, a
        /// caption plate.</summary>
        private void Fill(RectD r, OverlayColor c, double radius = 0)
        {
            // Empty rectangles and fully transparent colours add nothing, so callers can pass
            // zero-width cells or a transparent base without checking.
            if (r.Width <= 0 || r.Height <= 0 || c.A <= 0) return;
            Add(new RectItem(r) { Fill = c, Radii = Round(radius) });
        }

        /// <summary>Text at a point, returning how wide it sits.</summary>
        private double Text(string text, FontSpec font, OverlayColor color, double x, double midY,
            double width, TextAlign align = TextAlign.Leading)
        {
            // Empty text adds no item and takes no width.
            if (text.Length == 0) return 0;
            // The box is passed one unit wider than the measured width, while the return value
            // stays the measured width, so the callers' x advances are unchanged.
            Add(TextAt(_m, text, font, color, x, midY, width + 1, align));
            return width;
        }

        /// <summary>A score with its flash already applied — at the size the
        /// caller gave it, so every rule sets it the way its design asks.</summary>
        private void Score(int score, FontSpec font, double centerX, double midY, double flash)
        {
            // Flash is clamped to 0..1 and grows the font by up to 18%; for example, flash 0.5 at
            // size 30 gives 32.7.
            var f = font.At(font.Size * (1 + Math.Clamp(flash, 0, 1) * 0.18));
            var text = score.ToString(CultureInfo.InvariantCulture);
            // The enlarged text is measured and its box centred on `centerX`, so the growth
            // spreads evenly to both sides, with one unit of slack on each side.
            var w = _m.Width(text, f);
            Add(TextAt(_m, text, f, _text, centerX - w / 2 - 1, midY, w + 2, TextAlign.Center));
        }

        /// <summary>How wide a score sits at a size — measured the way every
        /// rule sets its own, so a cell is sized for the score it will carry.</summary>
        private double ScoreWidth(int score, FontSpec font)
            => _m.Width(score.ToString(CultureInfo.InvariantCulture), font);

        /// <summary>One team's band: coloured (Fill), with a stripe (Stripe),
        /// or plain (None).</summary>
        private void Side(RectD r, OverlayColor color, double flash, bool leadingStripe)
        {
            // Fill mode paints the band in the team colour; Stripe and None modes paint the base.
            Fill(r, _d.TeamColorUse == TeamColorUse.Fill ? color : _base);
            // The flash overlay is white at up to 45% alpha; flash 1 gives alpha 0.45.
            if (flash > 0) Fill(r, OverlayColor.White.WithAlpha(flash * 0.45));
            // Stripe mode adds the team colour either as a 1.4u bar down the left edge or as a
            // 1.2u bar along the bottom; None mode adds nothing.
            if (_d.TeamColorUse == TeamColorUse.Stripe)
            {
                if (leadingStripe) Fill(new RectD(r.X, r.Y, _u * 1.4, r.Height), color);
                else Fill(new RectD(r.X, r.MaxY - _u * 1.2, r.Width, _u * 1.2), color);
            }
        }

        /// <summary>The width a card row takes when drawn (at most 3 of each colour).</summary>
        private double CardsWidth((int Yellow, int Red) cards)
        {
            // Card drawing is off when the design hides cards, so layouts reserve no room.
            if (!_d.ShowCards) return 0;
            var n = Math.Min(cards.Yellow, 3) + Math.Min(cards.Red, 3);
            // Each card is 1.6u wide with 0.5u between cards; 2 yellow and 1 red give n = 3 and 3
            // × 1.6u + 2 × 0.5u = 5.8u. This must agree with `Cards`, which advances 2.1u per
            // card.
            return n == 0 ? 0 : n * _u * 1.6 + (n - 1) * _u * 0.5;
        }

        /// <summary>A team's card row — yellow stickers, red after.</summary>
        private void Cards((int Yellow, int Red) cards, double x, double midY)
        {
            // Mirrors the zero width `CardsWidth` returns, so hidden cards neither draw nor take
            // space.
            if (!_d.ShowCards) return;
            for (var i = 0; i < Math.Min(cards.Yellow, 3); i++)
            {
                // Each card is 2.4u tall and centred on `midY`; with the 2.1u step, the last of
                // three cards ends 5.8u from the start, matching `CardsWidth`.
                Fill(new RectD(x, midY - _u * 1.2, _u * 1.6, _u * 2.4), Yellow, _u * 0.3);
                x += _u * 2.1;
            }
            // Reds start where the yellows stopped, each colour capped at three.
            for (var i = 0; i < Math.Min(cards.Red, 3); i++)
            {
                Fill(new RectD(x, midY - _u * 1.2, _u * 1.6, _u * 2.4), Red, _u * 0.3);
                x += _u * 2.1;
            }
        }

        /// <summary>One challenge lamp, lit or dark.</summary>
        private void Lamp(RectD r, bool lit, OverlayColor color)
        {
            // A dark lamp is its own colour at 14% alpha with a faint outline; a lit lamp is full
            // colour with a glow of the same colour.
            Add(new RectItem(r)
            {
                Fill = lit ? color : color.WithAlpha(0.14),
                Radii = Round(_u * 0.8),
                StrokeColor = OverlayColor.White.WithAlpha(lit ? 0.5 : 0.12),
                StrokeWidth = _u * 0.2,
                Shadow = lit ? new ShadowSpec(color, _u * 2.5, 0, 0) : null,
            });
        }

        /// <summary>Paints a lamp pair's strip; returns its height.</summary>
        private double LampStrip(double x, double y, double width, double height)
        {
            // The strip is the lamp height plus 0.8u of padding above and below.
            var h = height + _u * 1.6;
            Fill(new RectD(x, y, width, h), _base);
            // The two lamps split the width after 0.8u at each edge and 0.8u between them; at
            // 100u, each lamp is (100 − 2.4) / 2 = 48.8u wide.
            var lampW = (width - _u * 1.6 - _u * 0.8) / 2;
            Lamp(new RectD(x + _u * 0.8, y + _u * 0.8, lampW, height), _s.FirstLampLit, RedLamp);
            Lamp(new RectD(x + _u * 0.8 + lampW + _u * 0.8, y + _u * 0.8, lampW, height), _s.SecondLampLit, GreenLamp);
            return h;
        }

        /// <summary>The yellow panel the down and distance sits on.</summary>
        private double Footer(double x, double y, double width, string text)
        {
            // The footer's font is a fixed 3.4 and is not scaled by the name or score scale.
            var font = Font(3.4, 700);
            // The panel is the text's height plus 1.6u, and that height is returned for the
            // caller's y cursor.
            var height = Height(_m, font) + _u * 1.6;
            Fill(new RectD(x, y, width, height), Yellow);
            // Long down-and-distance text is ellipsized to the panel's width.
            var line = Ellipsize(_m, text, font, width);
            Text(line, font, OverlayColor.Black, x, y + height / 2, width, TextAlign.Center);
            return height;
        }

        /// <summary>A team's row: name, cards, score across the width.</summary>
        private void TeamRow(RectD cell, string name, int score, double flash,
            (int Yellow, int Red) cards, double nameSize, double scoreSize, double pad, double spacing,
            OverlayColor? nameColor = null)
        {
            // The score's space is measured at its unpopped size, so a flash enlarges the score
            // without moving the name or cards.
            var scoreFont = Font(scoreSize * _d.ScoreScale, 900, digits: true);
            var scoreWidth = ScoreWidth(score, scoreFont);
            var cardsWidth = CardsWidth(cards);
            // The name gets whatever is left after padding on both sides, the score, one spacing,
            // and the cards with their own spacing; a 45u cell with pad 2.2u, a 6u score, spacing
            // 1.5u and no cards leaves 45 − 4.4 − 6 − 1.5 = 33.1u.
            var nameAvailable = cell.Width - 2 * pad - scoreWidth - spacing
                - (cardsWidth > 0 ? cardsWidth + spacing : 0);
            var nameFont = Font(nameSize * _d.NameScale, 800);
            // `Line` is given a minScale of 0.5 and returns the font and width it actually used,
            // which the name's text and the card position then rely on.
            var (nameLine, usedNameFont, nameWidth) = Line(_m, Label(name), nameFont,
                nameAvailable, minScale: 0.5);
            var x = cell.X + pad;
            Text(nameLine, usedNameFont, nameColor ?? _text, x, cell.MidY, nameWidth);
            if (cardsWidth > 0) Cards(cards, x + nameWidth + spacing, cell.MidY);
            // The score's centre sits at MaxX − pad − scoreWidth / 2, so its unpopped right edge
            // is exactly `pad` from the cell's edge.
            Score(score, scoreFont, cell.MaxX - pad - scoreWidth / 2, cell.MidY, flash);
        }

        /// <summary>The widest of the parts that are present.</summary>
        private double InfoWidth(params (string? Text, FontSpec Font)[] parts)
            => parts.Where(p => p.Text is not null).Select(p => _m.Width(p.Text!, p.Font))
                .DefaultIfEmpty(0).Max();

        /// <summary>One line of clock+period+timeout, drawn only when an element
        /// is on; returns the line's own width so callers can centre it.</summary>
        private double InfoRow(double x, double midY, double gap, bool draw,
            params (string? Text, FontSpec Font, OverlayColor Color)[] parts)
        {
            // Width builds up part by part; a gap is added only before a present part that is not
            // the first, so null parts leave no hole. Period 20 and Shot 10 with gap 5 give 35,
            // and Shot alone gives 10.
            var width = 0.0;
            foreach (var p in parts)
            {
                if (p.Text is null) continue;
                if (width > 0) width += gap;
                var w = _m.Width(p.Text, p.Font);
                // With `draw` false this only measures; callers measure once to find a centred x,
                // then call again with `draw` true.
                if (draw) Text(p.Text, p.Font, p.Color, x + width, midY, w, TextAlign.Leading);
                width += w;
            }
            return width;
        }

        /// <summary>The tallest of clock, period, timeout — each is drawn on its
        /// own at its own size and present-or-not, so a box sized to the tallest
        /// part always holds them all.</summary>
        private double RowHeight(params (string? Text, FontSpec Font, OverlayColor Color)[] parts)
            => parts.Where(p => p.Text is not null).Select(p => Height(_m, p.Font))
                .DefaultIfEmpty(0).Max();

        // ── Bar — one band: the two teams side by side, the game info at the end

        private double Bar()
        {
            // The y cursor starts at the top, and a lamp strip, if shown, takes 3u + 1.6u = 4.6u
            // above the band.
            var y = 0.0;
            if (ShowLamps) y += LampStrip(0, y, _w, _u * 3);

            var clock = Font(4.6, 700, digits: true);
            var period = Font(3, 600);
            var timeout = Font(3, 700, digits: true);
            // Band height follows the larger of the name and score scales.
            var bandH = _u * 11 * RowScale;
            // The info group is 4u plus the wider of the clock and the period-and-shot line; with
            // no info it is zero and the two teams take the whole width.
            var groupW = HasInfo
                ? _u * 4 + Math.Max(
                    Clock is null ? 0 : _m.Width(Clock, clock),
                    InfoRow(0, 0, _u * 1.2, draw: false, (Period, period, _text.MultiplyAlpha(0.8)),
                        (Shot, timeout, Yellow)))
                : 0;
            // The two team bands split what is left equally.
            var teamW = (_w - groupW) / 2;

            var first = new RectD(0, y, teamW, bandH);
            var second = new RectD(teamW, y, teamW, bandH);
            Side(first, _first, _s.FirstFlash, leadingStripe: true);
            TeamRow(first, _s.FirstLabel, _s.FirstScore, _s.FirstFlash, _s.FirstCards,
                nameSize: 4.6, scoreSize: 6.4, pad: _u * 2.2, spacing: _u * 1.5);
            Side(second, _second, _s.SecondFlash, leadingStripe: true);
            TeamRow(second, _s.SecondLabel, _s.SecondScore, _s.SecondFlash, _s.SecondCards,
                nameSize: 4.6, scoreSize: 6.4, pad: _u * 2.2, spacing: _u * 1.5);

            if (HasInfo)
            {
                // The info group sits after both team bands, at the right end.
                var group = new RectD(2 * teamW, y, groupW, bandH);
                Fill(group, _base);

                // The clock sits above the period-and-shot line, and the two are centred
                // vertically as one block; the 0.4u gap exists only when both are present. A clock
                // height of 20, a line height of 12 and a gap of 2 put the top at midY − 17.
                var clockH = Clock is null ? 0 : Height(_m, clock);
                var rowH = RowHeight((Period, period, _text.MultiplyAlpha(0.8)),
                    (Shot, timeout, Yellow));
                var lineGap = clockH > 0 && rowH > 0 ? _u * 0.4 : 0;
                var top = group.MidY - (clockH + lineGap + rowH) / 2;
                if (Clock is not null) Text(Clock, clock, _text, group.X, top + clockH / 2,
                    group.Width, TextAlign.Center);
                // The line is measured first, so it can be centred under the clock when it is
                // drawn.
                var rowWidth = InfoRow(0, 0, _u * 1.2, draw: false,
                    (Period, period, _text.MultiplyAlpha(0.8)), (Shot, timeout, Yellow));
                InfoRow(group.MidX - rowWidth / 2, top + clockH + lineGap + rowH / 2, _u * 1.2,
                    draw: true, (Period, period, _text.MultiplyAlpha(0.8)),
                    (Shot, timeout, Yellow));
            }

            y += bandH;
            // The down-and-distance footer hangs below the band and adds its height.
            if (Down is { } down) y += Footer(0, y, _w, down);
            return y;
        }

        // ── Stacked — one row per team, a lamp at each row's start ──────────

        private double Stacked()
        {
            var y = 0.0;
            // Two rows, each 11u times the larger scale, stack from the top.
            var rowH = _u * 11 * RowScale;
            // The lamp tuple is passed only when lamps are shown; otherwise the row gives that
            // space to the name.
            StackedRow(new RectD(0, y, _w, rowH), _s.FirstLabel, _first, _s.FirstScore,
                _s.FirstFlash, ShowLamps ? (_s.FirstLampLit, RedLamp) : null, _s.FirstCards);
            y += rowH;
            StackedRow(new RectD(0, y, _w, rowH), _s.SecondLabel, _second, _s.SecondScore,
                _s.SecondFlash, ShowLamps ? (_s.SecondLampLit, GreenLamp) : null, _s.SecondCards);
            y += rowH;

            if (HasInfo)
            {
                // All three info parts share size 3.6 and sit on one line, in the order period,
                // clock, shot clock.
                var clock = Font(3.6, 700, digits: true);
                var period = Font(3.6, 600, digits: true);
                var timeout = Font(3.6, 700, digits: true);
                (string? Text, FontSpec Font, OverlayColor Color)[] parts =
                    [(Period, period, _text), (Clock, clock, _text), (Shot, timeout, Yellow)];
                // The group's own height: each part is drawn on its own, so the
                // box is sized to whichever part is tallest.
                var infoRowH = RowHeight(parts) + _u * 3;
                // The info strip spans the full width in the base colour, with 1.5u above and
                // below the tallest part.
                Fill(new RectD(0, y, _w, infoRowH), _base);
                // Measured first, then drawn centred across the width.
                var infoW = InfoRow(0, 0, _u * 2, draw: false, parts);
                InfoRow((_w - infoW) / 2, y + infoRowH / 2, _u * 2, draw: true, parts);
                y += infoRowH;
            }

            if (Down is { } down) y += Footer(0, y, _w, down);
            return y;
        }

        private void StackedRow(RectD r, string name, OverlayColor color, int score, double flash,
            (bool Lit, OverlayColor Color)? lamp, (int Yellow, int Red) cards)
        {
            // The stripe, when used, runs down the row's leading edge.
            Side(r, color, flash, leadingStripe: true);
            var inner = r;
            if (lamp is { } l)
            {
                // The lamp is a 5u × 7u block starting 3u in and centred vertically; a dark lamp
                // is black at 50% alpha, not a dimmed team colour.
                Add(new RectItem(new RectD(r.X + _u * 3, r.MidY - _u * 3.5, _u * 5, _u * 7))
                {
                    Fill = l.Lit ? l.Color : OverlayColor.Black.WithAlpha(0.5),
                    Radii = Round(_u * 0.8),
                    Shadow = l.Lit ? new ShadowSpec(l.Color, _u * 2, 0, 0) : null,
                });
                // The text area starts 7u in, and `TeamRow` adds its 3u pad, so the name begins at
                // 10u, past the lamp's right edge at 8u.
                inner = new RectD(r.X + _u * 7, r.Y, r.Width - _u * 7, r.Height);
            }
            TeamRow(inner, name, score, flash, cards, nameSize: 5.4, scoreSize: 7.5,
                pad: _u * 3, spacing: _u * 2);
        }

        // ── Block — team cells either side of the game info's own cell ──────

        private double Block()
        {
            var y = 0.0;
            // Block's lamp strip is taller, 7u plus 1.6u of padding.
            if (ShowLamps) y += LampStrip(0, y, _w, _u * 7);
            // A Block row is twice the Bar band's height, to hold a score stacked over a name.
            var rowH = _u * 22 * RowScale;
            (string? Text, FontSpec Font, OverlayColor Color)[] info =
            [
                (Clock, Font(6, 700, digits: true), _text),
                (Period, Font(3.2, 600, digits: true), _text),
                (Shot, Font(3.6, 700, digits: true), Yellow),
            ];
            // The info cell is as wide as its widest present part plus 5u; with no info it is
            // zero.
            var infoW = HasInfo ? InfoWidth(info.Select(p => (p.Text, p.Font)).ToArray()) + _u * 5 : 0;
            var teamW = (_w - infoW) / 2;

            // Cells go left to right: first team, info, second team.
            BlockCell(new RectD(0, y, teamW, rowH), _s.FirstLabel, _first,
                _s.FirstScore, _s.FirstFlash, _s.FirstCards);
            if (HasInfo)
            {
                var group = new RectD(teamW, y, infoW, rowH);
                Fill(group, _base);
                Column(group, _u * 0.6, info);
            }
            BlockCell(new RectD(teamW + infoW, y, teamW, rowH), _s.SecondLabel, _second,
                _s.SecondScore, _s.SecondFlash, _s.SecondCards);

            y += rowH;
            if (Down is { } down) y += Footer(0, y, _w, down);
            return y;
        }

        private void Column(RectD r, double gap, (string? Text, FontSpec Font, OverlayColor Color)[] parts)
        {
            // Only present parts are stacked; the total is their heights plus one gap between each
            // pair. Heights 30, 16 and 18 with gap 3 give 70, so the top is midY − 35.
            var lines = parts.Where(p => p.Text is not null).ToList();
            // `Math.Max(0, …)` keeps the gap count from going negative when no part is present.
            var total = lines.Sum(p => Height(_m, p.Font)) + gap * Math.Max(0, lines.Count - 1);
            var top = r.MidY - total / 2;
            foreach (var p in lines)
            {
                var h = Height(_m, p.Font);
                Text(p.Text!, p.Font, p.Color, r.X, top + h / 2, r.Width, TextAlign.Center);
                top += h + gap;
            }
        }

        private void BlockCell(RectD r, string name, OverlayColor color, int score, double flash,
            (int Yellow, int Red) cards)
        {
            // The stripe, when used, runs along the bottom of the cell.
            Side(r, color, flash, leadingStripe: false);
            // A fixed 12u score, scaled only by the score scale, is the biggest in any layout.
            var scoreFont = Font(12 * _d.ScoreScale, 900, digits: true);
            var nameFont = Font(3.8 * _d.NameScale, 800);
            var cardsWidth = CardsWidth(cards);
            // The name may use the full cell width, less the cards and a 1u gap.
            var (nameLine, usedNameFont, nameWidth) = Line(_m, Label(name), nameFont,
                r.Width - (cardsWidth > 0 ? cardsWidth + _u : 0), minScale: 0.5);
            var scoreH = Height(_m, scoreFont);
            var nameH = Height(_m, usedNameFont);
            // The score and the name line are centred vertically as one block, with 0.5u between
            // them.
            var top = r.MidY - (scoreH + _u * 0.5 + nameH) / 2;
            Score(score, scoreFont, r.MidX, top + scoreH / 2, flash);
            // The name and cards are centred horizontally as one group.
            var groupW = nameWidth + (cardsWidth > 0 ? _u + cardsWidth : 0);
            var x = r.MidX - groupW / 2;
            var rowY = top + scoreH + _u * 0.5 + nameH / 2;
            Text(nameLine, usedNameFont, _text.MultiplyAlpha(0.92), x, rowY, nameWidth);
            if (cardsWidth > 0) Cards(cards, x + nameWidth + _u, rowY);
        }

        // ── Ribbon — bands ending in a slant, info after them ───────────────

        private List<PointD> Slant(RectD r)
        {
            // A parallelogram: its top edge is pushed right by the slant and its bottom edge
            // pulled left, so neighbouring shapes interlock along their slanted sides.
            var slant = _u * 2.5;
            return [new PointD(r.MinX + slant, r.MinY), new PointD(r.MaxX, r.MinY),
                    new PointD(r.MaxX - slant, r.MaxY), new PointD(r.MinX, r.MaxY)];
        }

        private double Ribbon()
        {
            var y = 0.0;
            if (ShowLamps) y += LampStrip(0, y, _w, _u * 3);
            var bandH = _u * 10 * RowScale;
            (string? Text, FontSpec Font, OverlayColor Color)[] info =
            [
                (Period, Font(3.4, 600, true), _text),
                (Clock, Font(4.8, 700, true), _text),
                (Shot, Font(3.4, 700, true), Yellow),
            ];
            // This slant must equal the one in `Slant`, or the overlaps computed below would not
            // meet the drawn edges.
            var slant = _u * 2.5;
            // The info polygon is its line plus 8u, leaving 4u on each side.
            var infoW = HasInfo ? InfoRow(0, 0, _u * 1.5, draw: false, info) + _u * 8 : 0;
            // Bands overlap by one slant at each join, so the right edge lands at 2·teamW −
            // 2·slant + infoW = width. At 100u wide with infoW 30u: teamW = 37.5u, the second band
            // spans 35u–72.5u, and the info spans 70u–100u.
            var teamW = HasInfo ? (_w - infoW + 2 * slant) / 2 : (_w + slant) / 2;

            var first = new RectD(0, y, teamW, bandH);
            // The second band starts one slant early, so its slanted left edge meets the first
            // band's slanted right edge.
            var second = new RectD(teamW - slant, y, teamW, bandH);
            RibbonCell(first, _s.FirstLabel, _first, _s.FirstScore, _s.FirstFlash, _s.FirstCards);
            RibbonCell(second, _s.SecondLabel, _second, _s.SecondScore, _s.SecondFlash, _s.SecondCards);
            if (HasInfo)
            {
                var group = new RectD(2 * teamW - 2 * slant, y, infoW, bandH);
                Add(new PolygonItem(Slant(group)) { Fill = _base });
                // The info line starts 4u into its polygon, left-aligned.
                InfoRow(group.X + _u * 4, group.MidY, _u * 1.5, draw: true, info);
            }

            y += bandH;
            if (Down is { } down) y += Footer(0, y, _w, down);
            return y;
        }

        private void RibbonCell(RectD r, string name, OverlayColor color, int score, double flash,
            (int Yellow, int Red) cards)
        {
            // Here Stripe mode also fills with the team colour; only None uses the base, unlike
            // `Side`.
            Add(new PolygonItem(Slant(r)) { Fill = _d.TeamColorUse == TeamColorUse.None ? _base : color });
            if (flash > 0) Add(new PolygonItem(Slant(r)) { Fill = OverlayColor.White.WithAlpha(flash * 0.45) });
            // The text is laid in the band's bounding rectangle; its 4u pad is wider than the 2.5u
            // slant.
            TeamRow(r, name, score, flash, cards, nameSize: 4.4, scoreSize: 6.2,
                pad: _u * 4, spacing: _u * 1.5);
        }

        // ── Tiles — a pane: team rows each on its own, the info below ───────

        /// <summary>
        /// Tiles is a pane rather than a band: the lamps, then the two teams'
        /// full-width rows, each with its colour at the edge and its score in
        /// a slot of its own, then the period at the left with the shot clock
        /// and clock at the right, then the down. The pane is as tall as what
        /// is enabled.
        /// </summary>
        private double Tiles()
        {
            // The pane keeps a 0.8u inset on all sides.
            var inset = _u * 0.8;
            var x0 = inset;
            var w = _w - 2 * inset;
            // The item count is recorded so the pane's background can be inserted later beneath
            // everything drawn after this point, once its height is known.
            var paneInsert = _items.Count;
            var y = inset;
            const double gap = 0.6;
            int pieces = 0;
            // `Next` adds a 0.6u gap before every piece except the first, so the pane has no gap
            // at the top.
            void Next() { if (pieces++ > 0) y += _u * gap; }

            if (ShowLamps)
            {
                Next();
                y += LampStrip(x0, y, w, _u * 4);
            }

            var bandH = _u * 10 * RowScale;
            Next();
            TileRow(new RectD(x0, y, w, bandH), _s.FirstLabel, _first,
                _s.FirstScore, _s.FirstFlash, _s.FirstCards);
            y += bandH;
            Next();
            TileRow(new RectD(x0, y, w, bandH), _s.SecondLabel, _second,
                _s.SecondScore, _s.SecondFlash, _s.SecondCards);
            y += bandH;

            if (HasInfo)
            {
                Next();
                var middle = Font(3.6, 600, true);
                var shot = Font(3.6, 700, true);
                var clock = Font(4.4, 700, true);
                (string? Text, FontSpec Font, OverlayColor Color)[] right =
                    [(Shot, shot, Yellow), (Clock, clock, _text)];
                // The info row is the taller of the period and the right-hand group, plus 2u.
                var rowH = Math.Max(Period is null ? 0 : Height(_m, middle),
                    RowHeight((Shot, shot, Yellow), (Clock, clock, _text))) + _u * 2;
                // The period at the left, the shot clock and clock at the right.
                if (Period is { } p) Text(p, middle, _text, x0 + _u * 3, y + rowH / 2,
                    _m.Width(p, middle));
                // The shot clock and clock are measured, then right-aligned 3u inside the pane's
                // inner edge.
                var rightW = InfoRow(0, 0, _u * 2, draw: false, right);
                InfoRow(x0 + w - _u * 3 - rightW, y + rowH / 2, _u * 2, draw: true, right);
                y += rowH;
            }

            if (Down is { } down)
            {
                Next();
                y += Footer(x0, y, w, down);
            }

            // The bottom inset completes the pane's height.
            y += inset;
            // The background is inserted at the recorded index, ahead of the pane's own items, and
            // spans the full width, insets included.
            _items.Insert(paneInsert, new RectItem(new RectD(0, 0, _w, y)) { Fill = _base });
            return y;
        }

        private void TileRow(RectD r, string name, OverlayColor color, int score, double flash,
            (int Yellow, int Red) cards)
        {
            // Each row gets a faint white wash, with a 1.6u bar of team colour at its left edge.
            Fill(r, OverlayColor.White.WithAlpha(0.06));
            Fill(new RectD(r.X, r.Y, _u * 1.6, r.Height), color);
            // The score slot has a minimum width, wider when the score needs it.
            var scoreFont = Font(6.4 * _d.ScoreScale, 900, digits: true);
            // The score slot is at least 13u wide and grows to fit a wider score.
            var scoreWidth = Math.Max(_u * 13, ScoreWidth(score, scoreFont));
            var scoreSlot = new RectD(r.MaxX - scoreWidth, r.Y, scoreWidth, r.Height);
            // The slot shows the team colour unless the mode is None, where it is a faint white.
            Fill(scoreSlot, _d.TeamColorUse == TeamColorUse.None ? OverlayColor.White.WithAlpha(0.12) : color);
            if (flash > 0) Fill(scoreSlot, OverlayColor.White.WithAlpha(flash * 0.45));

            var cardsWidth = CardsWidth(cards);
            // The name starts past the 1.6u colour bar plus 2.5u.
            var x = r.X + _u * 1.6 + _u * 2.5;
            var nameFont = Font(4.8 * _d.NameScale, 800);
            // The name may run up to 2u before the score slot, less the cards and their 1.5u gap.
            var available = scoreSlot.X - _u * 2 - x - (cardsWidth > 0 ? cardsWidth + _u * 1.5 : 0);
            var (nameLine, usedNameFont, nameWidth) = Line(_m, Label(name), nameFont, available,
                minScale: 0.5);
            Text(nameLine, usedNameFont, _text, x, r.MidY, nameWidth);
            if (cardsWidth > 0) Cards(cards, x + nameWidth + _u * 1.5, r.MidY);
            Score(score, scoreFont, scoreSlot.MidX, scoreSlot.MidY, flash);
        }

        // ── Duel — names flank one large-scale score pair in one band ───────

        private double Duel()
        {
            // The lamp strip sits on top, with 4u-tall lamps.
            var y = 0.0;
            if (ShowLamps) y += LampStrip(0, y, _w, _u * 4);
            // The Duel band is 12u times the larger of the name and score scales.
            var bandH = _u * 12 * RowScale;
            var band = new RectD(0, y, _w, bandH);
            // The base spans the whole band; the name cells paint over it, while the score cells
            // and the info cell show it.
            Fill(band, _base);

            var scoreFont = Font(8 * _d.ScoreScale, 900, digits: true);
            // Each score cell is its measured width plus 5u, so the two cells can differ in width.
            var firstScoreW = ScoreWidth(_s.FirstScore, scoreFont) + _u * 5;
            var secondScoreW = ScoreWidth(_s.SecondScore, scoreFont) + _u * 5;
            (string? Text, FontSpec Font, OverlayColor Color)[] group =
            [
                (Clock, Font(4.2, 700, true), _text),
                (Period, Font(2.8, 600, true), _text),
                (Shot, Font(2.8, 700, true), Yellow),
                (HasInfo ? null : "–", Font(4.2, 700, true), _text),
            ];
            // When no info is shown, the dash part gives the centre cell a width and something to
            // show between the scores.
            var groupW = InfoWidth(group.Select(p => (p.Text, p.Font)).ToArray()) + _u * 3;
            // The name cells share the remaining width equally, never below zero.
            var teamW = Math.Max(0, (_w - firstScoreW - secondScoreW - groupW) / 2);

            // x walks left to right: name, score, info, score, name.
            var x = 0.0;
            DuelName(new RectD(x, y, teamW, bandH), _s.FirstLabel, _first,
                _s.FirstFlash, _s.FirstCards, leading: true);
            x += teamW;
            Score(_s.FirstScore, scoreFont, x + firstScoreW / 2, band.MidY, _s.FirstFlash);
            x += firstScoreW;
            Column(new RectD(x, y, groupW, bandH), _u * 0.3, group);
            x += groupW;
            Score(_s.SecondScore, scoreFont, x + secondScoreW / 2, band.MidY, _s.SecondFlash);
            x += secondScoreW;
            DuelName(new RectD(x, y, teamW, bandH), _s.SecondLabel, _second,
                _s.SecondFlash, _s.SecondCards, leading: false);

            y += bandH;
            if (Down is { } down) y += Footer(0, y, _w, down);
            return y;
        }

        private void DuelName(RectD r, string name, OverlayColor color, double flash,
            (int Yellow, int Red) cards, bool leading)
        {
            // The stripe, when used, runs along the bottom.
            Side(r, color, flash, leadingStripe: false);
            var pad = _u * 3;
            // Available name width is never negative, even in a narrow cell.
            var nameAvailable = Math.Max(0, r.Width - 2 * pad);
            var (line, font, width) = Line(_m, Label(name), Font(4.2 * _d.NameScale, 800),
                nameAvailable, minScale: 0.5);
            var cardsWidth = CardsWidth(cards);
            var lineH = Height(_m, font);
            // When cards are shown, a 2.4u card row sits 0.6u below the name, and the pair is
            // centred vertically.
            var groupH = lineH + (cardsWidth > 0 ? _u * 0.6 + _u * 2.4 : 0);
            var top = r.MidY - groupH / 2;
            // The first name is left-aligned at the board's left edge and the second is
            // right-aligned at its right edge.
            var x = leading ? r.X + pad : r.MaxX - pad - width;
            Text(line, font, _text, x, top + lineH / 2, width);
            // The card row's middle is 1.2u, half a card's height, below where its row begins;
            // trailing cards are right-aligned too.
            if (cardsWidth > 0) Cards(cards, leading ? r.X + pad : r.MaxX - pad - cardsWidth,
                top + lineH + _u * 0.6 + _u * 1.2);
        }

        // ── Capsules — separate pills over a clock pill ─────────────────────

        private double Capsules()
        {
            var y = 0.0;
            // Paint adds no board shadow to freeform layouts, so each pill carries this one
            // itself.
            var shadow = _d.Shadow ? new ShadowSpec(OverlayColor.Black.WithAlpha(0.45),
                _u * 1.2, 0, _u * 0.4) : null;
            if (ShowLamps)
            {
                // The two lamps span the full width above the pills, with 1.2u between them and
                // 1.2u below.
                var lampW = (_w - _u * 1.2) / 2;
                Lamp(new RectD(0, y, lampW, _u * 3), _s.FirstLampLit, RedLamp);
                Lamp(new RectD(lampW + _u * 1.2, y, lampW, _u * 3), _s.SecondLampLit, GreenLamp);
                y += _u * 3 + _u * 1.2;
            }

            var pillH = _u * 9 * RowScale;
            // The two pills split the width with a 1.5u gap.
            var teamW = (_w - _u * 1.5) / 2;
            var first = new RectD(0, y, teamW, pillH);
            var second = new RectD(teamW + _u * 1.5, y, teamW, pillH);
            Capsule(first, _s.FirstLabel, _first, _s.FirstScore, _s.FirstFlash, _s.FirstCards, shadow);
            Capsule(second, _s.SecondLabel, _second, _s.SecondScore, _s.SecondFlash, _s.SecondCards, shadow);
            y += pillH;

            // The info pill also appears for down-and-distance alone, which here joins the row
            // instead of taking a footer.
            if (HasInfo || Down is not null)
            {
                y += _u * 1.2;
                (string? Text, FontSpec Font, OverlayColor Color)[] parts =
                [
                    (Period, Font(3.4, 600, digits: true), _text),
                    (Clock, Font(4.4, 700, digits: true), _text),
                    (Shot, Font(3.4, 700, digits: true), Yellow),
                    (Down, Font(3.2, 700, digits: true), Yellow),
                ];
                // The pill is its row plus 3u on each side, capped at the board's width.
                var groupW = InfoRow(0, 0, _u * 2, draw: false, parts) + _u * 6;
                var infoH = RowHeight(parts) + _u * 2;
                var pill = new RectD(0, y, Math.Min(groupW, _w), infoH);
                Add(new RectItem(pill)
                {
                    Fill = _base,
                    Radii = Round(infoH / 2),
                    Shadow = shadow,
                });
                // Each pill draws its own border here, because Paint draws none for freeform
                // layouts.
                if (_d.BorderWidth > 0)
                    Add(new RectItem(pill)
                    {
                        Radii = Round(infoH / 2),
                        StrokeColor = _border,
                        StrokeWidth = _u * _d.BorderWidth,
                    });
                // The row is left-aligned 3u into the pill, matching the 3u padding counted in its
                // width.
                InfoRow(_u * 3, y + infoH / 2, _u * 2, draw: true, parts);
                y += infoH;
            }

            return y;
        }

        private void Capsule(RectD r, string name, OverlayColor color, int score, double flash,
            (int Yellow, int Red) cards, ShadowSpec? shadow)
        {
            // Half the height, for fully rounded ends.
            var radius = Round(r.Height / 2);
            Add(new RectItem(r)
            {
                Fill = _d.TeamColorUse == TeamColorUse.Fill ? color : _base,
                Radii = radius,
                Shadow = shadow,
            });
            if (flash > 0)
                Add(new RectItem(r)
                {
                    Fill = OverlayColor.White.WithAlpha(flash * 0.45),
                    Radii = radius,
                });
            if (_d.BorderWidth > 0)
                Add(new RectItem(r)
                {
                    Radii = radius,
                    StrokeColor = _border,
                    StrokeWidth = _u * _d.BorderWidth,
                });
            var patch = _u * 3;
            // A 3u round patch of team colour sits 3u in, whatever the colour mode, so the team
            // stays identifiable on a base-coloured pill.
            Add(new RectItem(new RectD(r.X + _u * 3, r.MidY - patch / 2, patch, patch))
            {
                Fill = color,
                Radii = Round(patch / 2),
            });
            // The row starts after the patch plus 1.5u, and `TeamRow`'s 3u pad puts the name at
            // 7.5u, clear of the patch that ends at 6u.
            TeamRow(new RectD(r.X + patch + _u * 1.5, r.Y, r.Width - patch - _u * 1.5, r.Height),
                name, score, flash, cards, nameSize: 4, scoreSize: 5.6, pad: _u * 3, spacing: _u * 1.5);
        }

        // ── Minimal — lamp dots, names and scores, with no box ──────────────

        private double Minimal()
        {
            // With no box behind it, the text takes a darker, tighter shadow than the boxed
            // layouts use.
            var shadow = _d.Shadow ? new ShadowSpec(OverlayColor.Black.WithAlpha(0.85),
                _u * 0.8, 0, _u * 0.3) : null;
            var nameFont = Font(4.4 * _d.NameScale, 800);
            var scoreFont = Font(7 * _d.ScoreScale, 900, digits: true);

            var nm = _m.Metrics(nameFont);
            var sm = _m.Metrics(scoreFont);
            // Names and scores share one baseline: the line's ascent is the taller of the two
            // fonts, and its descent is the deeper one including line gap.
            var ascent = Math.Max(nm.Ascent, sm.Ascent);
            var descent = Math.Max(nm.Descent + nm.LineGap, sm.Descent + sm.LineGap);
            var dot = _u * 3;
            // Lamp dots sit on the baseline, so the ascent grows to fit a dot taller than the
            // text.
            if (ShowLamps) ascent = Math.Max(ascent, dot);

            // This width must match what DrawUnit advances through: dot and gap, label, gap, and the
            // unpopped score. The first unit's width also fixes where the second unit and the
            // colour bars start.
            double Unit(string name, int score) => (ShowLamps ? dot + _u * 1.5 : 0)
                + _m.Width(Label(name), nameFont) + _u * 1.5 + ScoreWidth(score, scoreFont);

            var firstW = Unit(_s.FirstLabel, _s.FirstScore);
            var secondW = Unit(_s.SecondLabel, _s.SecondScore);

            (string? Text, FontSpec Font, OverlayColor Color)[] parts =
            [
                (Period, Font(3.4, 600, digits: true), _text),
                (Clock, Font(4, 700, digits: true), _text),
                (Shot, Font(3.4, 700, digits: true), Yellow),
                (Down, Font(3.2, 700, digits: true), Yellow),
            ];
            // The info row is measured only when there is info or a down; zero means no row.
            var infoW = HasInfo || Down is not null ? InfoRow(0, 0, _u * 2, draw: false, parts) : 0;
            // The content is as wide as the two units plus their 3u gap, or the info row if that
            // is wider, and the whole block is centred on the board.
            var gapW = Math.Max(firstW + _u * 3 + secondW, infoW);
            var x = (_w - gapW) / 2;

            // The baseline sits one ascent down, so the tallest glyph or dot starts at y = 0.
            var baseline = ascent;
            void DrawUnit(double at, double width, string name, OverlayColor color,
                int score, double flash, (bool Lit, OverlayColor Color)? lamp)
            {
                if (lamp is { } l)
                {
                    // The dot's bottom rests on the baseline; a dark dot is its colour at 20%
                    // alpha with the general shadow instead of a glow.
                    Add(new RectItem(new RectD(at, baseline - dot, dot, dot))
                    {
                        Fill = l.Lit ? l.Color : l.Color.WithAlpha(0.2),
                        Radii = Round(dot / 2),
                        Shadow = l.Lit ? new ShadowSpec(l.Color, _u * 2, 0, 0) : shadow,
                    });
                    at += dot + _u * 1.5;
                }
                var labelText = Label(name);
                var labelWidth = _m.Width(labelText, nameFont);
                // Each text box's top is the baseline minus that font's own ascent, which keeps
                // the name and score on one baseline despite their different fonts.
                Add(new TextItem(labelText, nameFont, _text,
                    new RectD(at, baseline - nm.Ascent, labelWidth + 1, nm.LineHeight))
                {
                    Shadow = shadow,
                });
                at += labelWidth + _u * 1.5;
                var scoreText = score.ToString(CultureInfo.InvariantCulture);
                // The flash grows the score by up to 18%, as in `Score`.
                var popped = scoreFont.At(scoreFont.Size * (1 + Math.Clamp(flash, 0, 1) * 0.18));
                var popM = _m.Metrics(popped);
                // A popped score stays centred on the cell of its unpopped size.
                var countW = ScoreWidth(score, scoreFont);
                var countWidth = _m.Width(scoreText, popped);
                // The enlarged score stays centred on its unpopped cell: with countW 30 and
                // countWidth 35, its box starts at at + 15 − 17.5 − 1 = at − 3.5. It is also
                // raised by half the growth in line height, so it grows evenly up and down.
                Add(new TextItem(scoreText, popped, _text,
                    new RectD(at + countW / 2 - countWidth / 2 - 1,
                        baseline - sm.Ascent - (popM.LineHeight - sm.LineHeight) / 2,
                        countWidth + 2, popM.LineHeight))
                {
                    Align = TextAlign.Center,
                    Shadow = shadow,
                });
            }
            // The units use the same widths as the bars below, so each bar sits exactly under its
            // unit.
            DrawUnit(x, firstW, _s.FirstLabel, _first,
                _s.FirstScore, _s.FirstFlash, ShowLamps ? (_s.FirstLampLit, RedLamp) : null);
            // The second unit starts 3u after the first unit's computed width.
            DrawUnit(x + firstW + _u * 3, secondW, _s.SecondLabel, _second,
                _s.SecondScore, _s.SecondFlash, ShowLamps ? (_s.SecondLampLit, GreenLamp) : null);

            // The colour bars sit 0.6u below the deepest descent.
            var y = baseline + descent + _u * 0.6;
            // One coloured bar per team, each beneath its own unit.
            Add(new RectItem(new RectD(x, y, firstW, _u * 0.9))
            { Fill = _first, Radii = Round(_u * 0.45), Shadow = shadow });
            // The second bar starts where the second unit does.
            Add(new RectItem(new RectD(x + firstW + _u * 3, y, secondW, _u * 0.9))
            { Fill = _second, Radii = Round(_u * 0.45), Shadow = shadow });
            y += _u * 0.9;

            if (infoW > 0)
            {
                // There is a 1.2u gap between the bars and the info row.
                y += _u * 1.2;
                var rowH = RowHeight(parts);
                // Minimal carries no box, so the info row takes the same
                // shadow as the units to stay legible.
                var first = _items.Count;
                // The info row is left-aligned with the first unit, not centred.
                InfoRow(x, y + rowH / 2, _u * 2, draw: true, parts);

                // Only the items `InfoRow` just added are touched; each text item is replaced with
                // a copy carrying the unit shadow.
                for (var i = first; i < _items.Count; i++)
                    if (_items[i] is TextItem t) _items[i] = t with { Shadow = shadow };
                y += rowH;
            }
            // The final y, after the bars and any info row, is Minimal's height.
            return y;
        }
    }
}
