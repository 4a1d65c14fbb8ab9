/*
 * Immutable RTSP output settings. RtpPacketizer reads Mtu to size packets, and reads the payload
 * types, audio sample rate and channel count to build the SDP.
 */
namespace PelvaLia.Core.Streaming.RtspOutput;

/// <summary>Build-and-delivery constants for the RTSP local source.</summary>
public sealed record RtspOutputConfig
{
    /// <summary>
    /// Subtracted from Mtu to give each RTP packet's payload budget.
    /// </summary>
    public const int RtpHeaderLength = 12;

    public int Mtu { get; init; } = 1400;
    public double SessionTimeoutSeconds { get; init; } = 60;
    public double SenderReportIntervalSeconds { get; init; } = 5;
    public double KeyframeIntervalSeconds { get; init; } = 2;
    public double VideoFrameRate { get; init; } = 30;
    public int VideoBitrate { get; init; } = 6_000_000;
    public int AudioBitrate { get; init; } = 128_000;
    public int AudioSampleRate { get; init; } = 48_000;
    public int AudioChannels { get; init; } = 2;
    public int MaxClients { get; init; } = 4;
    public int MaxClientBacklogBytes { get; init; } = 4_000_000;
    public byte VideoPayloadType { get; init; } = 96;
    public byte AudioPayloadType { get; init; } = 97;
}
