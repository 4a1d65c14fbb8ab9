namespace PelvaLia.Core.Cameras;

/// <summary>
/// The pure timing the health monitors run on, factored out of the timers that own
/// them so that the part that decides can be tested.
/// </summary>
public static class AdaptiveMonitorIntervals
{
    /// <summary>How many checks should fit inside the disk headroom we warn about.</summary>
    public const double DiskChecksBeforeLimit = 20.0;

    /// <summary>
    /// How often the background writer must be checked: half a fragment's length.
    /// </summary>
    public static double WriterHealth(double fragmentSeconds) =>
        Math.Max(0.0, fragmentSeconds) / 2.0;

    /// <summary>
    /// How often to check free disk space. The time left until the limit, at the
    /// current write rate, is spread over <see cref="DiskChecksBeforeLimit"/> checks -
    /// never more often than the writer's own health interval, and never less often
    /// than that interval times <see cref="DiskChecksBeforeLimit"/>, which is also the
    /// pace when nothing is being written.
    /// </summary>
    public static double DiskCheck(double bytesUntilLimit, double bytesPerSecond, double writerHealth)
    {
        var perDiskCheck = writerHealth * DiskChecksBeforeLimit;
        // A zero or negative write rate falls back to the slowest pace, which also keeps the
        // division below from running on zero.
        if (bytesPerSecond <= 0) return perDiskCheck;

        var seconds = Math.Max(0.0, bytesUntilLimit) / bytesPerSecond;
        // Example: writerHealth 2 s, 10 GB left at 100 MB/s is 100 s, and 100 / 20 gives 5 s. The
        // result always stays between 2 s and 40 s.
        return Math.Min(perDiskCheck, Math.Max(writerHealth, seconds / DiskChecksBeforeLimit));
    }

    /// <summary>
    /// How often to sample the recording's own resource use: slow enough that the last
    /// sample's cost stays within 1 % of the interval (4 % under pressure), rounded up
    /// to a whole number of steps and never shorter than one step.
    /// </summary>
    public static double PerformanceSample(double lastSampleCost, bool underPressure, double step)
    {
        // A non-positive step returns 0 so the rounding below never divides by zero.
        if (step <= 0) return 0;

        var bound = underPressure ? 0.04 : 0.01;
        var objective = Math.Max(0.0, lastSampleCost) / bound;
        // Example: a cost of 0.013 s with no pressure asks for 1.3 s. With a 0.5 s step that
        // rounds up to 1.5 s.
        return Math.Max(step, Math.Ceiling(objective / step) * step);
    }
}
