using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Ptz;

/// The settings file's own spelling of an enum: the case name with its first
/// letter lower-cased ("tolerant", "onVersionChange", "blocked").
public sealed class CamelEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    /// <summary>
    /// Two members with the same value give the same name, and ToDictionary then throws when the
    /// type is first used.
    /// </summary>
    private static readonly Dictionary<string, T> ByName =
        Enum.GetValues<T>().ToDictionary(Name, v => v);

    public static string Name(T value)
    {
        var s = value.ToString();
        // OnVersionChange becomes onVersionChange; only the first letter changes.
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null becomes "", which matches no name and so throws. Matching is case-sensitive.
        var s = reader.GetString() ?? "";
        return ByName.TryGetValue(s, out var v) ? v : throw new JsonException($"Unknown {typeof(T).Name} '{s}'");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(Name(value));
}

/// Dates are stored as bare numbers. Each number counts the seconds since the
/// Swift reference date, 2001-01-01 UTC.
public sealed class SwiftReferenceDateConverter : JsonConverter<DateTimeOffset>
{
    private static readonly DateTimeOffset Reference = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Fractions are kept and negatives reach dates before 2001, so 86400 reads as 2001-01-02 UTC.
    /// </summary>
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Reference.AddSeconds(reader.GetDouble());
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteNumberValue((value - Reference).TotalSeconds);
}

/// Reads and writes a PtzProtocol as its raw value.
public sealed class PtzProtocolConverter : JsonConverter<PtzProtocol>
{
    public override PtzProtocol Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        PtzProtocolInfo.FromRawValue(reader.GetString());
    public override void Write(Utf8JsonWriter writer, PtzProtocol value, JsonSerializerOptions options) =>
        writer.WriteStringValue(PtzProtocolInfo.RawValue(value));
}
