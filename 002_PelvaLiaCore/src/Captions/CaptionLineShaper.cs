namespace PelvaLia.Core.Captions;

/// <summary>
/// Caption lines for the on-screen overlay, counted in characters.
/// </summary>
public static class CaptionLineShaper
{
    /// <summary>Reference render width the caption canvas is laid out at; width fractions and font sizes are relative to this.</summary>
    public const double CanvasWidth = 1920;

    public static int MaxWindowCharacters(double widthFraction, double fontSize, int maxVisibleLines, double readingSpeed)
    {
        // Width times the clamped fraction, over a glyph width of 0.54 em (at least 10), times the
        // visible lines, kept within 18–220. For example, 0.5 width at font 40 gives 960/21.6 =
        // 44, and with 2 lines that is 88.
        int charactersPerLine = Math.Clamp(
            (int)(CanvasWidth * Math.Clamp(widthFraction, 0.2, 1.0) / Math.Max(10, fontSize * 0.54))
                * Math.Max(1, maxVisibleLines),
            18, 220);
        double speed = Math.Clamp(readingSpeed, 0.25, 4);
        // At speed 3.5 or above the floor drops to 8 characters.
        int minimum = speed >= 3.5 ? 8 : 18;
        // The window shrinks with the square of speed, so 88 characters at speed 2 gives 22.
        int window = (int)(charactersPerLine / (speed * speed));
        return Math.Max(minimum, Math.Min(220, window));
    }

    /// <summary>Greedy wrap at <paramref name="maxChars"/>: returns the last line and how many words came before it.</summary>
    public static (string Text, int Raw) Page(IReadOnlyList<string> words, int maxChars)
    {
        var lines = new List<List<string>>();
        var current = new List<string>();
        int cw = 0;
        foreach (var word in words)
        {
            int extra = current.Count == 0 ? word.Length : word.Length + 1;
            // A word longer than maxChars still starts and fills its own line.
            if (current.Count > 0 && cw + extra > maxChars) { lines.Add(current); current = new(); cw = 0; extra = word.Length; }
            current.Add(word);
            cw += extra;
        }
        if (current.Count > 0) lines.Add(current);
        if (lines.Count == 0) return ("", 0);
        var last = lines[^1];
        // Raw counts every word on the lines before the last one.
        int raw = words.Count - last.Count;
        return (string.Join(' ', last), raw);
    }

    /// <summary>Rolling tail that fits: drop leading words until the tail fits; `raw` counts the dropped leading words.</summary>
    public static (string Text, int Raw) Roll(IReadOnlyList<string> words, int maxChars)
    {
        var tail = new List<string>();
        int cw = 0;
        for (int i = words.Count - 1; i >= 0; i--)
        {
            int extra = tail.Count == 0 ? words[i].Length : words[i].Length + 1;
            // The newest word is always kept, even if longer than maxChars, so the tail is empty
            // only when there are no words.
            if (tail.Count > 0 && cw + extra > maxChars) break;
            tail.Insert(0, words[i]);
            cw += extra;
        }
        return (string.Join(' ', tail), words.Count - tail.Count);
    }

    /// <summary>The wrapped lines of <paramref name="text"/> as plain strings.</summary>
    public static List<string> CommitLines(string text, int maxChars)
        => CaptionLayout.Lines(text, maxChars).Select(l => l.Text).ToList();
}
