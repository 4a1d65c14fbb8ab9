using System.Text.Json;

namespace PelvaLia.Core.Coach;

/// <summary>One coach clip: an absolute URL plus optional in/out seconds.</summary>
public sealed record CoachClip(string Url, double? Start, double? End);

/// <summary>
/// The coach's videos, per chapter, from the website's manifest file — editable
/// without a PelvaLia update.
/// </summary>
public sealed class CoachVideoManifest
{
    /// <summary>Where the published manifest lives. The <c>overview</c> key sits beside the chapter map, not inside it.</summary>
    public const string Location = "https://pelvalia.example/learn/first-service.json";

    /// <summary>
    /// Starts as an empty map, so Clip can always look a chapter up.
    /// </summary>
    public IReadOnlyDictionary<string, CoachClip> Chapters { get; init; } = new Dictionary<string, CoachClip>();

    /// <summary>Optional whole-course clip; null when the manifest has none.</summary>
    public CoachClip? Overview { get; init; }

    /// <summary>The clip for a chapter; <c>null</c> asks for the overview.</summary>
    public CoachClip? Clip(string? chapter) => chapter is null ? Overview : Chapters.GetValueOrDefault(chapter);

    /// <summary>
    /// Fail soft: any parse or shape problem is null (never a throw), so a malformed
    /// published copy can never block the coach.
    /// </summary>
    public static CoachVideoManifest? Parse(string json)
    {
        // Only JsonException is caught here.
        try
        {
            // Every value is copied out into strings and doubles before the document is disposed.
            using var doc = JsonDocument.Parse(json);
            // A root that is not an object, such as an array, yields null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var chapters = new Dictionary<string, CoachClip>();
            // A missing or non-object "chapters" gives an empty map. Bad entries are dropped one
            // by one, and a repeated name keeps the last valid clip.
            if (doc.RootElement.TryGetProperty("chapters", out var mapper)
                && mapper.ValueKind == JsonValueKind.Object)
                foreach (var entry in mapper.EnumerateObject())
                    if (Clip(entry.Value) is { } clip) chapters[entry.Name] = clip;
            // An absent or invalid overview becomes null and does not reject the manifest.
            return new CoachVideoManifest
            {
                Overview = doc.RootElement.TryGetProperty("overview", out var o) ? Clip(o) : null,
                Chapters = chapters,
            };
        }
        catch (JsonException) { return null; }
    }

    static CoachClip? Clip(JsonElement e)
    {
        // A clip needs an object with a non-empty absolute url. A relative path like "/a.mp4" is
        // rejected.
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty("url", out var u)
            || u.ValueKind != JsonValueKind.String
            || u.GetString() is not { Length: > 0 } url
            || !Uri.TryCreate(url, UriKind.Absolute, out _)) return null;
        return new CoachClip(url, Seconds("start"), Seconds("end"));

        // A start or end that is not a JSON number, such as "12" given as a string, is treated as
        // absent.
        double? Seconds(string name) =>
            e.TryGetProperty(name, out var t) && t.ValueKind == JsonValueKind.Number
                ? t.GetDouble() : null;
    }
}
