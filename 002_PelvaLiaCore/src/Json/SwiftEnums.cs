using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Json;

/// <summary>The raw string an enum member is stored under, where it differs from its camel-cased name.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class SwiftRawAttribute(string raw) : Attribute
{
    public string Raw { get; } = raw;
}

/// <summary>
/// Raw strings of enum members, as a Swift String-backed enum stores them: the member's
/// <see cref="SwiftRawAttribute"/>, else its name with the first letter lower-cased.
/// </summary>
public static class SwiftEnumRaw
{
    private sealed class Table
    {
        public readonly Dictionary<long, string> ToRaw = new();
        public readonly Dictionary<string, long> FromRaw = new(StringComparer.Ordinal);
    }

    private static readonly ConcurrentDictionary<Type, Table> Tables = new();

    private static Table For(Type type) => Tables.GetOrAdd(type, t =>
    {
        var table = new Table();
        // Declaration order: where two names share a value, the first declared is the one written.
        foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static).OrderBy(f => f.MetadataToken))
        {
            var value = Convert.ToInt64(f.GetRawConstantValue());
            var raw = f.GetCustomAttribute<SwiftRawAttribute>()?.Raw
                      ?? char.ToLowerInvariant(f.Name[0]) + f.Name[1..];
            table.ToRaw.TryAdd(value, raw);
            table.FromRaw.TryAdd(raw, value);
        }
        return table;
    });

    public static string Raw<T>(T value) where T : struct, Enum => Raw(typeof(T), value);

    public static string Raw(Type type, object value)
    {
        var n = Convert.ToInt64(value);
        return For(type).ToRaw.TryGetValue(n, out var raw) ? raw : n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static bool TryParse<T>(string? raw, out T value) where T : struct, Enum
    {
        if (raw != null && For(typeof(T)).FromRaw.TryGetValue(raw, out var n))
        {
            value = (T)Enum.ToObject(typeof(T), n);
            return true;
        }
        value = default;
        return false;
    }
}

/// <summary>Reads and writes an enum as its raw string (<see cref="SwiftEnumRaw"/>); an unknown string is an error.</summary>
public sealed class SwiftEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public static bool TryFromRaw(string? raw, out T value) => SwiftEnumRaw.TryParse(raw, out value);

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var raw = reader.GetString();
            return TryFromRaw(raw, out var v) ? v : throw new JsonException($"Unknown {typeof(T).Name} '{raw}'");
        }
        // A number is read as the member's value, as older files may hold.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var n))
            return (T)Enum.ToObject(typeof(T), n);
        throw new JsonException($"Expected a string for {typeof(T).Name}");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(SwiftEnumRaw.Raw(value));
}

/// <summary>Applies <see cref="SwiftEnumConverter{T}"/> to every enum.</summary>
public sealed class SwiftEnumConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter?)Activator.CreateInstance(typeof(SwiftEnumConverter<>).MakeGenericType(typeToConvert));
}
