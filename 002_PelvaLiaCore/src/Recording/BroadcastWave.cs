/*
 * Writes 24-bit Broadcast WAV files: the static helpers build a header whose RIFF and `data` size
 * fields start at zero, and `BroadcastWaveWriter` writes that header, streams interleaved PCM
 * after it, and patches the real sizes on finish. Calls must come in a fixed order: construct
 * (writes header), then any number of `Append`/`AppendSilence`, then `Finish` or `Dispose` exactly
 * once in effect. `FinalSizes` returns either two 32-bit size patches or, when the RIFF size no
 * longer fits in 32 bits, an RF64 rewrite that overwrites the reserved `JUNK` chunk at offset 12.
 * The header layout is relied on by offset, so chunk order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Broadcast WAV writing ([[recording-pipeline]]). The header ships a full-size `JUNK`
/// reservation; if the file outgrows 4 GiB at finish it's rewritten in place as RF64
/// (a `ds64` chunk replacing the junk) — readers that predate RF64 still find the data.
/// </summary>
public static class BroadcastWave
{
    /// <summary>
    /// The writer sizes every sample as a hard-coded 3 bytes, so this value and that constant must
    /// change together.
    /// </summary>
    public const int BitsPerSample = 24;

    /// <summary>
    /// Three 64-bit sizes (RIFF, data, frames) plus a 32-bit table count: 8+8+8+4 = 28. `JUNK` uses
    /// the same payload size, so the 36-byte `ds64` chunk exactly replaces it.
    /// </summary>
    public const int Ds64PayloadSize = 28;

    /// <summary>The header: RIFF (size placeholder), JUNK reserve, `bext`, `iXML`, `fmt`, `data` (size placeholder).</summary>
    public static byte[] Header(int sampleRate, int channels, BroadcastWaveMetadata metadata)
    {
        var data = new List<byte>();
        data.AddRange(Ascii("RIFF", 4));
        data.AddRange(Le32(0));
        data.AddRange(Ascii("WAVE", 4));
        // `JUNK` must stay the first chunk, directly after the 12-byte RIFF/WAVE preamble, because
        // `FinalSizes` writes `ds64` at fixed offset 12.
        AppendChunk("JUNK", new byte[Ds64PayloadSize], data);
        AppendChunk("bext", Bext(metadata), data);
        AppendChunk("iXML", System.Text.Encoding.UTF8.GetBytes(metadata.Ixml), data);
        AppendChunk("fmt ", Fmt(sampleRate, channels), data);
        // `data` must end the header: `FinalSizes` locates its size field as headerLength − 4, and
        // samples are appended straight after it.
        data.AddRange(Ascii("data", 4));
        data.AddRange(Le32(0));
        return data.ToArray();
    }

    public static byte[] Bext(BroadcastWaveMetadata m)
    {
        var payload = new List<byte>();
        // Fixed-width fields, zero-padded or truncated by `Ascii`. The payload totals
        // 256+32+32+10+8+8+2+64+190 = 602 bytes.
        payload.AddRange(Ascii(m.Description, 256));
        payload.AddRange(Ascii(m.Originator, 32));
        payload.AddRange(Ascii(m.OriginatorReference, 32));
        payload.AddRange(Ascii(m.OriginationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), 10));
        payload.AddRange(Ascii(m.OriginationDate.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), 8));
        // The 64-bit time reference is stored low word first. For example, 0x1_0000_0005 gives 5
        // followed by 1.
        payload.AddRange(Le32((uint)(m.TimeReference & 0xFFFFFFFFUL)));
        payload.AddRange(Le32((uint)(m.TimeReference >> 32)));
        payload.AddRange(Le16(1));
        payload.AddRange(new byte[64]);
        payload.AddRange(new byte[190]);
        return payload.ToArray();
    }

    public static byte[] Fmt(int sampleRate, int channels)
    {
        // For example, 2 channels give 2·24/8 = 6 bytes per frame; at 48000 Hz the byte rate field
        // becomes 288000.
        int blockAlign = channels * BitsPerSample / 8;
        var payload = new List<byte>();
        // Format tag 1 is integer PCM.
        payload.AddRange(Le16(1));
        payload.AddRange(Le16((ushort)channels));
        payload.AddRange(Le32((uint)sampleRate));
        payload.AddRange(Le32((uint)(sampleRate * blockAlign)));
        payload.AddRange(Le16((ushort)blockAlign));
        payload.AddRange(Le16(BitsPerSample));
        return payload.ToArray();
    }

    /// <summary>The `iXML` chunk text — project, scene/take, timecode speed and track list.</summary>
    public static string Ixml(
        string project, string scene, string take, string tape, string note,
        Settings.TimecodeRate rate, int sampleRate, ulong timeReference,
        IReadOnlyList<string> trackNames, string user = "")
    {
        // The NTSC-family rates get exact rational speeds; every other rate is written as its
        // nominal integer over 1.
        string speed = rate switch
        {
            Settings.TimecodeRate.Fps23_976 => "24000/1001",
            Settings.TimecodeRate.Fps29_97 => "30000/1001",
            Settings.TimecodeRate.Fps59_94 => "60000/1001",
            _ => $"{TimecodeRates.Nominal(rate)}/1",
        };
        // Channel and interleave indices are 1-based and match the position of the name in
        // `trackNames`.
        string tracks = string.Concat(trackNames.Select((name, i) =>
            $"<TRACK><CHANNEL_INDEX>{i + 1}</CHANNEL_INDEX><INTERLEAVE_INDEX>{i + 1}</INTERLEAVE_INDEX><NAME>{Escaped(name)}</NAME></TRACK>"));
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + $"<BWFXML><IXML_VERSION>2.10</IXML_VERSION>"
            + $"<PROJECT>{Escaped(project)}</PROJECT><SCENE>{Escaped(scene)}</SCENE><TAKE>{Escaped(take)}</TAKE><TAPE>{Escaped(tape)}</TAPE>"
            + $"<NOTE>{Escaped(note)}</NOTE>"
            + $"<SPEED><MASTER_SPEED>{speed}</MASTER_SPEED><CURRENT_SPEED>{speed}</CURRENT_SPEED>"
            + $"<TIMECODE_RATE>{speed}</TIMECODE_RATE><TIMECODE_FLAG>{(TimecodeRates.IsDropFrame(rate) ? "DF" : "NDF")}</TIMECODE_FLAG>"
            + $"<FILE_SAMPLE_RATE>{sampleRate}</FILE_SAMPLE_RATE><AUDIO_BIT_DEPTH>{BitsPerSample}</AUDIO_BIT_DEPTH>"
            + $"<DIGITIZER_SAMPLE_RATE>{sampleRate}</DIGITIZER_SAMPLE_RATE>"
            + $"<TIMESTAMP_SAMPLES_SINCE_MIDNIGHT_HI>{timeReference >> 32}</TIMESTAMP_SAMPLES_SINCE_MIDNIGHT_HI>"
            + $"<TIMESTAMP_SAMPLES_SINCE_MIDNIGHT_LO>{timeReference & 0xFFFFFFFFUL}</TIMESTAMP_SAMPLES_SINCE_MIDNIGHT_LO>"
            + $"<TIMESTAMP_SAMPLE_RATE>{sampleRate}</TIMESTAMP_SAMPLE_RATE></SPEED>"
            + $"<TRACK_LIST><TRACK_COUNT>{trackNames.Count}</TRACK_COUNT>{tracks}</TRACK_LIST>"
            + $"<USER>{Escaped(user)}</USER></BWFXML>";
    }

    /// <summary>Offsets and bytes to patch at finish: RIFF size + `data` size, or RF64's `ds64` + markers past 4 GiB.
    /// `ds64` payload is only the three known sizes — the optional per-chunk ds64 table is empty (size 0).</summary>
    public static IReadOnlyList<(long Offset, byte[] Bytes)> FinalSizes(int headerLength, ulong dataBytes, ulong frames)
    {
        // The RIFF size covers the pad byte after odd-length data. For example, a 1000-byte header
        // with 3 data bytes gives pad 1 and riff = 1000 − 8 + 3 + 1 = 996.
        ulong pad = dataBytes % 2;
        ulong riff = (ulong)headerLength - 8 + dataBytes + pad;
        long dataHeaderField = headerLength - 4;

        // When the size fits in 32 bits, only the two plain size fields are patched and the `JUNK`
        // chunk stays in place.
        if (riff <= uint.MaxValue)
            return new[] { (4L, Le32((uint)riff)), (dataHeaderField, Le32((uint)dataBytes)) };

        // The chunk id, size and three 64-bit sizes are followed by a table count of 0.
        var ds64 = new List<byte>();
        ds64.AddRange(Ascii("ds64", 4));
        ds64.AddRange(Le32(Ds64PayloadSize));
        ds64.AddRange(Le64(riff));
        ds64.AddRange(Le64(dataBytes));
        ds64.AddRange(Le64(frames));
        ds64.AddRange(Le32(0));
        return new[]
        {
            (0L, Ascii("RF64", 4).Concat(Le32(uint.MaxValue)).ToArray()),
            (12L, ds64.ToArray()),
            (dataHeaderField, Le32(uint.MaxValue)),
        };
    }

    /// <summary>Planar float32 -> interleaved 24-bit: scale (clamped to ±1), round to nearest.</summary>
    public static void Pcm24(IReadOnlyList<float[]> channels, int offset, int frames, Span<byte> out_)
    {
        int o = 0;
        // full = 2^23 − 1 = 8388607, so −1.0 maps to −8388607 and −8388608 is never produced.
        const double full = (1 << (BitsPerSample - 1)) - 1;
        // The output is frame-major: each frame holds one sample per channel in list order, so
        // `out_` needs frames·channels·3 bytes.
        for (int f = 0; f < frames; f++)
            foreach (var ch in channels)
            {
                // Math.Round defaults to round-half-to-even. For example, 0.5·8388607 = 4194303.5
                // becomes 4194304.
                int v = (int)Math.Round(Math.Clamp(ch[offset + f], -1f, 1f) * full);
                // These are the low three bytes, little-endian; the unchecked casts keep the
                // two's-complement bits of negative values.
                out_[o++] = unchecked((byte)v);
                out_[o++] = unchecked((byte)(v >> 8));
                out_[o++] = unchecked((byte)(v >> 16));
            }
    }

    static void AppendChunk(string id, byte[] payload, List<byte> data)
    {
        data.AddRange(Ascii(id, 4));
        data.AddRange(Le32((uint)payload.Length));
        data.AddRange(payload);
        // The pad byte keeps the next chunk on an even offset and is not counted in the size
        // field.
        if (payload.Length % 2 == 1) data.Add(0);
    }

    public static byte[] Ascii(string s, int length)
    {
        var bytes = new byte[length];
        int i = 0;
        foreach (char c in s)
        {
            if (i == length) break;
            // Characters outside ASCII become '?'. Shorter strings leave trailing zero bytes, and
            // longer ones are cut at `length`.
            bytes[i++] = c < 128 ? (byte)c : (byte)'?';
        }
        return bytes;
    }

    static byte[] Le16(ushort v) { var b = new byte[2]; System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(b, v); return b; }
    static byte[] Le32(uint v) { var b = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(b, v); return b; }
    static byte[] Le64(ulong v) { var b = new byte[8]; System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(b, v); return b; }

    /// <summary>
    /// `&amp;` is replaced first so the ampersands of the entities added afterwards are not escaped
    /// again.
    /// </summary>
    static string Escaped(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}

/// <summary>
/// Broadcast WAVE writer (24-bit PCM, BEXT + iXML + RF64).
/// The header ships a full-size `JUNK` reservation; if the file outgrows 4 GiB at finish it's rewritten in place
/// as RF64 (a `ds64` chunk replacing the junk) — readers that predate RF64 still find their data.
/// </summary>
public sealed class BroadcastWaveWriter : IDisposable
{
    readonly FileStream _stream;
    readonly int _headerLength;
    /// <summary>
    /// Counts PCM bytes only, excluding the pad byte, since `FinalSizes` adds that itself.
    /// </summary>
    ulong _dataBytes;
    /// <summary>
    /// Makes `Finish` run once, so an explicit `Finish` followed by `Dispose` does not patch or
    /// dispose twice.
    /// </summary>
    bool _finished;

    public string Path { get; }

    public int Channels { get; }

    public long FramesWritten { get; private set; }

    public BroadcastWaveWriter(string path, int sampleRate, int channels, BroadcastWaveMetadata metadata)
    {
        var header = BroadcastWave.Header(sampleRate, channels, metadata);
        // Create truncates an existing file. Sharing for Read lets other processes read the file
        // while it is still being written.
        _stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 65536);
        _stream.Write(header);
        _headerLength = header.Length;
        Path = path;
        Channels = channels;
    }

    /// <summary>Appends `frames` frames starting at `skip` within the planar buffers; channels past the last buffer repeat it.</summary>
    public void Append(IReadOnlyList<float[]> planar, int skip, int frames)
    {
        if (frames <= 0 || planar.Count == 0) return;
        // Missing channels reuse the last buffer. For example, Channels = 4 with 2 planar buffers
        // maps to buffers 0, 1, 1, 1.
        var channels = Enumerable.Range(0, Channels).Select(c => planar[Math.Min(c, planar.Count - 1)]).ToArray();
        var block = new byte[frames * Channels * 3];
        BroadcastWave.Pcm24(channels, skip, frames, block);
        _stream.Write(block);
        _dataBytes += (ulong)block.Length;
        FramesWritten += frames;
    }

    /// <summary>Appends `frames` frames of silence, written in blocks of at most 48,000 frames.</summary>
    public void AppendSilence(long frames)
    {
        // One zeroed buffer, capped at 48,000 frames, is reused for every block; zero frames
        // allocate an empty buffer and write nothing.
        var block = new byte[Math.Min(frames, 48_000) * Channels * 3L];
        long remaining = frames;
        while (remaining > 0)
        {
            long chunk = Math.Min(remaining, 48_000);
            _stream.Write(block, 0, (int)(chunk * Channels * 3));
            // This mirrors the byte count written above, so `_dataBytes` keeps matching the stream
            // length past the header.
            _dataBytes += (ulong)chunk * (ulong)Channels * 3u;
            FramesWritten += chunk;
            remaining -= chunk;
        }
    }

    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        // The pad byte goes at the end of the stream before any seek; after the patches the
        // position no longer sits at the end.
        if (_dataBytes % 2 == 1) _stream.WriteByte(0);
        // The patches are written by seeking to each offset; `FramesWritten` supplies the frame
        // count for RF64.
        foreach (var (offset, bytes) in BroadcastWave.FinalSizes(_headerLength, _dataBytes, (ulong)FramesWritten))
        {
            _stream.Position = offset;
            _stream.Write(bytes);
        }
        // The data is forced to disk before the stream is closed, so the patched header reaches
        // storage.
        _stream.Flush(flushToDisk: true);
        _stream.Dispose();
    }

    /// <summary>
    /// Disposing finalizes the file, so wrapping the writer in `using` also patches the sizes.
    /// </summary>
    public void Dispose() => Finish();
}
