using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Audio;

/// <summary>Every tunable reliability interval in one place. Overriding them per test or per
/// deployment happens by constructing with a modified record.</summary>
public sealed record AudioTimings
{
    public static readonly AudioTimings Default = new();

    public TimeSpan DeviceTopologyDebounce { get; init; } = TimeSpan.FromMilliseconds(700);
    public TimeSpan FallbackGateExtra { get; init; } = TimeSpan.FromMilliseconds(100);
    public TimeSpan CoalescedRebuildDelay { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan RestartDebounce { get; init; } = TimeSpan.FromMilliseconds(300);
    public TimeSpan RestartBackoff { get; init; } = TimeSpan.FromSeconds(3);
    public int RestartInstabilityThreshold { get; init; } = 3;
    public TimeSpan HealthWatchInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan DeadChainSilence { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan EngineStoppedWarningAfter { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan RecordingSilenceWarningAfter { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan GraceDuration { get; init; } = TimeSpan.FromSeconds(90);
    public TimeSpan SourceMeterSilenceTimeout { get; init; } = TimeSpan.FromMilliseconds(300);
    public TimeSpan InputActivityStampInterval { get; init; } = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Live NoAudioWarningSeconds (default 5); the timings record carries the resolved value.
    /// </summary>
    public TimeSpan NoAudioWarning { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan FeedbackHold { get; init; } = TimeSpan.FromSeconds(1.5);
    public int FeedbackWindow { get; init; } = 12;
    public int FeedbackSampleFrames { get; init; } = 4096;
    /// <summary>Base NDI A/V correction in seconds.</summary>
    public double NdiLipSyncBaseSeconds { get; init; } = 0.3;
    public TimeSpan WalkieHoldThreshold { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>Timings from the live settings — the one place the configurable values (and their
    /// clamping) meet the fixed ones.</summary>
    public static AudioTimings FromSettings(PelvaLia.Core.Settings.AppSettings s) => Default with
    {
        NoAudioWarning = TimeSpan.FromSeconds(Math.Max(1d, s.NoAudioWarningSeconds)),
        GraceDuration = ClampGrace(s.AudioGraceperiodSeconds),
    };

    /// <summary>
    /// Out-of-range values are pulled in, not rejected. For example, 5 becomes 10 s and 7200
    /// becomes 3600 s.
    /// </summary>
    public static TimeSpan ClampGrace(int seconds) => TimeSpan.FromSeconds(Math.Clamp(seconds, 10, 3600));
}

/// <summary>
/// Live-safety decision logic factored out as pure, deterministic, side-effect-free
/// functions. Every input is an explicit argument.
/// </summary>
public static class AudioHealth
{
    /// <summary>Evaluates the acoustic-feedback heuristic over a full rolling window
    /// (minRMS 0.4f, peak/avg crest factor &lt;2x). Pure window math — the hold state
    /// machine lives elsewhere.</summary>
    public static bool EvaluateFeedbackCriteria(ReadOnlySpan<float> peakWindow, ReadOnlySpan<float> rmsWindow,
        int requiredSize, float minRms = 0.4f, float maxCrest = 2f)
    {
        // The IsEmpty check guards the averages below against division by zero when requiredSize
        // is 0. Any partial window returns false.
        if (peakWindow.Length != requiredSize || rmsWindow.Length != requiredSize || rmsWindow.IsEmpty) return false;
        float rmsSum = 0, peakSum = 0;
        foreach (var r in rmsWindow) rmsSum += r;
        foreach (var p in peakWindow) peakSum += p;
        var avgRms = rmsSum / rmsWindow.Length;
        var avgPeak = peakSum / peakWindow.Length;
        // A near-silent window gets an infinite crest, so it can never trip, and there is no
        // division by a tiny RMS.
        float crest = avgRms > 0.001f ? avgPeak / avgRms : float.PositiveInfinity;
        // Both bounds are strict. For example, avgRms 0.5 and avgPeak 0.8 give a crest of 1.6,
        // which trips. avgRms exactly 0.4 does not trip.
        return avgRms > minRms && crest < maxCrest;
    }

    /// <summary>
    /// Hysteresis: a tripped detection arms a hold of <paramref name="hold"/>,
    /// refreshed on every tripped call; an untripped call inside the still-running hold keeps
    /// the detection held. Returns the new held flag and hold end.
    /// </summary>
    public static (bool Held, TimeSpan? HoldUntil) ApplyFeedbackHysteresis(
        bool tripped, TimeSpan now, TimeSpan? currentHoldUntil, TimeSpan hold)
    {
        // A trip at 10 s with a 1.5 s hold gives a hold end of 11.5 s. Each further trip pushes
        // that end forward.
        if (tripped) return (true, now + hold);
        // The hold is kept while now is before the end and lapses at exactly the end.
        if (currentHoldUntil is { } until && now < until) return (true, until);
        return (false, null);
    }

    /// <summary>
    /// Warns when input is active but the processed output stays silent longer than the
    /// threshold. Returns the new "silence started at" instant — null means output is live or
    /// the input went quiet.
    /// </summary>
    public static (bool Warn, TimeSpan? SilenceStartedAt) EvaluateOutputChainHealth(
        float inputLeft, float inputRight, float processedLeft, float processedRight,
        TimeSpan? silenceStartedAt, TimeSpan now, TimeSpan silenceThreshold,
        float inputActive = 0.005f, float outputSilent = 0.001f)
    {
        bool inputSeen = inputLeft > inputActive || inputRight > inputActive;
        bool outputSilent_ = processedLeft < outputSilent && processedRight < outputSilent;
        // Input going quiet or output coming back both clear the episode, so the next silence
        // starts timing from zero.
        if (!(inputSeen && outputSilent_)) return (false, null);
        if (silenceStartedAt is { } started)
            return (now - started > silenceThreshold, started); // stays armed/fires until output breaks
        return (false, now); // new silence episode starts now
    }

    /// <summary>
    /// Restart backoff (pure gate, no counters — the caller owns the attempt counters):
    /// inside the backoff window of the last restart the attempt is skipped and the
    /// rapid-restart counter increments; outside it the counter resets. Final failure arms at
    /// the instability threshold.
    /// </summary>
    public static (bool ShouldAttempt, int RapidRestartAttempts, bool FinalFailure) EvaluateRestartBackoff(
        TimeSpan? lastRestartAt, TimeSpan now, TimeSpan backoff, int currentRapidAttempts, int instabilityThreshold)
    {
        // With a 3 s backoff, a restart at 10 s and now at 11 s, the attempt is skipped. From 13 s
        // onward it is allowed and the counter returns to 0.
        if (lastRestartAt is { } last && now - last < backoff)
        {
            var attempts = currentRapidAttempts + 1;
            // With a threshold of 3, FinalFailure is raised on the third consecutive skip and on
            // every skip after that.
            return (false, attempts, attempts >= instabilityThreshold);
        }
        return (true, 0, false);
    }

    public enum FailoverKind { Fallback, Previous, GiveUp }
    public readonly record struct FailoverChoice(FailoverKind Kind, string? Name);

    /// <summary>
    /// Explicit failover ladder: the configured fallback if it is present and untried, else
    /// the previous device if present and untried, else give up. Pure name lookup.
    /// </summary>
    public static FailoverChoice EvaluateDeviceFailover(
        string failedName, string? previousName, string configuredFallbackName,
        IReadOnlyCollection<string> availableDeviceNames, ISet<string>? attempted = null)
    {
        // The caller's set is copied, so it is never modified. The failed device always counts as
        // tried, so it is never chosen again even when it is the configured fallback. The set
        // matches names case-sensitively.
        var tried = new HashSet<string>(attempted ?? new HashSet<string>()) { failedName };
        // An empty or null fallback name means none is configured, and the ladder moves straight
        // to the previous device.
        if (!string.IsNullOrEmpty(configuredFallbackName) && !tried.Contains(configuredFallbackName)
            && availableDeviceNames.Contains(configuredFallbackName))
            return new FailoverChoice(FailoverKind.Fallback, configuredFallbackName);
        if (previousName != null && !tried.Contains(previousName) && availableDeviceNames.Contains(previousName))
            return new FailoverChoice(FailoverKind.Previous, previousName);
        return new FailoverChoice(FailoverKind.GiveUp, null);
    }

    /// <summary>
    /// Input-device listing predicate: aggregate, NDI, Stereo Mix, what-u-hear and loopback
    /// devices would create recording self-feedback, so they are never offered as microphones.
    /// </summary>
    public static bool ShouldExcludeInputDeviceName(string name)
    {
        // Lower-casing both sides makes the substring match case-insensitive.
        var n = name.ToLowerInvariant();
        return n.Contains("cadefaultdeviceaggregate") || n.Contains("ndi audio")
            || n.Contains("vpauaggregateaudiodevice") || n.Contains("stereo mix")
            || n.Contains("what u hear") || n.Contains("loopback");
    }

    /// <summary>Internal/built-in microphone heuristic.</summary>
    public static bool IsInternalMicrophoneName(string name)
    {
        var n = name.ToLowerInvariant();
        return n.Contains("built-in") || n.Contains("internal") || n.Contains("macbook")
            || n.Contains("imac") || n.Contains("microphone array");
    }

    /// <summary>
    /// Echo-cancellation resolution: the per-device override wins; otherwise internal
    /// microphones default to on.
    /// </summary>
    public static bool ResolveEchoCancellation(string deviceName,
        IReadOnlyDictionary<string, bool> perDevice, bool isInternal)
        => perDevice.TryGetValue(deviceName, out var manual) ? manual : isInternal;

    /// <summary>
    /// Per-device input-gain resolution: the per-device override wins over the global default.
    /// </summary>
    public static float ResolveInputGain(string deviceName,
        IReadOnlyDictionary<string, float> perDevice, float globalDefault)
        => perDevice.TryGetValue(deviceName, out var gain) ? gain : globalDefault;

    /// <summary>
    /// Strength model: manual strength is the clamped slider value; automatic scales with the
    /// master fader.
    /// </summary>
    public static float EchoStrength(bool auto, float manual, float masterVolume)
        => auto ? 0.65f + 0.3f * Math.Clamp(masterVolume, 0f, 1f) : Math.Clamp(manual, 0f, 1f);

    /// <summary>
    /// Echo strength quantized — clamp, scale to 0..127, truncate.
    /// </summary>
    public static uint QuantizedEchoStrength(float strength)
        => (uint)(Math.Clamp(strength, 0f, 1f) * 127);

    /// <summary>
    /// Adaptive-grid predicate: when the settings panel is narrower than two columns plus the
    /// gap, the grid collapses to one column that fills the available width. Returns the
    /// single/double column decision plus the column width and gap.
    /// </summary>
    public static (bool Single, double ColumnWidth, double Gap) EvaluateAudioPanelLayout(
        double availableWidth, double minPaneWidth = 270, double columnGap = 33)
    {
        // With the defaults, 573 is the cut-off. A width of 572 gives one column; 573 gives two
        // columns of 270.
        var single = availableWidth < minPaneWidth * 2 + columnGap;
        // Flooring keeps two columns plus the gap from ever exceeding the available width.
        return (single, single ? availableWidth : Math.Floor((availableWidth - columnGap) / 2), columnGap);
    }
}

/// <summary>
/// Feedback heuristic state machine: a rolling window of peak/RMS samples; feedback is
/// declared when the window is full and both criteria hold (minRMS 0.4f, crest &lt;2x), then
/// held for <see cref="Hold"/> so the indicator doesn't flicker.
/// </summary>
public sealed class FeedbackDetector
{
    private readonly float[] _peaks;
    private readonly float[] _rms;
    private int _count, _pos;
    private TimeSpan? _holdUntil;

    /// <summary>
    /// windowSize must be at least 1, because Add takes the position modulo it.
    /// </summary>
    public FeedbackDetector(int windowSize = 12, TimeSpan? hold = null)
    {
        _peaks = new float[windowSize];
        _rms = new float[windowSize];
        Hold = hold ?? TimeSpan.FromSeconds(1.5);
        WindowSize = windowSize;
    }

    public int WindowSize { get; }
    /// <summary>
    /// A new Hold value applies only from the next tripped sample. A hold end already armed is
    /// kept.
    /// </summary>
    public TimeSpan Hold { get; set; }
    public bool Detected { get; private set; }

    /// <summary>Feeds one sample; returns whether feedback is (still) held at <paramref name="now"/>.</summary>
    public bool Add(float peak, float rms, TimeSpan now)
    {
        _peaks[_pos] = peak;
        _rms[_pos] = rms;
        _pos = (_pos + 1) % WindowSize;
        if (_count < WindowSize) _count++;
        // Once the window has filled, _count stays at WindowSize, so every later sample is
        // evaluated. Ring order doesn't matter because only averages are used.
        var tripped = _count == WindowSize
                      && AudioHealth.EvaluateFeedbackCriteria(_peaks, _rms, WindowSize, 0.4f, 2f);
        (Detected, _holdUntil) = AudioHealth.ApplyFeedbackHysteresis(tripped, now, _holdUntil, Hold);
        return Detected;
    }

    /// <summary>
    /// Old samples stay in the arrays, but with _count at 0 nothing is evaluated until a full
    /// window of new samples has overwritten them.
    /// </summary>
    public void Reset() { _count = _pos = 0; _holdUntil = null; Detected = false; }
}
