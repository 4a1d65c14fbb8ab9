using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Companion.Security;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Owns the registered iPhone cameras, registration handshake, blocking system and video
/// pipeline.
///
/// <para>Shared state is guarded by one lock (<c>_gate</c>).</para>
/// </summary>
public sealed partial class CompanionCameraManager : ICompanionLinkHandler, ICompanionDeviceDirectory, ICompanionModesHost, IDisposable
{
    private readonly ICompanionSettings _settings;
    /// <summary>
    /// Every registry below is read and written under this one lock. Monitor locks are reentrant,
    /// and the code depends on that: RemoveCamera calls HandleCameraDisconnected, and SignalStalled
    /// calls CameraForConnection, each taking _gate again on the same thread.
    /// </summary>
    private readonly object _gate = new();
    private ICompanionLinks? _links;
    private CompanionLiveness? _liveness;
    private CompanionModesManager? _modes;

    /// <summary>
    /// Throws until Attach has run. Registration, trust queries and message handling all go through
    /// it, so Attach must happen before any link traffic is delivered.
    /// </summary>
    public CompanionModesManager Modes => _modes ?? throw new InvalidOperationException("Attach() has not been called");

    /// <summary>
    /// The Master Mode control host. The Director wires it once both sides exist (the manager
    /// is constructed first).
    /// </summary>
    public ICompanionMasterHost? Master { get; set; }
    private readonly ICompanionReadyStore _readyStore;
    private readonly CompanionKeyStore _keys;
    private readonly TimeProvider _time;
    private bool _presenceReported;
    private ICompanionModuleGate? _moduleGate;
    private ITimer? _clockTimer;

    // ── State (all under _gate) ─────────────────────────────────────────────

    private readonly Dictionary<Guid, CompanionCameraState> _cameras = new();
    /// <summary>
    /// HandleRegistration reuses an existing entry for a device rather than adding a second, so
    /// that path keeps at most one pending request per device.
    /// </summary>
    private readonly List<PendingRegistration> _pending = new();
    /// <summary>
    /// Entries expire BlockSeconds after BlockedAt. They are purged lazily, when BlockedRequests is
    /// read or when a registration arrives, not by a timer.
    /// </summary>
    private readonly List<BlockedRequest> _blocked = new();
    /// <summary>
    /// At most one ready-resend timer per camera. StartReadyRetry disposes the previous timer
    /// before storing a new one.
    /// </summary>
    private readonly Dictionary<Guid, ITimer> _readyTimers = new();

    /// <summary>
    /// A plain Dictionary handed out publicly. HandleRegistration writes to it while holding _gate.
    /// </summary>
    public Dictionary<Guid, LensLabel> LensLabels { get; } = new();

    public CompanionCameraManager(
        ICompanionSettings settings, CompanionKeyStore keys,
        ICompanionReadyStore? readyStore = null, TimeProvider? time = null, Action<string>? log = null)
    {
        _settings = settings;
        _keys = keys;
        _readyStore = readyStore ?? new InMemoryCompanionReadyStore();
        // Every timer and clock reading goes through this provider, so a substitute provider
        // drives ready retries, the watchdog, previews and clock pings.
        _time = time ?? TimeProvider.System;
        Log = log;
        // These options are only the starting values. StartClockSync copies the settings in again
        // and floors SampleWindow and BestSampleCount at 1.
        ClockSync = new CompanionClockSync(() => MonotonicClock.Seconds(_time), new ClockSyncOptions
        {
            PingIntervalSeconds = settings.ClockPingIntervalSeconds,
            SampleWindow = settings.ClockSampleWindow,
            BestSampleCount = settings.ClockBestSampleCount,
            PingTimeoutSeconds = settings.ClockPingTimeoutSeconds,
        });
        // Pings are raised from the clock timer thread. SendClockPing holds _gate only for the
        // camera lookup and sends outside it.
        ClockSync.PingDue += SendClockPing;
    }

