using System.Collections.Generic;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.ViewModels.Ptz;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// The PTZ engine. Owns the camera list, each camera's command lane, and the movements that
/// run on them.
/// </summary>
public sealed partial class PtzController : IDisposable
{
    private readonly PtzControllerOptions _o;
    private readonly object _gate = new();
    private bool _disposed;
    private readonly Dictionary<Guid, PtzSourceState> _states = [];
    private readonly Dictionary<Guid, bool> _capabilities = [];
    private readonly Dictionary<Guid, TimeSpan> _lastProbeAt = [];
    private readonly Dictionary<Guid, Lane> _lanes = [];
    private readonly Dictionary<Guid, Guid> _lastRecalledPreset = [];
    private readonly Dictionary<Guid, bool> _movedSinceLastPreset = [];
    private readonly Dictionary<Guid, ObsbotZoomReadback> _readbacks = [];
    private readonly Dictionary<Guid, WhiteBalanceHolder> _wbHolders = [];
    private readonly ViscaSequence _sequence = new();

    public IPtzStudioStatus Studio { get; set; } = new QuietStudio();

    public IPtzFrameProvider Frames => _o.Frames;

    /// <summary>The last Advanced Calibration result, when there is one. The Camera Action builder reads it
    /// to say what a calibration will achieve before the operator commits to it.</summary>
    public IReadOnlyList<CalibrationStep> CalibrationSteps { get; internal set; } = [];
    internal void SetCalibrationSteps(IReadOnlyList<CalibrationStep> steps)
    {
        CalibrationSteps = steps;
        CalibrationStepsChanged?.Invoke();
    }
    public event Action? CalibrationStepsChanged;

    private PtzCapabilityProbe? _activeProbe;
    private readonly Dictionary<string, PtzCapabilityProfile> _capabilityProfiles = [];
    private readonly Dictionary<Guid, string> _capabilitySourceNames = [];
    private readonly List<Guid> _pendingProbes = [];

    public PtzLiveLock LiveLock { get; } = new();

    private Guid? _probingSourceId;

    /// <summary>The camera being calibrated now, if any.</summary>
    public Guid? ProbingSourceId { get { lock (_gate) return _probingSourceId; } }

    /// <summary>Whether a calibration is running on any camera.</summary>
    public bool IsProbingCapability { get { lock (_gate) return _probingSourceId is not null; } }

    /// <summary>Cameras marked but not trusted yet. They will probe once they are idle, not immediately.
    /// This is the narrow exception to "no background movement tests".</summary>
    public IReadOnlyList<Guid> PendingCapabilityProbes { get { lock (_gate) return [.._pendingProbes]; } }

    /// <summary>
    /// A copy, so callers can neither change the stored profiles nor see them change under them.
    /// </summary>
    public IReadOnlyDictionary<string, PtzCapabilityProfile> CapabilityProfiles
    { get { lock (_gate) return new Dictionary<string, PtzCapabilityProfile>(_capabilityProfiles); } }

    public event Action? CapabilityProfilesChanged;

    public void LoadCapabilityProfiles(IEnumerable<KeyValuePair<string, PtzCapabilityProfile>> profiles)
    {
        lock (_gate)
        {
            _capabilityProfiles.Clear();
            foreach (var profile in profiles) _capabilityProfiles[profile.Key] = profile.Value;
        }
    }

    public string? CapabilitySourceName(Guid sourceId)
    {
        lock (_gate) return _capabilitySourceNames.GetValueOrDefault(sourceId);
    }

    public void SetCapabilitySourceName(Guid sourceId, string name)
    {
        lock (_gate) _capabilitySourceNames[sourceId] = name;
    }

    /// <summary>The capability for one camera, by its feed name, if that camera has been proven.</summary>
    public PtzCapabilityProfile? Capability(Guid sourceId)
    {
        lock (_gate)
        {
            if (!_capabilitySourceNames.TryGetValue(sourceId, out var sourceName)) return null;
            var key = PtzCapability.Key(sourceName);
            // Only a usable profile counts. An unusable one is reachable through AnyProfile.
            return _capabilityProfiles.TryGetValue(key, out var profile) && profile.IsUsable ? profile : null;
        }
    }

    /// <summary>The stored profile before this launch's safety filter. The new-model test needs to see
    /// a profile that exists but is intentionally not usable to an old movement.</summary>
    internal PtzCapabilityProfile? AnyProfile(Guid sourceId)
    {
        lock (_gate)
            return _capabilitySourceNames.TryGetValue(sourceId, out var name)
                && _capabilityProfiles.TryGetValue(PtzCapability.Key(name), out var profile)
                    ? profile : null;
    }

    /// <summary>Whether a movement may run, and with what reduction if it cannot do everything.</summary>
    public (MovementAvailability Availability, string Reason) Availability(MovementRequirements requirements, Guid sourceId)
    {
        // A virtual camera moves nothing, so capability is satisfied by construction.
        if (VirtualPtz.IsFixedActive(sourceId))
            return requirements.UsesLens
                ? (MovementAvailability.Degraded,
                   "Virtual PTZ moves a window, not a lens, so this action's focus, white-balance and exposure settings are skipped.")
                : (MovementAvailability.Full, "");

        var profile = Capability(sourceId);
        // No proven profile means the controller has no basis for allowing motion. The action remains
        // editable, but the "Why is this greyed?" reason points the operator straight to the one action
        // that creates the profile instead of pretending the old movement is trustworthy.
        if (profile is null)
            return (MovementAvailability.Degraded,
                    "This camera has not been motion-calibrated yet, so its movement limits are unknown. "
                    + "Right-click the camera and choose Calibrate Camera… before using this action.");
        return profile.Availability(requirements);
    }

    /// <summary>Mark a camera as worth testing once the operator chooses to calibrate it.</summary>
    public void NoteCameraForCapabilityTest(Guid sourceId, string sourceName)
    {
        lock (_gate)
        {
            _capabilitySourceNames[sourceId] = sourceName;
            var key = PtzCapability.Key(sourceName);
            // A camera that already has a usable profile is never queued.
            if (_capabilityProfiles.TryGetValue(key, out var profile) && profile.IsUsable) return;
            // The queue holds each camera at most once.
            if (_pendingProbes.Contains(sourceId)) return;
            _pendingProbes.Add(sourceId);
        }
        _o.Log?.Invoke($"PTZ capability: queued {sourceName} - no usable profile");
    }

    /// <summary>A background probe is allowed only when nothing else is using the camera.</summary>
    public bool IsSafeToProbe(Guid sourceId)
    {
        var studio = Studio;
        // Any outward picture — recording, broadcast, NDI output or virtual camera — blocks a
        // background probe, whichever camera is on it.
        if (studio.IsRecording || studio.IsBroadcasting || studio.IsNdiOutputEnabled || studio.IsVirtualCameraEnabled) return false;
        if (studio.IsAutoSceneActive(sourceId) || studio.IsInProgramOutput(sourceId)) return false;
        // Checked as if from the detail window, which is the most permissive caller of the live
        // lock.
        return CanMove(sourceId, fromDetailWindow: true);
    }

    /// <summary>Probe the one idle, proof-pending camera, if this controller is truly idle.</summary>
    public async Task RunPendingCapabilityProbeIfIdleAsync(CancellationToken ct = default)
    {
        if (IsProbingCapability) return;
        Guid candidate;
        lock (_gate)
        {
            // Cast to Guid? so an empty queue, or one with no safe camera, yields null rather than
            // Guid.Empty.
            var first = _pendingProbes.Cast<Guid?>().FirstOrDefault(id => IsSafeToProbe(id!.Value));
            if (first is null) return;
            candidate = first.Value;
        }
        await ProbeCapabilityAsync(candidate, operatorRequested: false, ct).ConfigureAwait(false);
    }

    /// <summary>Measure the camera's physical movement envelope. The only automatic motion test.</summary>
    public async Task<PtzCapabilityProfile?> ProbeCapabilityAsync(Guid sourceId, bool operatorRequested,
        CancellationToken ct = default)
    {
        string? sourceName;
        lock (_gate)
        {
            // Only one calibration runs at a time across all cameras. The camera is claimed under
            // the lock before any await, so two callers cannot both start.
            if (_probingSourceId is not null) return null;
            sourceName = _capabilitySourceNames.GetValueOrDefault(sourceId);
            // A camera that was never given a source name has no profile key and cannot be
            // calibrated.
            if (sourceName is null) return null;
            _probingSourceId = sourceId;
        }
        var label = _o.CameraLabel(sourceId);
        var probe = new PtzCapabilityProbe(this);
        // Published so CancelCapabilityProbe can reach the running probe from another thread.
        lock (_gate) _activeProbe = probe;
        try
        {
            _o.Announce(operatorRequested
                ? $"Calibrating {label} for Camera Actions — it will move for a few minutes, then go back to where it started."
                : $"Calibrating {label} for Camera Actions. It will move briefly.", 4);
            var profile = await probe.RunAsync(sourceId, PtzCapability.Key(sourceName), ct).ConfigureAwait(false);
            lock (_gate) _capabilityProfiles[profile.SourceKey] = profile;
            CapabilityProfilesChanged?.Invoke();
            // Only an explicit false gives the framing warning; any other result takes the success
            // message.
            if (probe.ReturnedToStart == false)
                _o.Announce($"{label} calibrated, but it did not come back to exactly the framing it started from. "
                    + "Check its framing before using it.",
                    8);
            else
                _o.Announce($"{label} calibrated — {PtzCapability.Summary(profile)}", 5);
            return profile;
        }
        catch (ProbeException ex)
        {
            _o.Log?.Invoke($"PTZ capability probe failed for {sourceName}: {ex.Message}");
            if (operatorRequested) _o.Announce(ex.Message, 5);
            return null;
        }
        finally
        {
            // This runs on success, failure and cancellation alike. It frees the single probe slot
            // and takes the camera off the pending queue, so a failed background probe is not
            // retried until the camera is noted again.
            lock (_gate)
            {
                _probingSourceId = null;
                _activeProbe = null;
                _pendingProbes.Remove(sourceId);
            }
        }
    }

    public void CancelCapabilityProbe()
    {
        PtzCapabilityProbe? probe;
        lock (_gate) probe = _activeProbe;
        probe?.Cancel();
    }

    /// <summary>Lazily attach a zoom readback to each Obsbot camera.</summary>
    private ObsbotZoomReadback? ReadbackFor(Guid sourceId)
    {
        if (ObsbotModelFor(sourceId) is not { } model) return null;
        lock (_gate)
        {
            if (_readbacks.TryGetValue(sourceId, out var existing)) return existing;
            // The endpoint is re-read from the current connection on each inquiry, so address
            // changes reach the readback without rebuilding it.
            return _readbacks[sourceId] = new ObsbotZoomReadback(
                () => InquiryEndpoint(sourceId), model, _o.ViscaFactory ?? new DefaultViscaTransportFactory(),
                _sequence, _o.Clock, _o.Settings, _o.ZoomPollIntervalSeconds, _o.Log);
        }
    }

    private void NoteZoomActivity(Guid sourceId, bool held)
    { if (ReadbackFor(sourceId) is { } r) r.NoteActivity(held); }

    /// <summary>The camera's optical zoom as now known, 0–1, or null with no readback or
    /// no reply.</summary>
    public double? ZoomRatio(Guid sourceId)
    {
        lock (_gate) return _readbacks.TryGetValue(sourceId, out var r) ? r.Ratio : null;
    }

