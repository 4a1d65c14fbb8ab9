/*
 * Converts a deck of per-variant grids to and from one fixed JSON text. The writer emits variant
 * keys in ordinal order and every member in a fixed order, and the reader rebuilds variants from
 * that shape, returning null on malformed input. Equality compares the encoded text, so two decks
 * are equal only when they encode identically, including the order of buttons within each variant.
 * A preset pairs a whole deck with an id, a name and a modification time.
 */
using System.Text.Json;

namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// The deck: one grid per matrix variant. Portable — it names tasks by kind and id, never control
/// ids or coordinates.
/// </summary>
public sealed record CommandDeckModel
{
    /// <summary>Schema version; breaking changes bump it.</summary>
    public int Version { get; init; } = 1;

    /// <summary>Variant id (<see cref="CommandDeckVariants.VariantId"/>) → variant.</summary>
    public IReadOnlyDictionary<string, DeckVariant> Variants { get; init; }
        = new Dictionary<string, DeckVariant>();

    /// <summary>Whether two decks serialise to the same JSON.</summary>
    public bool DeepEquals(CommandDeckModel? other) =>
        other is not null
        && Version == other.Version
        && Json.Encode(this) == Json.Encode(other);

    /// <summary>Serialises to the frozen JSON shape (sorted variant keys, fixed member order).</summary>
    public string ToJson() => Json.Encode(this);

    /// <summary>Parses the frozen JSON shape; null if unreadable.</summary>
    public static CommandDeckModel? FromJson(string? json)
    {
        // Null or empty input returns null without parsing.
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var variants = new Dictionary<string, DeckVariant>();
            // A missing "variants" key yields a deck with no variants rather than a failure; a
            // missing "version" likewise falls back to 1.
            if (root.TryGetProperty("variants", out var vs))
            {
                foreach (var item in vs.EnumerateObject())
                {
                    // "buttons" and "columns" are required per variant, and GetProperty throws
                    // KeyNotFoundException when either is absent, which the catch below turns into
                    // null; "customized" is optional and defaults to false.
                    var buttons = item.Value.GetProperty("buttons").EnumerateArray()
                        .Select(ReadButton).ToList();
                    variants[item.Name] = new DeckVariant(
                        item.Value.GetProperty("columns").GetInt32(),
                        buttons,
                        item.Value.TryGetProperty("customized", out var c) && c.GetBoolean());
                }
            }
            return new CommandDeckModel
            {
                Version = root.TryGetProperty("version", out var v) ? v.GetInt32() : 1,
                Variants = variants,
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException)
        {
            // Only these exception types are swallowed. For example, a "columns" given as a string
            // makes GetInt32 throw InvalidOperationException and ends here, while any other
            // exception type propagates to the caller.
            return null;
        }
    }

    private static DeckButton ReadButton(JsonElement e)
    {
        // A member counts only when it is present with a string value; any other kind, JSON null
        // included, reads as null, so Id and Kind fall back to the empty string.
        string? S(string n) => e.TryGetProperty(n, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return new DeckButton
        {
            Id = S("id") ?? "",
            Kind = S("kind") ?? "",
            Target = S("target"),
            Label = S("label"),
            Color = S("color"),
            Icon = S("icon"),
            Preview = e.TryGetProperty("preview", out var pv)
                && (pv.ValueKind == JsonValueKind.True || pv.ValueKind == JsonValueKind.False)
                ? pv.GetBoolean() : null,
            X = e.GetProperty("x").GetInt32(),
            Y = e.GetProperty("y").GetInt32(),
            W = e.GetProperty("w").GetInt32(),
            H = e.GetProperty("h").GetInt32(),
        };
    }

    private static class Json
    {
        public static string Encode(CommandDeckModel deck)
        {
            using var ms = new MemoryStream();
            // The inner using block disposes the writer, flushing its buffered bytes, before the
            // stream is read; reading inside the block could return truncated output.
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteStartObject("variants");
                // Ordinal key order makes the output independent of the dictionary's enumeration
                // order, which DeepEquals relies on.
                foreach (var (key, variant) in deck.Variants.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    w.WriteStartObject(key);
                    w.WriteStartArray("buttons");
                    foreach (var b in variant.Buttons)
                        WriteButton(w, b);
                    w.WriteEndArray();
                    w.WriteNumber("columns", variant.Columns);
                    w.WriteBoolean("customized", variant.Customized);
                    w.WriteEndObject();
                }
                w.WriteEndObject();
                // "version" follows "variants" so the top-level keys are also in ordinal order,
                // like the button keys.
                w.WriteNumber("version", deck.Version);
                w.WriteEndObject();
            }
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        // Keys in ordinal order; absent string members omitted, preview omitted when absent.
        private static void WriteButton(Utf8JsonWriter w, DeckButton b)
        {
            w.WriteStartObject();
            if (b.Color is not null) w.WriteString("color", b.Color);
            w.WriteNumber("h", b.H);
            if (b.Icon is not null) w.WriteString("icon", b.Icon);
            w.WriteString("id", b.Id);
            w.WriteString("kind", b.Kind);
            if (b.Label is not null) w.WriteString("label", b.Label);
            // Preview is written only when set, so a round trip keeps null distinct from false.
            if (b.Preview is { } p) w.WriteBoolean("preview", p);
            if (b.Target is not null) w.WriteString("target", b.Target);
            w.WriteNumber("w", b.W);
            w.WriteNumber("x", b.X);
            w.WriteNumber("y", b.Y);
            w.WriteEndObject();
        }
    }
}

/// <summary>One preset: a named full deck.</summary>
public sealed record CommandDeckPreset(
    Guid Id,
    string Name,
    CommandDeckModel Deck,
    DateTimeOffset ModifiedAt);
