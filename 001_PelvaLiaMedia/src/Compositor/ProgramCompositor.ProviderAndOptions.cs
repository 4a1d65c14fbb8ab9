using PelvaLia.Core.Compositing;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// Builds a renderer generation's render list: the normal program path fills timeline nodes in
/// from the real source registry (8.5.7), while tests supply synthetic nodes.
/// </summary>
public interface IProgramFrameProvider
{
    RenderList BuildRenderList(ProgramTarget target, double timestamp);

    /// <summary>
    /// One sink's presentation decorations for this timestamp: a warning banner on the failure
    /// path (8.9.7). The provider owns per-sink hysteresis identity; the compositor snapshots
    /// this per sink per generation, stamped with the generation's timestamp.
    /// </summary>
    FrameDecor? Decor(SinkRole role, double timestamp) => null;
}

/// <summary>Tunables for a compositor instance.</summary>
public sealed record CompositorOptions
{
    public double Fps { get; init; } = 30.0;

    public ClockTuning Clock { get; init; } = new();

    /// <summary>The fixed landscape program raster all sinks are derived from.</summary>
    public int LandscapeWidth { get; init; } = 1920;

    public int LandscapeHeight { get; init; } = 1080;

    /// <summary>The landscape 4K output raster, allocated only while an output activates it.</summary>
    public int FourKWidth { get; init; } = 3840;

    public int FourKHeight { get; init; } = 2160;

    public int MinPoolSize { get; init; } = 3;

    public int MaxPoolSize { get; init; } = 8;

    /// <summary>Fallback copy path when shared-texture discovery fails.</summary>
    public bool SharedTextures { get; init; } = true;

    /// <summary>
    /// Default Multimedia Class Scheduler task name.
    /// </summary>
    public string MmcssTask { get; init; } = "Playback";

    /// <summary>Compositor-device recovery policy (8.3.10).</summary>
    public RendererOptions Renderer { get; init; } = new();
}
