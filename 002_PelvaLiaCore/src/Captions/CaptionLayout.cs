namespace PelvaLia.Core.Captions;

/// <summary>Greedy word wrap: break before any word that would push the line past the limit.</summary>
public static class CaptionLayout
{
    /// <summary>One wrapped line.</summary>
    public readonly record struct Line(string Text, bool Overflows);

    /// <summary>A single word longer than the limit gets a line of its own; it is never broken mid-word.</summary>
    public static List<Line> Lines(string text, int charactersPerLine)
    {
        // Splits on single spaces only, so runs of spaces collapse, while tabs and newlines stay
        // inside a word.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<Line>();
        // A non-positive width or text with no words gives an empty list.
        if (charactersPerLine <= 0 || words.Length == 0) return lines;

        var current = "";
        foreach (var word in words)
        {
            if (current.Length == 0)
                current = word;
            else if (current.Length + 1 + word.Length <= charactersPerLine)
                current += " " + word;
            else
            {
                // Overflows can only be true here for a lone word longer than the limit, since
                // extra words are added only when they fit.
                lines.Add(new Line(current, current.Length > charactersPerLine));
                current = word;
            }
        }
        if (current.Length > 0)
            lines.Add(new Line(current, current.Length > charactersPerLine));
        return lines;
    }

    public static List<Line> Rolling(string text, int charactersPerLine, int maximumLines)
    {
        var all = Lines(text, charactersPerLine);
        if (maximumLines <= 0) return new();
        // Keeps the last maximumLines lines; for example, 5 lines with a maximum of 3 skips the
        // first 2.
        return all.Skip(Math.Max(0, all.Count - maximumLines)).ToList();
    }

    /// <summary>Word count over pace, never less than the readable floor.</summary>
    public static double DisplayDuration(int wordCount, double wordsPerMinute, double minimumOnScreen)
    {
        if (wordCount <= 0 || wordsPerMinute <= 0) return minimumOnScreen;
        // For example, 8 words at 160 wpm gives 3.0 s, which beats a 1.2 s floor.
        return Math.Max(wordCount / wordsPerMinute * 60, minimumOnScreen);
    }

    /// <summary>Pages of at most <paramref name="linesPerCaption"/> lines, in reading order.</summary>
    public static List<List<Line>> Chunks(string text, int charactersPerLine, int linesPerCaption)
    {
        var all = Lines(text, charactersPerLine);
        var pages = new List<List<Line>>();
        if (linesPerCaption <= 0 || all.Count == 0) return pages;
        // The last page may hold fewer lines than linesPerCaption.
        for (int i = 0; i < all.Count; i += linesPerCaption)
            pages.Add(all.Skip(i).Take(linesPerCaption).ToList());
        return pages;
    }
}
