namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Rolling per-camera health window — the data behind the Cameras tab's
/// health bars and Insights' CURRENT FPS / AVG FPS / MIN FPS / STALL COUNT.
/// Each cue, monitor.Sample(now) records the selected cameras' current FPS.
/// The window keeps the last WindowSamples readings per camera, dropping the
/// oldest. Summarize reduces the window to the counters-strip figures and
/// the overlay's worst-bar level.
/// </summary>
public sealed class CameraHealthMonitor
{
    /// <summary>
    /// Cameras listed by this callback are sampled and summarised on every Sample call; any camera
    /// missing from it loses its window.
    /// </summary>
    private readonly Func<IReadOnlyList<Guid>> _sources;
    private readonly Func<Guid, double> _fps;
    private readonly Func<Guid, bool> _hasFrames;
    private readonly Func<Guid, double?>? _lastFrameAt;
    private readonly Dictionary<Guid, List<CameraHealthSample>> _samples = new();
    private readonly Dictionary<Guid, CameraHealthSummary> _summaries = new();

    public CameraHealthMonitor(
        Func<IReadOnlyList<Guid>> sources,
        Func<Guid, double> fps,
        Func<Guid, bool> hasFrames,
        Func<Guid, double?>? lastFrameAt = null)
    {
        _sources = sources;
        _fps = fps;
        _hasFrames = hasFrames;
        _lastFrameAt = lastFrameAt;
    }

    public int WindowSamples { get; set; } = 60;

    public IReadOnlyDictionary<Guid, CameraHealthSummary> Summaries => _summaries;

    public IReadOnlyDictionary<Guid, List<CameraHealthSample>> Samples => _samples;

    public void Sample(double now)
    {
        var sources = _sources();
        foreach (var id in sources)
        {
            if (!_samples.TryGetValue(id, out var ring))
            {
                _samples[id] = ring = new List<CameraHealthSample>();
            }

            ring.Add(new CameraHealthSample(now, _fps(id), _hasFrames(id)));
            // Trims every excess reading at once, so lowering WindowSamples shrinks the window on
            // the next sample. With WindowSamples at 0 the ring empties and the camera reads red.
            if (ring.Count > WindowSamples)
            {
                ring.RemoveRange(0, ring.Count - WindowSamples);
            }

            // Without the hook, or when it returns null, the last frame counts as 0 s ago and only
            // FPS can make the camera red. A frame time ahead of now is clamped to 0.
            var lastFrameAgo = _lastFrameAt?.Invoke(id) is { } lastFrame
                ? Math.Max(0.0, now - lastFrame)
                : 0.0;
            _summaries[id] = Summarize(ring, lastFrameAgo);
        }

        // A camera that drops out and returns starts with an empty window. ToList snapshots the
        // keys so removing them does not break the enumeration.
        var live = sources.ToHashSet();
        foreach (var stale in _samples.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _samples.Remove(stale);
            _summaries.Remove(stale);
        }
    }

    /// <summary>
    /// Summarize one camera's sample window. Red when the current FPS has
    /// collapsed or no frame arrived for more than 5 s; yellow when the
    /// window's minimum FPS is low or it holds three or more stalled
    /// (near-zero FPS) readings; green otherwise. An empty window is red.
    /// </summary>
    public static CameraHealthSummary Summarize(
        IReadOnlyList<CameraHealthSample> ring,
        double lastFrameAgo)
    {
        if (ring.Count == 0)
        {
            return new CameraHealthSummary(0, 0, 0, 0, 0, HealthLevel.Red);
        }

        var current = ring[^1].Fps;
        var avg = ring.Average(s => s.Fps);
        var min = ring.Min(s => s.Fps);
        var stall = ring.Count(s => s.Fps <= 1);
        // For example, current 30 with window min 4 is yellow, and a last frame 6 s ago is red
        // whatever the FPS.
        var level = current <= 1 || lastFrameAgo > 5
            ? HealthLevel.Red
            : (min <= 5 || stall >= 3)
                ? HealthLevel.Amber
                : HealthLevel.Green;
        return new CameraHealthSummary(current, avg, min, stall, lastFrameAgo, level);
    }
}
