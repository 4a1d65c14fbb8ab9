using PelvaLia.Core.Compositing;
using PelvaLia.Media.Compositor;

namespace PelvaLia.Media.Graphics;

/// <summary>Routes compositor lookups to the right registry by layer kind — overlays to the
/// rasterizer, everything else to the sources resolver.</summary>
public sealed class CompositeTextureResolver(ICompositorTextureResolver sources, ICompositorTextureResolver overlays)
    : ICompositorTextureResolver
{
    /// <summary>
    /// An Overlay lookup that misses in the rasterizer is not retried against the sources resolver.
    /// </summary>
    public bool TryResolve(LayerKind kind, string key, out SourceTexture texture)
        => kind == LayerKind.Overlay ? overlays.TryResolve(kind, key, out texture)
                                     : sources.TryResolve(kind, key, out texture);
}
