using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// Press one of the big arrow buttons and the camera <i>keeps</i> moving until you let go — the driving gesture.
/// The held command is re-sent at the transport's heartbeat interval, and release answers with the caller's
/// release action.
/// </summary>
public sealed class HoldRepeater : IDisposable
{
    private readonly IPtzClock _clock;
    private readonly IPtzSettings _settings;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Action? _release;

    public HoldRepeater(IPtzClock clock, IPtzSettings settings)
    {
        _clock = clock;
        _settings = settings;
    }

    public bool IsHeld
    {
        get { lock (_gate) return _cts != null; }
    }

    public int Sends { get; private set; }

    /// <summary>How often the held command is refreshed: the transport's heartbeat, never faster than it allows.</summary>
    public TimeSpan Interval
    {
        get
        {
            var timing = _settings.Timing;
            // The interval is read afresh before every wait, so a timing change applies from the
            // next repeat. A 0.2 s heartbeat with a 0.5 s command gap repeats every 0.5 s.
            return TimeSpan.FromSeconds(Math.Max(timing.Heartbeat.TotalSeconds, timing.CommandGapSeconds));
        }
    }

    public void Press(Action send, Action release)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // A press while another is held ends that hold and runs its release first, so every
            // press is answered by one release.
            if (_cts != null) EndLocked(runRelease: true);
            cts = _cts = new CancellationTokenSource();
            _release = release;
            Sends = 0;
        }
        // The first send goes out at once rather than after one interval, and it counts in Sends.
        Send(send, cts);
        _ = LoopAsync(send, cts);
    }

    public void Release()
    {
        lock (_gate) EndLocked(runRelease: true);
    }

    private void EndLocked(bool runRelease)
    {
        var cts = _cts;
        var release = _release;
        _cts = null;
        _release = null;
        cts?.Cancel();
        // The release action runs while _gate is held.
        if (runRelease) release?.Invoke();
    }

    private void Send(Action send, CancellationTokenSource cts)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_cts, cts)) return; // released while we waited our turn
            Sends++;
            // send runs inside the lock, so a Release cannot run its stop between the check above
            // and this send, and the stop always follows the last move.
            send();
        }
    }

    private async Task LoopAsync(Action send, CancellationTokenSource cts)
    {
        try
        {
            while (!cts.IsCancellationRequested)
            {
                await _clock.DelayAsync(Interval, cts.Token).ConfigureAwait(false);
                Send(send, cts);
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose() => Release();
}