    public Action<string>? Log { get; set; }
    /// <summary>
    /// Preview runs by default. The setter recomputes the activity plan, so turning it off stops
    /// the preview timer straight away.
    /// </summary>
    private bool _programPreviewEnabled = true;
    /// <summary>Keep-alive and clock-sync timing for the iPhone link.</summary>
    public CompanionClockSync ClockSync { get; }
    /// <summary>Monotonic seconds now.</summary>
    public double Now => MonotonicClock.Seconds(_time);

    /// <summary>Wire the transport and the memory-based liveness system after construction.</summary>
    public void Attach(ICompanionLinks links, CompanionLiveness liveness, CompanionModesManager modes)
    {
        // Assigned without _gate, so this is expected to run once, before the manager receives
        // traffic.
        _links = links;
        _liveness = liveness;
        _modes = modes;
    }

    public CompanionLiveness? Liveness => _liveness;

    // ── Tray / UI surface ───────────────────────────────────────────────────

    /// <summary>
    /// The assigned name for a device, falling back to the manager's default when the
    /// Director supplies none.
    /// </summary>
    public Func<Guid, string, (string Name, int DefaultGroup)>? IdentityProvider { get; set; }

    /// <summary>Group assignment for a newly registered camera (director-owned source settings).</summary>
    public Action<Guid, string, string>? AssignGroup { get; set; }

    /// <summary>The live capture policy for a camera, from the director's editable policies.</summary>
    public Func<Guid, CompanionCapturePolicy>? CapturePolicyProvider { get; set; }

    /// <summary>The source's Always-available flag, from the director's source settings.</summary>
    public Func<Guid, bool>? AlwaysAvailableProvider { get; set; }

    /// <summary>Where completed offline clips land for the main window to pick up.</summary>
    public Func<string>? IncomingClipsDirectory { get; set; }

    /// <summary>The frame clock used to name clip timecodes.</summary>
    public Func<int>? ClipFrameRate { get; set; }

    /// <summary>The host-clock time current programme timecode counts from.</summary>
    public Func<double?>? ProgrammeStartTime { get; set; }

    /// <summary>Is this phone the registered companion of that lens?</summary>
    public Func<Guid, Guid, bool>? IsCompanionChild { get; set; }

    /// <summary>The phone this lens registered under, when it did so earlier.</summary>
    public Func<Guid, Guid?>? CompanionParent { get; set; }

    /// <summary>The companions this phone has offered and still holds.</summary>
    public Func<Guid, IReadOnlyList<Guid>>? CompanionChildren { get; set; }

    /// <summary>File a lens away under its phone.</summary>
    public Action<Guid, Guid>? LinkCompanionFamily { get; set; }

    /// <summary>
    /// Tell the operator a Companion link changed while their attention is elsewhere. A no-op
    /// when the director has not wired it.
    /// </summary>
    public Action<string, string, string>? AlertOperatorHook { get; set; }

    /// <summary>
    /// Whether a registered device's source is in the automatic pool (not sleeping). Wired by
    /// the director.
    /// </summary>
    public Func<Guid, bool>? IsDeviceInAutoPool { get; set; }

    // ── Events ──────────────────────────────────────────────────────────────

    public event Action<PendingRegistration>? RegistrationReceived;
    public event Action<CompanionCameraState>? CameraRegistered;
    public event Action<CompanionCameraState>? CameraDisconnected;

