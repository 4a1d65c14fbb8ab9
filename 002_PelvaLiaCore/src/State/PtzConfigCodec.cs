/*
 * Converts one source's PTZ JSON object to and from a PtzSourceState. Decode reads each field
 * through small typed readers that fall back to a default when a key is absent or holds the wrong
 * JSON kind, so malformed fields become defaults instead of exceptions. Encode starts from a copy
 * of the previously loaded node and overwrites the keys it models. It removes optional keys whose
 * values are empty and merges presets by id, so keys it does not model survive. Slot maps are read
 * either from an object keyed by integer strings or from a flat array of alternating slot and
 * value entries.
 */
using System.Text.Json;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.State;

public static class PtzConfigCodec
{
    public static PtzSourceState Decode(Guid sourceId, JsonElement json)
    {
        // Each reader returns d unless the key exists with the expected JsonValueKind and, for
        // numbers, fits the target type; for example, a viscaPort of 70000.5 fails TryGetInt32 and
        // yields 52381.
        string Str(string k, string d) => json.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!
            : d;
        int Int(string k, int d) => json.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : d;
        float Flt(string k, float d) => json.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetSingle(out var f)
            ? f
            : d;
        bool Bool(string k, bool d) =>
            json.TryGetProperty(k, out var v) &&
            v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean()
                : d;
        // Id takes the element explicitly because it reads nested objects such as preset entries
        // and cinematicMotion, not just the root; a string that is not a valid Guid gives null.
        Guid? Id(JsonElement o, string k) =>
            o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String && Guid.TryParse(v.GetString(), out var g)
                ? g : null;

        // The state is built before the kind check, so a non-object input such as an array or null
        // still returns a state carrying sourceId and the constructor's defaults.
        var s = new PtzSourceState(sourceId);
        if (json.ValueKind != JsonValueKind.Object)
            return s;

        s.Connection = new PtzConnectionConfig
        {
            Protocol = PtzProtocolInfo.FromRawValue(Str("protocolType", "NDI")),
            ViscaHost = Str("viscaHost", ""),
            ViscaPort = Int("viscaPort", 52381),
            DetectedViscaHost = Str("detectedVISCAHost", ""),
            DetectedViscaPort = Int("detectedVISCAPort", 0),
            HttpHost = Str("httpHost", ""),
            HttpPort = Int("httpPort", 80),
            HttpPath = Str("httpPath", "/cgi-bin/ptzctrl.cgi"),
            Rs232DevicePath = Str("rs232DevicePath", ""),
            Rs232BaudRate = Int("rs232BaudRate", 9600),
            IsPtzCapable = Bool("isPTZCapable", false),
            DefaultSpeed = Flt("defaultSpeed", 0.5f),
            OnvifHost = Str("onvifHost", ""),
            OnvifPort = Int("onvifPort", 80),
            OnvifProfileToken = Str("onvifProfileToken", ""),
            OnvifPresetTokens = SlotMap(json, "onvifPresetTokens",
                v => v.ValueKind == JsonValueKind.String ? v.GetString() : null),
            PelcoAddress = Int("pelcoAddress", 1),
            PelcoHost = Str("pelcoHost", ""),
            PelcoPort = Int("pelcoPort", 4001),
            PelcoUsesSerial = Bool("pelcoUsesSerial", false),
            UvcPresets = SlotMap<UvcPosition>(json, "uvcPresets", v =>
            {
                // A UVC preset needs integer pan and tilt, and missing either drops the slot; zoom
                // is optional and defaults to 0, so {"pan":10,"tilt":-5} becomes (10, -5, 0).
                if (v.ValueKind != JsonValueKind.Object ||
                    !v.TryGetProperty("pan", out var pp) || pp.ValueKind != JsonValueKind.Number || !pp.TryGetInt32(out var pan) ||
                    !v.TryGetProperty("tilt", out var tt) || tt.ValueKind != JsonValueKind.Number || !tt.TryGetInt32(out var tilt))
                    return null;
                return new UvcPosition(pan, tilt,
                    v.TryGetProperty("zoom", out var zz) && zz.ValueKind == JsonValueKind.Number && zz.TryGetInt32(out var zoom) ? zoom : 0);
            })
        };

        if (json.TryGetProperty("presets", out var presets) && presets.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in presets.EnumerateArray())
            {
                var id = Id(el, "id");
                // Entries without a parsable id are skipped entirely, since the id is the key
                // Encode merges on.
                if (id is not Guid pid) continue;
                // A missing name falls back to "Preset", the index to 0 and the recall speed to
                // 0.5; thumbnail text that is not valid Base64 becomes null instead of failing the
                // whole decode.
                s.Presets.Add(new PtzPresetInfo(
                    pid,
                    el.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                        ? n.GetString()! : "Preset",
                    el.TryGetProperty("presetIndex", out var pi) && pi.ValueKind == JsonValueKind.Number && pi.TryGetInt32(out var idx) ? idx : 0,
                    el.TryGetProperty("recallSpeed", out var rs) && rs.ValueKind == JsonValueKind.Number && rs.TryGetSingle(out var sp) ? sp : 0.5f,
                    el.TryGetProperty("thumbnailData", out var td) && td.ValueKind == JsonValueKind.String
                        ? TryBase64(td.GetString()) : null));
            }
        }

