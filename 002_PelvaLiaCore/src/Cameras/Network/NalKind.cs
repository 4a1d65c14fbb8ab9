/*
 * Classifies NAL units by type for H.264 or H.265 and writes access units in two formats for
 * muxing. LengthPrefixed writes a 4-byte big-endian length before each NAL. AnnexB writes start
 * codes and puts the caller's parameter sets ahead of keyframes. Both leave out empty NALs,
 * parameter sets and access unit delimiters found inside the unit.
 */
using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Cameras.Network;

public static class NalKind
{
    // ── NAL unit helpers ───────────────────────────────────────────────
    public static int Type(byte[] nal, RtspVideoCodec codec)
        => codec == RtspVideoCodec.H264 ? nal[0] & 0x1F : (nal[0] >> 1) & 0x3F;

    public static bool IsParameterSet(byte[] nal, RtspVideoCodec codec)
    {
        if (nal.Length == 0) return false;
        int t = Type(nal, codec);
        // H.264 SPS and PPS are types 7 and 8, while H.265 VPS, SPS and PPS are 32–34.
        return codec == RtspVideoCodec.H264 ? t is 7 or 8 : t is >= 32 and <= 34;
    }

    public static bool IsKeyframe(byte[] nal, RtspVideoCodec codec)
    {
        if (nal.Length == 0) return false;
        int t = Type(nal, codec);
        // The H.265 range 16–21 covers the BLA, IDR and CRA random-access types, and H.264 uses
        // only IDR (5).
        return codec == RtspVideoCodec.H264 ? t == 5 : t is >= 16 and <= 21;
    }

    private static bool IsDelimiter(byte[] nal, RtspVideoCodec codec)
        => codec == RtspVideoCodec.H264 ? Type(nal, codec) == 9 : Type(nal, codec) == 35;

    // ── Formatting ────────────────────────────────────────────────────
    /// <summary>4‑byte length prefix (AVCC / hvcC muxing).</summary>
    public static byte[] LengthPrefixed(IEnumerable<byte[]> nals, RtspVideoCodec codec)
    {
        var buf = new List<byte>();
        foreach (var nal in nals)
        {
            if (nal.Length == 0 || IsParameterSet(nal, codec) || IsDelimiter(nal, codec)) continue;
            int l = nal.Length;
            // A 300-byte NAL, for example, is prefixed with 00 00 01 2C.
            buf.AddRange(new[] { (byte)(l >> 24), (byte)(l >> 16), (byte)(l >> 8), (byte)l });
            buf.AddRange(nal);
        }
        return buf.ToArray();
    }

    /// <summary>Annex‑B start codes; parameter sets prefix keyframes.</summary>
    public static byte[] AnnexB(AccessUnit unit, RtspVideoCodec codec,
                                IEnumerable<byte[]> parameterSets)
    {
        var buf = new List<byte>();
        void Add(byte[] nal)
        {
            buf.AddRange(new byte[] { 0, 0, 0, 1 });
            buf.AddRange(nal);
        }

        // The given parameter sets are written unfiltered, in the caller's order, and only for
        // keyframes.
        if (unit.IsKeyframe)
            foreach (var ps in parameterSets) Add(ps);

        foreach (var nal in unit.Nals)
        {
            if (nal.Length == 0 || IsParameterSet(nal, codec) || IsDelimiter(nal, codec)) continue;
            Add(nal);
        }
        return buf.ToArray();
    }
}
