using System.Globalization;
namespace PelvaLia.Core.Streaming;
/// <summary>
/// What the adaptive strategy did, in a shape the feed can show without
/// knowing anything about how it works.
/// </summary>
public sealed record AdaptiveBitrateEvent(
    AdaptiveEventKind Kind, int FromBitrate, int ToBitrate, int MeasuredBytesOutPerSecond)
{
    /// <summary>The sentence a streamer reads.</summary>
    public string Description => Kind switch
    {
        AdaptiveEventKind.Congestion =>
            $"Connection could not carry {Format(FromBitrate)} — now sending {Format(ToBitrate)}",
        AdaptiveEventKind.Recovery =>
            $"Connection steady — raised from {Format(FromBitrate)} to {Format(ToBitrate)}",
        _ => $"Bitrate reset to {Format(ToBitrate)}",
    };
    /// <summary>
    /// Whole kbps are truncated and Mbps use one decimal with an invariant "." separator, so
    /// 999_999 shows as "999 kbps" and 2_500_000 as "2.5 Mbps".
    /// </summary>
    public static string Format(int bps) => bps < 1_000_000
        ? $"{bps / 1000} kbps"
        : $"{(bps / 1_000_000.0).ToString("0.0", CultureInfo.InvariantCulture)} Mbps";
}