    /// <summary>The phone paused/resumed capture and the state flipped - coarse UI.</summary>
    public event Action<CompanionCameraState>? CaptureInterruptionChanged;
    /// <summary>A camera's video went silent (stalled) or came back - coarse UI state.</summary>
    public event Action<CompanionCameraState>? SignalStallChanged;
    /// <summary>A camera acknowledged/refused a capture-policy push - coarse state.</summary>
    public event Action<CompanionCameraState>? CapturePolicyAcknowledged;
    /// <summary>A phone changed its zoom range.</summary>
    public event Action<CompanionCameraState>? ZoomStateChanged;
    /// <summary>A lens flipped between current and late. The director's host bridge
    /// re-pushes the source list when <see cref="CompanionCameraState.IsRunningLate"/> changes.</summary>
    public event Action<CompanionCameraState>? LateFramesChanged;
    /// <summary>The phone's shoot signal flipped. The Director's host bridge re-pushes the
    /// source list on it.</summary>
    public event Action<Guid, bool>? ShootingStateChanged;
    public event Action<byte[], string, Guid>? PhotoReceived;
    public event Action<byte[], IReadOnlyDictionary<string, string>, Guid>? HeadshotReceived;
    public event Action<byte[], string, double, DateTime, Guid, CompanionOfflineClipTiming>? OfflineVideoReceived;
    /// <summary>
    /// The same offline clip, delivered the way the file reached disk: as a path rather than as
    /// bytes. Returns whether the director accepted the file, which is what the phone is told.
    /// </summary>
    public Func<string, string, double, DateTime, Guid, CompanionOfflineClipTiming, string, bool>? OfflineVideoFileReceived { get; set; }

    /// <summary>
    /// A slow-motion render arriving as raw bytes. Returns whether the director took it.
    /// </summary>
    public Func<byte[], Guid, bool>? SlowMotionClipReceived { get; set; }

    /// <summary>A slow-motion render arriving as a completed file. Returns whether the director
    /// took it.</summary>
    public Func<string, Guid, bool>? SlowMotionClipFileReceived { get; set; }
    public event Action<Guid>? AudioSourceAdded;
    public event Action<Guid>? AudioSourceRemoved;
    public event Action<byte[], Guid>? AudioReceived;
    public event Action<Guid>? WalkieStarted;
    public event Action<Guid>? WalkieStopped;
    public event Action<byte[], Guid>? WalkieAudioReceived;
    /// <summary>A phone moved its prompter position.</summary>
    public event Action<Guid, IReadOnlyDictionary<string, string>>? PrompterSeekRequested;
    // ── Sports mode ───────────────────────────────────────────────

    /// <summary>One sports payload type arrived from an approved phone - the director feeds it
    /// to its sports controller.</summary>
    public event Action<NetworkMessage, CompanionCameraState>? SportsMessage;

    /// <summary>The activity plan was recomputed (watchdog, program preview, prompter presence).</summary>
    public event Action<CompanionActivityPlan>? ActivityPlanChanged;

    /// <summary>A registered phone's motion sensor crossed its sensitivity.</summary>
    public event Action<Guid, double>? MotionAlert;

    /// <summary>Every camera has been removed.</summary>
    public event Action? AllCamerasRemoved;

    // ── Public query surface ────────────────────────────────────────────────

    public IReadOnlyCollection<CompanionDeviceInfo> Devices
    {
        // Returns a snapshot list built under the lock, so callers can enumerate it while cameras
        // come and go.
        get { lock (_gate) return _cameras.Values.Select(Info).ToList(); }
    }

    private static CompanionDeviceInfo Info(CompanionCameraState c) =>
        new(c.DeviceId, c.AssignedName, c.StableSourceId, c.GroupLetter, c.CameraNumber,
            c.IsConnected, c.IsConnected && c.Status == CompanionCameraStatus.Active,
            c.DeviceName, c.DeviceModel);

    public CompanionDeviceInfo? Get(Guid deviceId)
    {
        lock (_gate) return _cameras.TryGetValue(deviceId, out var c) ? Info(c) : null;
    }

    public IReadOnlyList<CompanionCameraState> RegisteredCameras
    {
        // The list is a copy, but the state objects are the live ones that the manager keeps
        // mutating under _gate.
        get { lock (_gate) return _cameras.Values.ToList(); }
    }

