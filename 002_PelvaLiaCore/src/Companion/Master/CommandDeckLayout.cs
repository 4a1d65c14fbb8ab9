namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// The grid rules, pure: overlap and fit, the first-free-cell search, and reflow for another
/// column count.
/// </summary>
public static class CommandDeckLayout
{
    /// <summary>Whether two placements overlap.</summary>
    public static bool Overlaps(DeckButton a, DeckButton b) =>
        a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H;

    /// <summary>
    /// Whether the button fits the columns at its position without overlapping the given others
    /// (itself ignored by id).
    /// </summary>
    public static bool Fits(DeckButton button, int columns, IEnumerable<DeckButton> among)
    {
        var (minW, minH) = button.MinSpan;
        // Only the right edge is bounded; rows have no limit, so the grid grows downward.
        if (button.X < 0 || button.Y < 0 || button.W < minW || button.H < minH
            || button.X + button.W > columns)
        {
            return false;
        }
        // Skipping the same id lets callers pass a list that contains the button itself.
        return !among.Any(o => o.Id != button.Id && Overlaps(o, button));
    }

    /// <summary>
    /// First free cell for a span of the given shape — the add-button path takes it without opening
    /// a layout mode.
    /// </summary>
    public static (int X, int Y) FirstFree(int w, int h, int columns, IReadOnlyList<DeckButton> among)
    {
        w = Math.Min(Math.Max(1, w), columns);
        // A unique probe id never matches a placed button, so none is skipped as "self".
        var probeId = "probe-" + Guid.NewGuid();
        // One row past the lowest bottom edge; buttons ending at row 3 give rows 0 to 4 to search.
        var maxRow = (among.Count == 0 ? 0 : among.Max(b => b.Y + b.H)) + 1;
        for (var y = 0; y <= maxRow; y++)
        {
            for (var x = 0; x <= columns - w; x++)
            {
                if (Fits(DeckButton.Create("", id: probeId, x: x, y: y, w: w, h: h), columns, among))
                    return (x, y);
            }
        }
        return (0, maxRow);
    }

    /// <summary>
    /// Reflow for another column count: wide spans shrink to fit (a program preview at the source's
    /// full width takes all the target's columns), everything else keeps its shape.
    /// </summary>
    public static List<DeckButton> Reflow(IEnumerable<DeckButton> buttons, int sourceColumns,
        int columns)
    {
        var result = new List<DeckButton>();
        // Packing in reading order keeps buttons' relative order in the new grid.
        foreach (var b in buttons.OrderBy(b => b.Y).ThenBy(b => b.X))
        {
            var w = b.W;
            // A preview spanning all 4 source columns takes all 6 target columns.
            if (b.Kind == "programPreview" && w >= sourceColumns)
                w = columns;
            // Width is capped at the column count even below the kind minimum, so the result can
            // fail Fits.
            w = Math.Min(Math.Max(b.MinSpan.W, w), columns);
            var h = Math.Max(b.MinSpan.H, b.H);
            // Positions come only from buttons already reflowed; the original X and Y are
            // discarded.
            var (x, y) = FirstFree(w, h, columns, result);
            result.Add(b with { W = w, H = h, X = x, Y = y });
        }
        return result;
    }

    /// <summary>The populated row count (for scroll height).</summary>
    public static int Rows(IEnumerable<DeckButton> buttons) =>
        buttons.Select(b => b.Y + b.H).DefaultIfEmpty(0).Max();
}
