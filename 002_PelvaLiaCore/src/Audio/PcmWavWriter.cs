/*
 * Writes interleaved 24-bit little-endian PCM samples to a stream behind a 44-byte RIFF/WAVE
 * header. The constructor writes that header with zero sizes, each Write appends frames and adds
 * to the byte count, and Dispose rewrites the header with the final sizes if the stream can seek,
 * then disposes the stream.
 */
using System.Buffers.Binary;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Writes 24-bit PCM WAV. The header sizes are patched on dispose when the stream can seek.
/// </summary>
public sealed class PcmWavWriter : IDisposable
{
    private readonly Stream _stream;
    private readonly int _rate;
    private readonly int _channels;
    private long _dataBytes;
    private bool _disposed;

    public PcmWavWriter(Stream stream, int sampleRate, int channels)
    {
        _stream = stream;
        _rate = sampleRate;
        _channels = channels;
        WriteHeader();
    }

    /// <summary>
    /// Each frame takes 3 bytes per channel, so 600 bytes in stereo is 100 frames.
    /// </summary>
    public long FramesWritten => _dataBytes / (3 * _channels);

    private void WriteHeader()
    {
        Span<byte> h = stackalloc byte[44];
        "RIFF"u8.CopyTo(h);
        // Both size fields are capped at uint.MaxValue because RIFF stores 32-bit sizes. If the
        // stream cannot seek, the header written by the constructor keeps its zero sizes.
        BinaryPrimitives.WriteUInt32LittleEndian(h[4..], (uint)Math.Min(uint.MaxValue, 36 + _dataBytes));
        "WAVEfmt "u8.CopyTo(h[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(h[20..], 1);            // PCM
        BinaryPrimitives.WriteUInt16LittleEndian(h[22..], (ushort)_channels);
        BinaryPrimitives.WriteUInt32LittleEndian(h[24..], (uint)_rate);
        // The byte rate for 48000 Hz stereo is 48000 * 2 * 3 = 288000.
        BinaryPrimitives.WriteUInt32LittleEndian(h[28..], (uint)(_rate * _channels * 3));
        BinaryPrimitives.WriteUInt16LittleEndian(h[32..], (ushort)(_channels * 3));
        BinaryPrimitives.WriteUInt16LittleEndian(h[34..], 24);
        "data"u8.CopyTo(h[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[40..], (uint)Math.Min(uint.MaxValue, _dataBytes));
        _stream.Write(h);
    }

    public void Write(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        // The frame count comes from left. A non-empty right span must be at least as long as
        // left, and an empty right repeats left on the second channel.
        var frames = left.Length;
        var bytes = new byte[frames * _channels * 3];
        var o = 0;
        for (int i = 0; i < frames; i++)
        {
            Put(bytes, ref o, left[i]);
            if (_channels > 1)
                Put(bytes, ref o, right.IsEmpty ? left[i] : right[i]);
        }
        _stream.Write(bytes, 0, bytes.Length);
        _dataBytes += bytes.Length;
    }

    private static void Put(byte[] b, ref int o, float v)
    {
        // Clamped input is scaled to the signed 24-bit range, so 0.5 gives 4194303.5, which rounds
        // to even as 4194304. The shifts keep the low three bytes of the two's-complement value.
        var s = (int)Math.Round(Math.Clamp(v, -1f, 1f) * 8388607.0);
        b[o++] = (byte)s;
        b[o++] = (byte)(s >> 8);
        b[o++] = (byte)(s >> 16);
    }

    public void Dispose()
    {
        // A second call to Dispose returns here and does nothing.
        if (_disposed) return;
        _disposed = true;
        _stream.Flush();
        if (_stream.CanSeek)
        {
            _stream.Seek(0, SeekOrigin.Begin);
            WriteHeader();
            _stream.Seek(0, SeekOrigin.End);
        }
        _stream.Dispose();
    }
}
