using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// Where a movement goes, because an endpoint is two things and the type names which.
/// Written as <c>{"preset":{"_0":1}}</c> for a saved position and <c>{"free":{}}</c> otherwise.
/// </summary>
[JsonConverter(typeof(MovementEndpointConverter))]
public readonly record struct MovementEndpoint(bool IsFree, int Slot)
{
    /// <summary>
    /// The slot is not range-checked.
    /// </summary>
    public static MovementEndpoint Preset(int slot) => new(false, slot);

    /// <summary>
    /// Slot is 0 and ignored, because IsFree decides. Note that default(MovementEndpoint) is not
    /// Free: it equals Preset(0).
    /// </summary>
    public static MovementEndpoint Free => new(true, 0);
}

public sealed class MovementEndpointConverter : JsonConverter<MovementEndpoint>
{
    public override MovementEndpoint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Reads the whole value as a node. Arrays, strings and numbers throw.
        var o = JsonNode.Parse(ref reader) as JsonObject
            ?? throw new JsonException("endpoint must be an object");
        // Preset is checked first, so an object holding both keys reads as a preset. A missing or
        // non-int "_0" falls through to the free check.
        if (o["preset"] is JsonObject preset && preset["_0"] is JsonValue v && v.TryGetValue<int>(out var slot))
            return MovementEndpoint.Preset(slot);
        // The free object's contents are ignored.
        if (o["free"] is JsonObject)
            return MovementEndpoint.Free;
        throw new JsonException("unknown endpoint");
    }

    public override void Write(Utf8JsonWriter writer, MovementEndpoint value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        if (value.IsFree)
        {
            writer.WritePropertyName("free");
            writer.WriteStartObject();
            writer.WriteEndObject();
        }
        else
        {
            writer.WritePropertyName("preset");
            writer.WriteStartObject();
            // The key must match the "_0" that Read looks for.
            writer.WriteNumber("_0", value.Slot);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }
}

/// <summary>
/// A movement's optional start and end endpoints. Unset endpoints are left out when written.
/// </summary>
public sealed record CameraMovementEndpoints
{
    /// <summary>
    /// Where the move begins, or null when it has no start of its own.
    /// </summary>
    [JsonPropertyName("start")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MovementEndpoint? Start { get; init; }

    /// <summary>
    /// Where the move ends, or null when it has no end of its own.
    /// </summary>
    [JsonPropertyName("end")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MovementEndpoint? End { get; init; }
}
