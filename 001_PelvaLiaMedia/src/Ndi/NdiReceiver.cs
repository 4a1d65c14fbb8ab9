/*
 * Receives one NDI source on a dedicated thread, converts each video frame to BGRA, raises
 * FrameArrived and queues the frame in a jitter buffer from which LatestFrame paces frames for
 * rendering. Audio is copied into per-channel float arrays and metered. Three locks split the
 * state: _handleLock for the native handle, _stateLock for status, last-frame time and the paced
 * frame, and _lifecycleLock so that stop-then-start pairs from Stop, Restart and the reconnect
 * task never interleave. The owner calls Sweep periodically with host time; NdiHealthCheck and
 * NdiReconnectPolicy decide status changes and reconnects, and reconnects run on the thread pool.
 */
using System.Runtime.InteropServices;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Platform;
using PelvaLia.Media.Capture;

namespace PelvaLia.Media.Ndi;

/// <summary>
/// One live NDI source received as a video and audio input.
/// </summary>
public sealed class NdiReceiver : IVideoSource, IDisposable
{
    /// <summary>
    /// Held around every use of _recv by WithHandle, SetTally and Stats, so the handle can't be
    /// destroyed in the middle of a native call.
    /// </summary>
    private readonly object _handleLock = new();
    private readonly object _stateLock = new();
    /// <summary>
    /// Serializes StopReceiving/StartReceiving sequences so a Restart and a background reconnect
    /// can't both create receivers.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Frames replaced in LatestFrame go here instead of being dropped at once; Stop flushes them.
    /// </summary>
    private readonly FrameGraveyard _graveyard = new();
    private readonly NdiTimings _t;
    private readonly JitterBuffer<IVideoFrame> _jitter;
    private readonly FpsTracker _fps;
    private readonly NdiReconnectPolicy _reconnect;
    private readonly ILog _log;
    /// <summary>
    /// The caller's intent to run. Sweep and AttemptReconnect do nothing while it is false, and the
    /// reconnect task checks it again inside the lifecycle lock.
    /// </summary>
    private volatile bool _wanted;
    /// <summary>
    /// Limits stall warnings to one every 10 s.
    /// </summary>
    private double _lastStallLog;

    private const string Category = "NDI";
    private const double StallLogSeconds = 1;

    public NdiReceiver(string ndiName, string urlAddress, bool lowBandwidth, NdiTimings timings, ILog? log = null)
    {
        Name = ndiName;
        _url = urlAddress;
        _lowBandwidth = lowBandwidth;
        _t = timings;
        _log = log ?? NullLog.Instance;
        Id = SourceIdentity.NdiSourceId(ndiName);
        _jitter = new(_t);
        _fps = new(0);
        Ptz = new NdiPtzChannel(this);
        _reconnect = new(0);
    }

    public Guid Id { get; }
    public string Name { get; }
    public SourceKind Kind => SourceKind.Ndi;

    /// <summary>PTZ control channel (actual for KIND_PTZ sources only).</summary>
    public INdiPtzChannel Ptz { get; }

    /// <summary>
    /// Turns false as soon as StopReceiving sets _stop, even before the thread has been joined.
    /// </summary>
    public bool IsRunning => _thread is not null && !_stop;

    /// <summary>At least one video frame has arrived since the receiver was last started.</summary>
    public bool HasEverReceivedFrame { get; private set; }

    /// <summary>Measured frame rate, advanced by <see cref="TickFps"/>.</summary>
    public double CurrentFps => _fps.CurrentFps;

    /// <summary>This receiver currently runs the low-bandwidth stream.</summary>
    public bool LowBandwidth => _lowBandwidth;

    public int FrameWidth { get; private set; }
    public int FrameHeight { get; private set; }
    public double AudioLevel { get; private set; }

    /// <summary>Host-time of the last video frame, <c>null</c> when none received.</summary>
    public double? LastFrameTime
    {
        get { lock (_stateLock) return _lastFrameTime; }
    }

    /// <summary>The receiver has at least one connection to the source.</summary>
    public bool IsConnected => WithHandle(h => NdiNative.NDIlib_recv_get_no_connections(h) > 0);

    /// <summary>A video frame arrived within the recent-frame window.</summary>
    public bool HasRecentFrame(double now) => LastFrameTime is double t && now - t < _t.RecentFrameSeconds;

    public SourceStatus Status { get { lock (_stateLock) return _status; } }

    /// <summary>Raised on the receive thread for each decoded video frame.</summary>
    public event Action<IVideoFrame>? FrameArrived;