        if (json.TryGetProperty("cinematicMotion", out var cin) && cin.ValueKind == JsonValueKind.Object)
        {
            // Enabled is true only for a literal JSON true. The numeric fields default to 3
            // seconds of pre-roll, 10 of motion and 5 of easing.
            s.CinematicMotion = new CinematicMotionConfig
            {
                Enabled = cin.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True,
                StartPresetId = Id(cin, "startPresetId"),
                EndPresetId = Id(cin, "endPresetId"),
                PreRollSeconds = cin.TryGetProperty("preRollSeconds", out var pr) && pr.ValueKind == JsonValueKind.Number && pr.TryGetDouble(out var p) ? p : 3,
                MotionDurationSeconds = cin.TryGetProperty("motionDurationSeconds", out var md) && md.ValueKind == JsonValueKind.Number && md.TryGetDouble(out var d)
                    ? d : 10,
                CompletionBehavior = CinematicCompletionInfo.FromRawValue(
                    cin.TryGetProperty("completionBehavior", out var cb) && cb.ValueKind == JsonValueKind.String
                        ? cb.GetString() : null),
                EaseDurationSeconds = cin.TryGetProperty("easeDurationSeconds", out var ed)
                    && ed.ValueKind == JsonValueKind.Number && ed.TryGetDouble(out var e) ? e : 5,
            };
        }

