/*
 * Builds the VISCA byte commands and the HTTP readback query for a Telycam camera, parses the JSON
 * reply into a TelycamReadback, and builds Vaddio telnet command strings and cleans their replies.
 * The command builders are static and pure. A TelycamCamera instance only passes bytes to its
 * injected VISCA transport and, if it was given an HTTP client, fetches readback. Readback runs
 * ReadbackPath, then a GET, then ParseReadback; the mode strings it returns are then mapped to
 * enums after Normalized. Vaddio replies go through ReplyLines before IsError checks them.
 */
namespace PelvaLia.Core.Ptz.Brands;

using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Each numeric field is null when its key is missing or holds a kind other than a number or
/// boolean.
/// </summary>
public sealed record TelycamReadback(
    int? Brightness,
    int? Sharpness,
    int? Contrast,
    int? Saturation,
    int? Gamma,
    string WhiteBalanceMode,
    string ExposureMode,
    string FocusMode)
{
    /// <summary>
    /// Every setting not matched above, Gamma included, falls through to Gamma.
    /// </summary>
    public int? Value(TelycamImageSetting s) => s switch
    {
        TelycamImageSetting.Brightness => Brightness,
        TelycamImageSetting.Sharpness => Sharpness,
        TelycamImageSetting.Saturation => Saturation,
        TelycamImageSetting.Contrast => Contrast,
        _ => Gamma,
    };
}

public sealed class TelycamCamera
{
    public const int ViscaFallbackPort = 52381;

    private readonly IViscaTransport viscaTransport;
    private readonly ICameraHttpClient? http;

    // One-push WB trigger and one-push AF.
    public static readonly byte[] WhiteBalanceOnePushTrigger = { 0x81, 0x01, 0x04, 0x10, 0x05, 0xFF };

    public static readonly byte[] OnePushFocus = { 0x81, 0x01, 0x04, 0x18, 0x01, 0xFF };

    public TelycamCamera(IViscaTransport visca, ICameraHttpClient? http = null)
    {
        this.viscaTransport = visca;
        this.http = http;
    }

    // MARK: - VISCA command builders (pure, testable)

    private static byte Byte(int value, int low, int high)
        => (byte)Math.Min(Math.Max(value, low), high);

    /// <summary>
    /// Clamps to 0–255 and splits into high and low nibbles, for example 0x3C gives {0x03, 0x0C}.
    /// </summary>
    private static byte[] Nibbles(int value)
    {
        var b = Byte(value, 0, 255);
        return new byte[] { (byte)(b >> 4), (byte)(b & 0x0F) };
    }

    /// <summary>
    /// The enum's underlying value is sent as the mode byte, so its numbering must match the wire
    /// codes.
    /// </summary>
    public static byte[] WhiteBalance(TelycamWhiteBalance mode)
        => new byte[] { 0x81, 0x01, 0x04, 0x35, (byte)mode, 0xFF };

    /// <summary>Kelvin clamped to 1800–10000, sent as four nibbles after 0x2A.</summary>
    public static byte[] ColorTemperature(int kelvin)
    {
        // For example 5600 is 0x15E0 and is sent as 01 05 0E 00; 20000 clamps to 10000 = 0x2710,
        // sent as 02 07 01 00.
        var v = Math.Min(Math.Max(kelvin, 1800), 10000);
        return new byte[]
        {
            0x81, 0x01, 0x04, 0x2A,
            (byte)((v >> 12) & 0x0F), (byte)((v >> 8) & 0x0F), (byte)((v >> 4) & 0x0F), (byte)(v & 0x0F),
            0xFF,
        };
    }

    /// <summary>
    /// Unlike WhiteBalance, the mode byte comes from TelycamEnums.Code rather than a cast.
    /// </summary>
    public static byte[] Exposure(TelycamExposure mode)
        => new byte[] { 0x81, 0x01, 0x04, 0x39, TelycamEnums.Code(mode), 0xFF };

    public static byte[] Image(TelycamImageSetting setting, int value)
    {
        // The level is clamped to 0–15, so n[0] is always 0 and n[1] carries the level; for
        // example 20 becomes 15 and is sent as 00 0F. The fallback case (gamma) sends the level as
        // one plain byte.
        var level = Byte(value, 0x00, 0x0F);
        var n = Nibbles(level);
        return setting switch
        {
            TelycamImageSetting.Brightness =>
                new byte[] { 0x81, 0x01, 0x04, 0xA4, 0x00, 0x00, n[0], n[1], 0xFF },
            TelycamImageSetting.Sharpness =>
                new byte[] { 0x81, 0x01, 0x04, 0x42, 0x00, 0x00, n[0], n[1], 0xFF },
            TelycamImageSetting.Saturation =>
                new byte[] { 0x81, 0x01, 0x04, 0xA1, 0x00, 0x00, n[0], n[1], 0xFF },
            TelycamImageSetting.Contrast =>
                new byte[] { 0x81, 0x01, 0x04, 0xA2, 0x00, 0x00, n[0], n[1], 0xFF },
            _ => new byte[] { 0x81, 0x01, 0x04, 0x5B, level, 0xFF },
        };
    }

