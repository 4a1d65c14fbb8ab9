/*
 * Checks a recorded transcript against caption settings and reports how readable it was. The
 * caller builds the settings with Settings, usually feeding it the result of CharactersPerLine.
 * MakeReport hands the rows to BurnedCaptions.UnreadableRows and counts the too-fast ones. Summary
 * then turns that Report into a message for the user.
 */
namespace PelvaLia.Core.Captions;

/// Grades a recorded transcript against reading speed.
public static class CaptionReadabilityCheck
{
    /// <summary>How many transcript rows were checked, how many went by too fast to read, and the worst of those.</summary>
    public sealed record Report(int RowsChecked = 0, int TooFastCount = 0, double WorstNeeded = 0, double WorstHad = 0)
    {
        public bool IsClean => TooFastCount == 0;
        /// <summary>
        /// Guards against dividing by zero when no rows were checked.
        /// </summary>
        public double TooFastFraction => RowsChecked <= 0 ? 0 : (double)TooFastCount / RowsChecked;
    }

    public const double BaselineWordsPerMinute = 160;
    public const double DefaultMinimumOnScreen = 1.2;

    /// <summary>
    /// Reading speed scales the 160 words-per-minute baseline, floored at 0.25. For example, speed
    /// 1.5 gives 240 wpm, and speed 0.1 gives 40 wpm.
    /// </summary>
    public static BurnedCaptions.Settings Settings(int maxVisibleLines, double readingSpeed, int charactersPerLine, double minimumOnScreen = DefaultMinimumOnScreen)
        => new(Math.Max(12, charactersPerLine), Math.Max(1, maxVisibleLines), BaselineWordsPerMinute * Math.Max(0.25, readingSpeed), minimumOnScreen);

    public static int CharactersPerLine(double canvasWidth, double widthFraction, double fontSize)
    {
        double width = canvasWidth * Math.Max(0.2, Math.Min(1.0, widthFraction));
        double charWidth = Math.Max(10, fontSize * 0.54);
        // Worked example: canvas 1920, fraction 0.5, font 40 gives 960 / 21.6, which is 44
        // characters. Results below 12 are raised to 12.
        return Math.Max(12, (int)(width / charWidth));
    }

    /// <summary>
    /// Only rows that actually carry words are counted as checked.
    /// </summary>
    public static Report MakeReport(IReadOnlyList<TranscriptRow> rows, double totalDuration, BurnedCaptions.Settings settings)
    {
        var checkedRows = rows.Where(r => r.Text.Trim().Length > 0).ToList();
        // Without any rows that carry words, the report stays all zero and Summary shows its
        // no-transcript message.
        if (checkedRows.Count == 0) return new(0, 0);
        var unreadable = BurnedCaptions.UnreadableRows(rows, totalDuration, settings);
        var report = new Report(checkedRows.Count, unreadable.Count);
        if (unreadable.Count == 0) return report;
        // The worst row is the one that falls furthest short, with the largest Needs minus Has.
        var worst = unreadable.MaxBy(u => u.Needs - u.Has);
        return report with { WorstNeeded = worst.Needs, WorstHad = worst.Has };
    }

    public static string Summary(Report report, string serviceName)
    {
        if (report.RowsChecked == 0)
            return "No transcript to check against yet. Record a service with captions running, and this will measure your settings against what was actually said.";
        if (report.IsClean)
            return $"Checked against {serviceName}: all {report.RowsChecked} lines could be read at these settings.";
        // For example, 3 of 8 rows is 37.5, which rounds to 38.
        int percent = (int)Math.Round(report.TooFastFraction * 100, MidpointRounding.AwayFromZero);
        // Invariant culture always prints a dot as the decimal mark, whatever the locale.
        string needed = report.WorstNeeded.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        string had = report.WorstHad.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        return $"Checked against {serviceName}: {report.TooFastCount} of {report.RowsChecked} lines ({percent}%) would go by too fast to read. The worst needed {needed}s and had {had}s. Widen the caption box, allow more lines, or raise the reading speed.";
    }
}