    /// <summary>Ask for a reading now, instead of waiting for the next tick. For the moments
    /// where the operator is staring at the answer.</summary>
    public void RequestZoomRatio(Guid sourceId) => ReadbackFor(sourceId)?.Request();

    /// <summary>
    /// Wait until a zone's lens reads where it was told to land, or until <paramref name="within"/> runs out.
    /// Returns <see langword="null"/> when there is no proof to be had — no readback, or no control path — so
    /// the caller knows to use the estimate rather than treat a missing reading as the lens having failed.
    /// </summary>
    public Task<double?> WhenLensLandedAsync(Guid sourceId, Guid zoneId, double? from, TimeSpan within)
        => ReadbackFor(sourceId)?.WhenLensLandedAsync(zoneId, from, within) ?? Task.FromResult<double?>(null);

    public PtzController(PtzControllerOptions? options = null)
    {
        _o = options ?? new PtzControllerOptions();
        Settle = new SettleWatcher(_o.Clock, _o.Frames, _o.Registration,
            () => CinematicSettleSettings.From(_o.Settings.Timing));
    }

    /// <summary>The one place that decides a tripod has stopped moving.</summary>
    public SettleWatcher Settle { get; }
    public IPtzClock Clock => _o.Clock;
    public IPtzSettings Settings => _o.Settings;
    public MovementStore Movements => _o.Movements;
    public IVirtualPtz VirtualPtz => _o.VirtualPtz;
    public event Action<Guid>? ManualMove;
    private PtzTimingSettings Timing => _o.Settings.Timing;

    public PtzSourceState? State(Guid sourceId)
    {
        lock (_gate) return _states.GetValueOrDefault(sourceId);
    }

    public IReadOnlyCollection<PtzSourceState> States()
    {
        lock (_gate) return [.._states.Values];
    }

    private PtzSourceState EnsureState(Guid sourceId)
    {
        lock (_gate)
        {
            if (!_states.TryGetValue(sourceId, out var s)) _states[sourceId] = s = new PtzSourceState(sourceId);
            return s;
        }
    }

    /// <summary>True when the camera reports PTZ control through NDI, or has been manually enabled.</summary>
    public bool IsPtzCapable(Guid sourceId)
    {
        lock (_gate)
        {
            // A manual enable wins over whatever the connection reports.
            if (_capabilities.GetValueOrDefault(sourceId)) return true;
            return _states.TryGetValue(sourceId, out var s) && s.Connection.IsPtzCapable;
        }
    }

    /// <summary>Whether a camera should show PTZ controls after probing.</summary>
    public bool HasPtzControls(Guid sourceId) => IsPtzCapable(sourceId) || VirtualPtz.IsActive(sourceId);

    /// <summary>Which Obsbot head a camera is, read from its NDI source name.</summary>
    public ObsbotModel? ObsbotModelFor(Guid sourceId)
    {
        var name = _o.SourceName(sourceId);
        return name is null ? null : ObsbotInfo.Detect(name);
    }

    /// <summary>
    /// Called whenever a camera's NDI source is known. Decides whether it is PTZ-capable and
    /// stores the device's URL as its control address. Safe to call repeatedly — it re-probes
    /// at most once per <see cref="PtzTimingSettings.CapabilityReprobeSeconds"/>.
    /// </summary>
    public void DetectCapability(Guid sourceId, string ndiSourceName, string urlAddress = "", bool? receiverReportsPtz = null)
    {
        bool known;
        lock (_gate)
        {
            known = _capabilities.GetValueOrDefault(sourceId);
            // A camera already known keeps its capability-name mapping in step with a renamed NDI
            // source, so its profile key follows the new name.
            if (known && _capabilitySourceNames.GetValueOrDefault(sourceId) != ndiSourceName)
                _capabilitySourceNames[sourceId] = ndiSourceName;
        }

        if (known)
        {
            // Still try VISCA auto-detect even when already certain — it runs on every
            // URL change, so it picks up the real address as soon as the receiver sees it.
            if (urlAddress.Length > 0) AutoDetectVisca(sourceId, ndiSourceName, urlAddress);
            return;
        }

        var now = _o.Clock.Now;
        lock (_gate)
        {
            // The timestamp is recorded before the receiver's answer is checked, so a call with no
            // answer yet still starts the reprobe wait.
            if (_lastProbeAt.TryGetValue(sourceId, out var last) &&
                (now - last).TotalSeconds < Timing.CapabilityReprobeSeconds) return;
            _lastProbeAt[sourceId] = now;
        }

        // A null advertisement means the receiver has not answered yet; nothing is decided until it does.
        // Once it answers, the producer's NDI source name may still mark the camera as PTZ.
        if (receiverReportsPtz is not { } reported)
            return;

        // The source name can promote a camera the receiver says is not PTZ; it never demotes one
        // the receiver says is.
        var isPtz = reported || NdiPtzMapper.NameSuggestsPtz(ndiSourceName);
        // A false result is stored too, so IsPtzCapable reports it and only the throttle decides
        // when it is checked again.
        lock (_gate) _capabilities[sourceId] = isPtz;
        if (!isPtz) return;
        NoteCameraForCapabilityTest(sourceId, ndiSourceName);
        var s = EnsureState(sourceId);
        // Only the capable flag changes; the protocol already chosen is kept.
        s.Connection = s.Connection with { IsPtzCapable = true, Protocol = s.Connection.Protocol };

        if (urlAddress.Length > 0) AutoDetectVisca(sourceId, ndiSourceName, urlAddress);
    }

    /// <summary>
    /// Extract the camera's control address and port from the receiver's URL, and store it
    /// as the detected address. Nothing is switched until the operator chooses it.
    /// </summary>
    private void AutoDetectVisca(Guid sourceId, string sourceName, string urlAddress)
    {
        var host = ViscaManufacturerPorts.ExtractHost(urlAddress);
        if (host is null) return;

        var match = ViscaManufacturerPorts.MatchFor(sourceName);
        // With no manufacturer match, the same default port is used for both TCP and UDP.
        var tcpPort = match?.Tcp ?? 52381;
        var udpPort = match?.Udp ?? 52381;

        var s = EnsureState(sourceId);
        var cfg = s.Connection;

        // An unchanged detection returns early: no log, no reset and no readback wake-up.
        if (cfg.DetectedViscaHost == host && cfg.DetectedViscaPort == tcpPort && cfg.DetectedViscaUdpPort == udpPort)
            return;

        s.Connection = cfg with { DetectedViscaHost = host, DetectedViscaPort = tcpPort, DetectedViscaUdpPort = udpPort };
        // Reconnect only when this is the address in use — otherwise detection on every URL
        // change would needlessly bounce the operator's chosen connection.
        if (cfg.ViscaHost.Length == 0) ResetConnections(sourceId);

        _o.Log?.Invoke($"VISCA auto-detect: {sourceName} -> {host}:{tcpPort} ({match?.Manufacturer ?? "Unknown"})");
        NoteZoomActivity(sourceId, held: false);
    }

    /// <summary>Use a manual VISCA/UDP address and switch the camera to the VISCA sender, if
    /// one exists. No network work is performed here.</summary>
    public void ConfigureVisca(Guid sourceId, string host, int port, PtzProtocol protocol)
        => ApplyConfig(sourceId, protocol, c => c with { ViscaHost = host, ViscaPort = port }, resetVisca: true);

    /// <summary>Use an HTTP-CGI address and path for the camera.</summary>
    public void ConfigureHttp(Guid sourceId, string host, int port = 80, string path = "/cgi-bin/ptzctrl.cgi")
        => ApplyConfig(sourceId, PtzProtocol.HttpCgi, c => c with { HttpHost = host, HttpPort = port, HttpPath = path }, resetVisca: false);

    /// <summary>Record the physical RS-232 device this camera is plugged in to.</summary>
    public void ConfigureRs232(Guid sourceId, string devicePath, int baudRate = 9600)
        => ApplyConfig(sourceId, PtzProtocol.Rs232, c => c with { Rs232DevicePath = devicePath, Rs232BaudRate = baudRate }, resetVisca: false);

    private void ApplyConfig(Guid sourceId, PtzProtocol protocol,
        Func<PtzConnectionConfig, PtzConnectionConfig> update, bool resetVisca)
    {
        var s = EnsureState(sourceId);
        // The update is applied first and then Protocol and IsPtzCapable are forced, so no update
        // can leave a configured camera marked incapable.
        s.Connection = update(s.Connection) with { Protocol = protocol, IsPtzCapable = true };
        // A manual configuration marks the camera capable, which IsPtzCapable then honours
        // whatever the NDI answer was.
        lock (_gate) _capabilities[sourceId] = true;
        // The camera's source name keys its capability profile, so it can be calibrated.
        if (_o.SourceName(sourceId) is { } name) SetCapabilitySourceName(sourceId, name);
        // Always reset the connections, so the new settings take effect on the next command.
        ResetConnections(sourceId);
    }

    /// <summary>Use an ONVIF address and profile. Preset tokens are kept only while the host and
    /// profile stay the same.</summary>
    public void ConfigureOnvif(Guid sourceId, string host, int port, string profileToken)
        => ApplyConfig(sourceId, PtzProtocol.Onvif, c => c with
        {
            OnvifPresetTokens = c.OnvifHost != host || c.OnvifProfileToken != profileToken
                ? new Dictionary<int, string>() : c.OnvifPresetTokens,
            OnvifHost = host, OnvifPort = port, OnvifProfileToken = profileToken,
        }, resetVisca: false);

    /// <summary>Use Pelco-D, over the network or, when <paramref name="usesSerial"/>, over a serial device.</summary>
    public void ConfigurePelcoD(Guid sourceId, int address, string host, int port, bool usesSerial, string devicePath, int baudRate)
        => ApplyConfig(sourceId, PtzProtocol.PelcoD, c =>
        {
            // The Pelco-D address is held between 1 and 255 whatever is passed in.
            var pelco = c with { PelcoAddress = Math.Clamp(address, 1, 255), PelcoHost = host, PelcoPort = port, PelcoUsesSerial = usesSerial };
            return usesSerial ? pelco with { Rs232DevicePath = devicePath, Rs232BaudRate = baudRate } : pelco;
        }, resetVisca: false);

    public void ConfigureUvc(Guid sourceId)
        => ApplyConfig(sourceId, PtzProtocol.Uvc, c => c, resetVisca: false);

    public bool HasUvcControls(Guid sourceId) => _o.Uvc(sourceId) is not null;

    private void ResetConnections(Guid sourceId)
    {
        Lane? lane;
        lock (_gate) _lanes.TryGetValue(sourceId, out lane);
        lane?.Dispatcher?.ResetConnections();   // direct-drive sinks have nothing to reset
    }

    /// <summary>Restore cameras and their commanders, discarding replaced transports.</summary>
    public void RestoreConfigs(IEnumerable<PtzSourceState> configs)
    {
        List<Lane> oldLanes;
        lock (_gate)
        {
            // Old lanes are collected under the lock but disposed after it, so executor and
            // transport shutdown never runs while holding _gate.
            oldLanes = [.._lanes.Values];
            _lanes.Clear();
            // Readbacks and white-balance holders are dropped so they are rebuilt lazily against
            // the restored connections.
            foreach (var r in _readbacks.Values) r.Dispose();
            _readbacks.Clear();
            foreach (var wb in _wbHolders.Values) wb.Dispose();
            _wbHolders.Clear();
            _states.Clear();
            foreach (var c in configs)
            {
                _states[c.SourceId] = c;
                // _capabilities is only added to here, never cleared, so a camera marked capable
                // earlier stays capable.
                if (c.Connection.IsPtzCapable) _capabilities[c.SourceId] = true;
                // A restored connection keys its profile by source name, as ApplyConfig does.
                if (c.Connection.IsPtzCapable && _o.SourceName(c.SourceId) is { } name) _capabilitySourceNames[c.SourceId] = name;
            }
        }

        foreach (var lane in oldLanes)
        {
            lane.Executor.Dispose();  // also releases anything it was holding
            lane.Dispatcher?.Dispose();
        }
    }

