using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Profiles;

// The profile document codec: one JSON file per profile; the envelope keys (id, name, createdAt,
// modifiedAt, scenes, overlays, settings, autoLevels, ptzConfigs) are written first, and unknown keys
// are captured and re-emitted unchanged.

/// <summary>
/// A saved studio configuration: the scenes, overlays and source/overlay arrangement together with the
/// persistent studio-window settings, serialised as one JSON file per profile (kept in a profiles
/// folder).
/// <para>The envelope keys (<c>id</c>, <c>name</c>, <c>createdAt</c>, <c>modifiedAt</c>, <c>scenes</c>,
/// <c>overlays</c>, <c>settings</c>, <c>autoLevels</c>, <c>ptzConfigs</c>) are reserved and written
/// first, in that order; a <c>null</c> <c>actionSchedule</c> is omitted, and everything else rides
/// along unchanged: unknown keys are carried on the profile value and re-emitted when it is saved.</para>
/// </summary>
[JsonConverter(typeof(ProfileJsonConverter))]
public sealed class Profile
{
    /// <summary>
    /// These initialisers give every new profile, Duplicate's copy included, a fresh id and current
    /// timestamps; FromElement overwrites all four, since the file must carry them.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public List<StudioScene> Scenes { get; set; } = new();
    public List<Overlay> Overlays { get; set; } = new();

    /// <summary>Studio-window settings; absent in the file reads as the default <see cref="ProfileSettings"/>.</summary>
    public ProfileSettings Settings { get; set; } = new();

    /// <summary>Automatic switcher settings (threshold grading); absent reads as the defaults.</summary>
    public AutoLevels AutoLevels { get; set; } = new();

    /// <summary>Per-PTZ-camera connections, keyed by source UUID; opaque JSON so transport variants are portable.</summary>
    public Dictionary<string, JsonElement> PtzConfigs { get; set; } = new();

    /// <summary>The saved event schedule (Schedule Actions), opaque pass-through; omitted when null.</summary>
    public List<JsonElement>? ActionSchedule { get; set; }

