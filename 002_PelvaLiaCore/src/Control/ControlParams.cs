using System.Text.Json.Nodes;

namespace PelvaLia.Core.Control;

/// <summary>
/// Params readers shaped to the wire: a numeric field that came out an integral double still reads;
/// a bool where a number was asked for reads as absent.
/// </summary>
internal static class ControlParams
{
    public static bool Has(this JsonObject p, string key) => p.ContainsKey(key);

    public static string? Str(this JsonObject p, params string[] keys)
    {
        foreach (var k in keys)
        {
            // Keys are aliases tried in order. A key holding a non-string falls through to the
            // next alias rather than ending the search.
            if (p.TryGetPropertyValue(k, out var v) && v is JsonValue jv && jv.TryGetValue<string>(out var s)) return s;
        }
        return null;
    }

    public static double? Dbl(this JsonObject p, params string[] keys)
    {
        foreach (var k in keys)
        {
            // A bool, a string such as "2", or JSON null fails here and reads as absent.
            if (p.TryGetPropertyValue(k, out var v) && v is JsonValue jv && jv.TryGetValue<double>(out var d)) return d;
        }
        return null;
    }

    public static int? Int(this JsonObject p, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (p.TryGetPropertyValue(k, out var v) && v is JsonValue jv)
            {
                // The integer path runs first so large integral values stay exact. The range check
                // keeps the cast from overflowing.
                if (jv.TryGetValue<long>(out var l) && l is >= int.MinValue and <= int.MaxValue) return (int)l;
                // JSON numbers are doubles: 2.0 reads as 2.
                if (jv.TryGetValue<double>(out var d) && d == Math.Floor(d) && Math.Abs(d) < 2147483647) return (int)d;
            }
        }
        return null;
    }

    /// <summary>Strict bool: a JSON number 1 doesn't read.</summary>
    public static bool? Bool(this JsonObject p, params string[] keys)
    {
        foreach (var k in keys)
        {
            // Only JSON true or false reads. The string "true" does not.
            if (p.TryGetPropertyValue(k, out var v) && v is JsonValue jv && jv.TryGetValue<bool>(out var b)) return b;
        }
        return null;
    }

    /// <summary>
    /// A JSON array of strings. Null means "wrong type"; a present <c>[]</c> is an empty list,
    /// a non-string element fails the whole list.
    /// </summary>
    public static IReadOnlyList<string>? StrList(this JsonObject p, string key)
    {
        // An absent key and a non-array value both give null.
        if (!p.TryGetPropertyValue(key, out var v) || v is not JsonArray a) return null;
        var list = new List<string>();
        foreach (var item in a)
        {
            // A JSON null element is not a JsonValue, so it fails the whole list.
            if (item is JsonValue jv && jv.TryGetValue<string>(out var s)) list.Add(s);
            else return null;
        }
        return list;
    }
}
