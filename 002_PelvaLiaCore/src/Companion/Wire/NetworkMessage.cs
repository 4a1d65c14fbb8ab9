using System.Text.Json;

namespace PelvaLia.Core.Companion.Wire;

/// <summary>One companion-link message: JSON with <c>type</c>, the sender's <c>id</c>, a flat
/// string <c>payload</c> and a <c>timestamp</c> in Apple reference-date seconds. One message is
/// one frame of the length-prefixed framer.</summary>
public sealed record NetworkMessage(string Type, Guid Id, IReadOnlyDictionary<string, string> Payload, double Timestamp)
{
    /// <summary>The keep-alive type: answered and counted, never handed to the dispatcher.</summary>
    public const string HeartbeatType = "companionHeartbeat";

    private static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();

    /// <summary>A payload value, or null when the key is absent.</summary>
    public string? this[string key] => Payload.GetValueOrDefault(key);

    /// <summary>A message stamped now; a null payload is empty.</summary>
    public static NetworkMessage Create(string type, Guid id, IReadOnlyDictionary<string, string>? payload) =>
        new(type, id, payload ?? Empty, (DateTime.UtcNow - Reference).TotalSeconds);

    /// <summary>Seconds since 2001-01-01Z: how the Swift side encodes a <c>Date</c>.</summary>
    public static double ToReferenceSeconds(DateTime date) =>
        ((date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime()) - Reference).TotalSeconds;

    /// <summary>The message as UTF-8 JSON, the body of one frame.</summary>
    public byte[] Encode()
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("type", Type);
            w.WriteString("id", Id.ToString().ToUpperInvariant());
            w.WriteStartObject("payload");
            foreach (var (k, v) in Payload) w.WriteString(k, v);
            w.WriteEndObject();
            w.WriteNumber("timestamp", Timestamp);
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>True when the frame is a heartbeat, so it can be answered without a full decode.</summary>
    public static bool IsHeartbeat(ReadOnlySpan<byte> frame)
    {
        // A heartbeat is tiny; anything large is not one, and skipping the parse keeps video-rate
        // traffic cheap.
        if (frame.Length > 512 || frame.IndexOf("companionHeartbeat"u8) < 0) return false;
        try
        {
            var reader = new Utf8JsonReader(frame);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return false;
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                if (reader.ValueTextEquals("type"u8))
                    return reader.Read() && reader.TokenType == JsonTokenType.String && reader.ValueTextEquals(HeartbeatType);
                reader.Skip();
            }
        }
        catch (JsonException) { }
        return false;
    }

    /// <summary>Decodes one frame. False on malformed JSON, a missing type, or (unless
    /// <paramref name="stringifyValues"/>) a payload value that is not a string; with it, numbers
    /// and booleans are kept as their raw JSON text.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> frame, out NetworkMessage? message, bool stringifyValues = false)
    {
        message = null;
        try
        {
            using var doc = JsonDocument.Parse(frame.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String
                || typeEl.GetString() is not { Length: > 0 } type)
                return false;
            var id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                && Guid.TryParse(idEl.GetString(), out var g) ? g : Guid.Empty;
            var payload = new Dictionary<string, string>();
            if (root.TryGetProperty("payload", out var payloadEl))
            {
                if (payloadEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in payloadEl.EnumerateObject())
                    {
                        if (p.Value.ValueKind == JsonValueKind.String) payload[p.Name] = p.Value.GetString()!;
                        else if (p.Value.ValueKind == JsonValueKind.Null) continue;
                        else if (stringifyValues) payload[p.Name] = p.Value.GetRawText();
                        else return false;
                    }
                }
                else if (payloadEl.ValueKind != JsonValueKind.Null) return false;
            }
            var ts = root.TryGetProperty("timestamp", out var tsEl) && tsEl.ValueKind == JsonValueKind.Number
                ? tsEl.GetDouble() : 0;
            message = new NetworkMessage(type, id, payload, ts);
            return true;
        }
        catch (JsonException) { return false; }
    }
}
