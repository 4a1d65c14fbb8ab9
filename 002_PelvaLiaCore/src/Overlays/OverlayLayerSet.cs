using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// One z-index and the scene layers drawn at it.
/// </summary>
public sealed record ZLayers(int ZIndex, IReadOnlyList<RenderLayer> Layers);

/// <summary>
/// PictureRect width and height are fractions of the canvas; 0.5 on a 1920-wide canvas passes 960.
/// </summary>
public sealed class OverlayLayerSet
{
    /// <summary>Media layers, ascending z, each with the scene's layers for that z.</summary>
    public IReadOnlyList<ZLayers> Scene { get; init; } = Array.Empty<ZLayers>();

    /// <summary>Global and overlay-role layers above all scene layers (pass as <c>topLayers</c>).</summary>
    public IReadOnlyList<RenderLayer> Top { get; init; } = Array.Empty<RenderLayer>();

    /// <summary>
    /// Frame-grab anchor for non-DIY motion backgrounds. Pass <c>width * canvasWidth</c>,
    /// <c>height * canvasHeight</c>, <c>x</c>, <c>y</c> into <c>RenderOptions.PictureRect</c>
    /// so the captured frame aligns with the layer's playback rect.
    /// </summary>
    public RectD? PictureRect { get; init; }

    /// <summary>Optional solid background fill as red, green and blue components.</summary>
    public (double R, double G, double B)? BackgroundFill { get; init; }
}
