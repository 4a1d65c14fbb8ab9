using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Diagnostics;

/// One reading of every metric, stamped with when it was taken.
public readonly record struct MetricsSample(
    /// Seconds since the sampler started.
    double At,
    // Bandwidth is the only stream-derived number with a natural zero: nothing is sent when
    // nothing is live, so a zero there is a true reading rather than a gap.
    /// Kilobits per second.
    double BitrateKbps,
    /// How fast frames are actually being rendered.
    double Fps,
    /// Short-term program level, dBFS.
    double AudioDb,
    /// Percent of one core. `NaN` until there is a previous sample to work across.
    double CpuPercent = double.NaN,
    double MemoryMb = double.NaN,
    double DroppedFrames = double.NaN,
    double DiskFreeGb = double.NaN,
    /// Hottest reading the device reports.
    double Heat = double.NaN)
{
    /// <summary>
    /// Any series not listed here, Heat included, falls through to Heat.
    /// </summary>
    public double Value(MetricsSeries s) => s switch
    {
        MetricsSeries.Bandwidth => BitrateKbps,
        MetricsSeries.Frames => Fps,
        MetricsSeries.ProgramLevel => AudioDb,
        MetricsSeries.Cpu => CpuPercent,
        MetricsSeries.Memory => MemoryMb,
        MetricsSeries.DroppedFrames => DroppedFrames,
        MetricsSeries.DiskFree => DiskFreeGb,
        _ => Heat,
    };
}

/// The samples retained for the panel, shown against time from when the sampler started.
public sealed class MetricsHistory(int capacity = MetricsHistory.DefaultCapacity)
{
    /// Which metrics are switched off, as a comma-separated list.
    public const string PausedSeriesKey = "metricsPausedSeries";

    /// The floor a program level is held at — digital silence would otherwise read as infinity.
    public const double SilenceFloorDb = -60.0;

    /// Samples kept when no capacity is given.
    public const int DefaultCapacity = 600;

    private readonly List<MetricsSample> _samples = [];
    /// <summary>
    /// A zero or negative capacity still keeps the latest sample.
    /// </summary>
    public int Capacity { get; } = Math.Max(1, capacity);
    public IReadOnlyList<MetricsSample> Samples => _samples;

    public void Record(MetricsSample sample)
    {
        _samples.Add(sample);
        // Samples stay oldest first, and the count never exceeds Capacity after a Record returns.
        if (_samples.Count > Capacity)
            _samples.RemoveRange(0, _samples.Count - Capacity);
    }

    public void Clear() => _samples.Clear();

    /// The last `seconds` of record, or nothing for a non-positive window.
    public IReadOnlyList<MetricsSample> Window(double seconds, double now)
        => seconds <= 0
           ? []
           : _samples.Where(s => s.At >= now - seconds).ToList();

    /// <summary>
    /// These names are what the paused list stores, so renaming one drops it from every saved list.
    /// Any value not listed reads as "heat".
    /// </summary>
    private static string Raw(MetricsSeries s) => s switch
    {
        MetricsSeries.Bandwidth => "bandwidth",
        MetricsSeries.Frames => "frames",
        MetricsSeries.ProgramLevel => "programLevel",
        MetricsSeries.Cpu => "cpu",
        MetricsSeries.Memory => "memory",
        MetricsSeries.DroppedFrames => "droppedFrames",
        MetricsSeries.DiskFree => "diskFree",
        _ => "heat",
    };

    /// <summary>
    /// Tokens must match exactly, with no trimming. Empty, unknown and duplicate tokens drop out,
    /// so null or an empty string gives an empty set. The nullable cast makes a miss come back as
    /// null rather than the first enum value.
    /// </summary>
    public static IReadOnlySet<MetricsSeries> PausedSeries(string? raw) =>
        (raw ?? "").Split(',')
            .Select(r => Enum.GetValues<MetricsSeries>().Cast<MetricsSeries?>()
                .FirstOrDefault(s => Raw(s!.Value) == r))
            .OfType<MetricsSeries>().ToHashSet();

    public static string RawPausedSeries(IEnumerable<MetricsSeries> set)
    {
        // Output follows enum order with duplicates collapsed, so equal sets always serialise to
        // the same string.
        var keep = set.ToHashSet();
        return string.Join(",", Enum.GetValues<MetricsSeries>().Where(keep.Contains).Select(Raw));
    }

