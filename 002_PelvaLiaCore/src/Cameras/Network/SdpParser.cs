using System.Globalization;

namespace PelvaLia.Core.Cameras.Network;

/// <summary>
/// The video stream a camera's session description offers: codec, payload type, the track's
/// control address and the parameter sets given out of band.
/// </summary>
public sealed record SdpVideo(
    RtspVideoCodec Codec,
    int PayloadType,
    int ClockRate,
    string? Control,
    IReadOnlyList<byte[]> Vps,
    IReadOnlyList<byte[]> Sps,
    IReadOnlyList<byte[]> Pps);

/// <summary>
/// A parsed session description. <see cref="Video"/> is null when no usable video track was
/// offered; <see cref="UnsupportedVideoEncoding"/> then names the encoding that was.
/// </summary>
public sealed record SdpDescription(SdpVideo? Video, string? UnsupportedVideoEncoding);

/// <summary>Reads the video track out of an RTSP DESCRIBE answer (RFC 4566, 6184, 7798).</summary>
public static class SdpParser
{
    public static SdpDescription Parse(string sdp)
    {
        string? unsupported = null;
        foreach (var media in Sections(sdp))
        {
            var header = media[0][2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (header.Length < 4 || header[0] != "video") continue;
            // The first payload type offered is the one the camera prefers.
            if (!int.TryParse(header[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pt)) continue;

            string? encoding = null, control = null, fmtp = null;
            int clock = 90000;
            foreach (var line in media.Skip(1))
            {
                if (Attribute(line, "rtpmap") is { } map && PayloadOf(map, out var rest) == pt)
                {
                    var parts = rest.Split('/');
                    encoding = parts[0].Trim().ToUpperInvariant();
                    if (parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c)) clock = c;
                }
                else if (Attribute(line, "fmtp") is { } f && PayloadOf(f, out var p) == pt) fmtp = p;
                else if (Attribute(line, "control") is { } ctl) control = ctl.Trim();
            }
            // Static payload type 26 is Motion JPEG and comes without an rtpmap line.
            encoding ??= pt == 26 ? "JPEG" : $"payload {pt}";

            RtspVideoCodec codec;
            if (encoding == "H264") codec = RtspVideoCodec.H264;
            else if (encoding is "H265" or "HEVC") codec = RtspVideoCodec.Hevc;
            else { unsupported ??= encoding; continue; }

            var parameters = Parameters(fmtp);
            var vps = new List<byte[]>();
            var sps = new List<byte[]>();
            var pps = new List<byte[]>();
            if (codec == RtspVideoCodec.H264)
            {
                // sprop-parameter-sets lists SPS and PPS together; each is sorted by its NAL type.
                foreach (var nal in Base64List(parameters.GetValueOrDefault("sprop-parameter-sets")))
                {
                    var type = nal[0] & 0x1F;
                    if (type == 7) sps.Add(nal);
                    else if (type == 8) pps.Add(nal);
                }
            }
            else
            {
                vps.AddRange(Base64List(parameters.GetValueOrDefault("sprop-vps")));
                sps.AddRange(Base64List(parameters.GetValueOrDefault("sprop-sps")));
                pps.AddRange(Base64List(parameters.GetValueOrDefault("sprop-pps")));
            }
            return new SdpDescription(new SdpVideo(codec, pt, clock, control, vps, sps, pps), null);
        }
        return new SdpDescription(null, unsupported);
    }

    /// <summary>
    /// The address to SETUP a track with: an absolute control as given, a relative one joined to
    /// the content base (or the request address), and none or <c>*</c> the base itself.
    /// </summary>
    public static string ResolveControl(string? control, string? contentBase, string requestUrl)
    {
        var baseUrl = string.IsNullOrWhiteSpace(contentBase) ? requestUrl : contentBase!;
        if (string.IsNullOrWhiteSpace(control) || control == "*") return baseUrl;
        if (control.Contains("://", StringComparison.Ordinal)) return control;
        return baseUrl.TrimEnd('/') + "/" + control.TrimStart('/');
    }

    /// <summary>The media sections, each starting with its m= line.</summary>
    private static List<List<string>> Sections(string sdp)
    {
        var sections = new List<List<string>>();
        List<string>? current = null;
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("m=", StringComparison.Ordinal)) sections.Add(current = [line]);
            else if (current != null && line.Length > 0) current.Add(line);
        }
        return sections;
    }

    private static string? Attribute(string line, string name)
    {
        var prefix = "a=" + name + ":";
        return line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? line[prefix.Length..] : null;
    }

    /// <summary>The payload number that opens an rtpmap or fmtp value, with the text after it.</summary>
    private static int PayloadOf(string value, out string rest)
    {
        var space = value.IndexOf(' ');
        rest = space < 0 ? "" : value[(space + 1)..].Trim();
        var head = space < 0 ? value : value[..space];
        return int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1;
    }

    private static Dictionary<string, string> Parameters(string? fmtp)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (fmtp ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq > 0) result[part[..eq].Trim()] = part[(eq + 1)..].Trim();
        }
        return result;
    }

    private static IEnumerable<byte[]> Base64List(string? value)
    {
        foreach (var item in (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            byte[]? bytes;
            try { bytes = Convert.FromBase64String(item.Trim()); }
            catch (FormatException) { bytes = null; }
            if (bytes is { Length: > 0 }) yield return bytes;
        }
    }
}
