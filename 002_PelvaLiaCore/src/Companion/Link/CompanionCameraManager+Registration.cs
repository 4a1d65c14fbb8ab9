using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Companion.Security;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Registration, blocking, accept/reject/ignore, the ready handshake, and the one place a
/// camera leaves.
/// </summary>
public sealed partial class CompanionCameraManager
{

    /// <summary>
    /// A camera asked to register - reconnect silently or request approval.
    /// </summary>
    public void HandleRegistration(CompanionRegistrationRequest r)
    {
        // The whole handshake runs under _gate, so two registrations for the same device are
        // handled one after the other.
        lock (_gate)
        {
            var modes = Modes;
            // The monitor role is recorded before any branch below, including a request that ends
            // up blocked.
            if (r.IsMonitorOnly) modes.MonitorRoleDeviceIds.Add(r.DeviceId);
            else modes.MonitorRoleDeviceIds.Remove(r.DeviceId);
            // A request with no mode list asks for Tally when monitor-only, otherwise for Camera.
            IReadOnlyList<CompanionMode> requested = r.RequestedModes ?? (r.IsMonitorOnly
                ? new[] { CompanionMode.Tally } : new[] { CompanionMode.Camera });

            // A recorded companion link: file the lens back under its phone.
            if (r.ParentDeviceId is { } partner) LinkCompanionFamily?.Invoke(r.DeviceId, partner);

            // The label is kept only for a non-empty lens name. A missing base device name is
            // stored as "".
            if (r.Lens is { Length: > 0 } lens)
                LensLabels[r.DeviceId] = new LensLabel(lens, r.BaseDeviceName ?? "", r.DeviceModel);

            // Migration: paired while monitor-only meant camera-only.
            var stored = modes.StoredModes(r.DeviceId);
            // Applies only when the phone sent no mode list, is monitor-only, and has Camera
            // stored without Tally. For example, stored {Camera} becomes {Tally}.
            if (r.RequestedModes == null && r.IsMonitorOnly &&
                stored.Contains(CompanionMode.Camera) && !stored.Contains(CompanionMode.Tally))
            {
                stored.Remove(CompanionMode.Camera);
                stored.Add(CompanionMode.Tally);
                modes.SetStoredModes(stored, r.DeviceId, false);
            }

            // A lens on the same device as an approved, connected phone is granted
            // the camera mode before the answer below goes out.
            var partnerLink = r.ParentDeviceId is { } l ? l : (Guid?)null;
            // True only with a parent id that differs from the lens, a connected parent holding
            // Camera, and a control host matching the lens.
            bool sameDevice = partnerLink is { } phone && LensBelongsToApprovedPhone(r.DeviceId, phone);
            // Camera is stored before the reconnect test below, so that test sees a non-empty
            // stored set for a same-device lens.
            if (sameDevice && !modes.StoredModes(r.DeviceId).Contains(CompanionMode.Camera))
                modes.SetStoredModes(
                    modes.StoredModes(r.DeviceId).Append(CompanionMode.Camera).ToHashSet(), r.DeviceId, false);

            // Seen this device, it was granted and the request is verified - silent reconnect.
            bool verifiedNow = r.Verified || sameDevice;
            // A silent reconnect needs all three: verification, stored modes, and existing camera
            // state. Without camera state the request falls through to the admit path further
            // down.
            if (verifiedNow && modes.StoredModes(r.DeviceId).Count > 0 &&
                _cameras.TryGetValue(r.DeviceId, out var existing))
            {
                SilentReconnect(existing, r, requested);
                return;
            }

            // A repeat request never adds a second entry. The operator still answers the original
            // entry, with its Id unchanged, and the reply goes to the newest link.
            var pendingIndex = _pending.FindIndex(p => p.DeviceId == r.DeviceId);
            if (pendingIndex >= 0)
            {
                var p = _pending[pendingIndex];
                if (p.LinkId != r.LinkId)
                {
                    // Same device, new connection (camera reconnected).
                    _links?.ForceClose(p.LinkId);
                    p.LinkId = r.LinkId;
                }
                SendTo(r.LinkId, "companionRequestReceived");
                return;
            }

            // The block check comes after the pending check, so a device that already has a
            // pending request is never bounced by a block.
            PurgeBlocked();
            var blocked = _blocked.FirstOrDefault(b => b.DeviceId == r.DeviceId);
            if (blocked != null)
            {
                // BlockedAt is reset to Now on every retry, so the block period restarts each
                // time. With BlockSeconds 300 and a retry every 60 s, the device stays blocked
                // indefinitely.
                _blocked.RemoveAll(b => b.DeviceId == r.DeviceId);
                _blocked.Add(blocked with { DeviceName = r.DeviceName, BlockedAt = Now });
                // The wording sent to the phone follows the original block reason, not the latest
                // attempt.
                SendTo(r.LinkId, "companionRegistrationRejected",
                    ("reason", blocked.Reason == BlockReason.Rejected
                        ? "Request was rejected" : "Request was ignored"));
                _links?.Close(r.LinkId);
                return;
            }

            // A verified device with stored modes but no camera state is admitted without
            // asking the operator; modes it still lacks are requested afterwards.
            if (verifiedNow && modes.StoredModes(r.DeviceId).Count > 0)
            {
                // No requested modes and Verified set. Passing allowing null to AcceptRegistration
                // leaves the stored modes exactly as they are.
                var restored = NewPending(r, Array.Empty<CompanionMode>());
                restored.Verified = true;
                _pending.Add(restored);
                AcceptRegistration(restored.Id, null, "C");
                var granted = modes.GrantedModes(r.DeviceId);
                // A follow-up request goes out only when some requested mode is on offer and not
                // yet granted.
                if (requested.Any(m => CompanionModes.IsOffered(m, _gateModules) && !granted.Contains(m)))
                    modes.RequestModes(requested, r.DeviceId, false);
                return;
            }

            // The operator sees only offered modes, in canonical order. The list may be empty if
            // the module gate offers none of them.
            var pending = NewPending(r, CompanionModes.Ordered(requested.ToHashSet())
                .Where(m => CompanionModes.IsOffered(m, _gateModules)).ToList());
            _pending.Add(pending);
            SendTo(r.LinkId, "companionRequestReceived");
            // Raised while _gate is held.
            RegistrationReceived?.Invoke(pending);
        }
    }

