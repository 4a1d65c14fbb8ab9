namespace PelvaLia.Core.Compositing;

/// <summary>Pure decision logic of the adaptive on-vsync scheduler (design §8.2.4),
/// clock-free: the program loop owns the display link and supplies display-time CFTimes.</summary>
public sealed class DisplayLinkScheduler
{
    private readonly ClockTuning _tuning;
    /// <summary>
    /// Zero means never fired: OnTick and NextDue read 0 as the first-tick case, so a display time
    /// of exactly 0 counts as unfired.
    /// </summary>
    private double _lastFireTime;
    private double _lastTickTime;
    private double _stallBackoff = 1.0;

    public DisplayLinkScheduler(double fps, ClockTuning? tuning = null)
    {
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps));
        _tuning = tuning ?? new ClockTuning();
        TargetInterval = 1.0 / fps;
    }

    public double TargetInterval { get; }
    public double StallBackoff => _stallBackoff;
    public double LastFireTime => _lastFireTime;

    /// <summary>Watchdog period for a display link: interval × watchdog_intervals.</summary>
    public double WatchdogPeriod => TargetInterval * _tuning.WatchdogIntervals;

    /// <summary>Cadence catch-up (design §3.2): returns false when this vsync is
    /// within tolerance of the last fire (display ticked faster than the output rate —
    /// drop silently, no catch-up burst); otherwise true, snapping to the tick if the
    /// display link stalled.</summary>
    public bool OnTick(Double now)
    {
        _lastTickTime = now;
        _stallBackoff = 1.0;                      // ticks prove liveness (§8.2.4)
        Double elapsed = now - _lastFireTime;
        // At 60 fps (16.67 ms) ticks closer than 12.5 ms are dropped, so a 120 Hz display fires on
        // every other tick.
        if (elapsed < TargetInterval * _tuning.JitterTolerance) return false;
        // First tick or a stall: snap to the observed tick (display pulse phase).
        if (_lastFireTime == 0 || elapsed >= TargetInterval * _tuning.StallSnapIntervals)
            _lastFireTime = now;
        else
            _lastFireTime += TargetInterval;      // steady state: number points, not ticks
        return true;
    }

    /// <summary>Next scheduled point strictly after a fire — from the cadence, NOT
    /// from `now`, so compositing-work jitter never accumulates.</summary>
    public Double NextDue(Double now)
        => _lastFireTime == 0 ? now : _lastFireTime + TargetInterval;

    /// <summary>Reference for watchdog-detected missed ticks (the sleep-wake
    /// scenario — tick timestamps were suspended across sleep, nanotime wasn't).</summary>
    public void MarkTickReference(Double now) => _lastTickTime = now;

    public void ResetBackoff() => _stallBackoff = 1.0;

    /// <summary>True when the watchdog must rebind the display link: no tick for
    /// the watchdog period doubles the backoff; the backoff resets on the next real tick.</summary>
    public Boolean WatchdogShouldRebind(Double now)
    {
        Double period = WatchdogPeriod;            // interval × watchdog_intervals
        // At 30 fps the period is 333 ms; successive rebinds need 333, 667, then 1333 ms without a
        // tick.
        if (now - _lastTickTime <= period * _stallBackoff) return false;
        _stallBackoff *= 2;
        _lastTickTime = now;                       // one rebind per doubled window
        return true;
    }
}
