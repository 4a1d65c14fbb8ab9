using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelvaLia.Core.Companion.Link;

/// <summary>A clock estimated to ±<see cref="Uncertainty"/>. <see cref="Offset"/> is device minus
/// host; <see cref="AnchorHostTime"/> is the host instant behind it.</summary>
public sealed record CompanionClockEstimate(
    double Offset,
    double SkewPpm,
    double BestRoundTrip,
    int SampleCount,
    double AnchorHostTime)
{
    /// <summary>
    /// The offset can be off by at most half the round trip, so a 22 ms best round trip reads as
    /// ±11 ms.
    /// </summary>
    public double Uncertainty => BestRoundTrip / 2d;

    public ClockConfidence Confidence
    {
        get
        {
            if (SampleCount <= 0) return ClockConfidence.Unknown;
            return Uncertainty switch {
                <= 0.005 => ClockConfidence.Tight,
                < 0.040 => ClockConfidence.Good,
                < 0.200 => ClockConfidence.Rough,
                _ => ClockConfidence.Unknown,
            };
        }
    }

    /// <summary>"+2 ms ± 11 ms", for panels that want a human reading of the estimate.</summary>
    public string Summary
    {
        get
        {
            // Away from zero, so 2.5 ms shows as 3 and -2.5 ms as -3. Negative values carry their
            // own minus sign, and zero gets no sign.
            var ms = (long)Math.Round(Offset * 1000, MidpointRounding.AwayFromZero);
            var slack = (long)Math.Round(Uncertainty * 1000, MidpointRounding.AwayFromZero);
            var sign = ms > 0 ? "+" : "";
            return $"{sign}{ms.ToString(CultureInfo.InvariantCulture)} ms ± {slack.ToString(CultureInfo.InvariantCulture)} ms";
        }
    }
}

/// <summary>The arithmetic behind <see cref="CompanionClockSync"/>, kept free of its locks so it
/// can be tested and reasoned about on its own. Needs no more than Math.</summary>
public static class CompanionClockEstimator
{
    /// <summary>The tightest-leg estimate: keep the <paramref name="bestSampleCount"/> samples with
    /// the shortest round trip and average them. The fastest leg is the one with the least time to
    /// wander and no queueing, so its offset is the most trustworthy, and its round trip sets the
    /// uncertainty bound the estimate carries.</summary>
    public static CompanionClockEstimate? Estimate(IReadOnlyList<CompanionClockSample> samples, int bestSampleCount)
    {
        if (samples.Count == 0) return null;
        // Clamped to between 1 and the sample count, so a zero or negative bestSampleCount still
        // averages one sample.
        var take = Math.Max(1, Math.Min(bestSampleCount, samples.Count));
        var best = samples.OrderBy(s => s.RoundTrip).Take(take).ToList();
        var offset = best.Sum(s => s.Offset) / best.Count;
        // Drift is measured from this mean host receive time of the kept samples.
        var anchor = best.Sum(s => s.HostReceive) / best.Count;
        // Uncertainty comes from best[0], the shortest round trip. SampleCount counts the whole
        // window, not just the kept samples. Skew is fitted over the kept samples only, so with
        // one kept sample it is always zero.
        return new CompanionClockEstimate(offset, SkewPpm(best), best[0].RoundTrip, samples.Count, anchor);
    }

    /// <summary>How fast the device clock runs against the host's, in parts per million: positive
    /// when the device is fast. Taken across every sample given, since a drifting clock only shows up
    /// over time - zero until there are two samples to compare.</summary>
    public static double SkewPpm(IReadOnlyList<CompanionClockSample> samples)
    {
        if (samples.Count < 2) return 0;
        var meanHost = samples.Average(s => s.HostReceive);
        var meanOffset = samples.Average(s => s.Offset);
        double covariance = 0, variance = 0;
        foreach (var sample in samples) {
            covariance += (sample.HostReceive - meanHost) * (sample.Offset - meanOffset);
            variance += (sample.HostReceive - meanHost) * (sample.HostReceive - meanHost);
        }
        // Least-squares slope of offset against host time. An offset that grows 1 ms over 100 host
        // seconds gives 1e-5, which is 10 ppm. When every host receive time is equal the variance
        // is zero and skew is zero.
        return variance > 0 ? covariance / variance * 1e6 : 0;
    }

    /// <summary>A device instant in host seconds, undoing both the fixed offset and the drift that
    /// has accumulated since it was anchored.</summary>
    public static double HostTime(double deviceTime, CompanionClockEstimate estimate)
    {
        // Taking away the offset gives an approximate host time, and elapsed is its distance from
        // the anchor. At 10 ppm and 1000 s, the drift correction is 10 ms.
        var elapsed = deviceTime - estimate.Offset - estimate.AnchorHostTime;
        var drift = estimate.SkewPpm / 1e6 * elapsed;
        return deviceTime - estimate.Offset - drift;
    }

