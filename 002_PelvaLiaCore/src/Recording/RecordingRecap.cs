using PelvaLia.Core.TranscriptFinding;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Scores transcript lines by how worth watching they are, and picks a short highlight reel from
/// them. Pure logic — the caller renders the chosen moments into a clip.
///
/// The score is TF-IDF: a word that turns up over and over in every line ("the", "so", "okay")
/// says nothing about *this* line, while a word that barely appears anywhere else ("waveform",
/// "stutter", "deadline") marks a line that said something specific.
/// </summary>
public static class RecordingRecap
{
    /// <summary>How interesting each line is, aligned with <paramref name="rows"/> — TF-IDF over
    /// content words, so that a rare, specific vocabulary outweighs filler.</summary>
    public static IReadOnlyList<double> Scores(IReadOnlyList<TranscriptRow> rows)
    {
        var docs = rows.Select(r => StopWords.Tokens(r.Text)).ToList();
        var documentFrequency = new Dictionary<string, int>();
        foreach (var doc in docs)
        {
            // Deduplicated per line, so a word said three times in one line still counts as only
            // one line containing it.
            foreach (var word in new HashSet<string>(doc))
            {
                documentFrequency[word] = documentFrequency.GetValueOrDefault(word) + 1;
            }
        }

        var total = Math.Max(rows.Count, 1);
        return docs.Select(words =>
        {
            // A line with no tokens scores 0 instead of dividing by zero.
            if (words.Count == 0)
            {
                return 0d;
            }

            // Every token was counted above, so its frequency is at least 1 and the log is never
            // negative. A word found in every line adds log(1) = 0. With 10 lines and a word in 2
            // of them, each use adds log(5) ≈ 1.61.
            var tfidf = words.Sum(w => Math.Log((double)total / documentFrequency.GetValueOrDefault(w, 1)));
            // Averaging over the token count stops a long line from winning on length alone.
            return tfidf / words.Count;
        }).ToList();
    }

    /// <summary>One line worth keeping, and roughly when it happens in the recording.</summary>
    public sealed record Moment(double Start, double End, string Text, IReadOnlyList<string> Reasons)
    {
        public double Duration => End - Start;
    }

    /// <summary>
    /// Picks the most interesting lines that fit inside <paramref name="targetDuration"/>, then
    /// replays them in the order they were said — a recap is a condensed pass through the
    /// recording, not a frantic montage.
    /// </summary>
    public static IReadOnlyList<Moment> Moments(
        IReadOnlyList<TranscriptRow> rows,
        double totalDuration,
        double targetDuration,
        double? minimumSeparation = null)
    {
        // Blank lines are dropped as candidates but stay in rows, so indexes still line up with
        // scores and timing.
        var candidates = rows.Select((r, i) => (row: r, index: i))
                             .Where(x => x.row.Text.Trim().Length > 0).ToList();
        if (candidates.Count == 0 || targetDuration <= 0 || totalDuration <= 0)
        {
            return [];
        }

        var scores = Scores(rows);
        var gaps = rows.Zip(rows.Skip(1), (a, b) => b.Start - a.Start).ToList();
        // Example: a median gap of 4s between starts gives 24s of separation. When Median gives
        // null, separation is 0 and nothing is blocked.
        var separation = minimumSeparation ?? (RecordingChapters.Median(gaps) ?? 0) * 6;

        // Most interesting first; skipping a line that would crowd an already-chosen one close
        // together keeps the reel spread across the whole recording instead of clustering.
        var byInterest = candidates.OrderByDescending(x => scores[x.index]).ToList();
        var chosen = new List<int>();
        double used = 0;
        foreach (var (row, index) in byInterest)
        {
            // A line runs until the next row starts, and the last one runs until totalDuration.
            // Zero or negative spans, such as shared starts or a start past the end, are skipped.
            var duration = End(index, rows, totalDuration) - row.Start;
            if (duration <= 0)
            {
                continue;
            }

            // Greedy by score: a line too long for the remaining budget is passed over, yet a
            // shorter, lower-scoring one may still fit.
            if (chosen.All(i => Math.Abs(rows[i].Start - row.Start) >= separation) &&
                used + duration <= targetDuration)
            {
                chosen.Add(index);
                used += duration;
            }
        }

        // Ascending index restores the order of rows.
        return chosen.OrderBy(i => i)
                     .Select(i => new Moment(
                         rows[i].Start,
                         End(i, rows, totalDuration),
                         rows[i].Text.Trim(),
                         DistinctiveWords(rows[i].Text, rows, limit: 3)))
                     .ToList();
    }

    private static double End(int index, IReadOnlyList<TranscriptRow> rows, double total) =>
        index + 1 < rows.Count ? rows[index + 1].Start : total;

    /// <summary>A few words from a line that appear least often elsewhere — the ones that make it
    /// recognisably *about* something, so it is obvious why it was kept.</summary>
    public static IReadOnlyList<string> DistinctiveWords(string text, IReadOnlyList<TranscriptRow> across, int limit = 3)
    {
        var documentFrequency = new Dictionary<string, int>();
        foreach (var row in across)
        {
            foreach (var word in new HashSet<string>(StopWords.Tokens(row.Text)))
            {
                documentFrequency[word] = documentFrequency.GetValueOrDefault(word) + 1;
            }
        }

        // Ties break by ordinal text, so the same input always gives the same words. A word absent
        // from across counts as frequency 1.
        return new HashSet<string>(StopWords.Tokens(text))
               .OrderBy(w => documentFrequency.GetValueOrDefault(w, 1))
               .ThenBy(w => w, StringComparer.Ordinal)
               .Take(limit).ToList();
    }
}
