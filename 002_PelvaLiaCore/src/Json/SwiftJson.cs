using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.Json;

/// <summary>Shared serializer options matching Swift's JSONEncoder setup at each call site (Models.swift).</summary>
public static class SwiftJson
{
    /// <summary>
    /// Builds the serializer options. Reference-seconds dates use the reference-date converter;
    /// every other style uses the ISO-8601 converter.
    /// </summary>
    public static JsonSerializerOptions Create(SwiftDateStyle dates, bool indented = true)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = indented,
            NewLine = "\n",
            IndentSize = 2,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            NumberHandling = JsonNumberHandling.Strict,
        };
        options.Converters.Add(new SwiftGuidConverter());
        options.Converters.Add(new PointDConverter());
        options.Converters.Add(new SizeDConverter());
        options.Converters.Add(new RectDConverter());
        options.Converters.Add(new SwiftEnumConverterFactory());
        options.Converters.Add(new UuidKeyedDictionaryConverterFactory());
        // Settings use reference seconds and profiles use ISO-8601. One options instance can't
        // read both formats.
        if (dates == SwiftDateStyle.ReferenceSeconds)
            options.Converters.Add(new SwiftReferenceDateConverter());
        else
            options.Converters.Add(new SwiftIso8601DateConverter());
        return options;
    }

    /// <summary>Recursively sorts every object's keys ordinally, mirroring Swift's outputFormatting = .sortedKeys.</summary>
    public static JsonNode? SortKeys(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Take a snapshot before Clear. Clear detaches the child nodes, so they can be
                // added again. A node that still has a parent cannot be added elsewhere.
                var pairs = obj
                    .OrderBy(p => p.Key, StringComparer.Ordinal)
                    .ToList();
                obj.Clear();
                foreach (var (key, value) in pairs)
                    obj.Add(key, SortKeys(value));
                return obj;
            case JsonArray arr:
                // Element order is kept. Only the keys of nested objects get sorted.
                var items = arr.ToList();
                arr.Clear();
                foreach (var item in items)
                    arr.Add(SortKeys(item));
                return arr;
            default:
                return node;
        }
    }

    /// <summary>
    /// Recursive semantic JSON comparison -- object keys ignored for order (matched by name), arrays
    /// compared positionally, numbers within Max(1, |a|) * tolerance (default 1e-6; the caller may
    /// pass a tighter value), booleans and strings exactly, nulls equal only to null.
    /// </summary>
    public static bool SemanticallyEqual(JsonElement a, JsonElement b, double tolerance = 1e-6)
    {
        // Tolerance is relative to a's magnitude, with a floor of 1. For a=1000 and tolerance
        // 1e-6, up to 0.001 of difference is equal. For a=0.5 the limit stays 1e-6. The check uses
        // only a's magnitude, so swapping the arguments can change the result near the limit.
        if (a.ValueKind == JsonValueKind.Number && b.ValueKind == JsonValueKind.Number)
            return Math.Abs(a.GetDouble() - b.GetDouble()) <= tolerance * Math.Max(1.0, Math.Abs(a.GetDouble()));
        if (a.ValueKind != b.ValueKind)
            return a.ValueKind is JsonValueKind.True or JsonValueKind.False
                && b.ValueKind is JsonValueKind.True or JsonValueKind.False
                && a.GetBoolean() == b.GetBoolean();
        // ToDictionary throws if an object repeats a property name, so duplicate keys raise an
        // exception rather than compare.
        return a.ValueKind switch
        {
            JsonValueKind.Object =>
                a.EnumerateObject().ToDictionary(p => p.Name, p => p.Value) is var da
                && b.EnumerateObject().ToDictionary(p => p.Name, p => p.Value) is var db
                && da.Count == db.Count
                && da.All(p => db.TryGetValue(p.Key, out var bv) && SemanticallyEqual(p.Value, bv, tolerance)),
            JsonValueKind.Array =>
                a.EnumerateArray().ToList() is var la
                && b.EnumerateArray().ToList() is var lb
                && la.Count == lb.Count
                && la.Zip(lb).All(t => SemanticallyEqual(t.First, t.Second, tolerance)),
            JsonValueKind.String => a.GetString() == b.GetString(),
            _ => true, // null, true, false: the kinds already match
        };
    }

    /// <summary>
    /// These instances are shared. Once used for serialization they are locked, so add no
    /// converters to them afterwards.
    /// </summary>
    public static JsonSerializerOptions SettingsOptions { get; } = Create(SwiftDateStyle.ReferenceSeconds);
    public static JsonSerializerOptions ProfileOptions { get; } = Create(SwiftDateStyle.Iso8601);
}

/// <summary>
/// Durable enum extension point: a recognized enum still decodes through the normal strict
/// converter, but an unrecognized one (forward-written by a newer app version, or hand-edited)
/// is substituted with <see cref="Fallback"/> instead of failing the whole document.
/// </summary>
public class SwiftLenientEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    protected virtual T Fallback => default;
    private readonly SwiftEnumConverter<T> _strict = new();

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Unknown strings go straight to Fallback without raising an exception. Other tokens still
        // go to the strict converter, and its JsonException also yields Fallback.
        if (reader.TokenType == JsonTokenType.String
            && !SwiftEnumConverter<T>.TryFromRaw(reader.GetString(), out _))
            return Fallback;
        try { return _strict.Read(ref reader, typeToConvert, options); }
        catch (JsonException) { return Fallback; }
    }

    /// <summary>
    /// Writing uses the decoded value, so an unrecognized raw value is saved back as Fallback's raw
    /// value.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => _strict.Write(writer, value, options);
}