    public CompanionCameraState? Camera(Guid deviceId)
    {
        lock (_gate) return _cameras.GetValueOrDefault(deviceId);
    }

    public CompanionCameraState? CameraForConnection(Guid linkId)
    {
        // Linear search. If two states ever shared a link id, the first match wins.
        lock (_gate) return _cameras.Values.FirstOrDefault(c => c.ConnectionId == linkId);
    }

    public IReadOnlyList<PendingRegistration> PendingRegistrations
    {
        get { lock (_gate) return _pending.ToList(); }
    }

    public IReadOnlyList<BlockedRequest> BlockedRequests
    {
        get
        {
            lock (_gate)
            {
                // Purge first so expired blocks never appear in the list.
                PurgeBlocked();
                return _blocked.ToList();
            }
        }
    }

    public IReadOnlyList<CompanionCameraState> ShootingCameras
    {
        // A camera counts as shooting only when it is also healthy, not merely when it reported a
        // shoot start.
        get { lock (_gate) return _cameras.Values.Where(c => c.IsShooting && c.IsHealthy).ToList(); }
    }

    public IReadOnlyList<CompanionCameraState> HealthyCameras
    {
        get { lock (_gate) return _cameras.Values.Where(c => c.IsHealthy).ToList(); }
    }

    /// <summary>
    /// Stable source ids of every registered phone that is connected and active.
    /// </summary>
    public IReadOnlyList<Guid> CameraSourceIds
    {
        get
        {
            lock (_gate)
                return _cameras.Values.Where(c => c.IsConnected && c.Status == CompanionCameraStatus.Active)
                    .Select(c => c.StableSourceId).ToList();
        }
    }

    /// <summary>
    /// A device the studio can reach again without asking again - something was granted before.
    /// </summary>
    public bool IsDeviceTrusted(Guid deviceId) => Modes.StoredModes(deviceId).Count > 0;

    /// <summary>
    /// Drop a device's stored modes.
    /// </summary>
    public void RemoveTrustedDevice(Guid deviceId) => Modes.ForgetDevice(deviceId);

    // ── Companion clock sync (source-of-truth for cross-device timing) ──────

    /// <summary>The latest host-vs-device clock estimate for a registered phone.</summary>
    public CompanionClockEstimate? ClockEstimate(Guid deviceId) => ClockSync.Estimate(deviceId);

    /// <summary>Slowest recent host-vs-device round-trip for a registered phone.</summary>
    public double? SlowestRecentRoundTrip(Guid deviceId) => ClockSync.SlowestRecentRoundTrip(deviceId);

    // ── One offer ──────────────────────────────────────────────────

    /// <summary>
    /// The current offered set for the Settings dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> ModeOfferPayload(Guid? deviceId) => Modes.ModeOfferPayload(deviceId);

    /// <summary>The modes a still-pending registration from this device asked for.</summary>
    public IReadOnlyCollection<CompanionMode> PendingRegistrationModes(Guid deviceId)
    {
        lock (_gate)
            return _pending.Where(p => p.DeviceId == deviceId).SelectMany(p => p.RequestedModes).ToHashSet();
    }

    /// <summary>
    /// Switch a registered phone between monitor-only and camera. This drops the
    /// held/cached frame, which belonged to the other mode.
    /// </summary>
    public void ApplyMonitorOnly(Guid deviceId, bool monitorOnly)
    {
        lock (_gate)
        {
            if (!_cameras.TryGetValue(deviceId, out var c)) return;
            c.IsMonitorOnly = monitorOnly;
            _liveness?.SetMonitorOnly(monitorOnly, deviceId);
            // The stored flag and the memory agree the moment the switch lands - mode out
            // means the video the lens was using must not survive underneath it.
            SyncVideoAdmission(c);
            // Only a switch into monitor-only drops the held frame. Switching back keeps any held
            // frame until the next delivered frame replaces it.
            if (monitorOnly) { c.LatestFrame = null; c.LastFrameTime = null; }
        }
    }

