using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Help;

/// <summary>
/// Relevance-ranked, locale-folded search. Scoring weights a title above a keyword above a body
/// line, and each result records WHERE its match sits so it can land on the exact section rather
/// than the page top.
/// </summary>
public static class HelpSearchIndex
{
    // Weights in one place, so re-ranking is a one-line change rather than an archaeology dig.
    private const int TitleExact = 1_000;
    private const int TitlePrefix = 600;
    private const int TitleWord = 400;
    private const int Title = 250;
    private const int KeywordExact = 220;
    private const int Keyword = 120;
    private const int Heading = 80;
    private const int Body = 20;

    private static readonly object Gate = new();
    private static IReadOnlyList<TopicRecord> _records = Array.Empty<TopicRecord>();
    private static string _builtFor;

    private sealed record TopicRecord(int Index, string TitleFolded,
        IReadOnlyList<string> KeywordsFolded, IReadOnlyList<SectionRecord> Sections);

    private sealed record SectionRecord(int Index, string Heading, string HeadingFolded,
        string BodyFolded, IReadOnlyList<string> Lines);

    /// <summary>Localised text is resolved at index-build time, so the index is rebuilt when the language changes.</summary>
    private static IReadOnlyList<TopicRecord> Records()
    {
        lock (Gate)
        {
            // Rebuilt only when the locale differs from the one the cached records were folded
            // for. The lock stops concurrent callers from building twice.
            if (_builtFor == L10n.Locale) return _records;
            _records = HelpLibrary.AllTopics.Select((topic, ti) => new TopicRecord(
                ti,
                HelpText.Fold(HelpText.Get(topic.Title)),
                topic.Keywords.Select(HelpText.Fold).ToList(),
                topic.Sections.Select((s, si) =>
                {
                    var heading = s.Heading is null ? "" : HelpText.Get(s.Heading);
                    var body = new List<string>();
                    body.AddRange(s.Paragraphs.Where(p => p.Length > 0).Select(HelpText.Get));
                    body.AddRange(s.Tips.Select(HelpText.Get));
                    body.AddRange(s.Shortcuts.Select(k => HelpText.Key(k.Key) + " — " + HelpText.Get(k.Action)));
                    body.AddRange(s.Links.Select(l => HelpText.Get(l.Title)));
                    // Lines stay unfolded for excerpts. Joining with newlines keeps each match
                    // inside one line, because tokens are split on whitespace.
                    return new SectionRecord(si, heading, HelpText.Fold(heading), HelpText.Fold(string.Join("\n", body)), body);
                }).ToList())).ToList();
            _builtFor = L10n.Locale;
            return _records;
        }
    }

    private static int TitleScore(string token, TopicRecord r)
    {
        // Exact and prefix title matches return early, since both outrank any keyword score.
        if (r.TitleFolded == token) return TitleExact;
        if (r.TitleFolded.StartsWith(token, StringComparison.Ordinal)) return TitlePrefix;
        var score = 0;
        // A title match at a word start scores TitleWord, while a mid-word match scores Title.
        if (r.TitleFolded.Contains(token, StringComparison.Ordinal))
            score = System.Text.RegularExpressions.Regex.Split(r.TitleFolded, @"[^\p{L}\p{N}]+")
                .Any(w => w.StartsWith(token, StringComparison.Ordinal)) ? TitleWord : Title;
        foreach (var k in r.KeywordsFolded)
        {
            if (k == token) score = Math.Max(score, KeywordExact);
            else if (k.Contains(token, StringComparison.Ordinal)) score = Math.Max(score, Keyword);
        }
        return score;
    }

    /// <summary>
    /// Every topic matching every token, best first. An empty query returns the whole library in
    /// its curated order — a blank search is "show me everything", not "show me nothing".
    /// </summary>
    public static IReadOnlyList<HelpSearchResult> Results(string query)
    {
        var q = query?.Trim() ?? "";
        if (q.Length == 0)
            return HelpLibrary.AllTopics.Select((t, i) => new HelpSearchResult(t, i, 0, null, null, 0, null)).ToList();
        var tokens = HelpText.Fold(q).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return Array.Empty<HelpSearchResult>();

        var results = new List<HelpSearchResult>();
        foreach (var r in Records())
        {
            var score = 0;
            var everyTokenMatched = true;
            var hits = new Dictionary<int, int>();           // section → best score
            foreach (var tok in tokens)
            {
                var tokScore = TitleScore(tok, r);
                foreach (var s in r.Sections)
                {
                    // Heading and body add up, so a token found in both scores 100.
                    var v = (s.HeadingFolded.Contains(tok, StringComparison.Ordinal) ? Heading : 0)
                          + (s.BodyFolded.Contains(tok, StringComparison.Ordinal) ? Body : 0);
                    if (v > 0)
                    {
                        hits[s.Index] = Math.Max(hits.GetValueOrDefault(s.Index), v);
                        tokScore = Math.Max(tokScore, v);
                    }
                }
                // Every token must match somewhere, and one miss drops the topic.
                if (tokScore == 0) { everyTokenMatched = false; break; }
                // Token scores add. For example, "audio mix" with a title-prefix "audio" (600) and
                // a body-only "mix" (20) scores 620.
                score += tokScore;
            }
            if (!everyTokenMatched) continue;

            // Lands on the best-scoring section, the earliest on a tie. It is null when only the
            // title or keywords matched.
            var firstSection = hits.Count > 0
                ? hits.OrderByDescending(p => p.Value).ThenBy(p => p.Key).First().Key
                : (int?)null;
            var heading = firstSection is { } fs ? r.Sections[fs].Heading is { Length: > 0 } h ? h : null : null;
            // The excerpt follows the first token only and may come from a different section than
            // firstSection.
            var line = r.Sections.SelectMany(s => s.Lines)
                .FirstOrDefault(l => HelpText.Fold(l).Contains(tokens[0], StringComparison.Ordinal));
            var excerpt = line is null ? null : Excerpt(line, tokens[0]);
            results.Add(new HelpSearchResult(HelpLibrary.AllTopics[r.Index], r.Index, score,
                firstSection, heading, hits.Count, excerpt));
        }
        // Equal scores keep library order.
        return results.OrderByDescending(x => x.Score).ThenBy(x => x.LibraryIndex).ToList();
    }

    /// <summary>A short window of <paramref name="line"/> around the match, with ellipses where it was cut.</summary>
    public static string Excerpt(string line, string token, int limit = 110)
    {
        if (line.Length <= limit) return line;
        var i = HelpText.Fold(line).IndexOf(token, StringComparison.Ordinal);
        if (i < 0) return line[..limit] + "…";
        // Keeps up to 30 characters of lead-in. For example, a 200-char line matched at 100 gives
        // 70..180 with an ellipsis at each end.
        var start = Math.Max(0, i - 30);
        var end = Math.Min(line.Length, start + limit);
        var s = line[start..end];
        if (start > 0) s = "…" + s;
        if (end < line.Length) s += "…";
        return s;
    }
}
