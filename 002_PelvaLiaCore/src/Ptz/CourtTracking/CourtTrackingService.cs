using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Ptz.CourtTracking;

/// <summary>
/// Owns the <see cref="CourtTrackingSession"/> for each auto-tracked camera. The host supplies
/// the camera's frames, actuator and zoom lookups. The service runs each session's loop and
/// detection beat, and fans session status out through <see cref="StatusChanged"/>.
/// </summary>
public sealed class CourtTrackingService
{
    private ICourtTrackingHost _host;
    private Func<ICourtDetector> _detectorFactory;
    private Func<CourtTrackingSettings> _settings;
    private IPtzSettings _ptzSettings;
    private IPtzClock _clock;

    private readonly Dictionary<Guid, Entry> _entries = new();
    private readonly object _gate = new();
    private ICourtDetector? _detector;

    public CourtTrackingService(
        ICourtTrackingHost host,
        Func<ICourtDetector> detectorFactory,
        Func<CourtTrackingSettings> settings,
        IPtzSettings ptzSettings,
        IPtzClock clock)
    { _host = host; _detectorFactory = detectorFactory; _settings = settings; _ptzSettings = ptzSettings; _clock = clock; }

    /// <summary>Raised when a camera's session status changes; null once tracking stops.</summary>
    public event Action<Guid, CourtTrackingStatus?>? StatusChanged;

    public bool IsTracking(Guid id) { lock (_gate) return _entries.ContainsKey(id); }
    public IReadOnlyList<Guid> TrackingIds { get { lock (_gate) return _entries.Keys.ToArray(); } }

    public CourtTrackingStatus? Status(Guid id)
    { lock (_gate) return _entries.TryGetValue(id, out var e) ? e.Session.Status : null; }

    /// <summary>
    /// Start automatic court tracking on this camera. Returns an error string on failure, or
    /// <c>null</c> when tracking begins. Tracking disables the camera's own AI tracking and runs
    /// the session and its detection beat.
    /// </summary>
    public string? Start(Guid id)
    {
        // A camera that is already tracked makes Start a no-op that reports success, so repeat
        // calls are harmless.
        lock (_gate) if (_entries.ContainsKey(id)) return null;
        if (!_host.HasPtzControls(id)) return "This camera has no PTZ control.";
        // One detector is shared by every session. If the factory yields null, the next Start
        // calls it again.
        _detector ??= _detectorFactory();
        if (_detector == null) return "The court detector could not be loaded.";

        var obsbot = _host.Obsbot(id);
        obsbot?.SetAiTracking(false);   // the court decides, not the camera's face lock

        var session = new CourtTrackingSession(
            _settings, _ptzSettings, _clock, _detector,
            _host.Actuator(id), _host.ZoomInfo(id),
            () => _host.Frame(id),
            _host.FallbackFrameInterval,
            null, null);
        // This is wired before the loops start, so no status raised by the session is missed.
        session.StatusChanged += st => StatusChanged?.Invoke(id, st);

        var cts = new CancellationTokenSource();
        // The entry is registered before the loops run, so a Stop from this point on can find the
        // token and cancel both.
        lock (_gate)
        {
            if (_entries.ContainsKey(id)) { cts.Dispose(); return null; }
            _entries[id] = new Entry(id, session, cts, obsbot);
        }
        // Listeners get the starting status before the first tick.
        StatusChanged?.Invoke(id, session.Status);
        // Both loops share one token; neither task is awaited.
        _ = Task.Run(() => session.RunAsync(cts.Token));
        _ = Task.Run(() => session.BeatAsync(cts.Token));
        return null;
    }

    public void Stop(Guid id)
    {
        Entry? entry;
        // Removal under the lock lets only one Stop act on an entry; the rest of the teardown runs
        // outside the lock.
        lock (_gate) { if (!_entries.Remove(id, out entry)) return; }
        entry.Cts.Cancel();
        entry.Session.Halt();    // a move can be mid-flight with no further ticks to end it
        // The setting is read at stop time, so its current value applies.
        if (_settings().ReenableCameraAIOnStop) entry.Obsbot?.SetAiTracking(true);
        StatusChanged?.Invoke(id, null);
    }

    public void StopAll()
    {
        // TrackingIds is a copied array, so Stop may remove entries during this loop.
        foreach (var id in TrackingIds) Stop(id);
    }

    /// <summary>The user grabbed the camera — passed on to its session.</summary>
    public void NoteManualMove(Guid id)
    {
        // An id that is not tracked is ignored.
        lock (_gate) { if (_entries.TryGetValue(id, out var e)) e.Session.NoteManualMove(); }
    }

    private sealed record Entry(Guid Id, CourtTrackingSession Session, CancellationTokenSource Cts, IObsbotTrackingControl? Obsbot);
}
