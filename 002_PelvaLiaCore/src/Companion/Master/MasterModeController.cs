/*
 * Keeps at most one device in control of Master Mode, plus a set of devices allowed to watch the
 * multi-view. Incoming requests become pending entries that the operator grants or rejects.
 * Granting control sends the grant and the command deck, then starts two timers whose callbacks
 * push studio state and preview images to the holder and the watchers. The holder, the pending
 * list, the watcher set, the reconnect claims and the last sent decks are shared state guarded by
 * _gate, which nested calls such as GiveMasterControl into Revoke re-enter on the same thread. A
 * dropped holder leaves a claim that TryRestoreOnReconnect can turn back into control, and the
 * holder's commands are dispatched to the action interface.
 */
using System.Text.Json;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// Owns who holds Master Mode, the grant/request/revoke handshake, the multi-view grant, the command deck, and
/// the periodic updates. It performs commands through <see cref="IMasterModeActions"/> and reaches the studio
/// through <see cref="IMasterModeStudio"/>.
/// </summary>
public sealed class MasterModeController : IMasterControl, ICompanionMasterHost, IDisposable
{
    private readonly CompanionCameraManager _manager;
    private readonly IMasterModeStudio _studio;
    private readonly IMasterModeActions _actions;
    private readonly CommandDeckBuilder? _deck;
    private readonly ICompanionSettings _settings;
    private readonly ICompanionSender _sender;
    private readonly ICompanionModuleGate _gateModules;
    private readonly TimeProvider _time;
    /// <summary>
    /// Lock for the holder, the pending list, the watcher set, the claims, the sent decks and the
    /// preview flag; C# lock is re-entrant, so the methods below can call one another while holding
    /// it.
    /// </summary>
    private readonly object _gate = new();

    // Device ids only, which survives the device going away.
    private readonly HashSet<Guid> _previousHolders = new();
    /// <summary>
    /// The last deck JSON sent to each holder, compared by SendCommandDeck when onlyIfChanged is
    /// set; RevokeFromDevice drops the entry.
    /// </summary>
    private readonly Dictionary<Guid, string> _lastSentDecks = new();
    /// <summary>
    /// Open requests of both kinds, control and multi-view, in arrival order; each carries its own
    /// Id, which GrantRequest and RejectRequest look up.
    /// </summary>
    private readonly List<PendingMasterModeRequest> _pending = new();
    /// <summary>
    /// Devices granted multi-view; PreviewRecipients still checks each one's connection before
    /// sending to it.
    /// </summary>
    private readonly HashSet<Guid> _multiView = new();

    /// <summary>
    /// The repeating timer that drives Tick.
    /// </summary>
    private ITimer? _stateTimer;
    /// <summary>
    /// The one-shot timer for the first send after StartUpdates.
    /// </summary>
    private ITimer? _firstTimer;
    /// <summary>
    /// Ticks since the last thumbnail refresh, reset by StartUpdates and whenever Tick triggers a
    /// refresh.
    /// </summary>
    private int _counter;
    /// <summary>
    /// True while GenerateAndSendAsync runs, so further TriggerThumbnailRefresh calls are dropped
    /// rather than queued.
    /// </summary>
    private bool _sendingPreviews;

    public MasterModeController(
        CompanionCameraManager manager,
        ICompanionSender sender,
        IMasterModeStudio studio,
        IMasterModeActions actions,
        ICompanionSettings settings,
        ICompanionModuleGate gate,
        CommandDeckBuilder? deck = null,
        TimeProvider? time = null)
    {
        _manager = manager;
        _sender = sender;
        _studio = studio;
        _actions = actions;
        _settings = settings;
        _gateModules = gate;
        _deck = deck;
        // A supplied TimeProvider drives the timers and the request timestamps; without one the
        // system clock is used.
        _time = time ?? TimeProvider.System;

        // Registers with the camera manager and listens for shooting changes so hold-to-watch can
        // follow the holder's camera.
        manager.Master = this;
        manager.ShootingStateChanged += OnShootingStateChanged;
        // Wired into the mode registry only when the manager has one.
        if (manager.Modes is not null)
            manager.Modes.MasterControl = this;
    }

