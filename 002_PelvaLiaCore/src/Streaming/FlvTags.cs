namespace PelvaLia.Core.Streaming;

/// <summary>
/// Builders for FLV video/audio tag bodies (the <c>PacketType=1</c> NALU
/// packets, the configuration headers, and the raw AAC frames).
/// </summary>
public static class FlvTags
{
    /// <summary>
    /// AAC sample rates in the order MPEG-4 defines the 4-bit frequency index
    /// (0..12); the array index IS that index.
    /// </summary>
    public static readonly int[] AacSampleRates =
        { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

    /// <summary>Splits Annex-B H.264 (one access unit of 0x000001 / 0x00000001
    /// start-code-delimited NAL units) into NAL-unit byte arrays (start codes
    /// stripped). Trailing zero bytes before the next start code are trimmed.</summary>
    public static List<byte[]> SplitAnnexB(ReadOnlySpan<byte> data)
    {
        // Scans for start codes and returns every NAL unit, with start codes stripped. Input with
        // no start code gives an empty list.
        var nals = new List<byte[]>();
        var starts = new List<(int off, int len)>(); // (start-code offset, start-code length)
        // A 4-byte code fails the 3-byte test at its first zero (third byte is 0), so it is caught
        // by the second test. The skips jump past each code.
        for (int i = 0; i + 3 <= data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1) { starts.Add((i, 3)); i += 2; continue; }
            if (i + 4 <= data.Length && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1)
            { starts.Add((i, 4)); i += 3; }
        }
        for (int s = 0; s < starts.Count; s++)
        {
            int begin = starts[s].off + starts[s].len;
            int end = s + 1 < starts.Count ? starts[s + 1].off : data.Length;
            while (end > begin && data[end - 1] == 0 && s + 1 < starts.Count) end--; // strip padding before next start code
            // Back-to-back start codes would give an empty NAL; it is dropped, so NalType never
            // sees an empty array.
            if (end > begin) nals.Add(data.Slice(begin, end - begin).ToArray());
        }
        return nals;
    }

    /// <summary>
    /// The NAL type is the low 5 bits of the first byte, for example 0x67 gives 7 (SPS). The array
    /// must not be empty.
    /// </summary>
    public static int NalType(byte[] nal) => nal[0] & 0x1F;

    /// <summary>Builds the AVCDecoderConfigurationRecord video config body from SPS+PPS.</summary>
    public static byte[] AvcDecoderConfig(byte[] sps, byte[] pps)
    {
        using var ms = new MemoryStream();
        // configurationVersion=1, then profile, compatibility and level copied from SPS bytes
        // 1..3. The SPS must be at least 4 bytes.
        ms.WriteByte(1); ms.WriteByte(sps[1]); ms.WriteByte(sps[2]); ms.WriteByte(sps[3]);
        ms.WriteByte(0xFF);               // 6 reserved bits + lengthSizeMinusOne=3 (4-byte lengths)
        ms.WriteByte(0xE1);               // 3 reserved bits + 1 SPS
        // SPS and PPS lengths are written as 16-bit big-endian, so each must be under 65536 bytes.
        ms.WriteByte((byte)(sps.Length >> 8)); ms.WriteByte((byte)sps.Length);
        ms.Write(sps);
        ms.WriteByte(1);                   // 1 PPS
        ms.WriteByte((byte)(pps.Length >> 8)); ms.WriteByte((byte)pps.Length);
        ms.Write(pps);
        return ms.ToArray();
    }

    /// <summary>Video sequence header packet: AVC keyframe, AVCPacketType=0, CTS=0, then config.</summary>
    public static byte[] AvcSequenceHeader(byte[] sps, byte[] pps) => VideoBody(key: true, packetType: 0, cts: 0, AvcDecoderConfig(sps, pps));

    /// <summary>Video frame packet: AVC keyframe/inter, AVCPacketType=1, then 4-byte length-prefixed NALUs.</summary>
    public static byte[] AvcFrame(IEnumerable<byte[]> nals, bool keyframe, int compositionTimeMs)
    {
        using var ms = new MemoryStream();
        foreach (var nal in nals)
        {
            // SPS/PPS already travel in the sequence header; access unit delimiters are dropped too.
            int t = NalType(nal);
            if (t is 7 or 8 or 9) continue;
            // The 4-byte big-endian length matches lengthSizeMinusOne=3 in the decoder config.
            ms.WriteByte((byte)(nal.Length >> 24)); ms.WriteByte((byte)(nal.Length >> 16)); ms.WriteByte((byte)(nal.Length >> 8)); ms.WriteByte((byte)nal.Length);
            ms.Write(nal);
        }
        return VideoBody(keyframe, packetType: 1, cts: compositionTimeMs, ms.ToArray());
    }