    private PendingRegistration NewPending(
        CompanionRegistrationRequest r, IReadOnlyList<CompanionMode> requestedModes) => new()
    {
        DeviceId = r.DeviceId, DeviceName = r.DeviceName, LinkId = r.LinkId,
        IsLandscape = r.IsLandscape, IsMonitorOnly = r.IsMonitorOnly, DeviceModel = r.DeviceModel,
        RequestedModes = requestedModes, SupportsDeviceKey = r.SupportsDeviceKey,
        IsEncrypted = r.Encrypted, RequestTime = _time.GetUtcNow(),
    };

    /// <summary>
    /// Throws until the director sets ModuleGate. Every offer check during registration depends on
    /// it.
    /// </summary>
    private ICompanionModuleGate _gateModules =>
        _moduleGate ?? throw new InvalidOperationException("ModuleGate not set");
    /// <summary>
    /// The director feature gate the Settings dictionary honours - a disabled module is not on offer.
    /// </summary>
    public ICompanionModuleGate ModuleGate { set => _moduleGate = value; }

    /// <summary>
    /// A phone that was granted before is accepted back silently: old connection
    /// closed, state reattached, nothing for the operator to answer.
    /// </summary>
    private void SilentReconnect(
        CompanionCameraState existing, CompanionRegistrationRequest r, IReadOnlyList<CompanionMode> requested)
    {
        // The old link is closed before ConnectionId is reassigned, so its close cannot be
        // mistaken for a loss of the new session.
        if (existing.ConnectionId is { } old && old != r.LinkId) _links?.ForceClose(old);
        existing.ControlReconnectCount++;
        existing.ConnectionId = r.LinkId;
        existing.IsConnected = true;
        existing.IsLandscapeBroadcast = r.IsLandscape;
        existing.IsMonitorOnly = Modes.IsMonitorOnlyByModes(r.DeviceId);
        existing.IsControlEncrypted = r.Encrypted;
        // A fresh session renegotiates the video link - its encryption is unknown until reported.
        existing.IsVideoEncrypted = null;
        _liveness?.SetMonitorOnly(existing.IsMonitorOnly, r.DeviceId);
        // Control is back but no frame has arrived yet. DeliverFrame moves the camera to Active
        // and counts a video reconnect. Other statuses are left unchanged.
        if (existing.Status == CompanionCameraStatus.Disconnected)
            existing.Status = CompanionCameraStatus.VideoDisconnected;

        // Order: accept, policy push, then video admission, then link approval. The phone has its
        // answer and policy before the link is approved.
        SendRegistrationAccepted(r.LinkId, existing.AssignedName);
        SendCapturePolicy(existing);
        SyncVideoAdmission(existing);
        ApproveLink(r.LinkId);
        // Earlier samples belong to the old session, so the estimate starts over.
        ClockSync.Reset(r.DeviceId);
        RefreshClockSyncMembership();
        RefreshActivity();
        Log?.Invoke("Companion camera reconnected: " + existing.AssignedName);
        // The phone's requested modes are asked for again on every reconnect.
        Modes.RequestModes(requested, r.DeviceId, false);

        // Restore the stored master state first; only when that did not happen is the
        // remembered ready state re-sent here.
        bool restored = Master?.TryRestoreOnReconnect(r.DeviceId) ?? false;
        var readyIds = _readyStore.Load();
        if (readyIds.Contains(r.DeviceId) && !restored)
        {
            // The operator's remembered ready state (per device, durable) survives a reconnect.
            existing.IsReady = true;
            var messageId = Guid.NewGuid();
            existing.PendingReadyAck = messageId;
            SendReadyStatus(r.LinkId, true, messageId);
            StartReadyRetry(r.DeviceId, r.LinkId, true, messageId, 0);
        }
        else if (readyIds.Contains(r.DeviceId)) existing.IsReady = true;
    }

