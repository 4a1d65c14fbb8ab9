using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Outgoing control for the director: registration answers, ready status, capture policy,
/// on-air and studio status, zoom, remote settings and walkie audio.
/// </summary>
public sealed partial class CompanionCameraManager
{
    /// <summary>Zoom one phone and return the factor sent, clamped to the phone's reported
    /// range; null when the phone is not connected or does not support zoom.</summary>
    public double? SetZoom(Guid sourceId, double factor, double seconds)
    {
        lock (_gate)
        {
            if (!_cameras.TryGetValue(sourceId, out var c) || !c.IsConnected ||
                c.ConnectionId is not { } linkId || c.ZoomState is not { IsSupported: true } z)
                return null;
            // The factor sent is the clamped one, so callers learn what was actually requested.
            double clamped = z.Clamped(factor);
            SendMessage(linkId, NetworkMessage.Create("companionSetZoom", Guid.NewGuid(),
                CompanionZoomState.SetZoomPayload(clamped, seconds)));
            return clamped;
        }
    }

    // ── Settings: a phone's supported control settings (v8) ─────────────

    public void SetRemoteSetting(Guid cameraId, string key, string value)
    {
        lock (_gate)
        {
            if (!_cameras.TryGetValue(cameraId, out var c) || !c.IsConnected || c.ConnectionId is not { } linkId) return;
            // A previous rejection is cleared before the new value goes out.
            c.RemoteSettings = c.RemoteSettings?.WithoutRejection();
            SendMessage(linkId, NetworkMessage.Create("companionSetSetting", Guid.NewGuid(),
                CompanionRemoteSettings.SetPayload(key, value)));
        }
    }

    /// <summary>
    /// Send a message to this phone only. Nothing is sent to a device that is not connected
    /// right now.
    /// </summary>
    private void SendToDevice(
        Guid deviceId, string type, IReadOnlyDictionary<string, string>? payload = null)
    {
        CompanionCameraState? c;
        // Only the lookup is locked. The send happens outside _gate.
        lock (_gate) c = _cameras.GetValueOrDefault(deviceId);
        if (c?.ConnectionId is not { } id || !c.IsConnected) return;
        SendMessage(id, NetworkMessage.Create(type, Guid.NewGuid(), payload));
    }

    private void SendRegistrationAccepted(Guid linkId, string cameraName) =>
        SendTo(linkId, "companionRegistrationAccepted",
            ("cameraName", cameraName),
            ("heartbeatInterval", SwiftFormat.Double(_settings.HeartbeatSeconds)));

    public void NotifyAssignedNameChanged(CompanionCameraState camera)
    {
        // Re-sending the accepted message is how a new name reaches the phone.
        if (camera.ConnectionId is not { } id || !camera.IsConnected) return;
        SendRegistrationAccepted(id, camera.AssignedName);
    }

    private void SendReadyStatus(Guid linkId, bool isReady, Guid messageId) =>
        SendMessage(linkId, NetworkMessage.Create("companionReadyStatus", messageId,
            new Dictionary<string, string> { ["isReady"] = SwiftFormat.Bool(isReady) }));

    public void SendDisconnect(Guid linkId, bool shouldReconnect = true) =>
        SendTo(linkId, "companionDisconnect", ("shouldReconnect", SwiftFormat.Bool(shouldReconnect)));

    // ── Capture policy ──────────────────────────────────────────────────────

    /// <summary>
    /// A policy push waits for the phone's ack; until it arrives the camera's policy state
    /// stays Pending.
    /// </summary>
    public void SendCapturePolicy(CompanionCameraState camera)
    {
        // A camera that is offline keeps its policy state, and the provider is not consulted.
        if (camera.ConnectionId is not { } linkId || !camera.IsConnected) return;
        // The director's live policy wins over the stored one and is written back onto the camera.
        var policy = CapturePolicyProvider?.Invoke(camera.StableSourceId) ?? camera.CapturePolicy;
        camera.CapturePolicy = policy;
        // The state stays Pending until HandleCapturePolicyAck evaluates the phone's reply.
        camera.CapturePolicyState = new CompanionCapturePolicyState.Pending();
        camera.ReportedCapturePolicy = null;
        // The source's Always-available flag rides this push.
        var payload = policy.ToMessagePayload(
            AlwaysAvailableProvider?.Invoke(camera.StableSourceId) ?? false);
        SendMessage(linkId, NetworkMessage.Create("companionCapturePolicy", Guid.NewGuid(), payload));
    }

