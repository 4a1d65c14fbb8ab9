/*
 * Measures how reliably phone cameras stay connected and how the local network behaves, then
 * reports both as one snapshot. Manager events feed a shared event list, and a background loop
 * fills per-camera round-trip samples and gateway ping results. That loop runs only while at least
 * one viewer has called SetVisible(true). Snapshot reads all three stores under the same lock the
 * writers use and cuts them to the current window. It attaches the manager events itself on first
 * use.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.Cameras;

// Connection quality: which phones drop or stall, and how the network around
// them behaves. The camera side comes straight off the control link (every
// drop, stall and reconnect plus sampled round trips). The network side pings
// the default gateway once per sample.
public sealed class ConnectionQualityMonitor : IDisposable
{
    private readonly Func<CompanionCameraManager?> _manager;
    /// <summary>
    /// Settings are read through delegates on every use, so a changed window or sample interval
    /// applies without rebuilding the monitor.
    /// </summary>
    private readonly Func<double> _now, _sampleSeconds, _windowSeconds, _lostFloorSeconds;
    private readonly Func<bool> _programPreview;
    /// <summary>
    /// Start time caps ObservedSeconds, so a fresh monitor isn't judged over a window it hasn't
    /// lived through yet.
    /// </summary>
    private readonly double _started;
    private readonly object _gate = new();
    /// <summary>
    /// The last manager that got subscriptions, compared by reference, so a replaced manager
    /// instance is hooked once as well.
    /// </summary>
    private CompanionCameraManager? _hooked;
    private CancellationTokenSource? _sampling;
    private int _viewers;

    private enum Kind { Lost, Stalled, Reconnect }
    private sealed record Event(Kind Kind, Guid Device, double At);

    private readonly List<Event> _events = [];
    private readonly Dictionary<Guid, List<(double Sampled, double RoundTrip)>> _roundTrips = [];
    private readonly List<bool> _probes = [];
    private readonly List<double> _probeLatency = [];

    public ConnectionQualityMonitor(
        Func<CompanionCameraManager?> manager,
        Func<double> now,
        Func<double> sampleSeconds,
        Func<double> windowSeconds,
        Func<double> lostFloorSeconds,
        Func<bool> programPreview)
    {
        _manager = manager;
        _now = now;
        _sampleSeconds = sampleSeconds;
        _windowSeconds = windowSeconds;
        _lostFloorSeconds = lostFloorSeconds;
        _programPreview = programPreview;
        _started = now();
    }

    // Idempotent, because the manager may not exist yet — this runs again
    // from sampling and snapshots until the manager actually exists.
    private void Hook()
    {
        var manager = _manager();
        if (manager == null || ReferenceEquals(manager, _hooked)) return;
        _hooked = manager;
        // Stalls count only on the change into stalled, and reconnects only when
        // ControlReconnectCount is above zero, so a camera's first registration adds nothing.
        manager.CameraDisconnected += c => Record(Kind.Lost, c.DeviceId);
        manager.SignalStallChanged += c => { if (c.SignalStalled) Record(Kind.Stalled, c.DeviceId); };
        manager.CameraRegistered += c => { if (c.ControlReconnectCount > 0) Record(Kind.Reconnect, c.DeviceId); };
    }

    private void Record(Kind kind, Guid device)
    {
        var now = _now();
        lock (_gate)
        {
            _events.Add(new Event(kind, device, now));

            // Bound memory only: outlast the current window, and cap a
            // pathological flapping camera.
            var keep = Math.Max(_windowSeconds(), 600);
            _events.RemoveAll(e => now - e.At > keep);
            // Oldest events sit at the front because they are appended in time order, so trimming
            // from index 0 keeps the newest 5000.
            if (_events.Count > 5000) _events.RemoveRange(0, _events.Count - 5000);
        }
    }

    // Sampling runs only while someone is looking at the numbers, and stops
    // again when they leave.
    public void SetVisible(bool visible)
    {
        lock (_gate)
        {
            // The count is clamped at zero, so an extra hide cannot leave it negative and stop a
            // later show from starting sampling.
            _viewers = Math.Max(0, _viewers + (visible ? 1 : -1));
            // Only the change from no viewers to some viewers starts a loop; further viewers share
            // the running one.
            if (_viewers > 0 && _sampling == null)
            {
                Hook();
                _sampling = new CancellationTokenSource();
                var ct = _sampling.Token;
                _ = Task.Run(() => SampleLoop(ct));
            }
            else if (_viewers == 0 && _sampling != null)
            {
                // Clearing the source lets the next show create a fresh token while the cancelled
                // loop winds down on its own.
                _sampling.Cancel();
                _sampling = null;
            }
        }
    }

    private async Task SampleLoop(CancellationToken ct)
    {
        // The gateway is looked up once per loop run, while Snapshot looks it up again on each
        // call.
        var gateway = DefaultGateway();
        while (!ct.IsCancellationRequested)
        {
            var interval = Math.Max(0.25, _sampleSeconds());
            Hook();
            SampleCameras();
            // The ping timeout stays below the interval: 1 s gives 800 ms, and the 0.25 s floor
            // gives 200 ms.
            if (gateway != null) await Probe(gateway, Math.Max(0.2, 0.8 * interval));
            try { await Task.Delay(TimeSpan.FromSeconds(interval), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void SampleCameras()
    {
        var manager = _manager();
        if (manager == null) return;
        var now = _now();
        lock (_gate)
        {
            // Disconnected cameras get no samples, and their old ones stay until a later sample
            // for the same device trims them.
            foreach (var camera in manager.RegisteredCameras.Where(c => c.IsConnected))
                if (manager.ClockSync.RecentRoundTripMedian(camera.DeviceId) is { } rtt)
                {
                    if (!_roundTrips.TryGetValue(camera.DeviceId, out var list))
                        _roundTrips[camera.DeviceId] = list = [];
                    list.Add((now, rtt));
                    // The trim uses the raw window setting, not Snapshot's 30 s floor.
                    list.RemoveAll(s => now - s.Sampled > _windowSeconds());
                }
        }
    }

    private async Task Probe(IPAddress gateway, double timeoutSeconds)
    {
        var ok = false;
        double ms = 0;
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(gateway, (int)(timeoutSeconds * 1000));
            ok = reply.Status == IPStatus.Success;
            if (ok) ms = reply.RoundtripTime;
        }
        catch { }
        lock (_gate)
        {
            _probes.Add(ok);
            if (ok) _probeLatency.Add(ms);
            // The list holds about one window of probes, with at least 120. A 600 s window at 1 s
            // keeps 600, and a 60 s window keeps 120.
            var keep = (int)Math.Max(120, _windowSeconds() / Math.Max(0.25, _sampleSeconds()));
            if (_probes.Count > keep) _probes.RemoveRange(0, _probes.Count - keep);
            if (_probeLatency.Count > keep) _probeLatency.RemoveRange(0, _probeLatency.Count - keep);
        }
    }

    /// <summary>
    /// The result is the first IPv4 gateway on a non-loopback interface that is up, skipping
    /// 0.0.0.0. When none is found, probing is skipped and RouterAvailable is false.
    /// </summary>
    private static IPAddress? DefaultGateway() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().GatewayAddresses)
            .Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));

    public ConnectionSnapshot Snapshot()
    {
        Hook();
        var now = _now();
        var window = Math.Max(30, _windowSeconds());
        // Observed time grows from zero up to the window. For example, 45 s after start with a 300
        // s window it is 45.
        var observed = Math.Min(window, now - _started);
        lock (_gate)
        {
            // Events outlive the window they're measured against, so every
            // count is cut to it here rather than at record time.
            var recent = _events.Where(e => now - e.At <= window).ToList();
            var drops = recent.Where(e => e.Kind == Kind.Lost).ToList();
            var stalls = recent.Where(e => e.Kind == Kind.Stalled).ToList();
            // Rates use at least one minute, so 3 drops in the first 20 s read as 3 per minute
            // rather than 9. After 300 s observed, 3 drops read as 0.6.
            var minutes = Math.Max(observed, 60) / 60;
            var manager = _manager();
            var names = manager?.RegisteredCameras
                .ToDictionary(c => c.DeviceId, c => c.AssignedName) ?? [];

            var cameras = new List<ConnectionCameraRow>();
            var series = new List<ConnectionSeries>();
            var allMedians = new List<double>();
            double? worst = null;
            foreach (var (id, samples) in _roundTrips)
            {
                var values = samples.Select(s => s.RoundTrip).Order().ToList();
                // A camera whose samples were all trimmed away gets no row and no series.
                if (values.Count == 0) continue;
                // Index Count/2 picks the upper middle value for an even count, so four samples
                // give the third smallest.
                allMedians.Add(values[values.Count / 2]);
                // Worst is the largest single sample across all cameras, not a median.
                worst = Math.Max(worst ?? 0, values[^1]);

                var camera = _manager()?.RegisteredCameras.FirstOrDefault(c => c.DeviceId == id);
                cameras.Add(new ConnectionCameraRow(
                    id, names.GetValueOrDefault(id, "Camera"),
                    Offline: camera is { IsConnected: false },
                    Stalled: camera?.SignalStalled == true,
                    AnyDropOrStall: recent.Any(e => e.Device == id && e is { Kind: Kind.Lost or Kind.Stalled }),
                    Best: values[0], Slowest: values[^1], Median: values[values.Count / 2], Jitter: null,
                    Reconnects: recent.Count(e => e.Device == id && e.Kind == Kind.Reconnect),
                    Stalls: recent.Count(e => e.Device == id && e.Kind == Kind.Stalled),
                    Drops: recent.Count(e => e.Device == id && e.Kind == Kind.Lost),
                    Battery: camera?.BatteryPercentage,
                    Fps: camera?.CurrentFps(now)));

                series.Add(new ConnectionSeries(
                    names.GetValueOrDefault(id, "Camera"),
                    // Seconds to milliseconds for the chart.
                    [.. samples.Select(s => (s.Sampled, s.RoundTrip * 1000))]));
            }

            var inputs = new ConnectionQualityInputs
            {
                DropsPerMinute = drops.Count / minutes,
                StallsPerMinute = stalls.Count / minutes,
                MedianRoundTrip = allMedians.Count == 0 ? null : allMedians.Order().ElementAt(allMedians.Count / 2),
                SlowestRoundTrip = worst,
                // One probe proves nothing; withhold judgement until there
                // are enough of them.
                RouterLoss = _probes.Count < 20 ? null : (double)_probes.Count(p => !p) / _probes.Count,
                RouterLatency = _probeLatency.Count == 0 ? null : _probeLatency.Order().ElementAt(_probeLatency.Count / 2),
                LostFloorSeconds = _lostFloorSeconds(),
                ProgramPreviewEnabled = _programPreview(),
                AffectedCameras = cameras.Where(r => r.AnyDropOrStall)
                    .Select(r => new ConnectionAffectedCamera(r.Id, r.Name)).ToList(),
            };

            return new ConnectionSnapshot
            {
                Inputs = inputs,
                DropCount = drops.Count,
                StallCount = stalls.Count,
                WindowSeconds = window,
                SampleSeconds = Math.Max(0.25, _sampleSeconds()),
                RouterAddress = DefaultGateway()?.ToString(),
                RouterMeasured = _probes.Count > 0,
                RouterAvailable = DefaultGateway() != null,
                Cameras = cameras,
                RoundTrips = series,
                DropTimes = [.. drops.Select(e => e.At)],
                StallTimes = [.. stalls.Select(e => e.At)],
                Now = now,
                ObservedSeconds = observed,
            };
        }
    }

    public void Dispose()
    {
        // Dispose stops the loop but leaves the viewer count as it is, so a later SetVisible(true)
        // with viewers still counted will not restart sampling.
        lock (_gate) { _sampling?.Cancel(); _sampling = null; }
    }
}