    /// <summary>
    /// Null when no device holds control; the setter is used only under _gate in this class.
    /// </summary>
    public Guid? MasterModeDeviceId { get; private set; }

    /// <summary>
    /// Raised for each new multi-view request.
    /// </summary>
    public event Action<PendingMasterModeRequest>? RequestArrived;
    public event Action<Guid, string>? Held;

    public IReadOnlyList<PendingMasterModeRequest> PendingRequests
    {
        // Returns a copy taken under the lock, so callers can enumerate it while grants and
        // rejections change the list.
        get { lock (_gate) return _pending.ToList(); }
    }

    public IReadOnlySet<Guid> MultiViewDeviceIds
    {
        get { lock (_gate) return _multiView.ToHashSet(); }
    }

    public bool HoldsMasterMode(Guid deviceId) => MasterModeDeviceId == deviceId;

    /// <summary>
    /// The holder counts as well, so it never needs a separate multi-view grant.
    /// </summary>
    public bool CanSeeMultiView(Guid deviceId) =>
        MasterModeDeviceId == deviceId || _multiView.Contains(deviceId);

    /// <summary>The devices to send previews to, the holder first, with no one twice.</summary>
    public IReadOnlyList<Guid> PreviewRecipients()
    {
        var recipients = new List<Guid>();
        lock (_gate)
        {
            // The holder goes first, and only when connected with a connection id.
            if (MasterModeDeviceId is { } holder)
            {
                var rec = _manager.Camera(holder);
                if (rec is { IsConnected: true, ConnectionId: not null })
                    recipients.Add(holder);
            }
            foreach (var id in _multiView)
            {
                // Skips the holder if it is also a watcher, so it gets each message once. Example:
                // holder A with watchers A and B gives [A, B], not [A, B, A].
                if (recipients.Contains(id)) continue;
                var rec = _manager.Camera(id);
                if (rec is { IsConnected: true, ConnectionId: not null })
                    recipients.Add(id);
            }
        }
        return recipients;
    }

    /// <summary>
    /// Every outgoing message passes through CompanionSend.Fire with an optional flat string
    /// payload.
    /// </summary>
    private void Send(Guid deviceId, string type, IReadOnlyDictionary<string, string>? payload = null) =>
        CompanionSend.Fire(_sender, deviceId, type, payload);

    /// <summary>
    /// Builds a one-entry payload such as {"reason": "Request denied"}.
    /// </summary>
    private static Dictionary<string, string> One(string key, string value) => new() { [key] = value };

    // ---- requests ------------------------------------------------------------------------

    public void HandleMultiViewRequest(Guid deviceId, bool registered)
    {
        lock (_gate)
        {
            // Unknown devices are ignored with no reply.
            var rec = _manager.Camera(deviceId);
            if (rec is null) return;

            // A repeat request from an existing watcher just gets the grant message again, with no
            // new pending entry.
            if (_multiView.Contains(deviceId))
            {
                Send(deviceId, "companionMultiViewGranted");
                return;
            }
            // A second multi-view request while one is pending is dropped, so the operator sees
            // one entry per device.
            if (_pending.Any(r => r.DeviceId == deviceId && r.Kind == MasterModeRequestKind.MultiView))
                return;

            var request = new PendingMasterModeRequest
            {
                DeviceId = deviceId,
                CameraName = rec.AssignedName,
                RequestedAt = _time.GetUtcNow(),
                Kind = MasterModeRequestKind.MultiView,
            };
            _pending.Add(request);
            // Raised inside the lock; a handler that calls GrantRequest on the same thread
            // re-enters _gate instead of blocking.
            RequestArrived?.Invoke(request);
        }
    }

