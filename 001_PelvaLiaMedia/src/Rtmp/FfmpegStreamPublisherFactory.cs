using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Media.Rtmp;

// Opens an SRT publisher through ffmpeg on a worker thread. Null from the
// URL builder means an invalid destination/latency, reported with its message.
public sealed class FfmpegStreamPublisherFactory : IStreamPublisherFactory
{
    private readonly Func<int> srtLatencyMilliseconds;
    private readonly ILog? log;

    public FfmpegStreamPublisherFactory(Func<int> srtLatencyMilliseconds, ILog? log = null)
    {
        this.srtLatencyMilliseconds = srtLatencyMilliseconds;
        this.log = log;
    }

    public Task<IStreamPublisher> OpenAsync(
        StreamTransportKind kind, StreamingDestination destination,
        StreamEncoderConfig encoder, CancellationToken ct)
    {
        // A saved WHIP destination gets a readable sentence, not a wiring error.
        if (kind is StreamTransportKind.Whip)
            throw new InvalidOperationException(L10n.Get(
                "WHIP streaming needs WebRTC, which PelvaLia for Windows does not include yet. " +
                "Use RTMP or SRT for this destination."));
        // Latency is read on every open, so a changed setting applies from the next stream. A bad
        // URL throws right away rather than as a faulted task.
        string url = SrtAddress.FfmpegUrl(destination.RtmpUrl, destination.StreamKey, srtLatencyMilliseconds())
                  ?? throw new InvalidOperationException(SrtAddress.InvalidMessage(destination.RtmpUrl));
        // The token only stops the work from starting. Once the publisher is opening, cancelling
        // has no effect on it.
        return Task.Run<IStreamPublisher>(() => new FfmpegSrtPublisher(url, encoder, log), ct);
    }
}
