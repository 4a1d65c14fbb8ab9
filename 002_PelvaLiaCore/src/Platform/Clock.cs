using System.Diagnostics;

namespace PelvaLia.Core.Platform;

/// <summary>Wall-clock and monotonic time, so timed logic can be driven by a test clock.</summary>
public interface IClock
{
    /// <summary>The current wall-clock time in UTC.</summary>
    DateTime UtcNow { get; }
    /// <summary>Time since an arbitrary fixed start; never jumps with clock changes.</summary>
    TimeSpan Monotonic { get; }
}

/// <summary>The machine's clock: <see cref="DateTime.UtcNow"/> and a <see cref="Stopwatch"/> timestamp.</summary>
public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    public DateTime UtcNow => DateTime.UtcNow;
    public TimeSpan Monotonic => Stopwatch.GetElapsedTime(0);
}
