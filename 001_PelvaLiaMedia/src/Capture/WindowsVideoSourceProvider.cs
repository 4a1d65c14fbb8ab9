using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Devices.Enumeration;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Platform;
using PelvaLia.Core.State;
using PelvaLia.Media.Ndi;

namespace PelvaLia.Media.Capture;

/// <summary>
/// The production <see cref="IVideoSourceProvider"/>: wraps every platform capture/receive source.
///
/// Discovery runs a HEARTBEAT, not an edge stream — the live lists are state a caller can read at
/// any time.
///
/// <see cref="NdiSourceTracker"/> debounces removal: an active source missing from one discovery
/// pass is NOT immediately forgotten. Persistent absence — the grace window elapsing with no recent
/// frame — is the only thing that removes a source.
///
/// Local cameras get a hot-plug watcher that re-enumerates when devices arrive or leave.
///
/// Thread safety: one lock guards the source lists and discovery caches.
/// </summary>
public sealed class WindowsVideoSourceProvider : IVideoSourceProvider, IDisposable, ISourceRefresh, INdiTallySink, INetworkCameraHost
{
    private readonly NdiTimings _timings;
    private readonly ILog _log;
    private readonly NdiFinder _finder;
    private readonly NdiSourceTracker _tracker;
    private readonly double _fpsTickSeconds;

    private Timer? _sweepTimer;
    private Timer? _fpsTimer;
    private Timer? _rearmTimer;

    private readonly Dictionary<string, NdiReceiver> _receivers = new();
    /// <summary>Every source this provider can hand out, by id (receivers and capture sessions).</summary>
    private readonly Dictionary<Guid, IVideoSource> _active = new();
    private readonly object _gate = new();

    private DeviceWatcher? _watcher;
    private List<MfCameraInfo> _cameraInfos = new();
    private Dictionary<Guid, DiscoveredLocalCamera> _lastCameras = new();
    private bool _camerasEnumerated;

    private List<DisplayMonitor> _monitors = new();
    private IReadOnlyList<DiscoveredNdiSource> _ndi = Array.Empty<DiscoveredNdiSource>();
    private IReadOnlyList<DiscoveredLocalCamera> _local = Array.Empty<DiscoveredLocalCamera>();
    private IReadOnlyList<DiscoveredDisplay> _displays = Array.Empty<DiscoveredDisplay>();

    private List<NetworkCameraEntry> _networkCameras = new();
    private Func<double> _networkReconnect = () => 2.0;
    private Func<double> _networkTimeout = () => 10.0;

    public WindowsVideoSourceProvider(NdiTimings? timings = null,
                                      double fpsTickSeconds = 1.0,
                                      ILog? log = null)
    {
        _timings = timings ?? new NdiTimings();
        _log = log ?? NullLog.Instance;
        _fpsTickSeconds = fpsTickSeconds;
        _finder = new NdiFinder(_timings);
        // The tracker asks this provider whether an absent source still decodes frames before it
        // removes the source.
        _tracker = new NdiSourceTracker(_timings, HasRecentFrame);
        _finder.SourcesChanged += OnFinder;
    }

    public IReadOnlyList<DiscoveredNdiSource> NdiSources => _ndi;
    public IReadOnlyList<DiscoveredLocalCamera> LocalCameras => _local;
    public IReadOnlyList<DiscoveredDisplay> Displays => _displays;
    public bool NdiRuntimeInstalled => NdiRuntime.IsInstalled;
    public event Action<VideoSourceChange>? SourcesChanged;
    public event Action<string>? DeviceDisconnected;
    public event Action<string>? DeviceReconnected;
    public event Action<IVideoSource>? SourceStarted;
    public event Action<IVideoSource>? SourceStopped;

    /// <inheritdoc />
    public IReadOnlyCollection<string> OwnOutputNames
    {
        // This is set-only. The names go to the tracker, and reading them back is not supported.
        set => _tracker.ExtraOwnNames = value;
    }

