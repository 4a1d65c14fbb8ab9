using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Video;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Video admission, frame delivery, late-frame measurement and the stall watchdog.
/// </summary>
/// <remarks>
/// This manager holds no frame store - <see cref="DeliverFrame"/> stores the new frame and
/// disposes the frame it displaces.
/// </remarks>
public sealed partial class CompanionCameraManager
{
    public CompanionVideoReceiver? VideoReceiver { get; set; }

    /// <summary>
    /// Video may flow only from a connected camera that holds the camera mode and, when
    /// liveness tracking is attached, whose video is bound to its current control link.
    /// </summary>
    public bool VideoMayFlow(CompanionCameraState camera)
    {
        if (!camera.IsConnected || camera.ConnectionId is not { } linkId
            || !Modes.IsModeGranted(CompanionMode.Camera, camera.DeviceId))
            return false;
        // With liveness attached, video counts only while it is bound to the current control link,
        // so a stream from an earlier session is refused.
        if (_liveness != null) return _liveness.BoundClient(camera.DeviceId) == linkId;
        return true;
    }

    /// <summary>
    /// Takes no lock of its own. Callers call it right after changing connection, mode or link.
    /// </summary>
    public void SyncVideoAdmission(CompanionCameraState camera) =>
        _liveness?.SetVideoAdmitted(VideoMayFlow(camera), camera.DeviceId);

    /// <summary>Record whether the camera's video link is encrypted.</summary>
    public void NoteVideoLinkEncryption(Guid deviceId, bool encrypted)
    {
        lock (_gate)
        {
            if (_cameras.TryGetValue(deviceId, out var c)) c.IsVideoEncrypted = encrypted;
        }
    }

    /// <summary>Pause the video frame signal for the camera on this link.</summary>
    public void SuspendVideoFrameSignal(Guid linkId)
    {
        // CameraForConnection takes _gate. The suspend happens after the lock is released.
        var camera = CameraForConnection(linkId);
        if (camera != null) _liveness?.SuspendVideo(camera.DeviceId);
    }

    /// <summary>
    /// Feed the memory-based liveness that a frame arrived.
    /// </summary>
    public void FrameArrived(Guid deviceId) => _liveness?.FrameArrived(deviceId);

    /// <summary>
    /// Store the latest frame for a registered camera, clear a stall and bring a video-
    /// disconnected camera back to Active.
    /// </summary>
    /// <returns>Whether the frame was accepted; frames from a camera whose video may not flow
    /// are refused.</returns>
    public bool DeliverFrame(
        Guid deviceId, object frame, int width, int height,
        double? captureHostTime, double? captureDeviceTime, double arrival)
    {
        CompanionCameraState? camera;
        bool accepted;
        object? displaced = null;
        lock (_gate)
        {
            if (!_cameras.TryGetValue(deviceId, out camera)) return false;
            accepted = VideoMayFlow(camera);
            if (!accepted) return false;
            // The same frame object delivered again is not treated as displaced, so it is never
            // disposed while still held.
            if (!ReferenceEquals(camera.LatestFrame, frame)) displaced = camera.LatestFrame;
            camera.RecordFrameReceived(arrival);
            camera.LastVideoDimensions = (width, height);
            camera.LatestFrame = frame;
            // Without a host capture time, the arrival time stands in.
            camera.LatestFrameCaptureTime = captureHostTime ?? arrival;
            camera.LastFrameTime = arrival;

            if (camera.SignalStalled)
            {
                camera.SignalStalled = false;
                Log?.Invoke("Companion frames resumed after stall: " + camera.AssignedName);
                SignalStallChanged?.Invoke(camera);
            }

            // VideoMayFlow requires IsConnected, so only VideoDisconnected can be seen here, and
            // only that return is counted.
            if (camera.Status == CompanionCameraStatus.VideoDisconnected) camera.VideoReconnectCount++;
            camera.Status = CompanionCameraStatus.Active;

            if (captureDeviceTime is { } deviceTime) MeasureFrameDelay(camera, deviceTime, arrival);
        }

        // Outside the gate: release the displaced frame.
        (displaced as IDisposable)?.Dispose();
        return true;
    }

    // ── Receiver-side frame delay ───────────────────────────────────────────

    /// <summary>
    /// Measure display time minus capture time per frame, on the host clock. Skipped when no
    /// clock estimate exists yet, so a missing input never means "late".
    /// </summary>
    private void MeasureFrameDelay(CompanionCameraState camera, double captureDeviceTime, double arrival)
    {
        if (!VideoMayFlow(camera)) return;
        var capture = ClockSync.Estimate(camera.DeviceId);
        // With no estimate yet, no delay is recorded, so a missing input never marks a camera
        // late.
        if (capture == null) return;

        // The delay is arrival minus host capture time. For example, captured at host 10.20 s and
        // arriving at 10.45 s gives a delay of 0.25 s.
        var captureHost = CompanionClockEstimator.HostTime(captureDeviceTime, capture);
        var change = camera.FrameDelay.Record(
            arrival - captureHost,
            arrival,
            capture.Uncertainty,
            _settings.MaxFrameDelaySeconds,
            _settings.LateFramesWaitSeconds,
            _settings.LateFramesRecoverySeconds);

        // The late flag, log and event change only on a transition.
        if (change == null) return;
        camera.IsRunningLate = camera.FrameDelay.IsLate;
        Log?.Invoke(change == FrameDelayChange.BecameLate
            ? $"{camera.AssignedName} frames arriving {camera.FrameDelay.LatestDelay:0.0} s late - off air until it catches up"
            : $"{camera.AssignedName} caught up ({camera.FrameDelay.LatestDelay:0.0} s) - back in rotation");
        LateFramesChanged?.Invoke(camera);
    }