    public void RevokeMultiView(Guid deviceId)
    {
        lock (_gate)
        {
            // A device that is not a watcher gets nothing sent.
            if (!_multiView.Remove(deviceId)) return;
            Send(deviceId, "companionMultiViewRevoked");

            // The last multi-view watcher and no holder left: stop the updates that were running for it.
            if (MasterModeDeviceId is null && _multiView.Count == 0)
                StopUpdates();
        }
    }

    public void GrantRequest(Guid requestId)
    {
        lock (_gate)
        {
            // The request is removed before any check, so granting one for a device that has since
            // dropped uses it up silently.
            var index = _pending.FindIndex(r => r.Id == requestId);
            if (index < 0) return;
            var request = _pending[index];
            _pending.RemoveAt(index);

            // A multi-view grant restarts the timers through StartUpdates, which also resets the
            // tick counter and the preview flag.
            if (request.Kind == MasterModeRequestKind.MultiView)
            {
                var rec = _manager.Camera(request.DeviceId);
                if (rec is null || !rec.IsConnected) return;
                _multiView.Add(request.DeviceId);
                Send(request.DeviceId, "companionMultiViewGranted");
                StartUpdates();
                return;
            }

            var control = _manager.Camera(request.DeviceId);
            // Control needs an active, connected device. Multi-view only needs a connected one.
            if (control is null || !control.IsConnected || control.Status != CompanionCameraStatus.Active) return;
            // The old holder is revoked before the new one is set. RevokeFromDevice clears
            // MasterModeDeviceId and can stop the updates, so doing it afterwards would wipe the new
            // holder.
            if (MasterModeDeviceId is { } previous && previous != request.DeviceId)
                RevokeFromDevice(previous);
            MasterModeDeviceId = request.DeviceId;
            SendGranted(request.DeviceId);
            StartUpdates();
        }
    }

    public void RejectRequest(Guid requestId, string reason = "Request denied")
    {
        lock (_gate)
        {
            var index = _pending.FindIndex(r => r.Id == requestId);
            if (index < 0) return;
            var request = _pending[index];
            _pending.RemoveAt(index);

            // The rejection type follows the request kind, and the reason rides in the payload.
            var type = request.Kind == MasterModeRequestKind.MultiView
                ? "companionMultiViewRejected"
                : "companionMasterModeRejected";
            Send(request.DeviceId, type, One("reason", reason));
        }
    }

    public void HandleMasterModeRequest(Guid deviceId)
    {
        lock (_gate)
        {
            // The current holder asking again gets no reply.
            if (MasterModeDeviceId == deviceId) return;
            if (_manager.Modes.IsModeGranted(CompanionMode.MasterMode, deviceId))
            {
                GiveMasterControl(deviceId);
                return;
            }

            // A mode request. Holders of a granted mode get it straight back above.
            _manager.Modes.RequestModes([CompanionMode.MasterMode], deviceId, asksForControl: true);
        }
    }

    /// <summary>The operator's control grant: atomic, replaces any holder, clears an old pending.</summary>
    public void GiveMasterControl(Guid deviceId)
    {
        lock (_gate)
        {
            // Unlike GrantRequest and GrantTo, this checks only for a connection with a connection
            // id, not for Active status.
            var device = _manager.Camera(deviceId);
            if (device is not { IsConnected: true, ConnectionId: not null }) return;

            // Revoke re-reads the holder and tells it that it lost control before the new holder
            // is set.
            if (MasterModeDeviceId is { } previous && previous != deviceId)
                Revoke();

            // Only this device's control request is cleared; a pending multi-view request from it
            // stays.
            _pending.RemoveAll(r => r.DeviceId == deviceId && r.Kind == MasterModeRequestKind.Control);
            MasterModeDeviceId = deviceId;
            SendGranted(deviceId);
            StartUpdates();
        }
    }