    /// `values` reduced to at most `buckets` readings by taking the `worst` of each run. A plotted
    /// polyline cannot represent more distinct x positions than it has pixels.
    public static IReadOnlyList<double> Downsampled(
        IReadOnlyList<double> values, int buckets, MetricsWorst worst = MetricsWorst.Low)
    {
        if (buckets <= 0) return [];
        // Short input is returned as the same list, not a copy.
        if (values.Count <= buckets) return values;
        // With 1000 values and 300 buckets, runs are 4 long and 250 readings come back. The result
        // can be fewer than `buckets`, and the last run may be shorter.
        var per = (int)Math.Ceiling(values.Count / (double)buckets);
        var result = new List<double>();
        for (var i = 0; i < values.Count; i += per)
        {
            var run = values.Skip(i).Take(per);
            result.Add(worst == MetricsWorst.Low ? run.Min() : run.Max());
        }
        return result;
    }

    /// `(min, max)` to draw against, with `headroom` above the highest reading and, optionally,
    /// zero included at the bottom.
    public static (double Low, double High) Range(
        IEnumerable<double> values, double headroom = 0.15, bool includingZero = true)
    {
        var finite = values.Where(double.IsFinite).ToList();
        // With no finite reading there is still a non-empty span to draw against.
        if (finite.Count == 0) return (0, 1);
        var high = finite.Max();
        var low = includingZero ? Math.Min(0, finite.Min()) : finite.Min();
        // For readings from 20 to 80 with zero included, this gives (0, 92). A flat series gets a
        // span of 1, and negative headroom counts as none.
        var top = high > low ? high + (high - low) * Math.Max(0, headroom) : low + 1;
        return (low, top);
    }

    /// The lowest or highest finite reading, or `null` with none.
    public static double? Extreme(IEnumerable<double> values, MetricsWorst worst = MetricsWorst.Low)
    {
        var finite = values.Where(double.IsFinite).ToList();
        if (finite.Count == 0) return null;
        return worst == MetricsWorst.Low ? finite.Min() : finite.Max();
    }
}

/// Where each reading comes from, as callbacks so the sampler never takes a reference on the view that
/// displays it.
public sealed class MetricsSources
{
    /// The mix's present bitrate — what the streams are being sent at.
    public Func<double>? BitrateKbps { get; set; }

    /// Frames the renderer has produced. A difference over the sample interval is the rate they're
    /// arriving at.
    public Func<long>? FramesRendered { get; set; }

    /// Short-term program level across the mixed bus.
    public Func<double>? ShortTermLoudness { get; set; }

    /// Renderer-reported frames not rendered, cumulative.
    public Func<long>? DroppedFramesTotal { get; set; }

    public Func<double>? DiskFreeGb { get; set; }
    public Func<double>? Heat { get; set; }

    public Func<TimeSpan> ProcessorTime { get; set; } = () => System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
    public Func<double> MemoryMb { get; set; } = () =>
    {
        using var p = System.Diagnostics.Process.GetCurrentProcess();
        return p.WorkingSet64 / 1048576.0;
    };
}

