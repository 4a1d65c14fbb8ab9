/*
 * Follows play on a court by polling for new camera frames and running a detector on each one, on
 * either the full frame or a crop around the current estimate. It feeds the detections to a play
 * follower and steps a PTZ driver to get pan, tilt and zoom speeds, which go to the actuator with
 * a minimum gap between commands. A separate heartbeat loop resends active commands and zeroes the
 * output when detection stalls. `_gate` serializes the post-detection pass and the heartbeat
 * because both read and write `_desired`, `_sent` and `_lastSendAt`. A manual move opens an
 * override window during which nothing is driven.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Ptz.CourtTracking;

public sealed class CourtTrackingSession
{
    /// <summary>
    /// Invoked at each use, so setting changes apply on the next pass or manual move.
    /// </summary>
    private readonly Func<CourtTrackingSettings> _settings;
    private readonly IPtzSettings _ptzSettings;
    private readonly IPtzClock _clock;
    private readonly ICourtDetector _detector;
    private readonly ICourtPtzActuator _actuator;
    private readonly IPtzZoomInfo _zoom;
    private readonly Func<CourtFrame?> _frames;
    private readonly Func<double?> _fallbackFrameInterval;
    private readonly CourtSessionTuning _tuning;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly PlayFollower _follower = new(16d / 9d);
    private readonly CourtPtzDriver _driver = new();

    /// <summary>
    /// Key of the last processed frame; a snapshot with the same key is not a new frame.
    /// </summary>
    private long? _lastFrameKey;
    private double? _lastFrameChange;
    private double? _frameInterval;
    private double? _passInterval;
    private double? _lastPassAt;
    private double _lastOutputAt;
    private double _aspect = 16d / 9d;
    /// <summary>
    /// Counts passes since the last full-frame detection and is reset to zero when one runs.
    /// </summary>
    private int _passesSinceFull;

    private volatile CourtTrackingStatus _status = new();
    private CourtDriveOutput _desired;
    private CourtDriveOutput _sent;
    private double _lastSendAt;
    /// <summary>
    /// Clock time in seconds until which tracking output is suppressed; zero means no override is
    /// pending.
    /// </summary>
    private double _overrideUntil;
    private bool _wasOverridden;

    private readonly Func<Func<CourtDetectionResult>, CancellationToken, Task<CourtDetectionResult>> _runDetection;

    public event Action<CourtTrackingStatus>? StatusChanged;

    public CourtTrackingSession(
        Func<CourtTrackingSettings> settings,
        IPtzSettings ptzSettings,
        IPtzClock clock,
        ICourtDetector detector,
        ICourtPtzActuator actuator,
        IPtzZoomInfo zoom,
        Func<CourtFrame?> frames,
        Func<double?>? fallbackFrameInterval = null,
        CourtSessionTuning? tuning = null,
        Func<Func<CourtDetectionResult>, CancellationToken, Task<CourtDetectionResult>>? runDetection = null)
    {
        // By default detection runs on the thread pool, so the polling loop's thread is not
        // blocked by the detector.
        _runDetection = runDetection ?? ((work, token) => Task.Run(work, token));
        _settings = settings;
        _ptzSettings = ptzSettings;
        _clock = clock;
        _detector = detector;
        _actuator = actuator;
        _zoom = zoom;
        _frames = frames;
        _fallbackFrameInterval = fallbackFrameInterval ?? (() => null);
        _tuning = tuning ?? new CourtSessionTuning();
    }

    public CourtTrackingStatus Status => _status;

    public CourtDriveOutput Desired => _desired;

    public CourtDriveOutput Sent => _sent;

    public double? FrameInterval => _frameInterval;

    public double? PassInterval => _passInterval;

    public PlayEstimate Estimate => _follower.Estimate;

    private double Now => _clock.Now.TotalSeconds;

    private void Publish(CourtTrackingStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(status);
    }

    public void NoteManualMove()
    {
        // Each call restarts the window from now rather than adding to any time that remains.
        _overrideUntil = Now + _settings().ManualOverrideSeconds;
    }

    public TimeSpan PollInterval()
    {
        // Uses the measured frame interval first, then the fallback, then the heartbeat; for
        // example, 0.04 s with PollDivisor 2 polls every 0.02 s. A divisor below 1 is treated as
        // 1.
        var interval = _frameInterval ?? _fallbackFrameInterval() ?? _ptzSettings.Timing.Heartbeat.TotalSeconds;
        return TimeSpan.FromSeconds(interval / Math.Max(1d, _tuning.PollDivisor));
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Delays only when no new frame was found, so consecutive new frames are processed
                // back to back.
                if (!await PollOnceAsync(ct).ConfigureAwait(false)) await _clock.DelayAsync(PollInterval(), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task<bool> PollOnceAsync(CancellationToken ct = default)
    {
        var snapshot = _frames();
        if (snapshot is not CourtFrame frame || frame.Key == _lastFrameKey) return false;

        var now = Now;
        if (_lastFrameChange is { } before)
        {
            var gap = now - before;
            // Exponential smoothing: with an interval of 0.04, a gap of 0.06 and smoothing 0.2,
            // the result is 0.044. The first gap is taken as-is.
            _frameInterval = _frameInterval is { } known ? known + (gap - known) * _tuning.IntervalSmoothing : gap;
        }
        _lastFrameChange = now;
        _lastFrameKey = frame.Key;

        await PassAsync(frame, now, ct).ConfigureAwait(false);
        return true;
    }

    private async Task PassAsync(CourtFrame frame, double seen, CancellationToken ct)
    {
        var s = _settings();
        var bitmap = frame.Pixels;
        var width = (double)bitmap.Width;
        var height = (double)bitmap.Height;
        // A zero-size bitmap skips the pass, but the frame key and interval have already been
        // recorded.
        if (width <= 0 || height <= 0) return;
        _aspect = width / height;
        _follower.Aspect = _aspect;

        var estimate = _follower.Estimate;
        _passesSinceFull++;
        // FullFrameEveryPasses values of 1 or less mean every pass is full; with 5, passes 1 to 4
        // are cropped and the 5th is full.
        var fullFrame = estimate.State == PlayState.Searching || _passesSinceFull >= Math.Max(1, s.FullFrameEveryPasses);
        CourtRect? crop = null;
        if (!fullFrame)
        {
            // The crop centres on the ball when one is estimated and otherwise on the play target.
            crop = CourtCrop.Plan(estimate.Ball ?? estimate.Target, estimate.Span, width, height, s.CropMinSide, s.CropMargin);
        }
        else
        {
            _passesSinceFull = 0;
        }

        var ball = (float)s.BallConfidence;
        var person = (float)s.PlayerConfidence;
        CourtDetectionResult? detection;
        try
        {
            // Detection runs outside the gate, so heartbeats continue while the detector is busy.
            detection = await _runDetection(() => _detector.Detect(frame.Pixels, crop, ball, person), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            detection = null;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again because cancellation may have been requested while waiting for the
            // gate.
            ct.ThrowIfCancellationRequested();
            var done = Now;
            if (detection is null)
            {
                Publish(_status with { Message = "Detection failed." });
                return;
            }

            // Processing delay plus half a frame interval: seen 10.00, done 10.08 and interval
            // 0.04 give 0.10 s.
            var latency = done - seen + (_frameInterval ?? 0) / 2;
            var play = _follower.Update(detection.Detections, seen, latency, s);
            if (_lastPassAt is { } prev)
            {
                var gap = done - prev;
                _passInterval = _passInterval is { } passes
                    ? passes + (gap - passes) * _tuning.IntervalSmoothing
                    : gap;
            }
            _lastPassAt = done;

            // While paused the desired output is zeroed but nothing is sent from here.
            var paused = done < _overrideUntil;
            if (paused)
            {
                _wasOverridden = true;
                _desired = default;
            }
            else
            {
                // The driver's state is reset once after an override ends, so motion resumes from
                // a fresh start.
                if (_wasOverridden) { _driver.Reset(); _wasOverridden = false; }
                _desired = _driver.Step(play, seen, _zoom.ZoomRatio, _zoom.FieldOfViewDegrees, _aspect, s);
                // Marks fresh driver output; the heartbeat uses it to detect a stalled picture.
                _lastOutputAt = done;
                await SendAsync(ct).ConfigureAwait(false);
            }

            Publish(new CourtTrackingStatus
            {
                State = play.State,
                DetectionFps = _passInterval is { } pass && pass > 0 ? 1 / pass : 0,
                Detections = detection.Detections,
                Crop = crop is { } r ? new CourtRect(r.MinX / width, r.MinY / height, r.Width / width, r.Height / height) : null,
                Paused = paused,
                Message = null,
                LatencySeconds = latency,
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SendAsync(CancellationToken ct)
    {
        var gap = _ptzSettings.Timing.CommandGap.TotalSeconds;
        var want = _desired;
        // Stop commands go out without spacing and do not update `_lastSendAt`; only moves are
        // spaced.
        if (want.Zoom == 0 && _sent.Zoom != 0) _actuator.SetZoom(0);
        if (want.Pan == 0 && want.Tilt == 0 && (_sent.Pan != 0 || _sent.Tilt != 0)) _actuator.SetPanTilt(0, 0);
        // Pan and tilt are sent before zoom, each at least CommandGap after the previous move.
        if (want.Pan != 0 || want.Tilt != 0)
        {
            await SpacedAsync(gap, ct).ConfigureAwait(false);
            _actuator.SetPanTilt(want.Pan, want.Tilt);
            _lastSendAt = Now;
        }
        if (want.Zoom != 0)
        {
            await SpacedAsync(gap, ct).ConfigureAwait(false);
            _actuator.SetZoom(want.Zoom);
            _lastSendAt = Now;
        }
        _sent = want;
    }

    private async Task SpacedAsync(double gap, CancellationToken ct)
    {
        // With a gap of 0.1 s and a last send 0.03 s ago, this waits 0.07 s.
        var wait = gap - (Now - _lastSendAt);
        if (wait > 0) await _clock.DelayAsync(TimeSpan.FromSeconds(wait), ct).ConfigureAwait(false);
    }

    public async Task BeatAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _clock.DelayAsync(_ptzSettings.Timing.Heartbeat, ct).ConfigureAwait(false);
                await BeatOnceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task BeatOnceAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var beat = _ptzSettings.Timing.Heartbeat.TotalSeconds;
            var now = Now;
            // No heartbeat action while a manual override is active.
            if (now < _overrideUntil) return;

            // With StallPasses 3, pass interval 0.2, frame interval 0.04 and heartbeat 0.5, output
            // that is older than 1.5 s is zeroed.
            var stall = _tuning.StallPasses * Math.Max(Math.Max(_passInterval ?? 0, _frameInterval ?? 0), beat);
            if (now - _lastOutputAt > stall && !_desired.IsStopped)
            {
                _desired = default;
                Publish(_status with { Message = "Waiting for the picture." });
            }

            // Resends while anything is desired or still moving, at most once per heartbeat since
            // the last move. Once both outputs are stopped, nothing is sent.
            if (!_desired.IsStopped || !_sent.IsStopped)
            {
                if (now - _lastSendAt >= beat) await SendAsync(ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Calls the actuator directly without taking the gate and leaves `_desired` and `_sent`
    /// unchanged.
    /// </summary>
    public void Halt()
    {
        _actuator.SetPanTilt(0, 0);
        _actuator.SetZoom(0);
        _actuator.Stop();
    }
}