    /// <summary>Operator edited a camera's editable policy - store and resend if live.</summary>
    public void UpdateCapturePolicy(Guid cameraId, CompanionCapturePolicy policy)
    {
        lock (_gate)
        {
            if (!_cameras.TryGetValue(cameraId, out var c)) return;
            c.CapturePolicy = policy;
            SendCapturePolicy(c);
        }
    }

    /// <summary>Push the (possibly edited) policies to every connected camera.</summary>
    public void PushCapturePolicyToAllCameras()
    {
        lock (_gate)
        {
            // Disconnected cameras are skipped inside SendCapturePolicy.
            foreach (var c in _cameras.Values) SendCapturePolicy(c);
        }
    }

    // ── On-air + studio status relay (control parity) ───────────────────

    /// <summary>One device's on-air badge.</summary>
    public void SendOnAirStatus(Guid deviceId, bool isOnAir) =>
        SendToDevice(deviceId, "companionOnAir",
            new Dictionary<string, string> { ["isOnAir"] = SwiftFormat.Bool(isOnAir) });

    /// <summary>Mark the camera matching the current source on air, re-send on change.</summary>
    public void UpdateOnAirStatus(Guid? currentSourceId)
    {
        var changes = new List<(Guid DeviceId, bool IsOn)>();
        lock (_gate)
        {
            foreach (var (id, c) in _cameras)
            {
                var isCurrent = currentSourceId is { } sid && sid == c.StableSourceId;
                // Only changes are sent. A null source takes every camera off air.
                if (c.IsOnAir != isCurrent) { c.IsOnAir = isCurrent; changes.Add((id, isCurrent)); }
            }
        }
        // Sends happen outside the lock. ProgramChanged fires even when nothing changed.
        foreach (var change in changes) SendOnAirStatus(change.DeviceId, change.IsOn);
        ProgramChanged?.Invoke();
    }

    /// <summary>Fires after the on-air status has been updated.</summary>
    public event Action? ProgramChanged;

    private (bool IsRecording, bool IsBroadcasting) _lastStudioStatus;

    /// <summary>Resend the last recording/broadcast state to every connected camera.</summary>
    public void ResendStudioStatus() => SendStudioStatus(_lastStudioStatus.IsRecording, _lastStudioStatus.IsBroadcasting);

    /// <summary>Relay recording/broadcast state for the iOS remote control banners.</summary>
    public void SendStudioStatus(bool isRecording, bool isBroadcasting)
    {
        List<Guid> ids;
        lock (_gate)
        {
            // Remembered even when no camera is connected, so ResendStudioStatus has it later.
            _lastStudioStatus = (isRecording, isBroadcasting);
            ids = _cameras.Values.Where(c => c is { IsConnected: true, ConnectionId: not null })
                .Select(c => c.ConnectionId!.Value).ToList();
        }
        foreach (var id in ids)
            SendTo(id, "companionStudioStatus",
                ("isRecording", SwiftFormat.Bool(isRecording)),
                ("isBroadcasting", SwiftFormat.Bool(isBroadcasting)),
                ("holdDownloadsWhileRecording", SwiftFormat.Bool(_settings.HoldDownloadsWhileRecording)),
                ("chunkedClips", "true"));
    }

    // ── Walkie talk from the studio ─────────────────────────────────────────

    public void SendWalkieStart(Guid deviceId) =>
        SendToDevice(deviceId, "companionWalkieStartFromStudio");

    public void SendWalkieStop(Guid deviceId) =>
        SendToDevice(deviceId, "companionWalkieStopFromStudio");

    public void SendWalkieAudio(byte[] audio, Guid deviceId) =>
        SendToDevice(deviceId, "companionWalkieAudioFromStudio",
            new Dictionary<string, string> { ["audioData"] = Convert.ToBase64String(audio) });
}
