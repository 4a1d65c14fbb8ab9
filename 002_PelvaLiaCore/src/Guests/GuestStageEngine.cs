using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Guests;

/// <summary>
/// Pure geometry for the Guest Stage: given who is here and which template is in play, it produces
/// the normalised cells every renderer draws. No platform types, no state kept between calls, so
/// the same input always gives the same answer.
///
/// Layout works in a canvas <c>aspect</c> units wide and 1 high, then divides every x and width
/// by the aspect, so the returned rectangles are normalised to 0..1 on both axes.
/// </summary>
public static class GuestStageEngine
{
    public const int MaximumParticipants = 20;

    /// <summary>
    /// Which guests fill the featured cells: the anchor first, then whoever spoke within the hold
    /// window (most recent first, join order breaking ties), then the rest in join order.
    /// </summary>
    public static List<GuestStageParticipant> FeaturedParticipants(
        IReadOnlyList<GuestStageParticipant> participants,
        int count,
        double holdSeconds)
    {
        var chosen = new List<GuestStageParticipant>();
        if (count <= 0 || participants.Count == 0)
            return chosen;

        var pool = participants.ToList();

        // Only the first guest with IsAnchor is pinned; any other anchors compete like everyone
        // else.
        var anchorIndex = pool.FindIndex(p => p.IsAnchor);
        if (anchorIndex >= 0)
        {
            chosen.Add(pool[anchorIndex]);
            pool.RemoveAt(anchorIndex);
        }

        // A negative hold counts as 0, so only guests with SecondsSinceSpoke at or below 0 qualify
        // as recent speakers.
        var hold = Math.Max(0, holdSeconds);

        // Tie-break on join order so the result never depends on how the list happened to be built.
        var spoke = pool
            .Select((p, i) => (p, i))
            .Where(x => x.p.SecondsSinceSpoke <= hold)
            .OrderBy(x => x.p.SecondsSinceSpoke)
            .ThenBy(x => x.i)
            .Select(x => x.p);

        foreach (var participant in spoke)
            if (chosen.Count < count) chosen.Add(participant);

        // Recent speakers are already in chosen, so the Id check keeps them from being added
        // twice. If count exceeds the number of guests, fewer than count are returned.
        if (chosen.Count < count)
            foreach (var participant in pool)
                if (chosen.Count < count && !chosen.Any(c => c.Id == participant.Id))
                    chosen.Add(participant);

        return chosen;
    }

    public static GuestStageLayout Layout(
        IReadOnlyList<GuestStageParticipant> participants,
        GuestStageOptions options,
        double canvasAspect = 16.0 / 9.0)
    {
        // The floor keeps the later divide-by-aspect away from zero and negative values.
        var aspect = Math.Max(0.1, canvasAspect);
        // Guests past the 20th are neither placed nor counted in OverflowCount.
        var people = participants.Take(MaximumParticipants).ToList();
        if (people.Count == 0)
            return new GuestStageLayout();

        var template = options.Template;
        // The count is clamped to the guests present so FeaturedParticipants never has to supply
        // more than exist.
        var featuredCount = Math.Min(options.FeaturedCount(template), people.Count);
        var featured = FeaturedParticipants(people, featuredCount, options.SpeakerHoldSeconds);
        var featuredIds = featured.Select(f => f.Id).ToHashSet();
        var waiting = people.Where(p => !featuredIds.Contains(p.Id)).ToList();

        var margin = Math.Max(0, options.MarginFraction);
        var gutter = Math.Max(0, options.GutterFraction);

        // The margin is in height units on both axes, so it is the same physical size on every
        // side. For example, at aspect 16/9 a margin of 0.05 becomes about 0.028 horizontally once
        // normalised.
        var stage = new RectD(
            X: margin,
            Y: margin,
            Width: aspect - margin * 2,
            Height: 1.0 - margin * 2);

        // A margin of half the height (or half the aspect) or more leaves no stage, so the layout
        // is empty.
        if (stage.Width <= 0 || stage.Height <= 0)
            return new GuestStageLayout();

        GuestStageLayout layout = template switch
        {
            GuestStageTemplate.OrbitStage => Orbit(featured, waiting, stage, gutter, options),
            GuestStageTemplate.BroadcastRibbon => EdgeStrip(
                featured, waiting, stage, gutter, options, stripRows: 1),
            GuestStageTemplate.PortraitFocus => FocusWithRoom(featured, waiting, stage, gutter, options),
            GuestStageTemplate.DualFocus => EdgeStrip(featured, waiting, stage, gutter, options, stripRows: 1),
            _ => FocusWithRoom(featured, waiting, stage, gutter, options)
        };

        // Normalised height is 1 everywhere, so converting to width units is a single divide.
        layout.Placements = layout.Placements
            .Select(p => p with
            {
                Rect = new RectD(p.Rect.X / aspect, p.Rect.Y, p.Rect.Width / aspect, p.Rect.Height)
            })
            .ToList();

        return layout;
    }