    public event Action<SourceAudioBuffer>? AudioArrived;
    /// <summary>Single transition signal.</summary>
    public event Action<SourceStatus>? StatusChanged;

    /// <summary>
    /// The newest paced frame for rendering. Retires the frame it replaces
    /// into the graveyard. Callers must not retain the returned frame.
    /// </summary>
    public IVideoFrame? LatestFrame
    {
        get
        {
            // The jitter buffer chooses the frame for the current host time; when it differs from
            // the previous pick, the previous one is retired.
            var f = _jitter.Latest(HostClock.Now);
            lock (_stateLock)
            {
                if (!ReferenceEquals(f, _lastPaced))
                {
                    _graveyard.Bury(_lastPaced);
                    _lastPaced = f;
                }
            }
            return f;
        }
    }

    /// <summary>Runs f with the native handle under the handle lock; default when there is no receiver.</summary>
    internal T WithHandle<T>(Func<IntPtr, T> f) where T : struct
    {
        // Returns default(T) when stopped, so IsConnected and IsSupported read false without a
        // live receiver.
        lock (_handleLock)
            return _recv != IntPtr.Zero ? f(_recv) : default;
    }

    /// <summary>A tally state update.</summary>
    public unsafe void SetTally(bool onProgram, bool onPreview)
    {
        lock (_handleLock)
        {
            // A tally sent while no receiver exists is dropped, not kept for the next receiver.
            if (_recv == IntPtr.Zero) return;
            var tally = new NdiNative.Tally
            {
                OnProgram = onProgram ? (byte)1 : (byte)0,
                OnPreview = onPreview ? (byte)1 : (byte)0
            };
            NdiNative.NDIlib_recv_set_tally(_recv, &tally);
        }
    }

    nint _recv;
    Thread? _thread;
    volatile bool _stop;
    bool _lowBandwidth;
    string _url;
    SourceStatus _status = SourceStatus.Disconnected;
    IVideoFrame? _lastPaced;
    double? _lastFrameTime;
    double _receiverStart;
    long _sequence;
    bool _disposed;

    public void Start()
    {
        if (_disposed || _thread is not null) return;
        _wanted = true;
        // Each successful Acquire is matched by one Release: in StartReceiving when creation
        // fails, or in StopReceiving after the handle is destroyed.
        if (!NdiRuntime.Acquire())
        {
            _log.Warn(Category, $"'{Name}' NDI runtime unavailable; receiver not started");
            SetStatus(SourceStatus.Disconnected);
            return;
        }
        StartReceiving();
    }

    public void Stop()
    {
        // Cleared before stopping so a reconnect task already queued does not start the receiver
        // again.
        _wanted = false;
        lock (_lifecycleLock)
            StopReceiving();
        _jitter.Stop();
        lock (_stateLock)
        {
            // Clearing this makes the next start log a "first frame" and gives the health check no
            // stale frame time.
            _lastFrameTime = null;
            _lastPaced = null;
        }
        _graveyard.Flush();
        _fps.Stop();
        HasEverReceivedFrame = false;
    }

    /// <summary>
    /// Unlike Start, this neither checks _disposed nor skips when already running; if Acquire
    /// fails, the receiver stays stopped.
    /// </summary>
    public void Restart(bool lowBandwidth)
    {
        _log.Info(Category, $"'{Name}' restart requested ({(lowBandwidth ? "lowest" : "highest")} bandwidth)");
        _lowBandwidth = lowBandwidth;
        _wanted = true;
        lock (_lifecycleLock)
        {
            StopReceiving();
            // Frames decoded at the old bandwidth are dropped so they are not shown after the
            // switch.
            _jitter.ClearQueue();
            if (NdiRuntime.Acquire())
                StartReceiving();
        }
    }

    /// <summary>The finder rediscoverd this source.</summary>
    public void SourceRediscovered(string urlAddress)
    {
        // An empty address keeps the last known URL.
        if (!string.IsNullOrEmpty(urlAddress))
            _url = urlAddress;

        var status = Status;
        if (_reconnect.ShouldReconnectOnRediscovery(status))
            AttemptReconnect($"source rediscovered while {status}");
    }