/// Samples the running application's own footprint and workload into a rolling history, on a timer
/// the host supplies so it stops when nothing is watching.
///
/// The interval and window are owner-facing settings (`metricsSampleSeconds`, `metricsWindowSeconds`).
public sealed class MetricsSampler(
    IPreferences prefs, IClock clock, ITimerFactory timers, MetricsSources sources,
    Action<Action>? post = null) : IDisposable
{
    public const string SampleSecondsKey = "metricsSampleSeconds";
    public const string WindowSecondsKey = "metricsWindowSeconds";
    public const string CollectWhileClosedKey = "metricsCollectWhileClosed";

    public MetricsHistory History { get; private set; } = new();
    public MetricsSources Sources { get; } = sources;

    /// Whether a timer is running. Off it nothing is sampled.
    public bool IsRunning => _timer != null;

    /// Raised after each sample, on whatever thread ticked.
    public event Action? Sampled;

    private IAppTimer? _timer;
    private double _started;
    private long? _lastDropped;

    // The two rates are differences over an interval, which the first sample after a start does not
    // have — it's reported unknown rather than reconstructed.
    private long? _lastFrames;
    private double _lastFramesAt;
    private TimeSpan? _lastCpu;
    private double _lastCpuAt;
    /// <summary>
    /// Without a post, Tick runs inline on the timer's thread.
    /// </summary>
    private readonly Action<Action> _post = post ?? (a => a());

    /// The number of logical processors.
    public static int CoreCount => Environment.ProcessorCount;

    /// Owner control (`metricsSampleSeconds`). Clamped rather than validated — an installed value past
    /// the range should still leave a sampler running.
    public double SampleSeconds => Math.Max(0.25, prefs.GetDouble(SampleSecondsKey, 1.0));

    private double Now => clock.Monotonic.TotalSeconds;

    public void Start()
    {
        if (_timer != null) return;
        // `At` counts from `_started`, so keeping an earlier run would put two runs on one time
        // axis.
        if (History.Samples.Count > 0) History = new MetricsHistory();
        _started = Now;
        // Clearing the baselines stops the first tick after a start from differencing across the
        // stopped gap.
        _lastDropped = null;
        _lastFrames = null;
        _lastCpu = null;
        _timer = timers.Create(() => _post(Tick));
        // The interval is read only here, so a changed setting applies from the next Start.
        var interval = TimeSpan.FromSeconds(SampleSeconds);
        _timer.Start(interval, interval);
    }

    /// Leaves the timer running when the user wants the history kept through a close.
    /// `metricsCollectWhileClosed`, on by default, is what decides.
    public void StopUnlessCollectingInBackground()
    {
        if (!prefs.GetBool(CollectWhileClosedKey, true)) Stop();
    }

    public void Stop()
    {
        // Calling this again is harmless, and the history is kept.
        _timer?.Dispose();
        _timer = null;
    }

    /// `NaN` for a reader the host doesn't supply — the same as a read that failed, because both mean
    /// the same thing to where the panel draws it: no information.
    private static double Read(Func<double>? f)
    {
        // Only these exceptions become NaN; any other escapes Tick.
        try { return f?.Invoke() ?? double.NaN; }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        { return double.NaN; }
    }

    public void Tick()
    {
        var paused = MetricsHistory.PausedSeries(prefs.GetString(MetricsHistory.PausedSeriesKey));
        // Nothing switched on: recording would be a tick that did work to record an empty sample.
        if (paused.Count >= Enum.GetValues<MetricsSeries>().Length) return;
        var now = Now;

        double Series(MetricsSeries s, Func<double> read) => paused.Contains(s) ? double.NaN : read();

        // The baselines below advance even for paused series, so unpausing one never differences
        // across the paused stretch.
        var fps = double.NaN;
        {
            var frames = Sources.FramesRendered;
            if (frames != null)
            {
                var n = frames();
                if (_lastFrames is long prev && now > _lastFramesAt)
                    fps = Math.Max(0, n - prev) / (now - _lastFramesAt);
                _lastFrames = n;
                _lastFramesAt = now;
            }
        }
        // Unlike the rates, this is a count per interval, and it reads 0 with no source or no
        // baseline.
        var dropped = 0.0;
        {
            var frames = Sources.DroppedFramesTotal;
            if (frames != null)
            {
                var n = frames();
                dropped = _lastDropped is long prev ? Math.Max(0, n - prev) : 0;
                _lastDropped = n;
            }
        }
        var cpu = double.NaN;
        {
            var time = Sources.ProcessorTime();
            if (_lastCpu is TimeSpan prev && now > _lastCpuAt)
                cpu = (time - prev).TotalSeconds / (now - _lastCpuAt) * 100.0;
            _lastCpu = time;
            _lastCpuAt = now;
        }

        History.Record(new MetricsSample(
            now - _started,
            Series(MetricsSeries.Bandwidth, () =>
            {
                var v = Read(Sources.BitrateKbps);
                return double.IsFinite(v) ? v : 0;
            }),
            Series(MetricsSeries.Frames, () => fps),
            Series(MetricsSeries.ProgramLevel, () =>
            {
                var v = Read(Sources.ShortTermLoudness);
                return double.IsFinite(v) ? Math.Max(MetricsHistory.SilenceFloorDb, v) : MetricsHistory.SilenceFloorDb;
            }),
            Series(MetricsSeries.Cpu, () => cpu),
            Series(MetricsSeries.Memory, () => Sources.MemoryMb()),
            Series(MetricsSeries.DroppedFrames, () => dropped),
            Series(MetricsSeries.DiskFree, () => Read(Sources.DiskFreeGb)),
            Series(MetricsSeries.Heat, () => Read(Sources.Heat))));
        // With the default post this runs on the timer's thread.
        Sampled?.Invoke();
    }

    public void Dispose() => Stop();
}

/// <summary>The charted health series.</summary>
public enum MetricsSeries
{
    Bandwidth,
    Frames,
    ProgramLevel,
    Cpu,
    Memory,
    DroppedFrames,
    DiskFree,
    Heat,
}

/// <summary>Which end of a series is the bad one.</summary>
public enum MetricsWorst
{
    Low,
    High,
}
