namespace PelvaLia.Core.Scripture;

/// <summary>How far through a verse the speaker has reached, judged by the last words heard.</summary>
public static class ScriptureReadingProgress
{
    /// <summary>The fraction of a verse heard from which the next verse is anticipated.</summary>
    public const double AnticipationPoint = 0.6;

    /// <summary>
    /// The fraction of <paramref name="verseWords"/> already heard at the end of
    /// <paramref name="window"/>, anywhere in the passage. A repeated run reports its LAST
    /// occurrence in the verse.
    /// </summary>
    public static double Fraction(IReadOnlyList<string> window, IReadOnlyList<string> verseWords, Func<string, string, bool> matches)
    {
        if (verseWords.Count == 0 || window.Count == 0) return 0;
        // Only the last 8 words are matched, and at least 2 are needed, so a single heard word
        // never counts as progress.
        var take = Math.Min(window.Count, 8);
        var minimum = 2;
        if (take < minimum) return 0;
        // Longer runs first: a short run that happens to repeat elsewhere in the verse can
        // report false progress.
        for (var length = take; length >= minimum; length--)
        {
            var run = window.Skip(window.Count - length).ToList();
            var end = LastRunEnd(run, verseWords, matches);
            // For example, a run ending at index 5 of a 10-word verse gives 6/10 = 0.6, exactly
            // AnticipationPoint.
            if (end is not null) return Math.Min(1, (end.Value + 1) / (double)verseWords.Count);
        }
        return 0;
    }

    static int? LastRunEnd(IReadOnlyList<string> run, IReadOnlyList<string> verseWords, Func<string, string, bool> matches)
    {
        if (run.Count < 2 || verseWords.Count < run.Count) return null;
        // Scanning starts from the last possible start, so the first match found is the latest
        // occurrence in the verse.
        for (var start = verseWords.Count - run.Count; start >= 0; start--)
        {
            var ok = true;
            for (var i = 0; i < run.Count; i++)
                if (!matches(run[i], verseWords[start + i])) { ok = false; break; }
            if (ok) return start + run.Count - 1;
        }
        return null;
    }

    public static bool IsAnticipatingNext(IReadOnlyList<string> window, IReadOnlyList<string> currentVerseWords, Func<string, string, bool> matches) =>
        Fraction(window, currentVerseWords, matches) >= AnticipationPoint;
}

/// <summary>
/// Whether one verse directly follows another.
/// </summary>
public static class ScriptureSequence
{
    /// <summary>
    /// Whether the next verse directly follows the previous one, also across a chapter boundary.
    /// </summary>
    /// <param name="versesInPreviousChapter">0 when unknown, in which case a step into the next
    /// chapter is never consecutive.</param>
    public static bool IsConsecutive(int previousChapter, int previousVerse, int nextChapter, int nextVerse, int versesInPreviousChapter)
    {
        // A zero or negative chapter or verse is never consecutive. For example, 3:16 to 3:17
        // always counts, while 3:36 to 4:1 counts only when versesInPreviousChapter is 36.
        if (previousChapter <= 0 || previousVerse <= 0 || nextChapter <= 0 || nextVerse <= 0) return false;
        if (nextChapter == previousChapter) return nextVerse == previousVerse + 1;
        if (nextChapter != previousChapter + 1 || nextVerse != 1) return false;
        return versesInPreviousChapter > 0 && previousVerse == versesInPreviousChapter;
    }
}