    private void ApproveLink(Guid linkId)
    {
        // Only the concrete control server supports approval. The LinkApproved event fires for any
        // transport.
        if (_links is CompanionControlServer server) server.ApproveLink(linkId);
        LinkApproved?.Invoke(linkId);
    }
    public event Action<Guid>? LinkApproved;

    /// <summary>Operator accepted - returns the created camera state.</summary>
    public CompanionCameraState? AcceptRegistration(
        Guid registrationId, ISet<CompanionMode>? allowing = null, string defaultGroup = "C")
    {
        lock (_gate)
        {
            var idx = _pending.FindIndex(p => p.Id == registrationId);
            // An unknown or already-answered registration id returns null. A second accept for the
            // same id does nothing.
            if (idx < 0) return null;
            var pending = _pending[idx];
            _pending.RemoveAt(idx);

            // Accepting a returning device must not strand its old connection.
            if (_cameras.TryGetValue(pending.DeviceId, out var existing) &&
                existing.ConnectionId is { } old && old != pending.LinkId)
                _links?.ForceClose(old);

            // The key goes out before the accepted message, on the same link.
            if (CompanionDeviceKey.ShouldIssueKey(pending.SupportsDeviceKey, pending.Verified))
            {
                var assigned = _keys.IssueKey(pending.DeviceId);
                SendTo(pending.LinkId, "companionKeyIssued",
                    ("key", Convert.ToBase64String(assigned)),
                    // The studio id and leaf fingerprint let the device verify signed messages.
                    ("studioId", _keys.StudioId.ToString().ToLowerInvariant()),
                    ("certSHA256", TlsFingerprint?.Invoke() ?? ""));
            }

            // The ticked set is what the operator granted THIS device; only offered modes are stored.
            var granted = new HashSet<CompanionMode>();
            // With allowing null the stored modes are left untouched, and granted stays empty.
            if (allowing != null)
            {
                var keep = allowing.Where(m => CompanionModes.IsOffered(m, _gateModules)).ToHashSet();
                granted = Modes.SetStoredModes(keep, pending.DeviceId, false);
                // When the operator withheld Master Mode from a device that holds it, the master
                // host is told to release it.
                if ((Master?.HoldsMasterMode(pending.DeviceId) ?? false) &&
                    !Modes.IsModeGranted(CompanionMode.MasterMode, pending.DeviceId))
                {
                    Master.DeviceRemoved(pending.DeviceId);
                }
            }

            var state = new CompanionCameraState(pending.DeviceId, pending.DeviceName, IdentityProvider);
            AssignGroup?.Invoke(state.StableSourceId, pending.DeviceName, defaultGroup);
            state.ConnectionId = pending.LinkId;
            // A connection already closed by the time its request is approved is not reported
            // as connected.
            bool linkOpen = _links?.IsOpen(pending.LinkId) ?? true;
            state.IsConnected = linkOpen;
            state.Status = linkOpen ? CompanionCameraStatus.Active : CompanionCameraStatus.Disconnected;
            state.IsLandscapeBroadcast = pending.IsLandscape;
            state.IsMonitorOnly = Modes.IsMonitorOnlyByModes(pending.DeviceId);
            state.IsControlEncrypted = pending.IsEncrypted;
            state.DeviceModel = pending.DeviceModel;
            _liveness?.SetMonitorOnly(state.IsMonitorOnly, pending.DeviceId);
            // Replaces any earlier state for this device, so counters and flags from a previous
            // registration start fresh.
            _cameras[pending.DeviceId] = state;
            // Re-apply the lens label when it arrived with the registration request.
            if (LensLabels.TryGetValue(pending.DeviceId, out var heldLabel)) state.LensLabel = heldLabel;
            SendRegistrationAccepted(pending.LinkId, state.AssignedName);
            SendCapturePolicy(state);
            // The receiver knows its role before the stream is admitted.
            Modes.SendModeState(pending.DeviceId);
            SyncVideoAdmission(state);
            ApproveLink(pending.LinkId);
            Modes.NotifyChanged(pending.DeviceId, Modes.GrantedModes(pending.DeviceId), granted);

            RefreshClockSyncMembership();
            RefreshActivity();

            // A remembered ready state is re-sent on a fresh accept too, with the same resend
            // chain as a reconnect.
            var readyIds = _readyStore.Load();
            if (readyIds.Contains(pending.DeviceId))
            {
                state.IsReady = true;
                var messageId = Guid.NewGuid();
                state.PendingReadyAck = messageId;
                SendReadyStatus(pending.LinkId, true, messageId);
                StartReadyRetry(pending.DeviceId, pending.LinkId, true, messageId, 0);
            }

            // Raised while _gate is held.
            CameraRegistered?.Invoke(state);
            Log?.Invoke($"Companion camera registered: {state.AssignedName} ({pending.DeviceName})");
            return state;
        }
    }

