/*
 * Tracks an Obsbot camera's zoom ratio by sending VISCA zoom-position inquiries and parsing the
 * replies, and remembers a landing ratio for each zone. Request opens a reply-listening transport
 * when needed, and HandleReply updates Ratio and raises RatioChanged. Two independent loops drive
 * the inquiries. NoteActivity starts a poll that stops once two consecutive replies agree with the
 * knob released, or after too many unanswered polls. WhenLensLandedAsync starts a lens loop that
 * resolves every waiter with the ratio where the lens came to rest, or null at the deadline.
 * Shared state is guarded by _gate, and events and waiter results are raised outside it.
 */
namespace PelvaLia.Core.Ptz;

public sealed class ObsbotZoomReadback : IDisposable
{
    private readonly Func<ViscaEndpoint?> _endpoint;
    private readonly ObsbotModel _model;
    private readonly IViscaTransportFactory _factory;
    private readonly ViscaSequence _sequence;
    private readonly IPtzClock _clock;
    private readonly IPtzSettings _settings;
    private readonly Func<double> _pollInterval;
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    /// <summary>
    /// Landing ratio for each zone id. It is written by SetZoneLanding and by a lens loop that
    /// finishes with a ratio, and read as the target when WhenLensLandedAsync is next called for
    /// that zone.
    /// </summary>
    private readonly Dictionary<Guid, double> _zoneLanding = new();
    private IViscaTransport? _transport;
    /// <summary>
    /// Endpoint key the current transport was built for; when the endpoint function returns a
    /// different key, the transport is replaced.
    /// </summary>
    private string? _key;
    /// <summary>
    /// Previous parsed reply. NoteActivity clears it, so new activity needs two matching replies
    /// before polling counts as settled.
    /// </summary>
    private double? _lastReply;
    private bool _zoomHeld;
    /// <summary>
    /// Poll ticks since the last parsed reply; each reply and each NoteActivity call resets it.
    /// </summary>
    private int _unanswered;
    private CancellationTokenSource? _poll;
    private CancellationTokenSource? _lens;
    /// <summary>
    /// Everyone waiting on the single running lens loop; all of them receive the same result when
    /// it finishes.
    /// </summary>
    private readonly List<TaskCompletionSource<double?>> _lensWaiters = [];

    public ObsbotZoomReadback(Func<ViscaEndpoint?> endpoint, ObsbotModel model, IViscaTransportFactory factory,
        ViscaSequence sequence, IPtzClock clock, IPtzSettings settings, Func<double> pollIntervalSeconds, Action<string>? log = null)
    {
        _endpoint = endpoint;
        _model = model;
        _factory = factory;
        _sequence = sequence;
        _clock = clock;
        _settings = settings;
        _pollInterval = pollIntervalSeconds;
        _log = log;
    }

    public double? Ratio { get; private set; }
    public bool IsPolling { get { lock (_gate) { return _poll is not null; } } }
    public event Action<double>? RatioChanged;

    public void SetZoneLanding(Guid zoneId, double ratio)
    {
        lock (_gate)
        {
            _zoneLanding[zoneId] = ratio;
        }
    }

    public double? ZoneLanding(Guid zoneId)
    {
        lock (_gate)
        {
            return _zoneLanding.TryGetValue(zoneId, out var ratio) ? ratio : null;
        }
    }

    public void Request()
    {
        var endpoint = _endpoint();
        // With no endpoint configured nothing is sent, and no transport is created.
        if (endpoint is null)
        {
            return;
        }
        IViscaTransport transport;
        lock (_gate)
        {
            // The transport is rebuilt when there is none or the endpoint key changed; the old one
            // is disposed, and the new one listens for replies and routes them to HandleReply.
            if (_transport is null || _key != endpoint.Key)
            {
                _transport?.Dispose();
                _transport = _factory.Create(endpoint, listenForReplies: true);
                _transport.Reply += HandleReply;
                _key = endpoint.Key;
            }
            transport = _transport;
        }
        var inquiry = ViscaEncoder.InquireZoomPosition;
        // The same inquiry goes out twice, once wrapped with 0x10 and the next sequence number and
        // once bare; neither send is awaited, and a reply to either arrives through HandleReply.
        var framed = ViscaFraming.Wrap(0x10, _sequence.Next(), inquiry);
        transport.SendAsync(framed);
        transport.SendAsync(inquiry);
    }

    private void HandleReply(byte[] bytes)
    {
        // Replies that do not parse as a zoom ratio for this model are ignored, and they do not
        // reset the unanswered count.
        if (ViscaReplies.ZoomRatio(bytes, _model) is not { } ratio)
        {
            return;
        }
        var changed = false;
        bool settled;
        lock (_gate)
        {
            _unanswered = 0;
            changed = Ratio != ratio;
            Ratio = ratio;
            // Settled means two consecutive replies were equal and the knob is not held; for
            // example 2.0 then 2.0 settles, but 2.0 then 2.1 does not.
            settled = _lastReply == ratio && !_zoomHeld;
            _lastReply = ratio;
        }
        // RatioChanged is raised outside the lock, so a handler that calls back into this class
        // cannot deadlock on _gate.
        if (changed)
        {
            RatioChanged?.Invoke(ratio);
        }
        if (settled)
        {
            StopPolling();
        }
    }

