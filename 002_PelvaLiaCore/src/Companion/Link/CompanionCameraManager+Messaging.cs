/*
 * Sending and receiving on camera control links. Outgoing messages go through SendTo, which builds
 * a string dictionary, and SendMessage, which hands it to the attached link transport. Incoming
 * messages reach HandleMessage, which finds the registered camera by its connection id and,
 * holding _gate, dispatches on the message type. The handlers below update fields on
 * CompanionCameraState and raise the manager's events, or pass the payload on to Modes, Master or
 * ClockSync. Because dispatch holds _gate, every handler here runs under the lock and reads and
 * writes _cameras directly. TryBase64 and Ids parse payload fields, and malformed input is dropped
 * rather than thrown.
 */
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Sending on camera links and dispatching the messages phones send.
/// </summary>
public sealed partial class CompanionCameraManager
{

    /// <summary>Send a message on a registered link (fire-and-forget; false if the link is gone).</summary>
    private bool SendMessage(Guid linkId, NetworkMessage message, Action<bool>? completion = null)
    {
        // Before Attach there is no transport. The completion callback is still told false, so
        // anything waiting on it, such as the preview in-flight set, is released.
        if (_links == null) { completion?.Invoke(false); return false; }
        // The transport's result is returned as it is, and the completion is passed along for the
        // transport to call.
        return _links.Send(linkId, message, completion);
    }

    /// <summary>Build and send a string-payload message on a link.</summary>
    private void SendTo(Guid linkId, string type, params (string Key, string Value)[] payload)
    {
        var p = new Dictionary<string, string>();
        // If a key appears twice in the tuple list, the last value wins, because the indexer
        // overwrites where Add would throw.
        foreach (var (key, value) in payload) p[key] = value;
        // The send result is discarded, so a message built here is fire-and-forget.
        SendMessage(linkId, NetworkMessage.Create(type, Guid.NewGuid(), p));
    }

    /// <summary>Create and send a message to a registered device.</summary>
    public void SendMessageToDevice(Guid deviceId, string type,
        IReadOnlyDictionary<string, string>? payload = null) => SendToDevice(deviceId, type, payload);

    // ── Companion clock sync (source-of-truth timing for multi-camera) ──────

    private void SendClockPing(Guid deviceId, Guid pingId, double hostSend)
    {
        CompanionCameraState? c;
        // Only the lookup holds _gate. This runs from the clock-sync ping event, and the send
        // happens after the lock is released.
        lock (_gate) c = _cameras.GetValueOrDefault(deviceId);
        if (c?.ConnectionId is not { } linkId || !c.IsConnected) return;
        // The ping id goes out in uppercase; HandleClockPong reads it back with Guid.TryParse,
        // which accepts either case.
        SendTo(linkId, "companionClockPing",
            ("pingId", pingId.ToString().ToUpperInvariant()),
            ("hostTime", SwiftFormat.Double(hostSend)));
    }

    // ── ICompanionLinkHandler ───────────────────────────────────────────────

    private static readonly IReadOnlySet<string> SportsTypes = new HashSet<string>
    {
        "companionMarkMoment", "companionSportsRole", "companionScoreUpdate", "companionFireReplay",
        "companionStopReplay", "companionRequestFreezeFrame", "companionTelestration",
        "companionTelestrationLive", "companionReviewState", "companionReviewReceived",
    };

