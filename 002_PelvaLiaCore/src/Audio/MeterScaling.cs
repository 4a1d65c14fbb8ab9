namespace PelvaLia.Core.Audio;

/// <summary>
/// Anchors for the UI's -60..0 dBFS meter domain.
/// </summary>
public static class DbfsScale
{
    /// <summary>
    /// Normalized 0 is −60 dBFS and 1 is 0 dBFS, so each 0.1 is 6 dB.
    /// </summary>
    public const float FloorDb = -60f;
    public const float YellowThreshold = 0.6f;   // -24 dBFS
    public const float RedThreshold = 0.85f;     // about -9 dBFS

    /// <summary>
    /// Flooring at 1e-4 (−80 dBFS) keeps Log10 finite on silence; anything under −60 dBFS then
    /// clamps to 0.
    /// </summary>
    public static float Normalized(float linear)
        => NormalizedFromDb(20f * MathF.Log10(MathF.Max(linear, 1e-4f)));

    public static float NormalizedFromDb(float db)
        => Math.Clamp((db - FloorDb) / (0f - FloorDb), 0f, 1f);

    /// <summary>
    /// The dBFS value for a normalized bar value (0..1).
    /// </summary>
    public static float Dbfs(float normalized) => normalized * (0f - FloorDb) + FloorDb;

    /// <summary>Converts a linear amplitude to dBFS; silence is negative infinity.</summary>
    public static double LinearToDb(double linear) => linear > 0d ? 20d * Math.Log10(linear) : double.NegativeInfinity;

    /// <summary>Converts a dBFS level to linear amplitude (0 dBFS = 1.0).</summary>
    public static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);
}

/// <summary>Level + peak-hold for one channel, driven by blocks.</summary>
public struct PeakHoldTracker
{
    public PeakHoldTracker(double holdSeconds = 1.5, double fallDbPerSecond = 20.0)
    {
        HoldSeconds = holdSeconds;
        FallDbPerSecond = fallDbPerSecond;
    }

    public float Level { get; private set; }
    public float Peak { get; private set; }
    public double HoldSeconds { get; set; }
    public double FallDbPerSecond { get; set; }

    private float _heldFor;

    /// <summary>Updates from a normalized level (already RMS/sample peak scaled).</summary>
    public void Update(float level, double elapsed)
    {
        Level = level;
        // An equal level also restarts the hold timer, so a steady level keeps the marker held.
        if (level >= Peak)
        {
            Peak = level;
            _heldFor = 0f;
            return;
        }
        _heldFor += (float)elapsed;
        // Decay starts on the first update after HoldSeconds has fully passed.
        if (_heldFor <= HoldSeconds) return;

        // This is the decay for one update in dB: 20 dB/s over 0.05 s lowers the peak by 1 dB.
        var falloff = (float)(FallDbPerSecond * elapsed);
        // The peak never decays below the current level.
        Peak = MathF.Max(level, DbfsScale.NormalizedFromDb(DbfsScale.Dbfs(Peak) - falloff));
    }

    public void Reset()
    {
        Level = Peak = 0;
        _heldFor = 0;
    }
}

/// <summary>
/// Publication thresholds for level meters (normalized -60..0 dBFS domain), so
/// the write only happens when the reading moved meaningfully or crossed a floor.
/// </summary>
public static class MeterPublish
{
    /// <summary>0.02 normalized = 1.2 dB.</summary>
    public const float Delta = 0.02f;
    /// <summary>Below this the active/inactive indicator reads "silent".</summary>
    public const float SilenceFloor = 0.001f;
    /// <summary>Below this the live-input calibration reads "no speech".</summary>
    public const float InputFloor = 0.005f;

    /// <summary>
    /// Whether <paramref name="next"/> should be written given the meter's
    /// <paramref name="old"/> published value. The floor terms make sure a
    /// crossing of either threshold is always published.
    /// </summary>
    public static bool ShouldPublish(float next, float old)
    {
        if (MathF.Abs(next - old) > Delta) return true;
        // A floor crossing is published even when the move is under Delta, e.g. 0.0009 to 0.0011.
        if ((next < SilenceFloor) != (old < SilenceFloor)) return true;
        if ((next < InputFloor) != (old < InputFloor)) return true;
        return false;
    }
}

public static class LevelMath
{
    /// <summary>RMS of a buffer in the same domain as samples (linear amplitude).</summary>
    public static float Rms(ReadOnlySpan<float> x)
    {
        // An empty buffer reads as silence rather than 0/0.
        if (x.IsEmpty) return 0;
        double sum = 0;
        // Squares are summed in double, so long float buffers keep their precision.
        foreach (var s in x) sum += s * (double)s;
        return (float)Math.Sqrt(sum / x.Length);
    }

    /// <summary>Peak sample magnitude of the block.</summary>
    public static float SamplePeak(ReadOnlySpan<float> x)
    {
        float peak = 0;
        foreach (var s in x)
        {
            var magnitude = MathF.Abs(s);
            if (magnitude > peak) peak = magnitude;
        }
        return peak;
    }
}
