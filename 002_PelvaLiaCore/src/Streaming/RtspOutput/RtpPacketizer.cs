/*
 * Turns encoded H.264 and AAC data into RTSP/RTP wire data. It splits access units into NAL units
 * from either avcC length-prefixed or Annex B start-code input, and wraps NAL units and AAC frames
 * in RTP packets. It also builds RTCP sender reports, '$' interleaved TCP frames and the SDP
 * description. The methods hold no state, so the caller carries RTP sequence numbers forward using
 * the NextSequence that PacketizeH264 returns. The payload types, SPS/PPS and audio config written
 * into the SDP must match those used in the packets.
 */
namespace PelvaLia.Core.Streaming.RtspOutput;

/// <summary>RFC 6184 H.264 and RFC 3640 AAC RTP framing.</summary>
public static class RtpPacketizer
{
    /// <summary>12-byte RTP header (version 2 in the lead byte).</summary>
    public static byte[] Header(byte payloadType, ushort sequence, uint timestamp, uint ssrc, bool marker)
        => new byte[]
        {
            0x80,
            (byte)((marker ? 0x80 : 0) | (payloadType & 0x7F)),
            (byte)(sequence >> 8), (byte)sequence,
            (byte)(timestamp >> 24), (byte)(timestamp >> 16), (byte)(timestamp >> 8), (byte)timestamp,
            (byte)(ssrc >> 24), (byte)(ssrc >> 16), (byte)(ssrc >> 8), (byte)ssrc,
        };

    /// <summary>Big-endian length-prefixed NAL units (avcC).</summary>
    public static List<byte[]> SplitAvcc(ReadOnlySpan<byte> data, int lengthSize = 4)
    {
        var nals = new List<byte[]>();
        // Only 1 to 4 byte length fields fit the int accumulator; any other size returns an empty
        // list instead of throwing.
        if (lengthSize < 1 || lengthSize > 4) return nals;
        int o = 0;
        while (o + lengthSize <= data.Length)
        {
            int len = 0;
            // Reads the length big-endian, so with lengthSize 4 the bytes 00 00 01 2C give len
            // 300.
            for (int i = 0; i < lengthSize; i++) len = (len << 8) | data[o + i];
            o += lengthSize;
            // A zero or overrunning length ends parsing, which keeps the NAL units already read
            // and drops the rest.
            if (len <= 0 || o + len > data.Length) break;
            nals.Add(data.Slice(o, len).ToArray());
            o += len;
        }
        return nals;
    }

    /// <summary>Annex B start-code stream.</summary>
    public static List<byte[]> SplitAnnexB(ReadOnlySpan<byte> data)
    {
        // First pass: Code marks where each start code begins, including the leading zero of a
        // four-byte 00 00 00 01, and Payload marks the first byte after 00 00 01.
        var starts = new List<(int Code, int Payload)>();
        for (int i = 0; i + 2 < data.Length; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                int code = (i > 0 && data[i - 1] == 0) ? i - 1 : i;
                starts.Add((code, i + 3));
                // Together with the loop's i++, this moves past the matched three bytes so they
                // are not scanned again.
                i += 2;
            }
        var nals = new List<byte[]>();
        for (int n = 0; n < starts.Count; n++)
        {
            // A NAL ends where the next start code begins, so a four-byte start code's leading
            // zero is not kept on the previous NAL.
            int end = n + 1 < starts.Count ? starts[n + 1].Code : data.Length;
            int o = starts[n].Payload;
            while (end > o && data[end - 1] == 0 && n + 1 == starts.Count) end--;
            // Trailing zeros are trimmed only from the last NAL, and empty payloads such as two
            // adjacent start codes are skipped.
            if (end > o) nals.Add(data.Slice(o, end - o).ToArray());
        }
        return nals;
    }

