namespace PelvaLia.Core.Cameras;

/// <summary>
/// Per-camera reliability over a rolling window, so the fallback grace period can
/// track how stable each camera has actually been.
///
/// It counts *flaps*, meaning genuine loss-and-recovery cycles, rather than every
/// lost frame. That keeps it steady: heavy, persistent loss shows up continuously
/// and has nothing to recover from, so it does not inflate the count and quietly
/// lengthen the runway out. The caller reports one event per outage it saw clear.
///
/// Tracked per device id.
/// </summary>
public sealed class CameraReliabilityTracker {
    private readonly Dictionary<Guid, List<double>> _events = new();
    private readonly Dictionary<Guid, double> _firstSeen = new();

    /// <summary>
    /// TryAdd keeps the earliest time, so later calls never move it.
    /// </summary>
    public void NoteObserved(Guid id, double now) => _firstSeen.TryAdd(id, now);

    /// <summary>Record one completed loss-and-recovery cycle.</summary>
    public void RecordInstability(Guid id, double now) {
        NoteObserved(id, now);
        if (!_events.TryGetValue(id, out var log)) _events[id] = log = [];
        log.Add(now);
    }

    /// <summary>Drop a camera's history, e.g. when it leaves the pool.</summary>
    public void Forget(Guid id) {
        // First-seen is cleared too, so a camera that returns is treated as new and sits at 0.5
        // for a full window.
        _events.Remove(id);
        _firstSeen.Remove(id);
    }

    /// <summary>Flaps within the trailing window.</summary>
    public int FlapCount(Guid id, double window, double now) {
        // Pruning changes the log, so even this read drops flaps that have aged out of the window.
        Prune(id, window, now);
        return _events.TryGetValue(id, out var log) ? log.Count : 0;
    }

    /// <summary>0 = a clean bill of health, 1 = as unreliable as we act on.</summary>
    public double InstabilityFraction(Guid id, double window, int stableAtOrBelow, int unstableAtOrAbove, double now) {
        // Not observed long enough: neither discount nor penalise yet.
        if (!_firstSeen.TryGetValue(id, out var seen) || now - seen < window) return 0.5;
        return FractionForFlaps(FlapCount(id, window, now), stableAtOrBelow, unstableAtOrAbove);
    }

    /// <summary>Map a flap count onto [0, 1]; static so the curve is testable.</summary>
    public static double FractionForFlaps(int flaps, int stableAtOrBelow, int unstableAtOrAbove) {
        // The clamps keep the ramp at least one flap wide, so the division never hits zero. With
        // stable 1 and unstable 5, 3 flaps gives (3-1)/4 = 0.5.
        var stableAt = Math.Max(0, stableAtOrBelow);
        var unstableAt = Math.Max(stableAt + 1, unstableAtOrAbove);
        if (flaps <= stableAt) return 0.0;
        if (flaps >= unstableAt) return 1.0;
        return (flaps - stableAt) / (double)(unstableAt - stableAt);
    }

    /// <summary>
    /// Blend floor→configured by instability. A camera with a clean record gets
    /// the floor, which is at least 0.1 and at most the configured value. One as
    /// unreliable as we act on gets the full configured grace.
    /// </summary>
    public static double Blend(double configured, double floor, double fraction) {
        // The floor is raised to 0.1 and capped at configured, so a configured value below 0.1 is
        // returned unchanged. Configured 2, floor 0.5 and fraction 0.5 give 0.5 + 1.5 * 0.5 =
        // 1.25.
        var low = Math.Min(Math.Max(0.1, floor), configured);
        return low + (configured - low) * fraction;
    }

    /// <summary>A camera's grace seconds, blended by recent flap count. Without an id the configured value is returned.</summary>
    public double AdaptedGrace(
        Guid? id, double configured, double floor, double window, int stableAtOrBelow,
        int unstableAtOrAbove, double now
    ) {
        // With no id this returns configured, not the floor.
        if (id is not Guid subject) return configured; // nothing to adapt from
        return Blend(
            configured, floor,
            InstabilityFraction(subject, window, stableAtOrBelow, unstableAtOrAbove, now)
        );
    }

    private void Prune(Guid id, double window, double now) {
        if (!_events.TryGetValue(id, out var log) || log.Count == 0) return;
        var cutoff = now - window;
        // Assumes timestamps were added in non-decreasing order, since everything before the first
        // kept entry is removed. An event exactly at the cutoff is kept.
        var firstKept = log.FindIndex(t => t >= cutoff);
        if (firstKept < 0) log.Clear();
        else if (firstKept > 0) log.RemoveRange(0, firstKept);
    }
}

/// <summary>
/// With these defaults, 0 or 1 flaps in 60 s gives 0.5 s grace, and 5 or more gives the full
/// configured value.
/// </summary>
public sealed record ReliabilitySettings(
    double WindowSeconds = 60, int StableFlaps = 1, int UnstableFlaps = 5,
    double MinGraceSeconds = 0.5, bool AdaptiveEnabled = true
) {
    /// The grace to arm `subject`'s fallback with, or the fixed value when adaptation is off.
    public double Grace(CameraReliabilityTracker tracker, Guid? subject, double configured, double now) =>
        !AdaptiveEnabled
            ? configured
            : tracker.AdaptedGrace(subject, configured, MinGraceSeconds, WindowSeconds, StableFlaps, UnstableFlaps, now);
}
