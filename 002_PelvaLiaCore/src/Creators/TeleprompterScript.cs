/*
 * Splits a script's raw text into sentences and lowercase word tokens, then maps a matched token
 * position back to a sentence, its display words, a reading fraction and per-word highlight
 * states. Rebuild runs on construction and on every ReplaceText: it cuts at line breaks, then uses
 * the shared Splitter, and appends all tokens to one list that each sentence indexes by a
 * half-open range. Only the id, title, text and timestamps are serialized, and segmentation is
 * recomputed on load.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Creators;

public sealed class TeleprompterScript
{
    /// <summary>
    /// A missing id or timestamp becomes a fresh Guid or the current UTC time, and segmentation
    /// runs at once, so Sentences and Tokens are valid as soon as the object exists.
    /// </summary>
    public TeleprompterScript(string title, string rawText,
                              Guid? id = null, DateTime? createdAt = null, DateTime? updatedAt = null)
    {
        Id = id ?? Guid.NewGuid();
        Title = title;
        RawText = rawText;
        CreatedAt = createdAt ?? DateTime.UtcNow;
        UpdatedAt = updatedAt ?? DateTime.UtcNow;
        Rebuild();
    }

    public Guid Id { get; }
    public string Title { get; set; }
    public string RawText { get; private set; }
    public DateTime CreatedAt { get; }
    public DateTime UpdatedAt { get; private set; }
    public IReadOnlyList<ScriptSentence> Sentences => _sentences;
    public IReadOnlyList<string> Tokens => _tokens;
    public bool IsEmpty => _sentences.Count == 0;

    private List<ScriptSentence> _sentences = new();
    private List<string> _tokens = new();

    /// <summary>
    /// Every script shares this splitter, and replacing it affects only segmentations built
    /// afterwards.
    /// </summary>
    public static ISentenceSplitter Splitter { get; set; } = new BasicSentenceSplitter();

    public void ReplaceText(string text)
    {
        RawText = text;
        UpdatedAt = DateTime.UtcNow;
        Rebuild();
    }

    /// <summary>
    /// If the splitter returns no parts, the whole trimmed paragraph becomes one sentence. With one
    /// sentence per line, "Hi all.\nGo!" gives the tokens hi, all, go and the ranges [0,2) and
    /// [2,3). A part with no letters or digits, such as "...", gets an empty range. Sentence ids
    /// are new Guids on every rebuild.
    /// </summary>
    private void Rebuild()
    {
        var sentences = new List<ScriptSentence>();
        var tokens = new List<string>();
        foreach (var paragraph in RawText.Split(NewlineChars))
        {
            var p = TrimWith(paragraph, IsHorizontalSpace);
            if (p.Length == 0) continue;
            var parts = Splitter.Split(p);
            if (parts.Count == 0) parts = new[] { p };
            foreach (var part in parts)
            {
                var text = part.Trim();
                if (text.Length == 0) continue;
                var first = tokens.Count;
                tokens.AddRange(NormalizedTokens(text));
                sentences.Add(new ScriptSentence(Guid.NewGuid(), text, first, tokens.Count));
            }
        }
        _sentences = sentences;
        _tokens = tokens;
    }

    /// <summary>Segmentation's separator set: every Unicode newline, so a sentence split also
    /// happens between the blocks the user's own line breaks make.</summary>
    private static readonly char[] NewlineChars =
        ['\n', '\r', '\u0085', '\u2028', '\u2029', '\u000B', '\u000C'];

    /// <summary>Horizontal whitespace only: whitespace that is not a line break.</summary>
    private static bool IsHorizontalSpace(char c) => c is '\t' || (!IsNewline(c) && char.IsWhiteSpace(c));

    private static bool IsNewline(char c) => c is '\n' or '\r' or '\v' or '\f' or '\u0085'
                                                  or '\u2028' or '\u2029';

    /// <summary>Removes the characters matched by <paramref name="trim"/> from both ends
    /// of <paramref name="s"/>.</summary>
    private static string TrimWith(string s, Func<char, bool> trim)
    {
        var start = 0;
        var end = s.Length;
        while (start < end && trim(s[start])) start++;
        while (end > start && trim(s[end - 1])) end--;
        return s.Substring(start, end - start);
    }

    /// <summary>Letter (L…), mark (M…) and number (N…) categories.</summary>
    private static bool IsAlphanumeric(Rune r) =>
        Rune.GetUnicodeCategory(r) <= UnicodeCategory.OtherNumber;

    /// <summary>
    /// "Don't STOP!" yields don, t, stop, because the apostrophe, like any space or punctuation
    /// mark, ends a token.
    /// </summary>
    public static IReadOnlyList<string> NormalizedTokens(string text)
    {
        var tokens = new List<string>();
        var token = new StringBuilder();
        foreach (var rune in text.ToLowerInvariant().EnumerateRunes())
        {
            if (IsAlphanumeric(rune))
                token.Append(rune.ToString());
            else if (token.Length > 0)
            {
                tokens.Add(token.ToString());
                token.Clear();
            }
        }
        if (token.Length > 0) tokens.Add(token.ToString());
        return tokens;
    }

    /// <summary>
    /// Returns the first sentence whose end lies past the token. A token beyond the last sentence
    /// maps to the last one, and a script with no sentences gives 0.
    /// </summary>
    public int SentenceIndexForToken(int token)
    {
        if (_sentences.Count == 0) return 0;
        for (var i = 0; i < _sentences.Count; i++)
            if (token < _sentences[i].EndToken) return i;
        return _sentences.Count - 1;
    }

    /// <summary>
    /// Each word weighs its text elements plus one and counts once its token end is at or before
    /// matchedToken. For "Hi there", at the end of "Hi" that is 3/(3+6) ≈ 0.33.
    /// </summary>
    public double ReadingFraction(int index, int matchedToken)
    {
        if (index < 0 || index >= _sentences.Count) return 0;
        var words = DisplayWordsFor(_sentences[index]);
        var totalWeight = words.Sum(w => (double)new StringInfo(w.Text).LengthInTextElements + 1);
        if (totalWeight <= 0) return 0;
        var spoken = words.Where(w => w.TokenEnd <= matchedToken && !w.IsEmptyRange)
                          .Sum(w => (double)new StringInfo(w.Text).LengthInTextElements + 1);
        return Math.Min(1, Math.Max(0, spoken / totalWeight));
    }

    /// <summary>
    /// Whitespace never belongs to a token, so these per-word counts add up to the sentence's
    /// range. For "well, okay" starting at token 7, the words get [7,8) and [8,9), and a bare "—"
    /// gets an empty range.
    /// </summary>
    public static IReadOnlyList<DisplayWord> DisplayWordsFor(ScriptSentence sentence)
    {
        var words = new List<DisplayWord>();
        var token = sentence.FirstToken;
        var index = 0;
        foreach (var part in sentence.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var count = NormalizedTokens(part).Count;
            words.Add(new DisplayWord(index++, part, token, token + count));
            token += count;
        }
        return words;
    }

    /// <summary>
    /// For tokens [2,4), matchedToken 1 gives Upcoming, 2 or 3 gives Current, and 4 or more gives
    /// Spoken. A word without tokens is never Current.
    /// </summary>
    public static WordHighlight HighlightFor(int tokenStart, int tokenEnd, int matchedToken)
    {
        if (tokenEnd <= tokenStart)
            return matchedToken <= tokenStart ? WordHighlight.Upcoming : WordHighlight.Spoken;
        if (matchedToken >= tokenEnd) return WordHighlight.Spoken;
        return matchedToken >= tokenStart ? WordHighlight.Current : WordHighlight.Upcoming;
    }

    private sealed record Stored(
        [property: JsonPropertyName("id")]
        Guid Id,
        [property: JsonPropertyName("title")]
        string Title,
        [property: JsonPropertyName("rawText")]
        string RawText,
        [property: JsonPropertyName("createdAt")]
        DateTime? CreatedAt,
        [property: JsonPropertyName("updatedAt")]
        DateTime? UpdatedAt);

    public JsonElement ToJson() =>
        JsonSerializer.SerializeToElement(new Stored(Id, Title, RawText, CreatedAt, UpdatedAt), SwiftJson.ProfileOptions);

    /// <summary>
    /// Returns null instead of throwing when the element fails to deserialize or is JSON null.
    /// </summary>
    public static TeleprompterScript? FromJson(JsonElement e)
    {
        Stored? value;
        try { value = JsonSerializer.Deserialize<Stored>(e, SwiftJson.ProfileOptions); }
        catch (JsonException) { return null; }
        return value is null ? null : new TeleprompterScript(value.Title, value.RawText, value.Id, value.CreatedAt, value.UpdatedAt);
    }
}
