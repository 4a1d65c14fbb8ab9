namespace PelvaLia.Core.Companion.Link;

/// H5.1 — hold camera frames so picture and wall-clock sound
/// line up on the LAN preview. Generic + pure: drive it from the video receive path with
/// the measured latency; the queue imposes nothing about what a "frame" is.
///
/// A measured latency `L` puts sound back `L` behind wall-clock, so phone video is held
/// back by `L` to match. A capture time that goes backwards drops what is held, so a
/// re-anchor cannot strand the picture.
public sealed class CompanionLipSyncQueue<TFrame> {
    /// <summary>
    /// Held frames stay in ascending capture order, because Push drops the queue when a capture
    /// goes backwards.
    /// </summary>
    readonly List<(TFrame Frame, double Capture)> _held = [];
    public double? Latency { get; private set; }
    public int HeldCount => _held.Count;
    /// <summary>
    /// With the oldest capture at 10.0 and latency 0.25, the head is due at 10.25.
    /// </summary>
    public double? NextDue => Latency is { } l && _held.Count > 0 ? _held[0].Capture + l : null;

    // The one state transition with more than one exit: an unusable measurement releases
    // any held frame (sound already ahead of — and may have passed — the live picture),
    // while a usable one just restates the ceiling.
    public (TFrame Frame, double Capture)? SetLatency(double? value, double ceiling) {
        // A null or non-finite latency, or a ceiling that is zero, negative or NaN, turns holding
        // off and hands back the newest held frame.
        if (value is not { } l || double.IsFinite(l) == false || !(ceiling > 0)) {
            Latency = null;
            var last = _held.Count > 0 ? _held[^1] : ((TFrame, double)?)null;
            _held.Clear();
            return last;
        }
        // The latency is clamped into [0, ceiling]: -0.1 becomes 0, and 5 with ceiling 2 becomes
        // 2.
        Latency = Math.Min(Math.Max(0, l), ceiling);
        return null;
    }
    public (TFrame Frame, double Capture)? Push(TFrame frame, double capture, double now) {
        if (Latency is null) {
            return (frame, capture);
        }
        // Clamping to now keeps a future-stamped frame from being held longer than the latency.
        capture = Math.Min(capture, now);
        if (_held.Count > 0 && capture < _held[^1].Capture) {
            _held.Clear();
        }
        _held.Add((frame, capture));
        return Take(now);
    }

    public (TFrame Frame, double Capture)? Take(double now) {
        if (Latency is not { } latency) {
            return null;
        }
        (TFrame Frame, double Capture)? due = null;
        var released = 0;
        // Every due frame is removed but only the newest is returned, so older due frames are
        // dropped.
        while (released < _held.Count && _held[released].Capture + latency <= now) {
            due = _held[released];
            released++;
        }
        if (released > 0) {
            _held.RemoveRange(0, released);
        }
        return due;
    }

    public void Clear() => _held.Clear();

    public static double SoundLatency(double playoutOffset, double phoneMinusHost) =>
        playoutOffset + phoneMinusHost;
}