    // ----------------------------------------------------------------- templates

    /// <summary>
    /// Featured guests in a row at the centre of the stage, everyone else placed around them on
    /// an ellipse. When not all waiting guests fit on the ellipse, the last cell becomes an
    /// overflow cell.
    /// </summary>
    private static GuestStageLayout Orbit(
        List<GuestStageParticipant> featured,
        List<GuestStageParticipant> waiting,
        RectD stage,
        double gutter,
        GuestStageOptions options)
    {
        var layout = new GuestStageLayout();
        var shape = options.FeaturedShape(GuestStageTemplate.OrbitStage);
        var waitingShape = options.WaitingShape(GuestStageTemplate.OrbitStage);

        // A back row needs room around the featured row, so the featured row gets less height.
        var hasBackRow = waiting.Count > 0;
        // The featured row gets 52% of the stage height when a back row must fit around it, and
        // 86% when it stands alone.
        var featuredTarget = hasBackRow ? 0.52 : 0.86;
        var featuredHeight = stage.Height * featuredTarget;

        var featuredRects = RowOfTiles(featured.Count, shape, featuredHeight, gutter, new PointD(stage.MidX, stage.MidY), stage.Width);

        // The first featured cell is marked Speaking whether or not an anchor was found. Featured
        // cells carry ZIndex 10; waiting and overflow cells carry 5.
        for (var i = 0; i < featured.Count && i < featuredRects.Count; i++)
            layout.Placements.Add(new GuestStagePlacement(featured[i].Id, featuredRects[i], shape, i == 0 ? GuestTileRole.Speaking : GuestTileRole.CoSpeaking)
            {
                ZIndex = 10
            });

        if (!hasBackRow || featuredRects.Count == 0)
            return layout;

        // Semi-axes of the ellipse the back row follows. Back-row tiles shrink until the vertical
        // semi-axis clears half the front tile plus a gutter and half a back-row tile.
        var front = featuredRects[0];
        // Uses the host tile's larger side, so a portrait or a landscape front tile both push the
        // ellipse far enough out.
        var frontHalfWidth = Math.Max(front.Width, front.Height) / 2;
        var backHeight = Math.Max(featuredHeight * 0.30, options.MinimumTileHeightFraction);
        // This cap is applied after the floor, so WaitingRelativeHeight wins over
        // MinimumTileHeightFraction when the two disagree.
        backHeight = Math.Min(backHeight, featuredHeight * options.WaitingRelativeHeight);
        var backWidth = backHeight * GuestStageNames.Aspect(waitingShape);

        var radii = Ellipse(backHeight, backWidth, stage);

        // Each pass shrinks the back row by 8%. The loop stops once the vertical semi-axis clears
        // half the front tile, a gutter and half a back tile, once backHeight is at or below the
        // minimum, or after 64 passes. 0.92^64 is about 0.005, so a tile never shrinks below about
        // 0.5% of its starting height.
        for (var guard = 0; radii.vv < frontHalfWidth + gutter + backHeight / 2 && backHeight > options.MinimumTileHeightFraction && guard < 64; guard++)
        {
            backHeight *= 0.92;
            backWidth = backHeight * GuestStageNames.Aspect(waitingShape);
            radii = Ellipse(backHeight, backWidth, stage);
        }

        // This is the straight-line distance between neighbouring cell centres: the tile's larger
        // side plus one gutter.
        var requiredSpacing = Math.Max(backWidth, backHeight) + gutter;

        // Drop cells until neighbours on the ellipse are far enough apart.
        var n = Math.Min(waiting.Count, options.MaximumWaitingShown ?? waiting.Count);
        // Tries the largest count first and accepts the first one whose neighbours are spaced far
        // enough apart. The loop never tests n = 1; it is reached only when every larger count
        // fails.
        for (; n > 1; n--)
            if (EllipseSafe(n, radii, stage, requiredSpacing)) break;

        var overflows = waiting.Count > n;
        // When overflowing, the last of the n cells becomes the overflow cell, so one fewer guest
        // is shown. For example, 9 waiting with n = 6 gives 5 guests shown plus one cell
        // representing 4.
        var visible = overflows ? Math.Max(0, n - 1) : waiting.Count;
        var cells = overflows ? visible + 1 : visible;

        if (cells <= 0)
        {
            layout.OverflowCount = waiting.Count;
            return layout;
        }

        for (var cell = 0; cell < cells; cell++)
        {
            var centre = EllipsePoint(cell, cells, stage, radii);
            var rect = new RectD(centre.X - backWidth / 2, centre.Y - backHeight / 2, backWidth, backHeight);

            if (overflows && cell == cells - 1)
                layout.Placements.Add(new GuestStagePlacement(null, rect, waitingShape, GuestTileRole.Overflow)
                {
                    ZIndex = 5,
                    Represents = waiting.Count - visible
                });
            else
                layout.Placements.Add(new GuestStagePlacement(waiting[cell].Id, rect, waitingShape, GuestTileRole.Waiting)
                {
                    ZIndex = 5
                });
        }

        layout.OverflowCount = overflows ? waiting.Count - visible : 0;
        return layout;
    }