    // ── Video link lifecycle ────────────────────────────────────────────────

    /// <summary>
    /// The video carrier died but the control connection is alive. Keep the camera
    /// registered and connected for UI / ready state.
    /// </summary>
    public void HandleVideoStreamDisconnected(Guid deviceId)
    {
        lock (_gate)
        {
            if (!_cameras.TryGetValue(deviceId, out var c)) return;
            // The camera stays connected. Only the video side is reset, and DeliverFrame brings it
            // back to Active.
            _liveness?.ResetVideo(deviceId);
            c.Status = CompanionCameraStatus.VideoDisconnected;
            c.LatestFrame = null;
            c.LastFrameTime = null;
            Log?.Invoke("Companion camera video stream disconnected (control still active): " + c.AssignedName);
        }
    }

    // ==================== Video stall watchdog ====================
    //
    // Backstop for a phone that vanishes without closing its connection: the control link
    // looks alive while its video falls silent. The video link is one-way, so the only
    // detection is frames that stop arriving.

    private ITimer? _watchdogTimer;
    /// <summary>
    /// The time a stall was first noticed, per device.
    /// </summary>
    private readonly Dictionary<Guid, double> _stallSince = new();
    private readonly Dictionary<Guid, double> _stallNudgedAt = new();
    /// <summary>
    /// Nudges sent in the current cycle, per device. Reset to 0 after an escalation.
    /// </summary>
    private readonly Dictionary<Guid, int> _stallNudgeCount = new();

    /// <summary>Begin checking for silent video links.</summary>
    public void StartWatchdog()
    {
        // Starting twice keeps the existing timer.
        if (_watchdogTimer != null) return;
        // Degenerate settings must not produce a zero or negative period.
        var interval = TimeSpan.FromSeconds(Math.Max(0.05, _settings.WatchdogTickSeconds));
        _watchdogTimer = _time.CreateTimer(_ =>
        {
            // Each pass runs entirely under _gate.
            lock (_gate) CheckForStalledVideo();
        }, null, interval, interval);
    }

    /// <summary>Stop the watchdog.</summary>
    public void StopWatchdog()
    {
        _watchdogTimer?.Dispose();
        _watchdogTimer = null;
        // Stopping forgets all stall progress, so a restart begins with fresh grace periods.
        _stallSince.Clear();
        _stallNudgedAt.Clear();
        _stallNudgeCount.Clear();
    }

    private void ClearStall(Guid deviceId)
    {
        _stallSince.Remove(deviceId);
        _stallNudgedAt.Remove(deviceId);
        _stallNudgeCount.Remove(deviceId);
    }

    /// <summary>
    /// One watchdog pass: for every registered camera that ought to be sending
    /// frames (connected, not in monitor-only, not interrupted), detect either frames that
    /// stopped or frames that never arrived, then send `companionVideoStalled` to nudge
    /// the phone to rebuild its transport; after too many nudges the video connection is closed.
    /// </summary>
    public void CheckForStalledVideo()
    {
        var timestamp = Now;
        // Copied first because the pass may call into code that changes the roster.
        foreach (var camera in _cameras.Values.ToList())
        {
            var deviceId = camera.DeviceId;

            // Frames are expected only from a connected camera that is not monitor-only or
            // interrupted.
            if (camera.IsMonitorOnly || camera.CaptureInterruptionReason != null || camera.ConnectionId == null || !camera.IsConnected)
            {
                ClearStall(deviceId);
                continue;
            }

            // A recent frame clears all stall state for the device.
            if (camera.LastFrameTime is { } lastFrameTime && timestamp - lastFrameTime < _settings.StallThresholdSeconds)
            {
                ClearStall(deviceId);
                continue;
            }

            // The stall is timed from when it was first noticed.
            var stallStarted = _stallSince.TryGetValue(deviceId, out var since) ? since : timestamp;
            _stallSince[deviceId] = stallStarted;

            // Grace period: let a young connection come up on its own first.
            if (timestamp - stallStarted < _settings.StallGraceSeconds) continue;

            // Not nudging the same phone faster than the retry cadence.
            if (_stallNudgedAt.TryGetValue(deviceId, out var lastNudge) && timestamp - lastNudge < _settings.StallRetrySeconds) continue;

            _stallNudgedAt[deviceId] = timestamp;
            var nudges = _stallNudgeCount.GetValueOrDefault(deviceId) + 1;
            _stallNudgeCount[deviceId] = nudges;

            // With N as the limit, the (N+1)th due tick closes video instead of nudging. The count
            // resets but _stallSince does not, so the grace period is not applied again.
            if (nudges > _settings.NudgesBeforeEscalating)
            {
                // The phone never recovered in place - close the video connection so the
                // phone reconnects with a fresh one.
                Log?.Invoke($"Companion {camera.AssignedName} still silent after " +
                            $"{_settings.NudgesBeforeEscalating} nudges - closing its video " +
                            "connection so it rebuilds");
                VideoReceiver?.StopReceiving(deviceId);
                _stallNudgeCount[deviceId] = 0;
                continue;
            }

            var sentAt = camera.LastFrameTime;
            var secondsSinceLast = sentAt is { } lastArrival
                ? (int)(timestamp - lastArrival)
                : (int?)null;
            SendTo(camera.ConnectionId!.Value, "companionVideoStalled",
                ("reason", sentAt == null ? "noFramesSinceConnect" : "framesStopped"),
                ("secondsSinceLastFrame", (secondsSinceLast ?? -1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
