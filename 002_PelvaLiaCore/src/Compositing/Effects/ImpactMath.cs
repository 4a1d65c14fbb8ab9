namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// Transform-1 of Impact — Shake, Flash, Zoom Pulse, Strobe, Dip to Black,
/// Glitch Split (§13). The parameter curves only; the per-pixel composites
/// live in <see cref="ImpactEffects"/>.
/// </summary>
public static class ImpactMath
{
    /// <summary>
    /// Flash alpha: a fast ease from 1 to 0 across the window. Null outside it.
    /// </summary>
    public static double? FlashAlpha(double elapsed, double duration)
    {
        // The window is half-open, so at elapsed == duration this returns null, not 0.
        if (duration <= 0 || elapsed < 0 || elapsed >= duration) return null;
        var p = elapsed / duration;
        // Quadratic fall-off: halfway through, the alpha is 0.25.
        return (1 - p) * (1 - p);
    }

    /// <summary>
    /// Zoom-pulse scale and alpha: a quick hump — punch in, read, settle.
    /// </summary>
    public static double? ZoomPulseScale(double elapsed, double duration, double amount)
    {
        if (duration <= 0 || elapsed < 0 || elapsed >= duration) return null;
        // A half sine peaks at 1 + amount at the midpoint; a negative amount counts as 0.
        return 1 + Math.Max(0, amount) * Math.Sin(Math.PI * elapsed / duration);
    }

    /// <summary>
    /// Strobe's flash alpha now, or 0: a rate per second and a count of flashes.
    /// Each flash is a fixed 0.85 (the hard rectangle) and the window is always
    /// one period long, so the clip ends with the last flash (§13.3).
    /// </summary>
    public static double StrobeAlpha(double elapsed, double period, double flashes)
    {
        if (period <= 0 || elapsed < 0) return 0;
        // Flashes are rounded and held to at least 1. Each flash cycle is on for its first half,
        // so with period 1 and 4 flashes the strobe is on for 0 to 0.125 and off for 0.125 to
        // 0.25.
        var within = elapsed / period * Math.Max(1, Math.Round(flashes));
        return within - Math.Floor(within) < 0.5 ? 0.85 : 0;
    }

    /// <summary>
    /// The dip alpha across the window: 1 is black. An on-dip goes 0 → 1, an
    /// off-dip 1 → 0, both ease-in-out (§13.4).
    /// </summary>
    public static double DipAlpha(double elapsed, double fade, bool raise)
    {
        var linear = fade > 0 ? Math.Min(1, Math.Max(0, elapsed / fade)) : 1;
        // Smoothstep, which gives 0.156 at a quarter and 0.5 at halfway. A fade of zero or less
        // jumps straight to the end value.
        var eased = linear * linear * (3 - 2 * linear);
        return raise ? eased : 1 - eased;
    }

    /// <summary>
    /// The glitch's horizontal split, in UV units of width — the odd and even
    /// rows are drawn this far apart while the window is live. The sign flips a
    /// few times per second here; <see cref="ImpactEffects"/> holds it to 12
    /// fps so the offset, not just the rows, is a hold.
    /// </summary>
    public static double? GlitchSplit(double elapsed, double duration, double strength, double seed)
    {
        if (duration <= 0 || elapsed < 0 || elapsed >= duration) return null;
        var decay = 1 - elapsed / duration;
        // The negative side is only 0.6 of the positive one, so the split jitters lopsidedly and
        // peaks at 0.03 of width.
        var sign = Math.Sin(elapsed * 97 + seed) > 0 ? 1.0 : -0.6;
        return 0.03 * Math.Min(1, Math.Max(0, strength)) * decay * sign;
    }

    /// <summary>
    /// The shake's offset, as a fraction of width/height, and the slight zoom
    /// that hides the edge it would otherwise reveal. Null outside the window.
    /// </summary>
    public static ShakeOffset? Shake(
        double elapsed, double duration, double strength, double speed, double seed)
    {
        if (duration <= 0 || elapsed < 0 || elapsed >= duration) return null;
        // The squared decay dies off faster than a linear one: at halfway the amplitude is a
        // quarter of its peak.
        var envelope = Math.Pow(1 - elapsed / duration, 2);
        var amplitude = 0.04 * Math.Min(1, Math.Max(0, strength)) * envelope;
        // Speed is floored at 0.05, so a zero or negative speed still shakes slowly instead of
        // freezing.
        var phase = elapsed * Math.Max(0.05, speed);
        var dx = amplitude * (0.6 * Math.Sin(phase * 47 + seed) + 0.4 * Math.Sin(phase * 83 + seed * 1.7));
        var dy = amplitude * (0.6 * Math.Sin(phase * 53 + seed * 2.3) + 0.4 * Math.Sin(phase * 71 + seed * 0.7));
        // The zoom is twice the amplitude so the offset is covered on both sides: at the 0.04 peak
        // the scale is 1.08.
        return new ShakeOffset(dx, dy, 1 + 2 * amplitude);
    }

    public readonly record struct ShakeOffset(double Dx, double Dy, double Scale);
}