        if (json.TryGetProperty("cinematicTripTimings", out var ct) && ct.ValueKind == JsonValueKind.Object)
        {
            // Entries whose value is not an object are skipped, and each property name is used as
            // the key unchanged.
            foreach (var p in ct.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Object) continue;
                s.TripTimings[p.Name] = new CinematicTripTiming(
                    p.Value.TryGetProperty("speed", out var ts) && ts.ValueKind == JsonValueKind.Number && ts.TryGetSingle(out var spd) ? spd : 0.5f,
                    p.Value.TryGetProperty("seconds", out var tsec) && tsec.ValueKind == JsonValueKind.Number && tsec.TryGetDouble(out var sec) ? sec : 0);
            }
        }

        return s;
    }

    /// <summary>Readers accept either a dictionary or the old positional array.</summary>
    private static Dictionary<int, T> SlotMap<T>(JsonElement json, string key, Func<JsonElement, T?> read)
        where T : struct
        => SlotMap(json, key, v =>
            read(v) is { } value ? (object?)value : null)
            .ToDictionary(kv => kv.Key, kv => (T)kv.Value!);

    /// <summary>
    /// This reference-type overload does the parsing; the struct overload above boxes its values
    /// through it and unboxes the result.
    /// </summary>
    private static Dictionary<int, T> SlotMap<T>(JsonElement json, string key, Func<JsonElement, T?> read)
        where T : class
    {
        var dict = new Dictionary<int, T>();
        // A missing key, or one holding anything other than an object or array, yields an empty
        // map.
        if (!json.TryGetProperty(key, out var el)) return dict;

        if (el.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in el.EnumerateObject())
            {
                // Property names that are not integers are skipped, and a null from read drops
                // that slot.
                if (!int.TryParse(prop.Name, out var slot)) continue;
                var v = read(prop.Value);
                if (v != null) dict[slot] = v;
            }
        }
        else if (el.ValueKind == JsonValueKind.Array)
        {
            var items = el.EnumerateArray().ToList();
            // Pairs are read two at a time, so [1,"tokA",3,"tokB"] gives {1:"tokA",3:"tokB"}. A
            // trailing odd element is ignored because i + 1 must be in range, and a non-integer
            // slot skips its whole pair without shifting the alignment.
            for (var i = 0; i + 1 < items.Count; i += 2)
            {
                if (items[i].ValueKind != JsonValueKind.Number || !items[i].TryGetInt32(out var slot)) continue;
                var v = read(items[i + 1]);
                if (v != null) dict[slot] = v;
            }
        }
        return dict;
    }

    private static byte[]? TryBase64(string? text)
    {
        // Null or empty text gives null, and malformed text is caught as FormatException, so a bad
        // thumbnail never aborts decoding.
        if (string.IsNullOrEmpty(text)) return null;
        try { return Convert.FromBase64String(text); } catch (FormatException) { return null; }
    }

    /// <summary>
    /// Merges onto the node that was loaded so every key the desktop
    /// writes but Windows didn't ride along untouched.
    /// </summary>
    public static JsonElement Encode(PtzSourceState s, JsonElement? original)
    {
        // An object original is reparsed into a mutable JsonObject. Otherwise a new node is
        // created with a freshly generated upper-case id and the source's id.
        var o = original is { ValueKind: JsonValueKind.Object }
            ? System.Text.Json.Nodes.JsonNode.Parse(original.Value.GetRawText())!.AsObject()
            : new System.Text.Json.Nodes.JsonObject
              {
                  ["id"] = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                  ["sourceId"] = s.SourceId.ToString("D").ToUpperInvariant(),
              };

        var c = s.Connection;
        // These connection keys are always written, overwriting whatever the original held.
        o["protocolType"] = PtzProtocolInfo.RawValue(c.Protocol);
        o["viscaHost"] = c.ViscaHost;
        o["viscaPort"] = c.ViscaPort;
        o["detectedVISCAHost"] = c.DetectedViscaHost;
        o["detectedVISCAPort"] = c.DetectedViscaPort;
        o["httpHost"] = c.HttpHost;
        o["httpPort"] = c.HttpPort;
        o["httpPath"] = c.HttpPath;
        o["rs232DevicePath"] = c.Rs232DevicePath;
        o["rs232BaudRate"] = c.Rs232BaudRate;
        o["defaultSpeed"] = c.DefaultSpeed;
        o["isPTZCapable"] = c.IsPtzCapable;
        // Patch removes the key when given null, so empty strings and empty maps are omitted
        // rather than written; onvifPort is kept only while an ONVIF host is set.
        Patch("onvifHost", c.OnvifHost.Length > 0 ? c.OnvifHost : null);
        Patch("onvifPort", c.OnvifHost.Length > 0 ? c.OnvifPort : null);
        Patch("onvifProfileToken", c.OnvifProfileToken.Length > 0 ? c.OnvifProfileToken : null);
        Patch("onvifPresetTokens", c.OnvifPresetTokens.Count > 0
            ? new System.Text.Json.Nodes.JsonObject(
                c.OnvifPresetTokens.Select(kv => KeyValuePair.Create(kv.Key.ToString(), (System.Text.Json.Nodes.JsonNode?)kv.Value)))
            : null);
        // Pelco keys are written only for the PelcoD protocol or when a Pelco host is set. For
        // example, VISCA with an empty PelcoHost removes all four keys, and the host itself also
        // needs to be non-empty.
        var pelco = c.Protocol == PtzProtocol.PelcoD || c.PelcoHost.Length > 0;
        Patch("pelcoAddress", pelco ? c.PelcoAddress : null);
        Patch("pelcoHost", pelco && c.PelcoHost.Length > 0 ? c.PelcoHost : null);
        Patch("pelcoPort", pelco ? c.PelcoPort : null);
        Patch("pelcoUsesSerial", pelco ? c.PelcoUsesSerial : null);
        Patch("uvcPresets", c.UvcPresets.Count > 0
            ? new System.Text.Json.Nodes.JsonObject(c.UvcPresets.Select(kv =>
                KeyValuePair.Create(kv.Key.ToString(), (System.Text.Json.Nodes.JsonNode?)(
                    new System.Text.Json.Nodes.JsonObject { ["pan"] = kv.Value.Pan, ["tilt"] = kv.Value.Tilt, ["zoom"] = kv.Value.Zoom }))))
            : null);

        // Merge presets by id so fields Windows doesn't model survive.
        var preserved = new Dictionary<string, System.Text.Json.Nodes.JsonObject>();
        // Prior preset nodes are indexed by upper-cased id, so casing differences between the
        // stored and modeled ids still match.
        if (o["presets"] is System.Text.Json.Nodes.JsonArray oldPresets)
            foreach (var p in oldPresets.OfType<System.Text.Json.Nodes.JsonObject>())
                if (p["id"]?.GetValue<string>() is { } id)
                    preserved[id.ToUpperInvariant()] = p;

        var presets = new System.Text.Json.Nodes.JsonArray();
        foreach (var p in s.Presets)
        {
            var key = p.Id.ToString("D").ToUpperInvariant();
            // The prior node is cloned through its JSON text because a JsonNode can have only one
            // parent, and adding the instance still held by the old array would throw.
            System.Text.Json.Nodes.JsonObject node = preserved.TryGetValue(key, out var prior)
                ? System.Text.Json.Nodes.JsonNode.Parse(prior.ToJsonString())!.AsObject()
                : new System.Text.Json.Nodes.JsonObject();
            node["id"] = key;
            node["name"] = p.Name;
            node["presetIndex"] = p.PresetIndex;
            node["recallSpeed"] = p.RecallSpeed;
            // A null thumbnail leaves any preserved thumbnailData untouched. Presets no longer in
            // s.Presets are dropped because the array is rebuilt from the state.
            if (p.ThumbnailData is { } png) node["thumbnailData"] = Convert.ToBase64String(png);
            presets.Add(node);
        }
        o["presets"] = presets;

        var cin = s.CinematicMotion;
        // The existing cinematicMotion object is reused so its unmodeled keys remain;
        // cinematicZoomSpeed is set to 0.0 only when it is missing or null.
        var cinematicNode = o["cinematicMotion"] as System.Text.Json.Nodes.JsonObject
            ?? new System.Text.Json.Nodes.JsonObject();
        cinematicNode["enabled"] = cin.Enabled;
        // A null preset id writes an explicit JSON null, keeping the key instead of removing it.
        cinematicNode["startPresetId"] = cin.StartPresetId?.ToString("D").ToUpperInvariant();
        cinematicNode["endPresetId"] = cin.EndPresetId?.ToString("D").ToUpperInvariant();
        cinematicNode["preRollSeconds"] = cin.PreRollSeconds;
        cinematicNode["motionDurationSeconds"] = cin.MotionDurationSeconds;
        cinematicNode["completionBehavior"] = CinematicCompletionInfo.RawValue(cin.CompletionBehavior);
        cinematicNode["easeDurationSeconds"] = cin.EaseDurationSeconds;
        cinematicNode["cinematicZoomSpeed"] ??= 0.0;
        o["cinematicMotion"] = cinematicNode;

        // Trip timings are rebuilt from the state each time, and an empty set removes the key
        // rather than writing an empty object.
        if (s.TripTimings.Count > 0)
        {
            var trips = new System.Text.Json.Nodes.JsonObject();
            foreach (var (key, timing) in s.TripTimings)
                trips[key] = new System.Text.Json.Nodes.JsonObject
                {
                    ["speed"] = timing.Speed,
                    ["seconds"] = timing.Seconds,
                };
            o["cinematicTripTimings"] = trips;
        }
        else
        {
            o.Remove("cinematicTripTimings");
        }

        // The mutable node tree is serialized back into an immutable JsonElement for the caller.
        return System.Text.Json.JsonSerializer.SerializeToElement(o);

        // Patch captures o, so it writes to the same node that Encode returns.
        void Patch(string k, System.Text.Json.Nodes.JsonNode? v)
        {
            if (v is null) o.Remove(k); else o[k] = v;
        }
    }
}
