using System.Text.RegularExpressions;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// The matching primitive behind the "verse follows" flow: it indexes every KJV verse and lets us find which verse a
/// spoken run of words <i>belongs to</i>, where the run tokenizes exactly as the verse text does
/// (<see cref="SpokenScripture.Words"/>). Word comparison is phonetic (<see cref="WordsMatch"/>).
///
/// Lookup runs shortest-postings-first: a phrase word that's rare pulls only the verses it appears in, and the longest common
/// word-run between the window and each candidate becomes the score. <see cref="VersesContaining(IReadOnlyList{string})"/>
/// lists every verse that holds a given run.
/// </summary>
public sealed class KJVMatchIndex
{
    /// <summary>One verse's identity plus its tokenized words, the run the lookup scores against.</summary>
    private sealed record Entry(string BookAbbr, int Chapter, int Verse, List<string> Words);

    /// <summary>The best lookup result: where the window's run lives, and how long it was.</summary>
    public sealed record Match(string BookAbbr, int Chapter, int Verse, int RunLength);

    /// <summary>
    /// A verse's position in this list is its id in the postings and chapter lists.
    /// </summary>
    private List<Entry> _entries = new();

    /// <summary>word→verse postings, word-deduped and ascending in canonical book order.</summary>
    private Dictionary<string, List<int>> _postings = new(StringComparer.Ordinal);

    /// <summary>How many distinct verses each word appears in — a word's intrinsic rarity.</summary>
    private Dictionary<string, int> _docFreq = new(StringComparer.Ordinal);

    /// <summary>The verse set of each chapter, keyed "book|chapter".</summary>
    private Dictionary<string, List<int>> _chapterIndex = new(StringComparer.Ordinal);

    /// <summary>
    /// This limits how many candidate verses one lookup will score. VersesContaining returns null
    /// when its rarest word's postings exceed it.
    /// </summary>
    public const int CandidateCap = 1500;
    public const int DistinctiveDocFrequency = 500;

    public int VerseCount => _entries.Count;

    /// <summary>The Protestant canon's positional id for a verse's book — the common sort key for every canon- or
    /// Bible-order comparison here (Genesis = 1 … Revelation = 66).</summary>
    internal static int BookId(string abbr) => BibleData.BookByAbbreviation(abbr)?.Id ?? int.MaxValue;

    /// <summary>Build the index over a version's verses. Call off the UI thread.</summary>
    public void Build(IReadOnlyDictionary<string, BibleVerse> versesById)
    {
        // Everything is built into locals and assigned only at the end. If Build throws partway,
        // the previous index stays in place.
        var entries = new List<Entry>(versesById.Count);
        var postings = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var docFreq = new Dictionary<string, int>(StringComparer.Ordinal);
        var chapterIndex = new Dictionary<string, List<int>>(StringComparer.Ordinal);

        // Deterministic postings order: book, then chapter, then verse.
        foreach (var verse in versesById.Values
                     .OrderBy(v => BookId(v.BookAbbreviation))
                     .ThenBy(v => v.Chapter)
                     .ThenBy(v => v.Verse))
        {
            var words = SpokenScripture.Words(verse.Text);
            // A verse with no words gets no id and can never match.
            if (words.Count == 0) continue;
            var idx = entries.Count;
            entries.Add(new Entry(verse.BookAbbreviation, verse.Chapter, verse.Verse, words));

            // Deduping per verse keeps each id once in a posting list. It also makes _docFreq
            // count verses, not occurrences.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var w in words)
            {
                if (!seen.Add(w)) continue;
                if (!postings.TryGetValue(w, out var list)) postings[w] = list = new List<int>();
                // Ids grow in canon order, so every posting list is ascending.
                list.Add(idx);
                docFreq[w] = docFreq.GetValueOrDefault(w) + 1;
            }
            var chapterKey = $"{verse.BookAbbreviation}|{verse.Chapter}";
            if (!chapterIndex.TryGetValue(chapterKey, out var chapterList))
                chapterIndex[chapterKey] = chapterList = new List<int>();
            chapterList.Add(idx);
        }

        _entries = entries;
        _postings = postings;
        _docFreq = docFreq;
        _chapterIndex = chapterIndex;
    }

