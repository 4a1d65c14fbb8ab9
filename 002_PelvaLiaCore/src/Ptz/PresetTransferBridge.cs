using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// The producer/consumer convention for the shared preset exchange
/// (<see cref="PresetTransfer"/>): how a typed preset becomes an opaque payload and
/// back.
///
/// In the payload, compact canonical key-sorted JSON under the single key "json", with
/// one sibling key "encoding" = "json.v1". Those two constants change ONLY together
/// with a new encoding identifier — that is the compatibility contract a foreign build
/// recognises.
///
/// The source identifier is a deterministic v5-style id derived from a key, so it is
/// stable, including for an item built in code rather than decoded.
/// </summary>
public static class PresetTransferBridge
{
    public const string EncodingV1 = "json.v1";
    public const string PayloadKey = "json";
    public const string EncodingKey = "encoding";

    /// <summary>A payload this build cannot act on safely; messages shown in the UI read cleanly.</summary>
    public sealed class BridgeException : Exception
    {
        public BridgeException(string message) : base(message) { }
    }

    /// <summary>Pack a typed item as a preset under the given kind, id and name.</summary>
    public static PresetTransfer.Preset Pack<T>(T value, string kind, Guid id, string name)
    {
        // A null value serializes to no node; it is rejected so no preset is packed without
        // contents.
        JsonNode node = JsonSerializer.SerializeToNode(value)
            ?? throw new BridgeException("A preset in the file has no contents.");
        return new PresetTransfer.Preset(id, kind, name,
            new Dictionary<string, string> { [PayloadKey] = Compact(node), [EncodingKey] = EncodingV1 });
    }

    /// <summary>
    /// Decode the inner typed item, or throw <see cref="BridgeException"/> — which a caller
    /// SKIPS per-preset rather than failing the whole import, so one newer preset on
    /// another build never blocks the rest.
    /// </summary>
    public static T Unpack<T>(PresetTransfer.Preset preset)
    {
        // A payload without an encoding key is read as json.v1; any other encoding is refused.
        string encoding = preset.Payload.GetValueOrDefault(EncodingKey) ?? EncodingV1;
        if (encoding != EncodingV1)
            throw new BridgeException("A preset in the file is packed in a way this build does not read (" + encoding + ").");
        if (!preset.Payload.TryGetValue(PayloadKey, out string? json))
            throw new BridgeException("A preset in the file has no contents.");
        try
        {
            // JSON that is just null deserializes to null and counts as no contents; that
            // BridgeException is not a JsonException, so it leaves unchanged.
            return JsonSerializer.Deserialize<T>(json) ?? throw new BridgeException("A preset in the file has no contents.");
        }
        catch (JsonException ex)
        {
            // Wrapped so a caller's single catch also skips presets with malformed JSON.
            throw new BridgeException(ex.Message);
        }
    }

    /// <summary>The preset re-packed under a new exchange id, with the inner item made to carry it.</summary>
    public static PresetTransfer.Preset Reidentified(PresetTransfer.Preset preset, Guid newId)
    {
        // Only an object can carry the id field, so arrays and bare values are rejected.
        if (!preset.Payload.TryGetValue(PayloadKey, out string? json)
            || JsonNode.Parse(json) is not JsonObject obj)
            throw new BridgeException("A preset in the file has no contents.");
        // Keeps the inner id in step with the exchange id, in upper case.
        obj["id"] = newId.ToString().ToUpperInvariant();
        // A copy, so the source preset's payload is untouched and its encoding key carries over.
        var payload = new Dictionary<string, string>(preset.Payload) { [PayloadKey] = Compact(obj) };
        return preset with { Id = newId, Payload = payload };
    }

    // ----------------------------------------------------------- id derivation

    /// <summary>
    /// The shared deterministic identifier for a key: the same key yields the same id
    /// on every build.
    /// </summary>
    public static Guid StableId(string key)
    {
        // First 16 bytes of SHA-256 over the UTF-8 key, with version and variant bits then forced.
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(key))[..16];
        h[6] = (byte)((h[6] & 0x0F) | 0x50); // v5
        h[8] = (byte)((h[8] & 0x3F) | 0x80); // RFC 4122
        // Big-endian keeps bytes in text order, so the third group always starts with 5 and the
        // fourth with 8, 9, a or b.
        return new Guid(h, bigEndian: true);
    }

    // -------------------------------------------------------------- serialization

    /// <summary>Canonical bytes: lexicographically sorted keys, compact, deterministic.</summary>
    public static string Compact(JsonNode node) => Write(Sort(node), indented: false);

    public static string Pretty(JsonNode node) => Write(Sort(node), indented: true);

    private static string Write(JsonNode node, bool indented)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = indented,
            NewLine = "\n",
            // LF everywhere, relaxed so paths and names are not escaped away.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        })) node.WriteTo(writer);
        // Read only after the writer's block closes, so its output has been flushed into the
        // stream.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Ordinal order is culture-independent. Leaves are cloned because a node with a parent cannot
    /// join another, and array order is kept.
    /// </summary>
    private static JsonNode Sort(JsonNode node) => node switch
    {
        JsonObject obj => new JsonObject(obj
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value is null ? null : Sort(kv.Value)))),
        JsonArray arr => new JsonArray(arr.Select(n => n is null ? null : Sort(n)).ToArray()),
        _ => node.DeepClone(),
    };
}