    public void GrantTo(Guid deviceId)
    {
        lock (_gate)
        {
            var device = _manager.Camera(deviceId);

            // The operator's control grant makes the shared mode so too.
            if (device is not null && device.IsConnected &&
                !_manager.Modes.IsModeGranted(CompanionMode.MasterMode, deviceId))
            {
                // For a connected device that lacks the shared mode, its pending mode request is
                // cleared and the mode is granted, even when the device is not Active and so gets
                // no control below.
                _manager.Modes.ClearPendingModes([CompanionMode.MasterMode], deviceId);
                _manager.Modes.GrantModes([CompanionMode.MasterMode], deviceId);
            }

            // Control still requires Active status; a connected but inactive device ends up with
            // the mode only.
            if (device is null || !device.IsConnected || device.Status != CompanionCameraStatus.Active) return;

            if (MasterModeDeviceId is { } previous && previous != deviceId)
                RevokeFromDevice(previous);
            // Clears every pending request from this device, multi-view included.
            _pending.RemoveAll(r => r.DeviceId == deviceId);
            MasterModeDeviceId = deviceId;
            SendGranted(deviceId);
            StartUpdates();
        }
    }

    public void Revoke()
    {
        Guid? holder;
        // The holder is read under the lock; RevokeFromDevice takes the lock again for the revoke
        // itself.
        lock (_gate) holder = MasterModeDeviceId;
        if (holder is { } id) RevokeFromDevice(id);
    }

    private void RevokeFromDevice(Guid deviceId)
    {
        lock (_gate)
        {
            // Drops any reconnect claim, so TryRestoreOnReconnect cannot undo an explicit revoke.
            _previousHolders.Remove(deviceId);
            _studio.OnMasterModeRevoked(deviceId);
            _lastSentDecks.Remove(deviceId);
            // The revoke message goes only to a device that still has a connection id; the holder
            // is cleared either way.
            if (_manager.Camera(deviceId)?.ConnectionId is not null)
                Send(deviceId, "companionMasterModeRevoked");
            MasterModeDeviceId = null;
            // The timers keep running while watchers remain.
            if (_multiView.Count == 0)
                StopUpdates();
        }
    }

    public void SendMasterModeRejected(Guid deviceId, string reason) =>
        Send(deviceId, "companionMasterModeRejected", One("reason", reason));

    /// <summary>An explicit Master Mode removal: no reconnect claim after it.</summary>
    public void OnMasterModeRemoved(Guid deviceId)
    {
        lock (_gate)
        {
            // Removing the claim first means a disconnected holder whose mode is removed does not
            // get control back on reconnect.
            _previousHolders.Remove(deviceId);
            if (MasterModeDeviceId == deviceId)
                Revoke();
        }
    }

    // ---- command deck ----------------------------------------------------------------------

    private void SendGranted(Guid deviceId)
    {
        // The grant message is followed by the full deck, sent without the onlyIfChanged check.
        Send(deviceId, "companionMasterModeGranted");
        SendCommandDeck(deviceId);
    }

    /// <summary>The command deck as JSON, only to the holder. <paramref name="onlyIfChanged"/> skips a payload identical to the last one.</summary>
    public void SendCommandDeck(Guid deviceId, bool onlyIfChanged = false)
    {
        lock (_gate)
        {
            // Silently ignored for a non-holder, when no deck builder was supplied, or when the
            // device is not connected.
            if (MasterModeDeviceId != deviceId || _deck is null ||
                _manager.Camera(deviceId) is not { IsConnected: true }) return;

            var deck = _deck.Json(deviceId);
            // Example: two DeckDependenciesChanged calls producing identical JSON send the deck
            // once; the second returns here.
            if (onlyIfChanged && _lastSentDecks.TryGetValue(deviceId, out var last) && last == deck) return;
            _lastSentDecks[deviceId] = deck;
            Send(deviceId, "companionCommandDeck", One("deck", deck));
        }
    }

    public void DeckDependenciesChanged()
    {
        // Reads the holder without the lock; SendCommandDeck checks again under _gate that the
        // device still holds control.
        if (MasterModeDeviceId is { } holder) SendCommandDeck(holder, onlyIfChanged: true);
    }

    // ---- disconnect and reconnect -------------------------------------------------------------

