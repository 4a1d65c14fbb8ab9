/*
 * Maps speech-recognizer word hypotheses onto a tokenized script and cuts paragraphs into
 * sentences. NextToken tries exact suffix alignment inside a window around the last matched token.
 * If that fails, it retries without the newest heard word, then allows one skipped or extra word
 * while demanding a longer run. All three attempts share WindowOf and compare words only through
 * SpokenWordMatch.Matches. DisplaySentence turns a token position into a sentence index, and
 * BasicSentenceSplitter scans for terminal punctuation while skipping abbreviations, initials and
 * lower-case continuations.
 */
namespace PelvaLia.Core.Creators;

using PelvaLia.Core.Scripture;

/// Matching and display-sentence helpers for the teleprompter.
public static class TeleprompterMatch
{
    /// Token after `matchedToken` when the recognizer reports the last `heard` words.
    public static int? NextToken(
        IReadOnlyList<string> heardTail,
        IReadOnlyList<string> tokens,
        int matchedToken,
        int lookaheadTokens,
        int minimumRun)
    {
        // A hit is the index just past the last matched script token, which becomes the next
        // matchedToken.
        var strict = AlignSuffix(heardTail, tokens, matchedToken, lookaheadTokens, minimumRun);
        if (strict is { } matched)
        {
            return matched;
        }

        // Dropping one word must still leave at least minimumRun words; with minimumRun 2 and two
        // heard words, this returns null.
        if (heardTail.Count <= minimumRun)
        {
            return null;
        }

        // Retries without the newest heard word, so a final word that fails to match the script
        // does not stop the earlier words from aligning.
        var previousHypothesis = heardTail.Take(heardTail.Count - 1).ToList();
        var previousMatch = AlignSuffix(
            previousHypothesis,
            tokens,
            matchedToken,
            lookaheadTokens,
            minimumRun);
        if (previousMatch is { } previous)
        {
            return previous;
        }

        // Allow one order-preserving gap, but require two more matched tokens.
        return AlignSuffixAllowingOneGap(
            heardTail,
            tokens,
            matchedToken,
            lookaheadTokens,
            minimumRun + 2);
    }

    /// Sentence the reader should see for a matched display token. Shows the
    /// next sentence once only a `leadWords`-word tail of the current one is
    /// still unspoken, so the upcoming line appears a line ahead of being read.
    /// `leadWords <= 0` returns the containing sentence.
    public static int DisplaySentence(TeleprompterScript script, int matchedToken, int leadWords)
    {
        // The last sentence has no successor, so it is returned unchanged.
        var index = script.SentenceIndexForToken(matchedToken);
        if (leadWords <= 0 || index + 1 >= script.Sentences.Count)
        {
            return index;
        }
        var sentence = script.Sentences[index];
        // At or before the sentence start, stay on the containing sentence.
        if (matchedToken <= sentence.FirstToken)
        {
            return index;
        }
        // Example: EndToken 20 and leadWords 3; matchedToken 17 gives 3, so the next sentence
        // shows, while 16 gives 4 and stays on the current one.
        return sentence.EndToken - matchedToken <= leadWords ? index + 1 : index;
    }

    private static (int Start, string[] Tokens)? WindowOf(
        IReadOnlyList<string> heardTail,
        IReadOnlyList<string> tokens,
        int matchedToken,
        int lookahead)
    {
        // The window reaches heardTail.Count tokens back and lookahead tokens forward, clipped to
        // the list; matchedToken 10, 4 heard words, lookahead 6 and 100 tokens give start 6, end
        // 16.
        var start = Math.Max(0, matchedToken - heardTail.Count);
        var end = Math.Min(tokens.Count, matchedToken + lookahead);
        if (start >= end || heardTail.Count == 0)
        {
            return null;
        }
        var window = new string[end - start];
        for (var index = 0; index < window.Length; index++)
        {
            window[index] = tokens[start + index];
        }
        return (start, window);
    }

