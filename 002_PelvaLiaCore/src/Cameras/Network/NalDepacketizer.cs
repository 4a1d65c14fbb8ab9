/*
 * Rebuilds whole H.264 or H.265 pictures from RTP packets pushed in arrival order. Push checks
 * sequence continuity, closes the current picture when the timestamp changes or the marker bit is
 * set, and passes each payload to ExtractNals. ExtractNals unpacks single, aggregated or
 * fragmented NAL units into _currentNals, and carries an unfinished fragment across packets in
 * _fragment. After a sequence gap or a stray fragment, Flush discards pictures until one holding a
 * keyframe arrives.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PelvaLia.Core.Cameras.Network;

public sealed class NalDepacketizer
{
    public RtspVideoCodec Codec { get; }
    private ushort? _lastSequence;
    private uint? _currentTimestamp;
    private List<byte[]> _currentNals;
    private List<byte>? _fragment;
    private bool _waitingForKeyframe;

    public NalDepacketizer(RtspVideoCodec codec)
    {
        Codec = codec;
        _currentNals = new();
        _waitingForKeyframe = true; // resync: drop deltas until the next keyframe arrives
    }

    public List<AccessUnit> Push(RtpPacket packet)
    {
        var output = new List<AccessUnit>();

        // The ushort cast wraps, so after 65535 the expected next sequence is 0. On a gap, the
        // partial picture and fragment are dropped.
        if (_lastSequence is { } last && packet.Sequence != (ushort)(last + 1))
        {
            _currentNals = new(); _fragment = null;
            _currentTimestamp = null; _waitingForKeyframe = true;
        }
        _lastSequence = packet.Sequence;

        // A timestamp change closes the previous picture even if its marker packet was lost, so
        // one Push can return zero, one or two units.
        if (_currentTimestamp is { } ts && ts != packet.Timestamp)
            if (Flush() is { } au) output.Add(au);
        _currentTimestamp = packet.Timestamp;

        ExtractNals(packet.Payload);

        if (packet.Marker)
            if (Flush() is { } au2) output.Add(au2);

        return output;
    }

    private AccessUnit? Flush()
    {
        var nals = _currentNals;
        var ts = _currentTimestamp;
        _currentNals = new(); _currentTimestamp = null;

        if (nals.Count == 0 || ts is null) return null;
        // A picture counts as a keyframe if any of its NAL units is one.
        var keyframe = nals.Exists(n => NalKind.IsKeyframe(n, Codec));
        if (_waitingForKeyframe)
        {
            // While resyncing, a whole non-keyframe picture is discarded, not only its delta NALs.
            if (!keyframe) return null;
            _waitingForKeyframe = false;
        }
        return new AccessUnit(nals, ts.Value, keyframe);
    }

    private void ExtractNals(byte[] p)
    {
        if (p.Length == 0) return;

        if (Codec == RtspVideoCodec.H264)
        {
            // The low 5 bits of the first byte hold the NAL type.
            int type = p[0] & 0x1F;
            if (type is >= 1 and <= 23) // single NAL unit
                _currentNals.Add(p);
            else switch (type)
            {
                case 24: // STAP-A
                    SplitAggregate(p, 1); break;
                case 28: // FU-A
                    if (p.Length < 2) return;
                    // The FU header carries the start and end flags, and its low 5 bits hold the
                    // real NAL type.
                    bool s = (p[1] & 0x80) != 0, e = (p[1] & 0x40) != 0;
                    // A continuation with no open fragment means its start was lost, so the
                    // fragment is skipped and a keyframe is awaited.
                    if (s)
                    {
                        _fragment = new List<byte>(1);
                        CollectionsMarshal.SetCount(_fragment, 1);
                        // The F and NRI bits come from the FU indicator and the type from the FU
                        // header, e.g. indicator 0x7C with header 0x85 gives 0x60 | 0x05 = 0x65.
                        _fragment[0] = (byte)((p[0] & 0xE0) | (p[1] & 0x1F));
                        _fragment.AddRange(p.AsSpan(2).ToArray());
                    }
                    else if (_fragment is not null) _fragment.AddRange(p.AsSpan(2).ToArray());
                    else { _waitingForKeyframe = true; return; }
                    if (e && _fragment is not null) { _currentNals.Add(_fragment.ToArray()); _fragment = null; }
                    break;
            }
        }
        else
        {
            // Three bytes is the 2-byte H.265 NAL header plus the FU header.
            if (p.Length < 3) return;
            int type = (p[0] >> 1) & 0x3F;
            // Every type up to 47 is taken as one complete NAL unit.
            if (type <= 47) _currentNals.Add(p);
            else switch (type)
            {
                case 48: // AP
                    SplitAggregate(p, 2); break;
                case 49: // FU
                    bool s = (p[2] & 0x80) != 0, e = (p[2] & 0x40) != 0;
                    int innerType = p[2] & 0x3F;
                    if (s)
                    {
                        _fragment = new List<byte>(2);
                        CollectionsMarshal.SetCount(_fragment, 2);
                        // The F bit and the top layer-id bit are kept, the inner type goes into
                        // bits 1–6, and byte 1 is copied, e.g. 0x62 with FU header 0x93 gives
                        // 0x26.
                        _fragment[0] = (byte)((p[0] & 0x81) | (innerType << 1));
                        _fragment[1] = p[1];
                        _fragment.AddRange(p.AsSpan(3).ToArray());
                    }
                    else if (_fragment is not null) _fragment.AddRange(p.AsSpan(3).ToArray());
                    else { _waitingForKeyframe = true; return; }
                    if (e && _fragment is not null) { _currentNals.Add(_fragment.ToArray()); _fragment = null; }
                    break;
            }
        }
    }

    private void SplitAggregate(byte[] p, int headerLength)
    {
        int offset = headerLength;
        // Each entry is a 2-byte big-endian size followed by that many NAL bytes. A zero size or
        // an overrun stops the loop and keeps the entries read so far.
        while (offset + 2 <= p.Length)
        {
            int size = (p[offset] << 8) | p[offset + 1];
            offset += 2;
            if (size <= 0 || offset + size > p.Length) return;
            _currentNals.Add(p[offset..(offset + size)]);
            offset += size;
        }
    }
}
