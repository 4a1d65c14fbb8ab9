using System;

namespace PelvaLia.Core.Creators;

/// <summary>
/// The recently used scripts, newest first, and what the menu calls each.
/// </summary>
public static class TeleprompterRecents
{
    public const int DefaultLimit = 5;

    public static IReadOnlyList<TeleprompterScript> Adding(
        TeleprompterScript script, IReadOnlyList<TeleprompterScript> existing, int limit = DefaultLimit)
    {
        // A limit of zero or less empties the list.
        if (limit <= 0) return Array.Empty<TeleprompterScript>();
        // A script with nothing in it is not listed
        if (script.RawText.Trim().Length == 0) return existing.Take(limit).ToList();

        // The same Id moves to the front: adding B to [A, B, C] gives [B, A, C].
        var list = existing.Where(s => s.Id != script.Id).ToList();
        list.Insert(0, script);
        return list.Take(limit).ToList();
    }

    /// <summary>
    /// What a script is called: its own title when it has one, otherwise its first words.
    /// </summary>
    public static string MenuTitle(TeleprompterScript script, int wordLimit = 6)
    {
        var title = script.Title.Trim();
        if (title.Length > 0) return title;
        var opening = string.Join(" ", script.RawText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(wordLimit));
        // The ellipsis is added even when the script has fewer words than the limit.
        return opening.Length == 0 ? "Empty Script" : opening + "\u2026";
    }
}
