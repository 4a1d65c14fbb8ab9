using System.Diagnostics;

namespace PelvaLia.Media.Capture;

/// <summary>
/// The host's monotonic clock in seconds, the time base every captured frame and audio buffer is
/// stamped with. It reads the same Stopwatch timestamp the Core's clocks read, so host times
/// compare across parts.
/// </summary>
public static class HostClock
{
    /// <summary>Seconds on the host's monotonic clock.</summary>
    public static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
}