    public void NoteActivity(bool held)
    {
        var interval = _pollInterval();
        CancellationTokenSource cts;
        lock (_gate)
        {
            _zoomHeld = held;
            _lastReply = null;
            _unanswered = 0;
            // If a poll is already running, only the flags are reset and the running loop
            // continues; a non-positive interval disables polling entirely.
            if (_poll is not null || interval <= 0)
            {
                return;
            }
            cts = _poll = new CancellationTokenSource();
        }
        // One inquiry goes out immediately, and the loop then waits an interval before each later
        // one.
        Request();
        _ = PollLoop(cts, interval);
    }

    private async Task PollLoop(CancellationTokenSource cts, double interval)
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                await _clock.DelayAsync(TimeSpan.FromSeconds(interval), cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            bool silent;
            lock (_gate)
            {
                // This counts ticks, not replies; with a limit of 3, the fourth tick in a row
                // without a parsed reply stops polling.
                _unanswered++;
                // Stop polling only after prolonged silence with the knob released - a move in
                // flight must keep getting answers.
                silent = _unanswered > _settings.Timing.ZoomUnansweredPollLimit && !_zoomHeld;
            }
            if (silent)
            {
                StopPolling();
                return;
            }
            Request();
        }
    }

    public void StopPolling()
    {
        lock (_gate)
        {
            // Cancelling wakes the loop's pending delay, and the loop exits through
            // OperationCanceledException; the call does nothing when no poll is running.
            _poll?.Cancel();
            _poll = null;
        }
    }

    public Task<double?> WhenLensLandedAsync(Guid zoneId, double? from, TimeSpan within)
    {
        var interval = _pollInterval();
        if (interval <= 0)
        {
            // A non-positive interval returns null at once, and no inquiry is sent.
            return Task.FromResult<double?>(null);
        }
        var waiter = new TaskCompletionSource<double?>(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenSource cts;
        double? target;
        lock (_gate)
        {
            _lensWaiters.Add(waiter);
            // A call made while a loop is running only joins it: its zoneId, from and within are
            // unused, and it receives the result of the first call's zone.
            if (_lens is not null)
            {
                return waiter.Task;
            }
            cts = _lens = new CancellationTokenSource();
            target = _zoneLanding.TryGetValue(zoneId, out var landing) ? landing : null;
        }
        var deadline = _clock.Now + within;
        Request();
        _ = LensLoop(cts, zoneId, from, target, deadline, interval);
        return waiter.Task;
    }

    private async Task LensLoop(CancellationTokenSource cts, Guid zoneId, double? start, double? target, TimeSpan deadline, double interval)
    {
        double? previous = null;
        var steady = 0;
        var moved = false;
        while (!cts.IsCancellationRequested)
        {
            try
            {
                await _clock.DelayAsync(TimeSpan.FromSeconds(interval), cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (Ratio is { } ratio)
            {
                // The lens counts as moved once the ratio differs from the start by more than 0.5%
                // of the start; from 2.0 that means by more than 0.01. With a null start it never
                // counts as moved.
                if (start is { } s && Math.Abs(ratio - s) > s * 0.005)
                {
                    moved = true; // the lens has actually left where it was
                }
                // Counts consecutive ticks whose ratio changed by at most 0.2% of the current
                // ratio; any larger change resets the count to zero.
                steady = previous is { } p && Math.Abs(p - ratio) <= ratio * 0.002 ? steady + 1 : 0;
                previous = ratio;
                // With a stored target, the loop accepts a ratio within 2% of it after at least
                // one steady tick; for a target of 3.0 that is 2.94 to 3.06.
                if (target is { } t && Math.Abs(ratio - t) <= t * 0.02 && steady >= 1)
                {
                    FinishLens(zoneId, ratio);
                    return;
                }
                // No stored landing for this zone: stop once the lens settled after a move.
                if (target is null && moved && steady >= 2)
                {
                    FinishLens(zoneId, ratio);
                    return;
                }
            }
            // The deadline is checked after sampling, so a landing seen on the last tick still
            // wins. A timeout yields null and leaves the stored landing unchanged.
            if (_clock.Now >= deadline)
            {
                FinishLens(zoneId, null);
                return;
            }
            Request();
        }
    }

    private void FinishLens(Guid zoneId, double? landed)
    {
        List<TaskCompletionSource<double?>> waiters;
        lock (_gate)
        {
            _lens?.Cancel();
            _lens = null;
            if (landed is { } r)
            {
                _zoneLanding[zoneId] = r;
            }
            // Waiters are snapshotted and cleared under the lock, then completed outside it; their
            // continuations run asynchronously because each was created with
            // RunContinuationsAsynchronously.
            waiters = _lensWaiters.ToList();
            _lensWaiters.Clear();
        }
        foreach (var waiter in waiters)
        {
            waiter.TrySetResult(landed);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _poll?.Cancel();
            _poll = null;
            _lens?.Cancel();
            _lens = null;
            _transport?.Dispose();
            _transport = null;
        }
        // Any waiter still pending receives null.
        foreach (var waiter in _lensWaiters.ToArray())
        {
            waiter.TrySetResult(null);
        }
    }
}
