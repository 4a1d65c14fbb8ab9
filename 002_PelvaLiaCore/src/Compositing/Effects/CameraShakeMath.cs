using PelvaLia.Core.Models;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// Camera Shake's motion: a deterministic, handheld-feeling handicam path
/// that never leaves the source frame. Export replays the same ticks, so the
/// published clip is exactly what the monitor played.
/// </summary>
public static class CameraShakeMath
{
    /// <summary>
    /// The largest one-sided travel, as a fraction of the normalised frame:
    /// 4% each way at amount 1. The zoom floor is 90% precisely so this crop
    /// always fits inside the source at its worst (§32.4).
    /// </summary>
    public const double MaxShift = 0.04;

    /// <summary>How much the whole frame pulses in and out, at its peak.</summary>
    public const double MaxBreathe = 0.015;

    /// <summary>The peak roll, in degrees. Body movement, not a tilt.</summary>
    public const double MaxRollDegrees = 1.5;

    /// <summary>Hertz of the motion path at the &quot;Fast&quot; end.</summary>
    public const double BaseTempo = 0.8;

    /// <summary>
    /// One frame's motion: where the crop sits and how far it is rolled. The
    /// crop is already clamped into the source, so the conformer asked to
    /// show it reproduces it exactly.
    /// </summary>
    public readonly record struct Frame(RectD Crop, double RollDegrees);

    /// <summary>
    /// The amount-scaled crop for one point on the motion path. Horizontal and
    /// vertical paths are independent seeded motions at unrelated rates, so
    /// the camera wobbles on a diagonal (a circular or figure-of-eight drift
    /// reads as programmed, a diagonal does not), and the size breathes at
    /// half their path's rate — the soft pulse footage has when the shoulder
    /// rolls — never as a beat.
    /// </summary>
    public static Frame Shake(double phase, double amount, ulong seed)
    {
        var shift = MaxShift * amount;
        var breathe = MaxBreathe * amount;

        // Each channel gets its own seed and path offset, so the four motions do not move in step.
        var x = Fractal(phase, seed + 1);
        var y = Fractal(phase * 0.9 + 17.3, seed + 2);
        var size = Fractal(phase * 0.5 + 41.7, seed + 3);
        var roll = Fractal(phase * 0.7 + 73.1, seed + 4);

        // The crop must fit the source at its most travelled, most enlarged,
        // least forgiving corner — which also keeps the borders it fills from
        // ever showing (§32.3).
        var size_ = 1 - 2 * shift - breathe * (1 + size);
        // Half is the slack on each side; clamping the centre into it keeps the square within [0,
        // 1].
        var half = (1 - size_) / 2;
        var cx = 0.5 + Math.Min(half, Math.Max(-half, shift * x));
        // 0.75 against the horizontal — the frame is wide, so vertical travel
        // is never the crop's binding limit and the tighter path is what makes
        // a diagonal out of the two.
        var cy = 0.5 + Math.Min(half, Math.Max(-half, shift * 0.75 * y));

        // The crop is square in normalised units, so it keeps the source's aspect ratio.
        return new Frame(
            new RectD(cx - size_ / 2, cy - size_ / 2, size_, size_),
            MaxRollDegrees * amount * roll);
    }

    /// <summary>
    /// Smooth seeded noise in [-1, 1]: three octaves with quintic-faded
    /// lattice gradients, so the path accelerates like a body braces rather
    /// than snapping from point to point.
    /// </summary>
    public static double Fractal(double x, ulong seed)
    {
        // The octave weights sum to 1. The 1.6 gain stretches the result toward the full range,
        // and the clamp holds it inside [-1, 1].
        var v = Noise(x, seed) * 0.6 + Noise(x * 2.3, seed + 101) * 0.3 + Noise(x * 5.1, seed + 202) * 0.1;
        return Math.Min(1, Math.Max(-1, v * 1.6));
    }

    public static double Noise(double x, ulong seed)
    {
        // Floor, not truncation, so a negative x still falls in the cell to its left.
        var cell = Math.Floor(x);
        var t = x - cell;
        var i = (long)cell;
        var g0 = Gradient(i, seed);
        var g1 = Gradient(i + 1, seed);
        // Quintic fade (Perlin's) — zero first and second derivative at the
        // lattice points, so the camera arrives at the top of a hold instead
        // of braking into it.
        var fade = t * t * t * (t * (t * 6 - 15) + 10);
        var d0 = g0 * t;
        var d1 = g1 * (t - 1);
        // Both gradient terms vanish at their own lattice point, so the noise is 0 at every
        // integer x.
        return (d0 + fade * (d1 - d0)) * 2;
    }

    private static double Gradient(long i, ulong seed)
    {
        // A well-mixed integer hash with no ambient state.
        ulong z = unchecked((ulong)i * 0x9E3779B97F4A7C15UL) ^ seed;
        z = (z ^ (z >> 33)) * 0xFF51AFD7ED558CCDUL;
        z = (z ^ (z >> 33)) * 0xC4CEB9FE1A85EC53UL;
        z = z ^ (z >> 33);
        // The top 53 bits give a double in [0, 1), which is then mapped to [-1, 1).
        return ((z >> 11) / (double)(1UL << 53)) * 2 - 1;
    }

    /// <summary>
    /// The point's GUID as a 64-bit seed, so every clip walks its own path
    /// while a paste of the same clip walks the same one.
    /// </summary>
    public static ulong Seed(Guid id)
    {
        // Big-endian bytes make the seed independent of the Guid's mixed-endian layout. Only the
        // first 8 bytes are used, so two ids that share them share a path.
        var bytes = id.ToByteArray(true);
        ulong s = 0;
        for (var i = 0; i < 8; i++) s = (s << 8) | bytes[i];
        return s;
    }

    /// <summary>
    /// Moves an in/out ramp one step toward its target, bounded by the time
    /// elapsed — so a single huge step lands on the same value as many small
    /// ones, and the monitor and the export agree to the float.
    /// </summary>
    public static double Envelope(double current, bool on, double dt, double rampSeconds)
    {
        var target = on ? 1.0 : 0.0;
        // A ramp of zero or less snaps straight to the target.
        if (rampSeconds <= 0) return target;
        // The step stops at the target and never overshoots: with dt 0.1 and a ramp of 0.5, each
        // step moves 0.2.
        return current < target
            ? Math.Min(target, current + dt / rampSeconds)
            : Math.Max(target, current - dt / rampSeconds);
    }

    /// <summary>The envelope as an ease, for callers that want a shoulder.</summary>
    public static double Eased(double envelope)
        => envelope * envelope * (3 - 2 * envelope);
}