    /// <summary>
    /// Featured speakers share a row, and everyone else packs into a strip along the edge the
    /// options name. Used by Broadcast Ribbon and Dual Focus.
    /// </summary>
    private static GuestStageLayout EdgeStrip(
        List<GuestStageParticipant> featured,
        List<GuestStageParticipant> waiting,
        RectD stage,
        double gutter,
        GuestStageOptions options,
        int stripRows)
    {
        var layout = new GuestStageLayout();
        var template = options.Template;
        var shape = options.FeaturedShape(template);
        var waitingShape = options.WaitingShape(template);
        var edge = options.WaitingEdge(template);

        if (waiting.Count == 0)
        {
            layout.Placements = FeaturedRow(featured, shape, stage, gutter);
            return layout;
        }

        // A top or bottom strip is 22% of the stage height per strip row; a side strip is 20% of
        // the width.
        var stripThickness = GuestStageNames.IsHorizontal(edge)
            ? stage.Height * 0.22 * stripRows
            : stage.Width * 0.20;

        var (stripArea, featuredArea) = Split(stage, edge, stripThickness, gutter);

        layout.Placements = FeaturedRow(featured, shape, featuredArea, gutter);

        // With no featured cell placed, the waiting cap is measured against the full stage height.
        var rowHeight = layout.Placements.Count > 0 ? layout.Placements.Max(p => p.Rect.Height) : stage.Height;
        var waitingCap = rowHeight * options.WaitingRelativeHeight;

        var packed = PackStrip(
            waiting.Count,
            stripArea,
            waitingShape,
            gutter,
            alongWidth: GuestStageNames.IsHorizontal(edge),
            minimumTileHeight: options.MinimumTileHeightFraction,
            maximumTileHeight: waitingCap,
            cap: options.MaximumWaitingShown);

        AppendStrip(packed, waiting, waitingShape, layout);
        return layout;
    }

