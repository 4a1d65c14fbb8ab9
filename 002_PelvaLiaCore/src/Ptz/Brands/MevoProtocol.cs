/*
 * Defines the CMAN wire format and the JSON messages sent over it. Outgoing requests are built
 * with Command or its wrappers and framed by EncodeFrame. Incoming frames, once decoded by
 * MevoFrameDecoder, go through Classify, which separates the reply to the pending command from
 * notifications. ParseSettings, BoolValue and IntValue read setting values out of replies, and
 * BoolPayloadValue writes a boolean back in the same shape the camera reported it.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>The CMAN wire protocol: framing, payload builders, settings keys.</summary>
public static class MevoProtocol
{
    public const int DefaultPort = 38000;
    /// <summary>
    /// Upper bound on the payload length declared in a frame header; MevoFrameDecoder rejects
    /// anything larger. It also keeps the length well inside int range for the decoder's casts.
    /// </summary>
    public const int MaxFrameLength = 4_000_000;
    public const string UnsupportedReply = "unsupported_command_result";
    public const string WillShutDown = "camera_will_shutdown_notification";

    public static readonly IReadOnlyList<string> ServiceTypes =
        new[] { "_mevo-cameraman._tcp", "_ls-cameraman._tcp" };

    public static ReadOnlySpan<byte> Magic => "CMAN"u8;

    /// <summary>Settings this app reads/writes.</summary>
    public static readonly IReadOnlyList<string> SettingKeys = new[]
    {
        "led_brightness", "camera_name", "ndi_mode", "srt_mode",
        "uvc_mode", "wireless_webcam_mode", "multicam_mode"
    };

    // ------------------------------------------------------------ framing

    /// <summary>One CMAN frame: magic + big-endian UInt32 length + compact JSON payload.</summary>
    public static byte[] EncodeFrame(JsonObject payload)
    {
        var body = BrandJson.Compact(payload, false);
        var frame = new byte[8 + body.Length];
        Magic.CopyTo(frame);
        // The length counts only the payload, not the 8-byte header. Example: a 10-byte body gives
        // an 18-byte frame whose bytes 4 to 7 are 00 00 00 0A.
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), (uint)body.Length);
        body.CopyTo(frame, 8);
        return frame;
    }

    // ------------------------------------------------------------ payloads

    public static JsonObject AuthorizePayload(string appVersion, string clientId) => new()
    {
        ["command"] = "authorize",
        ["app_name"] = "PelvaLia",
        ["app_version"] = appVersion,
        ["client_id"] = clientId,
        ["client_type"] = 1,
        ["password"] = "",
    };

    public static JsonObject Command(string name, JsonObject? fields = null)
    {
        var obj = new JsonObject { ["command"] = name };
        if (fields is not null)
            foreach (var kv in fields)
                if (kv.Key != "command") obj[kv.Key] = kv.Value?.DeepClone();
        return obj;
    }

    /// <summary>
    /// Null keys requests every entry of SettingKeys. The result looks like
    /// {"command":"get_settings","settings":["led_brightness",...]}.
    /// </summary>
    public static JsonObject GetSettingsPayload(IEnumerable<string>? keys = null) =>
        Command("get_settings", new JsonObject
        {
            ["settings"] = new JsonArray((keys ?? SettingKeys).Select(k => (JsonNode)JsonValue.Create(k)!).ToArray())
        });

    /// <summary>
    /// The values become top-level fields beside "command", not a nested "settings" object.
    /// </summary>
    public static JsonObject SetSettingsPayload(JsonObject values) => Command("set_settings", values);

    public static JsonObject Ping() => Command("ping");
    public static JsonObject Reboot() => Command("reboot");
    public static JsonObject ShutDown() => Command("shut_down");

    /// <summary>Commands after which the camera closes the connection.</summary>
    public static readonly IReadOnlySet<string> PowerOffCommands = new HashSet<string> { "shut_down", "reboot" };

    // ------------------------------------------------------------ client IDs

    /// <summary>
    /// Freshly generated client ID — braced, uppercase, 38 characters.
    /// </summary>
    public static string NewClientId() => "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";

    /// <summary>
    /// Stored client ID for a store key; generated and persisted on first use.
    /// </summary>
    public static string StoredClientId(string key, Func<string, string?> read, Action<string, string> write)
    {
        var storeKey = "mevoClientID." + key;
        var existing = read(storeKey);
        // An empty stored value is treated as missing and is replaced by a newly generated ID,
        // which is then written back.
        if (!string.IsNullOrEmpty(existing)) return existing!;
        var fresh = NewClientId();
        write(storeKey, fresh);
        return fresh;
    }

    // ------------------------------------------------------------ classification

    public abstract record Classified
    {
        /// <summary>
        /// Reply marks the answer to the pending command. Notification covers every other frame and
        /// carries its command name, or an empty string when the frame has none.
        /// </summary>
        public sealed record Reply(MevoReply Value) : Classified;
        public sealed record Notification(string Name) : Classified;
    }

    /// <summary>Classifies a received frame.</summary>
    public static Classified Classify(JsonObject frame, string command)
    {
        var name = BrandJson.AsString(frame["command"]) ?? "";
        // Example: while waiting for "ping", a frame whose command is "ping_result" is the reply.
        if (name == command + "_result") return new Classified.Reply(new MevoReply(frame));
        // An unsupported_command_result counts as the reply when it names this command or names
        // none. It becomes a failed reply flagged Unsupported instead of a notification.
        if (name == UnsupportedReply
            && BrandJson.AsString(frame["unsupported_command"]) is var u && (u is null || u == command))
            return new Classified.Reply(new MevoReply(frame) { Result = false, Unsupported = true });
        return new Classified.Notification(name);
    }

    // ------------------------------------------------------------ settings helpers

    /// <summary>The known keys present in a <c>get_settings_result</c> frame.</summary>
    public static JsonObject ParseSettings(JsonObject frame)
    {
        // Settings may arrive nested under "settings" or flat at the top level. Only SettingKeys
        // entries are copied, so "command" and unknown keys are dropped.
        JsonObject source = (frame["settings"] as JsonObject) ?? frame;
        var result = new JsonObject();
        foreach (var kv in source)
            if (SettingKeys.Contains(kv.Key)) result[kv.Key] = kv.Value?.DeepClone();
        return result;
    }

    /// <summary>Normalized Bool. Accepts Json Bool, on/off, true/false, 1/0.</summary>
    public static bool? BoolValue(JsonNode? value) => (value as JsonValue)?.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.True => true,
        System.Text.Json.JsonValueKind.False => false,
        System.Text.Json.JsonValueKind.Number => (IntValue((JsonValue)value!) ?? 0) != 0,
        System.Text.Json.JsonValueKind.String => ((JsonValue)value!).GetValue<string>().ToLowerInvariant() switch
        {
            "true" or "on" or "yes" or "enabled" or "1" => true,
            "no" or "off" or "false" or "disabled" or "0" => false,
            _ => null,
        },
        _ => null,
    };

    /// <summary>
    /// Payload value for a boolean setting: kept shape of the existing value
    /// (on/off, true/false, 1/0, Json Bool), otherwise its own type.
    /// </summary>
    public static JsonNode? BoolPayloadValue(bool on, JsonNode? existing)
    {
        // Example: an existing "ON" gives "on"/"off", an existing "False" gives "true"/"false", an
        // existing "1" or "yes" gives "1"/"0", and an existing number gives 1/0.
        if (existing is JsonValue v)
            switch (v.GetValueKind())
            {
                case System.Text.Json.JsonValueKind.String:
                {
                    var s = v.GetValue<string>().ToLowerInvariant();
                    if (s is "on" or "off") return on ? "on" : "off";
                    if (s is "true" or "false") return on ? "true" : "false";
                    // Any other string, after lowercasing, falls back to "1"/"0".
                    return on ? "1" : "0";
                }
                case System.Text.Json.JsonValueKind.Number:
                    return on ? 1 : 0;
            }
        // Reached for JSON booleans, for null, and for non-value nodes such as objects or arrays,
        // which all get a plain JSON boolean.
        return JsonValue.Create(on);
    }

    /// <summary>Integer out of a <see cref="JsonNode"/>.</summary>
    public static int? IntValue(JsonNode? value)
    {
        if (value is not JsonValue v) return null;
        // JSON booleans are not accepted here, so true yields null rather than 1. Numeric strings
        // are passed on to BrandJson.AsInt.
        return v.GetValueKind() is System.Text.Json.JsonValueKind.Number or System.Text.Json.JsonValueKind.String
            ? BrandJson.AsInt(v)
            : null;
    }
}
