using PelvaLia.Core.Recording;

namespace PelvaLia.Core.Streaming;

/// <summary>Receives an encoder's output: Annex B video access units and raw AAC frames.</summary>
public interface IEncodedPacketSink
{
    void OnVideo(EncodedVideo video);
    void OnAudio(EncodedAudio audio);
}

/// <summary>One live encoder feeding one sink; the platform's H.264/AAC encoder stands behind it.</summary>
public interface IStreamEncoderSession : IDisposable
{
    /// <summary>False when the frame was dropped (the encoder queue is full).</summary>
    bool PushVideo(IVideoFrameHandle frame, double hostTime);
    void PushAudio(AudioBuffer buffer);
    /// <summary>Adaptive bitrate: changes the live video bitrate without restarting.</summary>
    void SetVideoBitrate(int bitsPerSecond);
}

/// <summary>Makes encoder sessions; the media part supplies it.</summary>
public interface IStreamEncoderFactory
{
    IStreamEncoderSession Create(StreamEncoderConfig config, IEncodedPacketSink sink);
}

/// <summary>A non-RTMP destination (SRT, RIST): takes encoded packets and sends them on its own.</summary>
public interface IStreamPublisher : IEncodedPacketSink, IAsyncDisposable
{
    long BytesSent { get; }
    /// <summary>Fires once when the connection dies, with a reason code.</summary>
    event Action<string>? ConnectionLost;
}

/// <summary>Opens publishers for the transports other than RTMP.</summary>
public interface IStreamPublisherFactory
{
    Task<IStreamPublisher> OpenAsync(StreamTransportKind kind, StreamingDestination destination,
        StreamEncoderConfig encoder, CancellationToken ct);
}
