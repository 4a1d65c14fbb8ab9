namespace PelvaLia.Core.Vision;

/// <summary>Visible dimensions from an H.264 SPS NAL unit.
///
/// Parsing walks RBSP bits from the SPS payload: profile/level, SPS id, chroma format and
/// scaling lists, picture order count, then the frame-cropping rectangle; the resolution is
/// the picture size in macroblocks times 16 minus crop·crop_unit. Malformed input that
/// overruns the payload reads as null.</summary>
public sealed record H264SpsInfo(int ProfileIdc, int LevelIdc, int Width, int Height,
                                 int CodedWidth, int CodedHeight);

public static class H264Sps
{
    /// <param name="nal">One NAL unit without its start code: the NAL-unit header byte, then
    /// RBSP bytes (emulation prevention left in; stripped here).</param>
    public static H264SpsInfo? Parse(ReadOnlySpan<byte> nal)
    {
        // The low five header bits are nal_unit_type, and 7 is SPS; five bytes covers the header,
        // profile, constraint byte, level and more.
        if (nal.Length < 5 || (nal[0] & 0x1F) != 7) return null; // not an SPS NAL
        // The header byte is excluded before emulation bytes are stripped.
        var rbsp = RemoveEmulationPrevention(nal[1..]);
        try { return ParseRbsp(rbsp); }
        // The bit walk is pure indexing over the payload; malformed Exp-Golomb runs
        // that overrun it surface as IndexOutOfRangeException and read as null.
        catch (IndexOutOfRangeException) { return null; }
    }

    static H264SpsInfo? ParseRbsp(byte[] data)
    {
        var r = new BitReader(data);
        int profileIdc = (int)r.Bits(8);
        r.Bits(8); // constraint flags + reserved
        int levelIdc = (int)r.Bits(8);
        r.UE();    // seq_parameter_set_id

        int chromaFormatIdc = 1;
        // Only these high profiles carry chroma format, bit depth and scaling lists; others are
        // 4:2:0, hence the default of 1.
        if (profileIdc is 100 or 110 or 122 or 244 or 44 or 83 or 86
            or 118 or 128 or 138 or 139 or 134 or 135)
        {
            chromaFormatIdc = (int)r.UE();
            if (chromaFormatIdc == 3) r.Bits(1); // separate_colour_plane_flag
            r.UE();                  // bit_depth_luma_minus8
            r.UE();                  // bit_depth_chroma_minus8
            r.Bits(1);               // qpprime_y_zero_transform_bypass_flag
            if (r.Bits(1) == 1)      // seq_scaling_matrix_present_flag
            {
                // Eight lists, or twelve for 4:4:4; the first six are 4×4 (16 entries), the rest
                // 8×8 (64).
                int lists = chromaFormatIdc != 3 ? 8 : 12;
                for (int i = 0; i < lists; i++)
                    if (r.Bits(1) == 1) SkipScalingList(ref r, i < 6 ? 16 : 64);
            }
        }

        r.UE();                      // log2_max_frame_num_minus4
        uint pocType = r.UE();
        if (pocType == 0) r.UE();    // log2_max_pic_order_cnt_lsb_minus4
        else if (pocType == 1)
        {
            // delta_pic_order_always_zero_flag, then two signed offsets, then one offset per
            // reference frame in the cycle.
            r.Bits(1);
            r.SE(); r.SE();
            uint cycles = r.UE();
            for (uint i = 0; i < cycles; i++) r.SE();
        }
        r.UE();                      // max_num_ref_frames
        r.Bits(1);                   // gaps_in_frame_num_value_allowed_flag

        int picWidthMbs = (int)r.UE() + 1;
        // Without frame_mbs_only each map unit spans two macroblock rows, hence the doubling
        // below.
        uint picHeightMapUnits = r.UE() + 1;
        bool frameMbsOnly = r.Bits(1) == 1;
        if (!frameMbsOnly) r.Bits(1); // mb_adaptive_frame_field_flag
        r.Bits(1);                    // direct_8x8_inference_flag

        int crop = 0, cropRight = 0, cropTop = 0, cropBottom = 0;
        if (r.Bits(1) == 1)           // frame_cropping_flag
        {
            crop = (int)r.UE();
            cropRight = (int)r.UE();
            cropTop = (int)r.UE();
            cropBottom = (int)r.UE();
        }

        int codedWidth = picWidthMbs * 16;
        int codedHeight = (int)picHeightMapUnits * 16 * (frameMbsOnly ? 1 : 2);
        // Crop units in luma samples: 2 horizontally for 4:2:0 and 4:2:2, vertically 2 for 4:2:0,
        // doubled for field coding. Example: 120 × 68 macroblocks is 1920 × 1088, bottom crop 4 ×
        // 2 gives 1080.
        int cropUnitX = chromaFormatIdc is 1 or 2 ? 2 : 1;
        int cropUnitY = (chromaFormatIdc == 1 ? 2 : 1) * (frameMbsOnly ? 1 : 2);
        int width = codedWidth - (crop + cropRight) * cropUnitX;
        int height = codedHeight - (cropTop + cropBottom) * cropUnitY;
        // Sizes outside 1..16384 read as malformed.
        if (width <= 0 || height <= 0 || width > 16384 || height > 16384) return null;
        return new H264SpsInfo(profileIdc, levelIdc, width, height, codedWidth, codedHeight);
    }

