using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Pure wire codec for a walkie-talkie audio packet:
/// [sampleRate little-endian u32][interleaved float32...]
/// </summary>
public static class WalkiePacket
{
    /// <summary>Encodes interleaved float32 samples with their sample rate.</summary>
    public static byte[] Encode(ReadOnlySpan<float> samples, uint sampleRate)
    {
        // Four header bytes plus four per sample: 480 samples make a 1924-byte packet.
        var bytes = new byte[4 + samples.Length * 4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, sampleRate);
        // Samples are copied in host byte order; only the rate header is fixed little-endian.
        MemoryMarshal.AsBytes(samples).CopyTo(bytes.AsSpan(4));
        return bytes;
    }

    /// <summary>Decodes a packet; false if it is too short.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> data, out uint sampleRate, out float[] samples)
    {
        sampleRate = 0;
        samples = [];
        if (data.Length <= 8)
            return false;
        sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(data);
        // Trailing bytes that do not fill a whole float are ignored: a 15-byte packet yields two
        // samples.
        var count = (data.Length - 4) / 4;
        samples = new float[count];
        MemoryMarshal.AsBytes(samples.AsSpan()).Clear();
        data.Slice(4, count * 4).CopyTo(MemoryMarshal.AsBytes(samples.AsSpan()));
        return true;
    }
}
