/*
 * Converts a dictionary to and from JSON as one flat array that alternates keys and values, so
 * keys need not become property names. Read also accepts an object whose property names hold the
 * keys. Keys and values in both directions go through the caller's serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>Writes a dictionary with non-string keys as a flat array [key, value, key, value, ...];
/// reads that flat array or an object whose property names are the keys.</summary>
public sealed class FlatPairDictionaryConverter<TKey, TValue>: JsonConverter<Dictionary<TKey, TValue>> where TKey: notnull
{
    public override Dictionary<TKey, TValue> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var d = new Dictionary<TKey, TValue>();
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // The name is wrapped in quotes so that it deserializes as a JSON string token.
                var k = JsonSerializer.Deserialize<TKey>("\"" + p.Name + "\"", options)!;
                // A repeated key overwrites the earlier entry instead of throwing.
                d[k] = p.Value.Deserialize<TValue>(options)!;
            }
            return d;
        }

        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("flat key/value array expected");
        using var doc2 = JsonDocument.ParseValue(ref reader);
        var flat = doc2.RootElement.EnumerateArray().ToList();
        // For example, [1,"a",2] has three elements, so its last key has no value.
        if (flat.Count % 2 != 0) throw new JsonException("odd flat array");
        // Each step reads key flat[i] and value flat[i+1], so [1,"a",2,"b"] gives 1→"a" and 2→"b".
        for (var i = 0; i < flat.Count; i += 2)
            d[flat[i].Deserialize<TKey>(options)!] = flat[i + 1].Deserialize<TValue>(options)!;
        return d;
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<TKey, TValue> value, JsonSerializerOptions options)
    {
        // An empty dictionary writes [], which Read turns back into an empty dictionary.
        writer.WriteStartArray();
        foreach (var (k, v) in value)
        {
            JsonSerializer.Serialize(writer, k, options);
            JsonSerializer.Serialize(writer, v, options);
        }
        writer.WriteEndArray();
    }
}