    /// <summary>Forget the device's bind key (the admin "Forget phone" control).</summary>
    public void DeleteDeviceKey(Guid deviceId) => _keys.DeleteKey(deviceId);

    /// <summary>
    /// Operator attention to the Companion surface, through the director's alert hook.
    /// </summary>
    public void AlertOperator(string key, string title, string body) =>
        AlertOperatorHook?.Invoke(key, title, body);

    // ── Activity plan ───────────────────────────────────────────────────────

    public bool IsProgramPreviewEnabled
    {
        get => _programPreviewEnabled;
        set
        {
            _programPreviewEnabled = value;
            RefreshActivity();
        }
    }

    /// <summary>
    /// Recompute what runs for the current roster: the stall watchdog, the program preview
    /// timer and the prompter presence.
    /// </summary>
    public void RefreshActivity()
    {
        CompanionActivityPlan plan;
        lock (_gate)
        {
            // The plan depends only on the number of connected cameras and the preview flag.
            plan = CompanionActivityPlan.For(_cameras.Values.Count(c => c.IsConnected), _programPreviewEnabled);
            if (plan.VideoStallWatchdog) StartWatchdog();
            else StopWatchdog();

            if (plan.ProgramPreview)
            {
                // A timer that is already running is re-evaluated rather than restarted, so phones
                // that are already receiving previews keep their cadence.
                if (_previewTimer == null) StartProgramPreview();
                else ReevaluateProgramPreviewTimer();
            }
            else StopProgramPreview();

            // Only the prompter presence is tracked for change, but ActivityPlanChanged fires on
            // every refresh. On this branch it is raised while _gate is still held, on the other
            // after the lock is released.
            if (plan.Prompter == _presenceReported)
            {
                ActivityPlanChanged?.Invoke(plan);
                return;
            }
            _presenceReported = plan.Prompter;
        }
        ActivityPlanChanged?.Invoke(plan);
    }

    /// <summary>Track clock sync for every connected camera.</summary>
    public void RefreshClockSyncMembership()
    {
        lock (_gate)
            ClockSync.SetTracked(_cameras.Values.Where(c => c.IsConnected).Select(c => c.DeviceId));
    }

    /// <summary>Start the clock-ping timer with the current settings.</summary>
    public void StartClockSync()
    {
        StopClockSync();
        // Clock sync disabled or a non-positive interval leaves the timer stopped, since
        // StopClockSync has already run.
        if (!_settings.ClockSyncEnabled || _settings.ClockPingIntervalSeconds <= 0) return;
        ClockSync.Options.PingIntervalSeconds = _settings.ClockPingIntervalSeconds;
        // Floored at 1 so the estimator always has at least one sample to keep and to choose from.
        ClockSync.Options.SampleWindow = Math.Max(1, _settings.ClockSampleWindow);
        ClockSync.Options.BestSampleCount = Math.Max(1, _settings.ClockBestSampleCount);
        ClockSync.Options.PingTimeoutSeconds = _settings.ClockPingTimeoutSeconds;
        RefreshClockSyncMembership();
        var interval = TimeSpan.FromSeconds(_settings.ClockPingIntervalSeconds);
        // The callback does not take _gate. FireDuePings raises PingDue, which takes the lock only
        // to look up the camera.
        _clockTimer = _time.CreateTimer(_ => ClockSync.FireDuePings(), null, interval, interval);
    }

    public void StopClockSync()
    {
        _clockTimer?.Dispose();
        _clockTimer = null;
    }

    public void Dispose()
    {
        StopClockSync();
        // Dispose stops timers but leaves cameras registered and links open. Clock sync is stopped
        // outside the lock, as StopClockSync does not use it.
        lock (_gate)
        {
            StopWatchdog();
            StopProgramPreview();
            foreach (var t in _readyTimers.Values) t.Dispose();
            _readyTimers.Clear();
        }
    }
}
