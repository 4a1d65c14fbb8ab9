using System;
using System.Collections.Generic;
using System.Linq;
using Vortice.Direct3D11;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Overlays;
using PelvaLia.Media.Compositor;

namespace PelvaLia.Media.Graphics;

/// <summary>
/// A live source rendered as an overlay background: runs its own capture (NDI or a window) while
/// the overlay is needed, and exposes the latest frame as a texture keyed by source id — so zone
/// content built in the renderer just asks for "ndi:<id>". Sequence-gated upload so an idle
/// source costs nothing.
/// </summary>
public sealed class OverlayFeedHost : IOverlaySourceHost, ILiveTextureSource, IDisposable
{
    private readonly Func<Guid, IVideoSource?> _openNdi;
    private readonly Action<Guid>? _closeNdi;
    private readonly Func<IReadOnlyList<CaptureWindow>> _windows;
    private readonly double _windowMinInterval;
    private readonly Dictionary<string, Feed> _feeds = new();
    private readonly object _gate = new();

    public OverlayFeedHost(Func<Guid, IVideoSource?> openNdi, Action<Guid>? closeNdi = null,
        Func<IReadOnlyList<CaptureWindow>>? windows = null, double windowMinIntervalSeconds = 1.0 / 30.0)
    { _openNdi = openNdi; _closeNdi = closeNdi;
      _windows = windows ?? WindowEnumerator.Enumerate; _windowMinInterval = windowMinIntervalSeconds; }

    public void StartNdi(Guid sourceId)
    {
        var key = IOverlaySourceHost.NdiKey(sourceId);
        // A repeated start for a running feed does nothing. The opener's source is never owned
        // here, and a null from the opener leaves no feed registered.
        lock (_gate) { if (_feeds.ContainsKey(key)) return; var s = _openNdi(sourceId); if (s is not null) _feeds[key] = new Feed(s, owned: false); }
    }

    public void StopNdi(Guid sourceId)
    {
        // The opener's close is called only when a feed existed. Disposing the feed frees only its
        // texture because the NDI source is not owned.
        lock (_gate) if (_feeds.Remove(IOverlaySourceHost.NdiKey(sourceId), out var f)) { f.Dispose(); _closeNdi?.Invoke(sourceId); }
    }

    public void StartWindow(Guid sourceId)
    {
        var key = IOverlaySourceHost.WindowKey(sourceId);
        lock (_gate)
        {
            if (_feeds.ContainsKey(key)) return;
            var w = _windows().FirstOrDefault(x => x.Id == sourceId);
            if (w is null) return;
            var cap = new WindowGraphicsCapture(w, _windowMinInterval);
            cap.Start();
            // The window capture is created here, so the feed owns it and disposes it with the
            // texture.
            _feeds[key] = new Feed(cap, owned: true);
        }
    }

    public void StopWindow(Guid sourceId)
    {
        lock (_gate) if (_feeds.Remove(IOverlaySourceHost.WindowKey(sourceId), out var f)) f.Dispose();
    }

    // ILiveTextureSource.
    public bool Handles(string key) => key.StartsWith("ndi:", StringComparison.Ordinal) || key.StartsWith("win:", StringComparison.Ordinal);

    public bool TryResolve(ID3D11Device device, string key, out SourceTexture texture)
    {
        texture = default;
        // The gate lock covers only the dictionary lookup. The upload below runs under the feed's own lock.
        Feed? feed; lock (_gate) _feeds.TryGetValue(key, out feed);
        if (feed is null) return false;
        lock (feed)
        {
            if (feed.Disposed) return false;
            var frame = feed.Source.LatestFrame;
            if (frame is null) return false;
            // The texture is uploaded only when the frame sequence changed or no texture exists yet.
            // LastSequence starts at -1, so the first frame always uploads.
            if (frame.Sequence != feed.LastSequence || feed.Texture is null)
            {
                var cpu = frame.ReadCpuCopy();
                // When no CPU copy is available, the last uploaded texture is returned if it still has
                // a view. Otherwise the lookup fails.
                if (cpu is null) return feed.Texture?.Current is SourceTexture cur ? (texture = cur, cur.View is not null).Item2 : false;
                feed.Texture ??= new BgraTexture(device);   // created by FEED so the renderer's retention of "ov:" slots doesn't nuke it
                feed.Texture.Update(cpu.Value.Data.Span, cpu.Value.Width, cpu.Value.Height, cpu.Value.Stride);
                feed.LastSequence = frame.Sequence;
            }
            if (feed.Texture.Current is not { } s) return false;
            texture = s;
            return true;
        }
    }

    /// <summary>
    /// Feeds live from the Start call to the matching Stop call, so the active key set is ignored.
    /// </summary>
    public void Retain(IReadOnlySet<string> activeKeys) { /* feeds are controller-driven, not retention-driven */ }

    public void Dispose()
    {
        lock (_gate) { foreach (var f in _feeds.Values) f.Dispose(); _feeds.Clear(); }
    }

    private sealed class Feed(IVideoSource source, bool owned) : IDisposable
    {
        public readonly IVideoSource Source = source;
        public BgraTexture? Texture;
        public long LastSequence = -1;
        public bool Disposed;
        public void Dispose() { lock (this) { Disposed = true; Texture?.Dispose(); if (owned) Source.Dispose(); } }
    }
}
