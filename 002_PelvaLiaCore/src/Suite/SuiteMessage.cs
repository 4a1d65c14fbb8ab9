namespace PelvaLia.Core.Suite;

using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

/// <summary>Mesh wire message — JSON with type, flat string payload and
/// timestamp (Apple reference-date seconds, so the Swift side reads it as a
/// plain Date)</summary>
public sealed record SuiteMessage(string Type, IReadOnlyDictionary<string, string> Payload, double Timestamp)
{
    /// <summary>What <see cref="Create"/> puts in <see cref="Timestamp"/> —
    /// seconds since 2001-01-01Z, Apple's reference-date encoding, which
    /// Swift's <c>JSONEncoder</c> reads as a plain <c>Date</c></summary>
    public static double NowTimestamp() => (DateTime.UtcNow - Reference).TotalSeconds;
    /// <summary>
    /// For example, 2001-01-01T00:01:00Z encodes as 60.
    /// </summary>
    private static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Shared by every message created without a payload. It is exposed only through the read-only
    /// interface.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();

    /// <summary>The common construction: payload defaults to empty and the
    /// timestamp to now — `Create("presentState")` is the typical call</summary>
    public static SuiteMessage Create(string type, IReadOnlyDictionary<string, string>? payload = null)
        => new(type, payload ?? Empty, NowTimestamp());

    public string? Get(string key) => Payload.GetValueOrDefault(key);

    public byte[] ToJsonBytes()
    {
        using var ms = new MemoryStream();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream.
        // Otherwise the bytes would be incomplete.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("type", Type);
            w.WriteStartObject("payload");
            foreach (var (k, v) in Payload) { w.WriteString(k, v); }
            w.WriteEndObject();
            w.WriteNumber("timestamp", Timestamp);
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>Null on malformed JSON, like the reference decoder</summary>
    public static SuiteMessage? Parse(ReadOnlySpan<byte> json)
    {
        try
        {
            // JsonDocument can't hold on to a span, so the bytes are copied first.
            using var doc = JsonDocument.Parse(json.ToArray());
            var root = doc.RootElement;
            // A non-object root or a missing or non-string type yields null. A missing payload
            // yields an empty one.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("type", out var typeEl) ||
                typeEl.ValueKind != JsonValueKind.String) { return null; }

            var payload = new Dictionary<string, string>();
            if (root.TryGetProperty("payload", out var payloadEl) && payloadEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in payloadEl.EnumerateObject())
                {
                    // Non-string payload values (bools, numbers) are rare in the
                    // mesh; stringify them as their raw JSON text
                    payload[p.Name] = p.Value.ValueKind == JsonValueKind.String
                        ? p.Value.GetString()!
                        : p.Value.GetRawText();
                }
            }

            // A missing or non-numeric timestamp reads as 0 and the message is still accepted.
            var ts = root.TryGetProperty("timestamp", out var tsEl) && tsEl.ValueKind == JsonValueKind.Number
                ? tsEl.GetDouble() : 0;
            return new SuiteMessage(typeEl.GetString()!, payload, ts);
        }
        catch (JsonException) { return null; }
    }
}
