/*
 * Static functions and constants that map creator-effect slider amounts and frame sizes (w for
 * width, h for height) into the values each shader reads. Every function is pure and linear in its
 * slider, apart from the floors, clamps and cut-offs noted on individual functions. None of them
 * shares state, so they can be called in any order.
 */
using System;
using PelvaLia.Core.Compositing.Effects;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// Maps every creator effect's slider units and working sizes into the numbers its shader
/// reads from its uniform buffer.
/// </summary>
public static class CreatorParams
{
    public const double SpotlightMaskDownscale = 0.125;

    public const double SpotlightMaskGain = 2.4;

    public const double NeonRingBlur = 0.6;

    public const double VintageVignetteRadius = 1.5;

    public const double HalftoneSharpness = 0.7;

    public const double RetroBarHeight = 0.12;

    public const double NightVisionContrast = 1.2;

    public const double NightVisionExposure = 0.6;

    public const double NightVisionGrain = 1.5;

    public static readonly Vec3 NightVisionTint = new Vec3(0.35, 1.0, 0.4);

    public static readonly Vec3 SketchPaper = new Vec3(0.97, 0.96, 0.93);

    public static double EdgeFeatherPixels(double edgeSoftness, double h)
    {
        double num = edgeSoftness * 0.01 * h;
        // Feathers under a quarter pixel return 0 rather than a tiny blur; softness 0.02 at h 1080
        // gives 0.216, which becomes 0.
        if (!(num < 0.25))
        {
            return num;
        }
        return 0.0;
    }

    public static double SoftFocusSigma(double h)
    {
        return 0.004 * h;
    }

    public static double SoftFocusMix(double amount)
    {
        return amount * 0.7;
    }

    public static double BokehRadius(double strength, double h)
    {
        return 2.0 + strength * 0.022 * h;
    }

    public static double PixelateScale(double amount, double w)
    {
        // Never below 4, even at amount 0.
        return Math.Max(4.0, amount * w * 0.04);
    }

    public static double DimExposure(double amount)
    {
        return -3.0 * amount;
    }

    public static double SpotlightExposure(double amount)
    {
        return -4.5 * amount;
    }

    public static double SpotlightMaskSigma(double h)
    {
        // Uses the same 0.125 as SpotlightMaskDownscale; h 1080 gives 16.2.
        return 0.12 * h * 0.125;
    }

    public static double GlowSigma(double amount, double h)
    {
        return h * (0.01 + 0.03 * amount);
    }

    public static double GlowDissolve(double amount)
    {
        return 0.4 + 0.6 * amount;
    }

    public static double NeonDilate(double amount, double h)
    {
        return h * (0.002 + 0.006 * amount);
    }

    public static double RainbowBand(double amount, double h)
    {
        return h * (0.003 + 0.008 * amount);
    }

    public static double GlitchEdgeSplit(double amount, double w, double random01, bool negative)
    {
        // The random input is clamped to [0.3, 1] so the split is never under 30% of its full
        // size; w 1920, amount 1 and random 0.1 give 1920 * 0.015 * 0.3 = 8.64, negated when
        // negative is true.
        return w * (0.003 + 0.012 * amount) * Math.Min(1.0, Math.Max(0.3, random01)) * (negative ? (-1) : 1);
    }

    public static double WarmthKelvin(double amount)
    {
        // Amount 0 gives 6500 K and amount 1 gives 4500 K.
        return 6500.0 - 2000.0 * amount;
    }

    public static double DreamyBloomRadius(double h)
    {
        return 0.012 * h;
    }

    public static double VintageSepia(double amount)
    {
        return 0.8 * amount;
    }

    public static double VintageVignette(double amount)
    {
        return 1.2 * amount;
    }

    public static double HalftoneWidth(double h)
    {
        // Never below 4; h 1080 gives 9.72.
        return Math.Max(4.0, 0.009 * h);
    }

    public static double RetroSplit(double amount, double w)
    {
        return 0.004 * w * amount;
    }

    public static double RetroSaturation(double amount)
    {
        return 1.0 + 0.3 * amount;
    }

    public static double RetroContrast(double amount)
    {
        return 1.0 - 0.1 * amount;
    }

    public static double RetroScanAlpha(double amount)
    {
        return 0.35 * amount;
    }

    public static double RetroScanWidth(double h)
    {
        // At least 1; h 1080 gives 3.
        return Math.Max(1.0, h / 360.0);
    }

    public static double RetroBarAlpha(double amount)
    {
        return 0.12 * amount;
    }

    public static double RetroBarTop(double phase)
    {
        // Phase 0 gives -0.12, one RetroBarHeight above the top, and phase 1 gives 1.0.
        return phase * 1.12 - 0.12;
    }

    public static double SpinAngle(double phase)
    {
        // Phase 1 is one full turn in radians.
        return Math.PI * 2.0 * phase;
    }
}
