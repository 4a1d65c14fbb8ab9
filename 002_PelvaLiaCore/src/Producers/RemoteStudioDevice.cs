using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Producers;

// What travels between the phone and this program is a STUDIO ACTION:
// a (method, params) pair. The phone names a camera by its id.

// ------------------------------------------------------------------ order of seating

// One reply to "come into the Studio":
//
//   2xx <body>                a readable seat, whether at once or after a wait
//   410 { expired }           the number has lapsed: nothing to redeem, anywhere
//   403 { reenter }           the Studio's number changed
//   other 4xx                 the door refused
//   5xx, 408, 429             THE SERVER could not decide just now; call it again, same code
public enum SeatReplyKind { Seat, Waiting, NumberExpired, StudioNumberChanged, Refused, ServerBusy }

/// <summary>
/// Every field but Kind keeps its empty default unless the branch that builds it sets one; Final is
/// set only on a refusal.
/// </summary>
public sealed record SeatReply(
    SeatReplyKind Kind,
    string Token = "", string Url = "", string Room = "",
    string StudioId = "", string ProducerId = "",
    double? PollSeconds = null,
    string Message = "", bool Final = false)
{
    // A seat without a token or url is refused. Any other refusal carries the
    // server's message, and is final only for a 4xx other than 408 and 429.
    public static SeatReply Classify(int status, JsonObject body) {
        // Built before any branch but used only by the non-2xx refusal; with no "error" field a
        // 503 reads "HTTP 503".
        var msg = body.Str("error") ?? $"HTTP {status}";
        // A 410 without "expired" falls through to the final refusal at the end, carrying the
        // server's message.
        if (status == 410 && body.Bool("expired"))
            return new SeatReply(SeatReplyKind.NumberExpired);
        if (status == 403 && body.Bool("reenter"))
            return new SeatReply(SeatReplyKind.StudioNumberChanged);
        // "waiting" is checked before the token, so a 2xx that says waiting is never read as a
        // seat. PollSeconds stays null when the body gives none.
        if (status is >= 200 and < 300) {
            if (body.Bool("waiting"))
                return new SeatReply(SeatReplyKind.Waiting, PollSeconds: body.Num("pollSeconds"));
            var token = body.Str("token");
            var url = body.Str("url");
            // Both token and url are required; room, studioId and producerId default to "" when
            // absent.
            if (token != null && url != null)
                return new SeatReply(SeatReplyKind.Seat, token, Url: url,
                    Room: body.Str("room") ?? "", StudioId: body.Str("studioId") ?? "",
                    ProducerId: body.Str("producerId") ?? "");
            return new SeatReply(SeatReplyKind.Refused,
                Message: "The guest server returned a seat that could not be read.");
        }
        // 408, 429, any 5xx, and anything under 400 that reached here (1xx, 3xx) leave Final
        // false. So 404 is final, while 503 and 302 are not.
        var busy = status is < 400 or >= 500 || status is 408 or 429;
        return new SeatReply(SeatReplyKind.Refused,
            Message: msg, Final: !busy);
    }
}

// ------------------------------------------------------------------ what this program is

// One device this program keeps a seat with: its id, its private key, and the
// studioId and room it remembers, if any.
public sealed record RemoteStudioDevice(
    string Id, string PrivateKey, string? StudioId, string Room)
{
    // A new device remembers no Studio: the studioId comes from the server.
    public static RemoteStudioDevice Make() => new(
        Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)),
        ProducerCrypto.Base64UrlEncode(ProducerCrypto.NewPrivateKey()),
        null, "");

    /// <summary>
    /// Only a null studioId means none, so an empty-string studioId still counts as remembered.
    /// </summary>
    public bool RemembersStudio => StudioId != null || Room.Length > 0;

    /// <summary>
    /// Null when the stored key does not decode to exactly 32 bytes, so a corrupt saved key shows
    /// up here rather than as a throw.
    /// </summary>
    public byte[]? Key {
        get {
            var b = ProducerCrypto.Base64UrlDecode(PrivateKey);
            return b is { Length: 32 } ? b : null;
        }
    }

    /// <summary>
    /// An unusable key yields "" instead of failing.
    /// </summary>
    public string PublicKey => Key is { } k ? ProducerCrypto.PublicKey(k) : "";

    /// <summary>
    /// studioId is left out when null so FromJson reads it back as null. Room is always written,
    /// even when "".
    /// </summary>
    public JsonObject ToJson() {
        var o = new JsonObject { ["id"] = Id, ["privateKey"] = PrivateKey };
        if (StudioId is { } sid) o["studioId"] = sid;
        o["room"] = Room;
        return o;
    }

    public static RemoteStudioDevice? FromJson(JsonObject o) {
        // Only id and privateKey are required. The key's length is not checked here; a bad one
        // surfaces later as Key == null.
        if (o.Str("id") is not { } id || o.Str("privateKey") is not { } key) return null;
        return new(id, key, o.Str("studioId"), o.Str("room") ?? "");
    }
}

// ------------------------------------------------------------------ how it drives one

// A command turned into a method name and its params.
public sealed record RemoteStudioAction(string Method, JsonObject Params)
{
    /// <summary>
    /// Hyphenated form, upper-cased: 0f8fad5b-d9cb-469f-a165-70867728950e becomes
    /// 0F8FAD5B-D9CB-469F-A165-70867728950E.
    /// </summary>
    private static string U(System.Guid id) => id.ToString("D").ToUpperInvariant();

