using PelvaLia.Core;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>Depth of Field (disc bokeh).</summary>
public sealed record DofOp(double BokehRadius, double FeatherPixels, double BloomGain, bool Oval) : EffectOp;

/// <summary>Creator effect stack, plus "overlay:&lt;key&gt;" overlays.</summary>
public sealed record CreatorOp(
    CreatorEffectsSpec Spec,
    double Phase,
    double Time,
    long FrameIndex,
    bool YieldBokehToDof,
    string? BehindTextKey = null) : EffectOp
{
    /// <summary>
    /// Key prefix that routes an effect kind to an overlay, with that key as
    /// the lookup string.
    /// </summary>
    public const string OverlayPrefix = "overlay:";
}

/// <summary>Crop to a rectangle.</summary>
public sealed record CropOp(RectD Rect) : EffectOp;

/// <summary>Zoom blur around a centre point.</summary>
public sealed record ZoomBlurOp(double Amount, double CenterX, double CenterY) : EffectOp;

/// <summary>
/// Compiled visual-effect kinds and grain, with an optional replacement path.
/// </summary>
public sealed record VisualFxOp(VisualEffectsSpec Spec, string? ReplacementPath) : EffectOp;

/// <summary>LUT grade ("cube").</summary>
public sealed record CubeOp(CubeRef Cube) : EffectOp;

/// <summary>Halation glow layer.</summary>
public sealed record HalationOp(double Amount, double Threshold, double Radius, double Mix) : EffectOp;

/// <summary>Streak glow.</summary>
public sealed record StreakOp(double Amount, double Threshold, bool Amber) : EffectOp;
