namespace PelvaLia.Core.Audio;

/// <summary>
/// Sonic-chain parameter set. Kept separate from <see cref="DeviceAudioProfile"/> so the live app can build one
/// by merging a saved per-device profile with the global chain flag and the
/// input-boost value, without the DSP code needing to know about either.
/// </summary>
/// <remarks>
/// Two kinds of knob live here:
/// <list type="number">
/// <item>The MVP toggles and their values — Low Cut, De-Esser, Presence/Speech Boost,
///       Auto Noise Gate, Compressor, Reverb, Limiter — what the "Audio Enhancement" panel edits.</item>
/// <item>Tuning values such as DeEsserBandwidthOctaves and InputBoostDb, so the whole tuning surface
///       sits in one readable record rather than being buried in code.</item>
/// </list>
/// </remarks>
public readonly record struct ChainParams(
    // MVP Section 1 — Low Cut, De-Esser, Presence Boost
    bool LowCut, double LowCutHz,
    bool DeEsser, double DeEsserHz, double DeEsserDb,
    double DeEsserBandwidthOctaves,
    bool Presence, double PresenceHz, double PresenceDb,

    // MVP Section 2 — Auto Noise Gate
    bool Gate, double GateThresholdDb,

    // MVP Section 3 — Compressor
    bool Compressor, double CompThresholdDb, double CompRatio,

    // MVP Section 4 — Reverb (Wet/Dry Mix and preset)
    bool Reverb, double ReverbMixPercent, int ReverbPreset,

    // MVP Section 5 — Limiter
    bool Limiter, double LimiterPreGainDb,

    // Input-gain boost passed through from the caller.
    double InputBoostDb)
{
    /// <summary>
    /// Fallbacks for profile values left null; each lies inside the range From clamps it to. Enable
    /// flags get no default: From treats a null flag, or chainOn false, as off.
    /// </summary>
    public const double DefaultLowCutHz = 80;

    public const double DefaultDeEsserHz = 6000;
    /// <summary>
    /// Either sign works here, because From stores the negated absolute value, so a saved 4 or -4
    /// both become a 4 dB cut.
    /// </summary>
    public const double DefaultDeEsserDb = -4;
    /// <summary>
    /// This and the 6 kHz de-esser default both sit inside the 1–16 kHz clamp.
    /// </summary>
    public const double DefaultPresenceHz = 4000;
    public const double DefaultPresenceDb = 4;

    /// <summary>
    /// This is the same as NoiseGate's initial threshold and lies inside its -80 to 0 dB clamp.
    /// </summary>
    public const double DefaultGateDb = -50;
    /// <summary>
    /// These match Compressor's initial threshold and ratio. From clamps both to the ranges
    /// Compressor.Configure uses, -60 to 0 dB and 1 to 20.
    /// </summary>
    public const double DefaultCompThresholdDb = -24;
    public const double DefaultCompRatio = 4;
    /// <summary>
    /// This is a percent, on the 0–100 scale the mix is clamped to.
    /// </summary>
    public const double DefaultReverbMix = 30;

    /// <summary>De-esser peaking bandwidth (1.5 octaves).</summary>
    public const double DeEsserBandwidth = 1.5;

    /// <summary>Bypass-equivalent. Every DSP block's own Enabled flag gates to off, so even Chain.Process runs as passthrough.</summary>
    public static ChainParams Off => From(DeviceAudioProfile.Empty, chainOn: false, 0);

    /// <summary>Build a ChainParams from a saved per-device profile (Empty = neutral defaults) plus
    /// the global chain state.</summary>
    public static ChainParams From(DeviceAudioProfile p, bool chainOn, double inputBoostDb = 0) => new(
        LowCut: chainOn && p.LowCutEnabled == true,
        // Range 20-300Hz.
        LowCutHz: Math.Clamp(p.LowCutFrequency ?? DefaultLowCutHz, 20, 300),

        DeEsser: chainOn && p.DeEsserEnabled == true,
        // MVP: 1–16 kHz, default 6 kHz.
        DeEsserHz: Math.Clamp(p.DeEsserFrequency ?? DefaultDeEsserHz, 1000, 16000),
        // Stored as a negative number (cut).
        DeEsserDb: -Math.Abs(p.DeEsserReduction ?? DefaultDeEsserDb),
        DeEsserBandwidthOctaves: DeEsserBandwidth,
        Presence: chainOn && p.PresenceEnabled == true,
        // MVP: 1–16 kHz, default 4 kHz.
        PresenceHz: Math.Clamp(p.PresenceFrequency ?? DefaultPresenceHz, 1000, 16000),
        // MVP: −12 to +12 dB.
        PresenceDb: Math.Clamp(p.PresenceGain ?? DefaultPresenceDb, -12, 12),

        Gate: chainOn && p.NoiseGateEnabled == true,
        // MVP: −80 to 0 dB, default −50 dB.
        GateThresholdDb: Math.Clamp(p.NoiseGateThreshold ?? DefaultGateDb, -80, 0),

        Compressor: chainOn && p.CompressorEnabled == true,
        CompThresholdDb: Math.Clamp(p.CompressorThreshold ?? DefaultCompThresholdDb, -60, 0),
        CompRatio: Math.Clamp(p.CompressorRatio ?? DefaultCompRatio, 1, 20),

        Reverb: chainOn && p.ReverbEnabled == true,
        ReverbMixPercent: Math.Clamp(p.ReverbWetDryMix ?? DefaultReverbMix, 0, 100),
        ReverbPreset: p.ReverbPreset ?? 1,  // defaults to preset 1.

        Limiter: chainOn && p.LimiterEnabled == true,
        LimiterPreGainDb: Math.Clamp(p.LimiterPreGain ?? 0f, -20f, 20f),
        InputBoostDb: inputBoostDb);
}
