using System;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Pure classification of the mixer's output and health state: whether sound
/// can actually leave the app, the three-state output indicator, the
/// audio-health warning text, and small level predicates used by the UI.
/// No audio APIs and no locks, so every rule is testable in isolation.
/// </summary>
public static class AudioClassifier
{
    /// <summary>Below this linear level the master counts as silent.</summary>
    public const float SilentMasterThreshold = 0.0001f; // ≈ −80 dB

    /// <summary>
    /// Is the mixed output physically silent — can no sound reach the user?
    /// True for an explicit mute, a stopped engine, or effectively-zero master volume.
    /// </summary>
    public static bool IsOutputSilent(bool mixMuted, bool engineStopped, float masterVolume)
        => mixMuted || engineStopped || masterVolume <= SilentMasterThreshold;

    /// <summary>
    /// The three-state indicator — on-air / low / silent. <paramref name="silent"/>
    /// wins outright. A master volume under <paramref name="lowOutputWarningDb"/>
    /// reads as low. While recording or broadcasting with signal present, an
    /// integrated loudness more than <paramref name="lowLoudnessWarningLu"/> LU
    /// under <paramref name="targetLufs"/> also reads as low.
    /// </summary>
    public static AudioOutputState OutputState(bool silent, float masterVolume, double lowOutputWarningDb, bool recordingOrBroadcasting, bool hasSignal, double integratedLufs, double targetLufs, double lowLoudnessWarningLu)
    {
        if (silent) return AudioOutputState.Silent;
        // Clamping to 1e-6 keeps Log10 finite for zero or negative volume, which then maps to −120
        // dB. For example, 0.5 gives about −6.0 dB.
        var db = 20.0 * Math.Log10(Math.Max(masterVolume, 1e-6));
        if (db < lowOutputWarningDb) return AudioOutputState.Low;
        // A NaN or infinite loudness never reads as low. Example: target −14, integrated −20,
        // warning 4 LU gives a gap of 6, which is over 4, so the state is Low.
        if (recordingOrBroadcasting && hasSignal && double.IsFinite(integratedLufs) &&
            targetLufs - integratedLufs > lowLoudnessWarningLu)
        {
            return AudioOutputState.Low;
        }
        return AudioOutputState.OnAir;
    }

    /// <summary>
    /// The audio-health line shown to the user. Feedback leads; a restart in
    /// flight reports reconnecting; a stopped engine is only reported once its
    /// window has lapsed AND no connect/disconnect settle is in flight; a live
    /// but silent recording chain gets a chain hint (input arriving but
    /// processing dead) or a no-input hint (nothing arriving either). Returns
    /// <c>null</c> when nothing's wrong.
    /// </summary>
    public static string? HealthWarning(AudioHealthInputs i, AudioTimings t)
    {
        // Order is precedence. Feedback beats reconnecting, and reconnecting beats any
        // engine-stopped or silent-chain message.
        if (i.FeedbackDetected)
            return "Audio feedback detected — lower the master volume or mute speakers";
        if (i.ReconnectingAfterHalRestart)
            return "Audio system restarted — reconnecting";
        // A stopped engine still inside its window, or with a device in grace, falls through to
        // null. The silent-chain check only runs while the engine is running.
        if (!i.EngineRunning)
        {
            if (i.EngineStoppedFor > t.EngineStoppedWarningAfter && !i.AnyDeviceInGrace)
            {
                // Deliberate silence reads different from an engine fault.
                if (i.DeliberateSilence)
                    return i.SilencedDeviceName is not null
                        ? $"Audio: waiting for '{i.SilencedDeviceName}' to come back"
                        : "Audio: input device unavailable — pick one in Audio Mixer";
                var detail = i.EngineStartError is not null ? $" ({i.EngineStartError})" : "";
                return $"Audio engine stopped — retrying{detail}";
            }
        }
        else if (i.Recording
                 && i.ProcessedLeft < 0.001f
                 && i.ProcessedRight < 0.001f
                 && i.ProcessedSilentFor > t.RecordingSilenceWarningAfter)
        {
            // The chain is the thing that went silent — not (necessarily) the input
            var atSource = !(i.InputLeft > 0.005f) && !(i.InputRight > 0.005f);
            // !(x > 0.005f) also counts NaN as no input, so atSource is true unless some input is
            // clearly present.
            return atSource
                ? "No audio reaching the recording — check the input device"
                : "Audio chain stalled — try disabling Echo Cancel in the Audio Mixer";
        }
        return null;
    }

    /// <summary>
    /// Whether a warning means actual trouble (feedback), as opposed to the
    /// transient messages surfaced during a normal device-reconnect window.
    /// </summary>
    public static bool IsBlocking(string warning)
        => warning.Contains("feedback", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hysteretic channel silence detector: entering quiet needs a level under
    /// <paramref name="quietBelow"/>; waking needs it at or above
    /// <paramref name="liveAbove"/> — a gap between, so a channel hovering near
    /// the noise floor doesn't flicker.
    /// </summary>
    public static bool NextQuiet(bool wasQuiet, float linearLevel,
        float quietBelow = 0.002f, float liveAbove = 0.004f)
    {
        // The gap between the thresholds stops flicker. At 0.003 a live channel stays live (not
        // under 0.002), and a quiet one stays quiet (under 0.004).
        if (!wasQuiet) return linearLevel < quietBelow;
        return linearLevel < liveAbove; // asleep: only real signal wakes it
    }

    /// <summary>
    /// Whether the main input's noise gate is holding shut: the engine is
    /// running, the chain is on, the gate is on, and the linear level is
    /// non-positive or under <paramref name="gateThresholdDb"/> in dB.
    /// </summary>
    public static bool MainInputGateHoldingShut(bool engineRunning, bool chainOn, bool gateOn, float linearLevel, double gateThresholdDb)
        => engineRunning && chainOn && gateOn &&
           (linearLevel <= 0f || 20.0 * Math.Log10(linearLevel) < gateThresholdDb);
}
