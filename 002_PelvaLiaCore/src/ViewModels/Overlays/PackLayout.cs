namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// The pure arithmetic behind the Overlays workspace's panes.
/// </summary>
/// <remarks>
/// The column count follows the pane's width in three fixed tiers, and each column shares the
/// inner width evenly. Nothing here references a view or a control: everything is in points,
/// with <c>InnerWidth = PaneWidth − 16</c>.
/// </remarks>
public static class PackLayout
{
    /// <summary>The horizontal padding a pane loses in total, which <see cref="InnerWidth"/> deducts.</summary>
    public const double Inset = 16;

    /// <summary>The gap between neighbouring columns.</summary>
    public const double ColumnSpacing = 10;

    /// <summary>The width a pane has to lay itself out in, once the inset is off.</summary>
    public static double InnerWidth(double paneWidth) => Math.Max(0, paneWidth - Inset);

    /// <summary>The three-tier step for a pane. The breakpoints are points of its inner width.</summary>
    public static PackTier Tier(double paneWidth) =>
        InnerWidth(paneWidth) switch
        {
            < 450 => PackTier.Narrow,
            < 750 => PackTier.Medium,
            _ => PackTier.Wide,
        };

    /// <summary>The column count at this width — one more than the tier's number.</summary>
    public static int Columns(double paneWidth) => (int)Tier(paneWidth) + 1;

    /// <summary>One column's width: the inner width less the gaps, split evenly.</summary>
    public static double ColumnWidth(double paneWidth)
    {
        int columns = Columns(paneWidth);
        // Example: a pane of 816 with three columns gives (800 − 2 × 10) / 3 = 260.
        return (InnerWidth(paneWidth) - ColumnSpacing * (columns - 1)) / columns;
    }

    /// <summary>A card spanning <paramref name="span"/> columns, including the gaps it swallows.</summary>
    public static double CardWidth(double paneWidth, int span)
    {
        int columns = Columns(paneWidth);
        int clamped = Math.Clamp(span, 1, columns);
        // With the 260-wide columns above, span 2 gives 2 × 260 + 10 = 530. Clamping keeps a card
        // within the inner width.
        return ColumnWidth(paneWidth) * clamped + ColumnSpacing * (clamped - 1);
    }

    /// <summary>
    /// Deal cards across the columns in order, each into the run of columns whose tallest end
    /// is the shortest — ties to the left. Returns each card's <c>(first column, span)</c>.
    /// </summary>
    /// <remarks>
    /// With every card one column wide this is the <i>shortest column</i> rule, so three cards
    /// into three empty columns land one in each. A wider card takes the run of neighbouring
    /// columns whose tallest member ends first, and all of them end below it.
    /// </remarks>
    public static IReadOnlyList<(int column, int span)> Deal(
        IReadOnlyList<(double height, int span)> cards, int columns)
    {
        // At least one slot, so zero or negative columns still deals every card into a single
        // column.
        var ends = new double[Math.Max(1, columns)];
        var placed = new List<(int column, int span)>();

        foreach (var (height, rawSpan) in cards)
        {
            double cardHeight = height;
            // A span wider than the columns is cut down to all of them.
            int span = Math.Clamp(rawSpan, 1, ends.Length);

            int bestStart = 0;
            double bestEnd = double.MaxValue;
            for (int start = 0; start + span <= ends.Length; start++)
            {
                double end = ends.Skip(start).Take(span).Max();
                // The comparison is strict with a small tolerance, so on a near-tie the leftmost
                // run keeps the card.
                if (end < bestEnd - 1e-9)
                {
                    bestStart = start;
                    bestEnd = end;
                }
            }

            for (int c = bestStart; c < bestStart + span; c++)
                ends[c] = bestEnd + cardHeight + ColumnSpacing;

            placed.Add((bestStart, span));
        }

        return placed;
    }
}

/// <summary>One card as a packed pane shows it.</summary>
public sealed record PackCardInfo(
    string Id, string Title, string Subtitle, string Glyph, int Span = 1);