    /// <summary>
    /// Operator's current TLS leaf fingerprint (lowercase hex SHA-256), sent with an issued
    /// key. Set by the director once the companion cert exists.
    /// </summary>
    public Func<string>? TlsFingerprint { get; set; }

    private void Decline(Guid registrationId, BlockReason reason, string message)
    {
        lock (_gate)
        {
            var idx = _pending.FindIndex(p => p.Id == registrationId);
            if (idx < 0) return;
            var pending = _pending[idx];
            _pending.RemoveAt(idx);
            // Any earlier entry for the device is removed first, so this path keeps one blocked
            // entry per device.
            _blocked.RemoveAll(b => b.DeviceId == pending.DeviceId);
            _blocked.Add(new BlockedRequest(pending.DeviceId, pending.DeviceName, reason, Now));
            SendTo(pending.LinkId, "companionRegistrationRejected", ("reason", message));
            _links?.Close(pending.LinkId);
        }
    }

    /// <summary>Reject - blocks the device for the configured period.</summary>
    public void RejectRegistration(Guid registrationId, string reason = "Registration rejected")
    {
        lock (_gate)
        {
            var pending = _pending.FirstOrDefault(p => p.Id == registrationId);
            // Reject also forgets the device's stored modes, while Ignore keeps them. Decline
            // takes _gate again on the same thread.
            if (pending != null) Modes.ForgetDevice(pending.DeviceId);
            Decline(registrationId, BlockReason.Rejected, reason);
        }
    }

    /// <summary>Ignore - silent block to suppress repeated requests.</summary>
    public void IgnoreRegistration(Guid registrationId) =>
        Decline(registrationId, BlockReason.Ignored, "Request was ignored");

    public void UnblockDevice(Guid deviceId)
    {
        lock (_gate) _blocked.RemoveAll(b => b.DeviceId == deviceId);
    }

    private void PurgeBlocked()
    {
        var now = Now;
        // For example, with BlockSeconds 300, a block recorded at 1000 s is purged once Now passes
        // 1300.
        _blocked.RemoveAll(b => now - b.BlockedAt > _settings.BlockSeconds);
    }

    /// <summary>Operator disconnect - phone should not auto-reconnect.</summary>
    public void DisconnectCamera(Guid deviceId)
    {
        lock (_gate)
        {
            if (!_cameras.TryGetValue(deviceId, out var c)) return;
            var linkId = c.ConnectionId;
            // The disconnect runs while the state is still registered, so CameraDisconnected sees
            // it. The link stays open so the disconnect message below can still be sent.
            HandleCameraDisconnected(deviceId, closeLink: false);
            _cameras.Remove(deviceId);
            ForgetProgramPreviewDevice(deviceId);
            // shouldReconnect false asks the phone not to come back. No block is recorded, though,
            // so a new request is still accepted for review.
            if (linkId is { } id) { SendDisconnect(id, false); _links?.Close(id); }
        }
    }

