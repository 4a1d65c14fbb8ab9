
namespace PelvaLia.Core.Captions;

/// <summary>
/// Captions as the program SEES them: the transcript laid out on the same line rules the exported
/// subtitle file uses. Layout is delegated to <see cref="CaptionLayout"/>.
/// </summary>
public static class BurnedCaptions
{
    public sealed record Settings(int CharactersPerLine = 42, int LinesPerCaption = 2,
                                  double WordsPerMinute = 160, double MinimumOnScreen = 1.2);

    /// <summary>
    /// One caption on screen. <c>HasOverflowingWord</c>: at least one of its lines contains a word
    /// longer than the display width.
    /// </summary>
    public sealed record Caption(double Start, double End, IReadOnlyList<string> Lines, bool HasOverflowingWord);

    /// <summary>A phrase whose words cannot all be read at the reading speed in the time it is shown.</summary>
    public readonly record struct Unreadable(double Start, double Needs, double Has);

    /// <summary>
    /// Whitespace-only rows are dropped. OrderBy is stable, so rows with the same start keep their
    /// input order.
    /// </summary>
    private static List<TranscriptRow> Spoken(IEnumerable<TranscriptRow> rows) =>
        rows.Where(r => r.Text.Trim().Length > 0).OrderBy(r => r.Start).ToList();

    /// <summary>
    /// Lays the transcript out as captions: each row runs until the next row starts (the last until
    /// the end), wrapped into chunks that share the row's time equally.
    /// </summary>
    public static List<Caption> Captions(IEnumerable<TranscriptRow> rows, double totalDuration,
                                         Settings? settings = null)
    {
        settings ??= new Settings();
        var spoken = Spoken(rows);
        var captions = new List<Caption>();

        for (int index = 0; index < spoken.Count; index++)
        {
            var row = spoken[index];
            // The last row runs to totalDuration, but never ends before its own start. A last row
            // at 50 s with a total of 40 s gets zero length.
            double end = index + 1 < spoken.Count ? spoken[index + 1].Start : Math.Max(totalDuration, row.Start);
            var wrapped = CaptionLayout.Chunks(row.Text, settings.CharactersPerLine, settings.LinesPerCaption);
            // A row that yields no chunks produces no caption. The screen stays empty until the
            // next row.
            if (wrapped.Count == 0) continue;
            // The row's time is split equally between chunks. For example, 10–16 s in three chunks
            // gives 10–12, 12–14 and 14–16. A zero-length row gives zero-length captions, which
            // CaptionAt never shows.
            double each = Math.Max(end - row.Start, 0) / wrapped.Count;
            for (int chunk = 0; chunk < wrapped.Count; chunk++)
            {
                double chunkStart = row.Start + each * chunk;
                captions.Add(new Caption(
                    chunkStart,
                    chunkStart + each,
                    wrapped[chunk].Select(l => l.Text).ToList(),
                    wrapped[chunk].Any(l => l.Overflows)));
            }
        }
        return captions;
    }

    /// <summary>
    /// Which caption is on screen at a moment.
    /// </summary>
    public static Caption? CaptionAt(double time, IEnumerable<Caption> captions) =>
        // Half-open: a caption owns [Start, End), so at a boundary only the next caption shows.
        captions.FirstOrDefault(c => time >= c.Start && time < c.End);

    // Rows whose words cannot be read at the set reading speed in the time they are on screen.
    public static List<Unreadable> UnreadableRows(IEnumerable<TranscriptRow> rows, double totalDuration,
                                                  Settings? settings = null)
    {
        settings ??= new Settings();
        var spoken = Spoken(rows);
        var found = new List<Unreadable>();
        for (int index = 0; index < spoken.Count; index++)
        {
            var row = spoken[index];
            // Uses the same end rule as Captions, so a flagged row matches the time it actually
            // spends on screen.
            double end = index + 1 < spoken.Count ? spoken[index + 1].Start : Math.Max(totalDuration, row.Start);
            double onScreen = end - row.Start;
            // Words are counted by splitting on spaces only. Other whitespace does not separate
            // words.
            int words = row.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            double needs = CaptionLayout.DisplayDuration(words, settings.WordsPerMinute, settings.MinimumOnScreen);
            // Only a shortfall is flagged. A row whose needed time equals its on-screen time
            // passes.
            if (needs > onScreen) found.Add(new Unreadable(row.Start, needs, onScreen));
        }
        return found;
    }
}