    unsafe void StartReceiving()
    {
        // The native create struct takes UTF-8 byte pointers, so the strings are copied to
        // unmanaged memory and freed in the finally block whatever the outcome.
        var nameUtf8 = Marshal.StringToCoTaskMemUTF8(Name);
        var recvUtf8 = Marshal.StringToCoTaskMemUTF8("PelvaLia Receiver");
        var urlUtf8 = IntPtr.Zero;
        try
        {
            // Connects by URL only when the policy prefers it, the stream is full bandwidth and a
            // URL is known; otherwise urlUtf8 stays zero and the source is found by name alone.
            bool byUrl = _reconnect.PreferUrlAddress && !_lowBandwidth && !string.IsNullOrEmpty(_url);
            if (byUrl)
                urlUtf8 = Marshal.StringToCoTaskMemUTF8(_url);

            var createSettings = new NdiNative.RecvCreateV3
            {
                SourceToConnectTo = new NdiNative.Source { PNdiName = (byte*)nameUtf8, PUrlAddress = (byte*)urlUtf8 },
                ColorFormat = 0,
                Bandwidth = _lowBandwidth ? NdiNative.BandwidthLowest : NdiNative.BandwidthHighest,
                AllowVideoFields = 0,
                PNdiRecvName = (byte*)recvUtf8
            };
            var scratch = NdiNative.NDIlib_recv_create_v3(&createSettings);
            if (scratch == IntPtr.Zero)
            {
                // On failure no thread starts and _thread stays null. _receiverStart is still
                // reset, so the health check times its next decision from this failed attempt.
                NdiRuntime.Release();
                _receiverStart = HostClock.Now;
                _log.Warn(Category, $"'{Name}' NDIlib_recv_create_v3 failed (by {(byUrl ? "URL " + _url : "name")})");
                return;
            }
            _log.Info(Category, $"'{Name}' receiver created by {(byUrl ? "URL " + _url : "name")}, {(_lowBandwidth ? "lowest" : "highest")} bandwidth");
            // The handle is published only after creation succeeds, so readers see either zero or
            // a valid receiver.
            lock (_handleLock)
                _recv = scratch;
        }
        finally
        {
            Marshal.FreeCoTaskMem(nameUtf8);
            Marshal.FreeCoTaskMem(recvUtf8);
            if (urlUtf8 != IntPtr.Zero)
                Marshal.FreeCoTaskMem(urlUtf8);
        }

        // _stop must be cleared before the thread starts, or the loop would exit at once after a
        // previous stop.
        _stop = false;
        _receiverStart = HostClock.Now;
        _fps.BeginWindow(_receiverStart);
        _thread = new(ReceiveLoop) { IsBackground = true, Name = $"NDI receive {Name}" };
        _thread.Start();
    }

    void StopReceiving()
    {
        // The flag is set and the thread joined before the handle is destroyed, because
        // ReceiveLoop uses the handle without the lock. The join waits at most about one capture
        // timeout.
        _stop = true;
        var receiveThread = _thread;
        _thread = null;
        receiveThread?.Join();

        nint scratch;
        lock (_handleLock)
        {
            // The handle is swapped to zero under the lock, then destroyed outside it, so
            // WithHandle callers see "no receiver" instead of blocking through a destroy that can
            // take over a second.
            scratch = _recv;
            _recv = IntPtr.Zero;
        }
        if (scratch != IntPtr.Zero)
        {
            double t0 = HostClock.Now;
            NdiNative.NDIlib_recv_destroy(scratch);
            NdiRuntime.Release();
            double dt = HostClock.Now - t0;
            if (dt > 1.0)
                _log.Warn(Category, $"'{Name}' NDIlib_recv_destroy took {dt:F1} s");
        }
    }

    unsafe void ReceiveLoop()
    {
        // At least 1 ms, for example a configured 0.4 becomes 1, so the capture call never spins
        // with a zero wait.
        uint timeoutMs = (uint)Math.Max(1.0, _t.CaptureTimeoutMilliseconds);
        nint recv = _recv;
        int frames = 0;
        while (!_stop)
        {
            NdiNative.VideoFrameV2 v = default;
            NdiNative.AudioFrameV2 a = default;
            // Passing null for metadata means only video and audio are captured; timeouts and
            // other frame types fall through, and the loop rechecks _stop.
            var type = NdiNative.NDIlib_recv_capture_v2(recv, &v, &a, null, timeoutMs);
            switch (type)
            {
                case NdiNative.FrameVideo:
                    // The native frame is freed in finally, even when the handler throws, because
                    // HandleVideo has already copied out everything it needs.
                    try { HandleVideo(in v); }
                    finally { NdiNative.NDIlib_recv_free_video_v2(recv, &v); }
                    frames++;
                    break;
                case NdiNative.FrameAudio:
                    try { HandleAudio(in a); }
                    finally { NdiNative.NDIlib_recv_free_audio_v2(recv, &a); }
                    break;
            }
        }
    }

