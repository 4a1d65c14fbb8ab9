namespace PelvaLia.Core.Ptz;

/// <summary>
/// Strongly-typed motion tuning knobs for PTZManager.
/// </summary>
public sealed record PtzProbeTimings
{
    public double ResponseGapSeconds { get; init; } = 0.12;
    public int ResponseSamples { get; init; } = 5;
    public double ScratchSettleSeconds { get; init; } = 0.6;
    public double StopSettleSeconds { get; init; } = 0.35;
    public double StepTravelSeconds { get; init; } = 0.5;
    public double EasingShortSeconds { get; init; } = 0.25;
    public double EasingLongSeconds { get; init; } = 1.0;
    public double PresetReturnMoveSeconds { get; init; } = 0.8;
    public double PresetReturnPauseSeconds { get; init; } = 0.4;
    public double NoiseSpeedSeconds { get; init; } = 0.45;
    public double NoiseGapSeconds { get; init; } = 0.25;
    public float ReturnRecallSpeed { get; init; } = 0.6f;
    public float ScratchReturnSpeed { get; init; } = 0.7f;
    public int ScratchPreset { get; init; } = 98;

    /// <summary>A manual pan or tilt past the position poll deadline is judged a stall only when the
    /// observed travel fell materially short of the commanded pulse.</summary>
    public double DeadlineMoveAllowanceSeconds { get; init; } = 1.35;

    /// <summary>Scratch-speed ceiling the stall-derived-ceiling feature starts from once an axis
    /// has been judged stalled.</summary>
    public double StallSpeedStart { get; init; } = 0.04;
    public double StallSpeedStep { get; init; } = 0.04;
    public double StallSpeedCeiling { get; init; } = 0.4;
}

/// <summary>
/// Static-value implementation of IPtzSettings for when hot-reloading isn't needed.
/// </summary>
public sealed class StaticPtzSettings : IPtzSettings
{
    public PtzTimingSettings Timing { get; set; } = new();
}

/// <summary>Production clock: a monotonic stopwatch with real waits.</summary>
public sealed class SystemPtzClock : IPtzClock
{
    /// <summary>
    /// Static, so every instance reads the same monotonic timeline, unaffected by wall-clock
    /// changes.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch Watch = System.Diagnostics.Stopwatch.StartNew();

    public TimeSpan Now => Watch.Elapsed;

    /// <summary>
    /// A zero or negative delay completes at once, as in ManualPtzClock.
    /// </summary>
    public Task DelayAsync(TimeSpan delay, CancellationToken ct = default)
        => delay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(delay, ct);
}

/// <summary>
/// Test clock. Time only moves when Advance is called, which completes every waiter whose
/// deadline falls within the advanced span, earliest deadline first with registration order
/// breaking ties.
/// </summary>
public sealed class ManualPtzClock : IPtzClock
{
    private readonly object _gate = new();
    private readonly List<(TimeSpan Deadline, long Seq, TaskCompletionSource Tcs)> _waiters = new();
    private TimeSpan _now = TimeSpan.Zero;
    private long _seq;

    public TimeSpan Now { get { lock (_gate) return _now; } }

    /// <summary>Waiters currently parked, for tests that assert teardown deregistration rather than
    /// infer it from Advance completion counts, which conflate "woken and torn down" with "still
    /// waiting unobserved".</summary>
    public int PendingWaiters { get { lock (_gate) return _waiters.Count; } }

    public Task DelayAsync(TimeSpan delay, CancellationToken ct = default)
    {
        // An already-canceled token parks nothing.
        if (ct.IsCancellationRequested)
            return Task.FromCanceled(ct);
        if (delay <= TimeSpan.Zero)
            return Task.CompletedTask;

        var tcs = new TaskCompletionSource(TaskCreationOptions.None);
        (TimeSpan Deadline, long Seq, TaskCompletionSource Tcs) entry;
        lock (_gate)
        {
            // Seq orders waiters that share a deadline by registration.
            entry = (_now + delay, _seq++, tcs);
            _waiters.Add(entry);
        }

        if (ct.CanBeCanceled)
        {
            // Removing the entry keeps Advance from completing a canceled waiter. If Advance
            // already completed it, TrySetCanceled simply loses.
            ct.Register(() =>
            {
                lock (_gate)
                    _waiters.Remove(entry);
                tcs.TrySetCanceled(ct);
            });
        }

        return tcs.Task;
    }

    /// <summary>
    /// Advances one waiter at a time, publishing _now before completing that waiter, so a
    /// continuation that schedules a successor does so relative to the waiter's own deadline.
    /// </summary>
    public void Advance(TimeSpan span)
    {
        TimeSpan until;
        // The target is fixed once, so successors scheduled past it stay parked.
        lock (_gate)
            until = _now + span;

        for (;;)
        {
            TaskCompletionSource? next = null;
            lock (_gate)
            {
                int best = -1;
                for (int i = 0; i < _waiters.Count; i++)
                {
                    // Example: with _now at 0 and waiters due at 0.5 (seq 0), 0.5 (seq 1) and 1.2,
                    // Advance(1.0) wakes seq 0, then seq 1 at 0.5, leaves 1.2 parked and ends at
                    // 1.0.
                    if (_waiters[i].Deadline > until) continue;
                    if (best < 0 || _waiters[i].Deadline < _waiters[best].Deadline ||
                        (_waiters[i].Deadline == _waiters[best].Deadline && _waiters[i].Seq < _waiters[best].Seq))
                        best = i;
                }
                if (best < 0)
                {
                    _now = until;
                    return;
                }
                var w = _waiters[best];
                _waiters.RemoveAt(best);
                // Keeps Now from moving backward.
                if (w.Deadline > _now)
                    _now = w.Deadline;
                next = w.Tcs;
            }
            // Completed outside the lock. With TaskCreationOptions.None its continuations may run
            // inline here and call DelayAsync, and the next pass then picks up any successor that
            // falls within the span.
            next.TrySetResult();
        }
    }

    public void Advance(double seconds) => Advance(TimeSpan.FromSeconds(seconds));
}