    static void SkipScalingList(ref BitReader r, int size)
    {
        long last = 8, next = 8;
        for (int i = 0; i < size; i++)
        {
            // delta_scale wraps modulo 256; once next reaches 0 the rest of the list reads no bits
            // and repeats the last value.
            if (next != 0) next = (last + r.SE() + 256) % 256;
            last = next == 0 ? last : next;
        }
    }

    /// <summary>0x000003 → 0x0000 inside the RBSP (emulation prevention); the bit reader
    /// needs it stripped to walk ue(v) runs correctly.</summary>
    public static byte[] RemoveEmulationPrevention(ReadOnlySpan<byte> nal)
    {
        var outList = new List<byte>(nal.Length);
        int zeros = 0;
        foreach (byte b in nal)
        {
            // The counter resets after a removed 0x03, so 00 00 03 00 00 03 loses both escape
            // bytes.
            if (zeros >= 2 && b == 0x03) { zeros = 0; continue; }
            outList.Add(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }
        return outList.ToArray();
    }

    /// <summary>MSB-first bit reader over an RBSP (emulation prevention already stripped).</summary>
    ref struct BitReader
    {
        byte[] _data;
        int _pos;
        public BitReader(byte[] data) { _data = data; }

        public uint Bits(int count)
        {
            uint v = 0;
            for (int i = 0; i < count; i++)
            {
                // Reading past the payload throws IndexOutOfRangeException, which Parse turns into
                // null.
                int bit = (_data[_pos >> 3] >> (7 - (_pos & 7))) & 1;
                v = (v << 1) | (uint)bit;
                _pos++;
            }
            return v;
        }

        public uint UE()
        {
            int zeros = 0;
            while (Bits(1) == 0)
            {
                zeros++;
                // Capping at 31 zeros keeps 1u << zeros within a uint.
                if (zeros > 31) throw new IndexOutOfRangeException(); // malformed Exp-Golomb
            }
            // Value is 2^zeros − 1 plus the suffix, e.g. bits 00111: two zeros, suffix 3, so 6.
            return zeros == 0 ? 0 : ((1u << zeros) - 1) + Bits(zeros);
        }

        public int SE()
        {
            long v = UE();
            // Maps 1, 2, 3, 4 to 1, −1, 2, −2.
            return (int)(((v & 1) == 1) ? (v + 1) / 2 : -(v / 2));
        }
    }
}
