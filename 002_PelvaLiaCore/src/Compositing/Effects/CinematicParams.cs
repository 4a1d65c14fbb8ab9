/*
 * Static functions and constants that turn slider values into the numbers the cinematic effects
 * use: radii and sigmas mostly scale with the frame height h, and gains, thresholds and masks are
 * plain linear maps. Every function is pure. A few build on others: HalationTint uses
 * HalationGain, and GrainBias uses GrainK. Several results are clamped with Math.Min or Math.Max,
 * so extreme sliders or frame sizes stay bounded.
 */
using System;
using PelvaLia.Core.Compositing.Effects;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The maps under every cinematic effect's Settings sheet from units a producer reads into
/// the units the working frame uses, kept where they can be read next to the slider they
/// describe and tested without the GPU.
/// </summary>
public static class CinematicParams
{
    public const double DofOvalSqueeze = 0.6;

    public const double DofBloomThreshold = 0.8;

    public const double LensEdgeMaskInner = 0.45;

    public const double LensEdgeMaskOuter = 1.0;

    public static readonly Vec3 StreakAmber = new Vec3(1.0, 0.62, 0.22);

    public static readonly Vec3 StreakBlue = new Vec3(0.3, 0.55, 1.0);

    public const double TiltFade = 0.25;

    public const double HeroVignetteSize = 0.45;

    public const double HeroVignetteSoftness = 0.7;

    public const double HeroGlowThreshold = 0.7;

    public const double HeroGlowRadius = 0.5;

    public const double HeroGlowMix = 0.0;

    public static double DofFeather(double falloff, double h)
    {
        return (0.002 + 0.02 * falloff) * h;
    }

    public static double DofBloomGain(double bloom)
    {
        return 1.5 * bloom;
    }

    public static double DofBokehRadius(double blur, double h)
    {
        // Capped at 250; with blur 1 and h 1080 the radius is (2 + 43.2) * 0.5 = 22.6.
        return Math.Min(250.0, (2.0 + 0.04 * h * blur) * 0.5);
    }

    public static double HalationThreshold(double t)
    {
        // Capping at 0.98 keeps the divisor 1 - t in Highlight above zero when this result is
        // passed in as t.
        return Math.Min(t, 0.98);
    }

    public static double Highlight(double x, double t)
    {
        // Values at or below t give 0 and the ramp reaches 1 at x = 1; x 0.9 with t 0.8 gives 0.5.
        return Math.Min(1.0, Math.Max(0.0, (x - t) / (1.0 - t)));
    }

    public static double HalationRadius(double radius, double h)
    {
        return (0.01 + 0.05 * radius) * h;
    }

    public static double HalationGain(double amount)
    {
        return 1.4 * amount;
    }

    public static Vec3 HalationTint(double amount, double mix)
    {
        double g = HalationGain(amount);
        // With mix 0 the tint is neutral (g, g, g); with mix 1 it is g * (1, 0.32, 0.1), so green
        // and blue fall away as mix rises.
        return new Vec3(g, g * (1.0 - 0.68 * mix), g * (1.0 - 0.9 * mix));
    }

    public static double StreakLength(double amount, double workingWidth)
    {
        // Capped at 100 whatever the working width.
        return Math.Min(100.0, (0.12 + 0.2 * amount) * workingWidth);
    }

    public static double StreakGain(double amount)
    {
        return 1.2 + 2.2 * amount;
    }

    public static double LensBumpRadiusHalfDiagonals => 0.95;

    public static double LensBumpScale(double distortion)
    {
        return 0.5 * distortion;
    }

    public static double LensFringe(double fringe)
    {
        return 0.008 * fringe;
    }

    public static double LensEdgeSigma(double edges, double h)
    {
        return 0.012 * h * edges;
    }

    public static double TiltRadius(double blur, double h)
    {
        return Math.Min(40.0, 0.02 * h * blur);
    }

    public static double TiltPopSaturation(double pop)
    {
        return 1.0 + 0.6 * pop;
    }

    public static double TiltPopContrast(double pop)
    {
        return 1.0 + 0.2 * pop;
    }

    public static double TiltBlurMask(double y, double focus, double band)
    {
        double value = Math.Abs(y - focus) - band / 2.0;
        // Rows inside the focus band (within band/2 of focus) get 0, and blur ramps to full over
        // 0.25 past the band edge; y 0.7, focus 0.5 and band 0.2 give 0.1 / 0.25 = 0.4.
        if (!(value <= 0.0))
        {
            return Math.Min(1.0, value / 0.25);
        }
        return 0.0;
    }

    public static (double Inner, double Outer, double Darkest) Vignette(double amount, double size, double softness, double halfDiagonal)
    {
        // With size 0.45, softness 0.7, halfDiagonal 1 and amount 1, Inner is 0.405, Outer is
        // 1.135 and Darkest is 0.1.
        double num = size * 0.9 * halfDiagonal;
        return (Inner: num, Outer: num + (0.1 + 0.9 * softness) * halfDiagonal, Darkest: 1.0 - 0.9 * amount);
    }

    public static double VignetteFactor(double distance, double inner, double outer, double darkest)
    {
        // When outer is not beyond inner the linear ramp would divide by zero or go backwards, so
        // it becomes a hard step at inner; the factor then runs from 1 down to darkest.
        double t = ((!(outer <= inner)) ? Math.Min(1.0, Math.Max(0.0, (distance - inner) / (outer - inner))) : (distance > inner ? 1.0 : 0.0));
        return 1.0 + (darkest - 1.0) * t;
    }

    public static (double X, double Y) GrainOffset(long frame)
    {
        // The modulo keeps each offset below 1021 * 3.7 and 997 * 2.3 however far the frame count
        // runs, so consecutive frames get different offsets.
        return (X: frame * 7919 % 1021 * 3.7, Y: frame * 104729 % 997 * 2.3);
    }

    public static double GrainScale(double size, double h)
    {
        // Scale grows with frame height above 540 lines, since h / 1080 is floored at 0.5.
        return (0.6 + 2.4 * size) * Math.Max(0.5, h / 1080.0);
    }

    public static double GrainK(double amount)
    {
        return 0.6 * amount;
    }

    public static double GrainBias(double amount)
    {
        // Bias is 0.5 * (1 - k), so bias + k / 2 is always 0.5; amount 1 gives k 0.6 and bias 0.2.
        return 0.5 * (1.0 - GrainK(amount));
    }

    public static double HashNoise(double x, double y)
    {
        double num = Math.Sin(x * 12.9898 + y * 78.233) * 43758.5453;
        // Subtracting the floor leaves the fractional part, in [0, 1).
        return num - Math.Floor(num);
    }
}