    /// <summary>
    /// Every message from a link comes through here. The only reply sent to an unregistered link is
    /// the Multi-View refusal.
    /// </summary>
    public void HandleMessage(NetworkMessage message, Guid linkId)
    {
        CompanionCameraState? camera;
        IReadOnlyDictionary<string, string> p;

        // The sender is the first camera whose ConnectionId equals this link, found by scanning
        // every registered camera.
        lock (_gate) camera = _cameras.Values.FirstOrDefault(c => c.ConnectionId == linkId);

        // A Multi-View request from a link that is not registered gets an explicit refusal.
        if (message.Type == "companionMultiViewRequest" && camera == null)
        {
            // The link is only answered, not closed; a later registration on it can still succeed.
            SendTo(linkId, "companionMultiViewRejected", ("reason", "Not approved yet"));
            return;
        }
        // Every other message from a link with no registered camera, including a still-pending
        // one, is ignored.
        if (camera == null) return;
        p = message.Payload;

        lock (_gate)
        {
            // Types not listed below fall through with no effect.
            switch (message.Type)
            {
                case "companionModeRequest":
                    Modes.HandleModeRequest(camera.DeviceId, p);
                    break;
                case "companionModeRelease":
                    Modes.HandleModeRelease(camera.DeviceId, p);
                    break;
                case "companionPrompterSeek":
                    PrompterSeekRequested?.Invoke(camera.DeviceId, p);
                    break;
                case "companionShootingStarted":
                    SetShooting(camera, true);
                    break;
                case "companionShootingStopped":
                    SetShooting(camera, false);
                    break;
                case "companionActiveLenses":
                    // The phone's own announcement of its active and inactive lenses.
                    HandleActiveLenses(
                        camera, Ids(p, "activeDeviceIds"), Ids(p, "inactiveDeviceIds"));
                    break;
                case "companionRemoveCamera":
                    // A missing or unparsable deviceId becomes null, which HandleRemoveCamera
                    // reads as the sender removing itself.
                    HandleRemoveCamera(camera,
                        Guid.TryParse(p.GetValueOrDefault("deviceId"), out var c) ? c : null);
                    break;
                case "companionMotionAlert": // Shaky camera
                    // If the severity does not parse, the stored severity is left as it was and no
                    // alert fires.
                    if (SwiftFormat.TryDouble(p.GetValueOrDefault("severity"), out var severity))
                    {
                        camera.MotionSeverity = severity;
                        MotionAlert?.Invoke(camera.DeviceId, severity);
                    }
                    break;
                // This guarded case is tried only for types that none of the constant cases above
                // matched.
                case var t when SportsTypes.Contains(t):
                    // Applied or refused by the director's controller.
                    SportsMessage?.Invoke(message, camera);
                    break;
                case "companionStatusAck":
                    // HandleStatusAck also requires the ack to come on the same link the ready
                    // status went out on.
                    if (Guid.TryParse(p.GetValueOrDefault("originalMessageId"), out var mid))
                        HandleStatusAck(mid, linkId);
                    break;
                case "companionPhotoData":
                    HandlePhoto(camera, p);
                    break;
                case "companionOrientationChanged":
                    // Anything other than the exact lowercase "true", including a missing key,
                    // stores false.
                    camera.IsLandscapeBroadcast = p.GetValueOrDefault("isLandscape") == "true";
                    break;
                case "companionAudioSettingChanged":
                    // The same "true"-only rule applies; HandleAudioSetting raises events only
                    // when the flag flips.
                    HandleAudioSetting(camera, p.GetValueOrDefault("sendAudioToStudio") == "true");
                    break;
                case "companionCapturePolicyAck":
                    HandleCapturePolicyAck(camera, p);
                    break;
                case "companionZoomState":
                    // The zoom state is replaced as a whole, and the event fires on every report,
                    // even an unchanged one.
                    camera.ZoomState = CompanionZoomState.FromPayload(p);
                    ZoomStateChanged?.Invoke(camera);
                    break;
                case "companionSettingsReport": // v8
                    // A report that fails to parse keeps the previous settings instead of clearing
                    // them.
                    if (CompanionRemoteSettings.FromPayload(p) is { } settings) camera.RemoteSettings = settings;
                    break;
                case "companionClockPong":
                    HandleClockPong(camera, p);
                    break;
                case "companionAudioData":
                    // Audio is passed on only after an audio-setting message has turned
                    // SendAudioToStudio on.
                    if (!camera.SendAudioToStudio) break;
                    if (p.GetValueOrDefault("audioData") is { } audio
                        && TryBase64(audio, out var audioBytes))
                        AudioReceived?.Invoke(audioBytes, camera.DeviceId);
                    break;
                case "companionCaptureInterrupted":
                    HandleCaptureInterrupted(camera, p);
                    break;
                case "companionCaptureThrottled":
                    HandleCaptureThrottled(camera, p);
                    break;
                case "companionBatteryStatus":
                    HandleBattery(camera, p);
                    break;
                case "companionOfflineVideoChunk":
                    HandleOfflineChunk(camera, linkId, p);
                    break;
                case "companionOfflineVideoData":
                    HandleOfflineData(camera, p);
                    break;
                case "companionMasterModeRequest": // One door per type
                    // When no Master host is wired, this and the other Master-bound requests are
                    // dropped.
                    Master?.HandleMasterModeRequest(camera.DeviceId);
                    break;
                case "companionMultiViewRequest":
                    Master?.HandleMultiViewRequest(camera.DeviceId, true);
                    break;
                case "companionMasterModeCommand":
                    // A command without a "command" field is ignored; targetId may be null and is
                    // passed through as null.
                    if (p.GetValueOrDefault("command") is { } command)
                        Master?.HandleCommand(
                            camera.DeviceId, command, p.GetValueOrDefault("targetId"), p);
                    break;
                case "companionMasterModePreviewRequest":
                    Master?.HandlePreviewRequest(camera.DeviceId);
                    break;
                case "companionProgramPreviewRequest":
                    HandleProgramPreviewRequest(camera, p);
                    break;
                case "companionMasterModeStatusQuery":
                    Master?.HandleStatusQuery(camera.DeviceId);
                    break;
                case "companionWatchKeyRequest":
                    Master?.HandleWatchKeyRequest(camera.DeviceId);
                    break;
                case "companionWalkieStart":
                    WalkieStarted?.Invoke(camera.DeviceId);
                    break;
                case "companionWalkieStop":
                    WalkieStopped?.Invoke(camera.DeviceId);
                    break;
                case "companionWalkieAudioData":
                    if (p.GetValueOrDefault("audioData") is { } waudio
                        && TryBase64(waudio, out var wbytes))
                        WalkieAudioReceived?.Invoke(wbytes, camera.DeviceId);
                    break;
            }
        }
    }

