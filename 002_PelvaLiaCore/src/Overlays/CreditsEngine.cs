/*
 * Computes rolling-credits geometry: side panel rectangles, the text column between them, the
 * roll's scroll offset and completion time, and the fragment tree for the credits themselves.
 * Layout turns the credit entries into one vertical stack of fragments in a style chosen by the
 * layout name, ending in the tail spacer, and wraps the stack in a CreditsColumn. Frame then emits
 * draw items for that column shifted up by the offset from Offset and keeps only items that cross
 * the view. CompletionSeconds assumes the same bottom-start scroll, so those four methods have to
 * agree on speed and view height.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// Rolling-credits geometry, decoupled from the renderer (which paints straight off the
/// <see cref="CreditsColumn"/>). The legacy entry spacing (56), scroll speed (155) and 80-px
/// tail spacer are the parity anchors.
/// </summary>
public static class CreditsEngine
{
    public const double TailSpacer = 80;        // legacy spacer at the end of every roll
    public const double PanelColumnWidth = 750; // center text column beside the panel strips, both layouts
    public const double PanelHeight = 421.875;  // 16:9 panels; two stack per side only in two-panel layouts
    /// <summary>
    /// Vertical gap between the two stacked panels in PanelRects; part of the block height that is
    /// centred on the canvas.
    /// </summary>
    public const double PanelStackGap = 200;
    /// <summary>
    /// Row gap for the centeredScroll and default layouts, and the per-entry gap used by the
    /// CompletionSeconds estimate.
    /// </summary>
    public const double LegacySpacing = 56;
    /// <summary>
    /// Units of scroll per second of elapsed time; Offset multiplies by it and CompletionSeconds
    /// divides by it.
    /// </summary>
    public const double DefaultScrollSpeed = 155;

    /// <summary>
    /// A missing speed, zero or a negative speed falls back to the default, so this never returns
    /// zero even though CompletionSeconds handles zero.
    /// </summary>
    public static double Speed(Overlay o) =>
        o.CreditsScrollSpeed is { } s && s > 0 ? s : DefaultScrollSpeed;

    /// <summary>
    /// Negative elapsed time is clamped to 0, so the roll never starts below its rest position.
    /// Example: 2 s at speed 155 and scale 1 gives 310. A hidden roll always reports 0.
    /// </summary>
    public static double Offset(bool visible, double elapsed, double speed, double scale = 1) =>
        visible ? Math.Max(0, elapsed) * speed * scale : 0;

    /// <summary>
    /// The text column the layouts compose into and the roll draws in: the screen-wide area
    /// that excludes both panel columns (fixed width created by the layout's internal width,
    /// not by centering one layout within another).
    /// </summary>
    public static (double X, double Width) TextColumn(double canvasWidth, bool hasLeftPanels, bool hasRightPanels)
    {
        // Each side that has panels takes one full panel column width from that side, whether it
        // holds one panel or two.
        double left = hasLeftPanels ? PanelColumnWidth : 0;
        double right = hasRightPanels ? PanelColumnWidth : 0;
        // Width is clamped to at least 1 so later layout never sees zero or a negative width.
        // Example: a 1920 canvas with panels on both sides gives (750, 420). A 1400 canvas with
        // panels on both sides gives (750, 1).
        return (left, Math.Max(1, canvasWidth - left - right));
    }

    /// <summary>
    /// Panel rects on one side, top→bottom: one full-height 16:9 panel, or two stacked 16:9
    /// panels that together match one panel's height, centered on the canvas.
    /// </summary>
    public static System.Collections.Generic.List<RectD> PanelRects(int count, bool leftSide, double canvasWidth, double canvasHeight)
    {
        // The right-side column sits flush with the canvas's right edge. For example, it starts at
        // x 1170 on a 1920-wide canvas.
        double x = leftSide ? 0 : canvasWidth - PanelColumnWidth;
        var rects = new System.Collections.Generic.List<RectD>();
        // Zero or negative counts yield an empty list.
        if (count <= 0)
        {
            return rects;
        }

        // One panel is centred vertically. On a 1080-high canvas its top is (1080 − 421.875) / 2 =
        // 329.0625.
        if (count == 1)
        {
            rects.Add(new RectD(x, (canvasHeight - PanelHeight) / 2, PanelColumnWidth, PanelHeight));
            return rects;
        }

        // Every count above 1 produces exactly two rects. The block of two full-height panels plus
        // the gap is centred: on a 1080 canvas the block is 1043.75, the first top is 18.125 and
        // the second is 640.
        double block = 2 * PanelHeight + PanelStackGap;
        double top = (canvasHeight - block) / 2;
        rects.Add(new RectD(x, top, PanelColumnWidth, PanelHeight));
        rects.Add(new RectD(x, top + PanelHeight + PanelStackGap, PanelColumnWidth, PanelHeight));
        return rects;
    }

    /// <summary>
    /// Seconds from first frame until the end-of-roll rule satisfies both parts: entries fully
    /// past the top of the visible rect (the legacy rule, which also waits in the top-stall
    /// case) AND fully below the bottom of the view. Documented departure from the legacy
    /// `verticalOffset > 0` rule, which ended while entries still hung below the bottom and cut
    /// long panels' links/QR off above it. `columnHeight` is the already-wrapped column height
    /// (prepared by the layout at its width), or null to estimate from entry count and sizes for
    /// the shell's preview; infinite for zero speed.
    /// </summary>
    public static double CompletionSeconds(double speed, double viewHeight, double? columnHeight, int entryCount, double nameSize, double titleSize)
    {
        // Zero or negative speed can never finish, so it reports infinity rather than dividing by
        // zero.
        if (speed <= 0)
        {
            return double.PositiveInfinity;
        }

        // With a measured column the roll must travel the view height plus the column height:
        // Frame starts the column at the view's bottom, so at that offset its top sits exactly h
        // above the view. Example: view 1080, column 2000, speed 155 gives about 19.87 s.
        double height = columnHeight is { } h
            ? viewHeight + h
            : entryCount * (nameSize + titleSize + 10) + Math.Max(0, entryCount - 1) * LegacySpacing + viewHeight + 160;
        return height / speed;
    }

    // ─── Composition: one width-aware builder per narrative-layout family ────────────────

    private static FontSpec FontFor(string? preferred, string? fallback, double size, int weight, bool italic, bool underline, bool serifDefault = false)
    {
        // An empty or null preferred family falls back to the shared font name.
        string? family = string.IsNullOrEmpty(preferred) ? fallback : preferred;
        // Only the serif-default layout substitutes a hard-coded serif family when neither name is
        // set.
        if (string.IsNullOrEmpty(family) && serifDefault)
        {
            family = "Georgia";
        }

        // The family is passed as null whenever FontFallback.IsSystem accepts it; otherwise the
        // resolved name is passed through.
        return new FontSpec(
            FontFallback.IsSystem(family) && (!serifDefault || !string.IsNullOrEmpty(family)) ? null : family,
            size,
            weight,
            italic,
            underline);
    }

    /// <summary>
    /// Builds the whole credits column for the content's layout family at the given text-column
    /// width, closed by the tail spacer.
    /// </summary>
    public static CreditsColumn Layout(ITextMeasurer m, CreditsContent c, double columnWidth)
    {
        // Groups are recognised only by a non-empty member list. Members joins those names with ",
        // " for the one-line layouts.
        static string Members(RollingCreditsEntry entry) => string.Join(", ", entry.GroupNames);
        static bool IsGroup(RollingCreditsEntry entry) => entry.GroupNames.Count > 0;

        var rows = new List<Frag>();
        // Each case below overwrites this gap between rows. The gap is applied once in the final
        // stack, so it also falls before the tail spacer.
        double spacing = LegacySpacing;
        string layout = c.Layout;
        double nameSize = c.NameSize;
        double titleSize = c.TitleSize;
        OverlayColor accent = CreditsContent.Champagne;
        OverlayColor nameColor = c.NameColor;
        OverlayColor roleColor = c.TitleColor;

        // A bold flag raises the requested weight to at least 700 but never lowers a heavier
        // request; the same rule holds for TitleFont. Both fall back to c.FontName when the
        // specific font name is empty.
        FontSpec NameFont(double size, int weight, bool serif = false) =>
            FontFor(c.NameFontName, c.FontName, size, c.NameBold ? Math.Max(weight, 700) : weight, c.NameItalic, c.NameUnderline, serif);

        FontSpec TitleFont(double size, int weight, bool serif = false) =>
            FontFor(c.TitleFontName, c.FontName, size, c.TitleBold ? Math.Max(weight, 700) : weight, c.TitleItalic, c.TitleUnderline, serif);

        // fitWidth lets the dual-column layout fit text to a cell instead of the whole column
        // width. The refit passes 0.3 and the tracking through to TextFit.FitOneLine.
        Frag Text(string text, FontSpec font, OverlayColor color, double tracking = 0, double? fitWidth = null)
        {
            FontSpec fitted = font;
            double width = fitWidth ?? columnWidth;
            // Text is only refitted when it is wider than the column (or the given cell width).
            // Text that fits keeps the requested font size.
            if (TextMeasure.Width(m, text, font, tracking) > width)
            {
                fitted = TextFit.FitOneLine(m, text, font, width, 0.3, tracking);
            }

            return Frag.Text(m, text, fitted, color, tracking, null, TextAlign.Leading, null, false);
        }

        // Role right-aligned left of a thin center rule, name left-aligned right of it.
        Frag RoleNameRow(string role, string name)
        {
            // These fonts are used at their requested size and are never refitted, so long roles
            // or names can spill past the column.
            FontSpec rf = TitleFont(titleSize, 400);
            FontSpec nf = NameFont(nameSize, 600);
            // The row is at least 1.1 × name size tall so the centre rule, which is that tall,
            // fits inside it.
            double h = Math.Max(Math.Max(TextMeasure.LineHeight(m, rf), TextMeasure.LineHeight(m, nf)), 1.1 * nameSize);
            return new Frag(columnWidth, h, (x, y, w, _) =>
            {
                // Role text ends 26 to the left of the centre and the name starts 26 to the right
                // of it. The 2-wide rule straddles the centre at half alpha. Example: with w 420
                // the role ends at x + 184 and the name starts at x + 236.
                double half = w / 2;
                double roleWidth = m.Width(role, rf);
                double nameWidth = m.Width(name, nf);
                double roleHeight = TextMeasure.LineHeight(m, rf);
                double nameHeight = TextMeasure.LineHeight(m, nf);
                return new DrawItem[]
                {
                    new TextItem(role, rf, roleColor, new RectD(x + half - 26 - roleWidth, y + (h - roleHeight) / 2, roleWidth, roleHeight)),
                    new RectItem(new RectD(x + half - 1, y + (h - 1.1 * nameSize) / 2, 2, 1.1 * nameSize)) { Fill = roleColor.MultiplyAlpha(0.5) },
                    new TextItem(name, nf, nameColor, new RectD(x + half + 26, y + (h - nameHeight) / 2, nameWidth, nameHeight)),
                };
            });
        }

        // Left text right-aligned to an accent dot at the center, right text left-aligned after it.
        Frag Pair(string left, string right)
        {
            FontSpec lf = NameFont(nameSize, 600);
            FontSpec rf = TitleFont(titleSize, 400);
            double h = Math.Max(TextMeasure.LineHeight(m, lf), TextMeasure.LineHeight(m, rf));
            return new Frag(columnWidth, h, (x, y, w, _) =>
            {
                // The 10 × 10 dot, with corner radius 5, is centred at mid. The left text ends 18
                // before the dot's left edge and the right text starts 18 after its right edge.
                double mid = x + w / 2;
                double leftWidth = m.Width(left, lf);
                double rightWidth = m.Width(right, rf);
                double leftHeight = TextMeasure.LineHeight(m, lf);
                double rightHeight = TextMeasure.LineHeight(m, rf);
                return new DrawItem[]
                {
                    new TextItem(left, lf, nameColor, new RectD(mid - 5 - 18 - leftWidth, y + (h - leftHeight) / 2, leftWidth, leftHeight)),
                    new RectItem(new RectD(mid - 5, y + (h - 10) / 2, 10, 10)) { Fill = accent, Radii = CornerRadii.Uniform(5) },
                    new TextItem(right, rf, roleColor, new RectD(mid + 5 + 18, y + (h - rightHeight) / 2, rightWidth, rightHeight)),
                };
            });
        }

        // Any layout name not listed here uses the default case's plain centred style.
        switch (layout)
        {
            case "centeredScroll":
            {
                spacing = LegacySpacing;
                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    // An empty title is passed as null instead of a text fragment.
                    rows.Add(!IsGroup(entry)
                        ? Frag.VStack(10, Frag.Cross.Center,
                            Text(entry.Name, NameFont(nameSize, 700), nameColor),
                            entry.Title.Length > 0 ? Text(entry.Title, TitleFont(titleSize, 400), roleColor) : null)
                        : Frag.VStack(12, Frag.Cross.Center,
                            Text(entry.Name, TitleFont(titleSize, 600), nameColor),
                            Frag.VStack(6, Frag.Cross.Center, entry.GroupNames.Select(n => Text(n, NameFont(nameSize, 500), nameColor)).ToArray())));
                }

                break;
            }

            case "roleNameLedger":
            {
                spacing = 30;
                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    // Single entries become role/name rows with the title as role. A group becomes
                    // an uppercased, tracked heading centred across the column, followed by one
                    // row per member with the literal role "Member".
                    rows.Add(!IsGroup(entry)
                        ? RoleNameRow(entry.Title, entry.Name)
                        : Frag.VStack(18, Frag.Cross.Start,
                            new[] { Text(entry.Name.ToUpperInvariant(), TitleFont(titleSize, 700), nameColor, 3).Centered(columnWidth) }
                                .Concat(entry.GroupNames.Select(n => RoleNameRow("Member", n)))
                                .ToArray()));
                }

                break;
            }

            case "leftAligned":
            {
                spacing = 44;
                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    // Whole rows are padded by 160 and titles by 4 through Pad's first argument.
                    // Group members get a further 40 on that side and are drawn at 80% of the name
                    // size. The group heading uses the name font at the title size.
                    rows.Add(!IsGroup(entry)
                        ? Frag.VStack(6, Frag.Cross.Start,
                            Text(entry.Name, NameFont(nameSize, 700), nameColor),
                            entry.Title.Length > 0 ? Text(entry.Title, TitleFont(titleSize, 400), roleColor).Pad(4, 0, 0, 0) : null).Pad(160, 0, 0, 0)
                        : Frag.VStack(12, Frag.Cross.Start,
                            new[] { Text(entry.Name.ToUpperInvariant(), NameFont(titleSize, 700), nameColor, 2) }
                                .Concat(entry.GroupNames.Select(n => Text(n, NameFont(nameSize * 0.8, 500), nameColor).Pad(40, 0, 0, 0)))
                                .ToArray()).Pad(160, 0, 0, 0));
                }

                break;
            }

            case "sideBySidePairs":
            {
                spacing = 34;
                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    // A group's member list, joined with commas, takes the place of the title on
                    // the right of the dot.
                    rows.Add(IsGroup(entry) ? Pair(entry.Name, Members(entry)) : Pair(entry.Name, entry.Title));
                }

                break;
            }

            case "groupedSections":
            {
                spacing = 64;
                // Rules span the column minus 240, but never less than 1.
                double inner = Math.Max(1, columnWidth - 240);
                Frag Rule() => Frag.Rect(inner, 2, accent.MultiplyAlpha(0.8), default);

                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    // The heading is the group's name or the single entry's title. An empty
                    // heading leaves the header as two rules with nothing between them.
                    string heading = IsGroup(entry) ? entry.Name : entry.Title;
                    Frag header = Frag.VStack(18, Frag.Cross.Center,
                        Rule(),
                        heading.Length > 0 ? Text(heading.ToUpperInvariant(), TitleFont(titleSize, 700), roleColor, 3) : null,
                        Rule());
                    Frag body = !IsGroup(entry)
                        ? Text(entry.Name, NameFont(nameSize, 700), nameColor)
                        : Frag.VStack(10, Frag.Cross.Center, entry.GroupNames.Select(n => Text(n, NameFont(nameSize, 500), nameColor)).ToArray());
                    rows.Add(Frag.VStack(18, Frag.Cross.Center, header, body));
                }

                break;
            }

            case "boxedCards":
            {
                spacing = 40;
                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    Frag card = !IsGroup(entry)
                        ? Frag.VStack(8, Frag.Cross.Center,
                            Text(entry.Name, NameFont(nameSize, 700), nameColor),
                            entry.Title.Length > 0 ? Text(entry.Title, TitleFont(titleSize, 400), roleColor) : null)
                        : Frag.VStack(10, Frag.Cross.Center,
                            new[] { Text(entry.Name.ToUpperInvariant(), TitleFont(titleSize, 700), roleColor, 2) }
                                .Concat(entry.GroupNames.Select(n => Text(n, NameFont(nameSize * 0.8, 500), nameColor)))
                                .ToArray());
                    // The padded card gets a translucent black rounded fill behind it and an
                    // accent outline in front of it. Both use radius 18 on the card's padded rect.
                    rows.Add(card.Pad(56, 30)
                        .Behind(r => new DrawItem[]
                        {
                            new RectItem(r) { Fill = OverlayColor.Black.WithAlpha(0.35), Radii = CornerRadii.Uniform(18) },
                        })
                        .InFront(r => new DrawItem[]
                        {
                            new RectItem(r) { StrokeColor = accent.MultiplyAlpha(0.55), StrokeWidth = 2, Radii = CornerRadii.Uniform(18) },
                        }));
                }

                break;
            }

            case "minimalList":
            {
                spacing = 18;
                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    // Everything in this layout, names included, uses the title size, so rows stay
                    // single compact lines.
                    FontSpec nameFont = NameFont(titleSize, 600);
                    FontSpec roleFont = TitleFont(titleSize, 400);
                    // A group is shown as its name, a dash, then its members joined by commas. A
                    // single entry without a title shows only the name.
                    rows.Add(IsGroup(entry)
                        ? Frag.HStack(0, Frag.Cross.Center,
                            Text(entry.Name, nameFont, nameColor),
                            Text("  —  ", roleFont, roleColor),
                            Text(Members(entry), roleFont, roleColor))
                        : entry.Title.Length > 0
                            ? Frag.HStack(0, Frag.Cross.Center,
                                Text(entry.Name, nameFont, nameColor),
                                Text("  —  ", roleFont, roleColor),
                                Text(entry.Title, roleFont, roleColor))
                            : Text(entry.Name, nameFont, nameColor));
                }

                break;
            }

            case "titleThenList":
            {
                spacing = 52;
                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    // For a single entry the title becomes the bold heading and the name sits
                    // below it in the role colour, which reverses the usual emphasis.
                    string heading = IsGroup(entry) ? entry.Name : entry.Title;
                    rows.Add(Frag.VStack(8, Frag.Cross.Center,
                        heading.Length > 0 ? Text(heading, NameFont(nameSize, 800), nameColor) : null,
                        !IsGroup(entry)
                            ? Text(entry.Name, NameFont(titleSize, 500), roleColor)
                            : Frag.VStack(4, Frag.Cross.Center, entry.GroupNames.Select(n => Text(n, NameFont(titleSize, 500), roleColor)).ToArray())));
                }

                break;
            }

            case "wideSpacedCinematic":
            {
                // The fonts in this layout pass serifDefault, so they use the hard-coded serif
                // family when no font names are set.
                spacing = 110;
                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    rows.Add(!IsGroup(entry)
                        ? Frag.VStack(22, Frag.Cross.Center,
                            Text(entry.Name, NameFont(1.1 * nameSize, 400, true), nameColor, 6),
                            entry.Title.Length > 0 ? Text(entry.Title.ToUpperInvariant(), TitleFont(0.9 * titleSize, 400, true), roleColor, 6) : null)
                        : Frag.VStack(26, Frag.Cross.Center,
                            Text(entry.Name.ToUpperInvariant(), TitleFont(1.05 * titleSize, 300, true), roleColor, 8),
                            Frag.VStack(16, Frag.Cross.Center, entry.GroupNames.Select(n => Text(n, NameFont(nameSize, 400, true), nameColor, 4)).ToArray())));
                }

                break;
            }

            case "dualColumnList":
            {
                spacing = 38;
                // Two cells plus a 60 gap fit into the column minus 240. Example: a 1920 column
                // gives cells of 810 and a 420 column gives 60. The width is never below 1.
                double cell = Math.Max(1, (columnWidth - 240 - 60) / 2);

                // A missing partner becomes an empty spacer of cell width so the first cell keeps
                // its left position.
                Frag Cell(RollingCreditsEntry? entry) =>
                    entry != null
                        ? Frag.VStack(6, Frag.Cross.Center,
                            Text(entry.Name, NameFont(nameSize, 600), nameColor, fitWidth: cell),
                            entry.Title.Length > 0 ? Text(entry.Title, TitleFont(titleSize, 400), roleColor, fitWidth: cell) : null).MinSize(cell, 0, center: true)
                        : Frag.Spacer(cell, 0);

                List<RollingCreditsEntry> entries = c.Entries.ToList();
                for (int i = 0; i < entries.Count; i++)
                {
                    RollingCreditsEntry entry = entries[i];
                    if (IsGroup(entry))
                    {
                        rows.Add(Frag.VStack(8, Frag.Cross.Center,
                            Text(entry.Name.ToUpperInvariant(), NameFont(titleSize, 700), nameColor, 3),
                            Text(string.Join("   •   ", entry.GroupNames), TitleFont(titleSize, 400), roleColor)));
                    }
                    else
                    {
                        // Consecutive non-group entries share a row. A group or the end of the
                        // list leaves the current entry alone with a spacer. Example: A, B, group
                        // G, C gives rows [A|B], G, [C|spacer].
                        RollingCreditsEntry? next = i + 1 < entries.Count && !IsGroup(entries[i + 1]) ? entries[i + 1] : null;
                        rows.Add(Frag.HStack(60, Frag.Cross.Start, Cell(entry), Cell(next)));
                        if (next != null)
                        {
                            // Skips the partner that was already placed in this row.
                            i++;
                        }
                    }
                }

                break;
            }

            default:
            {
                spacing = LegacySpacing;
                foreach (RollingCreditsEntry entry in c.Entries)
                {
                    rows.Add(!IsGroup(entry)
                        ? Frag.VStack(10, Frag.Cross.Center,
                            Text(entry.Name, NameFont(nameSize, 400), nameColor),
                            entry.Title.Length > 0 ? Text(entry.Title, TitleFont(titleSize, 400), roleColor) : null)
                        : Frag.VStack(8, Frag.Cross.Center,
                            Text(entry.Name, TitleFont(titleSize, 400), roleColor),
                            Frag.VStack(6, Frag.Cross.Center, entry.GroupNames.Select(n => Text(n, NameFont(nameSize, 400), nameColor)).ToArray())));
                }

                break;
            }
        }

        // The tail spacer is the last row, so the roll scrolls a further 80 beyond the final
        // entry.
        rows.Add(Frag.Spacer(0, TailSpacer));
        Frag column = Frag.VStack(spacing, Frag.Cross.Center, rows.ToArray());
        // The stored height is the whole stack height, spacing and tail included;
        // CompletionSeconds takes this height as its measured column height.
        return new CreditsColumn(columnWidth, column.H, column);
    }

    /// <summary>
    /// Draw items for one frame: the column starts at the bottom of the view and moves up by
    /// <paramref name="offset"/>; items entirely outside the view are dropped.
    /// </summary>
    public static IReadOnlyList<DrawItem> Frame(CreditsColumn column, double columnX, double viewHeight, double offset) =>
        column.Frag.Emit(columnX, viewHeight - offset, column.Width, column.Height)
            .Where(i => Overlaps(i, viewHeight))
            .ToList();

    /// <summary>
    /// Tests whether an item's vertical span crosses the view from 0 to viewHeight, using strict
    /// bounds, so an item that only touches an edge is dropped.
    /// </summary>
    private static bool Overlaps(DrawItem item, double viewHeight)
    {
        // Rect spans are widened by the stroke width on both sides so outlines are not culled
        // early. Groups without a clip and any other item types get an infinite span and are
        // always kept.
        var (top, bottom) = item switch
        {
            TextItem t => (t.Box.MinY, t.Box.MaxY),
            RectItem r => (r.Rect.MinY - r.StrokeWidth, r.Rect.MaxY + r.StrokeWidth),
            ImageItem i => (i.Dest.MinY, i.Dest.MaxY),
            GroupItem { Clip: { } clip } => (clip.MinY, clip.MaxY),
            _ => (double.NegativeInfinity, double.PositiveInfinity),
        };
        return bottom > 0 && top < viewHeight;
    }
}

/// <summary>Horizontal centering as a layout in its own right: min width = the text column.</summary>
public static class FragCentering
{
    /// <summary>
    /// MinSize with center: true widens the fragment to the full width and centres it horizontally;
    /// the height minimum of 0 leaves the height as it is.
    /// </summary>
    public static Frag Centered(this Frag f, double width) => f.MinSize(width, 0, center: true);
}
