/*
 * Classifies a stream URL by its scheme and gives each transport a short display name.
 */
namespace PelvaLia.Core.Streaming;

public enum StreamTransportKind { Rtmp, Srt, Rist, Whip }

public static class StreamTransport
{
    public static StreamTransportKind? From(string url)
    {
        var i = url.IndexOf(':');
        var scheme = (i < 0 ? url : url[..i]).ToLowerInvariant();
        return scheme switch
        {
            "rtmp" or "rtmps" => StreamTransportKind.Rtmp,
            "srt" => StreamTransportKind.Srt,
            "rist" => StreamTransportKind.Rist,
            "http" or "https" => StreamTransportKind.Whip,
            _ => null,
        };
    }

    /// <summary>
    /// Rtmp and any undefined value display as RTMP.
    /// </summary>
    public static string DisplayName(this StreamTransportKind k) =>
        k switch { StreamTransportKind.Srt => "SRT", StreamTransportKind.Rist => "RIST", StreamTransportKind.Whip => "WHIP", _ => "RTMP" };
}
