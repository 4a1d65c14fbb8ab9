/*
 * Serialises PTZ commands to a command sink and runs two timers around them. Submit throttles
 * non-stop commands by a minimum gap and lets stop-class commands purge queued motion they
 * supersede. It also starts a single Drain loop that sends queued commands one at a time, in
 * order. WhenIdle completes whenever the queue empties. ArmWatchdog schedules an automatic Stop
 * after the safety-stop delay unless re-armed or disarmed, and StartCrawl runs a tick action at
 * once and then on every heartbeat until stopped.
 */
namespace PelvaLia.Core.Ptz;

public sealed class PtzCameraExecutor : IDisposable
{
    private readonly IPtzCommandSink _sink;
    private readonly IPtzClock _clock;
    private readonly IPtzSettings _settings;
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    private readonly List<PtzCommand> _queue = [];
    private bool _draining;
    /// <summary>
    /// Starts out completed, so WhenIdle is already done before any command is submitted.
    /// </summary>
    private TaskCompletionSource _idle = CompletedSignal();
    /// <summary>
    /// Time of the last accepted non-stop command; rejected commands and stop-class commands leave
    /// it unchanged.
    /// </summary>
    private TimeSpan? _lastAccepted;
    private CancellationTokenSource? _watchdog;
    private CancellationTokenSource? _crawl;
    private bool _disposed;

    public PtzCameraExecutor(IPtzCommandSink sink, IPtzClock clock, IPtzSettings settings, Action<string>? log = null)
    {
        _sink = sink;
        _clock = clock;
        _settings = settings;
        _log = log;
    }

    private static TaskCompletionSource CompletedSignal()
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
        return signal;
    }

    public bool IsCrawling { get { lock (_gate) { return _crawl is not null; } } }
    public bool IsWatchdogArmed { get { lock (_gate) { return _watchdog is not null; } } }
    public Task WhenIdle { get { lock (_gate) { return _idle.Task; } } }

    public bool Submit(PtzCommand command)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }
            if (!command.IsStopClass)
            {
                var now = _clock.Now;
                // With a 100 ms gap and the last command accepted at 1.00 s, a command arriving at
                // 1.05 s is dropped and false is returned; stop-class commands skip this check.
                if (_lastAccepted is { } last && now - last < _settings.Timing.CommandGap)
                {
                    return false;
                }
                _lastAccepted = now;
            }
            else
            {
                // Removes queued motion that the stop supersedes, so the stop is not delayed
                // behind it; a command already being sent is unaffected.
                _queue.RemoveAll(q => q.IsMotion && Supersedes(command, q));
            }
            _queue.Add(command);
            // A drain that is already running will pick up the new command. Otherwise a fresh idle
            // signal is created, and a new drain starts outside the lock.
            if (_draining)
            {
                return true;
            }
            _draining = true;
            _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _ = Drain();
        return true;
    }

    /// <summary>
    /// A general Stop clears every queued motion command, while an axis stop clears only queued
    /// commands of its own kind.
    /// </summary>
    private static bool Supersedes(PtzCommand stop, PtzCommand queued) => stop switch
    {
        PtzCommand.Stop => true,
        PtzCommand.PanTilt => queued is PtzCommand.PanTilt,
        PtzCommand.Zoom => queued is PtzCommand.Zoom,
        PtzCommand.Focus => queued is PtzCommand.Focus,
        _ => false,
    };

    private async Task Drain()
    {
        while (true)
        {
            PtzCommand command;
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    // The draining flag is cleared and idle completed under the same lock Submit
                    // checks, so a command added afterwards always starts a new drain.
                    _draining = false;
                    _idle.TrySetResult();
                    return;
                }
                command = _queue[0];
                _queue.RemoveAt(0);
            }
            try
            {
                await _sink.SendAsync(command).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // A failed send is logged and skipped, so the commands after it are still sent.
                _log?.Invoke("PTZ send failed: " + error.Message);
            }
        }
    }

    public void ArmWatchdog()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Re-arming cancels the previous timer, which restarts the countdown from now.
            _watchdog?.Cancel();
            cts = _watchdog = new CancellationTokenSource();
        }
        _ = RunWatchdog(cts);
    }

    private async Task RunWatchdog(CancellationTokenSource cts)
    {
        try
        {
            await _clock.DelayAsync(_settings.Timing.SafetyStop, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        lock (_gate)
        {
            // Does nothing if a newer arm replaced this timer or it was disarmed as the delay
            // ended, so only the latest arm can fire.
            if (!ReferenceEquals(_watchdog, cts) || cts.IsCancellationRequested)
            {
                return;
            }
            _watchdog = null;
        }
        // The stop goes through Submit, so it bypasses the gap and purges queued motion.
        Submit(new PtzCommand.Stop());
        _log?.Invoke("PTZ watchdog fired - auto-stopped");
    }

    public void DisarmWatchdog()
    {
        lock (_gate)
        {
            _watchdog?.Cancel();
            _watchdog = null;
        }
    }

    public void StartCrawl(Action tick)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _crawl?.Cancel();
            cts = _crawl = new CancellationTokenSource();
        }
        // The first tick runs synchronously on the caller's thread, and its exceptions reach the
        // caller; later ticks are caught and logged.
        tick();
        _ = RunCrawl(tick, cts);
    }

    private async Task RunCrawl(Action tick, CancellationTokenSource cts)
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                await _clock.DelayAsync(_settings.Timing.Heartbeat, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Checked again after the delay, so a StopCrawl that lands as the delay ends prevents
            // one more tick.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            try
            {
                tick();
            }
            catch (Exception error)
            {
                _log?.Invoke("PTZ crawl tick failed: " + error.Message);
            }
        }
    }

    public void StopCrawl()
    {
        lock (_gate)
        {
            _crawl?.Cancel();
            _crawl = null;
        }
    }

    public void Halt()
    {
        StopCrawl();
        DisarmWatchdog();
        // Crawl and watchdog are cancelled before the stop is queued, so neither schedules further
        // ticks or a second stop.
        Submit(new PtzCommand.Stop());
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _watchdog?.Cancel();
            _watchdog = null;
            _crawl?.Cancel();
            _crawl = null;
            // Queued commands are dropped, and a running drain ends after its current send; after
            // this Submit returns false and the timers refuse to start.
            _queue.Clear();
            _idle.TrySetResult();
        }
    }
}