    public void AddPreset(Guid sourceId, string name, int index, float speed = 0.5f)
        => EnsureState(sourceId).Presets.Add(new PtzPresetInfo(Guid.NewGuid(), name, index, speed, null));

    /// <summary>Attach a JPEG thumbnail of the given preset's captured colour zone.
    /// No-op for an unknown preset or null data.</summary>
    public void SetPresetThumbnail(Guid sourceId, Guid presetId, byte[]? data)
    {
        if (data is null || State(sourceId) is not { } s) return;
        // Presets are records, so the entry is replaced rather than changed in place.
        var idx = s.Presets.FindIndex(p => p.Id == presetId);
        if (idx >= 0) s.Presets[idx] = s.Presets[idx] with { ThumbnailData = data };
    }

    public void RemovePreset(Guid sourceId, Guid presetId)
        => State(sourceId)?.Presets.RemoveAll(p => p.Id == presetId);

    // ----- routing -----

    private Lane LaneFor(Guid sourceId)
    {
        lock (_gate)
        {
            // One lane per camera for the controller's life. The connection and model are read
            // through lambdas on every command, so configuration changes take effect without a new
            // lane.
            if (_lanes.TryGetValue(sourceId, out var existing)) return existing;

            PtzDispatcher? dispatcher = null;
            // A sink factory, when given, replaces the transport dispatcher entirely.
            IPtzCommandSink sink;
            // With a sink factory the dispatcher stays null. ResetConnections then does nothing,
            // and SendAi goes through the executor instead of the VISCA path.
            if (_o.SinkFactory is { } factory) sink = factory(sourceId);
            else sink = dispatcher = new PtzDispatcher(sourceId,
                () => State(sourceId)?.Connection ?? new PtzConnectionConfig(),
                () => ObsbotModelFor(sourceId), _o.Settings,
                _o.ViscaFactory, _o.HttpFactory, _o.Ndi, _o.Serial, _o.Dispatcher, _o.Log, _o.Credentials, _o.Uvc,
                update => { var sr = State(sourceId); if (sr is not null) { sr.Connection = update(sr.Connection); _o.ConfigChanged?.Invoke(sourceId); } });

            return _lanes[sourceId] = new Lane(dispatcher,
                new PtzCameraExecutor(sink, _o.Clock, _o.Settings, _o.Log));
        }
    }

    public Task WhenIdle(Guid sourceId) => LaneFor(sourceId).Executor.WhenIdle;

    public void SendCommand(PtzCommand command, Guid sourceId)
    {
        // A fixed virtual camera takes every command, so nothing reaches a lens.
        if (VirtualPtz.IsFixedActive(sourceId)) { VirtualPtz.Handle(command, sourceId); return; }
        if (VirtualPtz.HasActionWindow(sourceId)) ActionWindowWillForward(command, sourceId);
        // A camera with no state drops the command before a lane is created for it.
        if (State(sourceId) is null) return;
        // A refused submit skips the zoom bookkeeping below.
        if (!LaneFor(sourceId).Executor.Submit(command)) return;
        switch (command)
        {
            case PtzCommand.Zoom zoom:
                NoteZoomActivity(sourceId, held: zoom.Speed != 0);
                break;
            case PtzCommand.RecallPreset or PtzCommand.Stop:
                NoteZoomActivity(sourceId, held: false);
                break;
        }
    }

    /// <summary>A real move while a digital window is open hands the picture back to the lens.</summary>
    private void ActionWindowWillForward(PtzCommand command, Guid sourceId)
    {
        // Releasing the window itself sends commands; this return stops them from recursing back
        // into a release.
        if (VirtualPtz.IsReleasingActionWindow(sourceId)) return;
        // A Stop also stops the crop, but returns without releasing the window; SendCommand still
        // goes on to stop the lens.
        if (command is PtzCommand.Stop) { VirtualPtz.Handle(new PtzCommand.Stop(), sourceId); return; }
        var moves = command switch
        {
            PtzCommand.PanTilt panTilt => panTilt.Pan != 0 || panTilt.Tilt != 0,
            PtzCommand.Zoom zoom => zoom.Speed != 0,
            PtzCommand.RecallPreset => true,
            _ => false,
        };
        if (!moves) return;
        VirtualPtz.ReleaseActionWindow(sourceId);
        // A digital movement's picture was the crop that has just been released, so that movement
        // is cancelled.
        if (ActiveMovement(sourceId)?.IsDigital ?? false) CancelActiveMovement(sourceId);
    }

    public bool CanMove(Guid sourceId, bool fromDetailWindow = false, PtzCommandSource source = PtzCommandSource.Manual)
        => LiveLock.CanMove(sourceId, fromDetailWindow, source);

    public bool IsRestricted(Guid sourceId) => LiveLock.IsRestricted(sourceId);

    private bool IsDigitalPad(Guid sourceId) => _o.IsDigitalPadSource(sourceId) && VirtualPtz.CanCropHead(sourceId);

    private void RaiseManualMove(Guid sourceId)
    {
        _o.OnManualMove?.Invoke(sourceId);
        ManualMove?.Invoke(sourceId);
    }

    private void SendManualMove(PtzCommand command, Guid sourceId, PtzCommandSource source, bool moving)
    {
        // Only manual commands on a digital pad steer the crop; everything else goes to the lens.
        if (source != PtzCommandSource.Manual || !IsDigitalPad(sourceId)) { SendCommand(command, sourceId); return; }
        if (moving)
        {
            if (ActiveMovement(sourceId)?.IsDigital ?? false) CancelActiveMovement(sourceId);
            VirtualPtz.BeginActionWindow(sourceId);
        }
        // On a digital pad nothing reaches the lens. A stop with no window open is dropped.
        if (VirtualPtz.HasActionWindow(sourceId)) VirtualPtz.Handle(command, sourceId);
    }

    public void PanTiltSpeed(Guid sourceId, float pan, float tilt, PtzCommandSource source = PtzCommandSource.Manual)
    {
        var moving = pan != 0 || tilt != 0;
        // The manual-move event fires before the lock check, so listeners hear about the attempt
        // even when the camera is locked.
        if (source == PtzCommandSource.Manual && moving) RaiseManualMove(sourceId);
        // A zero speed skips the lock check, so a locked camera can always be stopped.
        if (moving && !CanMove(sourceId, false, source)) return;
        SendManualMove(new PtzCommand.PanTilt(pan, tilt), sourceId, source, moving);
        if (moving)
        {
            // Any pan or tilt leaves the last recalled preset, so ActivePresetId returns null
            // until the next recall or store.
            lock (_gate) _movedSinceLastPreset[sourceId] = true;
            // The watchdog is re-armed by every moving command and disarmed by a stop; a crawl
            // keeps it alive by re-sending each tick.
            LaneFor(sourceId).Executor.ArmWatchdog();
        }
        else LaneFor(sourceId).Executor.DisarmWatchdog();
    }

    public void ZoomSpeed(Guid sourceId, float speed, PtzCommandSource source = PtzCommandSource.Manual)
    {
        if (source == PtzCommandSource.Manual && speed != 0) RaiseManualMove(sourceId);
        if (speed != 0 && !CanMove(sourceId, false, source)) return;
        SendManualMove(new PtzCommand.Zoom(speed), sourceId, source, speed != 0);
        if (speed != 0) LaneFor(sourceId).Executor.ArmWatchdog();
        else LaneFor(sourceId).Executor.DisarmWatchdog();
    }

    /// <summary>The operator's stop: end any movement, halt the camera and let a dolly glide out.</summary>
    public void Stop(Guid sourceId)
    {
        RaiseManualMove(sourceId);
        // The movement is cancelled before the halt so its loop cannot send one more speed after
        // the stop.
        CancelActiveMovement(sourceId);
        Halt(sourceId);
        VirtualPtz.ReleaseDolly(sourceId, VirtualPtz.GlideSeconds(0.5));
    }

    public void Halt(Guid sourceId)
    {
        var executor = LaneFor(sourceId).Executor;
        // The crawl is stopped before the stop command, so no tick can follow it with a new speed.
        executor.StopCrawl();
        executor.DisarmWatchdog();
        SendCommand(new PtzCommand.Stop(), sourceId);
    }

    public bool IsCrawling(Guid sourceId)
    {
        lock (_gate) return _lanes.TryGetValue(sourceId, out var lane) && lane.Executor.IsCrawling;
    }

    private void StartContinuousCrawl(Guid sourceId, Action tick)
    {
        if (!CanMove(sourceId)) return;
        LaneFor(sourceId).Executor.StartCrawl(tick);
    }

    public void StartContinuousPanTiltCrawl(Guid sourceId, float pan, float tilt)
    {
        // A zero direction means stop, not a crawl at zero speed.
        if (pan == 0 && tilt == 0) { Halt(sourceId); return; }
        StartContinuousCrawl(sourceId, () => PanTiltSpeed(sourceId, pan, tilt));
    }

    public void StartCrawl(Guid sourceId, float panDirection, float tiltDirection)
    {
        if (panDirection == 0 && tiltDirection == 0) { Halt(sourceId); return; }
        StartContinuousCrawl(sourceId, () =>
        {
            // The crawl speed is read on every tick, so a change in the setting applies mid-crawl.
            var speed = _o.CrawlSpeed();
            PanTiltSpeed(sourceId, panDirection * speed, tiltDirection * speed);
        });
    }

    public void StartZoomCrawl(Guid sourceId, float direction)
    {
        if (direction == 0) { Halt(sourceId); return; }
        StartContinuousCrawl(sourceId, () => ZoomSpeed(sourceId, direction * _o.CrawlSpeed()));
    }

    public void StartContinuousZoomCrawl(Guid sourceId, float speed)
    {
        if (speed == 0) { Halt(sourceId); return; }
        StartContinuousCrawl(sourceId, () => ZoomSpeed(sourceId, speed));
    }

    public void RecallPreset(Guid sourceId, int preset, float speed = 0.5f)
    {
        // The recall is sent whatever the index; the active-preset record is only updated when the
        // index matches a stored preset.
        SendCommand(new PtzCommand.RecallPreset(preset, speed), sourceId);
        var info = State(sourceId)?.Presets.FirstOrDefault(p => p.PresetIndex == preset);
        lock (_gate)
        {
            if (info is not null) _lastRecalledPreset[sourceId] = info.Id;
            _movedSinceLastPreset[sourceId] = false;
        }
    }

    /// <summary>The preset the camera still sits on, or null once it has been moved off it.</summary>
    public Guid? ActivePresetId(Guid sourceId)
    {
        lock (_gate)
        {
            if (_movedSinceLastPreset.GetValueOrDefault(sourceId)) return null;
            return _lastRecalledPreset.TryGetValue(sourceId, out var id) ? id : null;
        }
    }

