using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Recording;

namespace PelvaLia.Core.Streaming;

/// <summary>Drives a live broadcast: one protocol client per enabled destination, a periodic
/// monitor (congestion-driven bitrate), and retry with back-off.
/// The IRtmpTransport seam lets tests run against an in-memory socket.</summary>
public sealed class BroadcastService
{
    // A shared lock instead of Interlocked + volatile: SubmitVideo/Audio are called
    // at capture rate and the state machine is low-rate, so the cost is nothing.
    private readonly object _gate = new();
    private readonly System.Collections.Generic.Dictionary<Guid, Session> _sessions = [];
    private readonly System.Collections.Generic.HashSet<Guid> _accepted = [];
    private readonly System.Collections.Generic.Dictionary<Guid, string> _errors = [];
    private readonly System.Collections.Generic.List<BitrateReading> _readings = [];
    private CancellationTokenSource _cts = new();
    private BroadcastConfig _cfg = new();
    private readonly IStreamEncoderFactory _encoders;
    private readonly Func<IRtmpTransport> _transport;
    private readonly IStreamPublisherFactory? _publishers;
    private readonly IClock _clock;
    private readonly ITimerFactory _timers;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ILog _log;
    private IAppTimer? _timer;
    private IngestVerifier _ingest = new(3);
    private double _streamSeconds, _sinceReading;
    private long _dropped, _lastBytes;
    private int _redials;

    public BroadcastService(IStreamEncoderFactory encoders, Func<IRtmpTransport>? transport = null,
                             IClock? clock = null, ITimerFactory? timers = null, ILog? log = null,
                             Func<TimeSpan, CancellationToken, Task>? delay = null,
                             IStreamPublisherFactory? publishers = null)
    {
        _encoders = encoders; _publishers = publishers;
        _transport = transport ?? (() => new TcpRtmpTransport());
        _clock = clock ?? SystemClock.Instance;
        _timers = timers ?? SystemTimerFactory.Instance;
        _log = log ?? NullLog.Instance;
        _delay = delay ?? Task.Delay;
    }

    public BroadcastState State { get; private set; }
    public string? ErrorMessage { get; private set; }
    public event Action<BroadcastState>? StateChanged;
    public event Action<AdaptiveBitrateEvent>? Adaptive;   // surfaced to the UI
    public event Action<StreamingDestination, string>? ConnectionLost;
    public event Action<StreamingDestination>? Reconnected;
    public event Action<StreamingDestination>? ReconnectGaveUp;

    /// <summary>Mute transmits silence (the toggle is read on every audio buffer,
    /// so it both silences the stream and unmutes it seamlessly).</summary>
    public bool IsAudioMuted { get; set; }
    /// <summary>Video frames dropped because an encoder fell behind.</summary>
    public long DroppedFrames => Interlocked.Read(ref _dropped);
    /// <summary>Whether the ingest confirmed it's receiving frames.</summary>
    public bool IsIngestVerified => _ingest.IsVerified;
    public int CurrentBitrateKbps { get; private set; }  // telemetry
    /// <summary>
    /// Each accessor returns a copy made under the lock, so callers can enumerate it freely.
    /// </summary>
    public IReadOnlyCollection<Guid> PublishAcceptedIds { get { lock (_gate) return [.. _accepted]; } }
    public IReadOnlyDictionary<Guid, string> DestinationErrors { get { lock (_gate) return new Dictionary<Guid, string>(_errors); } }
    public IReadOnlyList<Guid> LiveDestinationIds { get { lock (_gate) return [.. _sessions.Where(s => !s.Value.Lost).Select(s => s.Key)]; } }
    public IReadOnlyList<BitrateReading> Readings { get { lock (_gate) return [.. _readings]; } }

    /// <summary>The destinations to broadcast to: enabled, connected, and with a URL.</summary>
    public static IReadOnlyList<StreamingDestination> Eligible(IEnumerable<StreamingDestination> all)
        => [.. all.Where(d => d.IsEnabled && d.IsConnected && !string.IsNullOrEmpty(d.RtmpUrl))];

