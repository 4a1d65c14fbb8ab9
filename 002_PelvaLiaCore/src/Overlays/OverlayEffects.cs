using System;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// Building the native GPU effects chain from an overlay's look, including the motion-video
/// key's chroma override (the one place "the overlay's own chroma settings" take over).
/// </summary>
public static class OverlayEffects
{
    /// <summary>
    /// Null when no effect is active. Without replacementKey, the replacement key stays null.
    /// </summary>
    public static VisualEffectsSpec? Spec(VisualEffects fx, Func<string, string?>? replacementKey = null) =>
        fx.HasActiveEffects
            ? new VisualEffectsSpec
            {
                GreenScreenEnabled = fx.GreenScreenEnabled,
                GreenScreenFadeLevel = fx.GreenScreenFadeLevel,
                GreenScreenTransparent = fx.GreenScreenTransparent,
                GreenScreenReplacementKey = replacementKey?.Invoke(fx.GreenScreenReplacementImagePath),
                GreenScreenBlurBackground = fx.GreenScreenBlurBackground,
                GreenScreenKeyColor = fx.EffectiveKeyColor,
                GreenScreenKeyMode = fx.EffectiveGreenScreenKeyMode,
                ReflectHorizontal = fx.ReflectHorizontal,
                ReflectVertical = fx.ReflectVertical,
                Rotation = fx.Rotation,
                Brightness = fx.Brightness,
                Contrast = fx.Contrast,
                Highlights = fx.Highlights,
                Shadows = fx.Shadows,
                Temperature = fx.Temperature,
                Tint = fx.Tint,
                Saturation = fx.Saturation,
                Vibrance = fx.Vibrance,
                Hue = fx.Hue,
                Gamma = fx.Gamma,
                WhiteBalance = fx.WhiteBalance,
                Sharpness = fx.Sharpness,
                Blur = fx.Blur,
                Vignette = fx.Vignette,
                Sepia = fx.Sepia,
                Invert = fx.Invert
            }
            : null;

    /// <summary>A video overlay's effects with its own chroma key layered on (green-screen
    /// flags point at its keyMode/tolerance slots). Chroma off → unchanged.</summary>
    public static VisualEffectsSpec? ForVideo(Overlay o, VisualEffectsSpec? baseSpec)
    {
        // Chroma off returns the base spec as given, which may be null.
        if (!o.VideoChromaKeyEnabled) return baseSpec;
        // "#00FF00" is passed as the default colour.
        var key = HexColor.Parse(o.VideoChromaKeyColor, "#00FF00");
        // `with` builds a copy and leaves the base spec unchanged; with no base, only the key is
        // set. The threshold is clamped to 0.1..1.0 (0 → 0.1, 1.5 → 1.0), and the key colour is
        // forced to full alpha.
        return (baseSpec ?? new VisualEffectsSpec()) with
        {
            GreenScreenEnabled = true,
            GreenScreenTransparent = true,
            GreenScreenFadeLevel = Math.Clamp(o.VideoChromaKeyThreshold, 0.1, 1.0),
            GreenScreenKeyColor = HexColor.ToHexMinimal(key.WithAlpha(1)),
            GreenScreenKeyMode = "custom"
        };
    }
}
