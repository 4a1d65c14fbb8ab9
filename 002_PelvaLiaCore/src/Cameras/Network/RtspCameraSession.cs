/*
 * Keeps one saved RTSP camera connected in the background and reports its state through Status and
 * StatusChanged. Start launches RunLoop on the thread pool. Each pass publishes Connecting, opens
 * a fresh RtspClient fed into a decoder from the factory, and waits for the connection to close.
 * Outcome then picks the status to publish and whether to retry after a ReconnectDelay wait. Stop
 * cancels the loop's token and stops the current client. _gate guards the task, token source,
 * current client, frame flag and status, which are shared by the loop, the public members and
 * FrameDelivered.
 */
namespace PelvaLia.Core.Cameras.Network;

/// <summary>
/// One managed background connection to a saved network camera: the RTSP
/// session and decode run on a pooled thread; reconnects back off
/// exponentially and reset after the first delivered frame.
/// </summary>
public sealed class RtspCameraSession : IDisposable
{
    /// <summary>Creates the codec-specific decoder for a camera.</summary>
    public delegate INetworkVideoDecoder DecoderFactory(Action<NetworkCameraException> fatal);

    private readonly SavedNetworkCamera _camera;
    private readonly string _password;
    /// <summary>
    /// Read on every attempt, so a changed setting applies to the next reconnect.
    /// </summary>
    private readonly Func<double> _reconnectSeconds;
    /// <summary>
    /// Read when each client is created, and clamped to at least 1 second there.
    /// </summary>
    private readonly Func<double> _timeoutSeconds;
    private readonly DecoderFactory _makeDecoder;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _task;
    private RtspClient? _client;
    /// <summary>
    /// Cleared at the start of each connection attempt and set by FrameDelivered. The loop reads it
    /// after the close to decide whether to reset the backoff.
    /// </summary>
    private bool _gotFrameThisSession;
    private NetworkCameraStatus _status = new NetworkCameraStatus.Stopped();

    public RtspCameraSession(
        SavedNetworkCamera camera, string password,
        Func<double> reconnectSeconds, Func<double> timeoutSeconds,
        DecoderFactory makeDecoder)
    {
        _camera = camera;
        _password = password;
        _reconnectSeconds = reconnectSeconds;
        _timeoutSeconds = timeoutSeconds;
        _makeDecoder = makeDecoder;
    }

    public SavedNetworkCamera Camera => _camera;

    public NetworkCameraStatus Status { get { lock (_gate) return _status; } }

    public event Action<NetworkCameraStatus>? StatusChanged;

    public bool IsRunning
    {
        // True from Start until Stop, or until a failure that is not retried clears the task.
        get { lock (_gate) return _task != null; }
    }

    public Task Completion
    {
        // An already completed task when no loop is running.
        get { lock (_gate) return _task ?? Task.CompletedTask; }
    }

    /// <summary>
    /// Exponential backoff: 1 s → 2 s → 4 s → … capped at 16× base. A
    /// non-positive base still waits a touch (the hot-loop guard).
    /// </summary>
    public static double ReconnectDelay(double baseSeconds, int attempt)
    {
        // The base is floored at 0.1 s. With base 1, attempts 0, 1 and 3 wait 1, 2 and 8 s, and
        // attempt 4 onward waits 16 s. With base 0, waits run from 0.1 s to 1.6 s.
        var a = Math.Max(0.1, baseSeconds);
        return Math.Min(a * Math.Pow(2, attempt), a * 16);
    }

    /// <summary>
    /// Classifies a failure into a surfaced status and whether to retry
    /// (hard errors are not retried).
    /// </summary>
    public static (NetworkCameraStatus status, bool retry) Outcome(Exception failure) => failure switch
    {
        NetworkCameraException { Kind: NetworkCameraErrorKind.WrongPassword } => (new NetworkCameraStatus.WrongPassword(), false),
        NetworkCameraException { Kind: NetworkCameraErrorKind.UnsupportedCodec } => (new NetworkCameraStatus.UnsupportedCodec(), false),
        _ => (new NetworkCameraStatus.Unreachable(), true),
    };