    /// <summary>
    /// The receiver receiving this NDI source, for connection-panel enrichment (the
    /// receiver-local facts a discovery entry cannot carry). Null when nothing is received under
    /// that name this session.
    /// </summary>
    public NdiReceiver? GetNdiReceiver(string name)
    {
        lock (_gate)
            return _receivers.GetValueOrDefault(name);
    }

    /// <summary>Feed Program/Preview membership to every receiver.</summary>
    public void SetTally(IReadOnlySet<string> program, IReadOnlySet<string> preview)
    {
        List<(string Name, NdiReceiver Receiver)> snapshot;
        // This snapshots under the lock and calls receivers outside it, so receiver work never
        // holds _gate.
        lock (_gate)
            snapshot = _receivers.Select(kv => (kv.Key, kv.Value)).ToList();

        foreach (var (name, receiver) in snapshot)
        {
            var onProgram = program.Contains(name);
            // Program wins. A name in both sets gets the program tally only, and preview is set
            // only for names not on program.
            receiver.SetTally(onProgram, !onProgram && preview.Contains(name));
        }
    }

    public void StartNdiDiscovery()
    {
        if (!_finder.Start())
            return;

        // ??= keeps repeated starts from stacking timers. Timers are created only when the finder
        // actually starts.
        _sweepTimer ??= new Timer(_ => Sweep(), null,
            TimeSpan.FromSeconds(_timings.HealthSweepSeconds),
            TimeSpan.FromSeconds(_timings.HealthSweepSeconds));
        _fpsTimer ??= new Timer(_ => TickFps(), null,
            TimeSpan.FromSeconds(_fpsTickSeconds), TimeSpan.FromSeconds(_fpsTickSeconds));
    }

    public void StopNdiDiscovery()
    {
        _finder.Stop();
        _sweepTimer?.Dispose();
        _sweepTimer = null;
        _fpsTimer?.Dispose();
        _fpsTimer = null;
        _rearmTimer?.Dispose();
        _rearmTimer = null;
    }

    /// <summary>
    /// The tracker's answer to "could this absent source plausibly be alive?" — its receiver has
    /// decoded a frame recently.
    /// </summary>
    private bool HasRecentFrame(string name)
    {
        NdiReceiver? receiver;
        lock (_gate)
            receiver = _receivers.GetValueOrDefault(name);
        // A name with no receiver yields false, so a source that is not being received is never
        // held alive by the grace window.
        return receiver?.HasRecentFrame(HostClock.Now) == true;
    }

    /// <summary>
    /// Debounced arrival AND within-pass reconciliation (runs on the finder's callback thread).
    /// The tracker weighs an active receiver against reported absence, and the scheduled reconcile
    /// at its deadline acts once the grace window passes with no frame — the single removal path.
    /// </summary>
    private void OnFinder(IReadOnlyList<DiscoveredNdiSource> reported)=> Reconcile(reported);

    private void Reconcile(IReadOnlyList<DiscoveredNdiSource> reported)
    {
        IReadOnlyList<string> absentToStop;
        double? nextReconcileAt;
        lock (_gate)
        {
            (absentToStop, nextReconcileAt) = _tracker.Update(reported, HostClock.Now);

            foreach (var name in absentToStop)
            {
                _log.Warn("NDI", $"'{name}' missing from discovery for {_timings.SourceRemovalGraceSeconds:F0} s with no recent frame; stopping its receiver");
                StopNdiReceiverLocked(name);
            }

            // Re-arm a rediscovered entry: a source that came back at a new address points at a dead
            // stream until its receiver learns the new endpoint.
            foreach (var source in reported)
                _receivers.GetValueOrDefault(source.Name)?.SourceRediscovered(source.UrlAddress);

            _ndi = _tracker.Discovered.ToList();
        }

        // Only one reconcile deadline is pending at a time. Each pass drops the previous timer and
        // arms the tracker's newest deadline, or none.
        _rearmTimer?.Dispose();
        _rearmTimer = null;
        if (nextReconcileAt is { } due)
            _rearmTimer = new Timer(_ => Reconcile(_finder.Current), null,
                TimeSpan.FromSeconds(Math.Max(0.1, due - HostClock.Now)), System.Threading.Timeout.InfiniteTimeSpan);

        // This fires after every pass, including the timer-driven ones, whether or not the list
        // changed.
        SourcesChanged?.Invoke(VideoSourceChange.NdiSources);
    }