    /// <summary>Find the verse the window's words are recited from, anywhere in the Bible. Candidates come from the three
    /// rarest known words; the verse sharing the longest run (at least <paramref name="minRun"/>) wins. With
    /// <paramref name="requireUnique"/>, a winning run found in more than one verse yields null.</summary>
    public Match? FindRecitation(IReadOnlyList<string> window, int minRun, bool requireUnique)
    {
        // A window shorter than minRun can never produce a run of minRun.
        if (window.Count < minRun) return null;

        // Candidates come only from exact word hits. Phonetic matching applies only when scoring,
        // so a window with no exactly indexed word yields null.
        var known = window.Distinct(StringComparer.Ordinal).Where(w => _postings.ContainsKey(w)).ToList();
        if (known.Count == 0) return null;

        var rarestFirst = known
            .OrderBy(w => _docFreq.GetValueOrDefault(w, int.MaxValue))
            .ThenBy(w => w, StringComparer.Ordinal)
            .ToList();

        // Candidates are iterated in canon order. Because the test below is a strict ">", equal
        // runs keep the earliest verse.
        var candidates = new SortedSet<int>();
        foreach (var word in rarestFirst.Take(3))
        {
            var list = _postings[word];
            // Each word's postings are added whole or not at all. For example, with 200 and then
            // 1400 postings, 200 + 1400 > 1500 stops after the first word. If even the rarest word
            // exceeds the cap, the result is null.
            if (candidates.Count + list.Count > CandidateCap) break;
            foreach (var idx in list) candidates.Add(idx);
        }
        if (candidates.Count == 0) return null;

        var bestIdx = -1;
        var bestRun = 0;
        var bestWords = new List<string>();
        foreach (var idx in candidates)
        {
            var entry = _entries[idx];
            // A verse shorter than minRun cannot hold a qualifying run.
            if (entry.Words.Count < minRun) continue;
            var (run, words) = LongestCommonRun(window, entry.Words);
            if (run >= minRun && run > bestRun)
            {
                bestRun = run;
                bestIdx = idx;
                bestWords = words;
            }
        }
        if (bestIdx < 0) return null;
        // The uniqueness check uses the window's wording of the run.
        if (requireUnique && AmbiguityExceedsOne(bestWords)) return null;

        var best = _entries[bestIdx];
        return new Match(best.BookAbbr, best.Chapter, best.Verse, bestRun);
    }

    /// <summary>Find the window's verse within a chapter and the one after it, skipping verses before
    /// (<paramref name="floorChapter"/>, <paramref name="floorVerse"/>). Equal runs prefer the verse nearest
    /// <paramref name="preferVerse"/> in the given chapter, then the earlier verse.</summary>
    public Match? FindInChapter(IReadOnlyList<string> window, string bookAbbr, int chapter, int minRun,
        int floorChapter = 0, int floorVerse = 0, int preferVerse = 0)
    {
        int TieScore(Entry entry)
        {
            // Without a preference, or in the next chapter, every verse scores the same. With a
            // preference, any verse in the given chapter beats a next-chapter verse on a tie.
            if (preferVerse <= 0 || entry.Chapter != chapter) return int.MaxValue - 1;
            return Math.Abs(entry.Verse - preferVerse);
        }

        if (window.Count < minRun) return null;

        var candidates = new List<int>();
        if (_chapterIndex.TryGetValue($"{bookAbbr}|{chapter}", out var current)) candidates.AddRange(current);
        // The next chapter is included so a reading that crosses a chapter boundary still matches.
        if (_chapterIndex.TryGetValue($"{bookAbbr}|{chapter + 1}", out var next)) candidates.AddRange(next);

        var bestIdx = -1;
        var bestRun = 0;
        foreach (var idx in candidates)
        {
            var entry = _entries[idx];
            if (entry.Chapter < floorChapter) continue;
            if (entry.Chapter == floorChapter && entry.Verse < floorVerse) continue;

            var run = LongestCommonRun(window, entry.Words).Item1;
            if (run < minRun) continue;
            if (run > bestRun)
            {
                bestRun = run;
                bestIdx = idx;
            }
            else if (run == bestRun && bestIdx >= 0)
            {
                var best = _entries[bestIdx];
                var score = TieScore(entry);
                var bestScore = TieScore(best);
                if (score > bestScore) continue;
                // When tie scores are equal, the earlier chapter and verse stay the winner.
                if (score == bestScore && (entry.Chapter, entry.Verse).CompareTo((best.Chapter, best.Verse)) >= 0) continue;
                bestIdx = idx;
            }
        }
        if (bestIdx < 0) return null;

        var winner = _entries[bestIdx];
        return new Match(winner.BookAbbr, winner.Chapter, winner.Verse, bestRun);
    }

