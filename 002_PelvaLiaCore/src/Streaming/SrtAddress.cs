using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Streaming;

// RTMP has the server URL and the key in two boxes. SRT has one address, so the stream ID and
// the latency are carried as parameters after a '?'.
public static class SrtAddress
{
    // Only parameters missing from the address are added. A latency of 0 means "not set".
    public static string? Url(string server, string streamKey, int latencyMilliseconds)
        => Build(server, streamKey, latencyMilliseconds, 1);

    // ffmpeg's SRT protocol takes the latency in microseconds, so the value is scaled by 1000.
    public static string? FfmpegUrl(string server, string streamKey, int latencyMilliseconds)
        => Build(server, streamKey, latencyMilliseconds, 1000);

    private static string? Build(string server, string streamKey, int latencyMilliseconds, int latencyScale)
    {
        var input = server.Trim();
        // A srt address with no port gets -1 from Uri, so it is rejected here.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var address)
            || !address.Scheme.Equals("srt", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(address.Host)
            || address.Port <= 0)
            return null;

        // Works on the trimmed input text rather than the Uri's form, so the caller's spelling is
        // kept.
        var q = input.IndexOf('?');
        var baseUrl = q < 0 ? input : input[..q];
        var parameters = (q < 0 ? "" : input[(q + 1)..]).Split('&', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Names compare case-insensitively, and a bare name without '=' still counts as present.
        var present = parameters.Select(p => p.Split('=')[0].ToLowerInvariant()).ToHashSet();

        if (streamKey.Length > 0 && !present.Contains("streamid"))
            parameters.Add("streamid=" + Uri.EscapeDataString(streamKey));
        if (latencyMilliseconds > 0 && !present.Contains("latency"))
            parameters.Add("latency=" + ((long)latencyMilliseconds * latencyScale));

        // An empty query, such as a trailing '?', is dropped from the result.
        return parameters.Count == 0 ? baseUrl : baseUrl + "?" + string.Join("&", parameters);
    }

    public static string InvalidMessage(string address) =>
        L10n.Get("%@ is not a complete SRT address. It needs srt://, a host and a port.", address);
}
