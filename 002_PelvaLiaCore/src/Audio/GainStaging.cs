using System;
using System.Globalization;

namespace PelvaLia.Core.Audio;

/// <summary>
/// One gain-staging vocabulary. The source settings
/// (Mic/Line1 Volume, Mic/Line1 Input) are a fader scaled by a Gain
/// Boost; source × ducks × standby × mute is the one effective fader the
/// meters, the recorded peaks and the block-peak substitute all use (a strip
/// whose source is muted shows zero fill and silence peaks).
///
/// Master and Headphone never drive the recording or either meter: Master
/// attenuates only the post-limiter output path, Headphone only the monitor
/// voice.
/// </summary>
public static class GainStaging
{
    /// <summary>+12 dB, the clamp of a source gain.</summary>
    public const float MaxSourceGain = 3.9810717f;

    /// <summary>The Gain Boost's own range.</summary>
    public const float MaxBoostDb = 24f;

    /// <summary>The output chain's range.</summary>
    public const float MaxMasterVolume = 4f;

    /// <summary>
    /// Split one gain into the capture engine's 0..1 fader and the 0..24 dB
    /// engine trim. Gain boost lives only on an above-unity gain; at unity the
    /// trim is zero.
    /// </summary>
    public static void Split(float gain, out float fader, out float boostDb)
    {
        // gain 2 gives fader 1 and boost 6.02 dB; gain 0.5 gives fader 0.5 and boost 0.
        fader = Math.Min(gain, 1f);
        // The 24 dB cap bites only above a gain of about 15.85.
        boostDb = gain > 1f ? MathF.Min(MaxBoostDb, 20f * MathF.Log10(gain)) : 0f;
    }

    /// <summary>
    /// -6 dB gives about 0.501.
    /// </summary>
    public static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);

    /// <summary>Linear gain to dB; silence is negative infinity.</summary>
    public static float LinearToDb(float g) =>
        g > 0.0001f ? 20f * MathF.Log10(g) : float.NegativeInfinity;

    /// <summary>Signed one-decimal readout: "+0.0 dB" / "-14.0 dB" / "−∞ dB".</summary>
    public static string DbText(float gain) =>
        gain > 0.0001f ? (20f * MathF.Log10(gain)).ToString("+0.0;-0.0;+0.0", CultureInfo.InvariantCulture) + " dB" : "−∞ dB";

    /// <summary>
    /// The fader a meter shows: mute zeroes it, ducks and standby scale it.
    /// Muted means silence even with an input.
    /// </summary>
    public static float EffectiveSourceVolume(float requested, bool muted,
        float crowdDuckGain, float backupStandbyGain) =>
        muted ? 0f : Math.Clamp(requested, 0f, MaxSourceGain) * Math.Clamp(crowdDuckGain, 0f, 1f) * Math.Clamp(backupStandbyGain, 0f, 1f);

    /// <summary>The output chain's own attenuation on volume surfaces and the monitor.</summary>
    public static float MasterAttenuation(float masterVolume) => Math.Min(1f, Math.Max(0f, masterVolume));

    /// <summary>
    /// The ONE monitor gain written to the monitor engine:
    /// Master's attenuation times the monitor volume, or silence when muted.
    /// </summary>
    public static float MonitorGain(float masterVolume, float monitorVolume, bool monitorMuted) =>
        monitorMuted ? 0f : MasterAttenuation(masterVolume) * Math.Clamp(monitorVolume, 0f, 1f);

    /// <summary>
    /// How the main branch's per-source attenuation is applied.
    /// When the backup deck carries the audio, the main branch applies neither
    /// fader nor boost. Otherwise the main engine owns the whole gain.
    /// </summary>
    public static (float Attenuation, float BoostDb) MainInput(float inputGain, bool backupCarriesAudio)
    {
        if (backupCarriesAudio) return (0f, 0f);
        // The clamp to 4 keeps the boost at or below 12.04 dB, inside MaxBoostDb.
        Split(Math.Clamp(inputGain, 0f, 4f), out float fader, out float boostDb);
        return (fader, boostDb);
    }
}
