using PelvaLia.Core.TranscriptFinding;

namespace PelvaLia.Core.Recording;

/// <summary>Topic tags and a video description drawn from what a service's own transcript distinctively said.</summary>
public static class StreamDescriptionDraft
{
    /// <summary>The service's distinctive topics by <see cref="InverseDocumentFrequency"/>, in lower case.</summary>
    public static IReadOnlyList<string> Tags(IReadOnlyList<TranscriptRow> rows, int maximum = 12, int minimumOccurrences = 2, int minimumLength = 4)
    {
        if (rows.Count == 0 || maximum <= 0) return [];
        var signalDocuments = new Dictionary<string, int>();
        var allDocuments = new Dictionary<string, int>();
        foreach (var row in rows)
        {
            // Each row is treated as one document.
            var words = Words(row.Text).Where(w => StopWords.IsSignificant(w, minimumLength));
            var seen = new HashSet<string>();
            foreach (var w in words)
            {
                // Counts every occurrence, so a word repeated within a row adds each time.
                signalDocuments[w] = signalDocuments.GetValueOrDefault(w) + 1;
                seen.Add(w);
            }
            // A word adds at most once per row to its document count.
            foreach (var w in seen) allDocuments[w] = allDocuments.GetValueOrDefault(w) + 1;
        }
        // The number of rows is the document total.
        var idf = new InverseDocumentFrequency(rows.Count, allDocuments);
        return signalDocuments
            .Where(kv => kv.Value >= minimumOccurrences)
            .Select(kv => (Word: kv.Key, Score: kv.Value * idf.Weight(kv.Key)))
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Word, StringComparer.Ordinal)
            .Take(maximum)
            .Select(x => x.Word)
            .ToList();
    }

    private static IEnumerable<string> Words(string text)
    {
        var sb = new System.Text.StringBuilder();
        // Invariant lower-casing gives the same tags whatever the machine's culture.
        foreach (var c in text.ToLowerInvariant())
        {
            // The apostrophe is kept so a contraction stays one word. Digits, hyphens and
            // punctuation end a word.
            if (char.IsLetter(c) || c == '\'') sb.Append(c);
            else if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    /// <summary>
    /// One ready-to-post line for each platform, already inside that platform's own limit — what anyone
    /// putting a Video or Short up would paste alongside it.
    /// </summary>
    public static IReadOnlyList<SocialCaption> SocialCaptions(IReadOnlyList<TranscriptRow> rows, string? serviceName = null, int tagLimit = 4)
    {
        var pieces = new List<string>();
        if (!string.IsNullOrWhiteSpace(serviceName)) pieces.Add(serviceName.Trim());
        var subject = RecordingNameSuggestion.Subject(rows, 3);
        if (subject is not null) pieces.Add($"“{RecordingChapters.Title(subject, wordLimit: 14)}”");
        var tags = Tags(rows, maximum: tagLimit);
        if (tags.Count > 0) pieces.Add("Topics: " + string.Join(", ", tags));
        // If there is no name, subject or tag, the text is empty and no captions are returned.
        var text = string.Join("\n\n", pieces);
        return text.Length == 0 ? [] : SocialCaptionLimits.Captions(text);
    }

    /// <summary>The description to paste into a host's own description box: chapters first, then the topics.</summary>
    public static string Description(IReadOnlyList<ServiceChapter> chapters, IReadOnlyList<string> tags)
    {
        var parts = new List<string>();
        if (chapters.Count > 0)
        {
            // The heading is added only when there are chapters, so a tag-only description starts
            // with "Topics:".
            parts.Add("Chapters");
            parts.Add(RecordingChapters.DescriptionBlock(chapters));
        }
        if (tags.Count > 0) parts.Add("Topics: " + string.Join(", ", tags));
        return string.Join("\n\n", parts);
    }
}
