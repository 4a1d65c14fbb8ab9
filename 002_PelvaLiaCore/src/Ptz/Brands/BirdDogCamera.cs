/*
 * Talks to a BirdDog camera over HTTP. ReadAsync picks a list of setup endpoints, GETs each one
 * and folds every JSON object it gets back into an immutable BirdDogState through Apply, so a
 * field missing from a response keeps its previous value. The static factories each build a
 * one-field write for a single endpoint. A write is either sent directly with WriteAsync or handed
 * to QueueWrite, which steps WriteGeneration before and after each send. The Int and String
 * readers tolerate the mixed number, string and boolean encodings the device returns.
 */
using System.Globalization;
using System.Text.Json;

namespace PelvaLia.Core.Ptz.Brands;

// BirdDog proprietary HTTP API, all on port 8080: bulk reads return {"Name": Value, ...},
// writes POST back the same object. Values arrive as JSON numbers and as strings.
public sealed class BirdDogCamera
{
    public const int Port = 8080;

    private readonly ICameraHttpClient _client;
    private int _writeGeneration;
    private readonly KeyedLatestQueue _writes = new();

    public BirdDogCamera(ICameraHttpClient client) { _client = client; }

    // Moves when a queued write starts and again when it finishes, so a read
    // that overlapped a write can be recognised and dropped.
    public int WriteGeneration => Volatile.Read(ref _writeGeneration);

    /// <summary>
    /// Any endpoint not listed, Tally included, falls to the default arm, so
    /// Path(BirdDogEndpoint.Tally) is "/tally".
    /// </summary>
    public static string Path(BirdDogEndpoint e) => "/" + e switch
    {
        BirdDogEndpoint.About => "about",
        BirdDogEndpoint.Exposure => "birddogexpsetup",
        BirdDogEndpoint.WhiteBalance => "birddogwbsetup",
        BirdDogEndpoint.Picture => "birddogpicsetup",
        BirdDogEndpoint.Advanced => "birddogadvancesetup",
        BirdDogEndpoint.Encode => "encodesetup",
        _ => "tally"
    };

    // /version returns a bare model name ("P100").
    public async Task<(string Model, BirdDogModel? Id)> ReadModelAsync(CancellationToken ct = default)
    {
        var resp = await _client.GetAsync("/version", ct).ConfigureAwait(false);
        // A non-2xx reply throws instead of returning an empty model. The body is trimmed so
        // surrounding whitespace does not reach Detect, and Id is nullable, so the caller still
        // gets the raw model text when Detect yields no model.
        if (!resp.IsSuccess) throw new HttpRequestException("Bad server response");
        var model = resp.Text.Trim();
        return (model, BirdDogModelInfo.Detect(model));
    }

