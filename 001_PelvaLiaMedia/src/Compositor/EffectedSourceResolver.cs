/*
 * Resolves compositor textures, replacing a source layer's base texture with the output of its
 * effects chain whenever the host returns a plan for it. TryResolve gets the base texture from the
 * inner resolver and asks the host for a plan. When the plan needs a matte, it requests one from
 * the MatteStore, then runs the GPU effects pass and caches the result per source id. Picture and
 * overlay textures reach that pass through Lookup. The GPU helper is created on the first source
 * that has a plan, and Dispose releases it along with the matte store.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.State;
using Vortice.Direct3D11;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// Wraps source resolution so a camera or media source's effects chain can swap in its result. Anything without effects
/// passes straight through to the inner resolver.
/// </summary>
public sealed class EffectedSourceResolver : ICompositorTextureResolver, IDisposable
{
    private ICompositorTextureResolver _inner;
    private ISourceEffectsHost _host;
    private System.Func<ID3D11Device?> _device;
    private System.Func<Guid, IVideoFrame?> _frameOf;
    private MatteStore _mattes;
    private System.Func<double> _clock;
    private readonly Dictionary<Guid, Cache> _cache = new();
    private readonly PictureLookup? _pictures;
    private readonly ICompositorTextureResolver? _overlays;
    private EffectsGpu? _gpu;

    /// <summary>Picture sources look up here and overlay sources there — neither is an <see cref="IVideoFrame"/>.</summary>
    public EffectedSourceResolver(ICompositorTextureResolver inner, ISourceEffectsHost host, System.Func<ID3D11Device?> device,
        System.Func<Guid, IVideoFrame?> frameOf, MatteStore mattes, System.Func<double> clock,
        PictureLookup? pictures = null, ICompositorTextureResolver? overlays = null)
    {
        _inner = inner;
        _host = host;
        _device = device;
        _frameOf = frameOf;
        _mattes = mattes;
        _clock = clock;
        _pictures = pictures;
        _overlays = overlays;
    }

    private SourceTexture? Lookup(string path)
    {
        // Keys carrying the "overlay:" prefix lose it and resolve as overlay layers, while every
        // other path goes to the picture lookup. The result is null when the matching resolver is
        // absent or fails.
        if (path.StartsWith("overlay:", StringComparison.Ordinal))
            return _overlays?.TryResolve(LayerKind.Overlay, path["overlay:".Length..], out var o) == true ? o : null;
        return _pictures?.Invoke(path);
    }

    public bool TryResolve(LayerKind kind, string key, out SourceTexture texture)
    {
        // Non-source layers, keys that are not GUIDs, a missing device or a failed base resolve
        // all fall back to a plain inner resolve, so such layers get no effects.
        if (kind != LayerKind.Source || !Guid.TryParse(key, out var sourceId) || _device() is not { } device
            || !_inner.TryResolve(kind, key, out var base0))
            return _inner.TryResolve(kind, key, out texture);

        var frame = _frameOf(sourceId);
        // A source with no current frame counts as sequence 0.
        var sequence = frame?.Sequence ?? 0;
        var now = _clock();
        var plan = _host.PlanFor(sourceId, base0.Width, base0.Height, now, sequence);

        // No plan means no effects. This source's cached output and matte are dropped, and the GPU
        // helper keeps only content belonging to sources still in the cache.
        if (plan == null)
        {
            if (_cache.Remove(sourceId))
                _gpu?.Retain(_cache.Keys.Select(k => Studio.ContentKey(k)).ToHashSet());
            _mattes.Forget(sourceId);
            texture = base0;
            return true;
        }

        _gpu ??= new EffectsGpu(device, device.ImmediateContext);

        if (!_cache.TryGetValue(sourceId, out var c))
            _cache[sourceId] = c = new Cache();

        var matte = plan.NeedsMatte ? _mattes.Request(device, sourceId, frame, now, _host.MatteSampleSeconds) : null;
        // Without a matte the version stays 0, so only source frame changes can invalidate the
        // cache.
        var matteVersion = plan.NeedsMatte ? _mattes.VersionOf(sourceId) : 0;

        // Static sources reuse the processed output until the source frame or the matte image changes; an animating
        // chain runs its own shader every time it is consulted.
        if (!c.Valid || c.Sequence != sequence || c.MatteVersion != matteVersion || plan.Animating || plan.HoldPrevious)
        {
            c.Result = _gpu.Process(key, plan, base0, matte, new PictureLookup(Lookup), now);
            c.Sequence = sequence;
            c.MatteVersion = matteVersion;
            c.Valid = true;
        }

        texture = c.Result;
        return true;
    }

    public void Dispose()
    {
        _gpu?.Dispose();
        _mattes.Dispose();
    }

    /// <summary>
    /// Holds the last processed texture for one source, along with the frame sequence and matte
    /// version it was built from.
    /// </summary>
    private sealed class Cache
    {
        public SourceTexture Result;
        public bool Valid;
        public long Sequence = long.MinValue;
        public long MatteVersion = -1;
    }
}
