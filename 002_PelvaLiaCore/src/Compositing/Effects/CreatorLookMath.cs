using PelvaLia.Core.Models;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// A rising-edge trigger for loudness — fires once when the audio crosses
/// above the threshold from below, then stays quiet for the cooldown, so one
/// loud moment never strobes the effect it triggers.
/// </summary>
public sealed class LoudMomentTrigger
{
    private bool _wasAbove;
    private double _lastFired = double.NegativeInfinity;

    /// <summary>True exactly on the frame a loud moment starts.</summary>
    public bool Update(double loudness, double threshold, double cooldown, double now)
    {
        // Non-finite loudness counts as below the threshold, which also re-arms the edge.
        var above = double.IsFinite(loudness) && loudness >= threshold;
        var edge = above && !_wasAbove;
        // The state is updated even when cooldown suppresses the edge, so a level that stays high
        // cannot fire once cooldown ends.
        _wasAbove = above;
        // The last firing starts at negative infinity, so the first edge always fires; a negative
        // cooldown counts as 0.
        if (!edge || now - _lastFired < Math.Max(0, cooldown)) return false;
        _lastFired = now;
        return true;
    }
}

/// <summary>
/// Creator Look's timeline curves (§32): the continuous motion phase. The
/// phase is a pure function of time — deterministic, so a look never drifts
/// between the monitor and the render.
/// </summary>
public static class CreatorLookMotion
{
    /// <summary>Below two seconds the motion reads as judder, not movement.</summary>
    public const double MinCycle = 2;

    /// <summary>Past a minute the drift is almost still; above is a frozen look.</summary>
    public const double MaxCycle = 60;

    /// <summary>
    /// The cycle phase in [0, 1), wrapping every <paramref name="cycleSeconds"/>
    /// seconds. Negative times — a freeze or warp can place a tick before the
    /// clip's anchor — still land in range. Garbage input reads as a clean
    /// start rather than propagating NaN into the motion.
    /// </summary>
    public static double Phase(double time, double cycleSeconds)
    {
        // A non-finite cycle falls back to 2 seconds, and any cycle is held to [2, 60].
        var period = Math.Min(MaxCycle, Math.Max(MinCycle,
            double.IsFinite(cycleSeconds) ? cycleSeconds : MinCycle));
        if (!double.IsFinite(time)) return 0;
        var p = (time / period) % 1;
        // % keeps the sign of the time, so a negative remainder is lifted by one.
        if (p < 0) p += 1;
        // Adding 1 to a tiny negative remainder can round to exactly 1.0, which is folded back to
        // 0 to stay in [0, 1).
        return p >= 1 ? 0 : p;
    }
}