    /// <summary>Canvas size for a destination: portrait destinations stream 1080x1920.</summary>
    public (int Width, int Height) CanvasSize(StreamingDestination d) =>
        d.Programme == ProgrammeTarget.Portrait ? (1080, 1920) : (1920, 1080);

    /// <summary>The state machine: start → per destination open + retry → monitor → stop.</summary>
    public async Task<bool> StartAsync(BroadcastConfig config, IEnumerable<StreamingDestination> destinations)
    {
        IReadOnlyList<StreamingDestination> targets;
        CancellationToken ct;
        lock (_gate)
        {
            // A second start while connecting or live is refused; Offline and Error both allow a
            // new start, which clears all per-run state.
            if (State is BroadcastState.Broadcasting or BroadcastState.Connecting) return false;
            _cfg = config;
            State = BroadcastState.Connecting;
            ErrorMessage = null;
            _errors.Clear(); _accepted.Clear(); _readings.Clear();
            _ingest = new IngestVerifier(config.Timings.IngestVerifySeconds);
            _streamSeconds = _sinceReading = 0;
            _lastBytes = 0;
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
        }
        // Raised outside the lock so handlers never run while holding _gate.
        StateChanged?.Invoke(BroadcastState.Connecting);

        targets = Eligible(destinations);
        if (targets.Count == 0)
            return Fail("No destinations configured");
        // Destinations open one after another, and each may use its full retry budget. One failure
        // only records that destination's error.
        try
        {
            foreach (var dest in targets)
                await OpenSessionAsync(dest, ct);
        }
        catch (OperationCanceledException) { }
        lock (_gate)
            if (State != BroadcastState.Connecting) return false;
        // Start succeeds if any destination is live; the others keep their errors in
        // DestinationErrors.
        if (LiveDestinationIds.Count == 0)
            return Fail("Failed to connect to any destination");

        lock (_gate)
        {
            if (State != BroadcastState.Connecting) return false;
            State = BroadcastState.Broadcasting;
            _timer = _timers.Create(Tick);
            // The first tick comes one interval after start, then one every interval.
            _timer.Start(config.Timings.MonitorInterval, config.Timings.MonitorInterval);
        }
        StateChanged?.Invoke(BroadcastState.Broadcasting);
        return true;
    }

    private bool Fail(string message)
    {
        lock (_gate) { State = BroadcastState.Error; ErrorMessage = message; _timer?.Dispose(); _timer = null; }
        StateChanged?.Invoke(BroadcastState.Error);
        return false;
    }

    private async Task<bool> OpenSessionAsync(StreamingDestination dest, CancellationToken ct, int? attempts = null)
    {
        // SRT/RIST/WHIP: each protocol has its own publisher instead of the RTMP handshake.
        if (StreamTransport.From(dest.RtmpUrl) is StreamTransportKind.Srt or StreamTransportKind.Rist or StreamTransportKind.Whip)
            return await OpenPublisherAsync(dest, ct);
        var url = RtmpUrl.TryParse(dest.RtmpUrl);
        if (url is null) { SetError(dest, "Invalid RTMP URL — check the server address."); return false; }
        // Read once so one session's encoder and strategy come from a single config.
        var cfg = _cfg;
        // Each open builds a fresh Session, so a redialed destination restarts its congestion
        // history and adaptive strategy.
        var session = new Session(cfg.Timings.CongestionSamples) { Dest = dest };
        RtmpClient? client = null;
        try
        {
            // Retry with back-off: the wait grows with each attempt.
            var attempt = 1;
            while (true)
            {
                client = new RtmpClient(_transport(), null, _log);
                try { await client.ConnectAsync(url, ct); break; }
                catch (RtmpException ex)
                {
                    await client.DisposeAsync();
                    _log.Warn("Streaming", $"RTMP connect failed ({ex.Code}) attempt {attempt}");
                    // An explicit attempts value overrides the configured count. The rethrow
                    // reaches the outer catch, which records the destination's error.
                    if (attempt >= (attempts ?? cfg.Timings.ConnectAttempts)) throw;
                    // The back-off grows linearly. With a 2 s step and 3 attempts, the waits are 2
                    // s then 4 s, 6 s in all before the last failure is rethrown.
                    await _delay(cfg.Timings.ConnectRetryStep * attempt, ct);
                    attempt++;
                }
            }
            await client.PublishAsync(dest.StreamKey, ct);
            lock (_gate) _accepted.Add(dest.Id);

            var (w, h) = CanvasSize(dest);
            var ceiling = AdaptiveBitratePlan.Ceiling(cfg.Size);
            // The setting is in kbps and the encoder takes bps, so 128 becomes 128000.
            var audioBps = cfg.AudioQuality.BitrateKbps() * 1000;
            var enc = new StreamEncoderConfig(w, h, cfg.Fps, ceiling, audioBps);
            var sink = new RtmpMediaSink(client, enc);
            session.Client = client;
            session.Encoder = _encoders.Create(enc, sink);
            if (cfg.Adaptive)
            {
                session.Strategy = new AdaptiveBitrateStrategy(
                    ceiling, audioBps,
                    bps => session.Encoder?.SetVideoBitrate(bps),
                    e => Adaptive?.Invoke(e),
                    cfg.FloorFraction, cfg.ClimbFraction, cfg.RecoveryReports);
            }
            // Hooked only after the encoder exists, so OnLost always has an encoder to dispose.
            client.ConnectionLost += code => OnLost(session, code);
            lock (_gate)
            {
                _sessions[dest.Id] = session;
                _errors.Remove(dest.Id);
            }
            return true;
        }
        catch (Exception ex)
        {
            SetError(dest, ex is RtmpException rex ? rex.Message + " (" + rex.Code + ")" : ex.Message);
            _log.Warn("Streaming", $"RTMP {(client?.IsConnected == true ? "publish" : "connect")} failed for {dest.Name}: {ex.Message}");
            if (client is not null) await client.DisposeAsync();
            return false;
        }
    }

