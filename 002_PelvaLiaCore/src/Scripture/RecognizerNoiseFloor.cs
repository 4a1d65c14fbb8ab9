namespace PelvaLia.Core.Scripture;

/// <summary>
/// The silence floor the <see cref="AdaptiveNoiseChecker"/> tracks, as a tiny pure state machine: fast downward,
/// glacial upward. It learns the room's steady hum in the first seconds, above the hardcoded floor, but will never creep
/// upward past the speech level while voice-shaped audio is present. PURE: no clocks, no state but the learned floor;
/// the caller owns persistence.
/// </summary>
public struct RecognizerNoiseFloor
{
    /// <summary>
    /// Neither the speech threshold nor the creep ceiling uses this value.
    /// </summary>
    public const float AbsoluteFloor = 0.003f;
    public const float SpeechMargin = 4f;
    public const float FallRate = 0.30f;    // fast adaptation downward
    public const float RiseRate = 0.010f;   // glacial upward: no single bit of noise moves it
    public const float CreepRate = 0.001f;  // the tiny growth while speech is present
    public const float CreepCeiling = 0.90f;

    /// <summary>
    /// As a struct, each copy learns on its own. Observing a copy leaves the original unchanged.
    /// </summary>
    private float? _floor;

    /// <summary>The tracked floor once learned, else null.</summary>
    public readonly float? LearnedFloor => _floor;

    /// <summary>Feed the mic's smoothed energy while listening. Non-finite/negative RMS is ignored.</summary>
    public void Observe(float rms)
    {
        // Rejected samples leave the floor as it was.
        if (!float.IsFinite(rms) || rms < 0f) return;
        if (_floor is not { } floor)
        {
            _floor = rms;     // first tick ≈ the room itself
            return;
        }
        if (rms < floor)
        {
            // Example: floor 0.01 and rms 0.004 give 0.01 − 0.006 × 0.3 = 0.0082.
            _floor = floor + ((rms - floor) * FallRate);
            return;
        }
        if (IsSpeechLikely(rms))
        {
            // while speech is present, only creep, and stay below the level that would hide this speech
            var crept = floor + ((rms - floor) * CreepRate);
            // The floor stays at most 22.5% of this rms, so floor × 4 ≤ 0.9 × rms. The same level
            // therefore still reads as speech; for rms 0.08 the cap is 0.018.
            _floor = MathF.Min(crept, (rms / SpeechMargin) * CreepCeiling);
            return;
        }
        // Example: floor 0.01 and rms 0.02 give 0.0101.
        _floor = floor + ((rms - floor) * RiseRate);
    }

    /// <summary>
    /// "This is a read, not a pause": the level is at or above both the absolute floor and the learned floor times
    /// <see cref="SpeechMargin"/>.
    /// </summary>
    public readonly bool IsSpeechLikely(float rms)
    {
        // Before the first sample, only AbsoluteFloor decides.
        var speechLevel = (_floor ?? 0f) * SpeechMargin;
        return rms >= MathF.Max(AbsoluteFloor, speechLevel);
    }
}
