using System;

namespace PelvaLia.Core.Audio;

/// <summary>
/// The fader never uses slider-notch arithmetic. Up to
/// MaxValue 1 it is the clamped 0..1 range. Above 1 the fader is piecewise:
/// the first three quarters of its travel are 0..unity and the top quarter is
/// unity..MaxValue, so Unity is an exact detent at 75 %. Conversions are
/// clamped at both ends and round-trip exactly at unity.
/// </summary>
public static class FaderMath
{
    /// <summary>Fractional position of linear 1.0 on an above-unity fader.</summary>
    public const double UnityPosition = 0.75;

    public const float YellowThreshold = 0.6f;
    public const float RedThreshold = 0.85f;

    /// <summary>Linear gain → 0..1 slider position.</summary>
    public static double Position(float volume, float maxValue)
    {
        float v = Math.Clamp(volume, 0f, maxValue);
        // maxValue 0.5 with volume 0.25 gives 0.5. A maxValue of zero or below gives 0 instead of
        // dividing by zero.
        if (maxValue <= 1f) return maxValue > 0f ? v / maxValue : 0.0;
        // With maxValue 4: volume 1 gives 0.75, and volume 2.5 gives 0.75 + 1.5/3 × 0.25 = 0.875.
        if (v <= 1f) return v * UnityPosition;
        return UnityPosition + (v - 1f) / (maxValue - 1f) * (1.0 - UnityPosition);
    }

    /// <summary>0..1 slider position → linear gain.</summary>
    public static float Volume(double position, float maxValue)
    {
        double p = Math.Clamp(position, 0.0, 1.0);
        if (maxValue <= 1f) return (float)(p * maxValue);
        // Inverse of Position: with maxValue 4, position 0.875 gives 1 + 0.5 × 3 = 2.5.
        if (p <= UnityPosition) return (float)(p / UnityPosition);
        return 1f + (float)((p - UnityPosition) / (1.0 - UnityPosition)) * (maxValue - 1f);
    }

    /// <summary>Position of the unity detent, or null when there is none to draw.</summary>
    public static double? UnityTick(float maxValue) =>
        maxValue > 1f ? UnityPosition : maxValue == 1f ? 1.0 : null;
}
