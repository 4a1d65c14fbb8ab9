/*
 * Each packet's first four bytes are skipped, and the NAL type is read from the low five bits of
 * the next byte. SPS and PPS are kept and reported through onParameterSets only once both exist
 * and the pair differs from the last one reported. SEI messages are scanned for a capture time,
 * which is held until the next slice. Slices are dropped until a pair has been reported; after
 * that each becomes an access unit carrying any pending capture time, mapped onto the host clock.
 * BuildCaptureTimeSei writes the SEI form that ProcessSei reads.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace PelvaLia.Core.Companion.Video;

/// <summary>
/// Turns the companion's length-prefixed H.264 packets into parameter sets and
/// access units for a decoder. The 4-byte length prefix is skipped to read the
/// NAL type, SPS/PPS changes are reported once, and the capture time carried in
/// an SEI message is mapped into the host timebase for the next slice.
/// </summary>
public sealed class CompanionVideoStream
{
    /// <summary>
    /// A payload of SEI type 5 must begin with these 16 bytes for ProcessSei to read its next 8
    /// bytes as a big-endian nanosecond capture time; BuildCaptureTimeSei writes them in the same
    /// place.
    /// </summary>
    public static readonly byte[] CaptureTimestampSeiUuid =
    [
        0x53, 0x53, 0x43, 0x54, 0x49, 0x4D, 0x45, 0x31, 0x4C, 0x55, 0x4D,
        0x45, 0x4E, 0x41, 0x30, 0x31,
    ];

    private readonly Guid device;
    private readonly Func<double> hostClock;
    private readonly Action<CompanionVideoParameterSets> onParameterSets;
    private readonly Action<CompanionVideoAccessUnit> onAccessUnit;
    private byte[]? _sps;
    private byte[]? _pps;
    /// <summary>
    /// The pair last passed to onParameterSets; while _decoderSps is null, Packet discards every
    /// slice.
    /// </summary>
    private byte[]? _decoderSps;
    private byte[]? _decoderPps;
    /// <summary>
    /// Set by ProcessSei and cleared by the first slice that reads it, so one timestamp tags at
    /// most one access unit.
    /// </summary>
    private long? _pendingCaptureNs;
    /// <summary>
    /// Fixed by the first timestamped slice and never reset: a first capture of 5e9 ns read at host
    /// time 100.0 makes a later capture of 5.5e9 ns map to 100.5.
    /// </summary>
    private (long Capture, double Host)? _timestampBase;

    public CompanionVideoStream(
        Guid deviceId,
        Func<double> hostClock,
        Action<CompanionVideoParameterSets> onParameterSets,
        Action<CompanionVideoAccessUnit> onAccessUnit)
    {
        device = deviceId;
        this.hostClock = hostClock;
        this.onParameterSets = onParameterSets;
        this.onAccessUnit = onAccessUnit;
    }

    public void Packet(ReadOnlySpan<byte> packet)
    {
        // At least one byte past the prefix is needed to read a NAL header.
        if (packet.Length <= 4) return;
        var nal = packet[4..];
        int type = nal[0] & 0x1F;
        switch (type)
        {
            case 7: // SPS
                _sps = nal.ToArray();
                ParameterSetsIfReady();
                break;
            case 8: // PPS
                _pps = nal.ToArray();
                ParameterSetsIfReady();
                break;
            case 6: // SEI
                ProcessSei(nal);
                break;
            case 1: // non-IDR slice
            case 5: // IDR slice
                if (_decoderSps == null)
                    break;
                // The whole packet, prefix included, goes into the access unit.
                onAccessUnit(Slice(packet, type));
                break;
        }
    }

    private void ParameterSetsIfReady()
    {
        var sps = _sps;
        var pps = _pps;
        if (sps is not { Length: > 0 } || pps is not { Length: > 0 })
            return;
        // An unchanged pair, such as one repeated before each IDR, raises no second callback.
        if (_decoderSps != null
            && sps.AsSpan().SequenceEqual(_decoderSps)
            && pps.AsSpan().SequenceEqual(_decoderPps))
            return;
        _decoderSps = sps;
        _decoderPps = pps;
        onParameterSets(new CompanionVideoParameterSets(device, sps, pps));
    }

    private CompanionVideoAccessUnit Slice(ReadOnlySpan<byte> packet, int type)
    {
        long? captureTicks = null;
        double? hostTime = null;
        double? presentationTime = null;

        if (_pendingCaptureNs is long captureNs)
        {
            _pendingCaptureNs = null;
            var baseline = _timestampBase ?? (captureNs, hostClock());
            _timestampBase = baseline;
            hostTime = baseline.Host + ((captureNs - baseline.Capture) / 1e9);
            // Presentation time is the capture time in seconds, not the host-mapped time.
            presentationTime = captureNs / 1e9;
            captureTicks = captureNs;
        }

        return new CompanionVideoAccessUnit(
            device,
            packet.ToArray(),
            type,
            captureTicks,
            hostTime,
            presentationTime);
    }

    // H.264 SEI NAL: 00 00 00 01 06 05 18 UUID(16) captureNs(8) 80
    private void ProcessSei(ReadOnlySpan<byte> nal)
    {
        var rbsp = UnescapeRbsp(nal[1..]);
        int cursor = 0;
        while (cursor < rbsp.Length)
        {
            // Type and size each add up bytes while a byte is 0xFF, so FF 05 gives 260.
            int payloadType = 0;
            while (cursor < rbsp.Length)
            {
                var value = rbsp[cursor++];
                payloadType += value;
                if (value != 0xFF)
                    break;
            }
            int payloadSize = 0;
            while (cursor < rbsp.Length)
            {
                var value = rbsp[cursor++];
                payloadSize += value;
                if (value != 0xFF)
                    break;
            }
            // A zero size, as when the trailing 0x80 byte is read as a type with nothing after it,
            // or a size past the end stops the scan.
            if (payloadSize <= 0 || cursor + payloadSize > rbsp.Length)
                return;
            var payload = rbsp.AsSpan(cursor, payloadSize);
            cursor += payloadSize;
            if (payloadType == 5
                && payload.Length >= 24
                && payload[..16].SequenceEqual(CaptureTimestampSeiUuid))
            {
                _pendingCaptureNs = BinaryPrimitives.ReadInt64BigEndian(payload.Slice(16, 8));
            }
        }
    }

    public static byte[] UnescapeRbsp(ReadOnlySpan<byte> data)
    {
        var unescaped = new List<byte>(data.Length);
        int consecutiveZeros = 0;
        foreach (var b in data)
        {
            // A 0x03 after two zeros is dropped and the count reset, undoing the escaping in
            // BuildCaptureTimeSei.
            if (consecutiveZeros >= 2 && b == 0x03)
            {
                consecutiveZeros = 0;
                continue;
            }
            unescaped.Add(b);
            consecutiveZeros = b == 0 ? consecutiveZeros + 1 : 0;
        }
        return unescaped.ToArray();
    }

    // Encodes captureNs with the same UUID the companion SEI extractor expects.
    public static byte[] BuildCaptureTimeSei(long nanoseconds)
    {
        var payload = new byte[24];
        CaptureTimestampSeiUuid.CopyTo(payload, 0);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan()[16..], nanoseconds);
        // Payload type 5 and size 24, then the 0x80 stop bit.
        var rawNal = new List<byte> { 0x05, 24 };
        rawNal.AddRange(payload);
        rawNal.Add(0x80);
        // The four-byte start code takes the place of the prefix Packet skips, so the NAL header
        // 0x06 (type 6) is the byte it reads.
        var escaped = new List<byte> { 0x00, 0x00, 0x00, 0x01, 0x06 };
        int zeros = 0;
        foreach (var b in rawNal)
        {
            if (zeros >= 2 && b <= 3)
            {
                escaped.Add(0x03);
                zeros = 0;
            }
            escaped.Add(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }
        return escaped.ToArray();
    }
}
