/*
 * Turns audio-device, engine and recording events into debounced timers and resilience decisions,
 * and queues host actions without touching audio itself. Event methods update the Snapshot or the
 * device list and set due times on the injected monotonic clock. Tick fires due timers in a fixed
 * order and returns the queued actions. Device loss and return go through the shared state
 * machine, whose events are kept in a short history. A fallback gate set whenever this controller
 * asks for a device switch makes later event handlers ignore or suppress changes until the switch
 * settles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Pure decision core of the v12 five-layer audio resilience (§8.4). All timers are evaluated against
/// an injected monotonic clock (SPEC §9.8); the caller performs the returned actions off the clock.
/// Pure and deterministic → exhaustively testable (Appendix B).
/// </summary>
public sealed class AudioResilienceController
{
    /// <summary>
    /// Mutable record of what the host reports about the graph and the user's choices; every
    /// decision reads it, and the controller itself changes only a few members as side effects of
    /// events.
    /// </summary>
    public sealed class Snapshot
    {
        /// <summary>
        /// Defaults to true, so a fresh controller allows restarts until the host says otherwise.
        /// </summary>
        public bool ShouldBeRunning { get; set; } = true;
        public string? SelectedName { get; set; }
        public string? SelectedId { get; set; }
        public string? IntendedName { get; set; }
        public string? FallbackDeviceName { get; set; }
        public Guid? FallbackCameraId { get; set; }
        public bool CameraHasLivePlayer { get; set; }
        public bool GraphExists { get; set; }
        public bool EngineRunning { get; set; } = true;
        public bool Recording { get; set; }
        public bool DeliberateSilence { get; set; }
        public string? SilencedDeviceName { get; set; }
    }

    private readonly IClock _clock;
    /// <summary>
    /// Read through the delegate on every use, so changed timings apply from the next scheduling
    /// call and are not fixed at construction.
    /// </summary>
    private readonly Func<AudioTimings> _timings;
    public AudioResilienceStateMachine Machine { get; }
    public Snapshot State { get; }
    public bool CameraBackupEngaged { get; private set; }
    public bool HalReconnecting { get; private set; }
    public bool Unstable { get; private set; }
    public int RapidAttempts { get; private set; }
    /// <summary>
    /// Pending host actions, filled by both timer handlers and synchronous calls and emptied only
    /// by Tick or Drain.
    /// </summary>
    private readonly List<AudioAction> _out = new();

    public AudioResilienceController(IClock clock, Func<AudioTimings> timings, AudioResilienceStateMachine? machine = null)
    {
        _clock = clock;
        _timings = timings;
        Machine = machine ?? new AudioResilienceStateMachine();
        State = new Snapshot();
    }

    /// <summary>Records the current device snapshot the controller derives metadata from.</summary>
    public void SetDevices(IReadOnlyList<AudioDeviceInfo> devices) => _devices = devices;
    /// <summary>
    /// Starts empty, so Present reports every name missing until SetDevices, OnDeviceListChanged or
    /// Boot supplies a list.
    /// </summary>
    private IReadOnlyList<AudioDeviceInfo> _devices = Array.Empty<AudioDeviceInfo>();

    private TimeSpan Now => _clock.Monotonic;
    /// <summary>
    /// Matches by exact name, not id, so a device that reappears with a new id still counts as
    /// present.
    /// </summary>
    private bool Present(string? name) => name is not null && _devices.Any(d => d.Name == name);

    /// <summary>
    /// Opens a window after a requested switch, e.g. debounce 0.5 s plus extra 1 s at monotonic 10
    /// s gives a gate until 11.5 s; while it is open, configuration changes and HAL restarts are
    /// ignored and debounced changes are marked suppressed.
    /// </summary>
    public void RaiseFallbackGate()
    {
        var t = _timings();
        _fallbackGateUntil = Now + t.DeviceTopologyDebounce + t.FallbackGateExtra;
    }
    private bool FallbackInFlight => _fallbackGateUntil is { } g && Now < g;

    /// <summary>A deliberate user device pick: apply, clear silence, reset debouncer, arm gate (§8.4).</summary>
    public void OnDevicePicked(string name)
    {
        // Clearing silence here means a later device-list pass won't schedule a silence-only
        // rebuild for the old device.
        State.DeliberateSilence = false;
        State.SilencedDeviceName = null;
        // Camera backup is released before the new device is applied, and only when it was
        // engaged.
        if (CameraBackupEngaged) { CameraBackupEngaged = false; _out.Add(new AudioAction(AudioActionKind.ReleaseCameraBackup)); }
        // The machine sees the pick both as a reconnection of this name and as a user choice; both
        // sets of events go to the Events history.
        Emit(Machine.HandleDeviceReconnected(name, Now));
        Emit(Machine.HandleUserPickedDifferentDevice(name, Now));
        Machine.MarkActive(name);
        RaiseFallbackGate();
    }

    public void OnRecordingChanged(bool recording)
    {
        State.Recording = recording;
        // A change that arrived during recording was dropped; once recording stops, one
        // device-change pass is scheduled a debounce later, even if the dropped change was a
        // property change.
        if (!recording && _suppressedChange)
        {
            _suppressedChange = false;
            _deviceChangeDue = Now + _timings().DeviceTopologyDebounce;
        }
    }

    public void OnEngineRunning() { State.EngineRunning = true; HalReconnecting = false; }

    public void OnDeviceListChanged(IReadOnlyList<AudioDeviceInfo> devices)
    {
        _devices = devices;
        // Each new list pushes the due time out again, so a burst of changes yields one
        // HandleDeviceChange after the last one settles.
        _deviceChangeDue = Now + _timings().DeviceTopologyDebounce;
    }

    public void OnSelectedDevicePropertyChanged(bool stillEnumerated, bool alive)
    {
        _propStillEnumerated = stillEnumerated;
        _propAlive = alive;
        // Only the latest flags are kept; a burst resets the debounce and only the final state is
        // acted on.
        _propertyDue = Now + _timings().DeviceTopologyDebounce;
    }

    public void OnEngineConfigurationChanged()
    {
        // Any of these conditions drops the change outright instead of deferring it as the
        // debounced handlers do.
        if (State.DeliberateSilence || State.Recording || Machine.GracedDeviceNames().Count > 0 || FallbackInFlight)
            return;
        var selected = State.SelectedName;
        // A selected name missing from the list goes down the loss path; otherwise the engine
        // restarts after RestartDebounce.
        if (selected is not null && !Present(selected))
        {
            HandleDeviceLostWithGrace(selected);
            return;
        }
        ScheduleRestart();
    }

    /// <summary>
    /// Each call moves the due time later, so only the last call in a burst sets when the restart
    /// runs.
    /// </summary>
    public void ScheduleRestart() => _restartDue = Now + _timings().RestartDebounce;

    public void OnHalRestart()
    {
        // Set even when the rebuild below is skipped; only OnEngineRunning clears it.
        HalReconnecting = true;
        if (State.Recording || FallbackInFlight || Machine.GracedDeviceNames().Count > 0) return;
        ScheduleCoalescedRebuild(requireSilence: false);
    }

    /// <summary>Boot: resolve a saved device by NAME + stability gate (§8.7); returns the name to select.</summary>
    public string? Boot(string? savedName, IReadOnlyList<AudioDeviceInfo> devices)
    {
        _devices = devices;
        // Resolution uses device names only; the resolver's single event is recorded like machine
        // events.
        var (resolved, evt) = AudioResilienceStateMachine.ResolveBootResume(savedName, devices.Select(d => d.Name).ToList());
        Emit(new[] { evt });
        return resolved;
    }

    /// <summary>Drains due timers and returns actions for the host.</summary>
    public IReadOnlyList<AudioAction> Tick()
    {
        // Each timer is cleared before its handler runs, and the handlers run in this order, so a
        // rebuild scheduled by the device-change handler can fire in the same tick when its delay
        // is already up.
        var now = Now;
        // Grace expiry runs only while the host sets ExpireGrace; the machine gets the current
        // fallback name for any expiring device.
        if (ExpireGrace) Emit(Machine.TickGraceTimer(now, _ => State.FallbackDeviceName));
        if (_deviceChangeDue is { } dd && now >= dd) { _deviceChangeDue = null; HandleDeviceChange(); }
        if (_propertyDue is { } pd && now >= pd) { _propertyDue = null; HandlePropertyChange(); }
        if (_rebuildDue is { } rd && now >= rd)
        {
            _rebuildDue = null;
            // Any rebuild is dropped while recording, and a silence-only rebuild is dropped if
            // silence ended before it fired.
            if (!State.Recording && (!_rebuildNeedsSilence || State.DeliberateSilence))
                _out.Add(new AudioAction(AudioActionKind.CoalescedRebuild, RequireSilence: _rebuildNeedsSilence));
        }
        if (_restartDue is { } rsd && now >= rsd)
        {
            _restartDue = null;
            if (State.ShouldBeRunning && !State.Recording) RestartWithBackoff();
        }
        // A shared empty array avoids an allocation on idle ticks.
        if (_out.Count == 0) return Array.Empty<AudioAction>();
        var copy = _out.ToArray();
        _out.Clear();
        return copy;
    }

    private void ScheduleCoalescedRebuild(bool requireSilence)
    {
        _rebuildNeedsSilence = requireSilence;
        // ??= keeps the first due time, so later requests coalesce into it, but the latest
        // requireSilence wins: a silence-only request followed by a plain one yields a plain
        // rebuild.
        _rebuildDue ??= Now + _timings().CoalescedRebuildDelay;
    }

    private void RestartWithBackoff()
    {
        var t = _timings();
        // The helper returns whether to restart now, the updated rapid-attempt count and whether
        // the instability threshold was crossed.
        var (emit, attempts, tripped) = AudioHealth.EvaluateRestartBackoff(
            _lastRestartAt, Now, t.RestartBackoff, RapidAttempts, t.RestartInstabilityThreshold);
        RapidAttempts = attempts;
        if (emit)
        {
            _lastRestartAt = Now;
            Unstable = false;
            _out.Add(new AudioAction(AudioActionKind.Restart));
        }
        else if (tripped)
        {
            Unstable = true;
            _out.Add(new AudioAction(AudioActionKind.FlagInstability));
        }
    }

    private void HandlePropertyChange()
    {
        // Suppressed, not queued: the only re-arm is OnRecordingChanged, which schedules a
        // device-change pass, not a property pass.
        if (State.Recording || FallbackInFlight) { _suppressedChange = true; return; }
        if (!_propStillEnumerated)
        {
            var selected = State.SelectedName;
            if (selected is not null) HandleDeviceLostWithGrace(selected);
            return;
        }
        // A device that is still listed but not alive is left alone rather than restarted.
        if (!_propAlive) return; // hidden IO process (Zoom/Discord): deliberately not an error
        RestartWithBackoff();
    }

    private void HandleDeviceChange()
    {
        if (State.Recording || FallbackInFlight) { _suppressedChange = true; return; }
        // Priority order: a graced device's return, then the intended device, then a silenced
        // device's return, then loss or id change of the current selection; the first match ends
        // the pass.
        foreach (var name in Machine.GracedDeviceNames())
        {
            if (!Present(name)) continue;
            var evs = Machine.HandleDeviceReconnected(name, Now);
            Emit(evs);
            // Only the first graced device that actually recovers is handled; a present device
            // whose reconnection is not a recovery lets the loop go on.
            if (evs.Any(e => e is ResilienceEvent.RecoveredFromGrace))
            {
                var dev = _devices.First(d => d.Name == name);
                // If the graph is still built on this exact id and should run, it resumes in
                // place; otherwise it is re-selected by name behind the fallback gate.
                if (State.GraphExists && State.SelectedId == dev.Id && State.ShouldBeRunning)
                    _out.Add(new AudioAction(AudioActionKind.SoftResume, name));
                else
                {
                    RaiseFallbackGate();
                    _out.Add(new AudioAction(AudioActionKind.SelectDevice, name));
                }
                return;
            }
        }
        // The intended device is re-selected as soon as it is back, even while a fallback is in
        // use.
        if (State.IntendedName is { } intended && Present(intended) && intended != State.SelectedName)
        {
            RaiseFallbackGate();
            _out.Add(new AudioAction(AudioActionKind.SelectDevice, intended));
            return;
        }
        // A returning silenced device doesn't end silence here; the rebuild requires silence still
        // to hold when it fires.
        if (State.DeliberateSilence && State.SilencedDeviceName is { } silenced && Present(silenced))
        {
            ScheduleCoalescedRebuild(requireSilence: true);
            return;
        }
        var current = State.SelectedName;
        if (current is null) return;
        var found = _devices.FirstOrDefault(d => d.Name == current);
        if (found is null)
        {
            HandleDeviceLostWithGrace(current);
            return;
        }
        // Same name with a different id gets a rebuild instead of the loss path.
        if (found.Id != State.SelectedId)
            ScheduleCoalescedRebuild(requireSilence: false);
    }

    /// <summary>Loss: grace + fallback + camera backup (§8.4 layer 1b; SRS AUX-2.4/AUX-2.5/CAM-2.8).</summary>
    public void HandleDeviceLostWithGrace(string? name)
    {
        // Blocks re-entry while a loss is being handled; the finally clause resets it even if a
        // step throws.
        if (_lostGuard) return;
        _lostGuard = true;
        try
        {
            // Grace length is re-read on each loss and passed as whole seconds, so 2.9 s becomes 2
            // before ClampGrace.
            Machine.GraceDuration = AudioTimings.ClampGrace((int)_timings().GraceDuration.TotalSeconds);
            Emit(Machine.HandleDeviceDisconnected(name!, Now));
            var fallback = State.FallbackDeviceName;
            // The fallback is used only when named, different from the lost device and present; a
            // fallback equal to the lost name falls through to the camera check.
            if (fallback is not null && fallback.Length > 0 && fallback != name && Present(fallback))
            {
                RaiseFallbackGate();
                _out.Add(new AudioAction(AudioActionKind.SelectDevice, fallback, null, false));
                return;
            }
            // Camera backup needs both a camera id and a live player.
            if (State.FallbackCameraId is { } camId && State.CameraHasLivePlayer)
            {
                CameraBackupEngaged = true;
                _out.Add(new AudioAction(AudioActionKind.EngageCameraBackup, Camera: camId));
                return;
            }
            // With no fallback, the engine is soft-stopped, except while recording, when only the
            // machine is told of the loss.
            if (!State.Recording)
            {
                State.EngineRunning = false;
                _out.Add(new AudioAction(AudioActionKind.SoftStop, name));
            }
        }
        finally { _lostGuard = false; }
    }

    /// <summary>Grace expiry / manual disconnect: fallback or deliberate silence (§8.4).</summary>
    public void ApplyFallbackOrSilence(string? lostName)
    {
        // Selection is cleared first, so after silence a device-change pass finds no current
        // device to check.
        State.SelectedName = null;
        State.SelectedId = null;
        var fallback = State.FallbackDeviceName;
        if (fallback is not null && fallback.Length > 0 && fallback != lostName && Present(fallback))
        {
            RaiseFallbackGate();
            _out.Add(new AudioAction(AudioActionKind.SelectDevice, fallback, null, false));
            return;
        }
        if (State.FallbackCameraId is { } camId && State.CameraHasLivePlayer)
        {
            CameraBackupEngaged = true;
            _out.Add(new AudioAction(AudioActionKind.EngageCameraBackup, Camera: camId));
            return;
        }
        // Last resort: silence is marked and the lost name kept, so HandleDeviceChange schedules a
        // silence rebuild when that device returns.
        State.DeliberateSilence = true;
        State.SilencedDeviceName = lostName;
        _out.Add(new AudioAction(AudioActionKind.ApplySilence, lostName));
    }

    private readonly List<ResilienceEvent> _events = new();
    public IReadOnlyList<ResilienceEvent> Events => _events;
    public bool ExpireGrace { get; set; }

    private void Emit(IEnumerable<ResilienceEvent> events)
    {
        foreach (var e in events)
        {
            _events.Add(e);
            // Keeps the 20 newest events; the 21st evicts the oldest.
            if (_events.Count > 20) _events.RemoveAt(0);
        }
    }

    private bool _suppressedChange;
    private bool _lostGuard;
    private TimeSpan? _fallbackGateUntil;
    private TimeSpan? _deviceChangeDue;
    private TimeSpan? _propertyDue;
    private TimeSpan? _restartDue;
    private TimeSpan? _rebuildDue;
    private bool _rebuildNeedsSilence;
    private TimeSpan? _lastRestartAt;

    private bool _propStillEnumerated = true;
    private bool _propAlive = true;

    /// <summary>Returns and clears pending actions generated synchronously (e.g. by ApplyFallbackOrSilence).</summary>
    public IReadOnlyList<AudioAction> Drain()
    {
        // Unlike Tick, fires no timers and always returns a new array, even when empty.
        var copy = _out.ToArray();
        _out.Clear();
        return copy;
    }
}