    /// <summary>The device-clock instant corresponding to a host instant; the approximate inverse
    /// of <see cref="HostTime"/>.</summary>
    public static double DeviceTime(double hostTime, CompanionClockEstimate estimate)
    {
        // Elapsed is taken from the host time directly, so this only inverts HostTime to within a
        // second-order drift term.
        var drift = estimate.SkewPpm / 1e6 * (hostTime - estimate.AnchorHostTime);
        return hostTime + estimate.Offset + drift;
    }
}

/// <summary>Frame-accurate timecode for companion screens.</summary>
public static class CompanionTimecode
{
    /// <summary>HH:MM:SS:FF, rounded to the nearest frame.</summary>
    public static string String(double seconds, int frameRate)
    {
        // A frame rate below 1 is treated as 1.
        var fps = Math.Max(1, frameRate);
        // Negative seconds clamp to zero. Rounding can carry into the next second: 1.99 s at 25
        // fps is 49.75 frames, which rounds to 50 and reads 00:00:02:00. Hours never wrap and
        // widen past 99.
        var total = (long)Math.Round(Math.Max(0, seconds) * fps, MidpointRounding.AwayFromZero);
        var totalSeconds = total / fps;
        return string.Create(CultureInfo.InvariantCulture, $"{totalSeconds / 3600:D2}:{totalSeconds % 3600 / 60:D2}:{totalSeconds % 60:D2}:{total % fps:D2}");
    }
}

/// <summary>Tuning for the ping schedule and how many replies feed an estimate.</summary>
public sealed class ClockSyncOptions
{
    public double PingIntervalSeconds { get; set; } = 2;
    public int SampleWindow { get; set; } = 16;
    public int BestSampleCount { get; set; } = 4;

    /// <summary>How long an unanswered ping is kept waiting for its pong before it is dropped.
    /// Zero or less keeps them indefinitely.</summary>
    public double PingTimeoutSeconds { get; set; } = 5;
}

/// <summary>Keeps each tracked device's clock synced to the host: a scheduler that decides when to
/// ping, and <see cref="CompanionClockEstimator"/> that turns the replies into an estimate.</summary>
public sealed class CompanionClockSync
{
    private Func<double> _hostClock;
    private readonly ClockSyncOptions _options;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, List<CompanionClockSample>> _samples = new();

    /// <summary>A device's slowest round trip before it was forgotten, carried over until its
    /// window fills again.</summary>
    private readonly Dictionary<Guid, double> _carried = new();
    private readonly Dictionary<Guid, Dictionary<Guid, double>> _outstanding = new();
    private readonly Dictionary<Guid, CompanionClockEstimate> _estimates = new();
    private HashSet<Guid> _tracked = [];

    public CompanionClockSync(Func<double> hostClock, ClockSyncOptions? options = null)
    {
        _hostClock = hostClock;
        _options = options ?? new ClockSyncOptions();
    }

    public ClockSyncOptions Options => _options;

    /// <summary>Asked to ping each tracked device: device, ping id and host send time.</summary>
    public event Action<Guid, Guid, double>? PingDue;

    /// <summary>Fired the first time a device's clock is estimated.</summary>
    public event Action<Guid, CompanionClockEstimate>? Locked;

    /// <summary>Which devices to keep pinging. Forgets anything no longer tracked.</summary>
    public void SetTracked(IEnumerable<Guid> devices)
    {
        lock (_gate) {
            var next = devices.ToHashSet();
            // Copied to a list first, because Forget changes state while the set difference is
            // enumerated.
            foreach (var removed in _tracked.Except(next).ToList()) Forget(removed);
            _tracked = next;
        }
    }

    public IReadOnlySet<Guid> Tracked
    {
        get { lock (_gate) return _tracked.ToHashSet(); }
    }

    /// <summary>Fires <see cref="PingDue"/> for every tracked device. The host's timer calls this.</summary>
    public void FireDuePings()
    {
        var pings = new List<(Guid device, Guid pingId, double at)>();
        lock (_gate) {
            // Expiry runs before this round's pings are added, so they cannot be dropped in the
            // same call. A pong for an expired ping is ignored.
            ExpireStale();
            var now = _hostClock();
            foreach (var device in _tracked) {
                var pingId = Guid.NewGuid();
                // Each call adds a new ping even when earlier ones are still unanswered; each has
                // its own id.
                if (!_outstanding.TryGetValue(device, out var inflight)) _outstanding[device] = inflight = new();
                inflight[pingId] = now;
                pings.Add((device, pingId, now));
            }
        }

        // Raised after the lock is released, so handlers never run while holding _gate.
        foreach (var (device, pingId, at) in pings) PingDue?.Invoke(device, pingId, at);
    }

