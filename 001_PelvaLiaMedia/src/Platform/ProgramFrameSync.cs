namespace PelvaLia.Media.Platform;

/// <summary>
/// Holds every camera's picture back to a common delay so cameras of different latency line up:
/// each pass observes the cameras' live frames (latency = arrival minus capture time), and while a
/// hold is set keeps copies of recent frames per camera; <see cref="Frame"/> gives the newest copy
/// captured at least the hold before now. Cameras not observed during a pass are forgotten.
/// </summary>
/// <typeparam name="T">The frame type; copies come from the observer's copy function.</typeparam>
public sealed class ProgramFrameSync<T> where T : class
{
    private sealed class Camera
    {
        public required string Name;
        public double Latency;
        public bool Excluded;
        public bool Seen;
        public double LastCapture = double.NegativeInfinity;
        public readonly List<(double Capture, T Frame)> History = new();
    }

    private readonly Action<T>? _release;
    private readonly Dictionary<Guid, Camera> _cameras = new();
    private readonly object _gate = new();
    private double? _hold;

    /// <param name="release">Called for each held copy that is dropped; null when copies need no release.</param>
    public ProgramFrameSync(Action<T>? release) => _release = release;

    /// <summary>The picture delay in seconds, or null while nothing is held.</summary>
    public double? Hold { get { lock (_gate) return _hold; } }

    /// <summary>The latencies of the cameras seen in this pass, excluded ones left out.</summary>
    public IReadOnlyList<double> Latencies
    {
        get { lock (_gate) return _cameras.Values.Where(c => !c.Excluded).Select(c => c.Latency).ToList(); }
    }

    /// <summary>The slowest counted camera: its name and latency; null when none is counted.</summary>
    public (string, double)? SlowestCamera
    {
        get
        {
            lock (_gate)
            {
                var slowest = _cameras.Values.Where(c => !c.Excluded).MaxBy(c => c.Latency);
                return slowest is null ? null : (slowest.Name, slowest.Latency);
            }
        }
    }

    public void BeginPass()
    {
        lock (_gate) foreach (var c in _cameras.Values) c.Seen = false;
    }

    /// <summary>Forgets the cameras the pass did not observe, releasing their copies.</summary>
    public void EndPass()
    {
        List<T> dropped = new();
        lock (_gate)
        {
            foreach (var (id, c) in _cameras.Where(kv => !kv.Value.Seen).ToList())
            {
                dropped.AddRange(c.History.Select(h => h.Frame));
                _cameras.Remove(id);
            }
        }
        Release(dropped);
    }

    /// <summary>Sets the hold; null releases every held copy.</summary>
    public void SetHold(double? seconds)
    {
        List<T> dropped = new();
        lock (_gate)
        {
            _hold = seconds is > 0 ? seconds : null;
            if (_hold is null)
                foreach (var c in _cameras.Values)
                {
                    dropped.AddRange(c.History.Select(h => h.Frame));
                    c.History.Clear();
                }
        }
        Release(dropped);
    }

    /// <summary>
    /// Records a camera's live frame: its latency, and while a hold is set a copy of it when it is
    /// newer than the last one kept. Copies older than the hold needs (plus two frames) are dropped.
    /// </summary>
    public void Observe(Guid id, string name, T live, double captureTime, double now, double framePeriod,
        Func<T, T?> copy, bool excludeFromLatency)
    {
        List<T> dropped = new();
        lock (_gate)
        {
            if (!_cameras.TryGetValue(id, out var c)) _cameras[id] = c = new Camera { Name = name };
            c.Name = name;
            c.Seen = true;
            c.Excluded = excludeFromLatency;
            c.Latency = Math.Max(0, now - captureTime);
            if (_hold is not { } hold) return;
            if (captureTime > c.LastCapture && copy(live) is { } kept)
            {
                c.History.Add((captureTime, kept));
                c.LastCapture = captureTime;
            }
            // The newest copy at or before the target is kept; everything older than it goes.
            double target = now - hold - 2 * framePeriod;
            int keepFrom = c.History.FindLastIndex(h => h.Capture <= target);
            if (keepFrom > 0)
            {
                dropped.AddRange(c.History.Take(keepFrom).Select(h => h.Frame));
                c.History.RemoveRange(0, keepFrom);
            }
        }
        Release(dropped);
    }

    /// <summary>The frame to show for the camera now: the newest copy captured at or before
    /// now minus the hold (the oldest copy while none is that old); null when nothing is held.</summary>
    public T? Frame(Guid id, double now)
    {
        lock (_gate)
        {
            if (_hold is not { } hold || !_cameras.TryGetValue(id, out var c) || c.History.Count == 0) return null;
            double target = now - hold;
            int index = c.History.FindLastIndex(h => h.Capture <= target);
            return c.History[Math.Max(0, index)].Frame;
        }
    }

    private void Release(List<T> frames)
    {
        if (_release is null) return;
        foreach (var f in frames) _release(f);
    }
}
