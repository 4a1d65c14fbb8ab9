using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Audio;

/// A sound recommendation, and the reasons behind each decision (spec 19 §10).
public sealed record BroadcastRecommendation(
    DeviceAudioProfile Profile,
    IReadOnlyList<string> Reasons);

/// Mapping logic, and the displayed choice. It reads an AudioAnalysis and returns both the
/// settings and the reasons for them in one pass.
public static class BroadcastSoundRecommender
{
    /// <summary>
    /// Each step below copies the profile with `with`, so a later step overrides an earlier one on
    /// the same field. The limiter and peak steps both set LimiterEnabled, and the peak step also
    /// sets pre-gain.
    /// </summary>
    public static BroadcastRecommendation Recommend(
        AudioAnalysis analysis, AudioContentType type, double character)
    {
        // The content type sets the starting point, and the character control is then applied on
        // top of that, not instead of it (spec 20 §11.1). A choir preset with the character slider
        // moved is still a choir preset; it just sits at a different point within it.
        var p = SoundCharacter.Apply(character, AudioContentTypeInfo.StartingProfile(type));
        var reasons = new List<string>();

        // Low-frequency machinery: rumble, handling noise, a neighbouring room (§10).
        if (analysis.Rumble.IsWorthFixing())
        {
            bool spokenOnly = type is AudioContentType.Speech or AudioContentType.Audience;
            float ceiling = spokenOnly ? 150f : 120f;
            // With no Low Cut set, 80 Hz is the starting point. High rumble gives 120 Hz, anything
            // else 100 Hz. Speech can climb to 150 Hz (for example 130 + 40 is held at 150), while
            // other types stop at 120 Hz.
            float raised = p.LowCutFrequency ?? 80f;
            float next = analysis.Rumble == Severity.High ? raised + 40f : raised + 20f;
            p = p with { LowCutEnabled = true, LowCutFrequency = MathF.Min(next, ceiling) };
            // The reason reports the value after the ceiling is applied, not the raw step.
            reasons.Add($"Low-end rumble: Low Cut raised to {(int)(p.LowCutFrequency ?? 0f)} Hz.");
        }

        // The parametric band. One problem gets the band; the rest go to the static fixed bands.
        ParametricUse use = ParametricUseFor(analysis);
        // All four cases share the single De-Esser band, so only one frequency is ever set here.
        // None leaves the band as the starting profile had it.
        switch (use)
        {
            case ParametricUse.Resonance r:
                // A resonance reaches this case at 3 dB or more. Only 6 dB or more earns the
                // deeper -6 dB cut.
                p = p with
                {
                    DeEsserEnabled = true,
                    DeEsserFrequency = (float)r.Frequency,
                    DeEsserReduction = analysis.ResonanceExcessDB >= 6 ? -6 : -4,
                };
                reasons.Add($"A ringing tone at {(int)r.Frequency} Hz is being pulled down.");
                break;
            case ParametricUse.Sibilance s:
                p = p with
                {
                    DeEsserEnabled = true,
                    DeEsserFrequency = (float)s.Frequency,
                    DeEsserReduction = analysis.Sibilance == Severity.High ? -6 : -4,
                };
                reasons.Add($"Sharp S sounds: softened at {(int)s.Frequency} Hz.");
                break;
            case ParametricUse.Harshness h:
                p = p with
                {
                    DeEsserEnabled = true,
                    DeEsserFrequency = (float)h.Frequency,
                    DeEsserReduction = analysis.Harshness == Severity.High ? -5 : -3,
                };
                reasons.Add($"A harsh tone around {(int)h.Frequency} Hz is being softened.");
                break;
            case ParametricUse.LowMid l:
                p = p with
                {
                    DeEsserEnabled = true,
                    DeEsserFrequency = (float)l.Frequency,
                    DeEsserReduction = analysis.LowMid == Severity.High ? -5 : -3,
                };
                reasons.Add($"A boxy sound around {(int)l.Frequency} Hz is being thinned.");
                break;
        }

        // §20.3.5: the two adjacent ranges that overlap are not meant to be corrected in the same
        // pass. The better-confirmed band goes to the parametric band; the other goes to the static
        // fixed band, which is exactly where an engineer would have put it anyway.
        string? overlap = SecondProblem(analysis, use);
        // When a resonance took the band, all three of sibilance, harshness and boxiness compete
        // here.
        if (overlap != null)
        {
            reasons.Add($"{overlap} was also heard, but the De-Esser band fixes one problem at a " +
                        "time, and it went to the worse one.");
        }

        // Presence, only where there is room for it. Held back on something already bright.
        bool presenceRoom = analysis.Sibilance == Severity.Good &&
                            analysis.Harshness == Severity.Good &&
                            type is AudioContentType.Speech or AudioContentType.Audience
                                or AudioContentType.Choir or AudioContentType.Instrument;
        // Presence gain is raised to at least 2 dB but never lowered from a higher starting value.
        // The else branch fires only on High harshness, so Medium harshness leaves presence as the
        // starting profile had it.
        if (presenceRoom)
        {
            p = p with
            {
                PresenceEnabled = true,
                PresenceGain = MathF.Max(p.PresenceGain ?? 0f, 2f),
            };
        }
        else if (analysis.Harshness == Severity.High)
        {
            p = p with { PresenceEnabled = false };
            reasons.Add("Presence lift held back — this source is already bright.");
        }

        // Compressor: the amount is driven by how much the level actually varies.
        switch (analysis.DynamicRange)
        {
            case Severity.High:
                // The threshold drops 4 dB from its current value (an unset threshold counts as
                // -20, giving -24) and never goes below -60 dB.
                p = p with { CompressorEnabled = true,
                             CompressorThreshold = MathF.Max((p.CompressorThreshold ?? -20f) - 4f, -60f) };
                reasons.Add("Big swings between loud and soft: the Compressor works a little " +
                            "harder, so quiet parts carry.");
                break;
            case Severity.Good:
                // Already even — hold off rather than squash it further.
                if (type != AudioContentType.Speech)
                {
                    // Speech keeps its starting ratio. Other types are capped at 2.5, and an unset
                    // ratio becomes 2.5.
                    p = p with { CompressorRatio = MathF.Min(p.CompressorRatio ?? 3f, 2.5f) };
                    reasons.Add("Loud and soft parts are already even: the Compressor works more " +
                                "gently.");
                }
                break;
        }

        // Limiter: peaks close to the maximum level.
        if (analysis.TransientDensity > 0.25)
        {
            p = p with { LimiterEnabled = true };
            reasons.Add("Frequent sudden peaks: the Limiter catches them.");
        }

        // Noise Gate: only where there is background noise worth gating out. In a choir an opened
        // gate cuts the reverb between words, which is exactly the wrong thing for that room.
        if (analysis.NoiseFloor.IsWorthFixing())
        {
            // The gate opens 6 dB above the noise floor, held within -60 to -20 dB. A floor of -50
            // gives -44, -24 gives -20, and -70 gives -60.
            float threshold = (float)Math.Min(Math.Max(analysis.NoiseFloorDB + 6, -60), -20);
            p = p with { NoiseGateEnabled = true, NoiseGateThreshold = threshold };
            reasons.Add($"Background noise at {(int)analysis.NoiseFloorDB} dB: the Noise Gate " +
                        $"mutes the gaps between words, opening at {(int)threshold} dB.");
        }
        else if (type == AudioContentType.Choir)
        {
            // A choir with no noise worth gating has the gate forced off, even if its starting
            // profile had it on.
            p = p with { NoiseGateEnabled = false };
        }

        // True peak: gain is reduced first and the Limiter only covers what that cannot — a
        // limiter pushed hard is audible (spec 20 §20.3.10).
        if (analysis.PeakRisk == Severity.High)
        {
            // The cut brings the intersample peak down to -1 dB. A +2 dB peak gives -3, and a peak
            // already below -1 gives 0, so this never adds gain. Cuts are limited to -12 dB.
            float cut = (float)Math.Min(0, -1 - analysis.IntersamplePeakDB);
            p = p with { LimiterEnabled = true, LimiterPreGain = MathF.Max(cut, -12f) };
            reasons.Add(analysis.ClippedSamples > 0
                ? $"{analysis.ClippedSamples} clipped samples (distortion): turned down slightly, " +
                  "and the Limiter switched on."
                : "Peaks right at the top of the scale: turned down slightly, so they never " +
                  "distort.");
        }

        // Too quiet to work with is worth saying out loud rather than silently turning up.
        if (analysis.IsUsable && analysis.LoudnessLUFS < -30)
        {
            reasons.Add($"Very quiet ({(int)analysis.LoudnessLUFS} LUFS, a measure of loudness): " +
                        "turn up the Gain on this input, or the level at the mixer, rather than " +
                        "relying on effects.");
        }

        // Added only when no step above wrote a reason. The presence lift and the choir gate-off
        // add none of their own.
        if (reasons.Count == 0)
        {
            reasons.Add("Nothing needed correcting. The " +
                        AudioContentTypeInfo.DisplayName(type) + " starting point is in force.");
        }

        return new BroadcastRecommendation(p, reasons);
    }