    private void ExpireStale()
    {
        if (_options.PingTimeoutSeconds <= 0) return;
        var now = _hostClock();
        foreach (var (device, inflight) in _outstanding.ToList()) {
            foreach (var pingId in inflight.Where(p => now - p.Value > _options.PingTimeoutSeconds).Select(p => p.Key).ToList())
                inflight.Remove(pingId);
            if (inflight.Count == 0) _outstanding.Remove(device);
        }
    }

    /// <summary>A pong came back; fold its four timestamps into the window and refresh the estimate.</summary>
    public CompanionClockEstimate? RecordPong(Guid deviceId, Guid pingId, double deviceReceive, double deviceSend, double? hostReceive = null)
    {
        CompanionClockEstimate? estimate;
        bool firstLock;
        lock (_gate) {
            // An unknown device or ping id gives null and records nothing. This covers expired,
            // forgotten and repeated pongs, since a ping id is removed on its first pong.
            if (!_outstanding.TryGetValue(deviceId, out var inflight) ||
                !inflight.Remove(pingId, out var sent)) return null;
            // Without hostReceive, any delay before this call is counted in the round trip.
            var sample = new CompanionClockSample(sent, deviceReceive, deviceSend, hostReceive ?? _hostClock());
            if (!_samples.TryGetValue(deviceId, out var window)) _samples[deviceId] = window = [];
            window.Add(sample);
            // Keeps only the newest SampleWindow samples and drops the oldest first.
            if (window.Count > _options.SampleWindow) window.RemoveRange(0, window.Count - _options.SampleWindow);
            // Checked before Refresh. After Reset or untracking the estimate is gone, so Locked
            // fires again.
            firstLock = !_estimates.ContainsKey(deviceId);
            estimate = Refresh(deviceId);
        }
        if (firstLock && estimate is not null) Locked?.Invoke(deviceId, estimate);
        return estimate;
    }

    private CompanionClockEstimate? Refresh(Guid deviceId)
    {
        var estimate = CompanionClockEstimator.Estimate(_samples.GetValueOrDefault(deviceId) ?? [], _options.BestSampleCount);
        if (estimate is null) _estimates.Remove(deviceId);
        else _estimates[deviceId] = estimate;
        return estimate;
    }

    public CompanionClockEstimate? Estimate(Guid deviceId)
    {
        lock (_gate) return _estimates.GetValueOrDefault(deviceId);
    }

    /// <summary>The slowest round trip among the recent window plus anything carried from before
    /// it while the window is not yet full.</summary>
    public double? SlowestRecentRoundTrip(Guid deviceId)
    {
        lock (_gate) {
            var window = _samples.GetValueOrDefault(deviceId) ?? [];
            var current = window.Count > 0 ? window.Max(s => s.RoundTrip) : (double?)null;
            // Carried values count only until the window fills; after that they are ignored but
            // kept.
            return window.Count < _options.SampleWindow && _carried.TryGetValue(deviceId, out var carried)
                ? Math.Max(current ?? 0, carried)
                : current;
        }
    }

    /// <summary>Median round trip over the recent window, which a single slow ping does not move
    /// the way it moves <see cref="SlowestRecentRoundTrip"/>.</summary>
    public double? RecentRoundTripMedian(Guid deviceId)
    {
        lock (_gate) {
            var window = (_samples.GetValueOrDefault(deviceId) ?? []).Select(s => s.RoundTrip).Order().ToList();
            if (window.Count == 0) return null;
            var mid = window.Count / 2;
            // With an even count, the two middle values are averaged.
            return window.Count % 2 == 1 ? window[mid] : (window[mid - 1] + window[mid]) / 2d;
        }
    }

    /// <summary>Converts a device-clock instant to host seconds, or <paramref name="fallback"/> when
    /// the device has not been synced yet.</summary>
    public double HostTime(double deviceTime, Guid deviceId, double fallback)
    {
        // The estimate is an immutable record, so the conversion runs outside the lock.
        var estimate = Estimate(deviceId);
        return estimate is null ? fallback : CompanionClockEstimator.HostTime(deviceTime, estimate);
    }

    public void Reset(Guid deviceId)
    {
        lock (_gate) Forget(deviceId);
    }

    private void Forget(Guid deviceId)
    {
        // Keeps the largest round trip across repeated forgets.
        if (_samples.GetValueOrDefault(deviceId) is { Count: > 0 } window)
            _carried[deviceId] = Math.Max(window.Max(s => s.RoundTrip), _carried.GetValueOrDefault(deviceId));
        _samples.Remove(deviceId);
        // Pongs for pings sent before the reset are now rejected.
        _outstanding.Remove(deviceId);
        _estimates.Remove(deviceId);
    }
}
