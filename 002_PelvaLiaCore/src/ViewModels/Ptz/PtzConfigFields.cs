using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// Reads and writes the plain-text fields of a camera's PTZ config - its
/// address, its protocol, its port. Stored with the project.
/// </summary>
public static class PtzConfigFields
{
    public static JsonObject? Read(Studio studio, Guid sourceId)
    {
        // A missing entry or a non-object entry both read as no config.
        if (!studio.PtzConfigs.TryGetValue(sourceId, out var raw) ||
            raw.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        // Parses a separate copy, so edits to it reach the stored entry only when SetString writes
        // it back.
        return JsonNode.Parse(raw.GetRawText())!.AsObject();
    }

    /// <summary>
    /// A value that is not a JSON string, such as a number, returns null.
    /// </summary>
    public static string? GetString(Studio studio, Guid sourceId, string key) =>
        (Read(studio, sourceId)?[key] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;

    /// <summary>Passing null removes the field.</summary>
    public static void SetString(Studio studio, Guid sourceId, string key, string? value)
    {
        // A camera with no config gets a new record with a fresh id and its source id, both in
        // uppercase D format.
        var obj = Read(studio, sourceId) ?? new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("D").ToUpperInvariant(),
            ["sourceId"] = sourceId.ToString("D").ToUpperInvariant(),
        };
        if (value is null) obj.Remove(key); else obj[key] = value;
        // Replaces the whole stored entry and then schedules an autosave, so every field change is
        // saved with the project.
        studio.PtzConfigs[sourceId] = JsonSerializer.SerializeToElement(obj);
        studio.TriggerAutosave();
    }

    /// <summary>
    /// The Keychain service holding a camera's password. Keyed by the stable
    /// source id, never the camera's name, so renaming one does not strand
    /// its credential.
    /// </summary>
    public static string PasswordKey(Guid sourceId) => "com.lumenaproductions.pelvalia.cameras|" + sourceId.ToString().ToUpperInvariant();
}