    /// <summary>A dropped connection keeps its claim for the reconnect. Master Mode's updates stop while disconnected unless multi-view watchers remain.</summary>
    public void DeviceDisconnected(Guid deviceId)
    {
        lock (_gate)
        {
            // The holder's claim is saved and control is cleared with no revoke message and no
            // studio notification, unlike RevokeFromDevice.
            if (MasterModeDeviceId == deviceId)
            {
                _previousHolders.Add(deviceId);
                MasterModeDeviceId = null;
                if (_multiView.Count == 0)
                    StopUpdates();
            }

            // A watcher's grant is dropped on disconnect, so it must request multi-view again
            // after reconnecting.
            if (_multiView.Remove(deviceId) && MasterModeDeviceId is null && _multiView.Count == 0)
                StopUpdates();
            // Pending requests of both kinds from the dropped device are discarded.
            _pending.RemoveAll(r => r.DeviceId == deviceId);
        }
    }

    /// <summary>
    /// A lone claim with the mode still granted gets control and the deck back on the reconnect.
    /// </summary>
    public bool TryRestoreOnReconnect(Guid deviceId)
    {
        lock (_gate)
        {
            // Without a claim this returns false and changes nothing.
            if (!_previousHolders.Contains(deviceId)) return false;
            // The claim is kept when the shared mode is not granted, so a later call made after
            // the grant can still use it.
            if (!_manager.Modes.IsModeGranted(CompanionMode.MasterMode, deviceId)) return false;
            _previousHolders.Remove(deviceId);
            // Control given to another device meanwhile stays with it; the claim is used up.
            if (MasterModeDeviceId is { } current && current != deviceId) return false;
            // No connection or status check is made here; the device regains control and gets a
            // fresh grant and deck.
            MasterModeDeviceId = deviceId;
            SendGranted(deviceId);
            StartUpdates();
            return true;
        }
    }

    /// <summary>A deleted device: no claim and nothing pending survive it.</summary>
    public void DeviceRemoved(Guid deviceId)
    {
        lock (_gate)
        {
            _previousHolders.Remove(deviceId);
            _pending.RemoveAll(r => r.DeviceId == deviceId);
            if (MasterModeDeviceId == deviceId) Revoke();
        }
    }

    // ---- hold-to-watch ------------------------------------------------------------------------

    private void OnShootingStateChanged(Guid deviceId, bool shooting)
    {
        // Only the holder's shooting changes matter; other devices are ignored.
        if (!HoldsMasterMode(deviceId)) return;
        var rec = _manager.Camera(deviceId);
        if (rec is null) return;
        // Shooting sets a studio override to the holder's stable source id; stopping passes the
        // same id to ClearMasterModeOverrideIf.
        if (shooting)
            _studio.SetMasterModeOverride(rec.StableSourceId);
        else
            _studio.ClearMasterModeOverrideIf(rec.StableSourceId);
    }

    // ---- wire request handlers ---------------------------------------------------------------

    public void HandleStatusQuery(Guid deviceId)
    {
        // Any device may ask; the answer is whether it is the current holder, formatted by
        // SwiftFormat.Bool.
        Send(deviceId, "companionMasterModeStatusResponse",
            One("hasMasterMode", SwiftFormat.Bool(MasterModeDeviceId == deviceId)));
    }

    public void HandleWatchKeyRequest(Guid deviceId)
    {
        if (MasterModeDeviceId != deviceId) return;
        // Only the holder gets a key, and a null key from the studio means no reply; the key's
        // fields are sent as the payload.
        var key = _studio.IssueWatchKey();
        if (key is null) return;
        Send(deviceId, "companionWatchKeyIssued", key);
    }

    /// <summary>An on-demand refresh, only from a device that may see the multi-view mode, and answered with the whole set.</summary>
    public void HandlePreviewRequest(Guid deviceId)
    {
        if (!CanSeeMultiView(deviceId)) return;
        // Fire-and-forget full preview set to this device only, outside the _sendingPreviews flag,
        // followed by an immediate state message.
        _ = SendPreviewsAsync([deviceId], includeScenes: true);
        SendState(deviceId);
    }

