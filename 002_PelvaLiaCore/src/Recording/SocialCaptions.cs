using System.Globalization;

namespace PelvaLia.Core.Recording;

/// <summary>One ready-to-post sentence for a social platform, already inside that platform's character limit.</summary>
public sealed record SocialCaption(SocialPlatform Platform, string Text);

/// <summary>Each platform's character limit and a way to stay inside it without splitting words.</summary>
public static class SocialCaptionLimits
{
    /// <summary>
    /// Any other platform gets the 280 limit. Limits are compared against text elements, not UTF-16
    /// units.
    /// </summary>
    public static int Limit(SocialPlatform p) => p switch
    {
        SocialPlatform.X => 280,
        SocialPlatform.Instagram => 2_200,
        _ => 280,
    };

    /// <summary>Shortens to at most <paramref name="limit"/> characters, ending on a word with an ellipsis rather than cutting one in half.</summary>
    public static string Truncated(string text, int limit)
    {
        if (limit <= 0) return "";
        var pieces = ElementsOf(text);
        if (pieces.Count <= limit) return text;
        // Leave room for the ellipsis itself.
        var head = string.Concat(pieces.Take(limit - 1));
        // Cut back to the last space or newline so no word is split. With limit 10, "hello
        // wonderful world" gives head "hello won", then "hello…".
        var lastSpace = head.LastIndexOfAny([' ', '\n']);
        // A single word longer than the limit is cut mid-word, as the only option left.
        if (lastSpace < 0) return head + "…";
        var trimmed = head[..lastSpace].Trim();
        return trimmed.Length == 0 ? head + "…" : trimmed + "…";
    }

    private static List<string> ElementsOf(string s)
    {
        var list = new List<string>();
        var iterator = StringInfo.GetTextElementEnumerator(s);
        while (iterator.MoveNext()) list.Add((string)iterator.Current);
        return list;
    }

    /// <summary>
    /// One caption per enum value, in enum order.
    /// </summary>
    public static IReadOnlyList<SocialCaption> Captions(string text) =>
        Enum.GetValues<SocialPlatform>().Select(p => new SocialCaption(p, Truncated(text, Limit(p)))) .ToList();
}
