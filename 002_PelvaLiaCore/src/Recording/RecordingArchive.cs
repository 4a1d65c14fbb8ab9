using PelvaLia.Core.TranscriptFinding;

namespace PelvaLia.Core.Recording;

/// <summary>The pure kernel behind the developer-mode recording archive (`steps.md` H3):
/// a weighted sparse-retrieval ranking over archive entries, and the tag cloud. No audio,
/// no I/O, no stored checkpoint - the index is derived and rebuildable.</summary>
public static class RecordingArchive
{
    /// <summary>One archive row: a recording's transcript tokens plus its service-notes
    /// tags. <c>Duration</c> is the start of the transcript's last committed row, in
    /// seconds.</summary>
    public sealed record Entry(
        Guid Id,
        string Name,
        DateTime RecordedAt,
        double Duration,
        IReadOnlyList<string> Words,
        IReadOnlyList<string> Tags);

    /// <summary>One ranked result: the entry, its IDF-weighted score, and the query tokens
    /// that matched.</summary>
    public sealed record Hit(Entry Entry, double Score, IReadOnlyList<string> Matched);

    /// <summary>Ranks entries against a query: per token, <c>count * log(N/df + 1)</c>
    /// in transcript words plus whole-token bonuses for the recording name (x2) and its
    /// tags (x1.5). Query tokens are stopword-filtered first; zero-score entries are
    /// filtered out. Ties break newest first.</summary>
    public static IReadOnlyList<Hit> Search(
        string query, IReadOnlyList<Entry> entries, double nameWeight = 2, double tagWeight = 1.5)
    {
        var terms = StopWords.Tokens(query);
        // A query made only of stopwords, or an empty archive, yields no hits.
        if (terms.Count == 0 || entries.Count == 0) return Array.Empty<Hit>();

        // Each entry adds at most once per token across its words, name tokens and lowercased
        // tags. So every term that matches an entry has a df of at least 1.
        var df = new Dictionary<string, int>();
        foreach (var entry in entries)
            foreach (var token in entry.Words.Concat(StopWords.Tokens(entry.Name)).Concat(entry.Tags.Select(t => t.ToLowerInvariant())).ToHashSet())
                df[token] = df.GetValueOrDefault(token) + 1;
        var total = entries.Count;

        var hits = new List<Hit>();
        foreach (var entry in entries)
        {
            var nameWords = new HashSet<string>(StopWords.Tokens(entry.Name));
            // Tags are lowercased the same way as in the df pass, so a tag match and its df count
            // agree.
            var tags = new HashSet<string>(entry.Tags.Select(t => t.ToLowerInvariant()));
            var score = 0d;
            var matched = new List<string>();
            foreach (var term in terms)
            {
                // This is exact ordinal equality, so entry words must be tokenized the same way as
                // the query.
                var inWords = entry.Words.Count(w => w == term);
                var inName = nameWords.Contains(term);
                var inTags = tags.Contains(term);
                if (inWords == 0 && !inName && !inTags) continue;
                // N/df is at least 1, so idf is at least ln 2, and with positive weights any match
                // scores above zero. With N=10 and df=2, idf is ln 6 ≈ 1.79. Three transcript hits
                // plus a name hit give 3·1.79 + 2·1.79 ≈ 8.96.
                var idf = Math.Log((double)total / Math.Max(df.GetValueOrDefault(term, 1), 1) + 1);
                score += inWords * idf;
                if (inName) score += nameWeight * idf;
                if (inTags) score += tagWeight * idf;
                matched.Add(term);
            }
            if (score > 0) hits.Add(new Hit(entry, score, matched));
        }
        return hits.OrderByDescending(h => h.Score)
            .ThenByDescending(h => h.Entry.RecordedAt)
            .ToList();
    }

    /// <summary>The tag cloud (`steps.md` H3c): each distinct tag with the number of
    /// recordings carrying it, most-used first (alphabetical among ties). Ordinal
    /// comparison throughout, so localized collation cannot reorder equal counts.
    /// <c>limit</c> caps the cloud at its most-used tags.</summary>
    public static IReadOnlyList<(string Tag, int Count)> TagCloud(IEnumerable<Entry> entries, int limit = 40)
    {
        var counts = new Dictionary<string, int>();
        foreach (var entry in entries)
            foreach (var tag in entry.Tags.Select(t => t.ToLowerInvariant()).ToHashSet())
                counts[tag] = counts.GetValueOrDefault(tag) + 1;
        return counts
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(limit)
            .Select(kv => (kv.Key, kv.Value))
            .ToList();
    }
}
