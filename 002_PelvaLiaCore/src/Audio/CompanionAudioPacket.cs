using System.Buffers.Binary;

namespace PelvaLia.Core.Audio;

/// <summary>
/// The wire format for a companion's microphone: little-endian floats, four bytes per sample,
/// with no sample-rate header — a block is always 48 kHz.
/// </summary>
public static class CompanionAudioPacket
{
    public const int SampleRate = 48_000;

    /// <summary>Little-endian floats, one datagram decoded into the samples it carries.</summary>
    public static float[] Decode(ReadOnlySpan<byte> raw)
    {
        // Trailing bytes short of a whole float are dropped, and an empty datagram yields an empty
        // array.
        int n = raw.Length / 4;
        var mono = new float[n];
        for (int i = 0; i < n; i++)
            mono[i] = BinaryPrimitives.ReadSingleLittleEndian(raw[(i * 4)..]);
        return mono;
    }

    /// <summary>The datagram the camera's receive worker reads — raw floats, nothing more.</summary>
    public static byte[] Encode(ReadOnlySpan<float> mono)
    {
        var raw = new byte[mono.Length * 4];
        for (int i = 0; i < mono.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(raw.AsSpan(i * 4), mono[i]);
        return raw;
    }

    /// <summary>The level a receipt reports: the block's RMS, scaled and capped at one.</summary>
    public static double ReceiptLevel(ReadOnlySpan<float> samples) => Math.Min(1, LevelMath.Rms(samples) * 4);

    /// <summary>Whether a receipt is due: always when none was sent yet, else once the interval has passed.</summary>
    public static bool ShouldSendReceipt(TimeSpan now, TimeSpan? lastSent, double receiptSeconds) =>
        lastSent is not { } last || (now - last).TotalSeconds >= receiptSeconds;
}
