using PelvaLia.Core.Recording;
using PelvaLia.Core.TranscriptFinding;

namespace PelvaLia.Core.Streaming;

/// <summary>A recurring topic, and the viewers who kept bringing it up. <paramref name="Keyword"/> and <paramref name="Count"/> are the token and how many messages carried it; <paramref name="Examples"/> are the earliest of those messages.</summary>
public sealed record ChatTheme(string Keyword, int Count, IReadOnlyList<string> Examples);

/// <summary>Turns a stream of chat messages into the few things worth knowing about them: the themes that keep surfacing and the questions that need an answer. Pure — the watcher does the reading, this does the thinking, so both are testable.</summary>
public static class StreamChatSummary
{
    /// <summary>Recurring content words, ranked by how many messages carried them.</summary>
    /// <remarks>Counts <i>messages</i>, not token frequency: a word repeated inside one message counts once. Ordinal ordering inside a tie keeps the panel from reshuffling between two polls.</remarks>
    public static IReadOnlyList<ChatTheme> Themes(IReadOnlyList<ChatMessage> messages, int minimumCount = 3, int limit = 5, int examplesPerTheme = 3)
    {
        // An empty list has nothing to rank. A minimum of zero or less would make every token a
        // theme, so it is treated as no themes at all.
        if (messages.Count == 0 || minimumCount <= 0) return Array.Empty<ChatTheme>();
        var counts = new Dictionary<string, List<ChatMessage>>();
        foreach (var m in messages)
        {
            // A Set, not !Contains: one message writing "money money money" counts once.
            foreach (var t in new HashSet<string>(StopWords.Tokens(m.Text)))
            {
                // The first message carrying a token creates its list. Because each message is
                // added once per token, the list's Count is the number of messages that carried
                // it.
                if (!counts.TryGetValue(t, out var list)) counts[t] = list = new List<ChatMessage>();
                list.Add(m);
            }
        }
        // With the defaults, a token seen in only two messages never shows. The five kept themes
        // are most-carried first, ties go alphabetically by ordinal order, and each shows its
        // three earliest messages.
        return counts.Where(kv => kv.Value.Count >= minimumCount)
            .Select(kv => new ChatTheme(kv.Key, kv.Value.Count, kv.Value.OrderBy(m => m.At).Take(examplesPerTheme).Select(m => m.Text).ToList()))
            .OrderByDescending(t => t.Count).ThenBy(t => t.Keyword, StringComparer.Ordinal).Take(limit).ToList();
    }

    /// <summary>Messages that asked something, newest first.</summary>
    /// <remarks>"Asked something": a question mark, or an opener. YouTube chat has no question type, so this is the only signal — and it leans toward false positives ("how is it doing"), which is the right way round for a panel: a missed question costs the effect, a mis-sorted one costs a glance.</remarks>
    public static IReadOnlyList<ChatMessage> Questions(IReadOnlyList<ChatMessage> messages, int limit = 10)
        => messages.Where(m => m.Text.Contains('?') || Openers.Contains(StopWords.SplitLetters(m.Text.ToLowerInvariant()).FirstOrDefault() ?? ""))
            .OrderByDescending(m => m.At).Take(limit).ToList();

    // How many different people used the theme's keyword.
    public static int Corroborated(ChatTheme theme, IReadOnlyList<ChatMessage> messages)
        => messages.Where(m => StopWords.Tokens(m.Text).Contains(theme.Keyword)).Select(m => m.Author).Distinct().Count();

    /// <summary>
    /// Only the first word, lowercased, is checked, so "Is the sound off" counts as a question and
    /// "the sound is off" does not.
    /// </summary>
    private static readonly HashSet<string> Openers = new(StringComparer.Ordinal)
        { "who", "what", "when", "where", "why", "how", "is", "are", "can", "could", "will", "would", "does", "do", "did" };
}
