/*
 * Converts a camera-positioned stage zone to and from JSON, with the nested zone as the only
 * required member. Read buffers the whole value into a JsonDocument and copies each recognised
 * member whose JSON kind matches, leaving the rest at the new object's defaults. Write always
 * emits id, zone and recallSpeed, and emits the other members only when they hold a set or
 * non-default value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// JSON codec for a positioned stage zone. Lenient on optional members (id, presetSlot, recallSpeed, name, aliases, isPrivacyZone, readRegionOverlayId, digitalWindow); a missing zone is an error.
/// </summary>
public sealed class PtzPositionedStageZoneConverter : JsonConverter<PtzPositionedStageZone>
{
    /// <summary>Reads a zone; unparsable or wrongly typed optional members keep their defaults, and digitalWindow is carried as a raw element.</summary>
    public override PtzPositionedStageZone Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Parsing the whole value moves the reader past it, as a converter must, and lets members
        // be looked up in any order.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        var zone = new PtzPositionedStageZone();

        if (root.TryGetProperty("id", out var idEl) && Guid.TryParse(idEl.GetString(), out var id))
            zone.Id = id;

        // Only a missing zone fails; a JSON null zone becomes an empty StageZone.
        if (!root.TryGetProperty("zone", out var zoneEl))
            throw new JsonException("stage zone needs a zone");
        zone.Zone = zoneEl.Deserialize<StageZone>(options) ?? new StageZone();

        if (root.TryGetProperty("presetSlot", out var presetEl) && presetEl.ValueKind == JsonValueKind.Number)
            zone.PresetSlot = presetEl.GetInt32();
        if (root.TryGetProperty("recallSpeed", out var recallEl) && recallEl.ValueKind == JsonValueKind.Number)
            zone.RecallSpeed = recallEl.GetSingle();
        if (root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
            zone.Name = nameEl.GetString();

        // Non-string entries are dropped, so ["A", 3, null] yields ["A"].
        if (root.TryGetProperty("aliases", out var aliasesEl) && aliasesEl.ValueKind == JsonValueKind.Array)
            zone.Aliases = aliasesEl.EnumerateArray()
                .Where(static a => a.ValueKind is JsonValueKind.String)
                .Select(static a => a.GetString()!)
                .ToList();

        if (root.TryGetProperty("isPrivacyZone", out var privEl) && privEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
            zone.IsPrivacyZone = privEl.GetBoolean();

        if (root.TryGetProperty("readRegionOverlayId", out var rroEl) && Guid.TryParse(rroEl.GetString(), out var rro))
            zone.ReadRegionOverlayId = rro;

        if (root.TryGetProperty("digitalWindow", out var dwEl) && dwEl.ValueKind is JsonValueKind.Object)
            zone.DigitalWindow = dwEl.Clone();
        return zone;
    }

    /// <summary>Writes a zone; ids are upper-case, optional members only when set.</summary>
    public override void Write(Utf8JsonWriter writer, PtzPositionedStageZone v, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Ids are written as upper-case hyphenated GUIDs, e.g.
        // 3F2504E0-4F89-11D3-9A0C-0305E82C3301, which Guid.TryParse accepts on read.
        writer.WriteString("id", v.Id.ToString("D").ToUpperInvariant());
        writer.WritePropertyName("zone");
        JsonSerializer.Serialize(writer, v.Zone, options);
        if (v.PresetSlot is { } d) writer.WriteNumber("presetSlot", d);
        // recallSpeed is written even when it holds its default, unlike the other optional
        // members.
        writer.WriteNumber("recallSpeed", v.RecallSpeed);
        if (v.Name is not null) writer.WriteString("name", v.Name);
        if (v.Aliases.Count > 0)
        {
            writer.WriteStartArray("aliases");
            foreach (var a in v.Aliases) writer.WriteStringValue(a);
            writer.WriteEndArray();
        }
        // A false flag is omitted and reads back as whatever the property defaults to.
        if (v.IsPrivacyZone) writer.WriteBoolean("isPrivacyZone", true);
        if (v.ReadRegionOverlayId is { } r) writer.WriteString("readRegionOverlayId", r.ToString("D").ToUpperInvariant());
        // The stored element is written back as is, so its contents pass through without being
        // interpreted.
        if (v.DigitalWindow is { } dw) { writer.WritePropertyName("digitalWindow"); dw.WriteTo(writer); }
        writer.WriteEndObject();
    }
}
