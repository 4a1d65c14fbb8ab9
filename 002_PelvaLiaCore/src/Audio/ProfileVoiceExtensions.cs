namespace PelvaLia.Core.Audio;

/// <summary>
/// Applies the chosen <see cref="VoiceAdjustment"/> onto the device profile.
/// </summary>
public static class ProfileVoiceExtensions
{
    // Values used where the profile leaves a setting unset.
    public const float DefaultLowCut = 80f;
    public const float DefaultPresenceGain = 4f;
    public const float DefaultDeEsser = -4f;
    public const float DefaultCompThreshold = -24f;

    // Input gain used where the profile sets none.
    public const float DefaultInputGainDb = 0f;

    /// <summary>
    /// Each non-zero band offsets the matching profile setting and switches it on where it has a switch;
    /// a neutral adjustment returns the profile unchanged.
    /// </summary>
    public static DeviceAudioProfile Applying(this DeviceAudioProfile p, VoiceAdjustment adjustment)
    {
        // Clamped again here because callers may pass an adjustment that was never clamped.
        var voice = adjustment.Clamped();
        if (voice.IsNeutral) return p;

        // Each band starts from p and writes a different property, so the order of the blocks
        // below does not change the result.
        var result = p;
        if (voice.Brightness != 0)
            result = result with
            {
                PresenceGain = Math.Clamp((p.PresenceGain ?? DefaultPresenceGain) + (float)voice.Brightness, -12f, 12f),
                PresenceEnabled = true,
            };
        if (voice.Depth != 0)
        {
            // One octave of corner per 6 dB: deeper lowers the low cut, thinner raises it.
            var scale = (float)Math.Pow(2, -voice.Depth / 6d);
            result = result with
            {
                LowCutFrequency = Math.Clamp((p.LowCutFrequency ?? DefaultLowCut) * scale, 20f, 300f),
            };
        }
        if (voice.Gain != 0)
            result = result with
            {
                InputGain = Math.Clamp((p.InputGain ?? DefaultInputGainDb) + (float)voice.Gain, DefaultCompThreshold, 24f),
            };
        if (voice.SibilanceControl != 0)
            result = result with
            {
                DeEsserReduction = Math.Clamp((p.DeEsserReduction ?? DefaultDeEsser) - (float)voice.SibilanceControl, -20f, 0f),
                DeEsserEnabled = true,
            };
        if (voice.Evenness != 0)
            result = result with
            {
                CompressorThreshold = Math.Clamp((p.CompressorThreshold ?? DefaultCompThreshold) - (float)voice.Evenness, -60f, 0f),
                CompressorEnabled = true,
            };

        return result;
    }

    /// <summary>The gain band of a voice, in dB; zero without one.</summary>
    public static double VoiceGainDb(VoiceAdjustment? voice) => (voice?.Clamped().Gain) ?? 0;
}
