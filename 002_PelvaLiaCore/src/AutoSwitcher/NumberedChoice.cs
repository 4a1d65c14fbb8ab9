using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Parses an answer that picks items from a numbered list by their index(es),
/// optionally with a note on the same line.
/// </summary>
public static class NumberedChoice
{
    /// <summary>Separates the choice numbers from their note.</summary>
    public const string Separator = "||";

    public readonly record struct Choice(int Index, string Note);

    /// <summary>
    /// Every choice named in an answer, in order. Numbers on one line are split by ',' or ';'
    /// and share the note that follows the separator on that line.
    /// A choice with no note returns an empty note. A number outside the list is skipped.
    /// </summary>
    public static List<Choice> Parse(string answer, int count, bool allowDuplicates = false)
    {
        var hits = new List<Choice>();
        // An empty list yields no choices.
        if (count <= 0) return hits;

        var seen = new HashSet<int>();
        // Only '\n' splits lines. The Trim calls below remove the '\r' left by CRLF answers.
        foreach (var line in answer.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(Separator);
            var numbers = parts[0].Trim();
            // Later separators are rejoined, so "2 || a || b" gives the note "a || b".
            var note = parts.Length > 1 ? string.Join(Separator, parts.Skip(1)).Trim() : "";

            foreach (var token in numbers.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Takes the first run of digits, so "#3." gives 3 and "-1" gives 1. A run that
                // int.TryParse rejects or that overflows int is skipped.
                var digits = FirstDigits(token);
                if (digits == null || !int.TryParse(digits, out var i) || i < 0 || i >= count) continue;
                // Unless duplicates are allowed, a repeated index is skipped and the first mention
                // keeps its note.
                if (!allowDuplicates && !seen.Add(i)) continue;
                hits.Add(new Choice(i, note));
            }
        }
        return hits;
    }

    /// <summary>The same, resolved against the list of items.</summary>
    public static List<(T Item, string Note)> Resolve<T>(
        string answer, IReadOnlyList<T> items, bool allowDuplicates = false)
        => Parse(answer, items.Count, allowDuplicates)
            .Select(c => (items[c.Index], c.Note))
            .ToList();

    /// <summary>Numbers each description from 0, one per line ("0. first").</summary>
    public static string Numbered(IEnumerable<string> descriptions)
        => string.Join("\n", descriptions.Select((d, i) => $"{i}. {d}"));

    private static string? FirstDigits(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s)
        {
            if (char.IsNumber(c)) sb.Append(c);
            else if (sb.Length > 0) break;
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }
}
