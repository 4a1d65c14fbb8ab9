/*
 * Converts a guest stage section between the scene document's JSON and GuestStageSection, with
 * Read and Write as the only public entry points. Read starts from a freshly constructed section
 * and options and overwrites a field only when its key is present with the expected JSON kind, so
 * missing or mistyped keys keep their constructor defaults. Write always emits the required fields
 * and adds optional keys only when their values are non-null, which is the shape Read expects
 * back. Enum cases travel as case names camelCased by Camel and matched back by Enum, and GUIDs as
 * uppercase hyphenated strings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Guests;

/// <summary>
/// Reads and writes a guest stage section inside the scene document, by hand: camelCase keys,
/// enum cases as camelCase strings, colours as red, green, blue and alpha numbers.
/// </summary>
public static class GuestStageJson
{
    /// <summary>
    /// Lowercases only the first character, so OrbitStage becomes orbitStage; Write uses it for
    /// every enum value and Enum&lt;T&gt; uses it to match them back.
    /// </summary>
    private static string Camel(string s) => char.ToLowerInvariant(s[0]) + s[1..];

    // ---- reading -----------------------------------------------------------------------------------

    public static GuestStageSection? Read(JsonElement? element)
    {
        // A null element, or one that is an array, string, number or any other non-object, yields
        // null rather than a default section.
        if (element is not { ValueKind: JsonValueKind.Object } e) return null;

        var s = new GuestStageSection();
        if (e.TryGetProperty("isEnabled", out var en) && en.ValueKind is JsonValueKind.True or JsonValueKind.False)
            s.IsEnabled = en.GetBoolean();
        // Entries that are not strings or do not parse as GUIDs are dropped without error, and
        // valid ones are appended in document order.
        if (e.TryGetProperty("slotIds", out var ids) && ids.ValueKind == JsonValueKind.Array)
            foreach (var id in ids.EnumerateArray())
                if (id.ValueKind == JsonValueKind.String && Guid.TryParse(id.GetString(), out var g))
                    s.SlotIds.Add(g);
        if (e.TryGetProperty("anchorSlotId", out var anchor) && anchor.ValueKind == JsonValueKind.String &&
            Guid.TryParse(anchor.GetString(), out var a))
            s.AnchorSlotId = a;

        if (e.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Object)
            s.Options = ReadOptions(options);
        // Unlike the other keys this one is assigned whenever it is present, so a malformed
        // rectangle sets FrameFraction to null instead of keeping the default.
        if (e.TryGetProperty("frameFraction", out var frame))
            s.FrameFraction = ReadRect(frame);
        if (e.TryGetProperty("zIndex", out var z) && z.TryGetInt32(out var zi)) s.ZIndex = zi;
        if (e.TryGetProperty("showsNameLabels", out var names) &&
            names.ValueKind is JsonValueKind.True or JsonValueKind.False)
            s.ShowsNameLabels = names.GetBoolean();
        return s;
    }

    // ---- writing -----------------------------------------------------------------------------------

    public static JsonElement Write(GuestStageSection s)
    {
        // GUIDs are written in the hyphenated D format and uppercased; Guid.TryParse in Read
        // accepts either case.
        var o = new JsonObject
        {
            ["isEnabled"] = s.IsEnabled,
            ["slotIds"] = new JsonArray(s.SlotIds.Select(i => (JsonNode)JsonValue.Create(i.ToString("D").ToUpperInvariant())!).ToArray()),
            ["options"] = WriteOptions(s.Options),
            ["zIndex"] = s.ZIndex,
            ["showsNameLabels"] = s.ShowsNameLabels,
        };
        // Null anchor and frame values are left out rather than written as JSON null, and Read
        // leaves absent keys at the section defaults.
        if (s.AnchorSlotId is { } a) o["anchorSlotId"] = a.ToString("D").ToUpperInvariant();
        // The rectangle is nested as [[x, y], [width, height]], the layout ReadRect checks for.
        if (s.FrameFraction is { } r)
            o["frameFraction"] = new JsonArray(new JsonArray((JsonNode)r.X, r.Y), new JsonArray((JsonNode)r.Width, r.Height));
        // Turns the mutable node tree into a JsonElement for the caller to embed in the scene
        // document.
        return JsonSerializer.SerializeToElement(o);
    }

    private static RectD? ReadRect(JsonElement e)
    {
        // Anything other than exactly two inner arrays of exactly two items returns null; for
        // example [[0.1, 0.2], [0.5, 0.5]] reads as x 0.1, y 0.2, width 0.5, height 0.5.
        if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() != 2) return null;
        var origin = e[0]; var size = e[1];
        if (origin.ValueKind != JsonValueKind.Array || size.ValueKind != JsonValueKind.Array ||
            origin.GetArrayLength() != 2 || size.GetArrayLength() != 2) return null;
        return new RectD(origin[0].GetDouble(), origin[1].GetDouble(), size[0].GetDouble(), size[1].GetDouble());
    }

    // A case name that has changed since the document was written reads back as null rather
    // than throwing.
    private static T? Enum<T>(JsonElement o, string name) where T : struct, Enum
    {
        if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        var text = v.GetString()!;
        // Matching is an ordinal string comparison, so a value stored with different casing, such
        // as OrbitStage instead of orbitStage, also reads as null.
        foreach (var c in System.Enum.GetValues<T>())
            if (Camel(c.ToString()) == text) return c;
        return null;
    }

    /// <summary>
    /// Returns null for absent keys and for non-number values such as numeric strings, leaving each
    /// caller to choose its own fallback with ??.
    /// </summary>
    private static double? Num(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    private static GuestBorderColour Colour(JsonElement o, string name, GuestBorderColour fallback)
    {
        // A missing or non-object key returns fallback whole; inside an object each missing
        // channel falls back to the same channel of fallback, except alpha, which falls back to 1.
        if (!o.TryGetProperty(name, out var c) || c.ValueKind != JsonValueKind.Object) return fallback;
        return new GuestBorderColour(
            Num(c, "red") ?? fallback.Red, Num(c, "green") ?? fallback.Green,
            Num(c, "blue") ?? fallback.Blue, Num(c, "alpha") ?? 1);
    }

    private static GuestStageOptions ReadOptions(JsonElement o)
    {
        var v = new GuestStageOptions();
        // Template stays at its default when the key is absent or names no current case, whereas
        // the three overrides below are assigned directly and become null in those cases.
        if (Enum<GuestStageTemplate>(o, "template") is { } t) v.Template = t;
        v.FeaturedShapeOverride = Enum<GuestTileShape>(o, "featuredShapeOverride");
        v.WaitingShapeOverride = Enum<GuestTileShape>(o, "waitingShapeOverride");
        v.WaitingEdgeOverride = Enum<GuestStageEdge>(o, "waitingEdgeOverride");
        if (o.TryGetProperty("featuredCountOverride", out var fc) && fc.TryGetInt32(out var fco))
            v.FeaturedCountOverride = fco;
        if (o.TryGetProperty("background", out var bg) && bg.ValueKind == JsonValueKind.Object)
            v.Background = ReadBackground(bg);

        if (o.TryGetProperty("border", out var b) && b.ValueKind == JsonValueKind.Object)
        {
            // Each border field falls back to the value it already holds, so a partial border
            // object changes only the keys it contains.
            var d = v.Border;
            d.Speaking = Colour(b, "speaking", d.Speaking);
            d.CoSpeaking = Colour(b, "coSpeaking", d.CoSpeaking);
            d.Waiting = Colour(b, "waiting", d.Waiting);
            d.Overflow = Colour(b, "overflow", d.Overflow);
            d.FeaturedWidthFraction = Num(b, "featuredWidthFraction") ?? d.FeaturedWidthFraction;
            d.WaitingWidthFraction = Num(b, "waitingWidthFraction") ?? d.WaitingWidthFraction;
            d.Animation = Enum<GuestBorderAnimation>(b, "animation") ?? d.Animation;
            d.AnimationCycleSeconds = Num(b, "animationCycleSeconds") ?? d.AnimationCycleSeconds;
        }

        // These plain numbers follow the same rule: an absent or non-number key keeps the current
        // value.
        v.MarginFraction = Num(o, "marginFraction") ?? v.MarginFraction;
        v.GutterFraction = Num(o, "gutterFraction") ?? v.GutterFraction;
        v.MinimumTileHeightFraction = Num(o, "minimumTileHeightFraction") ?? v.MinimumTileHeightFraction;
        if (o.TryGetProperty("maximumWaitingShown", out var mw) && mw.TryGetInt32(out var mwi))
            v.MaximumWaitingShown = mwi;
        v.WaitingRelativeHeight = Num(o, "waitingRelativeHeight") ?? v.WaitingRelativeHeight;
        v.SpeakerHoldSeconds = Num(o, "speakerHoldSeconds") ?? v.SpeakerHoldSeconds;
        if (o.TryGetProperty("waitsForSpeakerToFinishSetting", out var w) &&
            w.ValueKind is JsonValueKind.True or JsonValueKind.False)
            v.WaitsForSpeakerToFinishSetting = w.GetBoolean();
        // Assigned directly, so an absent or non-number value reads as null rather than keeping a
        // default.
        v.SpeechStartSustainSetting = Num(o, "speechStartSustainSetting");
        return v;
    }

    private static GuestStageBackground ReadBackground(JsonElement bg)
    {
        // Keys are tried in the order colour, image, video, so an object holding several is read
        // by the first found; colour channels default to 0 and carry no alpha.
        if (bg.TryGetProperty("colour", out var c) && c.ValueKind == JsonValueKind.Object)
            return new GuestStageBackground(GuestBackgroundKind.Colour,
                Num(c, "red") ?? 0, Num(c, "green") ?? 0, Num(c, "blue") ?? 0, null);

        // The media GUID comes from the _0 key of the image or video object; if that does not
        // parse, the next kind is tried, and failing all, the background reads as transparent.
        foreach (var (name, kind) in new[] { ("image", GuestBackgroundKind.Image), ("video", GuestBackgroundKind.Video) })
            if (bg.TryGetProperty(name, out var media) && media.ValueKind == JsonValueKind.Object &&
                media.TryGetProperty("_0", out var id) && Guid.TryParse(id.GetString(), out var g))
                return new GuestStageBackground(kind, 0, 0, 0, g);

        return GuestStageBackground.Transparent;
    }

    /// <summary>
    /// Unlike background colours, border colours always include alpha.
    /// </summary>
    private static JsonObject Col(GuestBorderColour c) => new()
    {
        ["red"] = c.Red, ["green"] = c.Green, ["blue"] = c.Blue, ["alpha"] = c.Alpha,
    };

    private static JsonObject WriteOptions(GuestStageOptions o)
    {
        var b = o.Border;
        // Template, background, border and the five plain numbers are always written, so Read
        // finds them after any round trip.
        var r = new JsonObject
        {
            ["template"] = Camel(o.Template.ToString()),
            ["background"] = WriteBackground(o.Background),
            ["border"] = new JsonObject
            {
                ["speaking"] = Col(b.Speaking),
                ["coSpeaking"] = Col(b.CoSpeaking),
                ["waiting"] = Col(b.Waiting),
                ["overflow"] = Col(b.Overflow),
                ["featuredWidthFraction"] = b.FeaturedWidthFraction,
                ["waitingWidthFraction"] = b.WaitingWidthFraction,
                ["animation"] = Camel(b.Animation.ToString()),
                ["animationCycleSeconds"] = b.AnimationCycleSeconds,
            },
            ["marginFraction"] = o.MarginFraction,
            ["gutterFraction"] = o.GutterFraction,
            ["minimumTileHeightFraction"] = o.MinimumTileHeightFraction,
            ["waitingRelativeHeight"] = o.WaitingRelativeHeight,
            ["speakerHoldSeconds"] = o.SpeakerHoldSeconds,
        };
        // Null overrides and settings are left out; on reading, an absent key gives null for the
        // three overrides and the sustain setting, and leaves the other three at their defaults.
        if (o.FeaturedShapeOverride is { } fs) r["featuredShapeOverride"] = Camel(fs.ToString());
        if (o.WaitingShapeOverride is { } ws) r["waitingShapeOverride"] = Camel(ws.ToString());
        if (o.WaitingEdgeOverride is { } we) r["waitingEdgeOverride"] = Camel(we.ToString());
        if (o.FeaturedCountOverride is { } fc) r["featuredCountOverride"] = fc;
        if (o.MaximumWaitingShown is { } mw) r["maximumWaitingShown"] = mw;
        if (o.WaitsForSpeakerToFinishSetting is { } w) r["waitsForSpeakerToFinishSetting"] = w;
        if (o.SpeechStartSustainSetting is { } sus) r["speechStartSustainSetting"] = sus;
        return r;
    }

    /// <summary>
    /// A null MediaId is written as JSON null under _0, which ReadBackground cannot parse, so such
    /// a background reads back as transparent; any other kind writes a transparent marker object
    /// that reading also maps to Transparent.
    /// </summary>
    private static JsonObject WriteBackground(GuestStageBackground b) => b.Kind switch
    {
        GuestBackgroundKind.Colour => new JsonObject
        {
            ["colour"] = new JsonObject { ["red"] = b.Red, ["green"] = b.Green, ["blue"] = b.Blue },
        },
        GuestBackgroundKind.Image => new JsonObject { ["image"] = new JsonObject { ["_0"] = b.MediaId?.ToString("D").ToUpperInvariant() } },
        GuestBackgroundKind.Video => new JsonObject { ["video"] = new JsonObject { ["_0"] = b.MediaId?.ToString("D").ToUpperInvariant() } },
        _ => new JsonObject { ["transparent"] = new JsonObject() },
    };
}