    /// <summary>The per-source receiver, started on demand.</summary>
    public IVideoSource? StartNdiReceiver(string ndiName, string? urlAddress, bool lowBandwidth)
    {
        NdiReceiver receiver;
        var created = false;
        lock (_gate)
        {
            // An existing receiver is reused as is. The urlAddress and lowBandwidth arguments then
            // have no effect, but Start is still called again on it.
            if (!_receivers.TryGetValue(ndiName, out var existing))
            {
                // An unknown source is created from the caller's saved (name, address), else from
                // the discovered address.
                urlAddress ??= _ndi.FirstOrDefault(s => s.Name == ndiName)?.UrlAddress;
                existing = new NdiReceiver(ndiName, urlAddress, lowBandwidth, _timings, _log);
                _receivers[ndiName] = existing;
                _active[existing.Id] = existing;
                created = true;
            }
            receiver = existing;
        }
        if (created)
            SourceStarted?.Invoke(receiver);

        receiver.Start();
        return receiver;
    }

    public void RestartNdiReceiver(string ndiName, bool lowBandwidth)
    {
        NdiReceiver? receiver;
        lock (_gate)
            receiver = _receivers.GetValueOrDefault(ndiName);
        receiver?.Restart(lowBandwidth);
    }

    public void StopNdiReceiver(string ndiName)
    {
        lock (_gate)
            StopNdiReceiverLocked(ndiName);
    }

    /// <summary>
    /// The caller must hold _gate. SourceStopped therefore fires inside the lock, and the receiver
    /// is removed from both maps before it is disposed.
    /// </summary>
    private void StopNdiReceiverLocked(string name)
    {
        if (!_receivers.Remove(name, out var receiver))
            return;

        // Invariant: every receiver in _receivers is also in _active under its Id. Both maps
        // change together here and in Stop.
        _active.Remove(receiver.Id);
        SourceStopped?.Invoke(receiver);
        receiver.Dispose();
    }

    /// <summary>The self-heal sweep over every receiver.</summary>
    private void Sweep()
    {
        List<NdiReceiver> snapshot;
        lock (_gate)
            snapshot = _receivers.Values.ToList();

        var now = HostClock.Now;
        foreach (var receiver in snapshot)
            receiver.Sweep(now);
    }

    /// <summary>
    /// The fps reporter tick (see <see cref="NdiReceiver.TickFps"/>).
    /// </summary>
    private void TickFps()
    {
        List<NdiReceiver> snapshot;
        lock (_gate)
            snapshot = _receivers.Values.ToList();

        var now = HostClock.Now;
        foreach (var receiver in snapshot)
            receiver.TickFps(now, _fpsTickSeconds);
    }

    // === Local cameras ===

    /// <summary>
    /// Enumerate cameras and start the hot-plug watcher on first call.
    /// </summary>
    public void RefreshLocalCameras()
    {
        // The watcher is created once. Added, Removed and Updated each trigger a full
        // re-enumeration on the watcher's thread.
        if (_watcher is null)
        {
            _watcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
            _watcher.Added += (_, _) => RefreshLocalCameras();
            _watcher.Removed += (_, _) => RefreshLocalCameras();
            _watcher.Updated += (_, _) => RefreshLocalCameras();
            _watcher.Start();
        }

        // Enumeration runs outside the lock. Only the diff and the swap happen under it.
        var infos = MfCameraEnumerator.Enumerate();
        var next = infos.ToDictionary(i => i.Id, i => new DiscoveredLocalCamera(i.Id, i.Name, i.SymbolicLink, i.Type, true));

        List<string> disconnectedNames;
        List<string> reconnectedNames;
        bool firstPass;
        lock (_gate)
        {
            _cameraInfos = infos;
            firstPass = !_camerasEnumerated;
            // The DIFF is taken before the replace: only a REAL disconnect/reconnect transition
            // warns or reconnects.
            disconnectedNames = _lastCameras
                .Where(kv => !next.ContainsKey(kv.Key) && _active.ContainsKey(kv.Key))
                .Select(kv => kv.Value.Name)
                .ToList();
            reconnectedNames = next
                .Where(kv => !_lastCameras.ContainsKey(kv.Key))
                .Select(kv => kv.Value.Name)
                .ToList();
            _camerasEnumerated = true;

            // A camera that left out from under its session must not stay "active" and frozen.
            foreach (var missing in _lastCameras.Keys.Where(k => !next.ContainsKey(k)).ToList())
            {
                // Camera sessions are keyed by the camera id, so a camera missing from this pass
                // removes its session directly.
                if (_active.Remove(missing, out var session))
                {
                    SourceStopped?.Invoke(session);
                    session.Dispose();
                }
            }

            // Only a change in the set of ids counts. A pass that only renames devices rebuilds
            // _local but raises no event.
            var changed = reconnectedNames.Count > 0
                          || _lastCameras.Keys.Any(k => !next.ContainsKey(k));
            _lastCameras = next;
            _local = WithNetworkCameras(next.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase));
            // An unchanged pass returns here, and no event fires.
            if (!firstPass && !changed)
                return;
        }

