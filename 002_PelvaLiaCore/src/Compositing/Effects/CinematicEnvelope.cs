using System;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The timing of the cinematic effects' one-shot overlays — the amount a flash
/// or a rack focus reaches, and where it is — in one place.
///
/// Every overlay is timed from its own age rather than decayed at a fixed
/// per-frame rate, so its timing holds whatever rate the capture produces.
///
/// One clock to the amount, and the velocity it carries, because a curve that
/// is continuous in value but not in slope still reads as a kink.
/// </summary>
public static class CinematicEnvelope
{
    public enum Rise
    {
        /// <summary>Out-cubic. Starts at full speed and settles into the hold.</summary>
        FastOut,
        /// <summary>Smoothstep, velocity zero at both ends, so a one-shot that rides ABOVE a steady state it has to join cannot open or close with a jolt.</summary>
        Smooth,
    }

    public readonly record struct Sample(double Amount, double Velocity);

    /// <summary>
    /// Rise, hold, fall.
    ///
    /// <paramref name="hold"/> counts up from the end of the rise; when
    /// <paramref name="releasedAt"/> is set the captured amount runs down from
    /// the value it actually reached, so the level has no second visit.
    /// Returns nothing once the fall completes.
    /// </summary>
    public static Sample? Evaluate(
        double elapsed, double rise, double hold, double fall,
        double? releasedAt = null, bool holdsUntilReleased = false, Rise curve = Rise.FastOut)
    {
        // Before the start this returns zero amount and zero velocity rather than null, so an
        // overlay that has not begun is not read as finished.
        if (elapsed < 0) return new Sample(0, 0);
        var riseSeconds = Math.Max(0, rise);

        // Both phases are shapes, never a ratio t = elapsed/rise — the ratio is
        // a derivative scaled by 1/rise, and that single omission would kink
        // the curve at both ends.
        Sample Up(double t)
        {
            // A zero or negative rise jumps straight to full. Past the end of the rise, the amount
            // sits at 1 with no velocity.
            if (riseSeconds <= 0 || t >= riseSeconds) return new Sample(1, 0);
            var x = Math.Max(0, t / riseSeconds);
            // Smooth is x³(6x² − 15x + 10). Dividing by riseSeconds turns the slope into a rate
            // per second. With a 0.5 s rise at x = 0.5 the amount is 0.5 and the velocity 3.75 per
            // second.
            if (curve != Rise.FastOut)
                return new Sample(
                    x * x * x * (x * (6 * x - 15) + 10),
                    30 * x * x * (1 - x) * (1 - x) / riseSeconds);
            // Out-cubic at x = 0.5 gives 0.875. The starting velocity is 3 / rise.
            return new Sample(
                1 - Math.Pow(1 - x, 3),
                3 * Math.Pow(1 - x, 2) / riseSeconds);
        }

        var hold_ = holdsUntilReleased ? double.PositiveInfinity : riseSeconds + Math.Max(0, hold);
        // A release is clamped to between 0 and the end of the hold, so releasing after the hold
        // has ended changes nothing.
        var releaseAt = releasedAt is { } released ? Math.Min(Math.Max(0, released), hold_) : hold_;
        if (elapsed < releaseAt) return Up(elapsed);

        var fallSeconds = Math.Max(0, fall);
        // A zero fall ends the envelope at the moment of release.
        if (fallSeconds <= 0) return null;
        var f = (elapsed - releaseAt) / fallSeconds;
        if (f >= 1) return null;

        // Down from where it actually is, not from the peak.
        var captured = Up(releaseAt).Amount;
        // The fall's velocity is zero at both ends. Falling from 0.8 at f = 0.5 gives 0.4.
        var s = f * f * (3 - 2 * f);
        return new Sample(
            captured * (1 - s),
            -captured * 6 * f * (1 - f) / fallSeconds);
    }

    /// <summary>
    /// A burst that manages its own decay from its age alone — no state to go
    /// stale across a pause — shaped rise-hold-fall. Null once it has dropped.
    /// </summary>
    public static double? Burst(double elapsed, double ramp, double hold, double fade)
        => Evaluate(elapsed, ramp, hold, fade, curve: Rise.Smooth)?.Amount;

    /// <summary>
    /// The whole span of the envelope, for a caller that measures its own age
    /// against it. Infinite while it holds until released.
    /// </summary>
    public static double TotalSeconds(double rise, double hold, double fall, bool holdsUntilReleased = false)
        => holdsUntilReleased ? double.PositiveInfinity
            : Math.Max(0, rise) + Math.Max(0, hold) + Math.Max(0, fall);
}