    // ---- updates -------------------------------------------------------------------------------

    public void StartUpdates()
    {
        // Stopping first means a second grant replaces the timers instead of adding more.
        StopUpdates();
        _counter = 0;
        _sendingPreviews = false;
        // The state interval has a 0.05 second floor: a MasterModeStateSeconds of 0.01, 0 or a
        // negative value all become 50 ms.
        var interval = TimeSpan.FromSeconds(Math.Max(0.05, _settings.MasterModeStateSeconds));
        _stateTimer = _time.CreateTimer(_ => Tick(), null, interval, interval);
        // An infinite period makes this fire once, after MasterModeFirstSendSeconds, sending state
        // and a thumbnail refresh without waiting a full interval.
        _firstTimer = _time.CreateTimer(
            _ =>
            {
                SendStateToRecipients();
                TriggerThumbnailRefresh(includeScenes: true);
            },
            null,
            TimeSpan.FromSeconds(_settings.MasterModeFirstSendSeconds),
            Timeout.InfiniteTimeSpan);
    }

    public void StopUpdates()
    {
        // Either timer may already be null, so stopping twice is harmless.
        _stateTimer?.Dispose();
        _stateTimer = null;
        _firstTimer?.Dispose();
        _firstTimer = null;
    }

    public void Tick()
    {
        SendStateToRecipients();
        // The counter counts ticks, not seconds. With MasterModeStateSeconds 0.5 and
        // MasterModePreviewRefreshSeconds 5, thumbnails refresh every fifth tick, so every 2.5 s.
        // The setting is truncated, so 2.9 means every second tick and anything under 1 means
        // every tick.
        if (++_counter >= Math.Max(1, (int)_settings.MasterModePreviewRefreshSeconds))
        {
            _counter = 0;
            TriggerThumbnailRefresh(includeScenes: true);
        }
    }

    private void SendStateToRecipients()
    {
        // Recipients are recomputed on each send, so newly granted watchers and a new holder are
        // picked up.
        foreach (var recipient in PreviewRecipients())
            SendState(recipient);
    }

    private void SendState(Guid deviceId)
    {
        // Studio state keys win: each TryAdd below keeps an existing key, so deck fields only add
        // keys the state lacks.
        var merged = _studio.GetStudioState().ToPayload();
        // The studio's deck fields are copied first and so take priority over the deck builder's
        // fields. Example: if both supply the same key, the studio's value is kept.
        var deckFields = new Dictionary<string, string>(_studio.GetDeckStateFields());
        if (_deck is not null)
            foreach (var (key, value) in _deck.StateFields(MasterModeDeviceId))
                deckFields.TryAdd(key, value);
        foreach (var (key, value) in deckFields)
            merged.TryAdd(key, value);
        Send(deviceId, "companionMasterModeStudioState", merged);
    }

    /// <summary>A capped thumbnail generation, sent at most once per interval.</summary>
    public void TriggerThumbnailRefresh(bool includeScenes = false)
    {
        lock (_gate)
        {
            // The flag is checked and set under the lock so only one generation runs at a time;
            // with no recipients nothing starts.
            if (_sendingPreviews || PreviewRecipients().Count == 0) return;
            _sendingPreviews = true;
        }
        // Not awaited; the flag is cleared in the finally block of GenerateAndSendAsync even when
        // generation throws.
        _ = GenerateAndSendAsync(includeScenes);
    }