    private void SetError(StreamingDestination d, string message)
    { lock (_gate) _errors[d.Id] = message; }

    /// <summary>SRT/RIST destination: one IStreamPublisher instead of the RTMP handshake.
    /// Everything above it (encoder, adaptive bitrate) is unchanged.</summary>
    private async Task<bool> OpenPublisherAsync(StreamingDestination dest, CancellationToken ct)
    {
        // Never null here: this method is only reached when From returned SRT, RIST or WHIP.
        var kind = StreamTransport.From(dest.RtmpUrl)!.Value;
        var cfg = _cfg;
        var (w, h) = CanvasSize(dest);
        var ceiling = AdaptiveBitratePlan.Ceiling(cfg.Size);
        var audioBps = cfg.AudioQuality.BitrateKbps() * 1000;
        var enc = new StreamEncoderConfig(w, h, cfg.Fps, ceiling, audioBps);
        var session = new Session(cfg.Timings.CongestionSamples) { Dest = dest };
        try
        {
            // A missing publisher factory becomes this destination's error through the catch
            // below, not a failed broadcast.
            if (_publishers is null)
                throw new InvalidOperationException(Localization.L10n.Get("%@ streaming is not available in this build.", StreamTransport.DisplayName(kind)));
            var pub = await _publishers.OpenAsync(kind, dest, enc, ct).ConfigureAwait(false);
            lock (_gate) _accepted.Add(dest.Id);
            session.Publisher = pub;
            session.Encoder = _encoders.Create(enc, pub);
            if (cfg.Adaptive)
                session.Strategy = new AdaptiveBitrateStrategy(
                    ceiling, audioBps,
                    bps => session.Encoder?.SetVideoBitrate(bps),
                    e => Adaptive?.Invoke(e),
                    cfg.FloorFraction, cfg.ClimbFraction, cfg.RecoveryReports);
            pub.ConnectionLost += code => OnLost(session, code);
            lock (_gate) { _sessions[dest.Id] = session; _errors.Remove(dest.Id); }
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetError(dest, ex.Message);
            _log.Warn("Streaming", $"{StreamTransport.DisplayName(kind)} publish failed for {dest.Name}: {ex.Message}");
            // Only what was created before the failure is released.
            if (session.Publisher is { } p) await p.DisposeAsync();
            session.Encoder?.Dispose();
            return false;
        }
    }

