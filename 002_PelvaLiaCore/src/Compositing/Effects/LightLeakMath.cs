namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// A soft glow pool: centre, radius and colour, all in [0, 1] UV space / RGB,
/// with <paramref name="Strength"/> its peak opacity.
/// </summary>
public readonly record struct LeakBlob(
    double X, double Y, double Radius, double Red, double Green, double Blue, double Strength);

/// <summary>
/// Transform-1 of Light Leak — animated colour glow over a footage backdrop
/// (§14). The geometry and colours only; the per-pixel add lives in
/// <see cref="LightLeak"/>.
/// </summary>
public static class LightLeakMath
{
    /// <summary>Soft blob(s) of colour for a playback time and motion [0, 1].</summary>
    public static IReadOnlyList<LeakBlob> Blobs(LightLeakStyle style, double time, double speed)
    {
        // Speed is clamped to [0, 1], so t advances at 0.05 to 0.35 per second of playback; at
        // speed 1, ten seconds gives t = 3.5.
        var t = time * (0.05 + 0.3 * Math.Min(1, Math.Max(0, speed)));
        switch (style)
        {
            case LightLeakStyle.WarmLeak:
                {
                    // Swings above 0.5 let a centre leave the [0, 1] frame (0.5 + 0.62 = 1.12), so
                    // a blob can glow in from beyond the edge.
                    var blobA = new LeakBlob(0.5 + 0.62 * Math.Sin(t + 0.3), 0.5 + 0.5 * Math.Sin(t * 0.73 + 1.1), 0.62, 1.00, 0.55, 0.10, 0.85);
                    var blobB = new LeakBlob(0.5 + 0.60 * Math.Sin(t * 0.61 + 2.0), 0.5 + 0.55 * Math.Cos(t * 0.90), 0.55, 1.00, 0.18, 0.10, 0.75);
                    var blobC = new LeakBlob(0.5 + 0.65 * Math.Cos(t * 0.47 + 4.0), 0.5 + 0.60 * Math.Sin(t * 0.37 + 2.5), 0.50, 0.95, 0.20, 0.60, 0.60);
                    return [blobA, blobB, blobC];
                }
            case LightLeakStyle.RainbowLeak:
                return System.Linq.Enumerable.Range(0, 5).Select(i =>
                    {
                        double phase = i;
                        // Hues start a fifth of the wheel apart and all drift at the same rate, so
                        // the five blobs stay evenly spread around it.
                        var rgb = CinematicMath.HsvToRgb(phase / 5 + t * 0.08, 0.85, 1);
                        return new LeakBlob(
                            0.5 + 0.65 * Math.Sin(t * (0.5 + 0.13 * phase) + phase * 1.9),
                            0.5 + 0.55 * Math.Cos(t * (0.4 + 0.11 * phase) + phase * 1.3),
                            0.42 + 0.04 * phase, rgb.X, rgb.Y, rgb.Z, 0.6);
                    }).ToList();
            // Any other style draws no blobs at all.
            default:
                return [];
        }
    }

    /// <summary>
    /// A lens flare: a hot core at the light source and a row of coloured
    /// ghosts along the line through the frame centre, all flickering gently.
    /// </summary>
    public static IReadOnlyList<LeakBlob> Flare(double px, double py, double time, double speed)
    {
        // The flicker stays within [0.84, 1.0], so the flare dims slightly but never goes out.
        var flicker = 0.92 + 0.08 * Math.Sin(time * (0.6 + 2 * Math.Min(1, Math.Max(0, speed))));
        var blobs = new List<LeakBlob> { new LeakBlob(px, py, 0.16, 1.00, 0.92, 0.78, flicker) };
        double[] positions = [0.45, 1.00, 1.45, 1.90];
        double[] radii = [0.05, 0.09, 0.035, 0.07];
        double[] strengths = [0.50, 0.32, 0.45, 0.30];
        (double R, double G, double B)[] colours =
            [(1.00, 0.70, 0.35), (0.45, 0.85, 1.00), (0.90, 0.40, 0.80), (0.50, 1.00, 0.60)];
        for (var g = 0; g < positions.Length; g++)
        {
            // A ghost at factor f sits at px + (0.5 - px) * f: 1.00 lands on the frame centre and
            // 1.90 nearly mirrors the source through it; px = 0.2 gives 0.77 there.
            blobs.Add(new LeakBlob(
                px + (0.5 - px) * positions[g], py + (0.5 - py) * positions[g], radii[g],
                colours[g].R, colours[g].G, colours[g].B, strengths[g] * flicker));
        }
        return blobs;
    }

    /// <summary>
    /// The overall opacity: the intensity while continuous, or the intensity
    /// scaled by a burst envelope, whichever is higher.
    /// </summary>
    public static double Level(double intensity, bool continuous, double? burst)
    {
        var level = Math.Min(1, Math.Max(0, intensity));
        // A null burst counts as 0, so a leak that is not continuous stays invisible until a burst
        // arrives.
        return Math.Max(continuous ? level : 0, (burst ?? 0) * level);
    }
}