    public void DisconnectAndBlockCamera(Guid deviceId)
    {
        lock (_gate)
        {
            if (!_cameras.TryGetValue(deviceId, out var c)) return;
            // Added without removing an earlier entry for the same device.
            _blocked.Add(new BlockedRequest(c.DeviceId, c.DeviceName, BlockReason.Rejected, Now));
            var linkId = c.ConnectionId;
            HandleCameraDisconnected(deviceId, closeLink: false);
            _cameras.Remove(deviceId);
            ForgetProgramPreviewDevice(deviceId);
            if (linkId is { } id)
            {
                SendTo(id, "companionRegistrationRejected", ("reason", "Connection blocked by studio"));
                _links?.Close(id);
            }
        }
    }

    /// <summary>Disconnect every camera (e.g. Studio enabled while connected).</summary>
    public void DisconnectAll()
    {
        lock (_gate)
        {
            foreach (var c in _cameras.Values.ToList())
            {
                // These phones are told to reconnect. Pending requests are dropped without a
                // reply, the blocked list is kept, and no CameraDisconnected events are raised.
                if (c.ConnectionId is { } id) { SendDisconnect(id, shouldReconnect: true); _links?.Close(id); }
            }
            _cameras.Clear();
            _pending.Clear();
            foreach (var t in _readyTimers.Values) t.Dispose();
            _readyTimers.Clear();
            RefreshActivity();   // empty roster - watchdog + program preview stop too
        }
    }

    /// <summary>The shared link died - drop whatever depended on it.</summary>
    public void LinkClosed(Guid linkId)
    {
        lock (_gate)
        {
            HandleControlConnectionLost(linkId);
        }
    }

    /// <summary>
    /// The control connection for a registered camera died: the lens is no longer
    /// controllable and must leave the switchable pool until it reconnects. Marks the camera
    /// disconnected and tells the director.
    /// </summary>
    public void HandleControlConnectionLost(Guid linkId)
    {
        lock (_gate)
        {
            // Only a registered camera on this link is handled. A pending request on the same link
            // is left as it is.
            var state = _cameras.Values.FirstOrDefault(c => c.ConnectionId == linkId);
            if (state == null) return;
            Log?.Invoke("Control connection lost for " + state.AssignedName);
            state.IsConnected = false;
            state.Status = CompanionCameraStatus.Disconnected;
            state.CaptureInterruptionReason = null; // it reports its own state again on reconnect
            state.SignalStalled = false;
            state.LatestFrame = null;
            state.LastFrameTime = null;
            state.IsShooting = false;
            VideoReceiver?.StopReceiving(state.DeviceId);
            RefreshClockSyncMembership();
            RefreshActivity();
            Master?.DeviceDisconnected(state.DeviceId);
            Modes.SportsRoleRequests.Remove(state.DeviceId);
            DiscardIncomingClips(linkId);
            CameraDisconnected?.Invoke(state);
        }
    }

    public void HandleCameraDisconnected(Guid deviceId, bool closeLink = true)
    {
        lock (_gate)
        {
            // The camera stays in _cameras. Callers that mean removal remove it afterwards.
            if (!_cameras.TryGetValue(deviceId, out var c)) return;
            c.IsConnected = false;
            c.Status = CompanionCameraStatus.Disconnected;
            c.IsShooting = false;
            c.LatestFrame = null;
            c.LastFrameTime = null;
            // Only the in-flight and last-send marks are cleared. The phone's preview request is
            // kept for when it reconnects.
            ForgetProgramPreviewInFlight(deviceId);
            VideoReceiver?.StopReceiving(deviceId);
            RefreshClockSyncMembership();
            RefreshActivity();
            Master?.DeviceDisconnected(deviceId);
            Modes.SportsRoleRequests.Remove(deviceId);

            if (c.ConnectionId is { } linkId)
            {
                DiscardIncomingClips(linkId);
                if (closeLink) _links?.ForceClose(linkId);
            }
            CameraDisconnected?.Invoke(c);
        }
    }

    /// <summary>The host app removed the seat (eligibility eviction).</summary>
    public void RemoveCamera(Guid deviceId)
    {
        lock (_gate)
        {
            HandleCameraDisconnected(deviceId, closeLink: true);
            _cameras.Remove(deviceId);
            ForgetProgramPreviewDevice(deviceId);
            // AllCamerasRemoved is raised only from here, not from DisconnectCamera or
            // DisconnectAll.
            if (_cameras.Count == 0) AllCamerasRemoved?.Invoke();
        }
    }