    /// <summary>38=2 on / 38=3 off.</summary>
    public static byte[] AutoFocus(bool on)
    {
        var bytes = new byte[] { 0x81, 0x01, 0x04, 0x38, 0x00, 0xFF };
        bytes[4] = (byte)(on ? 0x02 : 0x03);
        return bytes;
    }

    public static byte[] Tracking(bool on)
        => new byte[] { 0x81, 0x01, 0x04, 0xC8, (byte)(on ? 0x01 : 0x00), 0xFF };

    /// <summary>
    /// One byte longer than Tracking: the on byte 0x01 is always present, followed by the mode
    /// value.
    /// </summary>
    public static byte[] TrackingModeBytes(TelycamTrackingMode mode)
        => new byte[] { 0x81, 0x01, 0x04, 0xC8, 0x01, (byte)mode, 0xFF };

    /// <summary>7E 01 0B: preset recall speed 2–24.</summary>
    public static byte[] PresetRecallSpeed(int speed)
        => new byte[] { 0x81, 0x01, 0x7E, 0x01, 0x0B, 0x00, Byte(speed, 2, 24), 0xFF };

    /// <summary>7E 01 2B: preset zoom speed 0–7.</summary>
    public static byte[] PresetZoomSpeed(int speed)
        => new byte[] { 0x81, 0x01, 0x7E, 0x01, 0x2B, 0x00, Byte(speed, 0, 7), 0xFF };

