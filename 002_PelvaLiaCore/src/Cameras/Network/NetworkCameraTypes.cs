/*
 * Network camera types: a decoder configured from SDP video, fed access units and invalidated,
 * plus RTSP auth schemes, H.264/HEVC codecs and error kinds.
 */
namespace PelvaLia.Core.Cameras.Network;

public interface INetworkVideoDecoder : IDisposable
{
    void Configure(SdpVideo video);
    void Decode(AccessUnit unit);
    void Invalidate();
}

public enum NetworkCameraErrorKind
{
    Unreachable,
    WrongPassword,
    UnsupportedCodec,
    BadResponse,
    Closed,
}

public enum RtspAuthScheme
{
    Basic,
    Digest,
}

public enum RtspVideoCodec
{
    H264,
    Hevc,
}