    private async Task GenerateAndSendAsync(bool includeScenes)
    {
        try
        {
            // Recipients are fetched again, since they can change between the trigger and this
            // point.
            var recipients = PreviewRecipients();
            if (recipients.Count == 0) return;

            var cameras = await _studio.GetCameraPreviewsAsync().ConfigureAwait(false);
            // A camera-only update goes out first, marked cameraUpdateOnly, with empty scene and
            // overlay arrays.
            if (cameras.Count > 0)
            {
                var payload = new Dictionary<string, string>
                {
                    ["cameras"] = Json(cameras),
                    ["scenes"] = "[]",
                    ["overlays"] = "[]",
                    ["cameraUpdateOnly"] = "true",
                };
                foreach (var recipient in recipients)
                    Send(recipient, "companionMasterModePreviews", payload);
            }

            // The full set of cameras, scenes and overlays follows to the same recipients.
            if (includeScenes)
                await SendPreviewsAsync(recipients, includeScenes: true).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate) _sendingPreviews = false;
        }
    }

    private async Task SendPreviewsAsync(IReadOnlyList<Guid> recipients, bool includeScenes)
    {
        // Nothing happens when there are no recipients or scenes were not asked for.
        if (recipients.Count == 0 || !includeScenes) return;

        var set = await _studio.GetFullPreviewsAsync().ConfigureAwait(false);
        // One payload dictionary is built and sent to each recipient.
        var payload = new Dictionary<string, string>
        {
            ["cameras"] = Json(set.Cameras),
            ["scenes"] = Json(set.Scenes),
            ["overlays"] = Json(set.Overlays),
        };
        foreach (var recipient in recipients)
            Send(recipient, "companionMasterModePreviews", payload);
    }

    /// <summary>
    /// Each preview is a flat string map, so the list serialises as a JSON array of objects.
    /// </summary>
    private static string Json(IReadOnlyList<IReadOnlyDictionary<string, string>> list) => JsonSerializer.Serialize(list);

    // ---- commands ----------------------------------------------------------------------------

    public void HandleCommand(Guid deviceId, string command, string? targetId, IReadOnlyDictionary<string, string> payload)
    {
        // Commands from anyone but the holder are ignored.
        if (MasterModeDeviceId != deviceId) return;
        RunCommand(deviceId, command, targetId, payload);
    }

    /// <summary>A failed command is the one mode error answered with a message rather than silence.</summary>
    public void ReportCommandFailure(string command, string reason, Guid deviceId) =>
        Send(deviceId, "companionMasterModeCommandFailed",
            new Dictionary<string, string> { ["command"] = command, ["reason"] = reason });

    /// <summary>The command dispatch, shared with approved pack actions. Unknown commands are silently ignored.</summary>
    public void RunCommand(Guid fromDeviceId, string command, string? targetId, IReadOnlyDictionary<string, string> payload)
    {
        // A missing or non-Guid target gives null, and the commands that need a target then do
        // nothing.
        Guid? target() => Guid.TryParse(targetId, out var guid) ? guid : null;

        switch (MasterModeCommands.Parse(command))
        {
            // Accepted, but it does nothing here.
            case MasterModeCommand.RequestPreviews:
                break;
            case MasterModeCommand.SwitchToSelf:
                // Toggles the override to the sender's own camera, found by its device id.
                var own = _manager.Camera(fromDeviceId);
                if (own is not null) _actions.ToggleCameraOverride(own.StableSourceId);
                break;
            case MasterModeCommand.AutoswitchPause:
                _actions.PauseAutoSwitchers();
                break;
            case MasterModeCommand.AutoswitchResume:
                _actions.ResumeAutoSwitchers();
                break;
            case MasterModeCommand.AutoswitchNext:
                _actions.SkipToNext();
                break;
            case MasterModeCommand.StartRecording:
                // Started only when not already recording. The start runs on the thread pool, and
                // a non-null failure text is reported back to the sender as
                // companionMasterModeCommandFailed.
                if (!_actions.IsRecording)
                    _ = Task.Run(async () =>
                    {
                        var failure = await _actions.StartRecordingAsync().ConfigureAwait(false);
                        if (failure is not null) ReportCommandFailure(command, failure, fromDeviceId);
                    });
                break;
            case MasterModeCommand.StopRecording:
                if (_actions.IsRecording) _actions.StopRecording();
                break;
            case MasterModeCommand.StartBroadcast:
                // Same pattern as recording: a start failure is reported to the sender.
                if (!_actions.IsBroadcasting)
                    _ = Task.Run(async () =>
                    {
                        var failure = await _actions.StartBroadcastAsync().ConfigureAwait(false);
                        if (failure is not null) ReportCommandFailure(command, failure, fromDeviceId);
                    });
                break;
            case MasterModeCommand.StopBroadcast:
                // The fade-out stop is started and not awaited.
                if (_actions.IsBroadcasting) _ = _actions.StopBroadcastWithFadeAsync();
                break;
            case MasterModeCommand.SwitchCamera:
                if (target() is { } cameraId) _actions.ToggleCameraOverride(cameraId);
                break;
            case MasterModeCommand.SwitchScene:
                if (target() is { } sceneId) _actions.ActivateScene(sceneId);
                break;
            case MasterModeCommand.ToggleOverlay:
                if (target() is { } overlayId) _actions.ToggleOverlayInActiveScene(overlayId);
                break;
            case MasterModeCommand.ShowScripture:
                var reference = payload.GetValueOrDefault("reference") ?? "";
                var verseText = payload.GetValueOrDefault("verseText") ?? "";
                // Both reference and verse text must be non-empty; the version falls back to "KJV"
                // and the display scene may be null.
                if (reference.Length == 0 || verseText.Length == 0) break;
                _actions.ShowScripture(
                    reference,
                    verseText,
                    payload.GetValueOrDefault("version") ?? "KJV",
                    payload.GetValueOrDefault("displaySceneId"));
                break;
            case MasterModeCommand.ScriptureNext:
                // The scripture stepping commands run only when the "ministry" module is unlocked;
                // ShowScripture has no such check.
                if (_gateModules.IsUnlocked("ministry")) _actions.ScriptureNext();
                break;
            case MasterModeCommand.ScripturePrevious:
                if (_gateModules.IsUnlocked("ministry")) _actions.ScripturePrevious();
                break;
            case MasterModeCommand.ScriptureToggle:
                if (_gateModules.IsUnlocked("ministry")) _actions.ScriptureToggle();
                break;
            case MasterModeCommand.RecallZone:
                // ZoneTarget turns the target id into a venue and zone; a null result skips the
                // recall.
                if (CommandDeckBuilder.ZoneTarget(targetId) is var (venueId, zone)) _actions.RecallZone(venueId, zone);
                break;
            case MasterModeCommand.ToggleZoneAwareness:
                // Zone and gap awareness need no module; a missing "enabled" key passes null
                // through to SetAwareness.
                _actions.SetAwareness("zone", Enabled(payload));
                break;
            case MasterModeCommand.ToggleGapAwareness:
                _actions.SetAwareness("gap", Enabled(payload));
                break;
            case MasterModeCommand.ToggleMusicAwareness:
                // Music awareness also requires the "musicAwareness" module.
                if (_gateModules.IsUnlocked("musicAwareness"))
                    _actions.SetAwareness("music", Enabled(payload));
                break;
            case MasterModeCommand.NudgeGroupMix:
                // Example: a delta of "-3" nudges by -3, while "1.5" or a missing delta fails to
                // parse and nothing happens.
                if (targetId is not null && int.TryParse(payload.GetValueOrDefault("delta"), out var delta))
                    _actions.NudgeGroupMix(targetId, delta);
                break;
            case MasterModeCommand.RunPackAction:
                // Pack action failures come back through the callback and are reported to the
                // sender.
                if (targetId is not null)
                    _actions.RunPackAction(targetId, fromDeviceId, reason => ReportCommandFailure(command, reason, fromDeviceId));
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Only the exact text "true" means true: "True" or "1" gives false, and a missing key gives
    /// null.
    /// </summary>
    private static bool? Enabled(IReadOnlyDictionary<string, string> payload) =>
        payload.TryGetValue("enabled", out var value) ? value == "true" : null;

    /// <summary>
    /// Stops both timers.
    /// </summary>
    public void Dispose() => StopUpdates();
}
