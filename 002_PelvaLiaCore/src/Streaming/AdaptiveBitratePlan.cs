using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Streaming;

/// <summary>
/// The arithmetic behind <see cref="AdaptiveBitrateStrategy"/>: the ceiling a stream size allows,
/// the floor it never goes under, and the next step down or up. Bitrates are in bits per second.
/// </summary>
public static class AdaptiveBitratePlan
{
    /// <summary>Of the measured send rate, the share a lowered video bitrate aims at, leaving room to drain the queue.</summary>
    public const double Headroom = 0.85;

    /// <summary>The stream size's preset video bitrate.</summary>
    public static int Ceiling(StreamSize size) => size.VideoBitrateKbps() * 1000;

    /// <summary>The lowest video bitrate the strategy steps down to: a fraction of the ceiling.</summary>
    public static int Floor(int ceiling, double floorFraction) => (int)Math.Round(ceiling * Math.Clamp(floorFraction, 0, 1));

    /// <summary>
    /// The video bitrate the connection can carry: what it actually sent, less audio and the
    /// headroom, kept between the floor and the current bitrate.
    /// </summary>
    public static int CongestedTarget(int bytesOutPerSecond, int audioBitrate, int current, int ceiling, double floorFraction)
    {
        var floor = Floor(ceiling, floorFraction);
        var carried = (int)Math.Round((bytesOutPerSecond * 8.0 - audioBitrate) * Headroom);
        return Math.Max(floor, Math.Min(current, carried));
    }

    /// <summary>
    /// One step back up after a run of clean reports: a fraction of the ceiling, never past it.
    /// Null until the run is long enough, or when already at the ceiling.
    /// </summary>
    public static int? RecoveredTarget(int cleanReports, int reportsRequired, int current, int ceiling, double climbFraction)
    {
        if (cleanReports < reportsRequired || current >= ceiling) return null;
        var step = Math.Max(1, (int)Math.Round(ceiling * climbFraction));
        return Math.Min(ceiling, current + step);
    }
}
