using System;

namespace PelvaLia.Core.Audio;

/// <summary>
/// The automatic gain-boost lift. It raises the input gain
/// towards a +12 dB ceiling, never adding more than one step per settled
/// recording, so the boost stays a user-owned decision (R14.3).
/// </summary>
public static class InputLift
{
    /// <summary>One lift per settled recording (R14.3: "+6 dB").</summary>
    public const double StepDb = 6;

    /// <summary>The +12 dB ceiling the lift aims its settled recording at.</summary>
    public const double MaxDb = 12;

    /// <summary>
    /// Headroom left below the ceiling: 0 at and above +12 dB, rising 1 dB per
    /// dB of gain below it. Recomputed from the CURRENT gain, so each lift is
    /// guarded by the boost it actually adds (R14.3).
    /// </summary>
    public static double HeadroomDb(float inputGain) =>
        Math.Max(0, MaxDb - 20 * Math.Log10(Math.Max((double)inputGain, 1e-6)));

    /// <summary>
    /// Under 0.1 dB of headroom counts as none, the same test Lift uses.
    /// </summary>
    public static bool CanLift(float inputGain) => HeadroomDb(inputGain) > 0.1;

    /// <summary>
    /// The next effective gain: the input gain when no headroom is left, or its
    /// level plus the smaller of one step and the remaining headroom, so one
    /// lift never exceeds +12 dB.
    /// </summary>
    public static float Lift(float inputGain)
    {
        // HeadroomDb floors the gain at 1e-6, so a gain of 0 reads as -120 dB with 132 dB of
        // headroom.
        double hidden = HeadroomDb(inputGain);
        if (hidden <= 0.1) return inputGain;
        // gain 1 (0 dB) lifts by 6 dB to about 1.995. Gain 2.5 (7.96 dB) lifts by only 4.04 dB, to
        // about 3.981.
        double level = 20 * Math.Log10(Math.Max((double)inputGain, 1e-6)) + Math.Min(StepDb, hidden);
        return (float)Math.Pow(10, level / 20);
    }
}
