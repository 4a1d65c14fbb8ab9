using System.Text.Json;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Swift's Codable form of an enum case with associated values: an object with one key, the
/// case name, holding an object of positional values <c>_0</c>, <c>_1</c>…
/// (<c>{"camera":{"_0":"…"}}</c>); a case with none holds an empty object (<c>{"anyReady":{}}</c>).
/// A bare string is read as a case with no values.
/// </summary>
public static class SwiftEnumPayload
{
    /// <summary>The case name and its values object (undefined when there is none).</summary>
    public static (string Name, JsonElement Payload) Parse(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.String) return (root.GetString() ?? "", default);
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("An enum case is an object or a string.");
        foreach (var p in root.EnumerateObject()) return (p.Name, p.Value.Clone());
        throw new JsonException("An enum case object names no case.");
    }

    /// <summary>The value at a position, read with the caller's options.</summary>
    public static T? Payload<T>(JsonElement payload, JsonSerializerOptions options, int index)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("_" + index, out var v))
            throw new JsonException($"The enum case has no value _{index}.");
        return v.Deserialize<T>(options);
    }

    public static void Write(Utf8JsonWriter writer, string name, JsonSerializerOptions options, params object[] values)
    {
        writer.WriteStartObject();
        writer.WritePropertyName(name);
        writer.WriteStartObject();
        for (int i = 0; i < values.Length; i++)
        {
            writer.WritePropertyName("_" + i);
            JsonSerializer.Serialize(writer, values[i], values[i].GetType(), options);
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }
}
