using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>Field-by-field deserialization that mirrors Swift's TolerantJSONDecoder / SwiftJSON.decode:
/// a bad value anywhere keeps its initializer default (lenient per-field coercion), unknown JSON
/// properties hop through an open extension bag and re-emit verbatim on save, and a result
/// document that clearly isn't ours decodes to defaults rather than throwing.</summary>
public static class TolerantJson
{
    /// <summary>
    /// Every read and write here shares these options. ReadValue copies them before adding a
    /// converter, so nothing here changes them in place.
    /// </summary>
    public static readonly JsonSerializerOptions Options = SwiftJson.Create(SwiftDateStyle.ReferenceSeconds, false);

    /// <summary>
    /// This is a reflection cache keyed by type. The lock in PropsOf lets concurrent reads share
    /// it.
    /// </summary>
    private static readonly Dictionary<Type, PropertyInfo[]> Props = new();

    private static PropertyInfo[] PropsOf(Type t)
    {
        lock (Props)
        {
            if (!Props.TryGetValue(t, out var values))
            {
                // Only readable, settable, non-indexed properties that are neither ignored nor the
                // extension bag take part. Their keys are also the "known" names the extension
                // pass excludes.
                Props[t] = values = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(x => x.CanRead && x.CanWrite
                        && x.GetIndexParameters().Length == 0
                        && x.GetCustomAttribute<JsonIgnoreAttribute>() == null
                        && x.GetCustomAttribute<JsonExtensionDataAttribute>() == null)
                    .ToArray();
            }
            return values;
        }
    }

    /// <summary>
    /// An explicit JsonPropertyName wins. Otherwise the name is camelCased, e.g. "RoundCount"
    /// becomes "roundCount".
    /// </summary>
    public static string Key(PropertyInfo p)
        => p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
           ?? JsonNamingPolicy.CamelCase.ConvertName(p.Name);

    public static T Read<T>(JsonElement? e) where T : class, new()
        => (T)Read(typeof(T), e);

    /// <summary>Deserialize arbitrary object <paramref name="type"/> field-by-field; a value that
    /// doesn't convert keeps its initializer default (lenient per-field coercion).</summary>
    public static object Read(Type type, JsonElement? e)
    {
        // The type needs a public parameterless constructor. A missing or non-object element
        // returns this default instance unchanged.
        var obj = Activator.CreateInstance(type)!;
        if (e.HasValue && e.Value.ValueKind == JsonValueKind.Object)
        {
            var root = e.Value;
            foreach (var p in PropsOf(type))
            {
                // An absent key keeps the initializer default.
                if (!root.TryGetProperty(Key(p), out var val)) continue;
                if (val.ValueKind == JsonValueKind.Null)
                {
                    // A null only clears properties that can hold one; value types keep their default.
                    if (Nullable.GetUnderlyingType(p.PropertyType) != null || !p.PropertyType.IsValueType)
                        TrySet(p, obj, null);
                    continue;
                }
                // Only these conversion exceptions are swallowed; any other exception aborts the
                // whole read.
                try { TrySet(p, obj, ReadValue(p.PropertyType, val, p)); }
                catch (Exception x) when (x is JsonException or InvalidOperationException
                    or FormatException or OverflowException or ArgumentException)
                { /* leave initializer default */ }
            }
            // This runs after every known field is set and receives the raw element, so the fix-up
            // can see both.
            if (obj is ITolerantFixup fix) fix.AfterRead(root);

            // Swift's flat JSONExtension: any unknown properties hop through the open bag and come
            // back on save.
            foreach (var p in type.GetProperties().Where(x => x.GetCustomAttribute<JsonExtensionDataAttribute>() != null))
            {
                // Clone detaches the stored values from the document that owns root. The bag is
                // set only when something is left over.
                var known = PropsOf(type).Select(Key).ToHashSet();
                var extra = root.EnumerateObject().Where(x => !known.Contains(x.Name))
                    .ToDictionary(x => x.Name, x => x.Value.Clone());
                if (extra.Count > 0) p.SetValue(obj, extra);
            }
        }
        return obj;
    }

    private static void TrySet(PropertyInfo p, object obj, object? value) => p.SetValue(obj, value);

    private static object? ReadValue(Type t, JsonElement v, PropertyInfo? p = null)
    {
        // A per-property [JsonConverter] must fire even for element types that are ITolerant.
        if (p?.GetCustomAttribute<JsonConverterAttribute>() is { ConverterType: { } conv })
        {
            // The copy keeps the attribute's converter, inserted first so it wins, out of the
            // shared Options.
            var o = new JsonSerializerOptions(Options);
            o.Converters.Insert(0, (JsonConverter)Activator.CreateInstance(conv)!);
            return JsonSerializer.Deserialize(v, t, o);
        }
        // Nested object implementing ITolerant (Swift's `... = .init()` rule)
        if (typeof(ITolerant).IsAssignableFrom(t))
        {
            // A wrong kind throws so the caller's catch keeps the whole property's default.
            if (v.ValueKind != JsonValueKind.Object) throw new JsonException("object expected");
            return Read(t, v);
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)
            && typeof(ITolerant).IsAssignableFrom(t.GetGenericArguments()[0]))
        {
            if (v.ValueKind != JsonValueKind.Array) throw new JsonException("array expected");
            var list = (IList)Activator.CreateInstance(t)!;
            // Elements are read without a PropertyInfo, so per-property converters don't apply.
            // One bad element fails the whole list, and the property keeps its default.
            foreach (var x in v.EnumerateArray()) list.Add(ReadValue(t.GetGenericArguments()[0], x));
            return list;
        }
        return JsonSerializer.Deserialize(v, t, Options);
    }

    public static JsonElement ToJson(object value)
        => JsonSerializer.SerializeToElement(value, value.GetType(), Options);

    /// <summary>
    /// When lo &gt; hi the result is always hi.
    /// </summary>
    public static double Clamp(double v, double lo, double hi) => Math.Min(Math.Max(v, lo), hi);
    public static int Clamp(int v, int lo, int hi) => Math.Min(Math.Max(v, lo), hi);
}

/// <summary>Display titles for round pages and per-sport competition places.</summary>
public static class TournamentView
{
    /// <summary>
    /// page is zero-based. For example, pages 4 with page 2 gives "Quarter 3", and pages 3 with
    /// page 0 gives "Part 1 of 3".
    /// </summary>
    public static string PageName(int page, int pages) => pages == 1
        ? L10n.Get("Whole round")
        : (pages == 2 ? (page == 0 ? L10n.Get("Top half") : L10n.Get("Bottom half"))
           : (pages == 4 ? L10n.Get("Quarter %lld", (long)(page + 1)) : L10n.Get("Part %lld of %lld", (long)(page + 1), (long)pages)));

    /// <summary>Strips, mats or rings - per-sport terminology shared by every surface.</summary>
    public static string PlacesTitle(SportKind sport) => sport switch
    {
        SportKind.Fencing => L10n.Get("Strips"),
        SportKind.Wrestling => L10n.Get("Mats"),
        _ => L10n.Get("Rings"),
    };
}
