namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>
/// The operator's camera sidebar. Each row owns its lines and size.
/// </summary>
public static class OperatorRowSizing
{
    /// <summary>
    /// Gap is subtracted once for each space between items on a line.
    /// </summary>
    public const double Gap = 8;
    public const double DefaultWidth = 150, LowerBound = 110, UpperBound = 300;

    /// <summary>
    /// The lower width bound of the Active PTZ row.
    /// </summary>
    public const double ActionLowerBound = 66;

    /// <summary>
    /// The width range a row may be set to. Active PTZ's floor is lower;
    /// every other row keeps the common floor.
    /// </summary>
    public static (double smallest, double largest) Range(OperatorCameraRow row) =>
        row == OperatorCameraRow.ActivePtz
            ? (ActionLowerBound, UpperBound)
            : (LowerBound, UpperBound);

    // Each row keeps its own width and its own line count under its own key.
    public static string SizeKey(OperatorCameraRow row) => row switch
    {
        OperatorCameraRow.Fixed => "operatorFixedRowSize",
        OperatorCameraRow.ActivePtz => "operatorPTZRowSize",
        OperatorCameraRow.Companion => "operatorCompanionRowSize",
        _ => "operatorGuestRowSize",
    };

    /// <summary>Each row keeps its line count under its own key, as with SizeKey.</summary>
    public static string LinesKey(OperatorCameraRow row) => row switch
    {
        OperatorCameraRow.Fixed => "operatorFixedRowLines",
        OperatorCameraRow.ActivePtz => "operatorPTZRowLines",
        OperatorCameraRow.Companion => "operatorCompanionRowLines",
        _ => "operatorGuestRowLines",
    };

    /// <summary>
    /// The widest tile where every item still reads at once, and how many
    /// lines the pile needs at that width. The fewest lines (up to three) whose
    /// width reaches the lower bound win; the width is capped at the upper bound.
    /// </summary>
    /// <param name="itemUnits">Width of each camera, in font-size units.</param>
    public static (double Width, int Lines) Fit(
        IReadOnlyList<double> itemUnits, double available, double lower, double upper)
    {
        int n = itemUnits.Count;
        // With no items the row takes the lower bound on one line.
        if (n == 0) return (lower, 1);

        const int maxLines = 3;
        // There are never more lines than items.
        int maxOperative = Math.Min(maxLines, n);

        for (int lines = 1; lines <= maxOperative; lines++)
        {
            // Items per line are rounded up, so 5 items on 2 lines gives 3 and 2.
            int per = (int)Math.Ceiling(n / (double)lines);
            double width = double.MaxValue;
            for (int start = 0; start < n; start += per)
            {
                int len = Math.Min(per, n - start);
                double stringUnits = 0;
                for (int i = start; i < start + len; i++) stringUnits += itemUnits[i];
                // This is the largest per-unit size at which the line's units plus its gaps fit in
                // available. Six 1-unit items in 400 give floor(360 / 6) = 60 on one line, and
                // floor(384 / 3) = 128 on two.
                double w = Math.Floor((available - Gap * (len - 1)) / stringUnits);
                // The tightest line sets the size for every line.
                if (w < width) width = w;
            }

            // Line counts are tried from 1 upward, so the fewest lines that reach lower win. In
            // the example above, 60 fails 110 and 128 passes, giving (128, 2).
            if (width >= lower)
                return (Math.Min(width, upper), lines);
        }

        // No line count reaches the lower bound; use it with the most lines.
        return (lower, maxOperative);
    }

    /// <summary>
    /// Split items into one to three lines of equal size, the last possibly shorter.
    /// </summary>
    public static List<List<T>> SplitLines<T>(IReadOnlyList<T> items, int lines)
    {
        List<List<T>> chunks = new();
        if (items.Count == 0) return chunks;
        // The auto value 0 from NextLines is clamped to 1 here.
        lines = Math.Clamp(lines, 1, 3);

        // Rounding up can give fewer chunks than lines. 4 items on 3 lines gives per = 2 and two
        // chunks.
        int per = (int)Math.Ceiling(items.Count / (double)lines);
        for (int start = 0; start < items.Count; start += per)
            chunks.Add(items.Skip(start).Take(per).ToList());
        return chunks;
    }

    /// <summary>The picker cycles 1 through 3 lines and then A back to 1.</summary>
    public static int NextLines(int lines) => lines >= 3 ? 0 : lines + 1;

    /// <summary>
    /// 0 is the auto setting and shows as "A".
    /// </summary>
    public static string LinesLabel(int lines) => lines == 0 ? "A" : lines.ToString();
}