    /// <summary>
    /// Only FormatException is caught. On failure the out value is an empty array, so callers must
    /// check the result and not the bytes.
    /// </summary>
    private static bool TryBase64(string text, out byte[] bytes)
    {
        try
        {
            bytes = Convert.FromBase64String(text);
            return true;
        }
        catch (FormatException)
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>A comma-separated list of device ids; unparsable entries are skipped.</summary>
    private static IReadOnlyList<Guid> Ids(IReadOnlyDictionary<string, string> p, string key) =>
        (p.GetValueOrDefault(key) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Guid.TryParse(s, out var id) ? id : (Guid?)null)
            .Where(g => g.HasValue)
            .Select(g => g!.Value)
            .ToList();

    private void SetShooting(CompanionCameraState camera, bool shooting)
    {
        // The change time is stamped, and the event raised, on every shooting message, even one
        // that repeats the current state.
        camera.IsShooting = shooting;
        camera.LastShootingChange = _time.GetUtcNow();
        ShootingStateChanged?.Invoke(camera.DeviceId, shooting);
    }

    /// <summary>A phone asked to remove itself or one of its own companion lenses.</summary>
    private void HandleRemoveCamera(CompanionCameraState sender, Guid? targetDeviceId)
    {
        // A null target means the sender is removing itself.
        var target = targetDeviceId ?? sender.DeviceId;
        // Another device can be removed only when IsCompanionChild confirms it. If the hook is not
        // wired, the result is null, which is not true, so the request is refused.
        if (target != sender.DeviceId && IsCompanionChild?.Invoke(target, sender.DeviceId) != true)
        {
            Log?.Invoke("Ignored remove request from " + sender.AssignedName + " for a camera that is not its own");
            return;
        }
        // An id that is not registered is ignored, so RemoveCamera only ever gets a known camera.
        if (!_cameras.ContainsKey(target)) return;
        RemoveCamera(target);
    }

    /// <summary>
    /// The phone announced its active and inactive lenses: unlinked active lenses on the same
    /// device are filed under the phone, and companions no longer active are removed.
    /// </summary>
    private void HandleActiveLenses(
        CompanionCameraState sender, IReadOnlyList<Guid> active, IReadOnlyList<Guid> inactive)
    {
        var phone = sender.DeviceId;
        // The phone's own id can appear in the active list and is skipped.
        foreach (var lens in active.Where(l => l != phone))
        {
            // A lens is linked only when it has no parent yet and both control hosts are known and
            // equal. Without liveness both hosts are null, so no lens is linked.
            if (CompanionParent?.Invoke(lens) == null
                && LensIsOnSameDevice(_liveness?.ControlHost(lens), _liveness?.ControlHost(phone)))
                LinkCompanionFamily?.Invoke(lens, phone);
        }

        // Example: the phone holds children {A, B, C}, active is {A}, and inactive holds D, whose
        // parent is this phone; gone ends up as {B, C, D}.
        var gone = (CompanionChildren?.Invoke(phone) ?? Array.Empty<Guid>()).Except(active).ToHashSet();
        foreach (var lens in inactive.Where(l => l != phone && CompanionParent?.Invoke(l) == phone))
            gone.Add(lens);

        // The list is copied first because RemoveCamera changes _cameras; unregistered ids in gone
        // are skipped.
        foreach (var lens in gone.Where(l => _cameras.ContainsKey(l)).ToList())
            RemoveCamera(lens);
    }

    private void HandlePhoto(CompanionCameraState camera, IReadOnlyDictionary<string, string> p)
    {
        // A photo with no image data, or with data that is not valid base64, is dropped.
        if (p.GetValueOrDefault("imageData") is not { } data || !TryBase64(data, out var bytes)) return;
        // A headshot gets the whole payload and does not need a filename.
        if (p.GetValueOrDefault("purpose") == "headshot")
        {
            HeadshotReceived?.Invoke(bytes, p, camera.DeviceId);
            return;
        }
        // Any other photo without a filename is dropped without an event.
        if (p.GetValueOrDefault("filename") is { } filename)
            PhotoReceived?.Invoke(bytes, filename, camera.DeviceId);
    }

    private void HandleAudioSetting(CompanionCameraState camera, bool send)
    {
        // The previous value is read first so that the events fire only on a transition; a
        // repeated true or false raises nothing.
        var wasSending = camera.SendAudioToStudio;
        camera.SendAudioToStudio = send;
        if (send && !wasSending)
        {
            AudioSourceAdded?.Invoke(camera.DeviceId);
            return;
        }
        if (!send && wasSending) AudioSourceRemoved?.Invoke(camera.DeviceId);
    }

    private void HandleCapturePolicyAck(CompanionCameraState camera, IReadOnlyDictionary<string, string> p)
    {
        // The phone's reported policy is compared with the stored CapturePolicy, which
        // SendCapturePolicy set when it pushed.
        var reported = CompanionCapturePolicy.FromPayload(p);
        camera.ReportedCapturePolicy = reported;
        camera.CapturePolicyReportedAt = _time.GetUtcNow();
        camera.CapturePolicyState = CompanionCapturePolicyState.Evaluate(
            camera.CapturePolicy, reported, p.GetValueOrDefault("note"));
        CapturePolicyAcknowledged?.Invoke(camera);
    }

    private void HandleClockPong(CompanionCameraState camera, IReadOnlyDictionary<string, string> p)
    {
        // All three fields must parse; a pong missing any of them is dropped and ClockSync never
        // sees it.
        if (!Guid.TryParse(p.GetValueOrDefault("pingId"), out var pingId)
            || !SwiftFormat.TryDouble(p.GetValueOrDefault("deviceReceiveTime"), out var deviceReceive)
            || !SwiftFormat.TryDouble(p.GetValueOrDefault("deviceSendTime"), out var deviceSend))
            return;
        ClockSync.RecordPong(camera.DeviceId, pingId, deviceReceive, deviceSend, null);
    }

    /// <summary>The phone paused or resumed capture; while paused it is not expected to send frames.</summary>
    private void HandleCaptureInterrupted(CompanionCameraState camera, IReadOnlyDictionary<string, string> p)
    {
        // Example: active "true" with an empty or missing reason gives "other"; active with any
        // other value gives null, which means resumed.
        bool active = p.GetValueOrDefault("active") == "true";
        var reason = p.GetValueOrDefault("reason") is { Length: > 0 } given ? given : null;
        var interruption = active ? reason ?? "other" : null;
        // A repeated report with the same reason changes nothing, so liveness is not touched and
        // no event fires.
        if (camera.CaptureInterruptionReason == interruption) return;
        camera.CaptureInterruptionReason = interruption;
        // The stall state is cleared along with the pause, so the watchdog's grace and nudge
        // counts start fresh.
        _liveness?.SetPaused(interruption != null, camera.DeviceId);
        _liveness?.SuspendVideo(camera.DeviceId);
        ClearStall(camera.DeviceId);
        CaptureInterruptionChanged?.Invoke(camera);
    }

    private void HandleCaptureThrottled(CompanionCameraState camera, IReadOnlyDictionary<string, string> p)
    {
        // A missing state counts as "running"; only "throttled" and "paused" are stored as
        // pressure.
        var state = p.GetValueOrDefault("state") ?? "running";
        var factors = (p.GetValueOrDefault("factors") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var pressure = state is "throttled" or "paused" ? state : null;
        if (camera.PressureState == pressure && camera.PressureFactors.SequenceEqual(factors)) return;
        camera.PressureState = pressure;
        // When there is no pressure the factor list is stored empty, whatever the phone sent.
        camera.PressureFactors = pressure == null ? Array.Empty<string>() : factors;
    }

    private void HandleBattery(CompanionCameraState camera, IReadOnlyDictionary<string, string> p)
    {
        // If the battery level does not parse, the whole message is ignored, including the
        // charging and plugged-in flags.
        if (!SwiftFormat.TryDouble(p.GetValueOrDefault("batteryLevel"), out var level)) return;
        camera.BatteryLevel = level;
        camera.IsCharging = p.GetValueOrDefault("isCharging") == "true";
        camera.IsPluggedIn = p.GetValueOrDefault("isPluggedIn") == "true";
        camera.LastBatteryUpdate = _time.GetUtcNow();
    }
}