    public static RemoteStudioAction ToggleCameraOnAir(System.Guid id) =>
        new("camera_override", new JsonObject { ["camera"] = U(id), ["action"] = "toggle" });
    public static RemoteStudioAction PutCameraOnAir(System.Guid id) =>
        new("camera_override", new JsonObject { ["camera"] = U(id), ["action"] = "set" });
    public static RemoteStudioAction ClearCameraOnAir() =>
        new("camera_override_clear", new JsonObject());
    public static RemoteStudioAction CutToCamera(System.Guid id) =>
        new("switch_camera", new JsonObject { ["camera"] = U(id) });
    public static RemoteStudioAction CutToPosition(int position) =>
        new("cut_to_position", new JsonObject { ["position"] = position });
    public static RemoteStudioAction CutToGroup(string letter) =>
        new("cut_to_group", new JsonObject { ["group"] = letter });
    public static RemoteStudioAction NextCamera() =>
        new("next_camera", new JsonObject());
    public static RemoteStudioAction AnotherOnDeck() =>
        new("another_on_deck", new JsonObject());
    public static RemoteStudioAction ToggleCameraMute(System.Guid id) =>
        new("camera_mute_toggle", new JsonObject { ["camera"] = U(id) });
    public static RemoteStudioAction AutoSwitcher(bool pause) =>
        new("autoswitcher", new JsonObject { ["action"] = pause ? "pause" : "resume" });
    public static RemoteStudioAction ActivateScene(System.Guid id, bool force) =>
        new("scene_activate", new JsonObject { ["scene"] = U(id), ["force"] = force });
    public static RemoteStudioAction ToggleOverlay(System.Guid id) =>
        new("overlay_toggle", new JsonObject { ["overlay"] = U(id) });
    public static RemoteStudioAction ScriptureNext() =>
        new("scripture_next", new JsonObject());
    public static RemoteStudioAction ScripturePrevious() =>
        new("scripture_previous", new JsonObject());
    public static RemoteStudioAction ToggleBibleLayer() =>
        new("bible_layer_toggle", new JsonObject());
    public static RemoteStudioAction ScriptureAutoDetect(bool on) =>
        new("scripture_auto_detect", new JsonObject { ["enabled"] = on });

    public static RemoteStudioAction MasterVolume(double level) =>
        new("audio_master_volume", new JsonObject { ["level"] = level });
    public static RemoteStudioAction BroadcastMute(bool muted) =>
        new("audio_mute", new JsonObject { ["muted"] = muted });
    public static RemoteStudioAction LowCut(bool on) =>
        new("audio_low_cut", new JsonObject { ["enabled"] = on });
    public static RemoteStudioAction EchoCancellation(bool on) =>
        new("audio_echo_cancellation", new JsonObject { ["enabled"] = on });
    /// <summary>
    /// A phone wins over a device name. With neither given, the params carry only "mac": true.
    /// </summary>
    public static RemoteStudioAction MainInput(string? device, System.Guid? phone) =>
        new("audio_input_device",
            phone is { } p ? new JsonObject { ["phone"] = U(p) } :
            device != null ? new JsonObject { ["device"] = device } :
            new JsonObject { ["mac"] = true });

    public static RemoteStudioAction Broadcast(bool start) =>
        new("broadcast", new JsonObject { ["action"] = start ? "start" : "stop" });
    public static RemoteStudioAction Record(bool start) =>
        new("record", new JsonObject { ["action"] = start ? "start" : "stop" });
    public static RemoteStudioAction PauseBroadcast() =>
        new("broadcast_pause", new JsonObject());
    public static RemoteStudioAction ResumeBroadcast() =>
        new("broadcast_resume", new JsonObject());
    public static RemoteStudioAction StopBroadcastWithFade() =>
        new("broadcast_stop_with_fade", new JsonObject());
    public static RemoteStudioAction PauseRecording() =>
        new("recording_pause", new JsonObject());
    public static RemoteStudioAction ResumeRecording() =>
        new("recording_resume", new JsonObject());

    // For the names no curated constructor above spells: its own name, its own
    // params, checked by IsAllowed like every other action.
    public static RemoteStudioAction Call(string method, JsonObject? p = null) =>
        new(method, p ?? new JsonObject());

    // The master fader drags: only the last word of each run counts, so its
    // packets share a key. Everything else queues in the order it happened.
    public string? CoalescingKey => Method == "audio_master_volume" ? Method : null;
    // Go-live and lead-only methods need canGoLive; the rest need an ability that lists them.
    public bool IsAllowed(IReadOnlySet<ProducerAbility> abilities, bool canGoLive) {
        // Checked first, so an ability that lists a go-live or lead-only method still grants it
        // only with canGoLive.
        if (ProducerAbilities.GoLiveMethods.Contains(Method) ||
            ProducerAbilities.LeadOnlyMethods.Contains(Method))
            return canGoLive;
        // An empty ability set allows nothing beyond the canGoLive methods.
        return abilities.Any(a => ProducerAbilities.Methods(a).Contains(Method));
    }
}