    private static byte[] VideoBody(bool key, byte packetType, int cts, byte[] data)
    {
        var buf = new byte[5 + data.Length];
        // High nibble is the frame type (1 key, 2 inter); low nibble is codec id 7. Keyframe gives
        // 0x17, inter gives 0x27.
        buf[0] = (byte)(((key ? 1 : 2) << 4) | 7);
        buf[1] = packetType;
        // CTS is 24-bit big-endian. A negative value keeps its low 24 bits, so -33 gives FF FF DF.
        buf[2] = (byte)(cts >> 16); buf[3] = (byte)(cts >> 8); buf[4] = (byte)cts;
        data.CopyTo(buf, 5);
        return buf;
    }

    /// <summary>2-byte AudioSpecificConfig (AAC object type LC) for the given rate/channels.</summary>
    public static byte[] AudioSpecificConfig(int sampleRate, int channels)
    {
        int idx = Array.IndexOf(AacSampleRates, sampleRate);
        if (idx < 0) throw new ArgumentException($"Unsupported AAC sample rate {sampleRate}");
        // Layout is 5 bits object type 2, 4 bits frequency index, 4 bits channels, 3 zero bits.
        // For 44100 Hz stereo, idx 4 gives 0x12 0x10. Channels must fit in 4 bits.
        return new byte[] { (byte)((2 << 3) | (idx >> 1)), (byte)(((idx & 1) << 7) | (channels << 3)) };
    }

    /// <summary>AAC audio tag byte: SoundFormat=10 (AAC), then AACPacketType byte appended by callers.</summary>
    private static byte AudioHeader(int sampleRate, int channels)
    {
        // The rate field is only 2 bits, so rates map by threshold. 48000 or 44100 Hz stereo both
        // give 0xAF.
        int rateIdx = sampleRate switch { >= 44100 => 3, >= 22050 => 2, >= 11025 => 1, _ => 0 };
        int chan = channels > 1 ? 1 : 0;
        return (byte)((10 << 4) | (rateIdx << 2) | (1 << 1) | chan); // bits2-3=rate idx, bit1=16-bit, bit0=stereo
    }

    /// <summary>AAC sequence header packet: SoundFormat=10, AACPacketType=0, then 2-byte AudioSpecificConfig.</summary>
    public static byte[] AacSequenceHeader(int sampleRate, int channels)
    {
        var cfg = AudioSpecificConfig(sampleRate, channels);
        // 0x00 marks this as the sequence header; frames use 0x01.
        return new byte[] { AudioHeader(sampleRate, channels), 0x00, cfg[0], cfg[1] };
    }

    /// <summary>AAC raw frame packet: SoundFormat=10, AACPacketType=1, then raw AAC (no ADTS).</summary>
    public static byte[] AacFrame(byte[] rawAac, int sampleRate, int channels)
    {
        var buf = new byte[2 + rawAac.Length];
        buf[0] = AudioHeader(sampleRate, channels);
        buf[1] = 0x01;
        rawAac.CopyTo(buf, 2);
        return buf;
    }

    /// <summary>Script-data onMetaData AMF payload, encoded as an ECMA array.</summary>
    public static byte[] MetaData(int width, int height, double fps, int videoBitrate, int audioBitrate, int sampleRate, int channels)
    {
        // Bitrates are given in bits per second and stored in kilobits, so 2500000 becomes 2500.
        var meta = new Amf0Object
        {
            IsEcmaArray = true,
        }
        .Add("duration", 0.0).Add("width", (double)width).Add("height", (double)height)
        .Add("videodatarate", videoBitrate / 1000.0).Add("framerate", fps).Add("videocodecid", 7.0)
        .Add("audiodatarate", audioBitrate / 1000.0).Add("audiosamplerate", (double)sampleRate)
        .Add("audiosamplesize", 16.0).Add("stereo", channels > 1).Add("audiocodecid", 10.0)
        .Add("encoder", "PelvaLia").Add("filesize", 0.0);

        return Amf0.Encode("@setDataFrame", "onMetaData", meta);
    }
}