    /// <summary>
    /// The featured row keeps most of the stage, with the rest packed as a grid into an area
    /// along the edge the options name. Used by Portrait Focus and by any template without a
    /// layout of its own.
    /// </summary>
    private static GuestStageLayout FocusWithRoom(
        List<GuestStageParticipant> featured,
        List<GuestStageParticipant> waiting,
        RectD stage,
        double gutter,
        GuestStageOptions options)
    {
        var layout = new GuestStageLayout();
        var template = options.Template;
        var shape = options.FeaturedShape(template);
        var waitingShape = options.WaitingShape(template);
        var edge = options.WaitingEdge(template);

        if (waiting.Count == 0)
        {
            layout.Placements = FeaturedRow(featured, shape, stage, gutter);
            return layout;
        }

        var featuredWidth = featured.Count * stage.Height * GuestStageNames.Aspect(shape)
                            + Math.Max(0, featured.Count - 1) * gutter;

        var strip = GuestStageNames.IsHorizontal(edge) ? 0.34 : 0.42;
        // For a side edge the strip takes whichever is larger: the width left over by a featured
        // row at full stage height, or 42% of the width.
        var stripThickness = GuestStageNames.IsHorizontal(edge)
            ? stage.Height * strip
            : Math.Max(stage.Width - featuredWidth - gutter, stage.Width * strip);

        // Caps the strip at 60% of the stage on that axis. Together with the 42% floor, a side
        // strip ends up between 0.42 and 0.6 of the stage width.
        var (stripArea, featuredArea) = Split(stage, edge, Math.Min(stripThickness,
            GuestStageNames.IsHorizontal(edge) ? stage.Height * 0.6 : stage.Width * 0.6), gutter);

        layout.Placements = FeaturedRow(featured, shape, featuredArea, gutter);

        var rowHeight = layout.Placements.Count > 0 ? layout.Placements.Max(p => p.Rect.Height) : stage.Height;

        var packed = PackGrid(
            waiting.Count,
            stripArea,
            waitingShape,
            gutter,
            minimumTileHeight: options.MinimumTileHeightFraction,
            maximumTileHeight: rowHeight * options.WaitingRelativeHeight,
            cap: options.MaximumWaitingShown);

        AppendStrip(packed, waiting, waitingShape, layout);
        return layout;
    }

    // ----------------------------------------------------------------- building blocks

    /// <summary>
    /// One row of featured cells, centred on <paramref name="area"/>, sized so they all fit
    /// across and within the area's height.
    /// </summary>
    private static List<GuestStagePlacement> FeaturedRow(
        List<GuestStageParticipant> featured,
        GuestTileShape shape,
        RectD area,
        double gutter)
    {
        if (featured.Count == 0 || area.Width <= 0 || area.Height <= 0)
            return new List<GuestStagePlacement>();

        var columns = (double)featured.Count;
        // Takes the smaller of the width-limited and height-limited heights, so the row already
        // fits across and RowOfTiles does not scale it. Max(0, …) keeps a negative height out when
        // gutters exceed the width.
        var fitByWidth = (area.Width - gutter * (columns - 1)) / columns / GuestStageNames.Aspect(shape);
        var height = Math.Max(0, Math.Min(area.Height, fitByWidth));

        var rects = RowOfTiles(featured.Count, shape, height, gutter, new PointD(area.MidX, area.MidY), area.Width);

        var placements = new List<GuestStagePlacement>();
        for (var i = 0; i < featured.Count && i < rects.Count; i++)
            placements.Add(new GuestStagePlacement(featured[i].Id, rects[i], shape, i == 0 ? GuestTileRole.Speaking : GuestTileRole.CoSpeaking)
            {
                ZIndex = 10
            });

        return placements;
    }

    /// <summary>
    /// <paramref name="count"/> tiles of a fixed shape and height, equally spaced and centred on
    /// <paramref name="centre"/>. If the row would be wider than <paramref name="maxWidth"/>,
    /// every tile is scaled down so it fits.
    /// </summary>
    private static List<RectD> RowOfTiles(int count, GuestTileShape shape, double height, double gutter, PointD centre, double maxWidth)
    {
        var rects = new List<RectD>();
        if (count <= 0 || height <= 0)
            return rects;

        var tileHeight = height;
        var tileWidth = tileHeight * GuestStageNames.Aspect(shape);

        // Shrink before pitching so the row's total width is what the caller asked to respect,
        // not the width of what would have overflowed only to be reflowed here.
        var gapWidth = gutter * (count - 1);
        var fullWidth = tileWidth * count + gapWidth;
        if (fullWidth > maxWidth && fullWidth > 0)
        {
            // Gutters keep their full width and only the tiles scale. For example, 3 tiles 0.889
            // wide with a 0.02 gutter need 2.707; at maxWidth 1.678 the scale is (1.678 - 0.04) /
            // 2.667 ≈ 0.614.
            var scale = Math.Max(0, maxWidth - gapWidth) / (tileWidth * count);
            tileWidth *= scale;
            tileHeight *= scale;
        }

        var width = tileWidth * count + gapWidth;
        var left = centre.X - width / 2;

        for (var i = 0; i < count; i++)
        {
            rects.Add(new RectD(left, centre.Y - tileHeight / 2, tileWidth, tileHeight));
            left += tileWidth + gutter;
        }

        return rects;
    }