    /// <summary>Transport signal: phone went silent without closing its socket.</summary>
    public void SignalStalled(Guid linkId)
    {
        lock (_gate)
        {
            // Fires once per stall. DeliverFrame clears the flag and raises the event again.
            if (CameraForConnection(linkId) is not { } c || c.SignalStalled) return;
            c.SignalStalled = true;
            SignalStallChanged?.Invoke(c);
        }
    }

    // ── Same-device lenses ─────────────────────────────────────────

    /// <summary>Two control connections come from the same host address.</summary>
    public static bool LensIsOnSameDevice(string? lensHost, string? phoneHost) =>
        lensHost != null && phoneHost != null && lensHost == phoneHost;

    /// <summary>
    /// The lens runs on the same device as a different, connected phone that holds the
    /// camera mode.
    /// </summary>
    public bool LensBelongsToApprovedPhone(Guid lens, Guid phone)
    {
        // A lens cannot vouch for itself, and the phone must be connected and granted Camera.
        if (lens == phone || !(_cameras.GetValueOrDefault(phone)?.IsConnected ?? false)
            || !Modes.IsModeGranted(CompanionMode.Camera, phone))
            return false;
        return LensIsOnSameDevice(_liveness?.ControlHost(lens), _liveness?.ControlHost(phone));
    }

    // ── Ready handshake ─────────────────────────────────────────────────────

    /// <summary>Operator set a camera's ready state: persist it and send it until acknowledged.</summary>
    public void SetReadyStatus(Guid cameraId, bool isReady)
    {
        lock (_gate)
        {
            if (!_cameras.TryGetValue(cameraId, out var c)) return;
            c.IsReady = isReady;
            // The store is written even for a camera that is offline, so the choice survives until
            // it reconnects.
            var readyIds = _readyStore.Load().ToHashSet();
            if (isReady) readyIds.Add(c.DeviceId);
            else readyIds.Remove(c.DeviceId);
            _readyStore.Save(readyIds);

            // An offline camera only records the choice. Reconnect or accept re-sends it from the
            // store.
            if (c.ConnectionId is not { } linkId || !c.IsConnected) return;
            var messageId = Guid.NewGuid();
            c.PendingReadyAck = messageId;
            c.LastReadyStatusSent = _time.GetUtcNow();
            SendReadyStatus(linkId, isReady, messageId);
            StartReadyRetry(cameraId, linkId, isReady, messageId, 0);
        }
    }

    /// <summary>
    /// Resend the ready status until the phone acknowledges it; after the configured number
    /// of resends the camera is treated as disconnected.
    /// </summary>
    private void StartReadyRetry(Guid cameraId, Guid linkId, bool isReady, Guid messageId, int retryCount)
    {
        // Any earlier chain is disposed, so only one resend chain runs per camera.
        if (_readyTimers.Remove(cameraId, out var previous)) previous.Dispose();
        // With ReadyResendCount 3 and ReadyResendSeconds 2, sends go out at 0, 2, 4 and 6 s, and
        // the camera is disconnected at 6 s, right after the third resend. With 0, it is
        // disconnected right after the first send.
        if (retryCount >= _settings.ReadyResendCount)
        {
            HandleCameraDisconnected(cameraId, closeLink: true);
            return;
        }
        _readyTimers[cameraId] = _time.CreateTimer(_ =>
        {
            lock (_gate)
            {
                // The chain stops once the ack cleared PendingReadyAck, or once a newer message
                // replaced it.
                if (!_cameras.TryGetValue(cameraId, out var c) || c.PendingReadyAck != messageId
                    || c.ConnectionId != linkId) return;
                SendReadyStatus(linkId, isReady, messageId);
                StartReadyRetry(cameraId, linkId, isReady, messageId, retryCount + 1);
            }
        }, null, TimeSpan.FromSeconds(_settings.ReadyResendSeconds), Timeout.InfiniteTimeSpan);
    }

    /// <summary>The phone acknowledged a ready status - stop resending it.</summary>
    public void HandleStatusAck(Guid messageId, Guid linkId)
    {
        lock (_gate)
        {
            foreach (var (id, c) in _cameras)
            {
                // An ack has to match both the link and the message id, so an ack from a stale
                // connection is ignored.
                if (c.ConnectionId != linkId || c.PendingReadyAck != messageId) continue;
                c.PendingReadyAck = null;
                if (_readyTimers.Remove(id, out var timer)) timer.Dispose();
                return;
            }
        }
    }
}