    /// <summary>Every verse that holds <paramref name="run"/>, searched through the postings of its rarest known word.
    /// Empty when no word is known; null when that word is too common to search.</summary>
    public List<Match>? VersesContaining(IReadOnlyList<string> run)
    {
        var known = run.Where(w => _postings.ContainsKey(w)).ToList();
        // Empty means nothing exactly matched. Null, below, means the search was refused.
        if (known.Count == 0) return new List<Match>();

        var rarest = known.MinBy(w => _docFreq.GetValueOrDefault(w, int.MaxValue));
        var postings = _postings[rarest!];
        if (postings.Count > CandidateCap) return null;

        return postings
            .Select(idx => _entries[idx])
            .Where(e => ContainsRun(e.Words, run))
            .Select(e => new Match(e.BookAbbr, e.Chapter, e.Verse, run.Count))
            .ToList();
    }

    /// <summary>Every verse in the given "book|chapter" keys that holds <paramref name="run"/>.</summary>
    public List<Match> VersesContaining(IReadOnlyList<string> run, IEnumerable<string> chapterKeys)
    {
        // Unknown keys add nothing. A repeated key repeats its matches.
        return chapterKeys
            .SelectMany(k => _chapterIndex.TryGetValue(k, out var list) ? list : new List<int>())
            .Select(idx => _entries[idx])
            .Where(e => ContainsRun(e.Words, run))
            .Select(e => new Match(e.BookAbbr, e.Chapter, e.Verse, run.Count))
            .ToList();
    }

    /// <summary>True when the run appears in more than one verse (or is empty).</summary>
    private bool AmbiguityExceedsOne(IReadOnlyList<string> run)
    {
        // An empty run counts as ambiguous, so requireUnique rejects it.
        if (run.Count == 0) return true;

        var rarest = run.MinBy(w => _docFreq.GetValueOrDefault(w, int.MaxValue)) ?? run[0];
        // Unindexed words sort last by frequency, so this miss happens only when no run word is
        // exactly indexed. Such a run counts as unique.
        if (!_postings.TryGetValue(rarest, out var postings)) return false;

        var hits = 0;
        foreach (var idx in postings)
        {
            if (!ContainsRun(_entries[idx].Words, run)) continue;
            // Counting stops at the second hit.
            if (++hits > 1) return true;
        }
        return false;
    }

    public static string PhoneticKey(string word) => SpokenWordMatch.PhoneticKey(word);

    public static bool WordsMatch(string a, string b) => SpokenWordMatch.Matches(a, b);

    /// <summary>The longest contiguous run of matching words shared by <paramref name="a"/> and <paramref name="b"/>:
    /// its length and the run as it stands in <paramref name="a"/>.</summary>
    public static (int, List<string>) LongestCommonRun(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // This is a dynamic-programming table where row[j] is the length of the matching run that
        // ends at a[i-1] and b[j-1]. Only two rows are kept. Example: a = [in, the, beginning] and
        // b = [the, beginning, was] give 2, [the, beginning].
        if (a.Count == 0 || b.Count == 0) return (0, new List<string>());

        var width = b.Count;
        var previous = new int[width + 1];
        var bestLength = 0;
        var bestEnd = 0;
        for (var i = 1; i <= a.Count; i++)
        {
            // A fresh row leaves non-matching cells at zero. Reusing the row would carry old run
            // lengths forward.
            var row = new int[width + 1];
            var word = a[i - 1];
            for (var j = 1; j <= width; j++)
            {
                if (!WordsMatch(word, b[j - 1])) continue;
                row[j] = previous[j - 1] + 1;
                // With a strict ">", the first longest run found in a is the one kept.
                if (row[j] > bestLength)
                {
                    bestLength = row[j];
                    bestEnd = i;
                }
            }
            previous = row;
        }
        if (bestLength == 0) return (0, new List<string>());

        // The returned words are a's own, not b's.
        return (bestLength, a.Skip(bestEnd - bestLength).Take(bestLength).ToList());
    }

    /// <summary>True when <paramref name="needle"/> appears contiguously in <paramref name="haystack"/>.</summary>
    public static bool ContainsRun(IReadOnlyList<string> haystack, IReadOnlyList<string> needle)
    {
        // An empty needle never matches.
        if (needle.Count == 0 || haystack.Count < needle.Count) return false;

        var lastStart = haystack.Count - needle.Count;
        for (var start = 0; start <= lastStart; start++)
        {
            var matched = true;
            for (var k = 0; k < needle.Count; k++)
            {
                if (!WordsMatch(haystack[start + k], needle[k]))
                {
                    matched = false;
                    break;
                }
            }
            if (matched) return true;
        }
        return false;
    }

    /// <summary>True unless the word appears in more than <see cref="DistinctiveDocFrequency"/> verses.</summary>
    public bool IsDistinctiveOpener(string word)
    {
        // Words absent from the index count as distinctive.
        return !_docFreq.TryGetValue(word, out var freq) || freq <= DistinctiveDocFrequency;
    }
}