    /// <summary>
    /// Splits the stage into a waiting strip along one edge and a featured area, leaving
    /// <paramref name="gutter"/> between them. A zero-thickness request (nowhere waiting) should
    /// not reach here: every template only splits when there is waiting to place.
    /// </summary>
    private static (RectD Strip, RectD Featured) Split(RectD stage, GuestStageEdge edge, double thickness, double gutter)
    {
        // Thickness is clamped to between 0 and the stage's extent on the split axis. The featured
        // area also gives up one gutter, so it can come out at zero or negative size; FeaturedRow
        // returns nothing in that case.
        var t = Math.Max(0, Math.Min(thickness,
            GuestStageNames.IsHorizontal(edge) ? stage.Height : stage.Width));

        // Any edge other than Bottom, Top or Leading puts the strip at MaxX.
        return edge switch
        {
            GuestStageEdge.Bottom => (
                new RectD(stage.MinX, stage.MaxY - t, stage.Width, t),
                new RectD(stage.MinX, stage.MinY, stage.Width, stage.Height - t - gutter)),

            GuestStageEdge.Top => (
                new RectD(stage.MinX, stage.MinY, stage.Width, t),
                new RectD(stage.MinX, stage.MinY + t + gutter, stage.Width, stage.Height - t - gutter)),

            GuestStageEdge.Leading => (
                new RectD(stage.MinX, stage.MinY, t, stage.Height),
                new RectD(stage.MinX + t + gutter, stage.MinY, stage.Width - t - gutter, stage.Height)),

            _ => (
                new RectD(stage.MaxX - t, stage.MinY, t, stage.Height),
                new RectD(stage.MinX, stage.MinY, stage.Width - t - gutter, stage.Height))
        };
    }

    /// <summary>
    /// Cells in a single row (or column) along a strip: as many as fit at
    /// <paramref name="minimumTileHeight"/>, then sized to fill the strip but no taller than
    /// <paramref name="maximumTileHeight"/>. When there are more people than fit, the last cell
    /// is the overflow cell, and OverflowCount says how many it stands in for.
    /// </summary>
    private static PackedCells PackStrip(
        int count,
        RectD area,
        GuestTileShape shape,
        double gutter,
        bool alongWidth,
        double minimumTileHeight,
        double maximumTileHeight,
        int? cap)
    {
        var packed = new PackedCells();
        if (count <= 0 || area.Width <= 0 || area.Height <= 0)
            return packed;

        var target = Math.Min(count, cap ?? count);
        int maxCells;

        if (alongWidth)
        {
            var heightBest = Math.Min(area.Height, Math.Max(minimumTileHeight, 0.0001));
            var tileWidthBest = heightBest * GuestStageNames.Aspect(shape);
            // n tiles need n widths plus n-1 gutters, hence (W + g) / (w + g). For example, W
            // 1.678, g 0.02 and w 0.2 give 7. At least one cell is always allowed.
            maxCells = Math.Max(1, (int)Math.Floor((area.Width + gutter) / Math.Max(tileWidthBest + gutter, 0.0001)));
        }
        else
        {
            // A side strip counts cells at the height they would have if they filled the strip's
            // width, not at the minimum height.
            var heightBest = Math.Max(area.Width / GuestStageNames.Aspect(shape), 0.0001);
            maxCells = Math.Max(1, (int)Math.Floor((area.Height + gutter) / Math.Max(heightBest + gutter, 0.0001)));
        }

        var cellCount = Math.Min(target, maxCells);
        var overflows = count > cellCount;
        packed.HasOverflowCell = overflows;
        // The overflow cell takes one of the cellCount slots, so it stands for every guest not
        // shown, itself included. For example, 10 waiting and 4 cells gives 3 guests shown and an
        // overflow cell representing 7.
        packed.OverflowCount = overflows ? count - (cellCount - 1) : 0;
        var cells = cellCount;

        if (alongWidth)
        {
            // tileWidth holds the cell height here. It is clamped first to the strip's height and
            // then to maximumTileHeight, and candidate is recomputed each time so the shape's
            // aspect holds.
            var candidate = (area.Width - gutter * (cells - 1)) / cells;
            var tileWidth = candidate / GuestStageNames.Aspect(shape);
            if (tileWidth > area.Height) { tileWidth = area.Height; candidate = tileWidth * GuestStageNames.Aspect(shape); }
            if (tileWidth > maximumTileHeight) { tileWidth = maximumTileHeight; candidate = tileWidth * GuestStageNames.Aspect(shape); }

            var row = candidate * cells + gutter * (cells - 1);
            var left = area.MidX - row / 2;

            for (var i = 0; i < cells; i++)
            {
                packed.Rects.Add(new RectD(left, area.MidY - tileWidth / 2, candidate, tileWidth));
                left += candidate + gutter;
            }
        }
        else
        {
            var candidateHeight = (area.Height - gutter * (cells - 1)) / cells;
            var tileHeight = candidateHeight;
            var tileWidth = tileHeight * GuestStageNames.Aspect(shape);
            if (tileWidth > area.Width) { tileWidth = area.Width; tileHeight = tileWidth / GuestStageNames.Aspect(shape); }
            if (tileHeight > maximumTileHeight) { tileHeight = maximumTileHeight; tileWidth = tileHeight * GuestStageNames.Aspect(shape); }

            var column = tileHeight * cells + gutter * (cells - 1);
            var top = area.MidY - column / 2;

            for (var i = 0; i < cells; i++)
            {
                packed.Rects.Add(new RectD(area.MidX - tileWidth / 2, top, tileWidth, tileHeight));
                top += tileHeight + gutter;
            }
        }

        return packed;
    }