    /// <summary>
    /// Keys this build does not model. Captured on read and appended after the known keys on write.
    /// </summary>
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    /// <summary>
    /// Marks the profile edited by stamping ModifiedAt with the current time.
    /// </summary>
    public void MarkModified()
    {
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A fresh profile carrying the same content as this one, under a fresh identity — the basis of
    /// Duplicate. The scenes, overlays and settings are cloned; the per-PTZ connections are copied, and
    /// every scheduled action gets a fresh id.
    /// </summary>
    public Profile Duplicate(string newName) => new()
    {
        Name = newName,
        Scenes = Scenes.Select(s => s.Clone()).ToList(),
        Overlays = Overlays.Select(o => o.Clone()).ToList(),
        Settings = Settings.Clone(),
        // A round trip gives the copy its own AutoLevels instance.
        AutoLevels = JsonSerializer.Deserialize<AutoLevels>(JsonSerializer.Serialize(AutoLevels, SwiftJson.ProfileOptions),
            SwiftJson.ProfileOptions)!,
        PtzConfigs = new Dictionary<string, JsonElement>(PtzConfigs),
        ActionSchedule = ActionSchedule?.Select(ReassignId).ToList(),
    };

    /// <summary>
    /// An object with a fresh <c>id</c>, key order preserved — a copied event is a new event.
    /// Non-object items are copied unchanged.
    /// </summary>
    private static JsonElement ReassignId(JsonElement item)
    {
        // Clone gives the copy its own backing memory, independent of the original element.
        if (item.ValueKind != JsonValueKind.Object) return item.Clone();
        // Parsing the raw text keeps key order; assigning an existing "id" replaces its value in
        // place, while an event without one gets "id" appended last.
        var event_ = JsonNode.Parse(item.GetRawText())!.AsObject();
        // Written as an uppercase, hyphenated 36-character string.
        event_["id"] = Guid.NewGuid().ToString("D").ToUpperInvariant();
        return JsonSerializer.SerializeToElement(event_);
    }

    /// <summary>The document's JSON bytes. With <paramref name="sortedKeys"/> the keys are ordinal-ordered at every object level;
    /// with <paramref name="prettyPrinted"/> the JSON is indented for people to read.</summary>
    public byte[] Encode(bool sortedKeys = false, bool prettyPrinted = false)
    {
        var options = prettyPrinted ? new JsonSerializerOptions(SwiftJson.ProfileOptions) { WriteIndented = true } : SwiftJson.ProfileOptions;
        // Serialising to a node runs ProfileJsonConverter.Write, so unsorted output has the
        // envelope keys first, then actionSchedule, then unknown keys.
        var node = JsonSerializer.SerializeToNode(this, options)!;
        if (sortedKeys)
            SwiftJson.SortKeys(node);
        return JsonSerializer.SerializeToUtf8Bytes(node, options);
    }

    /// <summary>Decodes a document, applying the lenient rules.</summary>
    public static Profile Decode(ReadOnlySpan<byte> utf8, Action<string>? warn = null)
    {
        // The span is copied so the document owns its memory; the document is disposed on return,
        // which is why FromElement clones every element it keeps. A trailing comma is accepted.
        using var doc = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = true });
        return FromElement(doc.RootElement, warn);
    }

    /// <summary>Builds a profile from one of a combined file's <c>profiles</c> entries.</summary>
    public static Profile FromElement(JsonElement root, Action<string>? warn = null)
    {
        // A missing callback becomes a no-op so the helpers can report unconditionally.
        warn ??= _ => { };
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("Profile must be an object");

        var options = SwiftJson.ProfileOptions;
        var result = new Profile();
        // Only these six keys are required; settings, autoLevels, ptzConfigs and actionSchedule
        // may be absent and keep their defaults.
        bool hasId = false, hasName = false, hasCreatedAt = false, hasModifiedAt = false;
        bool hasScenes = false, hasOverlays = false;

        foreach (var prop in root.EnumerateObject())
        {
            switch (prop.Name)
            {
                case "id": result.Id = prop.Value.Deserialize<Guid>(options); hasId = true; break;
                // A JSON null name throws here; a non-string value throws
                // InvalidOperationException from GetString, which is not caught.
                case "name": result.Name = prop.Value.GetString() ?? throw new JsonException("name"); hasName = true; break;
                case "createdAt": result.CreatedAt = prop.Value.Deserialize<DateTime>(options); hasCreatedAt = true; break;
                case "modifiedAt": result.ModifiedAt = prop.Value.Deserialize<DateTime>(options); hasModifiedAt = true; break;
                case "scenes":
                    // A non-array value rejects the whole profile, while an unreadable element is
                    // only dropped with a warning.
                    result.Scenes = ReadItems<StudioScene>(prop.Value, options, "scene", warn); hasScenes = true; break;
                case "overlays":
                    result.Overlays = ReadItems<Overlay>(prop.Value, options, "overlay", warn); hasOverlays = true; break;
                case "settings":
                    result.Settings = ProfileSettings.FromElement(prop.Value, warn); break;
                case "autoLevels":
                    // A malformed value falls back to defaults with a warning; a JSON null
                    // deserialises to null and falls back silently.
                    result.AutoLevels = ReadOrDefault<AutoLevels>(prop.Value, options, "autoLevels", warn)
                        ?? new AutoLevels(); break;
                case "ptzConfigs":
                    // A non-object value is ignored without a warning, leaving the map empty.
                    if (prop.Value.ValueKind != JsonValueKind.Object) break;
                    foreach (var pair in prop.Value.EnumerateObject())
                        result.PtzConfigs[pair.Name] = pair.Value.Clone();
                    break;
                // A null or non-array value leaves ActionSchedule null, so the key is dropped on
                // the next save.
                case "actionSchedule":
                    // Opaque JSON value, may be null: passed through as-is, never interpreted here.
                    if (prop.Value.ValueKind != JsonValueKind.Array) break;
                    result.ActionSchedule = prop.Value.EnumerateArray().Select(e => e.Clone()).ToList();
                    break;
                // Every other key is stored by name; a repeated one keeps its last value, and all
                // are written back after the known keys.
                default:
                    (result.UnknownKeys ??= new Dictionary<string, JsonElement>())[prop.Name] = prop.Value.Clone();
                    break;
            }
        }

        // Checked after the loop, so key order in the file does not matter; a repeated required
        // key counts once.
        if (!(hasId && hasName && hasCreatedAt && hasModifiedAt && hasScenes && hasOverlays))
            throw new JsonException("Profile is missing a required key (id, name, createdAt, modifiedAt, scenes, overlays)");
        return result;
    }

    /// <summary>Reads an array enumerable-wise, dropping any element that fails to decode and reporting the index.</summary>
    private static List<T> ReadItems<T>(JsonElement array, JsonSerializerOptions o, string what, Action<string> warn)
    {
        var list = new List<T>();
        if (array.ValueKind != JsonValueKind.Array)
            throw new JsonException(what + "s must be an array");
        int index = 0;
        foreach (var element in array.EnumerateArray())
        {
            try
            {
                var model = element.Deserialize<T>(o);
                // A JSON null element deserialises to null and is skipped without a warning.
                if (model is not null) list.Add(model);
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
            {
                warn($"Dropped {what} #{index} that could not be read: {e.Message}");
            }
            // The index advances for every element, dropped or not, so a warning names the
            // element's position in the file's array.
            index++;
        }
        return list;
    }

    private static T? ReadOrDefault<T>(JsonElement e, JsonSerializerOptions o, string key, Action<string> warn) where T : class
    {
        try
        {
            // Exception types other than these two propagate to the caller.
            return e.Deserialize<T>(o);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            warn($"Profile key '{key}' could not be read ({ex.Message}); using defaults.");
            return null;
        }
    }
}