    /// The one correction the parametric band is used for, or none.
    ///
    /// A resonance that measures extreme is its own band. Otherwise the single worst of
    /// sibilance, harshness and low-mid takes the band, and the others stay on the static fixed
    /// bands, which is what they are for (spec 20 §20.3.5).
    public static ParametricUse ParametricUseFor(AudioAnalysis analysis)
    {
        // A resonance 6 dB or more over outranks every other candidate, whatever their size.
        if (analysis.ResonantFrequency is { } resonant && analysis.ResonanceExcessDB >= 6)
            return new ParametricUse.Resonance(resonant);

        // The order matters: ties keep the earlier entry because the comparison is strict.
        // Sibilance uses the measured frequency only above 5 kHz, otherwise 6500 Hz. Harshness is
        // held to 2000–5000 Hz, so 7 kHz gives 5000.
        var candidates = new[]
        {
            ((ParametricUse)new ParametricUse.Sibilance(analysis.HarshFrequencyKHz > 5
                                ? analysis.HarshFrequencyKHz * 1000 : 6500),
             analysis.SibilanceExcessDB),
            ((ParametricUse)new ParametricUse.Harshness(Math.Min(Math.Max(analysis.HarshFrequencyKHz * 1000,
                                                           2000), 5000)),
             analysis.HarshnessExcessDB),
            ((ParametricUse)new ParametricUse.LowMid(350), analysis.LowMidExcessDB),
        };

        var best = candidates[0];
        foreach (var c in candidates.Skip(1))
            if (c.Item2 > best.Item2) best = c;

        // Below 3 dB nothing earns the band on its own. A resonance from 3 up to 6 dB may still
        // take it.
        if (best.Item2 < 3)
        {
            if (analysis.ResonantFrequency is { } weak && analysis.ResonanceExcessDB >= 3)
                return new ParametricUse.Resonance(weak);
            return new ParametricUse.None();
        }
        return best.Item1;
    }

    /// Whether there was a second problem in an overlapping range it did not fix (§20.3.5).
    public static string? SecondProblem(AudioAnalysis analysis, ParametricUse chosen)
    {
        // At most one entry is excluded, so the list always holds at least two and found[0] is
        // safe.
        var found = new List<(string Name, double Excess)>();
        if (chosen is not ParametricUse.Sibilance)
            found.Add(("Sibilance", analysis.SibilanceExcessDB));
        if (chosen is not ParametricUse.Harshness)
            found.Add(("Harshness", analysis.HarshnessExcessDB));
        if (chosen is not ParametricUse.LowMid)
            found.Add(("Boxiness", analysis.LowMidExcessDB));

        var worst = found[0];
        foreach (var f in found.Skip(1))
            if (f.Excess > worst.Excess) worst = f;
        // This uses the same 3 dB bar that ParametricUseFor uses to give a problem the band.
        return worst.Excess >= 3 ? worst.Name : null;
    }
}