    /// <summary>Packetize one access unit's NAL units: single unit when it fits,
    /// FU-A otherwise (the payload budget reduced by the 12-byte header).</summary>
    public static (List<byte[]> Packets, ushort NextSequence) PacketizeH264(
        IEnumerable<byte[]> nals, uint timestamp, byte payloadType, uint ssrc, ushort firstSequence, int mtu)
    {
        // The floor of 3 leaves room for the two FU bytes plus one NAL byte, so the fragment loop
        // always advances; the default MTU of 1400 gives 1388.
        int payload = Math.Max(3, mtu - RtspOutputConfig.RtpHeaderLength);
        var units = new List<byte[]>();
        foreach (var nal in nals)
        {
            if (nal.Length == 0) continue;
            if (nal.Length <= payload) { units.Add(nal); continue; }
            // The indicator keeps the original F and NRI bits and sets type 28, and the FU header
            // carries the original NAL type in its low five bits.
            byte indicator = (byte)((nal[0] & 0xE0) | 28); // FU-A
            byte header = (byte)(nal[0] & 0x1F);
            // The original first byte is not copied, since the indicator and header rebuild it. A
            // 3000-byte NAL with payload 1388 yields fragments of 1386, 1386 and 227 bytes.
            int chunk = payload - 2;
            for (int o = 1; o < nal.Length;)
            {
                int end = Math.Min(nal.Length, o + chunk);
                byte fu = header;
                // The first fragment gets the start bit and the last gets the end bit, so a middle
                // fragment has neither.
                if (o == 1) fu |= 0x80; // start
                if (end == nal.Length) fu |= 0x40; // end
                units.Add(new[] { indicator, fu }.Concat(nal.AsSpan(o, end - o).ToArray()).ToArray());
                o = end;
            }
        }
        // Every packet of the access unit shares one timestamp, and the ushort sequence wraps from
        // 65535 to 0.
        var sequence = firstSequence;
        var packets = new List<byte[]>(units.Count);
        for (int u = 0; u < units.Count; u++)
        {
            bool marker = u == units.Count - 1; // marker on the access unit's last packet
            packets.Add(Header(payloadType, sequence, timestamp, ssrc, marker)
                .Concat(units[u]).ToArray());
            sequence++;
        }
        // For example, three packets starting from sequence 100 return 103 for the caller's next
        // call.
        return (packets, sequence);
    }

    /// <summary>One RFC 3640 packet with a single access unit (AU-headers-length 16).</summary>
    public static byte[] PacketizeAac(ReadOnlySpan<byte> accessUnit,
        uint timestamp, byte payloadType, uint ssrc, ushort sequence)
    {
        // Packs the access-unit size into 13 bits above a zero 3-bit index, matching sizelength=13
        // and indexlength=3 in the SDP; 400 bytes gives 0x0C80.
        ushort header = (ushort)((accessUnit.Length & 0x1FFF) << 3);
        var packet = new List<byte>();
        // The marker is always set because each packet holds one complete access unit.
        packet.AddRange(Header(payloadType, sequence, timestamp, ssrc, true));
        packet.Add(0x00); packet.Add(0x10); // AU-headers-length = 16 bits
        packet.Add((byte)(header >> 8)); packet.Add((byte)header);
        foreach (byte b in accessUnit) packet.Add(b);
        return packet.ToArray();
    }

    /// <summary>RTCP sender report.</summary>
    public static byte[] SenderReport(uint ssrc, uint ntpSeconds, uint ntpFraction,
        uint rtpTimestamp, uint packetCount, uint octetCount)
    {
        static IEnumerable<byte> Be(uint v)
            => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        // 0x80 is version 2 with no report blocks and 200 is the sender-report type. Length 6
        // counts the words after the first one, matching the six words appended below.
        var report = new List<byte>
        {
            0x80, 200, 0x00, 0x06,
        };
        report.AddRange(Be(ssrc));
        report.AddRange(Be(ntpSeconds)); report.AddRange(Be(ntpFraction));
        report.AddRange(Be(rtpTimestamp));
        report.AddRange(Be(packetCount)); report.AddRange(Be(octetCount));
        return report.ToArray();
    }

    /// <summary>64-bit NTP timestamp split (Unix epoch to 1900).</summary>
    public static (uint Seconds, uint Fraction) Ntp(double unix)
    {
        // Shifts Unix time to the 1900 NTP epoch. The fraction scales the sub-second part by 2^32,
        // so 0.5 s becomes 0x80000000.
        double ntp = unix + 2_208_988_800.0;
        double seconds = Math.Floor(ntp);
        return ((uint)(long)seconds, (uint)((ntp - seconds) * 4_294_967_296.0));
    }

