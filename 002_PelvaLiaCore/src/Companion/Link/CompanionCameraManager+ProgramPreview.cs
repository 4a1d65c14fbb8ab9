using System.Globalization;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Program preview stream: a shrunken JPEG of the current Program picture sent to each
/// connected phone on a shared timer.
///
/// <para>Each phone declares its own cadence and height. The timer fires at the soonest
/// requested interval; a tick encodes every distinct height any due phone wants and ships
/// each phone its own size. At most one encode is in flight.</para>
/// </summary>
public sealed partial class CompanionCameraManager
{
    public readonly record struct ProgramPreviewRequest(double Fps, int MaxHeight);

    /// <summary>Where preview frames are encoded from.</summary>
    public IProgramPreviewSource? ProgramPreviewSource { get; set; }

    private ITimer? _previewTimer;
    private double? _previewTimerInterval;
    // Capture and encode are asynchronous - at most one JPEG pass in flight, so a
    // slow encode skips ticks instead of queuing a stale backlog.
    private bool _previewEncoding;
    private readonly Dictionary<Guid, ProgramPreviewRequest> _previewRequests = new();
    private readonly Dictionary<Guid, (int Width, int Height)> _previewSentSizes = new();

    /// <summary>Latest cadence each phone asked for.</summary>
    public IReadOnlyDictionary<Guid, ProgramPreviewRequest> ProgramPreviewRequests
    {
        get { lock (_gate) return new Dictionary<Guid, ProgramPreviewRequest>(_previewRequests); }
    }

    /// <summary>The dimensions each phone is currently receiving.</summary>
    public IReadOnlyDictionary<Guid, (int Width, int Height)> ProgramPreviewSentSizes
    {
        get { lock (_gate) return new Dictionary<Guid, (int Width, int Height)>(_previewSentSizes); }
    }

    /// <summary>
    /// Never below 0.1 s, whatever the setting.
    /// </summary>
    private double PreviewFallbackInterval => Math.Max(0.1, _settings.ProgramPreviewSeconds);

    /// <summary>A phone's requested (interval seconds, preview height), falling back to the global default.</summary>
    public (double Interval, int Height) ProgramPreviewTarget(Guid deviceId)
    {
        lock (_gate)
        {
            if (!_previewRequests.TryGetValue(deviceId, out var request))
                return (PreviewFallbackInterval, ProgramPreview.Heights[0]);
            // fps is clamped to between 1 and the configured maximum. For example, 60 requested
            // with a maximum of 15 gives an interval of about 0.067 s.
            var fps = Math.Max(1, Math.Min(request.Fps, _settings.ProgramPreviewMaxFps));
            return (1 / fps, Math.Min(request.MaxHeight, _settings.ProgramPreviewMaxHeight));
        }
    }

    private double ProgramPreviewTickInterval()
    {
        var connected = _cameras.Values.Where(c => c.IsConnected).ToList();
        // The timer runs at the shortest interval of any connected phone, or the fallback when
        // none is connected.
        return connected.Count == 0
            ? PreviewFallbackInterval
            : connected.Min(c => ProgramPreviewTarget(c.DeviceId).Interval);
    }

    private void HandleProgramPreviewRequest(
        CompanionCameraState camera, IReadOnlyDictionary<string, string> p)
    {
        // Unparsable, infinite or NaN rates are ignored, and the previous request stays.
        if (!SwiftFormat.TryDouble(p.GetValueOrDefault("fps"), out var fps) || !double.IsFinite(fps)) return;
        var newHeight = int.TryParse(p.GetValueOrDefault("maxHeight"), out var h) ? h : ProgramPreview.Heights[0];
        // Clamp to 1...30 fps; the timer is re-evaluated against the new soonest cadence.
        var cleared = Math.Max(1.0, Math.Min(fps, 30));
        // Runs under _gate from HandleMessage. The height is snapped to a supported step before it
        // is stored.
        _previewRequests[camera.DeviceId] = new ProgramPreviewRequest(cleared, ProgramPreview.SnapHeight(newHeight));
        ReevaluateProgramPreviewTimer();
    }

    /// <summary>Start preview delivery + the shared capture timer.</summary>
    public void StartProgramPreview()
    {
        StopProgramPreview();
        // One tick runs immediately, so phones do not wait a full interval for the first frame.
        RegisterPreviewTimer();
        _ = TickProgramPreviewAsync();
    }

    private void RegisterPreviewTimer()
    {
        var interval = ProgramPreviewTickInterval();
        _previewTimerInterval = interval;
        var wait = TimeSpan.FromSeconds(interval);
        // The tick is started and not awaited. Encode failures are caught inside it.
        _previewTimer = _time.CreateTimer(_ => _ = TickProgramPreviewAsync(), null, wait, wait);
    }

