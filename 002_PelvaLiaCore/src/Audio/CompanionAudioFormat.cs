namespace PelvaLia.Core.Audio;

/// Companion mode's wire format (spec 20 §20.15.4, §23.3, §24.3).
///
/// The transport is an audio source, never a level stream: the companion receives raw audio and
/// runs the same analysis as the sender, which is what makes its numbers comparable at all.
public static class CompanionAudioFormat
{
    /// Wire sample rate, Hz (float32).
    public const int SampleRate = 48000;

    /// A little-endian float32 PCM byte[] straight into the float[] the analysis engine takes —
    /// one block copy, no parse. A non-multiple-of-4 length takes the leading whole floats.
    public static float[]? Decode(byte[] bytes)
    {
        // Trailing bytes that do not fill a float are dropped, so 10 bytes give 2 floats.
        int total = bytes.Length / 4;
        // Fewer than 4 bytes yields null rather than an empty array.
        if (total == 0) return null;
        var floats = new float[total];
        // BlockCopy keeps the host's byte order, so reading the data as little-endian holds only
        // on a little-endian machine.
        Buffer.BlockCopy(bytes, 0, floats, 0, total * 4);
        return floats;
    }
}
