using System.Text.Json;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.ActionSchedule;

/// <summary>
/// Round-trips scheduled items through the profile JSON. Each entry is decoded on its
/// own against the shared profile options so one malformed entry does not
/// discard the rest.
/// </summary>
public static class ScheduleCodec
{
    /// <summary>
    /// A null input yields an empty list.
    /// </summary>
    public static List<ScheduledMovement> Decode(IEnumerable<JsonElement>? items)
    {
        var list = new List<ScheduledMovement>();
        if (items is null)
            return list;
        foreach (var item in items)
        {
            // An entry that is JSON null is skipped, and one that fails to decode is dropped.
            // Exceptions other than JsonException still propagate.
            try
            {
                var decoded = JsonSerializer.Deserialize<ScheduledMovement>(
                    item, SwiftJson.ProfileOptions);
                if (decoded is not null)
                    list.Add(decoded);
            }
            catch (JsonException) { }
        }
        return list;
    }

    /// <summary>
    /// Each item becomes its own element, matching the per-entry decoding.
    /// </summary>
    public static List<JsonElement> Encode(IEnumerable<ScheduledMovement> items)
        => items.Select(i => JsonSerializer.SerializeToElement(i, SwiftJson.ProfileOptions)).ToList();
}
