/*
 * Decodes RTSP H.264 or HEVC access units with the Media Foundation decoder, all under one lock.
 * Parameter sets start from the session description and are replaced by in-band sets that differ,
 * and any change, reconfiguration or decode error discards the decoder. A new decoder is built on
 * a later unit once the needed sets are present, and decoding resumes at a keyframe.
 */
using System.Runtime.InteropServices;
using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Vision;

namespace PelvaLia.Media.Decode;

/// <summary>
/// Media Foundation H.264/HEVC decoder for network cameras. It takes access units,
/// decodes them to NV12 and hands BGRA frames to the callback.
/// </summary>
public sealed class MfNetworkVideoDecoder : INetworkVideoDecoder
{
    private Action<byte[], int, int> _onFrame;
    private Action<NetworkCameraException> _onFatal;
    private ILog _log;
    private readonly object _gate;
    private RtspVideoCodec _codec;
    // parameter sets from the session description, replaced when in-band ones differ
    private byte[] _vps, _sps, _pps;
    private H264DecoderMft _decoder;
    private bool _needsKeyframe;
    private long _frames;

    public MfNetworkVideoDecoder(Action<byte[], int, int> onFrame, Action<NetworkCameraException> onFatal, ILog log = null)
    {
        _onFrame = onFrame;
        _onFatal = onFatal;
        _log = log;
        _gate = new object();
        _needsKeyframe = true;
    }

    public void Configure(SdpVideo video)
    {
        lock (_gate)
        {
            _codec = video.Codec;
            _vps = video.Vps.FirstOrDefault();
            _sps = video.Sps.FirstOrDefault();
            _pps = video.Pps.FirstOrDefault();
            InvalidateLocked();
        }
    }

    public void Invalidate() { lock (_gate) InvalidateLocked(); }

    private void InvalidateLocked()
    {
        _decoder?.Dispose();
        _decoder = null;
        _needsKeyframe = true;
    }

    public void Decode(AccessUnit unit)
    {
        lock (_gate)
        {
            // Some parameter sets are delivered in-band, usually at each keyframe.
            var resync = false;
            // Same returns false while nothing is stored, so the first in-band set of each kind is
            // always taken.
            foreach (var nal in unit.Nals.Where(n => NalKind.IsParameterSet(n, _codec)))
            {
                var type = NalKind.Type(nal, _codec); // H264: 7 SPS 8 PPS; H265: 32 VPS 33 SPS 34 PPS
                switch (_codec)
                {
                    case RtspVideoCodec.H264 when type == 7:
                        if (Same(_sps, nal)) break;
                        _sps = nal; resync = true; break;
                    case RtspVideoCodec.H264 when type == 8 && !Same(_pps, nal):
                        _pps = nal; resync = true; break;
                    case RtspVideoCodec.Hevc when type == 32:
                        if (!Same(_vps, nal)) { _vps = nal; resync = true; }
                        break;
                    case RtspVideoCodec.Hevc when type == 33:
                        if (Same(_sps, nal)) break;
                        _sps = nal; resync = true; break;
                    case RtspVideoCodec.Hevc when type == 34 && !Same(_pps, nal):
                        _pps = nal; resync = true; break;
                }
            }
            // Changed sets discard the decoder, so it is rebuilt with them and restarted at a
            // keyframe.
            if (resync) InvalidateLocked();

            // Without the needed parameter sets, or when no decoder can be made, the unit is
            // dropped and the next unit tries again.
            if (_decoder == null && !MakeDecoderLocked()) return;

            if (_needsKeyframe)
            {
                if (!unit.IsKeyframe) return;
                _needsKeyframe = false;
            }

            // Parameter sets are passed in stream order, with the VPS before the SPS and the PPS
            // for HEVC.
            var stream = _codec == RtspVideoCodec.H264
                ? new[] { _sps, _pps }
                : new[] { _vps, _sps, _pps };
            var annexB = NalKind.AnnexB(unit, _codec, stream);
            if (annexB.Length == 0) return;
            // Timestamps count frames rather than clock time: the first unit gets 333,333 and the
            // third 999,999.
            try { _decoder.Decode(annexB, ++_frames * 333_333, _onFrame); }
            catch (Exception e) when (e is InvalidOperationException or SharpGen.Runtime.SharpGenException or COMException)
            {
                // One undecodable access unit does not kill the whole camera.
                _log?.Info("NetworkCamera", $"decode failed ({e.Message}); waiting for a keyframe");
                InvalidateLocked();
            }
        }
    }

    private bool MakeDecoderLocked()
    {
        if (_sps == null || _pps == null) return false;
        if (_codec == RtspVideoCodec.Hevc && _vps == null) return false;
        try
        {
            // Only an H.264 SPS is parsed for a size; HEVC decoders are created at 0 by 0, so
            // their input type gets no frame size.
            H264SpsInfo info = _codec == RtspVideoCodec.H264 ? H264Sps.Parse(_sps) : null;
            _decoder = new H264DecoderMft(info?.CodedWidth ?? 0, info?.CodedHeight ?? 0,
                hevc: _codec == RtspVideoCodec.Hevc);
            _needsKeyframe = true;
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or SharpGen.Runtime.SharpGenException or COMException)
        {
            _log?.Info("NetworkCamera", $"no decoder for {_codec}: {e.Message}");
            // The decoder stays null, so each later unit retries creation and can report the fatal
            // error again.
            _onFatal(NetworkCameraException.Unsupported(_codec.ToString()));
            return false;
        }
    }

    private static bool Same(byte[] a, byte[] b) => a is not null && a.AsSpan().SequenceEqual(b);

    /// <summary>
    /// Dispose only drops the decoder, and a later Decode would build a new one.
    /// </summary>
    public void Dispose() => Invalidate();
}