    /// <summary>
    /// Threads the passed state through Apply in list order, so a later endpoint overwrites what an
    /// earlier one set: Advanced is appended after Picture, so its Brightness wins when both
    /// answer.
    /// </summary>
    public async Task<BirdDogState> ReadAsync(
        BirdDogModel? model,
        BirdDogState state,
        CancellationToken ct = default)
    {
        // The advanced and tally endpoints are read only where the model uses them.
        int answered = 0;
        var endpoints = new List<BirdDogEndpoint>
            { BirdDogEndpoint.About, BirdDogEndpoint.Exposure, BirdDogEndpoint.WhiteBalance,
              BirdDogEndpoint.Picture, BirdDogEndpoint.Encode };
        // Uses the FirmwareMajor of the incoming state, before this pass's About response is
        // applied, so a firmware change only alters the endpoint list on the next read.
        if (model is { } m && BirdDogModelInfo.Brightness(m, state.FirmwareMajor)?.Endpoint ==
            BirdDogEndpoint.Advanced) endpoints.Add(BirdDogEndpoint.Advanced);
        if (model is { } m2 && BirdDogModelInfo.TallyKind(m2) == BirdDogTallyKind.Onboard)
            endpoints.Add(BirdDogEndpoint.Tally);

        Exception? lastError = null;
        foreach (var endpoint in endpoints)
        {
            // Honour cancellation between the per-endpoint GETs as well.
            ct.ThrowIfCancellationRequested();
            try
            {
                var resp = await _client.GetAsync(Path(endpoint), ct).ConfigureAwait(false);
                // A non-2xx status or non-object body skips the endpoint without setting
                // lastError, so if every endpoint fails this way the fallback FormatException is
                // thrown.
                if (!resp.IsSuccess) continue;
                // ParseObject hands over ownership of the document; using disposes it after Apply
                // has copied strings and ints out of the elements.
                using var json = ParseObject(resp.Data);
                if (json == null) continue;
                state = Apply(json.RootElement, endpoint, state);
                answered += 1;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { lastError = ex; }
        }
        // One parsed endpoint is enough: if About and Exposure answer but Picture throws, the
        // partly refreshed state is returned. Only the last exception is kept for the all-failed
        // case.
        if (answered == 0) throw lastError ?? new FormatException("Cannot parse response");
        return state;
    }

    public async Task<bool> WriteAsync(BirdDogWrite write, CancellationToken ct = default)
    {
        // Fields becomes one flat object of strings, e.g. Iris(5) posts {"IrisLevel":"5"} to
        // /birddogexpsetup.
        var body = JsonSerializer.Serialize(write.Fields);
        var resp = await _client.PostJsonAsync(Path(write.Endpoint), body, ct).ConfigureAwait(false);
        // A rejected write is reported as false, not thrown; only exceptions from the client
        // itself propagate.
        return resp.IsSuccess;
    }

    public void QueueWrite(string key, BirdDogWrite write)
    {
        // The job takes its token from the queue, and WriteAsync's success flag is discarded here,
        // so a rejected queued write goes unreported.
        _writes.Enqueue(key, async ct =>
        {
            // Each job adds exactly two; the finally makes the second step happen even when the
            // send throws or is cancelled, so a read taken across the window sees a changed value.
            Interlocked.Increment(ref _writeGeneration);
            try { await WriteAsync(write, ct).ConfigureAwait(false); }
            finally { Interlocked.Increment(ref _writeGeneration); }
        });
    }

    // Resolves once the write queue is idle.
    public Task WhenWritesIdle => _writes.WhenIdle;

    public void CancelWrites() => _writes.Cancel();

    // Top-level JSON object; null for anything else.
    public static JsonDocument? ParseObject(byte[] data)
    {
        try
        {
            // The caller owns a returned document and must dispose it; a non-object root such as
            // an array or bare number is disposed here before null is returned.
            var doc = JsonDocument.Parse(data);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
            return null;
        }
        catch (JsonException) { return null; }
    }

    private static bool TryGet(JsonElement json, string key, out JsonElement value)
        => json.TryGetProperty(key, out value);

    public static int? Int(JsonElement? value)
    {
        if (value is not { } v) return null;
        // Number, numeric string or bool. Anything else is null.
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                // Integers go through Int64, so values past int range wrap (4294967297 -> 1);
                // non-integral numbers truncate toward zero (12.7 -> 12).
                return v.TryGetInt64(out long i) ? (int)i : (int)v.GetDouble();
            case JsonValueKind.True: return 1;
            case JsonValueKind.False: return 0;
            case JsonValueKind.String:
            {
                // Spaces and tabs are trimmed, then a signed integer is tried before a float
                // parse, so " -3 " gives -3 and "12.5" gives 12.
                var t = (v.GetString() ?? "").Trim([' ', '\t']);
                if (int.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n)) return n;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return (int)d;
                return null;
            }
            default:
                return null;
        }
    }

    public static string? String(JsonElement? value)
    {
        if (value is not { } v) return null;
        // Numbers keep their raw JSON text, so 1.50 stays "1.50" rather than being reformatted.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => null
        };
    }

    /// <summary>
    /// A missing key gives null, which makes Apply fall back to the prior field value.
    /// </summary>
    private static JsonElement? Get(JsonElement json, string key)
        => TryGet(json, key, out var v) ? v : null;

    // Leading digit run of the firmware string ("7.1.0" -> 7; text-only -> null).
    public static int? FirmwareMajor(string? firmware)
    {
        if (firmware == null) return null;
        int i = 0;
        while (i < firmware.Length && !char.IsAsciiDigit(firmware[i])) i++;
        int j = i;
        while (j < firmware.Length && char.IsAsciiDigit(firmware[j])) j++;
        // For "v7.1.0" i skips the "v", j stops at the "." and "7" parses to 7. An empty or
        // digit-free string leaves an empty span that fails to parse, as does a digit run too long
        // for int; both give null.
        return int.TryParse(firmware.AsSpan(i, j - i), out int n) ? n : null;
    }

    // Maps the rate after the VideoFormat's resolution and scan letter onto a
    // frame-rate class; anything unrecognised is the 60 class.
    public static BirdDogFrameRate ParseFrameRate(string videoFormat)
    {
        int digitEnd = 0;
        while (digitEnd < videoFormat.Length && char.IsDigit(videoFormat[digitEnd])) digitEnd++;
        // For "1080p59.94" the digits end at 4, the "p" is skipped and "59.94" lands in F60.
        // "1080i50" gives F50, "2160p23.98" gives F24, and an empty string matches "" and gets the
        // 60 class.
        if (digitEnd < videoFormat.Length) digitEnd++; // skip the first tail character
        return videoFormat[digitEnd..] switch
        {
            "23.98" or "24" => BirdDogFrameRate.F24,
            "25" or "50" => BirdDogFrameRate.F50,
            _ => BirdDogFrameRate.F60
        };
    }

    /// <summary>
    /// Each case returns a copy that changes only the fields its endpoint carries. A missing or
    /// unparseable value keeps the field from s, so a partial response never clears state.
    /// </summary>
    public static BirdDogState Apply(JsonElement json, BirdDogEndpoint endpoint, BirdDogState s)
    {
        switch (endpoint)
        {
            case BirdDogEndpoint.About:
                return s with
                {
                    HostName = String(Get(json, "HostName")) ?? s.HostName,
                    Firmware = String(Get(json, "FirmwareVersion")) ?? s.Firmware,
                    Hardware = String(Get(json, "HardwareVersion")) ?? s.Hardware
                };
            case BirdDogEndpoint.Exposure:
            {
                // Any ExpCompEn string other than a case-insensitive "On" means disabled, while a
                // missing key leaves the flag unchanged.
                var expCompEn = String(Get(json, "ExpCompEn"));
                return s with
                {
                    ExposureMode = String(Get(json, "ExpMode")) ?? s.ExposureMode,
                    Iris = Int(Get(json, "IrisLevel")) is { } iris ? iris : s.Iris,
                    Gain = Int(Get(json, "GainLevel")) is { } gain ? gain : s.Gain,
                    Shutter = Int(Get(json, "ShutterSpeed")) is { } sh ? sh : s.Shutter,
                    ExposureCompEnabled = expCompEn == null
                        ? s.ExposureCompEnabled
                        : string.Equals(expCompEn, "On", StringComparison.OrdinalIgnoreCase),
                    ExposureCompLevel = Int(Get(json, "ExpCompLvl")) is { } ecl ? ecl : s.ExposureCompLevel
                };
            }
            case BirdDogEndpoint.WhiteBalance:
            {
                // Red/blue come from RedGain/BlueGain, or RTuning/BTuning where those are absent.
                var rMode = Get(json, "WbMode");
                return s with
                {
                    WhiteBalanceMode = String(rMode) ?? s.WhiteBalanceMode,
                    ColorTemperature = Int(Get(json, "ColorTemp")) is { } ct ? ct : s.ColorTemperature,
                    RedGain = Int(Get(json, "RedGain") ?? Get(json, "RTuning")) is { } r ? r : s.RedGain,
                    BlueGain = Int(Get(json, "BlueGain") ?? Get(json, "BTuning")) is { } b ? b : s.BlueGain,
                };
            }
            case BirdDogEndpoint.Picture:
                return s with
                {
                    Brightness = Int(Get(json, "Brightness")) is { } bv ? bv : s.Brightness,
                    Contrast = Int(Get(json, "Contrast")) is { } cv ? cv : s.Contrast,
                    Saturation = Int(Get(json, "Color")) is { } co ? co : s.Saturation,
                    Sharpness = Int(Get(json, "Sharpness")) is { } sv ? sv : s.Sharpness
                };
            case BirdDogEndpoint.Advanced:
                // Only brightness is read from the advanced setup.
                return s with
                {
                    Brightness = Int(Get(json, "Brightness")) is { } av ? av : s.Brightness
                };
            case BirdDogEndpoint.Encode:
            {
                // NDIAudio and TallyMode are compared case-sensitively, so any other text, e.g.
                // "NDIAudioMute" or "TallyOff", sets the flag false.
                var rNdiAudio = String(Get(json, "NDIAudio"));
                var rTally = String(Get(json, "TallyMode"));
                return s with
                {
                    VideoFormat = String(Get(json, "VideoFormat")) ?? s.VideoFormat,
                    NdiAudioAnalog = rNdiAudio == null
                        ? s.NdiAudioAnalog
                        : rNdiAudio == "NDIAudioAnalog",
                    TallyModeOn = rTally == null
                        ? s.TallyModeOn
                        : rTally == "TallyOn"
                };
            }
            // Reached for Tally and for any other endpoint value. The rest flag is true only for a
            // case-insensitive "white", so "Off" or any other text means false.
            default:
            {
                // /tally: onboard tally state and its rest colour.
                var rOn = String(Get(json, "tally_state"));
                var rWhite = String(Get(json, "tally_rest_state"));
                return s with
                {
                    OnboardTallyOn = rOn == null ? s.OnboardTallyOn : string.Equals(rOn, "On", StringComparison.OrdinalIgnoreCase),
                    TallyRestWhite = rWhite == null ? s.TallyRestWhite : string.Equals(rWhite, "white", StringComparison.OrdinalIgnoreCase)
                };
            }
        }
    }

    // Every value is sent as a JSON string.
    private static BirdDogWrite W(BirdDogEndpoint e, string key, string value)
        => new(e, new Dictionary<string, string>([new(key, value)]));

    /// <summary>
    /// Ints are formatted with the invariant culture, so a level of -3 is sent as "-3" whatever the
    /// machine's locale.
    /// </summary>
    public static BirdDogWrite ExposureMode(string id) => W(BirdDogEndpoint.Exposure, "ExpMode", id);
    public static BirdDogWrite Iris(int v) => W(BirdDogEndpoint.Exposure, "IrisLevel", v.ToString(CultureInfo.InvariantCulture));
    public static BirdDogWrite Gain(int v) => W(BirdDogEndpoint.Exposure, "GainLevel", v.ToString(CultureInfo.InvariantCulture));
    public static BirdDogWrite Shutter(int v) => W(BirdDogEndpoint.Exposure, "ShutterSpeed", v.ToString(CultureInfo.InvariantCulture));
    public static BirdDogWrite ExposureCompEnabled(bool on) => W(BirdDogEndpoint.Exposure, "ExpCompEn", on ? "On" : "Off");
    public static BirdDogWrite ExposureCompLevel(int v) => W(BirdDogEndpoint.Exposure, "ExpCompLvl", v.ToString(CultureInfo.InvariantCulture));

    public static BirdDogWrite WhiteBalanceMode(string id) => W(BirdDogEndpoint.WhiteBalance, "WbMode", id);
    public static BirdDogWrite ColorTemperature(int kelvin) => W(BirdDogEndpoint.WhiteBalance, "ColorTemp", kelvin.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Firmware major 6 writes RTuning; any other major, including an unknown null, writes RedGain.
    /// The read side accepts either key.
    /// </summary>
    public static BirdDogWrite RedGain(int v, int? firmwareMajor) =>
        W(BirdDogEndpoint.WhiteBalance, firmwareMajor == 6 ? "RTuning" : "RedGain", v.ToString(CultureInfo.InvariantCulture));
    public static BirdDogWrite BlueGain(int v, int? firmwareMajor) =>
        W(BirdDogEndpoint.WhiteBalance, firmwareMajor == 6 ? "BTuning" : "BlueGain", v.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Expression-bodied property, so each access builds a new write object.
    /// </summary>
    public static BirdDogWrite OnePush => W(BirdDogEndpoint.WhiteBalance, "OnePushTrigger", "Take");

    /// <summary>
    /// Any endpoint other than Advanced routes to Picture, e.g. Brightness(40,
    /// BirdDogEndpoint.Encode) still posts to /birddogpicsetup.
    /// </summary>
    public static BirdDogWrite Brightness(int v, BirdDogEndpoint endpoint) =>
        W(endpoint == BirdDogEndpoint.Advanced ? BirdDogEndpoint.Advanced : BirdDogEndpoint.Picture, "Brightness",
            v.ToString(CultureInfo.InvariantCulture));
    public static BirdDogWrite Contrast(int v) => W(BirdDogEndpoint.Picture, "Contrast", v.ToString(CultureInfo.InvariantCulture));
    // Saturation's wire field is "Color".
    public static BirdDogWrite Saturation(int v) => W(BirdDogEndpoint.Picture, "Color", v.ToString(CultureInfo.InvariantCulture));
    public static BirdDogWrite Sharpness(int v) => W(BirdDogEndpoint.Picture, "Sharpness", v.ToString(CultureInfo.InvariantCulture));

    public static BirdDogWrite NdiAudio(bool analog) => W(BirdDogEndpoint.Encode, "NDIAudio", analog ? "NDIAudioAnalog" : "NDIAudioMute");
    public static BirdDogWrite TallyMode(bool on) => W(BirdDogEndpoint.Encode,
        "TallyMode", on ? "TallyOn" : "TallyOff");

    /// <summary>
    /// Posted to /tally through Path's default arm, the same path the read side uses.
    /// </summary>
    public static BirdDogWrite OnboardTally(bool on) => W(BirdDogEndpoint.Tally,
        "tally_state", on ? "On" : "Off");

    // White or off.
    public static BirdDogWrite TallyRest(bool white) => W(BirdDogEndpoint.Tally,
        "tally_rest_state", white ? "white" : "Off");
}
