/*
 * Immutable description of one layer to draw. It gives the content key, the frame on the canvas,
 * and optional crop, fit, letterbox, perspective, roll, opacity, blend, privacy rects, modifiers,
 * effects and mask.
 */
namespace PelvaLia.Core.Compositing;

public sealed record RenderLayer
{
    public LayerKind Kind { get; init; }
    public required string ContentKey { get; init; }
    public RectD Frame { get; init; }
    public RectD? Crop { get; init; }
    public FitMode Fit { get; init; }
    public LetterboxStyle Letterbox { get; init; }
    public PerspectiveCorners? Perspective { get; init; }
    public double RollDegrees { get; init; }
    /// <summary>
    /// Unless set, a layer is fully opaque, counts as inside the picture, has no privacy rects and
    /// uses identity modifiers.
    /// </summary>
    public double Opacity { get; init; } = 1.0;
    public LayerBlendMode Blend { get; init; }
    public IReadOnlyList<RectD> PrivacyRects { get; init; } = Array.Empty<RectD>();
    public OverlayModifiers Modifiers { get; init; } = OverlayModifiers.Identity;
    public VisualEffectsSpec? Effects { get; init; }
    public bool InPicture { get; init; } = true;
    public LayerMask? Mask { get; init; }
}