    public void StorePreset(Guid sourceId, int preset)
    {
        SendCommand(new PtzCommand.StorePreset(preset), sourceId);
        // Storing marks the camera as sitting on a preset but does not change which preset
        // ActivePresetId names.
        lock (_gate) _movedSinceLastPreset[sourceId] = false;
    }

    public void RecallZone(Guid sourceId, int presetIndex, float recallSpeed)
        => RecallPreset(sourceId, presetIndex, recallSpeed);

    public void AutoFocus(Guid sourceId) => SendCommand(new PtzCommand.AutoFocus(), sourceId);

    public Task<bool> HoldWhiteBalanceAsync(Guid sourceId, CancellationToken ct = default)
        => WhiteBalanceFor(sourceId).HoldAsync(ct);

    private WhiteBalanceHolder WhiteBalanceFor(Guid sourceId)
    {
        lock (_gate)
        {
            if (_wbHolders.TryGetValue(sourceId, out var existing)) return existing;
            return _wbHolders[sourceId] = new WhiteBalanceHolder(
                () => InquiryEndpoint(sourceId), _o.ViscaFactory ?? new DefaultViscaTransportFactory(),
                _sequence, _o.Clock, _o.Settings, () => LensCommandSpacing(sourceId), _o.Log);
        }
    }

    private ViscaEndpoint? InquiryEndpoint(Guid sourceId)
    {
        var s = State(sourceId);
        return s is null ? null : ViscaEndpointResolver.Inquiry(s.Connection);
    }

    /// <summary>The gap between lens commands: the camera's measured safe rate, never closer than the
    /// configured command gap.</summary>
    public TimeSpan LensCommandSpacing(Guid sourceId)
    {
        var rate = Capability(sourceId)?.SafeCommandHz ?? Timing.UnmeasuredCommandRate;
        // Worked: a measured rate of 5 Hz gives 0.2 s. A rate of 50 Hz is held to 20 Hz, which
        // gives 0.05 s, but a command gap of 0.1 s wins and the spacing is 0.1 s. A rate of 0 is
        // held to 1 Hz, which gives 1 s.
        return TimeSpan.FromSeconds(Math.Max(Timing.CommandGapSeconds, 1.0 / Math.Max(1, Math.Min(20, rate))));
    }

    /// <summary>Send a tracking command the camera's VISCA dialect can encode.</summary>
    public bool SendAi(PtzCommand aiCommand, Guid sourceId)
    {
        // Refused when this model's VISCA dialect has no encoding for the command.
        if (State(sourceId) is null || ViscaEncoder.Bytes(aiCommand, ObsbotModelFor(sourceId)) is null) return false;
        var lane = LaneFor(sourceId);
        // With a dispatcher the VISCA send bypasses the executor's queue and is not awaited; true
        // means it was sent, not that the camera accepted it.
        if (lane.Dispatcher is { } dispatcher) dispatcher.SendViscaAsync(aiCommand, default);
        else lane.Executor.Submit(aiCommand);
        return true;
    }

    public bool SetAiTracking(Guid sourceId, bool on) => SendAi(new PtzCommand.AiTrackingEnabled(on), sourceId);

    private readonly Dictionary<Guid, CinematicStatus> _motions = [];
    private readonly Dictionary<Guid, CancellationTokenSource> _motionRuns = [];
    private readonly Dictionary<Guid, double> _lastStartSettleSeconds = [];

    public event Action<Guid>? MotionReady;
    public event Action<Guid>? MotionComplete;

    /// <summary>True while this camera is running its cinematic motion.</summary>
    public bool IsMotionActive(Guid sourceId) { lock (_gate) return _motions.ContainsKey(sourceId); }

    /// <summary>True while the camera is at its start and waiting to be sure it is still.</summary>
    public bool IsPreRolling(Guid sourceId)
    {
        lock (_gate) return _motions.TryGetValue(sourceId, out var motion) && motion.Phase == CinematicPhase.SettlingAtStart;
    }

    public double? LastStartSettleSeconds(Guid sourceId)
    {
        lock (_gate) return _lastStartSettleSeconds.TryGetValue(sourceId, out var seconds) ? seconds : null;
    }

    public CinematicStatus? MotionStatus(Guid sourceId)
    { lock (_gate) return _motions.GetValueOrDefault(sourceId); }

    public string MotionStatusString(Guid sourceId) => MotionStatus(sourceId) switch
    {
        null => "Idle",
        { Phase: CinematicPhase.SettlingAtStart } => "Settling on start…",
        { Phase: CinematicPhase.Travelling } m => m.ToEnd ? "Moving →" : "Moving ←",
        { Then: CinematicThen.Restart } => "Restarting…",
        _ => "Pausing…",
    };

    /// <summary>Progress through the move, 0–1. Settling counts as 0 — the camera is waiting, not moving.</summary>
    public double MotionProgress(Guid sourceId)
    {
        if (MotionStatus(sourceId) is not { } m) return 0;
        var now = _o.Clock.Now;
        return m.Phase switch
        {
            CinematicPhase.SettlingAtStart => 0,
            CinematicPhase.Travelling => Math.Clamp((now - m.StartedAt).TotalSeconds
                / Math.Max(m.ExpectedSeconds, 0.1), 0, 1),
            _ => Math.Clamp(1 - (m.EndTime - now).TotalSeconds
                / Math.Max(m.Motion.EaseDurationSeconds, 0.1), 0, 1),
        };
    }

    public double MotionTimeRemaining(Guid sourceId)
    {
        if (MotionStatus(sourceId) is not { } m) return 0;
        var now = _o.Clock.Now;
        return m.Phase switch
        {
            CinematicPhase.SettlingAtStart => 0,   // could be minutes — never print a guess
            CinematicPhase.Travelling => Math.Max(0, m.ExpectedSeconds - (now - m.StartedAt).TotalSeconds),
            _ => Math.Max(0, (m.EndTime - now).TotalSeconds),
        };
    }

    /// <summary>Whether a preset recall on this camera is trusted to honour the speed it is given. Only the
    /// NDI control path is; a camera with no state yet is assumed to be on it.</summary>
    public bool CanSetRecallSpeed(Guid sourceId)
        => State(sourceId) is not { } s || s.Connection.Protocol == PtzProtocol.Ndi;

    // ----- trip timing -----
    // Each trip's time is recorded, so the next one can be driven at the speed that makes it
    // take the configured time. Measured rather than derived.

    /// <summary>The speed that brings a trip onto its measured time, or the recorded one if there is none.</summary>
    public static float TripSpeed(CinematicMotionConfig motion,
        IReadOnlyDictionary<string, CinematicTripTiming> timings, bool toEnd, float fallback)
    {
        // Any missing preset, missing timing, or non-positive recorded time or speed falls back to
        // the caller's speed.
        if (TripKey(motion, toEnd) is not { } key
         || !timings.TryGetValue(key, out var timing)
         || timing.Seconds <= 0 || timing.Speed <= 0) return fallback;
        // This treats trip time as inversely proportional to speed. For example, a trip at 0.2
        // that took 30 s, with 20 s configured, gives 0.2 × 30 / 20 = 0.3. The result is held
        // between 0.01 and 1, and a duration under 0.1 s counts as 0.1 s.
        var speed = timing.Speed * timing.Seconds / Math.Max(motion.MotionDurationSeconds, 0.1);
        return (float)Math.Min(1, Math.Max(0.01, speed));
    }

    public static string? TripKey(CinematicMotionConfig motion, bool toEnd)
    {
        if (motion.StartPresetId is not { } start || motion.EndPresetId is not { } end) return null;
        static string U(Guid g) => g.ToString().ToUpperInvariant();
        // Each direction gets its own key, because a trip from start to end and one from end to
        // start are timed separately. Upper-casing makes the same pair always produce the same
        // key.
        return toEnd ? $"{U(start)}>{U(end)}" : $"{U(end)}>{U(start)}";
    }

    /// <summary>
    /// Run this camera through its cinematic motion: a slow trip from start to end at an even
    /// speed, a pause at each end, and what happens between trips. Cancelling it stops the
    /// camera dead; starting it again on the same camera replaces the old run.
    /// </summary>
    public Task? StartCinematicMotion(Guid sourceId)
    {
        if (!_o.Modules.IsUnlocked(PtzFeatureModule.CinematicMotion) || State(sourceId) is not { } s) return null;
        var motion = s.CinematicMotion;
        if (!motion.Enabled || motion.StartPresetId is not { } startId
            || s.Presets.FirstOrDefault(p => p.Id == startId) is null) return null;

        // The previous run is stopped before the new token source is registered, so the old run's
        // later SetMotion and EndMotion calls no longer match and do nothing.
        StopCinematicMotion(sourceId);
        var cts = new CancellationTokenSource();
        lock (_gate) _motionRuns[sourceId] = cts;
        return RunMotion(sourceId, motion, cts);
    }

    public void StopCinematicMotion(Guid sourceId)
    {
        CancellationTokenSource? cts;
        bool held;
        lock (_gate)
        {
            // Both entries are removed under one lock, so the run sees itself replaced at the same
            // moment its status disappears.
            _motionRuns.Remove(sourceId, out cts);
            held = _motions.Remove(sourceId);
        }
        cts?.Cancel();         // wakes the between-trip wait immediately
        if (!held) return;    // nothing ran: do not stop a move this camera never made
        Settle.Stop(sourceId);
        Halt(sourceId);
    }

    private void StopAllCinematic()
    {
        // The keys are copied first because StopCinematicMotion removes entries from _motions.
        foreach (var id in _motions.Keys.ToArray()) StopCinematicMotion(id);
    }

    private void SetMotion(Guid sourceId, CancellationTokenSource cts, CinematicStatus status)
    {
        // A run only writes status while its own token source is still the registered one. This
        // keeps a run that has been replaced from overwriting the status of the run that replaced
        // it.
        lock (_gate) if (_motionRuns.TryGetValue(sourceId, out var current) && current == cts)
                _motions[sourceId] = status;
    }

    private void EndMotion(Guid sourceId, CancellationTokenSource cts)
    {
        lock (_gate)
            if (_motionRuns.TryGetValue(sourceId, out var current) && current == cts)
            { _motionRuns.Remove(sourceId); _motions.Remove(sourceId); }
        Settle.Stop(sourceId);
    }