    /// <summary>The compositor feeds frames here — one encode per enabled destination.</summary>
    /// <param name="target">Each programme canvas feeds only the destinations that want it.</param>
    public void SubmitVideo(IVideoFrameHandle frame, double hostTime, ProgrammeTarget target = ProgrammeTarget.Landscape)
    {
        List<Session> sessions;
        lock (_gate)
        {
            if (State is not (BroadcastState.Broadcasting or BroadcastState.Connecting)) return;
            // Frames reach only sessions on the matching canvas, so portrait frames never reach
            // landscape encoders. The snapshot lets encoding run outside the lock.
            sessions = [.. _sessions.Values.Where(s => !s.Lost && s.Dest.Programme == target)];
        }
        foreach (var s in sessions)
        {
            if (s.Client is null && s.Publisher is null) continue;
            if (s.Encoder is null) continue;
            // Drop for this viewer only when this encoder has fallen too far behind.
            if (s.Client is not null && FrameBacklog.ShouldDrop((int)s.Client.PendingVideoFrames, _cfg.FrameBacklogLimit)) { Interlocked.Increment(ref _dropped); continue; }
            if (!s.Encoder.PushVideo(frame, hostTime)) Interlocked.Increment(ref _dropped);
        }
    }

    public void SubmitAudio(AudioBuffer buffer)
    {
        List<Session> sessions;
        // Audio goes to every live session whatever its canvas.
        lock (_gate) sessions = [.. _sessions.Values.Where(s => !s.Lost)];
        // Mute transmits silence — the toggle is read every buffer, so
        // toggling it both silences the stream and unmutes it without re-buffering.
        var outBuffer = IsAudioMuted
            ? buffer with { Samples = new float[buffer.Samples.Length] }
            : buffer;
        foreach (var s in sessions) s.Encoder?.PushAudio(outBuffer);
    }

    /// <summary>The periodic monitor, also the bitrate sampling source: feeds every live
    /// destination's queue depth into the congestion window, and the combined send rate
    /// into the adaptive-bitrate strategy (live-only, never the saved settings).</summary>
    public void Tick()
    {
        List<Session> sessions;
        lock (_gate) sessions = [.. _sessions.Values.Where(s => !s.Lost && (s.Client is not null || s.Publisher is not null))];
        long totalNow = 0;
        var seconds = _cfg.Timings.MonitorInterval.TotalSeconds;
        foreach (var s in sessions)
        {
            // SRT/RIST sessions add to the byte total but skip the congestion window, so adaptive
            // bitrate acts only on RTMP sessions.
            if (s.Client is null) { totalNow += s.Publisher!.BytesSent; continue; }  // SRT/RIST: no RTMP queue
            totalNow += s.Client.BytesSent;
            s.Strategy?.Handle(s.Monitor.Tick(s.Client.BytesSent, s.Client.QueueBytes, seconds));
        }
        // The ingest confirms only while bits also enter our queue — the
        // publish-accepted flag stands in for a per-packet marker.
        var ingestNow = _ingest.Tick(totalNow);
        // Set after this tick's reading, so the verifier first sees the flag on the next tick.
        _ingest.PublishAccepted = PublishAcceptedIds.Count > 0;

        // The Max guard keeps a zero interval from dividing by zero. For example, 500000 over a 2
        // s interval gives 250, truncated to an int.
        CurrentBitrateKbps = (int)(ingestNow / 1000 / Math.Max(1e-9, seconds));
        _streamSeconds += seconds;
        _sinceReading += seconds;
        // The counter resets to zero and the overshoot is dropped. With a 2 s monitor and a 5 s
        // sample interval, readings land at 6 s, 12 s and so on.
        if (_sinceReading >= _cfg.Timings.BitrateSampleIntervalSeconds)
        {
            _sinceReading = 0;
            lock (_gate) _readings.Add(new BitrateReading(_streamSeconds, CurrentBitrateKbps, _cfg.Size.VideoBitrateKbps()));
        }
    }

    /// <summary>The measured bitrate sample for the chosen stream size.</summary>
    public VenueBitrateSample MeasurementSample(StreamSize chosen)
        => BroadcastBitrateLog.Sample(Readings, chosen, _clock.UtcNow);

