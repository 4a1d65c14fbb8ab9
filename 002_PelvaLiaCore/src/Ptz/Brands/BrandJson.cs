/*
 * Writes a JsonNode tree out as compact UTF-8 by walking it recursively with a Utf8JsonWriter,
 * optionally sorting object keys, and reads loosely typed values out of parsed nodes. Compact owns
 * the stream and writer, and CompactString only decodes its bytes. The readers return null or
 * false, without throwing, on a missing, mistyped or unparseable value.
 */
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz.Brands;

// Compact JSON serialization and lenient value readers shared by the brand clients.
internal static class BrandJson
{
    // Compact JSON; `sortKeys` sorts object keys ordinally.
    public static byte[] Compact(JsonNode node, bool sortKeys)
    {
        // Relaxed escaping, no pretty-printing.
        var options = new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false
        };
        using var stream = new MemoryStream();
        // The writer sits in its own block so that disposing it flushes its buffered output into
        // the stream before ToArray reads it.
        using (var writer = new Utf8JsonWriter(stream, options))
            Write(writer, node, sortKeys);
        return stream.ToArray();
    }

    public static string CompactString(JsonNode node, bool sortKeys)
        => Encoding.UTF8.GetString(Compact(node, sortKeys));

    private static void Write(Utf8JsonWriter w, JsonNode node, bool sortKeys)
    {
        switch (node)
        {
            case JsonObject obj:
                w.WriteStartObject();
                IEnumerable<KeyValuePair<string, JsonNode?>> props = obj;
                // Ordinal order puts uppercase before lowercase, e.g. "Zoom" before "iris".
                if (sortKeys)
                    props = props.OrderBy(p => p.Key, StringComparer.Ordinal);
                foreach (var (key, value) in props)
                {
                    w.WritePropertyName(key);
                    // A null property value goes through the null case, so it is written as null
                    // rather than skipped.
                    Write(w, value!, sortKeys);
                }
                w.WriteEndObject();
                break;
            case JsonArray arr:
                w.WriteStartArray();
                foreach (var item in arr) Write(w, item!, sortKeys);
                w.WriteEndArray();
                break;
            case null:
                // A JSON null value is a null node.
                w.WriteNullValue();
                break;
            default:
                node.WriteTo(w); // scalar subtree: the node's own natural form
                break;
        }
    }

    public static JsonObject? ParseObject(byte[] data)
    {
        // Invalid JSON, an array or scalar root, or a literal null all give null.
        try { return JsonNode.Parse(data) as JsonObject; }
        catch (JsonException) { return null; }
    }

    // JSON number or numeric string -> Int; an out-of-range number wraps.
    public static int? AsInt(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        switch (value.GetValueKind())
        {
            case JsonValueKind.Number:
                // Long values wrap on the cast, e.g. 4294967297 -> 1.
                if (value.TryGetValue(out long i64)) return (int)i64;
                return value.TryGetValue(out double d) ? (int)d : null; // 1.9 -> 1
            case JsonValueKind.String:
                // Unlike BirdDogCamera.Int, strings are not trimmed and must be plain integers, so
                // " 5" and "5.0" give null; booleans give null too.
                return int.TryParse(value.GetValue<string>(),
                    NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int s) ? s : null;
            default:
                return null;
        }
    }

    public static string? AsString(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        // Numbers are not converted: a JSON 5 gives null.
        return value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;
    }

    /// <summary>
    /// True only for the true and false literals; the string "true" does not count.
    /// </summary>
    public static bool IsBool(JsonNode? node)
        => node is JsonValue value &&
           value.GetValueKind() is JsonValueKind.True or JsonValueKind.False;
}
