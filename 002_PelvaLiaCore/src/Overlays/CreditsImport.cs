using System.Text;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>Rolling credits text importer: turns pasted or imported
/// text into a list of credits entries, with no rendering involved.
/// </summary>
/// <remarks>
/// Consecutive two-line entries that share the same title (a run of
/// length ≥ 2) collapse into one entry whose Name is the shared title
/// and whose GroupNames are the names, in order. Merging is
/// adjacent-only.
/// </remarks>
public static class CreditsImport
{
    /// <summary>Strict UTF-8 decode; on invalid bytes falls back to
    /// Latin-1, which maps every byte one-to-one and never
    /// throws.</summary>
    public static string DecodeText(byte[] bytes)
    {
        try
        {
            // Invalid bytes must throw so the Latin-1 fallback is reached instead of decoding them
            // with replacement characters.
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                throwOnInvalidBytes: true);
            return utf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this path cannot fail on any input.
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>Parses blank-line-separated paragraphs into entries.
    /// <c>\r\n</c> and a lone <c>\r</c> normalize to <c>\n</c>; each
    /// line is trimmed.
    /// <list type="bullet">
    /// <item>One line → Name.</item>
    /// <item>Two lines → Name, then Title.</item>
    /// <item>Three or more lines → Name, then the rest as
    /// GroupNames.</item>
    /// </list></summary>
    public static List<RollingCreditsEntry> Parse(string text)
    {
        var entries = new List<RollingCreditsEntry>();
        var paragraph = new List<string>();

        void Flush()
        {
            // An empty paragraph, from leading or repeated blank lines, adds nothing and only
            // clears.
            if (paragraph.Count == 1)
            {
                entries.Add(new RollingCreditsEntry { Name = paragraph[0] });
            }
            else if (paragraph.Count == 2)
            {
                entries.Add(new RollingCreditsEntry
                {
                    Name = paragraph[0],
                    Title = paragraph[1],
                });
            }
            else if (paragraph.Count >= 3)
            {
                // First line is the name, every further line a group name.
                entries.Add(new RollingCreditsEntry
                {
                    Name = paragraph[0],
                    GroupNames = paragraph.Skip(1).ToList(),
                });
            }
            paragraph.Clear();
        }

        // "\r\n" must be replaced before a lone '\r'. Otherwise each CRLF would become two
        // newlines, and that blank line would split every paragraph.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal)
                             .Replace('\r', '\n');
        foreach (var rawLine in normalized.Split('\n'))
        {
            var line = rawLine.Trim();
            // A whitespace-only line trims to empty and counts as a paragraph break.
            if (line.Length == 0) { Flush(); continue; }
            paragraph.Add(line);
        }
        // This flushes the last paragraph when the text does not end with a blank line.
        Flush();

        return Collapse(entries);
    }

    /// <summary>Merge runs of consecutive group-free rows sharing a
    /// non-empty Title into one entry with GroupNames = those rows'
    /// names, in order. A single such row is left alone, and a run
    /// broken by any other entry ends there — adjacent-only.</summary>
    private static List<RollingCreditsEntry> Collapse(List<RollingCreditsEntry> entries)
    {
        var result = new List<RollingCreditsEntry>();
        int i = 0;
        while (i < entries.Count)
        {
            var entry = entries[i];
            // An entry with groups is never part of a collapsible run —
            // only a plain row (no groups, non-empty Title) can seed or
            // extend one.
            bool isPlainRow = entry.GroupNames.Count == 0 && entry.Title.Length > 0;
            if (!isPlainRow) { result.Add(entry); i++; continue; }

            // Extend the run over every adjacent group-free row with the
            // same title; a run of two or more collapses.
            int j = i;
            // The run starts at i itself. Every member needs no groups and the exact same Title,
            // which is non-empty because the seed's Title is non-empty.
            while (j < entries.Count &&
                   entries[j].GroupNames.Count == 0 && entries[j].Title == entry.Title)
                j++;
            // For example, "Ann / Camera", "Bob / Camera", "Cy / Sound" gives Camera with [Ann,
            // Bob], then Cy as an unchanged row.
            if (j - i >= 2)
            {
                result.Add(new RollingCreditsEntry
                {
                    Name = entry.Title,
                    GroupNames = entries.Skip(i).Take(j - i).Select(e => e.Name).ToList(),
                });
            }
            else
            {
                result.Add(entry);
            }
            // This skips the whole run. For a single row, j is i + 1.
            i = j;
        }
        return result;
    }
}
