/*
 * Resolves overlay-layer texture keys to GPU textures: "black" to a lazily made 1x1 opaque black
 * texture, "ov:" keys to render-target slots filled by Prepare, "img:" keys to decoded image
 * uploads, and any other key to the first live source that claims it. Prepare must have run for an
 * "ov:" key before TryResolve can return it. Retain gets the set of keys still in use, frees the
 * slots and image textures outside it, and passes the set on to the live sources. A slot is
 * re-rendered only when its Variant or pixel size changes, which RendersPerformed counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vortice.Direct3D11;
using Vortice.DXGI;
using PelvaLia.Core.Overlays;
using PelvaLia.Media.Compositor;

namespace PelvaLia.Media.Graphics;

/// <summary>Media-side answer to the compositor's overlay sources: background textures keyed as
/// the renderer names them ("ov:&lt;id&gt;|&lt;w&gt;x&lt;h&gt;", "img:&lt;path…&gt;", "black"), rasterized +
/// cached by slot/variant.</summary>
public sealed class OverlayRasterizer : IOverlayRasterizer, ICompositorTextureResolver, IDisposable
{
    private readonly ID3D11Device _device;
    private readonly DrawListRenderer _renderer;
    private readonly ImageStore _images;
    private readonly IReadOnlyList<ILiveTextureSource> _live;
    // Hard GPU limit.
    public int MaxTextureSide { get; set; } = 16384;
    private BgraTexture? _black;
    private readonly Dictionary<string, Slot> _slots = new();
    private readonly Dictionary<string, BgraTexture> _imageTextures = new();

    public OverlayRasterizer(ID3D11Device device, DWriteTextMeasurer text, ImageStore images, IEnumerable<ILiveTextureSource>? live = null)
    { _device = device; _images = images; _live = live?.ToList() ?? []; _renderer = new DrawListRenderer(device, text, images); }

    public int SlotCount => _slots.Count;
    public long RendersPerformed { get; private set; }       // cache-hit invariant: stays flat with nothing to do

    public void Prepare(OverlayContent content)
    {
        // Cache hit: the same slot with the same Variant already holds this content, so nothing is
        // built or drawn.
        if (_slots.TryGetValue(content.Slot, out var existing) && existing.Variant == content.Variant) return;
        var list = content.Build();
        // Pixel size is points times PixelsPerPoint rounded up, then clamped to 1..MaxTextureSide;
        // for example 400.2 points at 1.5 gives ceil(600.3) = 601, and an empty list still gets 1
        // pixel.
        int w = Math.Clamp((int)Math.Ceiling(list.Width * content.PixelsPerPoint), 1, MaxTextureSide);
        int h = Math.Clamp((int)Math.Ceiling(list.Height * content.PixelsPerPoint), 1, MaxTextureSide);
        // The texture is reallocated only when the pixel size changes; a new Variant at the same
        // size renders into the existing texture.
        if (existing is null || existing.Width != w || existing.Height != h)
        {
            if (existing is not null) Release(existing);
            existing = Create(w, h);
            _slots[content.Slot] = existing;
        }
        _renderer.Render(list, existing.Texture, content.PixelsPerPoint);
        existing.Variant = content.Variant;
        RendersPerformed++;
    }

    /// <summary>
    /// BGRA8 with one mip and no multisampling, bound both as a render target (the renderer draws
    /// into it) and as a shader resource (the compositor samples it through View).
    /// </summary>
    private Slot Create(int w, int h)
    {
        var tex = _device.CreateTexture2D(new Texture2DDescription
        { Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
          SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
          BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource });
        return new Slot { Texture = tex, View = _device.CreateShaderResourceView(tex), Width = w, Height = h };
    }

    /// <summary>
    /// Forget runs before the view and texture are disposed, so the renderer is told about the
    /// texture while it still exists.
    /// </summary>
    private void Release(Slot s) { _renderer.Forget(s.Texture); s.View.Dispose(); s.Texture.Dispose(); }

    /// <summary>Drop slots/image textures not referenced this engine pass (the overlay toggled
    /// off, its config changed, a zone disappeared) and tell the live feeds what's still needed.</summary>
    public void Retain(IReadOnlySet<string> activeSlots)
    {
        // ToList snapshots the keys so entries can be removed during the loop; slot keys and image
        // keys are checked against the same set.
        foreach (var k in _slots.Keys.Where(k => !activeSlots.Contains(k)).ToList()) { Release(_slots[k]); _slots.Remove(k); }
        // drop uploaded image textures whose zone went away (path change or overlay off)
        foreach (var k in _imageTextures.Keys.Where(k => !activeSlots.Contains(k)).ToList()) { _imageTextures[k].Dispose(); _imageTextures.Remove(k); }
        foreach (var source in _live) source.Retain(activeSlots);
    }

    public bool TryResolve(PelvaLia.Core.Compositing.LayerKind kind, string key, out SourceTexture texture)
    {
        texture = default;
        // Non-overlay layers are never served here.
        if (kind != PelvaLia.Core.Compositing.LayerKind.Overlay) return false;
        if (key == "black")
        {
            // Built once from a single opaque black BGRA pixel and reused for every "black"
            // lookup.
            _black ??= BgraTexture.FromPixels(_device, [0, 0, 0, 255], 1, 1);
            if (_black.Current is not { } b) return false;
            texture = b; return true;
        }
        if (key.StartsWith("ov:", StringComparison.Ordinal))
        {
            if (!_slots.TryGetValue(key, out var s)) return false;   // named but not prepared yet
            texture = new SourceTexture(s.View, s.Width, s.Height); return true;
        }
        if (key.StartsWith("img:", StringComparison.Ordinal))
            return TryImage(key, out texture);
        // A live overlay source (e.g. an NDI camera in the background).
        foreach (var source in _live)
            if (source.Handles(key)) return source.TryResolve(_device, key, out texture);
        // Reached when no prefix matched and no live source handles the key; the first live source
        // that handles a key decides the result, even if it fails.
        return false;
    }

    private bool TryImage(string key, out SourceTexture texture)
    {
        // "img:<w>x<h>|<path>" — size in the key so a resize re-uploads at the new size.
        texture = default;
        // Cached under the full key, so one path at two sizes gives two separate textures. A
        // failed decode is not cached and is tried again on the next lookup.
        if (!_imageTextures.TryGetValue(key, out var tex))
        {
            // The path is everything after the first '|': "img:640x360|logo.png" decodes
            // "logo.png". The size part is not parsed; the texture takes the decoded image's own
            // dimensions.
            var sep = key.IndexOf('|');
            if (sep < 0) return false;
            if (_images.Decode(key[(sep + 1)..]) is not { } decoded) return false;
            tex = BgraTexture.FromPixels(_device, decoded.Bgra, decoded.Width, decoded.Height);
            _imageTextures[key] = tex;
        }
        if (tex.Current is not { } s) return false;
        texture = s; return true;
    }

    /// <summary>
    /// The renderer is disposed last because Release calls _renderer.Forget for each slot.
    /// </summary>
    public void Dispose()
    {
        foreach (var s in _slots.Values) Release(s);
        _slots.Clear();
        foreach (var t in _imageTextures.Values) t.Dispose();
        _imageTextures.Clear();
        _black?.Dispose();
        _renderer.Dispose();
    }

    private sealed class Slot
    {
        public required ID3D11Texture2D Texture;
        public required ID3D11ShaderResourceView View;
        public int Width, Height;
        public string Variant = "";
    }
}