    // ─── Retry with back-off ────────────────────────────────────
    // A dropped destination re-dials on its own schedule within the reconnect
    // window — one unreachable server must not stop the others broadcasting.
    // Reconnect simply reissues the same open-session call.
    private void OnLost(Session s, string code)
    {
        bool stillBroadcasting;
        lock (_gate)
        {
            // Stop and the connection callback can both report the same session; only the first
            // one removes it, records the error and schedules a redial.
            if (s.Lost) return;
            s.Lost = true;
            _sessions.Remove(s.Dest.Id);
            _errors[s.Dest.Id] = "Connection lost (" + code + ")";
            stillBroadcasting = State == BroadcastState.Broadcasting;
        }
        s.Encoder?.Dispose();
        s.Publisher?.DisposeAsync().AsTask();
        ConnectionLost?.Invoke(s.Dest, code);
        if (stillBroadcasting)
        {
            // Counted before the task starts, so a CheckAllLost running elsewhere sees a redial
            // pending and does not fail the whole broadcast while this destination is still being
            // retried.
            Interlocked.Increment(ref _redials);
            // The redial runs on the thread pool so the wait and reconnect never run inside the
            // failing connection's callback.
            Task.Run(() => RedialAsync(s.Dest)); // never continue on the dying client's receive loop
        }
        else CheckAllLost();
    }

    private async Task RedialAsync(StreamingDestination dest)
    {
        try { await RedialCoreAsync(dest); }
        finally { Interlocked.Decrement(ref _redials); }
        CheckAllLost();
    }

    private async Task RedialCoreAsync(StreamingDestination dest)
    {
        var start = _clock.Monotonic;
        var window = _cfg.Timings.ReconnectWindowSeconds;
        for (var attempt = 0; ; attempt++)
        {
            var elapsed = (_clock.Monotonic - start).TotalSeconds;
            var wait = RtmpReconnectSchedule.Wait(attempt, elapsed, window);
            // A null wait means the reconnect window is used up. ReconnectGaveUp is raised only
            // when the window ran out while still broadcasting, never after Stop.
            if (wait is null || State != BroadcastState.Broadcasting)
            {
                if (State == BroadcastState.Broadcasting) ReconnectGaveUp?.Invoke(dest);
                return; // window exhausted, or the user stopped
            }
            try { await _delay(TimeSpan.FromSeconds(wait.Value), _cts.Token); }
            catch (OperationCanceledException) { return; }
            if (State != BroadcastState.Broadcasting) return;
            // One connect attempt per redial: the reconnect schedule owns the back-off, so the
            // connect loop's own retries must not stack on top of it.
            if (await OpenSessionAsync(dest, _cts.Token, 1)) { Reconnected?.Invoke(dest); return; }
        }
    }

    private void CheckAllLost()
    {
        bool allLost;
        // The broadcast fails only when no session is live and no redial is still pending.
        lock (_gate) allLost = _sessions.Count == 0 && State == BroadcastState.Broadcasting
                               && Volatile.Read(ref _redials) == 0;
        if (allLost) Fail("Connection lost");
    }

    public void Stop()
    {
        List<Session> sessions;
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Stop is idempotent, and it also moves an errored broadcast to Offline.
            if (State == BroadcastState.Offline) return;
            // Sessions are taken and cleared under the lock, then torn down outside it.
            sessions = [.. _sessions.Values];
            _sessions.Clear();
            State = BroadcastState.Offline;
            _timer?.Dispose(); _timer = null;
            cts = _cts;
        }
        cts.Cancel();
        foreach (var s in sessions)
        {
            s.Lost = true;  // first, so the dying connections' callbacks don't loop back into re-dials
            s.Encoder?.Dispose();
            s.Client?.CloseAsync();
            s.Publisher?.DisposeAsync().AsTask();
        }
        StateChanged?.Invoke(BroadcastState.Offline);
    }

    private sealed class Session
    {
        public required StreamingDestination Dest;
        public RtmpClient? Client;                   // null for the SRT/RIST protocols
        public IStreamPublisher? Publisher;          // null for RTMP
        public IStreamEncoderSession? Encoder;
        public AdaptiveBitrateStrategy? Strategy;
        public readonly NetworkMonitor Monitor;
        public bool Lost;
        public Session(int samples) => Monitor = new NetworkMonitor(samples);
    }
}
