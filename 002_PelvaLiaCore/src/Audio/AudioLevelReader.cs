namespace PelvaLia.Core.Audio;

public readonly record struct LevelSample(double At, double DbFS);

/// <summary>
/// Computes a level curve, in dBFS, from decoded mono audio.
/// </summary>
public static class AudioLevelReader
{
    /// <summary>What silence is reported as.</summary>
    public const double SilenceFloorDb = -160;

    /// <summary>250 ms.</summary>
    public const double DefaultWindowSeconds = 0.25;

    /// <summary>The sample rate decoded audio is read at.</summary>
    public const double DecodeRate = 48_000;

    /// <summary>What is reported when the asset has no audio track to read.</summary>
    public const string NoAudioTrackMessage =
        "That recording has no audio track, so nothing can be said about where the room was quiet.";

    /// <summary>
    /// Zero, negative and very small values all report the -160 floor. An rms of 0.1 gives -20 dB.
    /// </summary>
    public static double DbFS(double rms) => rms > 0
        ? Math.Max(SilenceFloorDb, 20 * Math.Log10(rms))
        : SilenceFloorDb;

    /// <summary>One level per window, in order, with its own time at the *start* of the window.</summary>
    public static List<LevelSample> Compute(ReadOnlySpan<float> mono, double sampleRate = DecodeRate,
        double windowSeconds = DefaultWindowSeconds)
    {
        // Windows are at least 20 ms and one sample long. 48 kHz at 0.25 s gives 12000 samples.
        var window = Math.Max(1, (int)(sampleRate * Math.Max(0.02, windowSeconds)));
        var result = new List<LevelSample>(mono.Length / window + 1);
        int i = 0;
        for (; i + window <= mono.Length; i += window)
            result.Add(new(i / sampleRate, DbFS(LevelMath.Rms(mono.Slice(i, window)))));
        // A shorter trailing window is measured over what remains. Empty input yields an empty
        // list.
        if (i < mono.Length) result.Add(new(i / sampleRate, DbFS(LevelMath.Rms(mono.Slice(i)))));
        return result;
    }
}
