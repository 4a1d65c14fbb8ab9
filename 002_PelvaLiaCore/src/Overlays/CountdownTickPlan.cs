using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>The one "when should the next redraw happen?" rule for
/// running clock/timer elements: the delay, in seconds, until the
/// displayed value next changes. Pure, so the pacing has a direct
/// test.</summary>
/// <remarks>
/// CLOCK steps on the wall clock (one second, or a minute without
/// seconds). TIMER steps on its run's elapsed time (tenths or whole
/// seconds). A running DURATION and the target countdowns step on the
/// remaining time — tenths inside the tenths threshold, else whole
/// seconds.</remarks>
public static class CountdownTickPlan
{
    /// <summary>Each wake lands slightly past its digit boundary, by
    /// this fraction of the step, so the redraw never lands just before
    /// the boundary and redraws the same digit.</summary>
    public const double LandingFraction = 0.01;

    /// <summary>The step used when there is no positive remaining
    /// time.</summary>
    public const double DefaultCoarseStep = 1;

    /// <summary>
    /// A null or non-positive remaining time, covering no target or at or past zero, wakes at the
    /// coarse step.
    /// </summary>
    public static double? Countdown(double? remaining, double tenthsThreshold,
        double coarseStep = DefaultCoarseStep)
    {
        // No remaining, or at/past zero: redraw at the coarse step.
        if (remaining is null or <= 0) return coarseStep;
        bool inTenths = ClockTimerFormat.InsideTenths(remaining.Value, tenthsThreshold);
        double step = inTenths ? 0.1 : 1.0;
        // For example, 12.3 remaining outside tenths is 0.3 from its boundary.
        double rem = remaining.Value;
        // Distance down to the previous step boundary; the small epsilon
        // absorbs floating-point error in the division.
        double toBoundary = rem - Math.Floor(rem / step + 1e-9) * step;
        // Landing exactly on a boundary means the value just changed, so the next change is a full
        // step away.
        if (toBoundary < 1e-9) toBoundary = step; // exactly on a boundary:
                                                  // wait a whole step so the drawn
                                                  // digit changes.
        double landing = toBoundary;
        // Outside the tenths window, never sleep past the moment the
        // remaining time crosses into it.
        if (!inTenths && tenthsThreshold > 0 && rem > tenthsThreshold)
            landing = Math.Min(landing, rem - tenthsThreshold);
        // For example, 10.7 remaining with a threshold of 10.5 gives min(0.7, 0.2) + 0.01 = 0.21.
        return landing + step * LandingFraction;
    }

    /// <summary>Count-up: the delay until the next count boundary, or
    /// null when not running.</summary>
    public static double? CountUp(double elapsed, double step, bool running)
    {
        if (!running) return null;
        // Negative elapsed time is treated as zero.
        double e = Math.Max(0, elapsed);
        // For example, 2.35 elapsed with a step of 0.1 gives 2.4 − 2.35 + 0.001 = 0.051.
        return (Math.Floor(e / step + 1e-9) + 1) * step - e + step * LandingFraction;
    }

    /// <summary>The clock's step: a clock with seconds ticks every
    /// second, one without every minute.</summary>
    public static double ClockStep(CountdownSettings s)
        => s.ClockShowsSeconds ? 1.0 : 60;

    /// <summary>The timer's step: tenths when the timer shows them,
    /// else whole seconds.</summary>
    public static double TimerStep(CountdownSettings s)
        => s.TimerShowsTenths ? 0.1 : 1;

    /// <summary>The next redraw this element needs, or null when no
    /// redraw timer should run (a stopped timer or duration).</summary>
    public static double? Next(CountdownSettings s, double? remaining, double runElapsed,
        bool running, double wallSeconds, double coarseStep = DefaultCoarseStep)
        => s.Mode switch
        {
            "clock" => CountUp(wallSeconds, ClockStep(s), true),
            "timer" => CountUp(runElapsed, TimerStep(s), running),
            "duration" when !running => null,
            _ => Countdown(remaining, s.TenthsThresholdSeconds, coarseStep),
        };
}