        // AFTER the lock: handlers may re-enter the provider.
        if (!firstPass)
        {
            foreach (var name in disconnectedNames)
                DeviceDisconnected?.Invoke(name);
            foreach (var name in reconnectedNames)
                DeviceReconnected?.Invoke(name);
        }
        SourcesChanged?.Invoke(VideoSourceChange.LocalCameras);
    }

    /// <summary>A local capture session by id; an id that is not an enumerated camera is tried as
    /// a configured network camera.</summary>
    public IVideoSource? StartLocalCamera(Guid id)
    {
        MfCameraInfo? info;
        lock (_gate)
        {
            if (_active.TryGetValue(id, out var existing))
                return existing;

            info = _cameraInfos.FirstOrDefault(i => i.Id == id);
        }

        // An id that is not an enumerated camera is tried as a configured network camera, which
        // returns null if none matches.
        if (info is null)
            return StartNetworkCamera(id);

        var source = new MfCameraCapture(info);
        lock (_gate)
            _active[id] = source;
        SourceStarted?.Invoke(source);
        source.Start();
        return source;
    }

    // === Network cameras ===

    /// <summary>Fires when a network camera's connection state changes (Reconnecting/TimedOut/...).</summary>
    public event Action<Guid, NetworkCameraStatus>? NetworkCameraStatusChanged;

    /// <summary>
    /// Reconcile the configured network cameras into the source roster and the session list:
    /// entries whose configuration changed are stopped so they reconnect with the new request,
    /// removed entries go away.
    /// </summary>
    public void SetNetworkCameras(IReadOnlyList<NetworkCameraEntry> cameras,
        Func<double> reconnectSeconds, Func<double> timeoutSeconds)
    {
        List<IVideoSource> stopped = new();
        lock (_gate)
        {
            _networkReconnect = reconnectSeconds;
            _networkTimeout = timeoutSeconds;

            // SourceIds must be unique. A duplicate makes ToDictionary throw before any session is
            // touched, but after the two delegates above are replaced.
            var requested = cameras.ToDictionary(c => c.Camera.SourceId);
            // Stop changed sessions — they rebuild from the new entry on next Use/restore.
            foreach (var (id, session) in _active.ToList())
            {
                if (session is NetworkCameraCapture)
                {
                    var current = _networkCameras.FirstOrDefault(e => e.Camera.SourceId == id);
                    // A session is stopped when its id is no longer configured, or when its new
                    // entry != the stored one. This includes a session whose id had no stored
                    // entry.
                    if (!requested.TryGetValue(id, out var entry) || entry != current)
                    {
                        _active.Remove(id);
                        stopped.Add(session);
                    }
                }
            }
            _networkCameras = cameras.ToList();

            // Old network rows are dropped and rebuilt from the new configuration, while
            // enumerated local cameras stay as they were.
            _local = WithNetworkCameras(_local.Where(c => c.Type != LocalCameraType.NetworkCamera));
        }

        // Handlers and Dispose run after the lock is released, because they may re-enter the
        // provider.
        foreach (var session in stopped)
        {
            SourceStopped?.Invoke(session);
            session.Dispose();
        }
        SourcesChanged?.Invoke(VideoSourceChange.LocalCameras);
    }

    /// <summary>
    /// Network cameras follow the name-sorted local cameras, in configured order. This reads
    /// _networkCameras, so callers hold _gate.
    /// </summary>
    private List<DiscoveredLocalCamera> WithNetworkCameras(IEnumerable<DiscoveredLocalCamera> local) =>
        local.Concat(_networkCameras.Select(e =>
                new DiscoveredLocalCamera(e.Camera.SourceId, e.Camera.Name, e.Camera.DeviceId,
                    LocalCameraType.NetworkCamera, true)))
            .ToList();

    /// <summary>A network capture session by id, built from its stored configuration.</summary>
    private IVideoSource? StartNetworkCamera(Guid id)
    {
        NetworkCameraCapture? capture;
        lock (_gate)
        {
            if (_active.TryGetValue(id, out var existing))
                return existing;
            var entry = _networkCameras.FirstOrDefault(e => e.Camera.SourceId == id);
            if (entry is null)
                return null;
            // The delegates are passed, not their values. A capture keeps the pair current at
            // creation, and a later SetNetworkCameras does not reach it.
            capture = new NetworkCameraCapture(entry, _networkReconnect, _networkTimeout, _log);
            _active[id] = capture;
        }
        // This is subscribed before Start so that status changes raised while starting are
        // forwarded.
        capture.NetworkStatusChanged += (sid, status) => NetworkCameraStatusChanged?.Invoke(sid, status);
        SourceStarted?.Invoke(capture);
        capture.Start();
        return capture;
    }

    // === Displays ===

    /// <summary>
    /// Enumerate monitors and publish them.
    /// </summary>
    public void RefreshDisplays()
    {
        var monitors = DisplayEnumerator.Enumerate();
        lock (_gate)
        {
            _monitors = monitors;
            _displays = monitors.Select(m => new DiscoveredDisplay(m.Id, m.Name, m.DeviceKey)).ToList();
        }
        SourcesChanged?.Invoke(VideoSourceChange.Displays);
    }

    /// <summary>A display capture session by id.</summary>
    public IVideoSource? StartDisplay(Guid id)
    {
        DisplayMonitor? monitor;
        DisplayCapture capture;
        lock (_gate)
        {
            if (_active.TryGetValue(id, out var live))
                return live;

            monitor = _monitors.FirstOrDefault(m => m.Id == id);
        }

        if (monitor is null)
            return null;

        capture = new DisplayCapture(monitor, 1.0 / 30);
        lock (_gate)
            _active[id] = capture;
        capture.Start();
        return capture;
    }

    public IVideoSource? GetSource(Guid id)
    {
        lock (_gate)
            return _active.GetValueOrDefault(id);
    }

    public IReadOnlyList<IVideoSource> ActiveSources
    {
        get
        {
            lock (_gate)
                return _active.Values.ToList();
        }
    }

    public void Stop(Guid id)
    {
        IVideoSource? source;
        lock (_gate)
        {
            if (!_active.Remove(id, out source))
                return;

            // This keeps _receivers in step with _active when a receiver is stopped by id.
            if (source is NdiReceiver receiver)
                _receivers.Remove(receiver.Name);
        }

        SourceStopped?.Invoke(source);
        source.Dispose();
    }

    public void Dispose()
    {
        // Discovery timers and the watcher stop first, so no sweep, reconcile or refresh is
        // scheduled during teardown.
        StopNdiDiscovery();
        _watcher?.Stop();

        List<IVideoSource> snapshot;
        lock (_gate)
        {
            // Both maps are cleared under the lock. Handlers and Dispose then run outside it.
            snapshot = _active.Values.ToList();
            _active.Clear();
            _receivers.Clear();
        }

        foreach (var source in snapshot)
        {
            SourceStopped?.Invoke(source);
            source.Dispose();
        }
    }
}