    /// <summary>
    /// Re-register the timer when the soonest requested interval changed.
    /// </summary>
    public void ReevaluateProgramPreviewTimer()
    {
        lock (_gate)
        {
            if (_previewTimer == null) return;
            var interval = ProgramPreviewTickInterval();
            // An unchanged interval keeps the existing timer, and with it the tick phase.
            if (_previewTimerInterval == interval) return;
            _previewTimer.Dispose();
            RegisterPreviewTimer();
        }
    }

    /// <summary>Stop preview delivery.</summary>
    public void StopProgramPreview()
    {
        _previewTimer?.Dispose();
        _previewTimer = null;
        _previewTimerInterval = null;
    }

    private void ForgetProgramPreviewInFlight(Guid deviceId)
    {
        // Clears the marks so a reconnecting phone is not skipped while waiting on a completion
        // from the old link.
        _previewInFlight.Remove(deviceId);
        _previewLastSend.Remove(deviceId);
    }

    /// <summary>
    /// The phone is gone - forget everything tied to it so a later reconnect re-requests
    /// its own size.
    /// </summary>
    private void ForgetProgramPreviewDevice(Guid deviceId)
    {
        _previewRequests.Remove(deviceId);
        _previewSentSizes.Remove(deviceId);
        _previewLastSend.Remove(deviceId);
        _previewInFlight.Remove(deviceId);
        ReevaluateProgramPreviewTimer();
    }

    private readonly Dictionary<Guid, double> _previewLastSend = new();
    private readonly HashSet<Guid> _previewInFlight = new();
    // Rate limit for renders when the source is not live.
    private double? _previewLastFallbackRender;

    /// <summary>
    /// One preview tick: pick the phones that are due, encode each distinct height once and
    /// send every phone its frame. A phone stays in flight until its send completes.
    /// </summary>
    public async Task TickProgramPreviewAsync()
    {
        List<(Guid DeviceId, int Height)> due = new();
        IProgramPreviewSource? src;
        lock (_gate)
        {
            src = ProgramPreviewSource;
            // While an encode is running, the whole tick is skipped.
            if (src == null || _previewEncoding || !_cameras.Values.Any(c => c.IsConnected)) return;
            var timestamp = Now;
            foreach (var c in _cameras.Values)
            {
                if (c.ConnectionId is null || !c.IsConnected || _previewInFlight.Contains(c.DeviceId)) continue;
                var target = ProgramPreviewTarget(c.DeviceId);
                if (_previewLastSend.TryGetValue(c.DeviceId, out var last)
                    && timestamp - last < target.Interval * _settings.ProgramPreviewJitterTolerance) continue;
                due.Add((c.DeviceId, target.Height));
            }
            if (due.Count == 0) return;
            // When the source is not live, renders happen at most once per fallback interval
            // across all phones.
            if (!src.IsLive)
            {
                if (_previewLastFallbackRender is { } lastFallback && timestamp - lastFallback < PreviewFallbackInterval * _settings.ProgramPreviewJitterTolerance)
                    return;
                _previewLastFallbackRender = timestamp;
            }
            // Marked in flight and stamped before the lock is released, so an overlapping tick
            // cannot pick the same phones.
            foreach (var d in due) { _previewInFlight.Add(d.DeviceId); _previewLastSend[d.DeviceId] = timestamp; }
            _previewEncoding = true;
        }

        IReadOnlyDictionary<int, EncodedPreview>? encoded = null;
        try
        {
            // Each distinct height is encoded once, outside the lock.
            encoded = await src.EncodeAsync(due.Select(d => d.Height).Distinct().ToList()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // On failure, encoded stays null, and every due phone is released below.
            Log?.Invoke("Program preview encode failed: " + ex.Message);
        }

        lock (_gate)
        {
            // Cleared before sending, so the next tick can encode as soon as the lock is released.
            _previewEncoding = false;
            foreach (var (deviceId, height) in due)
            {
                if (encoded != null && encoded.TryGetValue(height, out var frame)
                    && _cameras.TryGetValue(deviceId, out var camera) && camera.IsConnected
                    && camera.ConnectionId is not null)
                {
                    _previewSentSizes[deviceId] = (frame.Width, frame.Height);
                    var id = deviceId;
                    SendMessage(camera.ConnectionId!.Value, NetworkMessage.Create("companionProgramPreviewFrame", Guid.NewGuid(), new Dictionary<string, string>
                    {
                        ["frameData"] = frame.Base64,
                        ["width"] = frame.Width.ToString(CultureInfo.InvariantCulture),
                        ["height"] = frame.Height.ToString(CultureInfo.InvariantCulture),
                    }), _ =>
                    {
                        // Released when the send completes, whatever the result.
                        lock (_gate) _previewInFlight.Remove(id);
                    });
                }
                else _previewInFlight.Remove(deviceId);
            }
        }
    }
}
