namespace PelvaLia.Core.Guests;

/// <summary>
/// The NDI source names guest feeds are sent under, worked out from the complete guest list.
/// </summary>
public static class GuestNdiNames
{
    /// <param name="guests">
    /// Two guests can share a display name, and identical source names would be ambiguous, so a guest whose
    /// display name is not unique gets a number suffix: their stream number, or their position in the list.
    /// </param>
    public static Dictionary<string, string> SourceNames(
        IReadOnlyList<(string Id, string DisplayName, int? Stream)> guests)
    {
        // Default string equality, so names that differ only by case are counted separately and
        // get no suffix.
        var nameCounts = guests.GroupBy(g => g.DisplayName).ToDictionary(g => g.Key, g => g.Count());
        var result = new Dictionary<string, string>();
        for (int i = 0; i < guests.Count; i++)
        {
            var (id, displayName, stream) = guests[i];
            // Receivers see this exact text, dash included, so changing it renames every guest
            // source.
            var name = $"PelvaLia Guest – {displayName}";
            // No suffix in the normal case; it only appears for the ambiguous guest.
            if (nameCounts[displayName] > 1) name += $" (G{stream ?? i + 1})";
            // A repeated id overwrites the earlier entry; the last one wins.
            result[id] = name;
        }
        return result;
    }
}
