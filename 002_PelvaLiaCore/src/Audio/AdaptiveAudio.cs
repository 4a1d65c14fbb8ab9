using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Audio;

/// Spec 20 §22 — adaptive audio. Without it PelvaLia is static: it analyses once and hands over
/// settings it never returns to, which is not enough where a service runs three hours — a venue
/// noisy during the gathering, spoken to louder, warmer, and then the room empties. So every so
/// often it takes a fresh reading, works out what is genuinely DIFFERENT from then, and nudges the
/// profile a small step toward what now suits it.
///
/// The whole of this is deterministic and pure. It takes a baseline and a measurement and hands
/// back a profile — it touches no device and holds no state, so it can be tested exactly.
public static class AdaptiveAudio
{
    /// The measurements that decide a change — far cheaper than the analysis itself.
    public readonly record struct Measurement(double RmsDB, double NoiseFloorDB, double PeakDB)
    {
        public static Measurement From(AudioAnalysis a) =>
            new(a.RmsDB, a.NoiseFloorDB, a.PeakDB);
    }

    /// What setting the profile was made against, which adaptation measures change against.
    public sealed record Baseline(DeviceAudioProfile Profile, Measurement Measurement);

    /// The profile after one adaptation step, a note for the engineer, and whether anything moved.
    public sealed record Adjustment(DeviceAudioProfile Profile, string Note, bool DidChange);

    /// How often a fresh reading is taken, in seconds; never more often than every five seconds.
    public static double IntervalSeconds(double setting) => Math.Max(5, setting);

    /// Measure now → move the setting a little. When adaptation is off the current profile is
    /// returned untouched.
    public static Adjustment Adjust(Baseline baseline, DeviceAudioProfile current,
                                    Measurement measured, AdaptiveAudioMode mode)
    {
        // Off hands back the current profile, not the baseline, with an empty note.
        if (mode == AdaptiveAudioMode.Off)
            return new Adjustment(current, "", false);

        var p = current;
        var notes = new List<string>();
        double step = AdaptiveAudioModeInfo.MaximumStepDb(mode);
        double drift = AdaptiveAudioModeInfo.MaximumDriftDb(mode);

        // Level is tracked by the compressor threshold rather than moved as a fader: a room
        // gaining 5 dB is a louder speaker, and the answer is the compressor working a little
        // harder, not a level control being chased (§22.4).
        double levelDelta = measured.RmsDB - baseline.Measurement.RmsDB;
        // The threshold adapts only when level moved at least 1 dB and the baseline profile has a
        // threshold. A baseline without one never adapts.
        if (Math.Abs(levelDelta) >= 1 && baseline.Profile.CompressorThreshold is { } th0)
        {
            // The threshold follows the level shift. For example, with a baseline of -20 and a
            // room 5 dB louder, the target is -15. Normal reaches it in 1 dB steps, and drift
            // would stop it at -14.
            double wanted = th0 + levelDelta;
            double was = current.CompressorThreshold ?? th0;
            double v = ClampDrift(Approach(was, wanted, step), th0, drift);
            // This tolerance keeps a note from being written when the value is already at the
            // target or pinned at the drift edge.
            if (Math.Abs(v - was) > 0.01)
            {
                // The device range is applied after the drift clamp, so the stored value can
                // differ from v. The next call starts from the stored value.
                p = p with { CompressorThreshold = (float)Math.Min(Math.Max(v, -60), 0) };
                notes.Add(levelDelta > 0 ? "Louder than when it was set up; compressor working harder."
                                         : "Quieter than when it was set up; compressor easing back.");
            }
        }

        double noiseDelta = measured.NoiseFloorDB - baseline.Measurement.NoiseFloorDB;
        // The gate adapts only if the baseline had it on with a threshold, and only for a noise
        // shift of at least 2 dB.
        if (Math.Abs(noiseDelta) >= 2 && baseline.Profile.NoiseGateEnabled == true &&
            baseline.Profile.NoiseGateThreshold is { } g0)
        {
            double wanted = g0 + noiseDelta;
            double was = current.NoiseGateThreshold ?? g0;
            double v = ClampDrift(Approach(was, wanted, step), g0, drift);
            if (Math.Abs(v - was) > 0.01)
            {
                p = p with { NoiseGateThreshold = (float)Math.Min(Math.Max(v, -60), -20) };
                notes.Add(noiseDelta > 0 ? "Room is noisier than at the sound check; gate raised."
                                         : "Room is quieter; gate lowered.");
            }
        }

        // DidChange is true exactly when some note was written.
        return new Adjustment(p, string.Join(" ", notes), notes.Count > 0);
    }

    /// §22.2: moves one step toward the target and STOPS there — it must never overshoot.
    public static double Approach(double value, double target, double step)
    {
        double delta = target - value;
        // Approach stops exactly on the target. With a step of 1, moving from 10 toward 10.4 lands
        // on 10.4, and moving from 10 toward 13 lands on 11.
        if (Math.Abs(delta) <= step) return target;
        return value + (delta < 0 ? -step : step);
    }

    /// §22.2 move bounds: held within drift of the setting the profile was made against.
    public static double ClampDrift(double value, double baseValue, double drift) =>
        Math.Min(Math.Max(value, baseValue - drift), baseValue + drift);
}
