/*
 * Builds on-screen caption text from transcript rows: recent, non-blank rows up to the given time
 * are joined and laid out by CaptionLayout as a rolling block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Captions;

public static class TranscriptTextSource
{
    public sealed record Settings(
        int CharactersPerLine = 48,
        int VisibleLines = 3,
        double ClearAfterSilence = 20);

    public static string Block(
        IEnumerable<TranscriptRow> rows, double now, Settings? settings = null)
    {
        var s = settings ?? new Settings();
        var plain = rows.Where(r => r.Start <= now && r.Text.Trim().Length > 0)
            .OrderBy(r => r.Start)
            .ToList();
        if (plain.Count == 0) { return ""; }
        // Blank after silence: with the defaults, a last row starting at 5 and now at 30 gives 25
        // > 20, so nothing shows.
        if (now - plain[^1].Start > s.ClearAfterSilence) { return ""; }

        // Only the last VisibleLines * 2 rows feed the layout; with the defaults, that is the last
        // six.
        var windowRows = Math.Max(s.VisibleLines * 2, s.VisibleLines);
        var visible = plain.Skip(Math.Max(0, plain.Count - windowRows)).ToList();
        var words = string.Join(' ', visible.Select(r => r.Text.Trim()));
        return string.Join('\n',
                CaptionLayout.Rolling(words, s.CharactersPerLine, s.VisibleLines)
            .Select(l => l.Text));
    }

    public static bool HasOverflowingWord(
        IEnumerable<TranscriptRow> rows, double now, Settings? settings = null)
    {
        var s = settings ?? new Settings();
        var block = Block(rows, now, s);
        // Flattens the finished block back to one line and re-lays it out to report whether any
        // line overflows.
        return CaptionLayout.Lines(block.Replace('\n', ' '), s.CharactersPerLine)
            .Any(l => l.Overflows);
    }
}
