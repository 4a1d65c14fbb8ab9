/*
 * Immutable frame description: canvas size, optional background fill and picture rect, layers,
 * scene effects, an optional transition and impact frame, and layers kept after the impact.
 */
using PelvaLia.Core.Compositing.Effects;

namespace PelvaLia.Core.Compositing;

public sealed record RenderList
{
    /// <summary>
    /// The canvas is 1920 by 1080 when not set.
    /// </summary>
    public double CanvasWidth { get; init; } = 1920;
    public double CanvasHeight { get; init; } = 1080;
    public (double R, double G, double B)? BackgroundFill { get; init; }
    public RectD? PictureRect { get; init; }
    public IReadOnlyList<RenderLayer> Layers { get; init; } = Array.Empty<RenderLayer>();
    public VisualEffectsSpec? SceneEffects { get; init; }
    public RenderTransition? Transition { get; init; }
    public Effects.ImpactFrame? Impact { get; init; }
    public IReadOnlyList<RenderLayer> PostImpactLayers { get; init; } = Array.Empty<RenderLayer>();
}