    /// <summary>
    /// Cells packed into a grid in the area left by <see cref="FocusWithRoom"/>:
    /// tries every column count and keeps whichever leaves the tallest tile.
    /// </summary>
    private static PackedCells PackGrid(int count, RectD area, GuestTileShape shape, double gutter,
        double minimumTileHeight, double maximumTileHeight, int? cap)
    {
        var packed = new PackedCells();
        if (count <= 0 || area.Width <= 0 || area.Height <= 0)
            return packed;

        var target = Math.Min(count, cap ?? count);

        static double TileHeight(int columns, int rows, RectD area, GuestTileShape shape, double gutter)
        {
            var widthFit = (area.Width - gutter * (columns - 1)) / columns / GuestStageNames.Aspect(shape);
            var heightFit = (area.Height - gutter * (rows - 1)) / rows;
            return Math.Min(widthFit, heightFit);
        }

        static (int Columns, int Rows, double TileHeight)? BestGrid(int cellCount, RectD area, GuestTileShape shape, double gutter)
        {
            (int Columns, int Rows, double TileHeight)? best = null;
            for (var columns = 1; columns <= Math.Max(1, cellCount); columns++)
            {
                var rows = (int)Math.Ceiling((double)cellCount / columns);
                var tileHeight = TileHeight(columns, rows, area, shape, gutter);
                if (tileHeight <= 0) continue;
                // Strict greater-than keeps the grid with fewer columns when two give equal tile
                // heights.
                if (best is null || tileHeight > best.Value.TileHeight) best = (columns, rows, tileHeight);
            }
            return best;
        }

        // Pick the grid with the tallest tiles for the requested count; while those tiles are
        // below the floor, show one cell fewer and try again.
        var best = BestGrid(target, area, shape, gutter);

        // A null result means no grid gave a positive tile height, for example when gutters use up
        // the area.
        if (best is null) return packed;

        var cellCount = target;
        // While the best grid's tiles fall below the floor, one cell fewer is tried. The loop
        // stops at one cell even if that tile is still below the floor.
        while (best.Value.TileHeight < minimumTileHeight && cellCount > 1)
        {
            cellCount--;
            var candidates = BestGrid(cellCount, area, shape, gutter);
            if (candidates is null) break;
            best = candidates;
        }

        var overflows = count > cellCount;
        packed.HasOverflowCell = overflows;
        packed.OverflowCount = overflows ? count - (cellCount - 1) : 0;

        // The cap applies after the grid is chosen, so capped tiles can leave unused room that the
        // centring below spreads evenly.
        var height = Math.Min(best.Value.TileHeight, maximumTileHeight);
        var width = height * GuestStageNames.Aspect(shape);

        var columnsUsed = best.Value.Columns;
        var rowsUsed = best.Value.Rows;
        var blockHeight = height * rowsUsed + gutter * (rowsUsed - 1);

        var remaining = cellCount;
        for (var row = 0; row < rowsUsed; row++)
        {
            var inRow = Math.Min(columnsUsed, remaining);
            if (inRow <= 0) break;

            var blockWidth = width * inRow + gutter * (inRow - 1);
            // Each row is centred on its own, so a partial last row sits in the middle of the
            // block.
            var left = area.MidX - blockWidth / 2;
            var top = area.MidY - blockHeight / 2 + row * (height + gutter);

            for (var i = 0; i < inRow; i++)
            {
                packed.Rects.Add(new RectD(left, top, width, height));
                left += width + gutter;
                remaining--;
            }
        }

        return packed;
    }