    private unsafe void HandleVideo(in NdiNative.VideoFrameV2 v)
    {
        // Frames with no data or no size are skipped and are not counted toward fps or status.
        if (v.PData == null || v.Xres <= 0 || v.Yres <= 0) return;
        _fps.RecordFrame();

        int w = v.Xres, h = v.Yres;
        var buf = FramePool.Rent(w * h * 4);
        var dst = buf.AsSpan(0, w * h * 4);
        // With no stride given, the packed row width is assumed: 2 bytes per pixel for UYVY and 4
        // otherwise. For example, 1920 UYVY gives 3840.
        int stride = v.LineStrideInBytes > 0
            ? v.LineStrideInBytes
            : w * (v.FourCC == NdiNative.FourCcUyvy ? 2 : 4);
        var src = new ReadOnlySpan<byte>(v.PData, stride * h);

        if (v.FourCC == NdiNative.FourCcUyvy)
            PixelConvert.BgraFromUyvy(src, stride, w, h, dst);
        else
            PixelConvert.BgraFromBgrx(src, stride, w, h, dst,
                v.FourCC == NdiNative.FourCcBgrx);

        // One timestamp is used for the frame, the jitter queue and _lastFrameTime, so pacing and
        // stall checks agree.
        double now = HostClock.Now;
        var frame = new CpuVideoFrame(buf, w, h, now, Interlocked.Increment(ref _sequence), v.Timestamp);

        bool firstEver; double? prev;
        lock (_stateLock)
        {
            // The previous frame time is read before this frame is recorded, to tell a first frame
            // or a resumed stream apart from steady flow.
            prev = _lastFrameTime;
            firstEver = prev is null;
        }
        if (firstEver)
            _log.Info(Category, $"'{Name}' first frame {w}x{h} {FourCcName(v.FourCC)} {(v.FrameRateD > 0 ? (double)v.FrameRateN / v.FrameRateD : 0):F2} fps, {now - _receiverStart:F1} s after (re)connect");
        else if (now - prev!.Value > StallLogSeconds)
            _log.Info(Category, $"'{Name}' frames resumed after a {(now - prev.Value) * 1000:F0} ms gap ({Stats()})");

        if (!HasEverReceivedFrame)
            HasEverReceivedFrame = true;
        FrameWidth = w;
        FrameHeight = h;

        FrameArrived?.Invoke(frame);
        _jitter.Enqueue(frame, now, _fps.CurrentFps);
        lock (_stateLock)
        {
            _lastFrameTime = now;
        }
        // Status becomes Active only after _lastFrameTime is updated, so a Sweep that sees Active
        // also sees a fresh frame time.
        SetStatus(SourceStatus.Active);
    }

    private unsafe void HandleAudio(in NdiNative.AudioFrameV2 a)
    {
        if (a.PData == null || a.NoChannels <= 0 || a.NoSamples <= 0) return;

        // ChannelStrideInBytes is divided by 4 to count floats. A zero stride means channels lie
        // back to back; for example, 2 channels of 1600 samples put channel 1 at PData + 1600.
        int stride = a.ChannelStrideInBytes > 0 ? a.ChannelStrideInBytes / 4 : a.NoSamples;
        var planes = new float[a.NoChannels][];
        var levels = new double[a.NoChannels];
        for (int c = 0; c < a.NoChannels; c++)
        {
            var plane = new ReadOnlySpan<float>(a.PData + (long)c * stride, a.NoSamples);
            // Copied into managed arrays because the native buffer is freed as soon as this method
            // returns.
            planes[c] = plane.ToArray();
            levels[c] = AudioLevelMath.Rms(plane);
        }
        AudioLevel = AudioLevelMath.NdiMeterLevel(levels);

        // NDI timestamps are in 100 ns units, so dividing by 1e7 gives seconds.
        AudioArrived?.Invoke(new SourceAudioBuffer(planes, a.SampleRate, a.Timestamp / 1e7));
    }

    void SetStatus(SourceStatus s)
    {
        SourceStatus old;
        double? lastFrame;
        lock (_stateLock)
        {
            // Only real transitions are logged and raised. The event is invoked outside the lock.
            if (_status == s) return;
            old = _status;
            _status = s;
            lastFrame = _lastFrameTime is double t ? HostClock.Now - t : null;
        }
        var level = s == SourceStatus.Active ? LogLevel.Info : LogLevel.Warn;
        _log.Write(level, Category, $"'{Name}' status {old} -> {s}{(lastFrame is double lf ? $", last frame {lf:F1} s ago" : ", no frame since (re)connect")} ({Stats()})");
        StatusChanged?.Invoke(s);
    }