    /// <summary>
    /// Percent-encodes the UTF-8 bytes of the text, leaving ASCII letters, digits
    /// and -_.!~*'() as they are.
    /// </summary>
    public static string EncodeUriComponent(string text)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            // The char is used only for the ASCII test; every byte of 0x80 or above is escaped, so
            // "é" (C3 A9) becomes "%C3%A9" and a space becomes "%20".
            var c = (char)b;
            if (b < 0x80 && (char.IsAsciiLetterOrDigit(c) || "-_.!~*'()".Contains(c)))
            {
                sb.Append(c);
            }
            else
            {
                sb.Append('%').Append(b.ToString("X2"));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// HTTP query path asking for the ReadbackKeys fields of group "image".
    /// </summary>
    public static string ReadbackPath()
    {
        // This produces {"image":{"WB_mode":true,...}}, with one field per key in ReadbackKeys
        // order, and the whole JSON is percent-encoded as its own query parameter after func.
        var fields = string.Join(",", ReadbackKeys.Select(k => $"\"{k}\":true"));
        // Only the JSON is encoded (for example "{" becomes %7B and a quote becomes %22), and it
        // follows "&" as a bare item with no parameter name.
        return "/cgi-bin/web.fcgi?func=get&"
            + EncodeUriComponent($"{{\"image\":{{{fields}}}}}");
    }

    public static TelycamReadback? ParseReadback(byte[] data)
    {
        // Returns null when the data is not a JSON object or when "image" is missing or is not an
        // object.
        if (BrandJson.ParseObject(data)?["image"] is not JsonObject image)
        {
            return null;
        }

        return new TelycamReadback(
            Int("brightness"), Int("sharpness"), Int("contrast"), Int("saturation"),
            Int("gamma"), Str("WB_mode"), Str("exposure_mode"), Str("focus_mode"));

        // A missing key gives a null node, so the result is null; true maps to 1, false to 0, and
        // strings or other kinds map to null.
        int? Int(string key) => (image[key] as JsonValue) switch
        {
            { } v when v.GetValueKind() == JsonValueKind.Number => BrandJson.AsInt(v),
            { } v when v.GetValueKind() == JsonValueKind.True => 1,
            { } v when v.GetValueKind() == JsonValueKind.False => 0,
            _ => null,
        };

        string Str(string key) => BrandJson.AsString(image[key]);
    }

    // Normalized enum strings: lowercase, letters and digits only.
    public static string Normalized(string text)
        => new string(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Returns the first mode in enum declaration order whose readback names include the normalized
    /// text; for example "Auto-WB" is matched as "autowb". Returns null if nothing matches.
    /// </summary>
    public static TelycamWhiteBalance? WhiteBalanceFromReadback(string text)
    {
        var n = Normalized(text);
        foreach (TelycamWhiteBalance mode in Enum.GetValues(typeof(TelycamWhiteBalance)))
        {
            if (TelycamEnums.ReadbackNames(mode).Contains(n))
            {
                return mode;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same first-match lookup as WhiteBalanceFromReadback.
    /// </summary>
    public static TelycamExposure? ExposureFromReadback(string text)
    {
        var n = Normalized(text);
        foreach (TelycamExposure mode in Enum.GetValues(typeof(TelycamExposure)))
        {
            if (TelycamEnums.ReadbackNames(mode).Contains(n))
            {
                return mode;
            }
        }

        return null;
    }

    /// <summary>
    /// For example "Manual Focus" normalizes to "manualfocus" and gives false; any unrecognised
    /// text gives null.
    /// </summary>
    public static bool? IsAutoFocusFromReadback(string text) => Normalized(text) switch
    {
        "auto" or "autofocus" or "af" => true,
        "manual" or "manualfocus" or "mf" => false,
        _ => null,
    };

    /// <summary>
    /// This order sets the field order in the ReadbackPath JSON, and the names match the keys
    /// ParseReadback reads.
    /// </summary>
    public static readonly IReadOnlyList<string> ReadbackKeys =
        new[] { "WB_mode", "exposure_mode", "focus_mode", "brightness", "sharpness",
                "contrast", "saturation", "gamma" };

    // MARK: - I/O

    public Task SendAsync(byte[] bytes, CancellationToken ct = default) => viscaTransport.SendAsync(bytes, ct);

    /// <summary>
    /// Reads the image settings back over HTTP; null without an HTTP client or on failure.
    /// </summary>
    public async Task<TelycamReadback?> ReadAsync(CancellationToken ct = default)
    {
        // With no HTTP client, no request is made.
        if (http == null)
        {
            return null;
        }

        var response = await http.GetAsync(ReadbackPath(), ct).ConfigureAwait(false);
        // A failed response gives null, and so does a successful one whose body does not parse.
        return response.IsSuccess ? ParseReadback(response.Data) : null;
    }
}

/// <summary>Vaddio RoboSHOT telnet control (port 23).</summary>
/// <remarks>
/// Command strings only. Replies may carry a DEL (0x7F) character and a "&gt;"
/// prompt — filter with the string ops below instead of matching raw reply text.
/// </remarks>
public static class VaddioTelnet
{
    public const int Port = 23;

    public const string FocusNear = "camera focus near";
    public const string FocusFar = "camera focus far";
    public const string FocusStop = "camera focus stop";
    public const string Reboot = "system reboot";

    /// <summary>
    /// CcuSet does not apply these ranges itself.
    /// </summary>
    public static (int Low, int High) IrisRange => (0, 11);

    public static (int Low, int High) GainRange => (0, 11);

    public static (int Low, int High) DetailRange => (0, 15);

    public static (int Low, int High) ChromaRange => (0, 14);

    public static (int Low, int High) GammaRange => (-64, 64);

    public static (int Low, int High) ColorGainRange => (0, 255);

    public static readonly IReadOnlyList<string> ReadbackCommands =
        new[]
        {
            "camera standby get",
            "video mute get",
            "camera led get",
            "camera focus mode get",
            "camera ccu get all",
        };

    private static string OnOff(bool on) => on ? "on" : "off";

    public static string Standby(bool on) => "camera standby " + OnOff(on);

    public static string VideoMute(bool on) => "video mute " + OnOff(on);

    public static string Led(bool on) => "camera led " + OnOff(on);

    public static string FocusMode(bool auto) => "camera focus mode " + (auto ? "auto" : "manual");

    public static string CcuSet(string param, bool on) => "camera ccu set " + param + " " + OnOff(on);

    /// <summary>
    /// Invariant formatting keeps the output, for example "-12" for gamma, the same under any
    /// locale.
    /// </summary>
    public static string CcuSet(string param, int value)
        => "camera ccu set " + param + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Any reply line reporting an error (error/invalid/unknown/not allowed).</summary>
    public static bool IsError(IEnumerable<string> lines)
        => lines.Any(line =>
        {
            // This is a case-insensitive substring test, so a matching word anywhere in a line
            // counts, even inside a reported value.
            var lower = line.ToLowerInvariant();
            return lower.Contains("error") || lower.Contains("invalid")
                || lower.Contains("unknown") || lower.Contains("not allowed");
        });

    /// <summary>Non-empty reply lines that are neither "OK" nor an echo of the command.</summary>
    public static List<string> ReplyLines(string raw, string command)
    {
        var lines = new List<string>();
        // DEL characters are removed before splitting, and the empty slices left between "\r" and
        // "\n" are dropped below.
        foreach (var slice in raw.Replace("\x7F", "").Split(new[] { '\r', '\n' }))
        {
            var line = slice.Trim(' ', '\t');
            // Only one trailing prompt character is removed; for example "camera led get\r\nled:
            // on\r\n>" from command "camera led get" yields just ["led: on"], because a lone ">"
            // trims to empty.
            if (line.EndsWith('>'))
            {
                line = line[..^1].Trim(' ', '\t');
            }

            // These comparisons are exact and case-sensitive, so "ok" or an echo with different
            // spacing is kept.
            if (line.Length == 0 || line == "OK" || line == command)
            {
                continue;
            }

            lines.Add(line);
        }

        return lines;
    }
}