/// <summary>
/// Writes a <see cref="Profile"/> with the known keys first in document order and any captured unknown
/// keys appended verbatim.
/// </summary>
public sealed class ProfileJsonConverter : JsonConverter<Profile>
{
    public override Profile Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        // No warn callback is passed, so elements dropped on this path go unreported.
        return Profile.FromElement(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, Profile v, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // This sequence is the envelope order; FromElement accepts the keys in any order.
        writer.WritePropertyName("id"); JsonSerializer.Serialize(writer, v.Id, options);
        writer.WriteString("name", v.Name);
        writer.WritePropertyName("createdAt"); JsonSerializer.Serialize(writer, v.CreatedAt, options);
        writer.WritePropertyName("modifiedAt"); JsonSerializer.Serialize(writer, v.ModifiedAt, options);
        writer.WritePropertyName("scenes"); JsonSerializer.Serialize(writer, v.Scenes, options);
        writer.WritePropertyName("overlays"); JsonSerializer.Serialize(writer, v.Overlays, options);
        writer.WritePropertyName("settings"); JsonSerializer.Serialize(writer, v.Settings, options);
        writer.WritePropertyName("autoLevels"); JsonSerializer.Serialize(writer, v.AutoLevels, options);
        writer.WritePropertyName("ptzConfigs"); JsonSerializer.Serialize(writer, v.PtzConfigs, options);
        // A null schedule is omitted; an empty one is written as an empty array.
        if (v.ActionSchedule is not null)
        {
            writer.WritePropertyName("actionSchedule");
            JsonSerializer.Serialize(writer, v.ActionSchedule, options);
        }
        // Written raw after the known keys; a key captured by FromElement never repeats a known
        // name, since those names go to their own cases.
        if (v.UnknownKeys is not null)
            foreach (var (key, value) in v.UnknownKeys)
            {
                writer.WritePropertyName(key);
                value.WriteTo(writer);
            }
        writer.WriteEndObject();
    }
}
