/*
 * Splits a raw RTP datagram into marker, payload type, sequence number, timestamp and payload,
 * returning null for anything too short or malformed. AccessUnit groups the NAL units that share
 * one RTP timestamp into one picture.
 */
using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Cameras.Network;

/// <summary>
/// RFC 3550 RTP header + payload. Deliberately small; we only ever receive.
/// </summary>
public sealed record RtpPacket(bool Marker, byte PayloadType, ushort Sequence,
                               uint Timestamp, byte[] Payload)
{
    public static RtpPacket? Parse(ReadOnlySpan<byte> data)
    {
        // The two top bits of the first byte hold the RTP version, which must be 2, and 12 bytes
        // is the fixed header size.
        if (data.Length < 12 || (data[0] >> 6) != 2) return null;
        int csrcCount = data[0] & 0x0F;
        int headerLen = 12 + csrcCount * 4;
        if ((data[0] & 0x10) != 0)
        {
            if (data.Length < headerLen + 4) return null;
            // The extension header is 4 bytes, and its bytes 2–3 give the body length in 32-bit
            // words, so a length of 3 adds 4 + 12 = 16 bytes.
            headerLen += 4 + ((data[headerLen + 2] << 8) | data[headerLen + 3]) * 4;
        }
        // With the padding bit set, the last byte counts the padding bytes to cut from the end.
        int paddingLen = (data[0] & 0x20) != 0 ? data[^1] : 0;
        int end = data.Length - paddingLen;
        if (end <= headerLen) return null;
        return new RtpPacket(
            (data[1] & 0x80) != 0,
            (byte)(data[1] & 0x7F),
            (ushort)((data[2] << 8) | data[3]),
            (uint)((data[4] << 24) | (data[5] << 16) | (data[6] << 8) | data[7]),
            data[headerLen..end].ToArray());
    }
}

/// <summary>All NAL units of one picture (one RTP timestamp).</summary>
public sealed record AccessUnit(IReadOnlyList<byte[]> Nals, uint Timestamp, bool IsKeyframe);
