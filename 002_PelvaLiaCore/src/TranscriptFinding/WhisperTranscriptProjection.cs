using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.TranscriptFinding;

/// <summary>
/// Common-word filtering for transcript search terms.
/// </summary>
public static class StopWords
{
    /// <summary>
    /// True when <paramref name="word"/> carries signal. The stop-word set and the minimum length are both checked on the
    /// normalised term — lower-cased, with everything but letters and digits removed.
    /// </summary>
    public static bool IsSignificant(string word, int minimumLength = 3)
    {
        // Normalising before the lookup lets "Amen!" and "AMEN" match "amen". Digits survive here,
        // unlike in SplitLetters.
        string normalised = new(word.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Grapheme clusters, not code units, count towards the minimum length.
        return new System.Globalization.StringInfo(normalised).LengthInTextElements >= minimumLength
            && !English.Contains(normalised);
    }

    /// <summary>Letter-splits a transcript and keeps the significant words.</summary>
    public static List<string> Tokens(string text)
        => SplitLetters(text.ToLowerInvariant()).Where(w => IsSignificant(w, 3)).ToList();

    // Splits on every non-letter, so punctuation never sticks to a word.
    public static IEnumerable<string> SplitLetters(string lowered)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char c in lowered)
        {
            // Only letters build a word, so digits split one as well. For example, "abc123def"
            // yields "abc" and "def".
            if (char.IsLetter(c)) sb.Append(c);
            else if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
        }
        // This flushes the last word when the text ends on a letter.
        if (sb.Length > 0) yield return sb.ToString();
    }

    /// <summary>
    /// Common English words, including words common in sermons, that are excluded from search terms.
    /// </summary>
    public static readonly HashSet<string> English = new(StringComparer.Ordinal)
    {
        "about", "above", "across", "after", "again", "against", "all", "also", "although", "amen", "among",
        "amongst", "and", "any", "anything", "are", "around", "back", "because", "been", "before", "behind",
        "being", "below", "beside", "between", "beyond", "bible", "both", "but", "came", "can", "chapter",
        "chapters", "christ", "come", "could", "did", "does", "done", "doth", "down", "during", "each",
        "even", "ever", "every", "for", "from", "gave", "get", "give", "given", "god", "gods", "going", "got",
        "had", "has", "hath", "have", "having", "her", "here", "hers", "herself", "him", "himself", "his",
        "how", "however", "into", "its", "itself", "jesus", "just", "know", "known", "let", "like", "lord",
        "lords", "made", "make", "many", "may", "mine", "more", "most", "much", "must", "myself", "need",
        "never", "none", "nor", "not", "nothing", "now", "off", "one", "only", "onto", "other", "others",
        "our", "ours", "ourselves", "out", "over", "own", "preach", "preaching", "said", "saith", "say",
        "says", "scripture", "scriptures", "see", "seen", "sermon", "shall", "she", "should", "since", "some",
        "something", "still", "such", "take", "tell", "than", "that", "the", "thee", "their", "theirs", "them",
        "themselves", "then", "there", "therefore", "these", "they", "thine", "thing", "things", "think", "this",
        "those", "thou", "though", "through", "throughout", "thy", "time", "toward", "towards", "two", "under",
        "unless", "until", "unto", "upon", "use", "verse", "verses", "very", "want", "was", "way", "well", "went",
        "were", "what", "when", "where", "whether", "which", "while", "who", "whom", "why", "will", "with",
        "within", "without", "would", "ye", "yet", "you", "your", "yours", "yourself"
    };
}

/// <summary>
/// Inverse document frequency treating each source transcript as a document. A term found in many sources weighs
/// little; a term found in one weighs the most, and a term found in none weighs more still.
/// </summary>
public sealed class InverseDocumentFrequency
{
    /// <summary>
    /// The lookup uses the default string comparer, so terms must be normalised the same way as the
    /// keys.
    /// </summary>
    private readonly Dictionary<string, double> _weights;
    private readonly double _unseen;

    public InverseDocumentFrequency(int documentCount, IReadOnlyDictionary<string, int> frequencies)
    {
        // A document count of zero or less is treated as 1, so the ratio never divides by or into
        // zero.
        int total = Math.Max(documentCount, 1);
        // The weight is ln(1 + N/df), with df floored at 1. With N = 10, a term in 10 sources
        // weighs ln 2 ≈ 0.69, and a term in 1 source weighs ln 11 ≈ 2.40.
        _weights = frequencies.ToDictionary(kv => kv.Key, kv => Math.Log(1.0 + (double)total / Math.Max(kv.Value, 1)));
        _unseen = Math.Log(1.0 + total);
    }

    /// <summary>
    /// Terms absent from the frequency table get ln(1 + N), for example ln 11 ≈ 2.40 when N = 10.
    /// </summary>
    public double Weight(string term) => _weights.TryGetValue(term, out double w) ? w : _unseen;
}
