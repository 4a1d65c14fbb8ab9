namespace PelvaLia.Core.Recording;

/// <summary>
/// The level of a block of audio, in dB relative to full scale.
///
/// Lives in Core because deciding which stretches of a recording were dead air is
/// arithmetic over numbers the recorder already wrote down, and computing it later
/// from the file instead would mean trusting that the machine reading it back heard
/// the samples the same way the machine that made them did.
/// </summary>
public static class AudioLevelMath
{
    /// <summary>The floor applied to digital silence, which has no level of its own.</summary>
    public const double SilenceFloorDb = -160;

    /// <summary>How much audio one measurement covers. Short enough to tell a pause
    /// between words apart, long enough that a single noisy sample cannot move it.</summary>
    public const double DefaultWindowSeconds = 0.25;

    public static double Rms(ReadOnlySpan<float> samples)
    {
        // An empty span reports 0, which DbFs turns into the silence floor.
        if (samples.IsEmpty) return 0;
        double sum = 0;
        // The sum is kept in double so that a long window of float samples does not lose
        // precision.
        foreach (var s in samples) sum += (double)s * s;
        return Math.Sqrt(sum / samples.Length);
    }

    /// <summary>
    /// For example, an RMS of 0.1 gives -20 dBFS and an RMS of 1 gives 0. Anything under 1e-8
    /// clamps to -160.
    /// </summary>
    public static double DbFs(double rms) =>
        rms > 0 ? Math.Max(SilenceFloorDb, 20 * Math.Log10(rms)) : SilenceFloorDb;

    public static IReadOnlyList<RecordingSilence.LevelSample> Levels(
        ReadOnlySpan<float> mono, int sampleRate, double windowSeconds = DefaultWindowSeconds)
    {
        // At 48000 Hz and 0.25 s, each window is 12000 samples. The window is always at least one
        // sample.
        var window = Math.Max(1, (int)(sampleRate * windowSeconds));
        var result = new List<RecordingSilence.LevelSample>();
        for (var offset = 0; offset < mono.Length; offset += window)
        {
            // The final window may be shorter than the others. Its level is averaged over only the
            // samples it has.
            var n = Math.Min(window, mono.Length - offset);
            // Each sample is stamped with the start time of its window.
            result.Add(new RecordingSilence.LevelSample(
                offset / (double)sampleRate,
                DbFs(Rms(mono.Slice(offset, n)))));
        }
        return result;
    }
}
