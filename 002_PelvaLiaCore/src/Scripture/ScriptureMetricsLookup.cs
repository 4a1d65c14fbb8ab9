using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// Word-level lookups the follow-through heuristics need from <i>the whole Bible</i>: the words of a verse,
/// how long a chapter is, and which verses contain a run of spoken words.
///
/// <para>This is the same index the live search is backed by, exposed in a testable shape —
/// <see cref="KJVMatchIndex.VersesContaining"/> and the verse text it was built from.</para>
/// </summary>
public sealed class ScriptureMetricsLookup
{
    /// <summary>The spoken words of a verse.</summary>
    public required System.Func<ScriptureMetricsVerse, IReadOnlyList<string>> VerseWords { get; init; }

    /// <summary>How long a chapter is in verses, in the same corpus.</summary>
    public required System.Func<ScriptureMetricsChapter, int> VersesInChapter { get; init; }

    /// <summary>
    /// Every verse the run of words appears in, and <c>null</c> — not empty — when the index has no usable
    /// key to search the run on. The two are different answers, and the caller must not decide what a run
    /// means from emptiness alone.
    /// </summary>
    public System.Func<IReadOnlyList<string>, List<ScriptureMetricsVerse>?>? VersesContaining { get; init; }

    /// <summary>
    /// The same enumeration, restricted to the given <i>chapters</i> in one pass.
    /// </summary>
    public System.Func<IReadOnlyList<string>, ISet<ScriptureMetricsChapter>, List<ScriptureMetricsVerse>>? VersesContainingInChapters
    { get; init; }

    /// <summary>Whether two words are the same word as the KJV index sees them — <see cref="KJVMatchIndex.WordsMatch"/> itself.</summary>
    public required System.Func<string, string, bool> WordsMatch { get; init; }

    /// <summary>Lookups over a KJV match index and the verse text it was built from — the production shape.</summary>
    public static ScriptureMetricsLookup FromIndex(
        KJVMatchIndex index, IReadOnlyDictionary<string, BibleVerse> verses)
    {
        var words = new Dictionary<ScriptureMetricsVerse, IReadOnlyList<string>>();
        var lengths = new Dictionary<ScriptureMetricsChapter, int>();
        foreach (var v in verses.Values)
        {
            var id = new ScriptureMetricsVerse(v.BookAbbreviation, v.Chapter, v.Verse);
            // Each verse is split into words once here, so VerseWords hands back the stored list
            // rather than re-splitting text.
            words[id] = SpokenScripture.Words(v.Text);
            // This counts the verses present in the text, so a chapter's length is how many of its
            // verses the dictionary holds, not its highest verse number.
            lengths[id.ChapterRef] = lengths.GetValueOrDefault(id.ChapterRef) + 1;
        }

        // An unknown verse yields no words and an unknown chapter yields 0. The null-conditional
        // passes on the index's null for an unsearchable run instead of turning it into an empty
        // list. Chapters reach the index as "Book|Chapter" keys. WordsMatch is the index's own
        // comparer, so alignment here agrees with the live search.
        return new ScriptureMetricsLookup
        {
            VerseWords = v => words.TryGetValue(v, out var w) ? w : [],
            VersesInChapter = c => lengths.GetValueOrDefault(c),
            VersesContaining = run => index.VersesContaining(run)
                ?.Select(m => new ScriptureMetricsVerse(m.BookAbbr, m.Chapter, m.Verse)).ToList(),
            VersesContainingInChapters = (run, chapters) => index.VersesContaining(
                    run, chapters.Select(c => $"{c.Book}|{c.Chapter}"))
                .Select(m => new ScriptureMetricsVerse(m.BookAbbr, m.Chapter, m.Verse)).ToList(),
            WordsMatch = KJVMatchIndex.WordsMatch,
        };
    }
}
