namespace PelvaLia.Core.Sports;

/// <summary>
/// Example: frames of 1/30 s with reports every 0.5 s at rate 1 give a tolerance of max(0.067, 0.5)
/// = 0.5 s. A NaN or infinite current position always needs a seek.
/// </summary>
public static class PlayReviewPlayhead
{
    /// Tolerance in seconds: at least two frames, widened by how far the shared clock
    /// can move at <paramref name="rate"/> within one <paramref name="reportInterval"/>.
    public static double Tolerance(double frameDuration, double reportInterval, double rate) =>
        Math.Max(frameDuration * 2, reportInterval * Math.Max(rate, 0));

    /// The playhead an angle should be at for a given shared time, clamped to the clip's
    /// length when that is known.
    public static double Target(double lead, double sharedTime, double clipDuration) =>
        Math.Min(clipDuration > 0 ? clipDuration : double.PositiveInfinity, lead + sharedTime);

    /// Whether a player needs a seek.
    public static bool NeedsSeek(double current, double target, double tolerance) =>
        !double.IsFinite(current) || Math.Abs(current - target) > tolerance;
}
