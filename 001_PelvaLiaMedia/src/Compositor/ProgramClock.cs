using PelvaLia.Core.Compositing;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// A monotonic clock in seconds: the engine's single-clock requirement starts with it.
/// Wall-clock timers and sleeps are never timestamps.
/// </summary>
public sealed class StopwatchClock :
    IMonotonicClock
{
    private static readonly double Start = System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>
    /// Seconds since the type was first used, shared by every instance; e.g. a tick difference of
    /// 25,000,000 at a frequency of 10,000,000 is 2.5 s.
    /// </summary>
    public double Now => (System.Diagnostics.Stopwatch.GetTimestamp() - Start) / System.Diagnostics.Stopwatch.Frequency;
}

/// <summary>
/// The 8.3.4.5 fallback timer: a high-resolution waitable timer created through the public
/// <c>CreateWaitableTimerEx</c> with the high-resolution flag, closed and recreated when the
/// watchdog declares it stalled. Multimedia Class Scheduler registrations are never touched:
/// the watchdog recovers by replacing this timer instead.
/// </summary>
public sealed class HighResolutionTimer :
    IDisposable
{
    private nint _handle;

    public HighResolutionTimer()
    {
        Rebuild();
    }

    /// <summary>Close the stalled timer and create a fresh high-resolution one.</summary>
    public void Rebuild()
    {
        Close();
        _handle = Native.CreateWaitableTimerExW(
            nint.Zero,
            null,
            Native.CREATE_WAITABLE_TIMER_HIGH_RESOLUTION,
            Native.TIMER_ALL_ACCESS);
        if (_handle == nint.Zero)
        {
            // The flag is a request the machine may refuse: a plain timer is still correct.
            _handle = Native.CreateWaitableTimerExW(nint.Zero, null, 0, Native.TIMER_ALL_ACCESS);
        }
    }

    /// <summary>
    /// Waits until the deadline <paramref name="seconds"/> ahead, returning false when the timer
    /// failed to fire within seconds plus the watchdog margin: a stall worth a rebuild.
    /// </summary>
    public bool Wait(double seconds, double watchdogSeconds)
    {
        // A negative due time makes SetWaitableTimer relative; negative requests are clamped to
        // zero.
        long due = -(long)(Math.Max(seconds, 0.0) * Native.TICKS_PER_SECOND);
        if (due == 0)
        {
            // A zero-length wait still gets the smallest relative due time.
            due = -1;
        }
        // With no usable timer it sleeps instead and reports success, so a missing timer never
        // triggers rebuilds.
        if (_handle == nint.Zero || !Native.SetWaitableTimer(_handle, ref due, 0, nint.Zero, nint.Zero, false))
        {
            Thread.Sleep(TimeSpan.FromSeconds(Math.Max(seconds, 0.0)));
            return true;
        }
        // Milliseconds, capped below INFINITE; e.g. 0.033 s plus 0.5 s margin is a 533 ms limit.
        uint limit = (uint)Math.Min((Math.Max(seconds, 0.0) + watchdogSeconds) * 1000.0, uint.MaxValue - 1.0);
        // Only WAIT_OBJECT_0 counts as fired; a timeout or failure reports a stall.
        return Native.WaitForSingleObject(_handle, limit) == 0;
    }

    private void Close()
    {
        if (_handle != nint.Zero)
        {
            Native.CloseHandle(_handle);
            _handle = nint.Zero;
        }
    }

    public void Dispose()
    {
        Close();
    }
}

/// <summary>
/// The program timer (8.3.4.5): schedules ticks on the scheduler's cadence and recovers
/// high-resolution timer stalls by rebinding this timer. The high-resolution waitable timer
/// drives it; the DisplayLink scheduler owns the state machine and cadence math.
/// </summary>
public sealed class ProgramClock
{
    private readonly DisplayLinkScheduler _scheduler;
    private readonly IMonotonicClock _clock;

    public ProgramClock(DisplayLinkScheduler scheduler, IMonotonicClock? clock = null)
    {
        _scheduler = scheduler;
        _clock = clock ?? new StopwatchClock();
    }

    public DisplayLinkScheduler Scheduler => _scheduler;

    /// <summary>Timer rebinds recovered so far, for diagnostics.</summary>
    public int Rebinds { get; private set; }

    /// <summary>
    /// Runs the scheduling loop until cancelled: wait until the next due tick, mark it, ask the
    /// scheduler whether a render tick is due, and report those to <paramref name="onTick"/>
    /// with the monotonic timestamp. Build/bind is never performed here; the scheduler only
    /// answers — the caller decides what a busy program surface means.
    /// </summary>
    public void Run(Action<double> onTick, CancellationToken cancel)
    {
        using var timer = new HighResolutionTimer();
        _scheduler.MarkTickReference(_clock.Now);
        while (!cancel.IsCancellationRequested)
        {
            double now = _clock.Now;
            double wait = _scheduler.NextDue(now) - now;
            // A tick already due skips the wait. A backoff below 1 never shrinks the margin under
            // one watchdog period.
            if (wait > 0.0 && !timer.Wait(wait, _scheduler.WatchdogPeriod * Math.Max(1.0, _scheduler.StallBackoff)))
            {
                // The timer failed to fire: rebind it and let the scheduler reobserve the
                // cadence from now — the late ticks stay catch-up, nothing is rendered twice.
                Rebinds++;
                _scheduler.WatchdogShouldRebind(_clock.Now);
                timer.Rebuild();
                // After a rebuild no tick is marked; the loop recomputes the next due time first.
                continue;
            }
            // Read again after the wait, so the tick carries the wake time.
            now = _clock.Now;
            if (_scheduler.OnTick(now))
            {
                onTick(now);
            }
        }
    }
}