    /// <summary>RTP/RTCP interleaved frame: '$' + channel + 2-byte length + payload.</summary>
    public static byte[] Interleaved(byte channel, ReadOnlySpan<byte> packet)
    {
        // 36 is '$'. Only the low 16 bits of the packet length are written, so a packet must stay
        // under 65536 bytes.
        var frame = new List<byte> { 36, channel, (byte)(packet.Length >> 8), (byte)packet.Length };
        foreach (byte b in packet) frame.Add(b);
        return frame.ToArray();
    }

    /// <summary>AAC-LC AudioSpecificConfig as a two-byte DecoderSpecificInfo.</summary>
    public static byte[] AudioSpecificConfig(int sampleRate, int channels)
    {
        // The frequency index is the rate's position in AacSampleRates.
        int index = Array.IndexOf(AacSampleRates, sampleRate);
        if (index < 0) index = 3; // 48 kHz
        // Layout is 5-bit object type, 4-bit frequency index, 4-bit channel count, then 3 zero
        // bits. For 48000 Hz stereo this gives 0x1190, bytes 11 90.
        int config = (2 << 11) | (index << 7) | ((channels & 0xF) << 3); // AAC-LC = 2
        return new[] { (byte)(config >> 8), (byte)config };
    }

    /// <summary>
    /// Uppercase two-digit hex per byte, as written into the SDP fmtp config values.
    /// </summary>
    public static string Hex(IEnumerable<byte> bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));

    /// <summary>The profile-level-id parameter, read from the encoder's SPS.</summary>
    public static string ProfileLevelId(byte[] sps) => sps.Length >= 4 ? Hex(new[] { sps[1], sps[2], sps[3] }) : "42E01F";

    /// <summary>The RTSP SDP presentation description, CRLF-terminated lines,
    /// control attributes aligned with SETUP targets.</summary>
    public static string Sdp(string serverAddress, string sessionName, byte[] sps, byte[] pps,
        byte[]? audioConfig, RtspOutputConfig config, string videoControl = "track1", string audioControl = "track2")
    {
        // Session lines come first, then one media section per stream. packetization-mode=1
        // advertises the FU-A output of PacketizeH264, and each a=control value must match the
        // track name used by SETUP.
        var lines = new List<string>
        {
            "v=0",
            $"o=- 0 0 IN IP4 {serverAddress}",
            $"s={sessionName}",
            "c=IN IP4 0.0.0.0",
            "t=0 0",
            "a=control:*",
            "a=range:npt=now-",
            $"m=video 0 RTP/AVP {config.VideoPayloadType}",
            $"a=rtpmap:{config.VideoPayloadType} H264/90000",
            $"a=fmtp:{config.VideoPayloadType} packetization-mode=1;profile-level-id={ProfileLevelId(sps)};sprop-parameter-sets={Convert.ToBase64String(sps)},{Convert.ToBase64String(pps)}",
            $"a=control:{videoControl}",
        };
        // With no audio config, the description lists video only.
        if (audioConfig != null)
        {
            lines.AddRange(new[]
            {
                $"m=audio 0 RTP/AVP {config.AudioPayloadType}",
                $"a=rtpmap:{config.AudioPayloadType} MPEG4-GENERIC/{config.AudioSampleRate}/{config.AudioChannels}",
                $"a=fmtp:{config.AudioPayloadType} streamtype=5;profile-level-id=1;mode=AAC-hbr;config={Hex(audioConfig)};sizelength=13;indexlength=3;indexdeltalength=3",
                $"a=control:{audioControl}",
            });
        }
        // Every line, including the last, ends with CRLF.
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>
    /// The order follows the MPEG-4 sampling-frequency index, so a rate's array position is the
    /// index written by AudioSpecificConfig.
    /// </summary>
    public static readonly int[] AacSampleRates =
    {
        96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350,
    };
}
