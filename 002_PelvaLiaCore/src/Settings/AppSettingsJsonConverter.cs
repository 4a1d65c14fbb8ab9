using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Settings;

/// <summary>
/// Converter for <see cref="AppSettings"/>. Reading parses the whole value and hands it to
/// <see cref="AppSettings.FromElement"/>; writing is delegated to the settings object itself.
/// </summary>
public sealed class AppSettingsJsonConverter : JsonConverter<AppSettings>
{
    /// <summary>
    /// Receives warnings about bad setting values instead of failing the read. The default
    /// (<c>null</c>) keeps Core free of any logging dependency; the host assigns its logger.
    /// </summary>
    public static Action<string>? Warn { get; set; }

    public override AppSettings Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes exactly one JSON value and leaves the reader past it, as a converter
        // must. The document is disposed on return, so FromElement must not keep elements from it.
        using var document = JsonDocument.ParseValue(ref reader);
        return AppSettings.FromElement(document.RootElement, Warn);
    }

    public override void Write(
        Utf8JsonWriter writer,
        AppSettings value,
        JsonSerializerOptions options)
    {
        value.Write(writer, options);
    }
}