    /// <summary>
    /// Advances the fps measurement window.
    /// </summary>
    public void TickFps(double now, double interval) => _fps.Tick(now, interval);

    /// <summary>
    /// Main supervision cycle: status transitions, stalled-source diagnostics and the reconnect decision.
    /// </summary>
    public void Sweep(double now)
    {
        if (!_wanted || _disposed)
            return;

        double? lastFrame;
        lock (_stateLock)
            lastFrame = _lastFrameTime;
        bool connected = IsConnected;

        // The last-frame time and connection state are sampled once, so the health decision, the
        // stall log and the reconnect reason all describe the same moment.
        var decision = NdiHealthCheck.Check(_t, now, lastFrame, _receiverStart, connected);

        if (decision.ResetReconnectAttempts)
            _reconnect.ResetAttempts();
        if (decision.NewStatus is { } s)
            SetStatus(s);

        // This stall warning is separate from the health decision: it fires when the gap exceeds 1
        // s, at most once every 10 s.
        if (lastFrame is double lf && now - lf > StallLogSeconds && now - _lastStallLog >= 10)
        {
            _lastStallLog = now;
            _log.Warn(Category, $"'{Name}' stalled: no video for {now - lf:F1} s, connections={(connected ? "yes" : "none")} ({Stats()})");
        }

        if (decision.AttemptReconnect)
        {
            string reason = lastFrame is double t
                ? $"no video for {now - t:F1} s (connections={(connected ? "yes" : "none")})"
                : $"no first frame {now - _receiverStart:F1} s after (re)connect (connections={(connected ? "yes" : "none")})";
            AttemptReconnect(reason);
        }
    }

    void AttemptReconnect(string reason)
    {
        if (!_wanted || _disposed)
            return;

        double now = HostClock.Now;
        _reconnect.ReceiverStartTime = _receiverStart;
        // When the policy refuses, nothing changes and the current receiver keeps running.
        if (!_reconnect.TryBegin(_t, now, hasUrl: !string.IsNullOrEmpty(_url), _lowBandwidth))
            return;

        // A source that never produced a frame is retried on the low-bandwidth stream, which also
        // rules out connecting by URL in StartReceiving.
        if (!HasEverReceivedFrame && !_lowBandwidth)
        {
            _lowBandwidth = true;
            _log.Warn(Category, $"'{Name}' never delivered a frame at full bandwidth; retrying on the low-bandwidth stream");
        }
        _log.Warn(Category, $"'{Name}' reconnect attempt {_reconnect.Attempts} by {(_reconnect.PreferUrlAddress ? "URL " + _url : "name")}: {reason} ({Stats()})");
        lock (_stateLock)
            _lastFrameTime = null;
        _jitter.ClearQueue();

        // The stop/start runs on the thread pool because StopReceiving joins the receive thread
        // and the destroy can take over a second.
        _ = Task.Run(() =>
        {
            lock (_lifecycleLock)
            {
                StopReceiving();
                if (_wanted && !_disposed && NdiRuntime.Acquire())
                    StartReceiving();
            }
            _reconnect.Completed(HostClock.Now);
            // _receiverStart is taken from the policy after the restart, which saw the value set
            // before TryBegin and may have updated it in Completed.
            _receiverStart = _reconnect.ReceiverStartTime;
        });
    }

    public void Dispose()
    {
        // Only the first call has an effect, and Start is a no-op after disposal.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    // Common NDI operations

    static string FourCcName(int fourCc) => fourCc switch
    {
        NdiNative.FourCcUyvy => "UYVY",
        NdiNative.FourCcBgrx => "BGRX",
        NdiNative.FourCcBgra => "BGRA",
        _ => $"0x{fourCc:X8}"
    };

    unsafe string Stats()
    {
        // Reads the native counters under the handle lock and reports "no receiver" when stopped,
        // so it is safe to call from logging at any time.
        lock (_handleLock)
        {
            if (_recv == IntPtr.Zero) return "no receiver";
            NdiNative.RecvPerformance total, dropped;
            NdiNative.NDIlib_recv_get_performance(_recv, &total, &dropped);
            NdiNative.RecvQueue q;
            NdiNative.NDIlib_recv_get_queue(_recv, &q);
            return $"conns={NdiNative.NDIlib_recv_get_no_connections(_recv)} video total={total.VideoFrames} dropped={dropped.VideoFrames} queued={q.VideoFrames}";
        }
    }
}