    private static int? AlignSuffix(
        IReadOnlyList<string> heardTail,
        IReadOnlyList<string> tokens,
        int matchedToken,
        int lookahead,
        int minimumRun)
    {
        if (WindowOf(heardTail, tokens, matchedToken, lookahead) is not var (start, window))
        {
            return null;
        }

        // No run can be longer than both the heard words and the window.
        var longest = Math.Min(heardTail.Count, window.Length);
        if (longest < minimumRun)
        {
            return null;
        }

        // Prefer matching more of the heard suffix (disambiguates duplicated words).
        // Fall back to shorter runs rather than reporting no position at all and
        // leaving the display pinned.
        for (var count = longest; count >= minimumRun; count--)
        {
            var needle = heardTail.Skip(heardTail.Count - count).ToArray();
            // The earliest offset wins; a 3-word run at offset 5 with start 6 returns 14, the
            // token after the run.
            var position = window.Length >= count
                ? Enumerable.Range(0, window.Length - count + 1).FirstOrDefault(
                    offset => RunMatches(window, offset, needle), -1)
                : -1;
            if (position >= 0)
            {
                return start + position + count;
            }
        }
        return null;
    }

    private static int? AlignSuffixAllowingOneGap(
        IReadOnlyList<string> heardTail,
        IReadOnlyList<string> tokens,
        int matchedToken,
        int lookahead,
        int minimumRun)
    {
        if (WindowOf(heardTail, tokens, matchedToken, lookahead) is not var (start, window))
        {
            return null;
        }

        var longest = Math.Min(heardTail.Count, window.Length);
        if (longest < minimumRun)
        {
            return null;
        }

        // Longer runs are tried first and offsets left to right; the first gap-tolerant hit is
        // returned.
        for (var count = longest; count >= minimumRun; count--)
        {
            var needle = heardTail.Skip(heardTail.Count - count).ToArray();
            for (var offset = 0; offset < window.Length; offset++)
            {
                if (GapConsumed(window, offset, needle) is { } consumed)
                {
                    // consumed counts window tokens including any skipped one, so the sum again
                    // lands just past the last matched token.
                    return start + offset + consumed;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns how many window tokens the needle spans from offset, allowing one mismatch that is
    /// either an extra script word or an extra heard word; null if it does not align.
    /// </summary>
    private static int? GapConsumed(string[] window, int offset, string[] needle)
    {
        // The first heard word must match at offset itself, so a gap never starts a match.
        if (needle.Length == 0 || offset >= window.Length ||
            !SpokenWordMatch.Matches(window[offset], needle[0]))
        {
            return null;
        }

        var scriptIndex = offset;
        var needleIndex = 0;
        var gapAllowance = 1;
        while (needleIndex < needle.Length)
        {
            if (scriptIndex >= window.Length)
            {
                return null;
            }
            if (SpokenWordMatch.Matches(window[scriptIndex], needle[needleIndex]))
            {
                scriptIndex++;
                needleIndex++;
                continue;
            }
            if (gapAllowance == 0)
            {
                return null;
            }
            gapAllowance--;
            // Extra script word: for window "the big red dog" and needle "the red dog", "big"
            // fails, the following "red" matches, and both "big" and "red" are consumed, giving 4.
            if (scriptIndex + 1 < window.Length &&
                SpokenWordMatch.Matches(window[scriptIndex + 1], needle[needleIndex]))
            {
                scriptIndex += 2;
                needleIndex++;
            }
            else if (needleIndex + 1 < needle.Length &&
                SpokenWordMatch.Matches(window[scriptIndex], needle[needleIndex + 1]))
            {
                scriptIndex++;
                needleIndex += 2;
            }
            else
            {
                return null;
            }
        }

        // The match must end on a script token that equals the last heard word.
        return scriptIndex > offset && SpokenWordMatch.Matches(
            window[scriptIndex - 1],
            needle[^1]) ? scriptIndex - offset : null;
    }

    /// <summary>
    /// Callers guarantee offset plus needle length fits inside the window.
    /// </summary>
    private static bool RunMatches(string[] window, int offset, string[] needle)
    {
        for (var index = 0; index < needle.Length; index++)
        {
            if (!SpokenWordMatch.Matches(window[offset + index], needle[index]))
            {
                return false;
            }
        }
        return true;
    }
}

public sealed class BasicSentenceSplitter : ISentenceSplitter
{
    /// <summary>
    /// Entries are stored without their final dot because IsAbbreviation cuts the word at the dot,
    /// which is why "e.g" keeps only its inner dot.
    /// </summary>
    private static readonly HashSet<string> Abbreviations =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "mr", "mrs", "ms", "dr", "st", "vs", "etc", "jr", "sr", "prof", "rev",
            "gen", "sgt", "no", "fig", "e.g", "i.e"
        };

    public IReadOnlyList<string> Split(string paragraph)
    {
        var sentences = new List<string>();
        var start = 0;
        for (var index = 0; index < paragraph.Length; index++)
        {
            var character = paragraph[index];
            if (character is not ('.' or '!' or '?' or '…' or '。' or '！' or '？'))
            {
                continue;
            }
            // Runs such as "?!" or "..." and then closing quotes or brackets are pulled into the
            // sentence they end.
            var end = index + 1;
            while (end < paragraph.Length &&
                paragraph[end] is '.' or '!' or '?' or '…')
            {
                end++;
            }
            while (end < paragraph.Length &&
                paragraph[end] is '"' or '\'' or '”' or '’' or ')' or ']' or '»')
            {
                end++;
            }
            var strongTerminal = character is '。' or '！' or '？';
            // A terminator followed by a non-space, as in "3.14", is not a boundary; the
            // full-width CJK terminators split even without a following space.
            if (end < paragraph.Length && !char.IsWhiteSpace(paragraph[end]) && !strongTerminal)
            {
                index = end - 1;
                continue;
            }
            if (character == '.' && IsAbbreviation(paragraph, start, index))
            {
                index = end - 1;
                continue;
            }
            var next = end;
            while (next < paragraph.Length && char.IsWhiteSpace(paragraph[next]))
            {
                next++;
            }
            // end - index == 1 means a lone dot with nothing trailing; "approx. value" stays one
            // sentence.
            if (character == '.' && next < paragraph.Length &&
                char.IsLower(paragraph[next]) && end - index == 1)
            {
                // Lower-case continuation: treat the dot as mid-sentence.
                index = end - 1;
                continue;
            }
            // The sentence keeps its punctuation, and the next one starts after the whitespace
            // that follows.
            sentences.Add(paragraph[start..end]);
            start = next;
            index = next - 1;
        }
        // Unterminated trailing text becomes the last sentence; trailing whitespace alone adds
        // nothing, because start has already moved past it.
        if (start < paragraph.Length)
        {
            sentences.Add(paragraph[start..]);
        }
        return sentences;
    }

    private static bool IsAbbreviation(string text, int sentenceStart, int dot)
    {
        // The backward walk stops at the sentence start, so only the word touching the dot is
        // examined.
        var wordStart = dot;
        while (wordStart > sentenceStart && !char.IsWhiteSpace(text[wordStart - 1]))
        {
            wordStart--;
        }
        // Opening quotes and brackets are trimmed so that "(Dr." still matches "dr".
        var word = text[wordStart..dot].TrimStart('(', '"', '\'', '“', '‘');
        // Single-letter initials ("F.") read as abbreviations, never a completed sentence.
        return word.Length == 1 && char.IsLetter(word[0]) || Abbreviations.Contains(word);
    }
}

public sealed record ScriptSentence(
    Guid Id,
    string Text,
    int FirstToken,
    int EndToken);

public sealed record DisplayWord(
    int Id,
    string Text,
    int TokenStart,
    int TokenEnd)
{
    /// <summary>
    /// A word whose end does not come after its start covers no script tokens.
    /// </summary>
    public bool IsEmptyRange => TokenEnd <= TokenStart;
}

/// <summary>Cuts a paragraph into the sentences the prompter follows one at a time.</summary>
public interface ISentenceSplitter
{
    IReadOnlyList<string> Split(string paragraph);
}
