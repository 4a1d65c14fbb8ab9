using System.Text.Json.Nodes;

namespace PelvaLia.Core.Producers;

/// <summary>
/// Typed accessors over <see cref="JsonObject"/> that treat an absent value, or one of the wrong
/// shape, as missing instead of throwing.
/// </summary>
public static class Jn
{
    /// <summary>
    /// An empty string reads as missing, the same as an absent or non-string value.
    /// </summary>
    public static string? Str(this JsonObject o, string key)
        => ((o?[key] as JsonValue)?.TryGetValue<string>(out var s) == true && s.Length > 0) ? s : null;

    /// <summary>false when absent / null / neither a boolean nor a non-zero number.</summary>
    public static bool Bool(this JsonObject o, string key)
    {
        var v = o?[key] as JsonValue;
        if (v is null) return false;
        // A string such as "true" is neither a boolean nor a number here, so it reads as false.
        return v.TryGetValue<bool>(out var b) ? b : v.TryGetValue<double>(out var d) && d != 0;
    }

    /// <summary>Distinguishes real numbers from values a producer happened to serialise as strings.</summary>
    public static double? Num(this JsonObject o, string key)
    {
        var v = o?[key] as JsonValue;
        // Checking the kind first keeps a numeric string like "3" out, so only a JSON number
        // reaches the conversions.
        if (v is null || v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;
        return v.TryGetValue<double>(out var d) ? d
            : v.TryGetValue<long>(out var l) ? l
            : v.TryGetValue<int>(out var i) ? i
            : v.TryGetValue<float>(out var f) ? f
            : v.TryGetValue<decimal>(out var m) ? (double)m
            : null;
    }

    public static JsonObject? Obj(this JsonObject o, string key) => o?[key] as JsonObject;

    /// <summary>An absent or malformed list reads as none.</summary>
    public static IEnumerable<JsonObject> Objs(this JsonObject o, string key)
        => o?[key] is JsonArray a ? a.OfType<JsonObject>() : [];

    /// <summary>The non-empty plain strings inside an array.</summary>
    public static IEnumerable<string> Strs(this JsonObject o, string key)
        => o?[key] is JsonArray a ? a.Select(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true && s.Length > 0 ? s : null).OfType<string>() : [];

    public static JsonObject? Parse(ReadOnlySpan<byte> utf8)
    {
        // A valid document whose root is not an object also yields null. Only parse failures are
        // caught.
        try { return JsonNode.Parse(utf8) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
