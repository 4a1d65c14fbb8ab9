using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// Forwards to an <see cref="Inner"/> resolver that is set after construction;
/// resolves nothing until then.
/// </summary>
public sealed class LateTextureResolver : ICompositorTextureResolver
{
    /// <summary>
    /// Volatile so a value set on one thread is seen by TryResolve on another thread without a
    /// lock.
    /// </summary>
    private volatile ICompositorTextureResolver? _inner;

    public ICompositorTextureResolver? Inner { set => _inner = value; }

    public bool TryResolve(LayerKind kind, string key, out SourceTexture texture)
    {
        // The field is read once into a local, so the check and the call use the same resolver.
        if (this._inner is { } inner)
            return inner.TryResolve(kind, key, out texture);
        texture = default;
        return false;
    }
}
