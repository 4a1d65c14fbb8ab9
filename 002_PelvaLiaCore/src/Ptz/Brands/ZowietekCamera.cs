/*
 * Builds JSON requests for a camera's HTTP API and turns its JSON replies into small records. Get
 * and Set wrap a body in a Request whose path selects an area and a getinfo or setinfo option.
 * SendAsync posts the compact body and parses the reply. Every reply parser first passes through
 * IsSuccess. The audio volume, exposure and image setters need the data object of an earlier
 * reply, because they copy its current selections back and return null when one is missing, so a
 * read must come before such a write.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading;

using System.Text.Json;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>ZowieTek / ANGÉNIEUX camera control.</summary>
public static class ZowietekCamera
{
    /// <summary>
    /// The two helpers differ only in the option value; the body stays a JsonObject until
    /// Request.Data or Request.Json serializes it.
    /// </summary>
    private static Request Get(string area, JsonObject body) => new($"/{area}?option=getinfo&login_check_flag=1", body);
    private static Request Set(string area, JsonObject body) => new($"/{area}?option=setinfo&login_check_flag=1", body);

    /// <summary>
    /// These are properties, so each read builds a new Request with its own JsonObject, and
    /// changing one Body never affects a later read.
    /// </summary>
    public static Request GetOutputInfo => Get("video", new JsonObject { ["group"] = "hdmi", ["opt"] = "get_output_info" });
    public static Request GetInputSignal => Get("video", new JsonObject { ["group"] = "hdmi", ["opt"] = "get_input_info" });
    public static Request GetAudio => Get("audio", new JsonObject { ["group"] = "all" });
    public static Request GetTally => Get("system", new JsonObject { ["group"] = "tally_led", ["opt"] = "get_tally_led_info" });
    public static Request GetNdiConfig => Get("video", new JsonObject { ["group"] = "ndi", ["opt"] = "get_config" });
    public static Request GetStreams => Get("streamplay", new JsonObject { ["group"] = "streamplay", ["opt"] = "streamplay_get_all" });
    public static Request GetRecordingTasks => Get("record", new JsonObject { ["group"] = "record", ["opt"] = "get_task_list" });
    public static Request GetExposure => Get("camera", new JsonObject { ["group"] = "camera", ["opt"] = "get_exposure_info" });
    public static Request GetImage => Get("camera", new JsonObject { ["group"] = "camera", ["opt"] = "get_image_info" });

    public static Request SetAudioSwitch(bool on) => Set("audio",
        new JsonObject { ["group"] = "audio", ["opt"] = "set_audio_switch", ["data"] = new JsonObject { ["switch"] = on ? 1 : 0 } });

    /// <summary>
    /// Rebuilds the whole audio block from the current "all" object and changes only the volume,
    /// clamped to 0..100 (150 becomes 100, -5 becomes 0). It returns null when ai_type has no
    /// integer selected_id; other missing fields fall back to defaults.
    /// </summary>
    public static Request? SetAudioVolume(int volume, JsonObject all)
    {
        if (Selected(all, "ai_type") is not int aiType) return null;
        var payload = new JsonObject
        {
            ["stream_id"] = FirstInt(all["stream_id"]) ?? 0,
            ["ai_devid"] = BrandJson.AsInt(all["ai_devid"]) ?? 0,
            ["ai_chnid"] = all["ai_chnid"]?.DeepClone() ?? new JsonArray(0),
            ["adec_chnid"] = BrandJson.AsInt(all["adec_chnid"]) ?? 0,
            ["aenc_chnid"] = FirstInt(all["aenc_chnid"]) ?? 0,
            ["ai_type"] = new JsonObject { ["selected_id"] = aiType.ToString(CultureInfo.InvariantCulture) },
            ["ao_devid"] = FirstInt(all["ao_devid"]) ?? 0,
            ["ao_chnid"] = FirstInt(all["ao_chnid"]) ?? 0,
            ["bit_width"] = 16,
            ["channel"] = BrandJson.AsInt(all["channel"]) ?? 2,
            ["volume"] = Math.Clamp(volume, 0, 100)
        };
        // Unlike the other setters, this body carries no "opt" key and puts the payload under
        // "audio" instead of "data".
        return Set("audio", new JsonObject { ["group"] = "audio", ["audio"] = payload });
    }

    public static Request SetNdi(bool on) => Set("video",
        new JsonObject { ["group"] = "ndi", ["opt"] = "ndi_switch", ["data"] = new JsonObject { ["switch_value"] = on ? 1 : 0 } });

    /// <summary>
    /// The index is the Index value that Streams reads from the stream list.
    /// </summary>
    public static Request SetStream(int index, bool on) => Set("streamplay", new JsonObject
    {
        ["group"] = "publish",
        ["opt"] = "update_publish_switch",
        ["data"] = new JsonObject { ["index"] = index, ["switch"] = on ? 1 : 0 }
    });

    public static Request SetTally(bool on) => Set("system",
        new JsonObject { ["group"] = "tally_led", ["opt"] = "set_tally_led_switch", ["data"] = new JsonObject { ["switch"] = on ? 1 : 0 } });

    /// <summary>
    /// "enable" carries the enum's integer, so Pause sends 2. The index is a string, such as a
    /// RecordingTask Id.
    /// </summary>
    public static Request SetRecording(RecordingCommand command, string index) => Set("record", new JsonObject
    {
        ["group"] = "record",
        ["opt"] = "set_task_enable",
        ["data"] = new JsonObject { ["index"] = index, ["enable"] = (int)command }
    });

    /// <summary>
    /// All six selections must hold an integer selected_id or the method returns null. They are
    /// sent back unchanged with bias_enable set to 1 and the bias clamped to -3..3 (5 becomes 3).
    /// </summary>
    public static Request? SetExposureBias(int bias, JsonObject data)
    {
        if (Selected(data, "mode") is not int mode || Selected(data, "shutter") is not int shutter ||
            Selected(data, "wdr") is not int wdr || Selected(data, "flicker") is not int flicker ||
            Selected(data, "metering") is not int metering || Selected(data, "sensitive") is not int sensitive)
        {
            return null;
        }
        var payload = new JsonObject
        {
            ["mode"] = Sel(mode),
            ["gain"] = BrandJson.AsInt(data["gain"]) ?? 0,
            ["shutter"] = Sel(shutter),
            ["wdr"] = Sel(wdr),
            ["flicker"] = Sel(flicker),
            ["bias_enable"] = 1,
            ["bias"] = Math.Clamp(bias, -3, 3),
            ["backlight_enable"] = BrandJson.AsInt(data["backlight_enable"]) ?? 0,
            ["backlight"] = BrandJson.AsInt(data["backlight"]) ?? 0,
            ["metering"] = Sel(metering),
            ["sensitive"] = Sel(sensitive),
            ["save_flag"] = 0
        };
        return Set("camera", new JsonObject { ["group"] = "camera", ["opt"] = "set_exposure_info", ["data"] = payload });
    }

    /// <summary>
    /// Needs gamma, flip and color_gray selections from the current data. Each value is clamped to
    /// its own range: brightness 0..8, contrast 0..15, sharpness 0..10, so contrast 20 becomes 15.
    /// </summary>
    public static Request? SetImage(int brightness, int contrast, int sharpness, JsonObject data)
    {
        if (Selected(data, "gamma") is not int gamma || Selected(data, "flip") is not int flip ||
            Selected(data, "color_gray") is not int colorGray)
        {
            return null;
        }
        var payload = new JsonObject
        {
            ["brightness"] = Math.Clamp(brightness, 0, 8),
            ["contrast"] = Math.Clamp(contrast, 0, 15),
            ["sharpness"] = Math.Clamp(sharpness, 0, 10),
            ["gamma"] = Sel(gamma),
            ["flip"] = Sel(flip),
            ["color_gray"] = Sel(colorGray),
            ["save_flag"] = 0
        };
        return Set("camera", new JsonObject { ["group"] = "camera", ["opt"] = "set_image_info", ["data"] = payload });
    }

    /// <summary>Send and decode the JSON reply; null on transport failure or a non-JSON reply.</summary>
    public static async Task<JsonObject?> SendAsync(ICameraHttpClient http, Request request, CancellationToken ct = default)
    {
        var response = await http.PostAsync(request.Path, request.Data, "application/json", ct).ConfigureAwait(false);
        // IsSuccess here is the transport result only; the camera's own status code is checked
        // later by IsSuccess(JsonObject).
        return response.IsSuccess ? Parse(response.Data) : null;
    }

    public static JsonObject? Parse(byte[] data) => BrandJson.ParseObject(data);

    /// <summary>
    /// The status may be a string or an integer. A number is turned into text, so 0 becomes "0" and
    /// fails. Only the exact strings "00000" or "000000" count as success, and a missing or
    /// fractional status gives false.
    /// </summary>
    public static bool IsSuccess(JsonObject reply)
    {
        string? status = null;
        if (reply["status"] is JsonValue value)
        {
            if (value.GetValueKind() == JsonValueKind.String) status = value.GetValue<string>();
            else if (value.GetValueKind() == JsonValueKind.Number && value.TryGetValue(out long number))
                status = number.ToString(CultureInfo.InvariantCulture);
        }
        return status is "00000" or "000000";
    }

    public sealed record OutputInfo(string Format, bool AudioOn, bool LoopOut);
    public sealed record InputSignal(bool HasSignal, int Width, int Height, int FrameRate);
    public sealed record AudioState(bool On, int Volume, JsonObject All);
    public sealed record Tally(bool On, string Color);
    public sealed record Stream(int Index, string Name, string ProtocolName, bool On);
    public sealed record RecordingTask(string Id, string Name, string Status)
    {
        /// <summary>
        /// Status is lowercased with the invariant culture before lookup, so "Running" and "1" both
        /// count as recording.
        /// </summary>
        public bool IsRecording => new[] { "1", "on", "recording", "start", "started", "running" }.Contains(Status.ToLowerInvariant());
        public bool IsPaused => new[] { "2", "pause", "paused" }.Contains(Status.ToLowerInvariant());
    }
    public sealed record ImageValues(int Brightness, int Contrast, int Sharpness);

    /// <summary>
    /// Returns null unless the reply succeeded, has a data object and a string format. Each switch
    /// is true only when its value is exactly 1.
    /// </summary>
    public static OutputInfo? ParseOutputInfo(JsonObject reply) =>
        IsSuccess(reply) && reply["data"] is JsonObject d && BrandJson.AsString(d["format"]) is { } format
            ? new(format, BrandJson.AsInt(d["audio_switch"]) == 1, BrandJson.AsInt(d["loop_out_switch"]) == 1)
            : null;

    /// <summary>
    /// When the data object exists but a size or rate is missing, that value is 0 rather than null.
    /// </summary>
    public static InputSignal? ParseInputSignal(JsonObject reply) =>
        IsSuccess(reply) && reply["data"] is JsonObject d
            ? new(BrandJson.AsInt(d["hdmi_signal"]) == 1, BrandJson.AsInt(d["width"]) ?? 0,
                  BrandJson.AsInt(d["height"]) ?? 0, BrandJson.AsInt(d["framerate"]) ?? 0)
            : null;

    /// <summary>
    /// Reads the top-level "all" object, not "data". AudioState.All keeps that object so it can be
    /// passed to SetAudioVolume.
    /// </summary>
    public static AudioState? ParseAudio(JsonObject reply) =>
        IsSuccess(reply) && reply["all"] is JsonObject a
            ? new AudioState(BrandJson.AsInt(a["switch"]) == 1, BrandJson.AsInt(a["volume"]) ?? 0, a)
            : null;

    public static Tally? ParseTally(JsonObject reply)
    {
        if (!IsSuccess(reply) || reply["data"] is not JsonObject d) return null;
        string[] names = { "Off", "Red", "Green", "Blue" };
        int colorId = BrandJson.AsInt(d["color_id"]) ?? 0;
        // A selected_color string wins. Otherwise color_id 0..3 picks a name, so 2 gives "Green",
        // a missing id gives "Off", and an out-of-range id gives "".
        string color = BrandJson.AsString(d["selected_color"])
                       ?? (colorId >= 0 && colorId < names.Length ? names[colorId] : "");
        return new Tally(BrandJson.AsInt(d["switch"]) == 1, color);
    }

    public static bool? NdiOn(JsonObject reply)
    {
        if (!IsSuccess(reply) || reply["data"] is not JsonObject d) return null;
        // The first of the three keys that holds an integer decides. Null means none did, which
        // lets callers tell "unknown" from "off".
        int? value = BrandJson.AsInt(d["switch"]) ?? BrandJson.AsInt(d["switch_value"]) ?? BrandJson.AsInt(d["enable"]);
        return value is int v ? v == 1 : null;
    }

    public static IReadOnlyList<Stream> Streams(JsonObject reply)
    {
        if (!IsSuccess(reply)) return Array.Empty<Stream>();
        List<JsonObject> listItems = new();
        // Data can be a plain array of objects or an object of groups. For groups, keys are
        // scanned in ordinal order and the first array in which any item has an index is used.
        if (ObjectList(reply["data"]) is { } direct) listItems = direct;
        else if (reply["data"] is JsonObject data)
        {
            foreach (string key in data.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal))
            {
                if (ObjectList(data[key]) is { } grouped && grouped.Any(o => o["index"] != null))
                {
                    listItems = grouped;
                    break;
                }
            }
        }

        List<Stream> result = new();
        foreach (JsonObject item in listItems)
        {
            // Items without an integer index or without a switch are skipped.
            if (BrandJson.AsInt(item["index"]) is not int index || item["switch"] == null) continue;
            string protocol = BrandJson.AsString(item["protocol"]) ?? BrandJson.AsString(item["service"]) ?? "";
            // The name falls back from name to desc to the protocol; the protocol itself falls
            // back from protocol to service to "".
            string name = NonEmpty(BrandJson.AsString(item["name"])) ?? NonEmpty(BrandJson.AsString(item["desc"])) ?? protocol;
            result.Add(new Stream(index, name, protocol, BrandJson.AsInt(item["switch"]) == 1));
        }
        // The result is sorted by Index, whatever order the reply listed the items in.
        return result.OrderBy(s => s.Index).ToList();
    }

    public static IReadOnlyList<RecordingTask> RecordingTasks(JsonObject reply)
    {
        // Data must be an array made only of objects. Items without a string id are skipped, and a
        // missing name falls back to the id.
        if (!IsSuccess(reply) || ObjectList(reply["data"]) is not { } items) return Array.Empty<RecordingTask>();
        List<RecordingTask> tasks = new();
        foreach (JsonObject item in items)
        {
            if (BrandJson.AsString(item["id"]) is not { } id) continue;
            string status = BrandJson.AsString(item["status"])
                            ?? BrandJson.AsInt(item["status"])?.ToString(CultureInfo.InvariantCulture) ?? "";
            tasks.Add(new RecordingTask(id, BrandJson.AsString(item["name"]) ?? id, status));
        }
        return tasks;
    }

    public static JsonObject? ExposureData(JsonObject reply) => IsSuccess(reply) && reply["data"] is JsonObject d ? d : null;
    /// <summary>
    /// A missing bias reads as 0.
    /// </summary>
    public static int ExposureBias(JsonObject data) => BrandJson.AsInt(data["bias"]) ?? 0;

    /// <summary>
    /// Takes the data object, not the reply, so no status check happens here; all three values must
    /// be integers or the result is null.
    /// </summary>
    public static ImageValues? ParseImage(JsonObject data) =>
        BrandJson.AsInt(data["brightness"]) is int b && BrandJson.AsInt(data["contrast"]) is int c && BrandJson.AsInt(data["sharpness"]) is int s
            ? new ImageValues(b, c, s)
            : null;

    /// <summary>
    /// Reads key.selected_id. It gives null when the key is not an object or the id is not an
    /// integer.
    /// </summary>
    private static int? Selected(JsonObject o, string key) => (o[key] as JsonObject) is { } sel ? BrandJson.AsInt(sel["selected_id"]) : null;
    private static JsonObject Sel(int id) => new() { ["selected_id"] = id };

    /// <summary>
    /// An array gives its first element, and an empty array gives null. A scalar is read directly,
    /// so the fields of SetAudioVolume accept either form.
    /// </summary>
    private static int? FirstInt(JsonNode? node) => node is JsonArray arr ? (arr.Count > 0 ? BrandJson.AsInt(arr[0]) : null) : BrandJson.AsInt(node);

    private static List<JsonObject>? ObjectList(JsonNode? node)
    {
        // One element that is not an object rejects the whole array, so mixed arrays give null
        // instead of a partial list.
        if (node is not JsonArray arr) return null;
        var result = new List<JsonObject>();
        foreach (JsonNode? child in arr)
        {
            if (child is not JsonObject o) return null;
            result.Add(o);
        }
        return result;
    }

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    public enum RecordingCommand { Stop = 0, Start = 1, Pause = 2, Resume = 3 }

    /// <summary>
    /// Equality compares the path and the serialized JSON, so two separately built requests with
    /// the same content are equal and hash alike.
    /// </summary>
    public sealed class Request : IEquatable<Request>
    {
        public Request(string path, JsonObject body)
        {
            Path = path;
            Body = body;
        }

        public string Path { get; }
        public JsonObject Body { get; }

        /// <summary>
        /// Data and Json serialize Body again on each read, so they reflect any change made to Body
        /// after construction.
        /// </summary>
        public byte[] Data => BrandJson.Compact(Body, true);
        public string Json => BrandJson.CompactString(Body, true);

        public bool Equals(Request? other) => other != null && Path == other.Path && Json == other.Json;
        public override bool Equals(object? obj) => Equals(obj as Request);
        public override int GetHashCode() => HashCode.Combine(Path, Json);
    }
}
