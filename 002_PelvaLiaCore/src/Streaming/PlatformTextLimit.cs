using System.Globalization;
using System.Text;

namespace PelvaLia.Core.Streaming;

/// <summary>Length limits on user-typed text that is handed to a streaming provider's post-creation edit call.</summary>
/// <remarks>Those calls are followed by a read-back, and the result of the comparison is written to the history card. A provider that counts characters and one that counts bytes disagree about where a long title ends; these functions exist so the comparison is made on what was asked for rather than what remains after it.</remarks>
public static class PlatformTextLimit
{
    /// <summary>
    /// Angle brackets are stripped before counting, so removed characters never use up the limit.
    /// </summary>
    public const int YouTubeTitleCharacters = 100;
    /// <summary>
    /// Counted in UTF-8 bytes, not characters.
    /// </summary>
    public const int YouTubeDescriptionBytes = 5000;
    public const int FacebookTitleCharacters = 254;

    /// <summary>YouTube's 100-character title cap, counted in text elements, with angle brackets removed.</summary>
    public static string YouTubeTitle(string v) => TakeCharacters(StripAngle(v), YouTubeTitleCharacters);

    /// <summary>YouTube's 5000-byte description cap, cut on a character boundary so an emoji straddling the limit is dropped rather than half-written.</summary>
    public static string YouTubeDescription(string v) => ClampToBytes(StripAngle(v), YouTubeDescriptionBytes);

    /// <summary>Facebook's 254-character cap on a Live Video's title, counted in extended grapheme clusters — Facebook counts what a person would count rather than code units or bytes, and a cut in the middle of a combining sequence is a question mark, not a shorter title.</summary>
    public static string FacebookTitle(string v) => TakeCharacters(v, FacebookTitleCharacters);

    /// <summary>Angle brackets are stripped from values on the YouTube path, because YouTube rejects them rather than escaping.</summary>
    private static string StripAngle(string v) => new(v.Where(c => c != '<' && c != '>').ToArray());

    private static string TakeCharacters(string v, int count)
    {
        var e = StringInfo.GetTextElementEnumerator(v);
        var sb = new StringBuilder();
        // A letter followed by a combining accent is one text element, so it is kept or dropped as
        // a whole.
        for (var kept = 0; kept < count && e.MoveNext(); kept++) sb.Append(e.GetTextElement());
        return sb.ToString();
    }

    public static string ClampToBytes(string v, int limit)
    {
        // A zero or negative limit always yields an empty string.
        if (limit <= 0) return "";
        // Text already within the limit is returned as is, without being split into elements.
        if (Encoding.UTF8.GetByteCount(v) <= limit) return v;
        var elements = new List<string>();
        var it = StringInfo.GetTextElementEnumerator(v);
        while (it.MoveNext()) elements.Add(it.GetTextElement());
        var bytes = 0;
        var sb = new StringBuilder();
        foreach (var e in elements)
        {
            var n = Encoding.UTF8.GetByteCount(e);
            // Cutting stops at the first element that does not fit. With a limit of 5, "abcd😀" is
            // 8 bytes and becomes "abcd", since the emoji alone needs 4.
            if (bytes + n > limit) break;
            bytes += n;
            sb.Append(e);
        }
        return sb.ToString();
    }

    /// <summary>A Facebook link made absolute: a full URL is kept as it is, and anything else is treated as a path on facebook.com.</summary>
    public static string FacebookPermalink(string p) =>
        p.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || p.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? p
        : "https://www.facebook.com" + (p.StartsWith('/') ? p : "/" + p);
}