    /// <summary>
    /// Appends a packed strip's waiting cells to a layout, with its overflow cell (if any)
    /// claiming the last slot. Nothing to place is still an honest answer: every waiting guest
    /// then counts as OverflowCount, and people still know someone is here.
    /// </summary>
    private static void AppendStrip(PackedCells packed, List<GuestStageParticipant> waiting, GuestTileShape shape, GuestStageLayout layout)
    {
        // When no cell could be packed, every waiting guest is reported as overflow.
        if (packed.Rects.Count == 0)
        {
            layout.OverflowCount = waiting.Count;
            return;
        }

        // The overflow cell always occupies the last rect, so one fewer guest is placed.
        var shown = packed.HasOverflowCell ? packed.Rects.Count - 1 : packed.Rects.Count;
        for (var i = 0; i < shown && i < waiting.Count; i++)
            layout.Placements.Add(new GuestStagePlacement(waiting[i].Id, packed.Rects[i], shape, GuestTileRole.Waiting)
            {
                ZIndex = 5
            });

        if (packed.HasOverflowCell)
        {
            layout.Placements.Add(new GuestStagePlacement(null, packed.Rects[^1], shape, GuestTileRole.Overflow)
            {
                ZIndex = 5,
                Represents = packed.OverflowCount
            });
            layout.OverflowCount = packed.OverflowCount;
        }
    }

    /// <summary>
    /// Half-width (hv) and half-height (vv) of the ellipse a back row follows, chosen so that a
    /// <paramref name="tileWidth"/> by <paramref name="tileHeight"/> cell centred on it stays
    /// inside the stage.
    /// </summary>
    private static (double hv, double vv) Ellipse(double tileHeight, double tileWidth, RectD stage)
    {
        // The semi-axes are half the stage minus half a tile, so a tile centred anywhere on the
        // ellipse stays inside the stage. The 0.0001 floor keeps them positive when a tile is as
        // large as the stage.
        var a = Math.Max(stage.Width / 2 - tileWidth / 2, 0.0001);
        var b = Math.Max(stage.Height / 2 - tileHeight / 2, 0.0001);
        return (a, b);
    }

    private static PointD EllipsePoint(int index, int cells, RectD stage, (double hv, double vv) radii)
    {
        // Cells are spaced 2π/cells apart starting at angle -π/2, which puts cell 0 at MidY minus
        // vv. The overflow cell, being last, sits just before that start.
        var angle = -Math.PI / 2 + 2 * Math.PI * index / cells;
        return new PointD(
            stage.MidX + Math.Cos(angle) * radii.hv,
            stage.MidY + Math.Sin(angle) * radii.vv);
    }

    private static bool EllipseSafe(int cells, (double hv, double vv) radii, RectD stage, double requiredSpacing)
    {
        if (cells <= 1)
            return true;

        // Every adjacent pair is checked, including last back to first, because chord length
        // varies around an ellipse when hv and vv differ.
        for (var i = 0; i < cells; i++)
        {
            var a = EllipsePoint(i, cells, stage, radii);
            var b = EllipsePoint((i + 1) % cells, cells, stage, radii);

            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            if (Math.Sqrt(dx * dx + dy * dy) < requiredSpacing)
                return false;
        }
        return true;
    }

    /// <summary>
    /// OverflowCount is the number of guests the overflow cell stands for. It is 0 when
    /// HasOverflowCell is false.
    /// </summary>
    public sealed class PackedCells
    {
        public bool HasOverflowCell { get; set; }

        public int OverflowCount { get; set; }

        public List<RectD> Rects { get; } = new List<RectD>();
    }
}
