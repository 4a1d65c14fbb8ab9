using System.Threading;

namespace PelvaLia.Core.Cameras;

/// <summary>
/// The monitoring pass's video health: feeds each captured source's stats into the
/// thin-frame <see cref="FrameQualityTracker"/> (blur/noise) on a sampled cadence, and its
/// pixels into the black-frame <see cref="BlackFrameDetector"/> on every pass, then derives
/// the three consumer answers — the quality score, the looking-at-a-photo signal, and the
/// source health. One stateless detector analyzed serially against per-camera thin-frame
/// trackers: one sweep, one sequential analysis pass, no per-camera worker.
/// </summary>
public sealed partial class FrameHealthMonitor {
    /// <summary>
    /// AnalyzeBlack defaults to true, so a target opts out of black detection only explicitly;
    /// AnalyzeQuality must always be stated.
    /// </summary>
    public readonly record struct Target(Guid Id, IVideoFrame Frame, bool AnalyzeQuality, bool AnalyzeBlack = true);

    /// <summary>
    /// Where the pass's one analysis fold runs. Left at the default, the fold is handed to
    /// <see cref="Task.Run(Action)"/>; the monitoring pass supplies a closure that hops its own
    /// heartbeat in around the same fold, so that interleaving is declared once, here.
    /// </summary>
    private readonly Func<Action, Task> _runInBackground;

    /// <summary>
    /// The one starter's claim. <see cref="Sweep"/> claims it on the caller; the pass releases
    /// it when the fold returns, throws, or is refused. Only the claim itself — trackers
    /// revisited across overlapping passes are the consumer's contract, not this guard's.
    /// </summary>
    private int _inFlight;

    public FrameHealthMonitor(Func<Action, Task>? runInBackground = null) =>
        _runInBackground = runInBackground ?? (work => Task.Run(work));

    /// <summary>
    /// Whether a fold is already running. The pass asks this before it prepares a detached
    /// frame list and heartbeat at its stimulus rate, so a refusal at the door is constant
    /// cost and only an accepted pass pays to build what the fold consumes.
    /// </summary>
    public bool IsBusy => Volatile.Read(ref _inFlight) != 0;

    /// <summary>
    /// A fold raised an exception. The fold catches it and hands the failure here, where it's
    /// logged. The fold's <c>finally</c> releases the claim, so the next pass is never dropped
    /// by a claim the throw forgot to release.
    /// </summary>
    public event Action<Exception>? PassFailed;