    private async Task RunMotion(Guid sourceId, CinematicMotionConfig motion, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            if (!await SettleAtStart(sourceId, motion, cts).ConfigureAwait(false))
            { EndMotion(sourceId, cts); return; }

            var toEnd = true;
            while (!ct.IsCancellationRequested)
            {
                if (!await Trip(sourceId, motion, toEnd, cts).ConfigureAwait(false))
                {
                    // The preset is gone — end the run rather than leave a player showing "Moving" forever.
                    EndMotion(sourceId, cts);
                    return;
                }

                // The pause is timed from when the trip has settled, not from when it started.
                var readyAt = _o.Clock.Now + TimeSpan.FromSeconds(motion.EaseDurationSeconds);
                // After a trip to the end, the completion behaviour decides what follows. After a
                // trip back to the start, the next step is always another trip to the end.
                var then = toEnd
                    ? motion.CompletionBehavior switch
                    {
                        CinematicCompletion.SwitchAway => CinematicThen.CutAway,
                        CinematicCompletion.LoopReverse => CinematicThen.ReverseToStart,
                        _ => CinematicThen.Restart,
                    }
                    : CinematicThen.ReverseToEnd;

                SetMotion(sourceId, cts, new CinematicStatus(CinematicPhase.Pausing,
                    toEnd, _o.Clock.Now, 0, readyAt, then, motion));
                await WaitUntil(readyAt, cts).ConfigureAwait(false);
                // No EndMotion here: a cancelled run's entries were already removed by
                // StopCinematicMotion.
                if (ct.IsCancellationRequested) return;  // StopCinematicMotion already did this

                switch (then)
                {
                    case CinematicThen.CutAway:
                        EndMotion(sourceId, cts);
                        MotionComplete?.Invoke(sourceId);
                        return;
                    case CinematicThen.ReverseToStart:
                        toEnd = false;
                        break;
                    case CinematicThen.ReverseToEnd:
                        toEnd = true;
                        break;
                    case CinematicThen.Restart:
                        // A restart goes through the same settle-at-start as the first trip; if
                        // that fails, the run ends instead of looping.
                        if (!await SettleAtStart(sourceId, motion, cts).ConfigureAwait(false))
                        { EndMotion(sourceId, cts); return; }
                        toEnd = true;
                        break;
                }
            }
        }
        catch (OperationCanceledException) { /* cancelled — StopCinematicMotion has already run Stop */ }
    }

    /// <summary>
    /// Brings the camera to the motion's start, waits until its picture is still there and holds
    /// the pre-roll, then raises <see cref="MotionReady"/>. False when the start preset is gone.
    /// </summary>
    private async Task<bool> SettleAtStart(Guid sourceId, CinematicMotionConfig motion, CancellationTokenSource cts)
    {
        if (State(sourceId) is not { } state || motion.StartPresetId is not { } startId
            || state.Presets.FirstOrDefault(p => p.Id == startId) is not { } start) return false;
        RecallPreset(sourceId, start.PresetIndex, start.RecallSpeed);
        SetMotion(sourceId, cts, new CinematicStatus(CinematicPhase.SettlingAtStart,
            false, _o.Clock.Now, 0, default, CinematicThen.CutAway, motion));
        // The camera may already be on its start, so stillness counts without motion first.
        var settled = await Settle.WatchForSettleAsync(sourceId, false).ConfigureAwait(false);
        cts.Token.ThrowIfCancellationRequested();
        if (settled is { } landing) lock (_gate) _lastStartSettleSeconds[sourceId] = landing.Seconds;
        await WaitUntil(_o.Clock.Now + TimeSpan.FromSeconds(Math.Max(0, motion.PreRollSeconds)), cts).ConfigureAwait(false);
        cts.Token.ThrowIfCancellationRequested();
        MotionReady?.Invoke(sourceId);
        return true;
    }

    private async Task WaitUntil(TimeSpan endTime, CancellationTokenSource cts)
    {
        var step = TimeSpan.FromSeconds(Math.Max(0.01, Timing.MotionCheckSeconds));
        while (_o.Clock.Now < endTime && !cts.IsCancellationRequested)
            await _o.Clock.DelayAsync(step, cts.Token).ConfigureAwait(false);
    }

    /// <summary>One trip between presets. This camera's time is measured, not assumed.</summary>
    private async Task<bool> Trip(Guid sourceId, CinematicMotionConfig motion, bool toEnd, CancellationTokenSource cts)
    {
        if (State(sourceId) is not { } state) return false;
        var targetId = toEnd ? motion.EndPresetId : motion.StartPresetId;
        if (targetId is not { } tid || state.Presets.FirstOrDefault(p => p.Id == tid) is not { } target) return false;

        // Drive at the speed the last trip showed we need, rather than the preset's recalled speed.
        var speed = TripSpeed(motion, state.TripTimings, toEnd, target.RecallSpeed);
        RecallPreset(sourceId, target.PresetIndex, speed);

        // While a motion is Travelling its Then value is not read; the status text and progress
        // switch on Phase first.
        SetMotion(sourceId ,cts, new CinematicStatus(CinematicPhase.Travelling,
            toEnd, _o.Clock.Now, motion.MotionDurationSeconds, default, CinematicThen.CutAway, motion));

        // The wait is given twice the configured duration. For example, a 20 s move is watched for
        // up to 40 s before the settle gives up.
        var settled = await Settle.WatchForSettleAsync(sourceId, true,
                motion.MotionDurationSeconds * 2).ConfigureAwait(false);
        // The settle watch is not given the token, so cancellation is checked once it returns.
        // That keeps a stopped run from recording a timing.
        cts.Token.ThrowIfCancellationRequested();
        if (settled is { } travel)
        {
            // Record only what was actually measured to a full stop. One that ran out of time is
            // this run's own timeout, and saving it would make the next run wait minutes longer.
            if (travel.Settled && CanSetRecallSpeed(sourceId) && travel.Seconds > 0
                && TripKey(motion, toEnd) is { } key)
                state.TripTimings[key] = new CinematicTripTiming(speed, travel.Seconds);
        }
        return true;
    }

    // ----- Camera Action execution -----

    private readonly Dictionary<Guid, MovementState> _activeMovements = [];
    private readonly Dictionary<Guid, ArmedMovement> _armed = [];
    private readonly Dictionary<string, double> _provenSlowest = [];
    private readonly Dictionary<Guid, (string host, Brands.ObsbotOscClient client)> _osc = [];

    /// <summary>Runs an Obsbot's OSC exchanges. Seam: overlay tests point this at a client
    /// that never connects.</summary>
    public Func<string, Brands.ObsbotOscClient> OscFactory { get; set; } = static host => new(host);

    /// <summary>True while any movement is running on the camera.</summary>
    public bool IsRunningMovement(Guid sourceId) { lock (_gate) return _activeMovements.ContainsKey(sourceId); }

    /// <summary>Every camera running a movement now. The single call behind Stop All and the
    /// Stop Camera on focused-camera action.</summary>
    public IReadOnlyList<Guid> CamerasRunningMovements
    { get { lock (_gate) return [.._activeMovements.Keys]; } }

    public ArmedMovement? ArmedMovementOn(Guid sourceId)
    { lock (_gate) return _armed.GetValueOrDefault(sourceId); }

    /// <summary>True while this camera is being commanded at all — a crawl, a running movement,
    /// an armed one waiting for its cut, or a virtual glide. Stop All and the command bar read this.</summary>
    public bool IsAutoMoving(Guid sourceId)
        => IsCrawling(sourceId) || IsRunningMovement(sourceId) || ArmedMovementOn(sourceId) is not null
           || VirtualPtz.IsGliding(sourceId);

    public double MovementTimeRemaining(Guid sourceId)
    {
        var active = ActiveMovement(sourceId);
        return active is null ? 0 : Math.Max(0, (active.EndsAt - _o.Clock.Now).TotalSeconds);
    }

    private void CancelActiveMovement(Guid sourceId)
    {
        MovementState? active;
        lock (_gate) _activeMovements.Remove(sourceId, out active);
        if (active is null) return;
        active.Cancelled = true;
        try { active.Cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Stop one camera: abort its run, release it, and send it nowhere.</summary>
    public void CancelMovement(Guid sourceId) => Stop(sourceId);

    /// <summary>Stop everything that is moving. Returns how many cameras were stopped.</summary>
    public int StopAllMovements()
    {
        var running = CamerasRunningMovements;
        foreach (var id in running) Stop(id);
        return running.Count;
    }

    /// <summary>Stop the camera the operator is working on — or, with none in focus, the only
    /// moving one. Returns what it said, word for word.</summary>
    public string StopCameraInFocus(Guid? actionsCamera)
    {
        var moving = CamerasRunningMovements;
        if (actionsCamera is { } id && moving.Contains(id)) { Stop(id); return $"Stopped {_o.CameraLabel(id)}."; }
        if (moving.Count == 0) return "No camera is moving.";
        if (moving.Count == 1) { Stop(moving[0]); return $"Stopped {_o.CameraLabel(moving[0])}."; }
        var n = StopAllMovements();
        return n == 1 ? "Stopped 1 camera movement." : $"Stopped {n} camera movements.";
    }

    /// <summary>How long to let a preset recall settle: the camera's measured recall time when it has
    /// one, otherwise the configured setting.</summary>
    public double PresetSettleSeconds(Guid sourceId)
    {
        if (VirtualPtz.IsFixedActive(sourceId)) return VirtualPtz.GlideSeconds(0.5);
        // A measured recall time is only used when it is positive.
        return Capability(sourceId)?.PresetRecallSeconds is > 0 and var measured ? measured
                                                                                : Timing.MovementPresetSettleSeconds;
    }

    /// <summary>True when this camera can run the movement digitally: the movement is a push or a pull,
    /// the camera is not already virtual, and its picture can be cropped. Whether to do so is
    /// the per-camera choice — <see cref="RunsDigitally"/> makes it.</summary>
    public bool CanRunDigitally(CameraMovement movement, Guid sourceId)
        => movement.IsPushPull && !VirtualPtz.IsFixedActive(sourceId) && VirtualPtz.CanCropHead(sourceId);

    /// <summary>As <see cref="CanRunDigitally"/>, but how often this camera uses it is the operator's call.
    /// One-shot movements follow an approved once-per-cut rule without changing the stored mode.</summary>
    public bool RunsDigitally(CameraMovement movement, Guid sourceId, bool oneShotDigital = false)
    {
        if (VirtualPtz.IsFixedActive(sourceId)) return false;   // already no longer a lens, so nothing to simulate
        // Whether the lens can do the whole movement is one of the inputs to the choice.
        var (level, _) = Availability(movement.Requirements, sourceId);
        return DigitalActionDecision.RunsDigitally(
            movement.IsPushPull, VirtualPtz.CanCropHead(sourceId), oneShotDigital,
            movement.RunsWith,
            _o.DigitalActionModeFor(sourceId), level == MovementAvailability.Full, movement.Requirements.MustBeQuiet);
    }

    /// <summary>
    /// The speed a movement must use when it was set to <b>Slowest possible</b>: the proven pan or
    /// tilt floor, or simply the smallest commandable zoom value.
    /// </summary>
    public double SlowestSpeed(MovementAxis axis, Guid sourceId, bool digital)
    {
        // Digital and virtual moves use a fixed floor that no calibration affects.
        if (digital || VirtualPtz.IsFixedActive(sourceId)) return 0.02;
        // The unfiltered profile is used, so a profile that is not usable still supplies its
        // floors. With none at all, a default profile supplies them.
        var profile = AnyProfile(sourceId) ?? new PtzCapabilityProfile();
        return axis switch
        {
            MovementAxis.Pan => profile.MinMovePanSpeed,
            MovementAxis.Tilt => profile.MinMoveTiltSpeed,
            _ => profile.MinMoveZoomSpeed,
        };
    }

    /// <summary>The speeds the proof test steps through, from a near-still move upwards.</summary>
    private IReadOnlyList<double> StallSpeeds()
    {
        var p = Timing.Probe;
        var speeds = new List<double>();
        // The 1e-9 margin keeps float build-up from dropping the ceiling. Each speed is rounded to
        // 4 places, so 0.01 to 0.05 in steps of 0.01 gives exactly five speeds.
        for (var s = p.StallSpeedStart; s <= p.StallSpeedCeiling + 1e-9; s += p.StallSpeedStep)
            speeds.Add(Math.Round(s, 4));
        return speeds;
    }

    /// <summary>Run one Camera Action on one camera, controlling the lens directly. Blocks until
    /// <paramref name="ct"/> is cancelled or the movement finishes; then releases control and,
    /// when the movement returns to its start, ends there.</summary>
    public async Task<MovementResult> RunMovementAsync(CameraMovement movement, Guid sourceId,
        bool force = false, bool skipPositioning = false, bool oneShotDigital = false, CancellationToken ct = default)
    {
        // Positioning lives on the camera's own pairings; the rest of the definition is the movement's.
        if (!skipPositioning) movement = Movements.On(movement, sourceId);

        if (PackLockReason(movement, _o.Modules) is { } locked) return MovementResult.Refused(locked);
        if (movement.Shape == MovementShape.CrashZoom)
            return _o.TriggerCrashZoom(sourceId)
                ? MovementResult.Completed
                : MovementResult.Refused($"{_o.CameraLabel(sourceId)} has no picture yet for {movement.Name}.");
        if (movement.Shape == MovementShape.DollyZoom)
        {
            if (IsRunningMovement(sourceId)) return MovementResult.Refused("A movement is already running on that camera.");
            if (ProbingSourceId is not null && ProbingSourceId.Value == sourceId)
                return MovementResult.Refused("Motion calibration is running on that camera.");
            VirtualPtz.ReleaseActionWindow(sourceId);
            // The dolly is registered as an active movement so Stop and IsRunningMovement see it;
            // it is never digital.
            var dolly = new MovementState(_o.Clock.Now + TimeSpan.FromSeconds(movement.Seconds), movement.Id, false)
            { Cts = CancellationTokenSource.CreateLinkedTokenSource(ct) };
            lock (_gate) _activeMovements[sourceId] = dolly;
            try
            {
                return await _o.RunDollyZoom(movement, sourceId, dolly.Cts.Token).ConfigureAwait(false);
            }
            finally
            {
                // Only this run's own entry is removed, never a movement registered after it.
                lock (_gate) if (_activeMovements.TryGetValue(sourceId, out var current) && current == dolly) _activeMovements.Remove(sourceId);
            }
        }
        if (!HasPtzControls(sourceId)) return MovementResult.Refused("That camera does not report PTZ control.");
        if (IsRunningMovement(sourceId)) return MovementResult.Refused("A movement is already running on that camera.");
        // An action must not be a way around an operator's PTZ lock.
        if (!CanMove(sourceId, false, PtzCommandSource.CameraAction))
            return MovementResult.Refused("That camera cannot be moved right now.");
        // One camera is one body. A movement and a calibration on it would steer the same lens from two places.
        if (ProbingSourceId is not null && ProbingSourceId.Value == sourceId)
            return MovementResult.Refused("Motion calibration is running on that camera.");
        if (oneShotDigital && !CanRunDigitally(movement, sourceId))
            return MovementResult.Refused(movement.IsPushPull
                ? $"{_o.CameraLabel(sourceId)} cannot run {movement.Name} digitally: it needs a picture of 1080p or more, "
                  + $"with Auto-Frame off." : "Only a push or a pull can run digitally.");

        var digital = RunsDigitally(movement, sourceId, oneShotDigital);
        // Slowest is resolved after the digital decision, because the floor depends on whether the
        // crop or the lens moves.
        if (movement.ResolvedSlowest) movement = movement with { Speed = SlowestSpeed(movement.Axis, sourceId, digital) };
        MovementAvailability level;
        string reason;
        // A digital run does not consult the lens's availability.
        if (!digital) (level, reason) = Availability(movement.Requirements, sourceId);
        else (level, reason) = (MovementAvailability.Full, "");
        // Force only overrides Unavailable; Degraded runs either way.
        if (level == MovementAvailability.Unavailable && !force) return MovementResult.Refused(reason);

        double settle;
        if (VirtualPtz.IsFixedActive(sourceId))   // the crop has to finish moving before the frame is final
            settle = Math.Max(PresetSettleSeconds(sourceId), VirtualPtz.GlideSeconds(movement.Speed));
        else if (digital)                                          // the gesture lands while the wait ends
            settle = Math.Max(PresetSettleSeconds(sourceId), VirtualPtz.GlideSeconds(0.5));
        else settle = PresetSettleSeconds(sourceId);
        // The end time covers the whole movement including settles, so MovementTimeRemaining
        // counts down from the start.
        var state = new MovementState(_o.Clock.Now + TimeSpan.FromSeconds(CameraMovement.Duration(movement, settle)),
                                      movement.Id, digital)
        { Cts = CancellationTokenSource.CreateLinkedTokenSource(ct) };
        // Registered before any await, so a second request on this camera is refused by the
        // running-movement check.
        lock (_gate) _activeMovements[sourceId] = state;
        if (!digital) VirtualPtz.ReleaseActionWindow(sourceId);   // nothing left of the crop's window to return to
        if (level == MovementAvailability.Degraded && reason.Length > 0)
            _o.Announce($"{movement.Name} on {_o.CameraLabel(sourceId)}: {reason}", 4);

        try
        {
            if (!skipPositioning && movement.PreparationPresetIndex is { } preparation)
            {
                VirtualPtz.ReleaseActionWindow(sourceId);
                RecallPreset(sourceId, preparation, Timing.MovementPrepRecallSpeed);
                await Pause(settle, state).ConfigureAwait(false);
                if (movement.PreRollSeconds > 0) await Pause(movement.PreRollSeconds, state).ConfigureAwait(false);
            }

            // Lens settings go before any motion, so exposure, white balance and focus are set
            // when the move begins.
            await ApplyLensSettings(movement, sourceId, state).ConfigureAwait(false);

            switch (movement.Shape)
            {
                case MovementShape.Recall:
                    if (movement.IsPunchFromCurrent)
                    {
                        // Zoom in from exactly where the camera is now, without recalling a preset first.
                        if (VirtualPtz.IsFixedActive(sourceId))
                            await Pause(VirtualPtz.ZoomIn(sourceId, movement.ResolvedPunchFactor, movement.Speed), state)
                                .ConfigureAwait(false);
                        else await Crawl(sourceId, movement with
                        {
                            Axis = MovementAxis.Zoom, PositiveDirection = true,
                            Seconds = movement.ResolvedPunchSeconds,
                        }, state, digital: false).ConfigureAwait(false);
                        if (movement.DwellSeconds > 0) await Pause(movement.DwellSeconds, state).ConfigureAwait(false);
                    }
                    else
                    {
                        RecallPreset(sourceId, movement.TargetPresetIndex, (float)movement.Speed);
                        await Pause(settle, state).ConfigureAwait(false);
                        if (movement.DwellSeconds > 0) await Pause(movement.DwellSeconds, state).ConfigureAwait(false);
                    }
                    break;
                case MovementShape.Hold:
                    Halt(sourceId);
                    await Pause(movement.Seconds, state).ConfigureAwait(false);
                    break;
                case MovementShape.Crawl:
                    if (movement.ResolvedBreathes)
                        // A breath is a crawl out and back, repeated.
                        for (var leg = 0; leg < movement.ResolvedBreathCycles * 2; leg++)
                        {
                            var breath = movement with
                            {
                                PositiveDirection = leg % 2 == 0 ? movement.PositiveDirection : !movement.PositiveDirection
                            };
                            await Crawl(sourceId, breath, state, digital).ConfigureAwait(false);
                            // This only leaves the loop; Pause and Crawl already throw on
                            // cancellation.
                            if (state.Cancelled) break;
                        }
                    else await Crawl(sourceId, movement, state, digital).ConfigureAwait(false);
                    break;
                case MovementShape.Traverse:
                    RecallPreset(sourceId, movement.ToPresetIndex, (float)movement.Speed);
                    await Pause(settle, state).ConfigureAwait(false);
                    if (movement.DwellSeconds > 0) await Pause(movement.DwellSeconds, state).ConfigureAwait(false);
                    if (movement.ReturnsToStart)
                    {
                        // A journey starting where it already is has nothing to recall.
                        if (movement.TraverseStartsWhereItIs != true)
                        {
                            RecallPreset(sourceId, movement.FromPresetIndex, (float)movement.Speed);
                            await Pause(settle, state).ConfigureAwait(false);
                        }
                    }
                    break;
            }

            // A movement that ends on a preset goes there last, optically and digitally alike.
            if (movement.EndPresetIndex is { } endPreset)
            {
                VirtualPtz.ReleaseActionWindow(sourceId);
                RecallPreset(sourceId, endPreset, (float)movement.Speed);
                await Pause(settle, state).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { return MovementResult.Cancelled; }
        finally
        {
            // The camera is always halted, even on cancellation or an error, and only its own
            // entry is removed.
            Halt(sourceId);
            lock (_gate) if (_activeMovements.TryGetValue(sourceId, out var current) && current == state) _activeMovements.Remove(sourceId);
        }
        // A cancellation that lands after the last wait sets Cancelled without an exception, so it
        // is checked here.
        return state.Cancelled ? MovementResult.Cancelled : MovementResult.Completed;
    }

    /// <summary>Crawl one way for the movement's seconds at its speed. The speed is signed even where the
    /// direction is a toggle, because a negative speed is itself a direction.</summary>
    private async Task Crawl(Guid sourceId, CameraMovement movement, MovementState state, bool digital = false)
    {
        // A digital crawl opens the crop window before moving it.
        if (digital) VirtualPtz.BeginActionWindow(sourceId);

        // A virtual or digital crawl moves the crop. It may cover less of the move than asked, and the
        // movement then ends that much sooner.
        if (VirtualPtz.IsFixedActive(sourceId) || digital)
        {
            var speed = movement.SignedSpeed;   // a toggle's direction is carried by the sign
            var covered = VirtualPtz.Crawl(sourceId,
                movement.Axis == MovementAxis.Pan ? speed : 0,
                movement.Axis == MovementAxis.Tilt ? speed : 0,
                movement.Axis == MovementAxis.Zoom ? speed : 0,
                movement.Seconds);
            // The shortfall comes off the end time, so progress and time remaining stay true. For
            // example, 10 seconds asked and 6 covered moves EndsAt 4 seconds earlier.
            state.EndsAt -= TimeSpan.FromSeconds(Math.Max(0, movement.Seconds - covered));
            await Pause(covered, state).ConfigureAwait(false);
            Halt(sourceId);
            return;
        }

        var tCapability = Capability(sourceId);
        var rate = tCapability?.SafeCommandHz ?? Timing.UnmeasuredCommandRate;
        // The safe rate is held between 1 and 20 commands a second. For example, 5 Hz gives 0.2 s
        // between ticks, 50 Hz gives 0.05 s, and 0 Hz gives 1 s.
        var interval = 1.0 / Math.Max(1, Math.Min(20, rate));
        var deadline = _o.Clock.Now + TimeSpan.FromSeconds(movement.Seconds);
        var speedV = (float)movement.SignedSpeed;
        var slowest = movement.ResolvedSlowest;
        // Proof is kept per camera and per axis, not per movement, so a floor proven by one action
        // raises the start speed of every later slowest crawl on that axis for the life of this
        // controller.
        var proofKey = $"{sourceId}|{movement.Axis}";
        var direction = speedV < 0 ? -1.0F : 1.0F;
        // Only a recorded proof raises the starting speed.
        if (slowest)
        {
            bool known;
            double floor;
            lock (_gate) known = _provenSlowest.TryGetValue(proofKey, out floor);
            // A recorded floor only raises the speed's magnitude and never lowers it; the sign,
            // and with it the direction, is kept.
            if (known) speedV = direction * Math.Max(Math.Abs(speedV), (float)floor);
        }

        // The slowest speed is proven by the picture changing; until it does, the speed steps up
        // once per proof window.
        var proofWindow = TimeSpan.FromSeconds(Timing.CalibrationSlowTestSeconds);
        var proofStart = _o.Clock.Now;
        // Where the camera is, before any command — the frame later ones are compared against.
        var proofFrame = slowest ? _o.Frames.RawFrame(sourceId) : default(BgraFrame?);
        // With nothing to compare against, or when the speed was not set to Slowest possible, the
        // speed is trusted as given and no stepping up happens.
        var proven = !slowest || proofFrame is null;           // nothing to test against → trust the speed as-is

        while (_o.Clock.Now < deadline)
        {
            if (state.Cancelled) throw new OperationCanceledException();
            state.Cts.Token.ThrowIfCancellationRequested();

            if (!proven)
            {
                var now = _o.Frames.RawFrame(sourceId);
                // The picture changed, so the camera moves at this speed: record it as the floor.
                if (FrameDifference.Between(proofFrame, now, 24) > 0.015)
                {
                    proven = true;
                    // The magnitude is stored, so one floor serves both directions on the axis.
                    lock (_gate) _provenSlowest[proofKey] = Math.Abs(speedV);
                }
                else if (_o.Clock.Now - proofStart >= proofWindow)
                {
                    // Still here, so this speed went nowhere: try the next one up.
                    var next = StallSpeeds().Cast<double?>().FirstOrDefault(s => s > Math.Abs(speedV) + 0.0001);
                    if (next is { } step)
                    {
                        speedV = direction * (float)step;
                        // The new speed is judged against the frame taken when it started, so
                        // movement at the old speed does not count as proof.
                        proofFrame = now;               // fresh evidence for the next one, not the old
                        proofStart = _o.Clock.Now;      // and the proof has its full window again
                    }
                    else proven = true;                 // the top speed is the floor — keep it
                }
            }

            // Every tick sends the speed again as a Camera Action source. That re-checks the live
            // lock with that source, re-arms the watchdog, and raises no manual-move event.
            switch (movement.Axis)
            {
                case MovementAxis.Pan: PanTiltSpeed(sourceId, speedV, 0, PtzCommandSource.CameraAction); break;
                case MovementAxis.Tilt: PanTiltSpeed(sourceId, 0, speedV, PtzCommandSource.CameraAction); break;
                default: ZoomSpeed(sourceId, speedV, PtzCommandSource.CameraAction); break;
            }
            var remaining = deadline - _o.Clock.Now;
            if (remaining <= TimeSpan.Zero) break;
            // Sleep the shorter of the command interval and the time left, so the last command
            // does not run past the deadline.
            await _o.Clock.DelayAsync(TimeSpan.FromSeconds(Math.Min(interval, remaining.TotalSeconds)), state.Cts.Token).ConfigureAwait(false);
        }
        Halt(sourceId);
    }

    private async Task ApplyLensSettings(CameraMovement movement, Guid sourceId, MovementState state)
    {
        var commands = new List<PtzCommand>();
        // Only the Auto modes send commands; every other exposure or white-balance mode sends
        // nothing here.
        if (movement.Exposure == MovementExposureMode.Auto) commands.Add(new PtzCommand.ExposureAuto());
        if (movement.WhiteBalance == MovementWhiteBalanceMode.Auto) commands.Add(new PtzCommand.WhiteBalanceAuto());
        switch (movement.FocusMode)
        {
            case MovementFocusMode.Auto: commands.Add(new PtzCommand.AutoFocus()); break;
            case MovementFocusMode.Hold: commands.Add(new PtzCommand.ManualFocus()); break;
        }

        // Space the lens commands at a rate the camera is known to take.
        var spacing = LensCommandSpacing(sourceId).TotalSeconds;
        foreach (var command in commands)
        {
            SendCommand(command, sourceId);
            // Each command, including the last, is followed by a gap, so the first motion command
            // keeps the same spacing.
            await Pause(spacing, state).ConfigureAwait(false);
        }

        if (movement.WhiteBalance == MovementWhiteBalanceMode.Lock)
        {
            var locked = await HoldWhiteBalanceAsync(sourceId, state.Cts.Token).ConfigureAwait(false);
            // The hold may return without throwing when cancelled, so cancellation is checked
            // explicitly.
            if (state.Cancelled) throw new OperationCanceledException();
            if (!locked)
                _o.Announce($"{movement.Name} on {_o.CameraLabel(sourceId)}: the camera did not report its color, "
                    + "so its white balance was left as it is.", 4);
            await Pause(spacing, state).ConfigureAwait(false);
        }
    }

    private async Task Pause(double seconds, MovementState state)
    {
        if (seconds <= 0) return;
        // The wait is cut into slices so cancellation is noticed between them. For example, 2.5 s
        // with 1 s slices waits 1, 1, then 0.5.
        var step = Math.Max(0.01, Timing.MovementCancelSliceSeconds);
        var elapsed = 0.0;
        while (true)
        {
            if (state.Cancelled) throw new OperationCanceledException();
            state.Cts.Token.ThrowIfCancellationRequested();
            var slice = Math.Min(step, seconds - elapsed);
            if (slice <= 0) break;
            await _o.Clock.DelayAsync(TimeSpan.FromSeconds(slice), state.Cts.Token).ConfigureAwait(false);
            elapsed += slice;
        }
    }

    /// <summary>Arm a movement on a camera to run at a moment the operator chooses.</summary>
    public async Task<MovementResult> ArmMovementAsync(CameraMovement movement, Guid sourceId,
        MovementTiming timing, bool announce = true, double? trimmedSeconds = null, bool digital = false,
        CancellationToken ct = default)
    {
        // The movement this camera actually runs — its own positioning merged in — so the preset
        // gate below judges THIS camera's start, not the definition's possibly-unset one.
        movement = Movements.On(movement, sourceId);
        if (PackLockReason(movement, _o.Modules) is { } locked) return MovementResult.Refused(locked);
        if (digital && !CanRunDigitally(movement, sourceId))
            return MovementResult.Refused($"{_o.CameraLabel(sourceId)} cannot run {movement.Name} digitally.");
        if (!movement.SupportedTimings.Contains(timing))
            return MovementResult.Refused($"{movement.Name} cannot be {timing.DisplayName().ToLowerInvariant()}.");
        if (IsRunningMovement(sourceId)) return MovementResult.Refused("A movement is already running on that camera.");

        // Get it onto its start BEFORE it is committed.
        if (movement.PreparationPresetIndex is { } preparation)
        {
            // Only a movement with a preparation preset is refused on air, because only that one
            // moves the camera while arming.
            if (_o.IsCameraVisible(sourceId))
                return MovementResult.Refused(
                    $"{_o.CameraLabel(sourceId)} is on air. Arming moves it to the start position first, "
                    + "which the audience would see — cut away, then arm.");
            var settle = PresetSettleSeconds(sourceId);            // the camera's own, measured
            var prep = movement.PreparationSeconds(settle);
            // The preparation is registered as an active movement with no movement id, so other
            // movements are refused and Stop can cancel it.
            var state = new MovementState(_o.Clock.Now + TimeSpan.FromSeconds(prep), null, false)
            { Cts = CancellationTokenSource.CreateLinkedTokenSource(ct) };
            lock (_gate) _activeMovements[sourceId] = state;
            RecallPreset(sourceId, preparation, Timing.MovementPrepRecallSpeed);
            // Cancellation is swallowed here and checked below, after the camera's entry is
            // cleared.
            try { await _o.Clock.DelayAsync(TimeSpan.FromSeconds(prep), state.Cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            lock (_gate) if (_activeMovements.TryGetValue(sourceId, out var current) && current == state)
                    _activeMovements.Remove(sourceId);
            if (state.Cancelled || state.Cts.IsCancellationRequested) return MovementResult.Cancelled;
        }

        // A new arm replaces any earlier armed movement on this camera.
        lock (_gate) _armed[sourceId] = new ArmedMovement(Guid.NewGuid(), movement.Id, sourceId, timing, _o.Clock.Now, true, trimmedSeconds, digital);
        if (announce) _o.Announce(timing == MovementTiming.Armed
            ? $"{movement.Name} armed on {_o.CameraLabel(sourceId)} — it runs when you cut to it."
            : $"{movement.Name} ready on {_o.CameraLabel(sourceId)} — fire it when you want it.", 4);
        return MovementResult.Completed;
    }

    /// <summary>Run the movement that was armed on a camera. One way or the other, the camera is no
    /// longer armed once the operator has acted.</summary>
    public async Task<MovementResult> FireArmedMovementAsync(Guid sourceId, CancellationToken ct = default)
    {
        ArmedMovement? armed;
        lock (_gate) armed = _armed.GetValueOrDefault(sourceId);
        if (armed is null) return MovementResult.Refused("Nothing is armed on that camera.");

        // Resolved afresh: the definition may have changed since it was armed.
        var movement = Movements.Get(armed.MovementId);
        if (movement is null)
        {
            // An arm whose movement was deleted is cleared, not left waiting.
            lock (_gate) _armed.Remove(sourceId);
            return MovementResult.Refused("That movement no longer exists.");
        }

        // Resolved through THIS camera's own pairing, then trimmed by the live control.
        var fired = Movements.On(movement, sourceId).Trimmed(armed.TrimmedSeconds);
        // Disarmed before running, so the camera is never armed while its movement runs, or after
        // it fails.
        lock (_gate) _armed.Remove(sourceId);
        // No preparation: arming already put the camera on its start, so firing begins from exactly
        // where the operator aimed it. Re-recalling here would undo their framing.
        var run = fired with
        {
            PreRollSeconds = 0,
            FromPreset = fired.Shape == MovementShape.Traverse ? fired.ToPreset : fired.FromPreset,
        };
        // Positioning was already merged above, so the run skips it and the preparation recall.
        return await RunMovementAsync(run, sourceId, force: false, skipPositioning: true,
            oneShotDigital: armed.RunsDigitally, ct).ConfigureAwait(false);
    }

    /// <summary>Disarm without firing.</summary>
    public void DisarmMovement(Guid sourceId) { lock (_gate) _armed.Remove(sourceId); }

    /// <summary>The production control tells the controller its camera cut to air. Fires the
    /// camera's "on live" movement; returns null when it has none and the cut should proceed.</summary>
    public Task<MovementResult>? CameraDidGoLive(Guid sourceId, bool countsAsCue = false)
    {
        ArmedMovement? armed;
        lock (_gate) armed = _armed.GetValueOrDefault(sourceId);
        if (armed is null || !MovementTimings.GoingLiveFires(armed.Timing, countsAsCue)) return null;
        // Run off the caller's thread so the cut is not held by the movement's synchronous start;
        // it is given no cancellation token.
        return Task.Run(() => FireArmedMovementAsync(sourceId));
    }

    /// <summary>The Obsbot's client for this camera, minted on first use for its address and
    /// replaced when the address changes.</summary>
    public ObsbotOscClient? ObsbotClient(Guid sourceId)
    {
        if (ObsbotModelFor(sourceId) is null || State(sourceId) is not { } s) return null;
        // A manual VISCA host is preferred over a detected one.
        var host = s.Connection.ViscaHost.Length > 0 ? s.Connection.ViscaHost : s.Connection.DetectedViscaHost;
        if (host.Length == 0) return null;
        lock (_gate)
        {
            if (_osc.TryGetValue(sourceId, out var existing) && existing.host == host) return existing.client;
            // A client for an old address is disconnected and disposed before its replacement is
            // made.
            if (_osc.TryGetValue(sourceId, out var old)) { old.client.Disconnect(); old.client.Dispose(); }
            var fresh = OscFactory(host);
            _osc[sourceId] = (host, fresh);
            return fresh;
        }
    }

    public void ConnectObsbot(Guid sourceId) => ObsbotClient(sourceId)?.Connect();

    /// <summary>A fresh readback from the camera, on demand.</summary>
    public void RefreshObsbotReadback(Guid sourceId) => ObsbotClient(sourceId)?.RefreshReadback();

    private bool SendOsc(OscMessage? message, Guid sourceId)
    {
        if (message is null || ObsbotClient(sourceId) is not { } client) return false;
        client.Send(message);
        return true;
    }

    public bool SendOscAiMode(Guid sourceId, ObsbotTrackMode mode)
        => ObsbotModelFor(sourceId) == ObsbotModel.TailAir
           && ObsbotInfo.SupportedModel(mode) == ObsbotModel.TailAir
           && SendOsc(ObsbotOsc.TailAirSetAiMode(mode), sourceId);

    /// <summary>As <see cref="SetAiTrackingMode(Guid, ObsbotTrackMode)"/>, with the OSC path injectable,
    /// so the decision made here is testable without a camera on the network.</summary>
    public bool SetAiTrackingMode(Guid sourceId, ObsbotTrackMode mode, Func<Guid, ObsbotTrackMode, bool>? oscAiMode = null)
    {
        // Upper and Lower body modes only exist over OSC; without an OSC path they return false
        // and no VISCA is sent.
        if (mode is ObsbotTrackMode.Upper or ObsbotTrackMode.Lower)
            return oscAiMode is not null && oscAiMode(sourceId, mode);
        return SendAi(new PtzCommand.AiTrackingMode(mode), sourceId);
    }

    /// <summary>
    /// Set the camera's tracking mode. Upper body and Lower body go over the OSC channel; every other
    /// mode is a VISCA command.
    /// </summary>
    public bool SetAiTrackingMode(Guid sourceId, ObsbotTrackMode mode) => SetAiTrackingMode(sourceId, mode,
            (id, m) => SendOscAiMode(id, m));

    public bool SetAiTrackingSpeed(Guid sourceId, ObsbotTrackSpeed speed)
        => SendAi(new PtzCommand.AiTrackingSpeed(speed), sourceId);

    public bool SetObsbotAutoZoom(Guid sourceId, ObsbotAutoZoom framing)
        => SendAi(new PtzCommand.AiAutoZoom(framing), sourceId);

    public bool SetObsbotOnlyMe(Guid sourceId, bool on) => SendAi(new PtzCommand.AiOnlyMe(on), sourceId);

    /// <summary>The camera's own Record button.</summary>
    public bool SetObsbotRecording(Guid sourceId, bool on)
        => ObsbotModelFor(sourceId) switch
        {
            ObsbotModel.Tail2 => SendAi(new PtzCommand.CameraRecording(on), sourceId),
            ObsbotModel.TailAir => SendOsc(ObsbotOsc.TailAirSetRecording(on), sourceId),
            _ => false,
        };

    /// <summary>Ask the head to save one frame, on either head.</summary>
    public bool TakeObsbotSnapshot(Guid sourceId)
        => ObsbotModelFor(sourceId) switch
        {
            ObsbotModel.Tail2 => SendOsc(ObsbotOsc.Tail2Snapshot(), sourceId),
            ObsbotModel.TailAir => SendOsc(ObsbotOsc.TailAirSnapshot(), sourceId),
            _ => false,
        };

    public bool ResetObsbotGimbal(Guid sourceId) => SendOsc(ObsbotOsc.ResetGimbal(), sourceId);

    /// <summary>Point the gimbal at an absolute yaw and pitch, in degrees.</summary>
    public bool SetObsbotGimbal(Guid sourceId, int panDegrees, int pitchDegrees, int speed)
        => ObsbotModelFor(sourceId) is { } model
           && SendOsc(ObsbotOsc.SetGimMotorDegree(speed, panDegrees, pitchDegrees, model), sourceId);

    public bool SetObsbotZoom(Guid sourceId, int percent) => SendOsc(ObsbotOsc.SetZoom(percent), sourceId);

    public bool SetObsbotAutoExposure(Guid sourceId, bool on) => SendOsc(ObsbotOsc.SetAutoExposure(on), sourceId);
    public bool SetObsbotExposureCompensation(Guid sourceId, int tenthsOfEv)
        => SendOsc(ObsbotOsc.SetExposureCompensate(tenthsOfEv), sourceId);
    /// <summary>
    /// Only shutter denominators from the supported list are sent.
    /// </summary>
    public bool SetObsbotShutter(Guid sourceId, int denominator)
        => ObsbotOsc.ShutterDenominators.Contains(denominator) && SendOsc(ObsbotOsc.SetShutterSpeed(denominator), sourceId);
    public bool SetObsbotIso(Guid sourceId, int iso) => SendOsc(ObsbotOsc.SetIso(iso), sourceId);

    public bool SetObsbotAutoWhiteBalance(Guid sourceId, bool on) => SendOsc(ObsbotOsc.SetAutoWhiteBalance(on), sourceId);
    public bool SetObsbotColorTemperature(Guid sourceId, int kelvin) => SendOsc(ObsbotOsc.SetColorTemperature(kelvin), sourceId);

    public bool SetObsbotAutoFocus(Guid sourceId, bool on) => SendOsc(ObsbotOsc.SetAutoFocus(on), sourceId);
    public bool SetObsbotManualFocus(Guid sourceId, int value) => SendOsc(ObsbotOsc.SetManualFocus(value), sourceId);

    /// <summary>Which axes and values a slow move runs.</summary>
    public (float Pan, float Tilt, float Zoom) SlowMoveVector(SlowMoveKind kind)
    {
        var speed = Timing.SlowPanTiltSpeed; var zoom = Timing.SlowZoomSpeed;
        return kind switch
        {
            SlowMoveKind.PanLeft => (speed, 0, 0),
            SlowMoveKind.PanRight => (-speed, 0, 0),
            SlowMoveKind.TiltUp => (0, speed, 0),
            SlowMoveKind.TiltDown => (0, -speed, 0),
            SlowMoveKind.ZoomIn => (0, 0, zoom),
            _ => (0, 0, -zoom),
        };
    }

    /// <summary>
    /// Move the camera slowly for a given time, at least one second, then stop.
    /// </summary>
    public async Task<bool> SlowMoveAsync(Guid sourceId, SlowMoveKind kind, double seconds, CancellationToken ct = default)
    {
        if (!HasPtzControls(sourceId)) return false;

        var (pan, tilt, zoom) = SlowMoveVector(kind);
        if (zoom != 0) StartContinuousZoomCrawl(sourceId, zoom);
        else StartContinuousPanTiltCrawl(sourceId, pan, tilt);
        // A slow move always runs at least one second.
        try { await _o.Clock.DelayAsync(TimeSpan.FromSeconds(Math.Max(1, seconds)), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { Halt(sourceId); return true; }
        Halt(sourceId);
        return true;
    }

    /// <summary>Move at the given speeds for a time, then stop. What the API asks for.</summary>
    public async Task ApiMoveAsync(Guid sourceId, float pan, float tilt, float zoom,
        double? seconds = null, CancellationToken ct = default)
    {
        // The duration is held between 0 and the API maximum. The speeds are held to ±1 and sent
        // as manual, so the live lock and manual-move events apply.
        var duration = Math.Clamp(seconds ?? Timing.ApiMoveDefaultSeconds, 0, Timing.ApiMoveMaxSeconds);
        if (pan != 0 || tilt != 0)
            PanTiltSpeed(sourceId, Math.Clamp(pan, -1f, 1f), Math.Clamp(tilt, -1f, 1f), PtzCommandSource.Manual);
        if (zoom != 0)
            ZoomSpeed(sourceId, Math.Clamp(zoom, -1f, 1f), PtzCommandSource.Manual);
        try { await _o.Clock.DelayAsync(TimeSpan.FromSeconds(duration), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // The camera is halted even when the wait was cancelled.
        Halt(sourceId);
    }

    /// <summary>The slow move a direction name asks for. Unrecognised names pan left.</summary>
    public static SlowMoveKind SlowPanKindFor(string? direction) => direction?.ToLowerInvariant() switch
    {
        "right" => SlowMoveKind.PanRight,   "up" => SlowMoveKind.TiltUp,   "down" => SlowMoveKind.TiltDown,
        _ => SlowMoveKind.PanLeft,
    };

    /// <summary>How long a slow move asked for by the API runs, within its limits.</summary>
    public double ApiSlowMoveSeconds(double? requested)
    {
        return Math.Clamp(requested ?? Timing.SlowMoveSeconds, 1, Timing.ApiSlowMoveMaxSeconds);
    }

    /// <summary>A cue's amount, as a crawl rate per second: 100 is full speed, so small
    /// amounts drift slowly and 100 matches a held stick. Pan+/tilt+/zoom+ move RIGHT/UP/IN,
    /// matching the manual controls, Camera Actions and calibration — nothing else in Studio may use
    /// it differently. The sign is re-applied by the caller; errors here silently PTZ-move
    /// the wrong way.</summary>
    public static float CuePanSpeed(int signedAmount)
        => Math.Clamp(Math.Abs(signedAmount) / 100f, 0.05f, 1f) * (signedAmount < 0 ? 1 : -1);

    public static float CueTiltSpeed(int signedAmount)
        => Math.Clamp(Math.Abs(signedAmount) / 100f, 0.05f, 1f) * (signedAmount < 0 ? -1 : 1);

    /// <summary>
    /// The amount is clamped to 0.05–1 whatever its sign, so 0 still zooms at 0.05.
    /// </summary>
    public static float CueZoomSpeed(bool zoomIn, int amount)
        => (zoomIn ? 1 : -1) * Math.Clamp(amount / 100f, 0.05f, 1f);

    public void Dispose()
    {
        List<Lane> lanes;
        lock (_gate)
        {
            // Dispose runs once; later calls return at once.
            if (_disposed) return;
            _disposed = true;

            lanes = _lanes.Values.ToList();
            _lanes.Clear();
            foreach (var r in _readbacks.Values) r.Dispose();
            _readbacks.Clear();
            foreach (var wb in _wbHolders.Values) wb.Dispose();
            _wbHolders.Clear();
        }

        Settle.StopAll();
        StopAllCinematic();
        // Lanes are disposed outside the lock, after settle watches and cinematic runs are
        // stopped.
        foreach (var lane in lanes)
        {
            lane.Executor.Dispose();
            lane.Dispatcher?.Dispose();
        }
    }

    /// <summary>
    /// Why a movement may not start, given what the operator's locks allow. <c>null</c> means it may run.
    /// </summary>
    public static string? PackLockReason(CameraMovement movement, IPtzModuleGate gate)
        => CameraMovement.PackLockReason(movement, gate);

    /// <summary>The camera's in-flight movement, or null.</summary>
    private MovementState? ActiveMovement(Guid sourceId)
    { lock (_gate) return _activeMovements.GetValueOrDefault(sourceId); }

    /// <summary>One camera's command path: its transport dispatcher, when it has one, and its executor.</summary>
    private sealed class Lane(PtzDispatcher? dispatcher, PtzCameraExecutor executor)
    {
        public PtzDispatcher? Dispatcher { get; } = dispatcher;
        public PtzCameraExecutor Executor { get; } = executor;
    }
}
