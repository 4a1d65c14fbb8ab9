/*
 * Maps camera audio roles to their stored and wire strings, then decides which camera audio is
 * heard and how it is delayed. A primary counts as healthy only while both its last-buffer and
 * last-audible times fall within the fallback window. Secondaries go live only when no primary is
 * healthy and the main input is not healthy either. Gains move toward their targets in per-block
 * steps. Sync helpers derive a playout delay and a median target once the samples have settled.
 */
namespace PelvaLia.Core.Companion.Link;

/// Single source of truth for the Preview camera audio-source toggle.
public static class CompanionAudioRoles {
    /// The role a camera gets before anyone picks.
    public const CompanionAudioRole Default = CompanionAudioRole.Primary;

    /// `primary`/`secondary`/`off`/`main` — stored values, payloads and mapping keys.
    public static string Raw(this CompanionAudioRole r) => r switch {
        CompanionAudioRole.Secondary => "secondary",
        CompanionAudioRole.Off => "off",
        CompanionAudioRole.Main => "main",
        _ => "primary",
    };

    // Reads `fallback`, the pre-rename value, so an invite a running build
    // persisted in its journal still decodes after an update.
    public static CompanionAudioRole? FromStored(string? stored) => stored switch {
        "primary" => CompanionAudioRole.Primary,
        "secondary" or "fallback" => CompanionAudioRole.Secondary,
        "off" => CompanionAudioRole.Off,
        "main" => CompanionAudioRole.Main,
        _ => null,
    };

    // The host announces the main-input choice as `primary` on the wire.
    public static string WireValue(this CompanionAudioRole r) => r == CompanionAudioRole.Main ? "primary" : r.Raw();

    /// <summary>
    /// Main counts as primary here, matching how WireValue sends it.
    /// </summary>
    public static bool IsPrimary(this CompanionAudioRole r) => r == CompanionAudioRole.Primary || r == CompanionAudioRole.Main;
}

/// The Secondary takeover decision.
public static class CompanionAudioSourceRules {
    /// <summary>
    /// A missing timestamp makes the source unhealthy; e.g. now=10 and fallbackAfter=2 pass with
    /// b=8 but fail with b=7.9.
    /// </summary>
    public static bool IsPrimaryHealthy(double now, double? lastBuffer, double? lastAudible, double fallbackAfter) =>
        lastBuffer is { } b && lastAudible is { } a && now - b <= fallbackAfter && now - a <= fallbackAfter;

    /// <summary>
    /// An empty health list with an unhealthy main input engages fallback.
    /// </summary>
    public static bool IsFallbackEngaged(IEnumerable<bool> primaryHealth, bool mainInputHealthy) =>
        !mainInputHealthy && !primaryHealth.Contains(true);

    public static float RoleGain(CompanionAudioRole role, bool fallbackEngaged) => role switch {
        CompanionAudioRole.Primary or CompanionAudioRole.Main => 1f,
        CompanionAudioRole.Secondary => fallbackEngaged ? 1f : 0f,
        _ => 0f,
    };

    public static float RampedGain(float current, float target, int frames, double sampleRate, double crossfade) {
        // Negated comparisons also send NaN, zero or negative settings straight to the target.
        if (!(crossfade > 0) || !(sampleRate > 0)) {
            return target;
        }
        // E.g. 480 frames at 48000 Hz with a 0.05 s crossfade gives a step of 0.2, so 0→1 takes
        // five blocks.
        var step = (float)(frames / (sampleRate * crossfade));
        return current < target ? Math.Min(target, current + step) : Math.Max(target, current - step);
    }

    public static bool IsOnAir(CompanionAudioRole role, bool fallbackEngaged, bool muted) =>
        !muted && RoleGain(role, fallbackEngaged) > 0;

    /// <summary>
    /// Works on a copy, so the caller's map is untouched.
    /// </summary>
    public static Dictionary<string, string> RolesChoosingMainInput(
        IReadOnlyDictionary<string, string> roles, string? deviceId) {
        var r = new Dictionary<string, string>(roles);
        foreach (var (id, role) in roles) {
            // Every other Main is demoted, so at most one device keeps Main; a null deviceId
            // clears all of them.
            if (role == CompanionAudioRoles.Raw(CompanionAudioRole.Main) && id != deviceId) {
                r[id] = CompanionAudioRoles.Raw(CompanionAudioRole.Primary);
            }
        }
        if (deviceId is { } d) {
            r[d] = CompanionAudioRoles.Raw(CompanionAudioRole.Main);
        }
        return r;
    }

    /// <summary>
    /// Silence maps to negative infinity instead of calling Log10(0).
    /// </summary>
    public static double Dbfs(float level) => level > 0 ? 20 * Math.Log10(level) : double.NegativeInfinity;

    /// <summary>
    /// Delay applies only when video lags audio, e.g. 0.2 and 0.05 give 0.15.
    /// </summary>
    public static double AutoSyncDelay(double? videoLatency, double? audioLatency) =>
        videoLatency is { } v && audioLatency is { } a ? Math.Max(0, v - a) : 0;

    public static bool NeedsResync(double applied, double target, double tolerance) =>
        Math.Abs(target - applied) > tolerance;

    public static double? SteadyTarget(IReadOnlyList<(double At, double Target)> samples, double now, double hold) {
        // Returns null until samples[0] is at least `hold` old.
        if (samples.Count == 0 || now - samples[0].At < hold) {
            return null;
        }
        var sorted = samples.Select(s => s.Target).OrderBy(x => x).ToList();
        var mid = sorted.Count / 2;
        // Median; e.g. 0.4, 0.1, 0.3, 0.2 sorts to mid=2 and gives (0.2+0.3)/2=0.25.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }
}
