/*
 * Reads and writes System.Text.Json values in the shapes Swift gives them. UUIDs are upper-case
 * text, dates are whole-second UTC text, and points, sizes and rectangles are nested number
 * arrays. Guid-keyed dictionaries become one flat key/value array. The geometry converters share
 * JsonPairs, which starts on an opening bracket and stops on its closing one, the position every
 * JsonConverter must end at. The dictionary converter passes each value back to JsonSerializer
 * with the same options, so the other converters also apply inside those values.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Json;

/// <summary>How dates are stored: seconds since 2001-01-01 UTC (settings), or ISO-8601 text (profiles).</summary>
public enum SwiftDateStyle
{
    ReferenceSeconds,
    Iso8601,
}

/// <summary>A Guid as upper-case "8-4-4-4-12" text, as Swift writes a UUID.</summary>
public sealed class SwiftGuidConverter : JsonConverter<Guid>
{
    /// <summary>
    /// Guid.TryParse accepts any letter case and the other standard layouts, so lower-case text
    /// also reads. A JSON null gives a null string, which fails the parse and raises JsonException.
    /// </summary>
    public override Guid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => Guid.TryParse(reader.GetString(), out var g) ? g : throw new JsonException("Invalid UUID");

    /// <summary>
    /// Format "D" produces lower-case hex with hyphens; upper-casing it makes each Guid always
    /// write the same text.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("D").ToUpperInvariant());

    /// <summary>
    /// The property-name forms let a Guid key an object-shaped dictionary, using the same parse and
    /// the same upper-case text as values.
    /// </summary>
    public override Guid ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => Read(ref reader, typeToConvert, options);

    public override void WriteAsPropertyName(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options)
        => writer.WritePropertyName(value.ToString("D").ToUpperInvariant());
}

/// <summary>Dates as ISO-8601 UTC text without fractions ("2024-05-01T12:00:00Z"); DateTime and DateTimeOffset.</summary>
public sealed class SwiftIso8601DateConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert == typeof(DateTime) || typeToConvert == typeof(DateTimeOffset);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => typeToConvert == typeof(DateTime) ? new DateTimeIso() : new DateTimeOffsetIso();

    /// <summary>
    /// The quoted Z follows whole seconds, so a value must be in UTC before it is formatted, and
    /// any fraction is dropped: 12:00:00.750 is written as 12:00:00Z.
    /// </summary>
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// AssumeUniversal reads text without an offset as UTC. AdjustToUniversal converts an offset to
    /// UTC, so 14:00:00+02:00 reads as 12:00:00. Fractions are accepted here even though the
    /// writers never produce them.
    /// </summary>
    private static DateTimeOffset Parse(ref Utf8JsonReader reader)
        => DateTimeOffset.TryParse(reader.GetString(), CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d : throw new JsonException("Invalid ISO-8601 date");

    private sealed class DateTimeIso : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => Parse(ref reader).UtcDateTime;
        /// <summary>
        /// ToUniversalTime shifts a Local or Unspecified DateTime by the machine's offset; only
        /// Kind Utc is written unchanged.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture));
    }

    private sealed class DateTimeOffsetIso : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => Parse(ref reader);
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.UtcDateTime.ToString(Format, CultureInfo.InvariantCulture));
    }
}

/// <summary>Reads the numbers of a JSON array of exactly <c>count</c> numbers.</summary>
internal static class JsonPairs
{
    /// <summary>
    /// Exactly two elements are allowed: a third element makes the EndArray check fail.
    /// </summary>
    public static (double, double) ReadPair(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("Expected [a, b]");
        reader.Read(); var a = reader.GetDouble();
        reader.Read(); var b = reader.GetDouble();
        reader.Read();
        if (reader.TokenType != JsonTokenType.EndArray) throw new JsonException("Expected [a, b]");
        return (a, b);
    }

    public static void WritePair(Utf8JsonWriter writer, double a, double b)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(a);
        writer.WriteNumberValue(b);
        writer.WriteEndArray();
    }
}

/// <summary>A point as [x, y], the form Swift gives a CGPoint.</summary>
public sealed class PointDConverter : JsonConverter<PointD>
{
    public override PointD Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    { var (x, y) = JsonPairs.ReadPair(ref reader); return new PointD(x, y); }
    public override void Write(Utf8JsonWriter writer, PointD value, JsonSerializerOptions options)
        => JsonPairs.WritePair(writer, value.X, value.Y);
}

/// <summary>A size as [width, height], the form Swift gives a CGSize.</summary>
public sealed class SizeDConverter : JsonConverter<SizeD>
{
    public override SizeD Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    { var (w, h) = JsonPairs.ReadPair(ref reader); return new SizeD(w, h); }
    public override void Write(Utf8JsonWriter writer, SizeD value, JsonSerializerOptions options)
        => JsonPairs.WritePair(writer, value.Width, value.Height);
}

/// <summary>A rectangle as [[x, y], [width, height]], the form Swift gives a CGRect.</summary>
public sealed class RectDConverter : JsonConverter<RectD>
{
    /// <summary>
    /// Each ReadPair starts on an inner "[" and ends on its "]", so one Read moves to the next pair
    /// and the last Read must land on the outer "]". For example, [[10, 20], [300, 40]] gives a
    /// rectangle at (10, 20) that is 300 wide and 40 high.
    /// </summary>
    public override RectD Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("Expected [[x, y], [w, h]]");
        reader.Read(); var (x, y) = JsonPairs.ReadPair(ref reader);
        reader.Read(); var (w, h) = JsonPairs.ReadPair(ref reader);
        reader.Read();
        if (reader.TokenType != JsonTokenType.EndArray) throw new JsonException("Expected [[x, y], [w, h]]");
        return new RectD(x, y, w, h);
    }

    public override void Write(Utf8JsonWriter writer, RectD value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        JsonPairs.WritePair(writer, value.X, value.Y);
        JsonPairs.WritePair(writer, value.Width, value.Height);
        writer.WriteEndArray();
    }
}

/// <summary>
/// Dictionaries keyed by Guid in Swift's form for non-string keys: one flat array of
/// key, value, key, value. An object keyed by UUID text is read too.
/// </summary>
public sealed class UuidKeyedDictionaryConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType
        && typeToConvert.GetGenericTypeDefinition() == typeof(Dictionary<,>)
        && typeToConvert.GetGenericArguments()[0] == typeof(Guid);

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter?)Activator.CreateInstance(
            typeof(Converter<>).MakeGenericType(typeToConvert.GetGenericArguments()[1]));

    private sealed class Converter<TValue> : JsonConverter<Dictionary<Guid, TValue>>
    {
        /// <summary>
        /// Both shapes are read: an object whose property names are UUID text, and the flat array
        /// that Write produces. A repeated key overwrites the earlier entry rather than throwing.
        /// </summary>
        public override Dictionary<Guid, TValue> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var result = new Dictionary<Guid, TValue>();
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    var key = Guid.TryParse(reader.GetString(), out var g) ? g : throw new JsonException("Invalid UUID key");
                    reader.Read();
                    // Deserialize consumes one whole value, nested content included, and leaves
                    // the reader on that value's last token, so the loop's Read moves on to the
                    // next key.
                    result[key] = JsonSerializer.Deserialize<TValue>(ref reader, options)!;
                }
                return result;
            }
            if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("Expected a keyed array");
            // In the array form the elements alternate key string then value, so ["K1", 5, "K2",
            // 7] gives two entries.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                var key = Guid.TryParse(reader.GetString(), out var g) ? g : throw new JsonException("Invalid UUID key");
                reader.Read();
                result[key] = JsonSerializer.Deserialize<TValue>(ref reader, options)!;
            }
            return result;
        }

        /// <summary>
        /// Entries follow the dictionary's enumeration order, each written as key text followed by
        /// its value, which is the flat array Read accepts.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Dictionary<Guid, TValue> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var (key, item) in value)
            {
                writer.WriteStringValue(key.ToString("D").ToUpperInvariant());
                JsonSerializer.Serialize(writer, item, options);
            }
            writer.WriteEndArray();
        }
    }
}