    /// <summary>
    /// Claims the starter for the caller's pass and folds every target on the background, or
    /// returns false at once when one is already running or there is nothing to fold — the
    /// false comes back on the calling thread before any fold work is scheduled: the
    /// compare-exchange is a synchronous, allocation-free gate, and a pass that loses it has
    /// dispatched nothing. The target list is copied so a caller that reuses its buffer
    /// can't have the fold read past its end.
    /// </summary>
    public bool Sweep(IReadOnlyList<Target> targets) {
        // The empty check runs before the compare-exchange, so an empty list never takes the claim
        // and never has to release it.
        if (targets.Count == 0 ||
            Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return false;
        // The copy is made only after the claim is won, so a refused pass allocates nothing.
        var work = targets.ToArray();
        try {
            // The returned task is discarded: fold failures surface through PassFailed, and only a
            // throw from scheduling itself reaches the caller.
            _ = _runInBackground(() => {
                try {
                    Analyze(work);
                } catch (Exception failure) {
                    // Nothing to deliver the fold's answer to: the next pass recomputes, and
                    // the busy flag frees below, so a failure costs one pass's health, not
                    // the heartbeat's — and the pass reports it rather than sinking it.
                    PassFailed?.Invoke(failure);
                } finally {
                    // Reached even when a PassFailed handler throws, so a failing handler can't
                    // hold the claim.
                    Volatile.Write(ref _inFlight, 0);
                }
            });
        } catch {
            // The fold's own finally can't free a claim whose task never started — scheduling
            // itself throwing would strand the starter and refuse every later pass; free it
            // and let the exception reach the caller.
            Volatile.Write(ref _inFlight, 0);
            throw;
        }
        return true;
    }

    /// <summary>
    /// One analysis pass. Black detection takes the one detached copy per source, and the
    /// quality tracker is fed a sample taken from that same copy, so a sample costs one copy
    /// in total. Sources whose copy is missing or empty are skipped.
    /// </summary>
    public void Analyze(IReadOnlyList<Target> targets) {
        // One thread walks the targets in order, so within a pass the detector and tracker never
        // see concurrent calls.
        foreach (var (id, frame, analyzeQuality, analyzeBlack) in targets) {
            var stats = frame.ReadCpuCopy();
            // A null copy or a zero width or height skips the source entirely, black detection
            // included.
            if (stats is not { Width: > 0, Height: > 0 }) continue;
            // Black detection runs before the quality gate, so a source with quality off still
            // gets a dark verdict.
            if (analyzeBlack) Black.Analyze(id, stats.Value);
            if (!analyzeQuality) continue;
            // The sample may be null; only a produced sample reaches the tracker.
            var thin = TakeQualitySample(id, frame.Sequence, stats.Value);
            if (thin is { } sample) Quality.AddFrame(id, sample);
        }
    }

    // ---- consumer surface ----

    /// <summary>
    /// Composite quality 0-100: the tracker's own windowed blur/noise/bias (which already
    /// carries the glance guard and the static score). Null until the window has content.
    /// </summary>
    public double? QualityScore(Guid id) =>
        Quality.Breakdown(id) is not null ? Quality.HealthScore(id) : null;

    /// <summary>
    /// A sampled source unchanged this long is paused media or a still photo being
    /// looked at. False until the source's cadence has sampled enough to judge.
    /// </summary>
    public bool IsStaticScene(Guid id) => Quality.Breakdown(id)?.StaticScene == true;

    /// <summary>The source's content is over-black — black detection's health verdict.</summary>
    public bool IsDark(Guid id) => !Black.IsSourceHealthy(id);

    /// <summary>
    /// Drops every source not in <paramref name="live"/> from the sampling slots, the
    /// quality tracker and black detection, so a source's brightness history can't
    /// survive the camera beneath a same-name successor.
    /// </summary>
    public void Retain(IReadOnlyCollection<Guid> live) {
        List<Guid> dead;
        lock (_gate) {
            // Materialised first because entries can't be removed while the dictionary's keys are
            // being enumerated.
            dead = [.. _slots.Keys.Where(id => !live.Contains(id))];
            foreach (var id in dead) _slots.Remove(id);
        }
        // Tracker and detector removal happens outside the lock, so _gate covers only the slot
        // dictionary.
        foreach (var id in dead) {
            Quality.Remove(id);
            Black.RemoveSource(id);
        }
    }

    public void Reset() {
        lock (_gate) _slots.Clear();
        Quality.Clear();
        Black.Reset();
    }

    // ---- quality sampling: two alternating slots per source — equal-sequence frames
    // observe the static scene, new ones roll the alternation. ----

    private sealed class QualitySlot {
        public byte[]? A, B;
        /// <summary>
        /// long.MinValue marks a slot that has recorded no frame sequence yet.
        /// </summary>
        public long LastSequence = long.MinValue;
        public bool UseA = true;
    }

    private readonly Dictionary<Guid, QualitySlot> _slots = [];
    private readonly object _gate = new();

    /// <summary>
    /// 90 frames is about 3 s at 30 fps but only 1.5 s at 60 fps.
    /// </summary>
    public int QualityInterval { get; set; } = 90;   // frames (~3 s @30)

    public FrameQualityTracker Quality { get; } = new();
    public BlackFrameDetector Black { get; } = new();
}