    public void Start()
    {
        CancellationToken ct;
        lock (_gate)
        {
            // A second Start while running does nothing.
            if (_task != null) return;
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
            // The token is captured before the run, so the loop keeps its own token even after
            // Stop clears _cts and a later Start makes a new one.
            _task = Task.Run(() => RunLoop(ct));
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        RtspClient? client;
        lock (_gate)
        {
            // Fields are cleared under the lock, while Cancel and client.Stop run outside it, so
            // cancellation callbacks never run while holding _gate.
            cts = _cts;
            client = _client;
            _cts = null;
            _task = null;
            _client = null;
        }
        cts?.Cancel();
        client?.Stop();
        // Stopped is published even when nothing was running; Publish skips it if the status
        // already equals it.
        Publish(new NetworkCameraStatus.Stopped());
    }

    /// <summary>
    /// First frame of a healthy session → Live; resets the backoff in the
    /// RunLoop.
    /// </summary>
    public void FrameDelivered(int width, int height)
    {
        bool first;
        lock (_gate)
        {
            // Frames arriving after Stop are ignored.
            if (_task == null) return;
            first = !_gotFrameThisSession;
            _gotFrameThisSession = true;
        }
        // Only the first frame of each connection publishes Live, carrying that frame's size.
        if (first) Publish(new NetworkCameraStatus.Live(width, height));
    }

    private void Publish(NetworkCameraStatus status)
    {
        lock (_gate)
        {
            // An equal status is not raised again. The event fires outside the lock, on whichever
            // thread called Publish.
            if (_status == status) return;
            _status = status;
        }
        StatusChanged?.Invoke(status);
    }

    private async Task RunLoop(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            Publish(new NetworkCameraStatus.Connecting());
            lock (_gate) _gotFrameThisSession = false;

            using var client = new RtspClient(
                _camera.RtspUrl, _camera.Username, _password,
                Math.Max(1, _timeoutSeconds()));
            NetworkCameraException? fatal = null;
            // A fatal decoder error is recorded and closes the client, which ends
            // WaitForCloseAsync. The recorded error then replaces whatever failure the client
            // reported.
            using var decoder = _makeDecoder(e => { fatal = e; client.Close(e); });
            client.OnAccessUnit = decoder.Decode;
            lock (_gate)
            {
                // If Stop ran during setup, the loop exits without exposing this client, and the
                // using statements dispose it.
                if (ct.IsCancellationRequested) return;
                _client = client;
            }
            // Cancellation stops the client, which ends a pending OpenAsync or WaitForCloseAsync.
            using var registration = ct.Register(client.Stop);
            Exception failure;
            try
            {
                // Any exception from opening or configuring the decoder is handled as the
                // session's failure.
                var sdp = await client.OpenAsync().ConfigureAwait(false);
                decoder.Configure(sdp);
                failure = await client.WaitForCloseAsync().ConfigureAwait(false);
            }
            catch (Exception ex) { failure = ex; }
            client.Stop();
            decoder.Invalidate();
            // The field is cleared only if it still holds this client, because Stop may already
            // have cleared it.
            lock (_gate) { if (ReferenceEquals(_client, client)) _client = null; }
            // A stopped session exits without a failure status, since Stop already published
            // Stopped.
            if (ct.IsCancellationRequested) return;
            if (fatal != null) failure = fatal;
            var (status, retry) = Outcome(failure);
            Publish(status);
            if (!retry)
            {
                // State is cleared only if it still belongs to this run's token, so a newer Start
                // after Stop is left intact.
                lock (_gate) { if (_cts?.Token == ct) { _task = null; _cts = null; } }
                return;
            }
            bool gotFrame;
            lock (_gate) gotFrame = _gotFrameThisSession;
            // A session that delivered a frame restarts the backoff at base. Otherwise, with base
            // 1 s, three failed attempts in a row wait 1, 2 and 4 s.
            if (gotFrame) attempt = 0;
            var delay = ReconnectDelay(_reconnectSeconds(), attempt);
            attempt++;
            try
            {
                // Stop during the wait ends the loop at once.
                await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Disposing stops the session and publishes Stopped.
    /// </summary>
    public void Dispose() => Stop();
}
