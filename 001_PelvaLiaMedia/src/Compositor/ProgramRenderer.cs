/*
 * Draws a render list into a program frame on the GPU with Direct3D 11, then offers snapshots,
 * decoration and CPU readback of the result. Render runs RenderCore, which clears a canvas and
 * draws each layer through DrawLayer, optionally applies scene effects and a transition, then
 * applies impact zoom and draws post-impact layers on top. Every pass is either a layer quad or a
 * fullscreen triangle, and each pass unbinds its inputs and outputs before the next. Scratch
 * targets, chroma cubes and snapshots live in dictionaries owned by the renderer and are freed in
 * Dispose. CaptureSnapshot must run before a transition can use its id, and ReleaseSnapshot ends
 * that use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.D3DCompiler;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// GPU program renderer. <see cref="Render"/> composites every layer back-to-front with premultiplied
/// alpha; effects, plates, blurs and transitions each render into a pooled scratch target.
/// Layer geometry and parameter packing come from the shared <see cref="LayerGeometry"/> /
/// <see cref="LayerConstants"/>.
/// </summary>
public sealed class ProgramRenderer : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _ctx;
    private readonly ICompositorTextureResolver _resolver;
    private readonly RendererOptions _options;

    /// <summary>
    /// Layer shaders draw one quad per layer from the layer constant buffer, and the fullscreen
    /// shaders draw a single triangle from the fullscreen constant buffer.
    /// </summary>
    private readonly ID3D11VertexShader _vsLayer, _vsFull;
    private readonly ID3D11PixelShader _psLayer, _psCopy, _psBlur, _psSolid, _psEffects, _psTransition;
    /// <summary>
    /// Sized in floats by CB: 96 for layer constants and 16 for fullscreen constants, giving 384
    /// and 64 bytes, both multiples of the 16 bytes Direct3D requires.
    /// </summary>
    private readonly ID3D11Buffer _layerCb, _fullCb;
    private readonly ID3D11BlendState _blendPremultiplied, _blendOpaque;
    private readonly ID3D11RasterizerState _raster;
    /// <summary>
    /// Bound together by SetTarget, linear in sampler slot 0 and point in slot 1.
    /// </summary>
    private readonly ID3D11SamplerState _linear, _point;

    /// <summary>
    /// A texture with its render-target and shader-resource views, so one pass can write it and a
    /// later pass can sample it.
    /// </summary>
    private sealed class Scratch { public ID3D11Texture2D Tex = null!; public ID3D11RenderTargetView Rtv = null!; public ID3D11ShaderResourceView Srv = null!; public int W, H; }

    /// <summary>
    /// Common view of a program frame or a scratch target, so drawing code can target either.
    /// </summary>
    private readonly record struct RT(ID3D11Texture2D Tex, ID3D11RenderTargetView Rtv, ID3D11ShaderResourceView Srv, int W, int H)
    {
        public static RT Of(ProgramFrame f) => new(f.Texture, f.Rtv, f.Srv, f.Width, f.Height);
        public static RT Of(Scratch s) => new(s.Tex, s.Rtv, s.Srv, s.W, s.H);
    }

    // Scratch targets are keyed by a fixed tag so per-frame effect/blur passes reuse one pooled
    // texture instead of allocating every frame.
    private readonly Dictionary<string, Scratch> _scratch = new();
    // Chroma-key cubes persist across frames (keyed by chroma key identity) so we never re-upload per frame.
    private readonly Dictionary<string, ID3D11ShaderResourceView> _cubes = new();
    // Transition "from" snapshots, by id.
    private readonly Dictionary<long, Scratch> _snapshots = new();
    private readonly EffectsGpu _effects;
    /// <summary>
    /// Snapshot ids start at 1 and only increase, so a released id is never handed out again.
    /// </summary>
    private long _nextSnapshot = 1;

    public ProgramRenderer(ID3D11Device device, ID3D11DeviceContext ctx, ICompositorTextureResolver resolver, RendererOptions? options = null)
    {
        _device = device; _ctx = ctx; _resolver = resolver; _options = options ?? new RendererOptions();
        _effects = new EffectsGpu(device, ctx);

        string layer = ShaderLibrary.Source("Common", "Blend", "Layer");
        string full = ShaderLibrary.Source("Common", "Fullscreen");
        _vsLayer = device.CreateVertexShader(ShaderLibrary.Compile(layer, "Layer.hlsl", "VSLayer", "vs_5_0"));
        _psLayer = device.CreatePixelShader(ShaderLibrary.Compile(layer, "Layer.hlsl", "PSLayer", "ps_5_0"));
        _vsFull = device.CreateVertexShader(ShaderLibrary.Compile(full, "Fullscreen.hlsl", "VSFull", "vs_5_0"));
        PS(full, "PSCopy", out _psCopy);
        PS(full, "PSBlur", out _psBlur);
        PS(full, "PSSolid", out _psSolid);
        PS(full, "PSEffects", out _psEffects);
        PS(full, "PSTransition", out _psTransition);

        // 96 floats must hold everything LayerConstants.Pack returns, and 16 matches the array
        // length that F always produces.
        _layerCb = CB(96);
        _fullCb = CB(16);

        var premultiplied = new BlendDescription();
        // With premultiplied sources, colour becomes src + dst × (1 − srcAlpha), and alpha
        // accumulates the same way.
        premultiplied.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true, SourceBlend = Blend.One, DestinationBlend = Blend.InverseSourceAlpha, BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One, DestinationBlendAlpha = Blend.InverseSourceAlpha, BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All };
        _blendPremultiplied = device.CreateBlendState(premultiplied);
        var opaque = new BlendDescription();
        opaque.RenderTarget[0] = new RenderTargetBlendDescription
        { BlendEnable = false, RenderTargetWriteMask = ColorWriteEnable.All };
        _blendOpaque = device.CreateBlendState(opaque);

        // No culling, so quads draw whichever way their corners wind.
        _raster = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { DepthClipEnable = false });
        _linear = device.CreateSamplerState(Sampler(Filter.MinMagMipLinear));
        _point = device.CreateSamplerState(Sampler(Filter.MinMagMipPoint));
    }

    private static SamplerDescription Sampler(Filter f) => new(f, TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue);

    /// <summary>Pooled BGRA scratch target for a fixed-purpose tag, recreated when the size changes.</summary>
    private Scratch GetScratch(string tag, int w, int h)
    {
        // Sizes are clamped to at least 1 because Direct3D rejects zero-sized textures.
        w = Math.Max(1, w); h = Math.Max(1, h);
        if (_scratch.TryGetValue(tag, out var s) && s.W == w && s.H == h) return s;
        // When the tag exists but its size differs, the old target is freed before it is replaced.
        // When the tag is absent, TryGetValue leaves s null and nothing is freed.
        if (s != null) DisposeScratch(s);
        s = CreateTarget(w, h);
        _scratch[tag] = s;
        return s;
    }

    private Scratch CreateTarget(int w, int h)
    {
        var tex = _device.CreateTexture2D(new Texture2DDescription { Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource });
        return new Scratch { Tex = tex, Rtv = _device.CreateRenderTargetView(tex), Srv = _device.CreateShaderResourceView(tex), W = w, H = h };
    }

    private static void DisposeScratch(Scratch s)
    {
        s.Srv.Dispose();
        s.Rtv.Dispose();
        s.Tex.Dispose();
    }

    /// <summary>Chroma-key cube, built once per key on the CPU and cached; the cache is cleared
    /// when it grows past eight entries.</summary>
    private ID3D11ShaderResourceView GetCube(VisualEffectsSpec fx)
    {
        string key = fx.ChromaKeyId;
        if (_cubes.TryGetValue(key, out var existing)) return existing;
        int n = _options.ChromaCubeSize;
        unsafe
        {
            fixed (float* p = ChromaKeyCube.Data(n, fx))
            {
                // Each texel is four 32-bit floats (16 bytes), so one row is n × 16 bytes and one
                // depth slice is n × n × 16 bytes.
                var data = new SubresourceData((nint)p, (uint)(n * 16), (uint)(n * n * 16));
                // The local texture reference is released at the end of this block, once the view
                // that samples it has been created.
                using var tex = _device.CreateTexture3D(new Texture3DDescription { Width = (uint)n, Height = (uint)n, Depth = (uint)n,
                    MipLevels = 1, Format = Format.R32G32B32A32_Float, Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource }, new[] { data });
                existing = _device.CreateShaderResourceView(tex);
            }
        }
        // The check runs before inserting, so up to nine cubes can be held. When a new key arrives
        // with nine cached, all nine are disposed and the new cube becomes the only entry.
        if (_cubes.Count > 8)
        {
            foreach (var v in _cubes.Values) v.Dispose();
            _cubes.Clear();
        }
        _cubes[key] = existing;
        return existing;
    }

    private void UpdateCb(ID3D11Buffer cb, float[] data) => _ctx.UpdateSubresource<float>(data, cb);

    private void SetTarget(ID3D11RenderTargetView? rtv, int w, int h)
    {
        // No depth buffer is bound. Viewport, rasterizer and samplers are reset here on every call
        // so each pass starts from the same state.
        _ctx.OMSetRenderTargets(rtv, null);
        _ctx.RSSetViewport(0, 0, w, h, 0, 1);
        _ctx.RSSetState(_raster);
        _ctx.PSSetSamplers(0, new[] { _linear, _point });
    }

    private void Unbind()
    {
        // Clears all five shader-resource slots and the render target, so a texture written by one
        // pass can be bound as input to the next without being bound as input and output at once.
        _ctx.PSSetShaderResources(0, new ID3D11ShaderResourceView[5]);
        _ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
    }

    /// <summary>One fullscreen triangle through <paramref name="ps"/>, writing into <paramref name="dst"/>.</summary>
    private void Fullscreen(ID3D11PixelShader ps, float[] cb, ID3D11RenderTargetView dst, int w, int h, params ID3D11ShaderResourceView[] srvs)
    {
        SetTarget(dst, w, h);
        UpdateCb(_fullCb, cb);
        _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _ctx.VSSetShader(_vsFull);
        _ctx.PSSetShader(ps);
        _ctx.PSSetConstantBuffer(0, _fullCb);
        _ctx.OMSetBlendState(_blendOpaque);
        // Exactly five slots are always set, so inputs left by an earlier pass are cleared.
        // Passing more than five views throws.
        var slots = new ID3D11ShaderResourceView[5];
        for (int i = 0; i < srvs.Length; i++) slots[i] = srvs[i];
        _ctx.PSSetShaderResources(0, slots);
        // Three vertices with no vertex buffer bound. The fullscreen vertex shader makes the
        // covering triangle itself.
        _ctx.Draw(3, 0);
        Unbind();
    }

    private static float[] F(params float[] v)
    {
        // Always 16 floats to fill the fullscreen buffer. Missing values are zero and extra values
        // are dropped.
        var a = new float[16];
        Array.Copy(v, a, Math.Min(v.Length, 16));
        return a;
    }

    private void Copy(ID3D11ShaderResourceView src, ID3D11RenderTargetView dst, int w, int h) =>
        Fullscreen(_psCopy, F(), dst, w, h, src);

    /// <summary>
    /// Separable Gaussian: a horizontal pass into tagA, then a vertical pass into tagB, both at the
    /// output size with sigma in output texels. Callers whose results must be alive together pass
    /// different tags.
    /// </summary>
    private Scratch Blur(ID3D11ShaderResourceView src, int outW, int outH, double sigmaTexels, string tagA, string tagB)
    {
        var a = GetScratch(tagA, outW, outH);
        var b = GetScratch(tagB, outW, outH);
        // Constants are the texel step (1/width horizontally, 1/height vertically) and sigma, so
        // both passes share one shader.
        Fullscreen(_psBlur, F(1f / a.W, 0, (float)sigmaTexels), a.Rtv, a.W, a.H, src);
        Fullscreen(_psBlur, F(0, 1f / b.H, (float)sigmaTexels), b.Rtv, b.W, b.H, a.Srv);
        return b;
    }

    /// <summary>One layer, alpha-over-composited onto <paramref name="target"/>.</summary>
    private void DrawLayer(RenderList list, RenderLayer layer, RT target)
    {
        // A layer is skipped when its opacity times the modifier opacity is zero or less, and also
        // when its source cannot be resolved or it lands outside the canvas.
        if (layer.Opacity * layer.Modifiers.Opacity <= 0) return;
        // Skip source textures that cannot be resolved.
        if (!_resolver.TryResolve(layer.Kind, layer.ContentKey, out var src)) return;
        var fx = layer.Effects is { HasActiveEffects: true } e ? e : null;
        var (fw, fh) = LayerConstants.EffectedSize(src.Width, src.Height, fx);
        var geom = LayerGeometry.Build(list, layer, fw, fh);
        var bounds = LayerConstants.CanvasBounds(geom, list.CanvasWidth, list.CanvasHeight);
        if (bounds is null) return;

        SourceTexture repl = default;
        // A replacement background is used only when green screen is on, is not set to plain
        // transparency, has a key, and that key resolves as an overlay.
        var replacement = fx is { GreenScreenEnabled: true, GreenScreenTransparent: false, GreenScreenReplacementKey: { } rk }
            && _resolver.TryResolve(LayerKind.Overlay, rk, out repl);
        var p = LayerConstants.Pack(list, layer with { Effects = fx }, src.Width, src.Height, replacement, bounds.Value);
        ID3D11ShaderResourceView? backdrop = null, plateSrv = null;
        ID3D11ShaderResourceView sourceSrv = src.View;

        // Blur must not gather transparent texels from the padded frame, so the source is blurred
        // first and a blurred sibling is bound instead of resizing the source itself.
        if (fx is { Blur: > 0 })
        {
            double sigma = fx.BlurRadius(src.Width, src.Height);
            // Large radii are blurred at reduced size. With sigma 25, f = ceil(2.5) = 3, so the
            // blur runs at a third of the source size (at least 16 pixels) with sigma 25 / 3 ≈
            // 8.3. Any sigma of 10 or less keeps f = 1.
            int f = Math.Max(1, sigma > 10 ? (int)Math.Ceiling(sigma / 10) : 1);
            sourceSrv = Blur(src.View, Math.Max(16, src.Width / f), Math.Max(16, src.Height / f), sigma / f, "fxBlurA", "fxBlurB").Srv;
        }

        bool hasPrivacy = layer.PrivacyRects.Count > 0;
        bool hasPlate = layer.Fit != FitMode.Fill && layer.Letterbox == LetterboxStyle.Blurred;
        if (hasPrivacy || hasPlate)
        {
            // Privacy rects and a blurred letterbox plate share one blurred view in slot 3. When
            // both apply, the privacy radius wins.
            double sigma = hasPrivacy ? _options.PrivacyBlurRadius : _options.LetterboxBlurRadius;
            var content = LayerGeometry.FitSize(geom.CropPixelWidth, geom.CropPixelHeight, geom.FrameWidth, geom.FrameHeight, true);
            // Turns the option radius, given in fitted on-canvas pixels, into source pixels. A
            // 1920-pixel crop fitted into 960 pixels gives scale 2, and dividing by the downscale
            // keeps sigma in the smaller texture's texels.
            double sigmaScale = content.Item1 > 0 ? geom.CropPixelWidth / content.Item1 : 1;
            int plateDs = Math.Max(1, _options.BlurDownscale);
            int bw = Math.Max(16, src.Width / plateDs), bh = Math.Max(16, src.Height / plateDs);
            plateSrv = Blur(src.View, bw, bh, sigma * sigmaScale / plateDs, "blurA", "blurB").Srv;
        }

        ID3D11ShaderResourceView? replacementSrv = replacement ? repl.View : null;
        if (replacement && fx!.GreenScreenBlurBackground)
        {
            // The radius is scaled by the replacement width over the layer frame width, so the
            // replacement gets the same on-screen blur at any resolution.
            double replSigma = _options.GreenScreenBackgroundBlurRadius * repl.Width / Math.Max(1, layer.Frame.Width);
            int replDs = Math.Max(1, _options.BlurDownscale);
            replacementSrv = Blur(repl.View, Math.Max(16, repl.Width / replDs), Math.Max(16, repl.Height / replDs), replSigma / replDs, "replA", "replB").Srv;
        }

        // Backdrop snapshot for blend modes BEFORE this layer is written back.
        if (layer.Blend != LayerBlendMode.Normal)
        {
            var bk = GetScratch("backdrop", target.W, target.H);
            // The copy must come before the draw. The layer shader reads the old pixels from this
            // copy and does the blend itself, so opaque blending is used below.
            _ctx.CopyResource(bk.Tex, target.Tex);
            backdrop = bk.Srv;
        }

        SetTarget(target.Rtv, target.W, target.H);
        UpdateCb(_layerCb, p);
        _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        _ctx.VSSetShader(_vsLayer);
        _ctx.VSSetConstantBuffer(0, _layerCb);
        _ctx.PSSetShader(_psLayer);
        _ctx.PSSetConstantBuffer(0, _layerCb);
        _ctx.OMSetBlendState(layer.Blend != LayerBlendMode.Normal ? _blendOpaque : _blendPremultiplied);
        // Slot order the layer shader expects: t0 source (or its blurred sibling), t1 backdrop, t2
        // chroma cube, t3 blurred plate, t4 replacement.
        _ctx.PSSetShaderResources(0, new[] { sourceSrv, backdrop, fx is { GreenScreenEnabled: true } ? GetCube(fx) : null, plateSrv, replacementSrv });
        // Four vertices as a triangle strip form the layer quad.
        _ctx.Draw(4, 0);
        Unbind();
    }

    /// <summary>Every scene/background layer composited onto a canvas.</summary>
    private void RenderScene(RenderList list, RT target)
    {
        // Uses the background fill as an opaque colour, or opaque black when no fill is set.
        var bg = list.BackgroundFill is { } fill ? new Color4((float)fill.Item1, (float)fill.Item2, (float)fill.Item3, 1f) : new Color4(0, 0, 0, 1);
        _ctx.ClearRenderTargetView(target.Rtv, bg);
        foreach (var layer in list.Layers) DrawLayer(list, layer, target);
    }

    public void Render(RenderList list, ProgramFrame frame)
    {
        RenderCore(list, frame);
        // Impact zoom re-samples the whole rendered frame.
        if (list.Impact is { IsIdentity: false } impact) _effects.ApplyImpact(frame, impact);
        // Post-impact layers draw over the finished, zoomed frame.
        if (list.PostImpactLayers.Count > 0)
        {
            var front = RT.Of(frame);
            foreach (var layer in list.PostImpactLayers) DrawLayer(list, layer, front);
        }
    }

    /// <summary>Copies <paramref name="source"/> into <paramref name="destination"/> and draws the
    /// overlay, flash and monitor aids on top.</summary>
    public void Decorate(ProgramFrame source, ProgramFrame destination, FrameDecor decor)
    {
        // The overlay, flash and monitor aids change only the destination, so the source frame
        // stays unchanged.
        _ctx.CopyResource(destination.Texture, source.Texture);
        if (decor.Overlay is { } overlay)
        {
            var target = RT.Of(destination);
            foreach (var layer in overlay.Layers) DrawLayer(overlay, layer, target);
        }
        if (decor.FlashAlpha > 0) _effects.ApplyFlash(destination, decor.FlashAlpha);
        if (decor.Aids is { IsShowing: true } aids) _effects.ApplyMonitorAids(destination, aids, _options.PeakingThreshold);
    }

    /// <summary>Scene, scene effects and transition, without impact zoom.</summary>
    private void RenderCore(RenderList list, ProgramFrame frame)
    {
        var dest = RT.Of(frame);
        var fx = list.SceneEffects is { HasActiveEffects: true } ? list.SceneEffects : null;
        // A transition whose snapshot was already released is dropped and the scene is drawn directly.
        var transition = list.Transition is { } trRequest && _snapshots.ContainsKey(trRequest.FromSnapshotId) ? trRequest : null;
        // Without effects or a usable transition, the scene is drawn straight into the frame with
        // no scratch copy.
        if (fx == null && transition == null) { RenderScene(list, dest); return; }

        var scene = RT.Of(GetScratch("scene", dest.W, dest.H));
        RenderScene(list, scene);

        var src = scene.Srv;
        if (fx != null)
        {
            // Reflections, invert, picture settings, sharpen, vignette and rotation in one pass.
            int flags = (fx.ReflectHorizontal ? 1 : 0) | (fx.ReflectVertical ? 2 : 0) | (fx.Invert ? 4 : 0);
            var fxOut = GetScratch("sceneFx", dest.W, dest.H);
            float[] k = PictureConstants.Pack(fx);
            // Layout of the 16 fullscreen constants: twelve picture values, then flags (bit 1
            // reflects horizontally, bit 2 vertically, bit 4 inverts), vignette, sharpness, and
            // rotation converted from degrees to radians.
            Fullscreen(_psEffects, F(k[0], k[1], k[2], k[3], k[4], k[5], k[6], k[7], k[8], k[9], k[10], k[11],
                flags, (float)fx.Vignette, (float)fx.Sharpness, (float)(fx.Rotation * Math.PI / 180)), fxOut.Rtv, dest.W, dest.H, scene.Srv);
            src = fxOut.Srv;
            if (fx.Blur > 0)
            {
                double sigma = fx.BlurRadius(dest.W, dest.H);
                int f = Math.Max(1, sigma > 10 ? (int)Math.Ceiling(sigma / 10) : 1);
                // The scene blur uses the same downscale rule as layer blur. The reduced result is
                // then copied back to frame size in sceneFxBlur.
                var b = Blur(src, Math.Max(16, dest.W / f), Math.Max(16, dest.H / f), sigma / f, "sceneBlurA", "sceneBlurB");
                var bf = GetScratch("sceneFxBlur", dest.W, dest.H);
                Copy(b.Srv, bf.Rtv, bf.W, bf.H);
                src = bf.Srv;
            }
        }

        if (transition != null)
            ApplyTransition(list, transition, _snapshots[transition.FromSnapshotId], src, dest);
        else
            Copy(src, dest.Rtv, dest.W, dest.H);
    }

    private void ApplyTransition(RenderList list, RenderTransition tr, Scratch from, ID3D11ShaderResourceView to, RT target)
    {
        var fromSrv = from.Srv;
        ID3D11ShaderResourceView toSrv = to;
        double scale = target.W / list.CanvasWidth;
        // The transition blur radius is worked out in canvas pixels and multiplied by scale to
        // match the render target's resolution.
        double sigma = TransitionMath.BlurRadius(tr.Type, tr.Progress, list.CanvasWidth) * scale;
        // A blur at or below half a texel is skipped. Both sides use separate tag pairs so the
        // from and to results exist together for the final pass.
        if (sigma > 0.5)
        {
            fromSrv = Blur(from.Srv, target.W, target.H, sigma, "trFromA", "trFromB").Srv;
            toSrv = Blur(to, target.W, target.H, sigma, "trToA", "trToB").Srv;
        }
        var dip = TransitionMath.ParseDipColor(tr.DipColorHex);
        // Transition constants: type index, progress, canvas width and height, the dip colour's
        // three components, and the canvas-to-target scale. Slot 0 holds the from view and slot 1
        // the to view.
        Fullscreen(_psTransition, F((int)tr.Type, (float)tr.Progress, (float)list.CanvasWidth, (float)list.CanvasHeight,
            (float)dip.Item1, (float)dip.Item2, (float)dip.Item3, (float)scale), target.Rtv, target.W, target.H, fromSrv, toSrv);
    }

    /// <summary>Clones the current program into a held snapshot for a later transition.</summary>
    public long CaptureSnapshot(ProgramFrame frame)
    {
        // Each snapshot is a new target outside the scratch pool, so it survives later frames
        // until ReleaseSnapshot or Dispose frees it.
        var clone = CreateTarget(frame.Width, frame.Height);
        _ctx.CopyResource(clone.Tex, frame.Texture);
        long id = _nextSnapshot++;
        _snapshots[id] = clone;
        return id;
    }

    public void ReleaseSnapshot(long id)
    {
        // Unknown or already released ids are ignored.
        if (_snapshots.Remove(id, out var s)) DisposeScratch(s);
    }

    /// <summary>
    /// A CPU-readable copy target, recreated only when the frame size changes.
    /// </summary>
    private ID3D11Texture2D? _staging;
    private int _stagingW, _stagingH;

    /// <summary>Copies the rendered frame back to CPU memory as tightly packed rows (no row padding),
    /// reusing <paramref name="dest"/> when it fits so the caller can donate a pooled buffer.</summary>
    public byte[] ReadBack(ProgramFrame frame, byte[]? dest = null)
    {
        // A single reusable CPU-visible staging texture, resized with the frame.
        if (_staging is null || _stagingW != frame.Width || _stagingH != frame.Height)
        {
            _staging?.Dispose();
            _staging = _device.CreateTexture2D(new Texture2DDescription { Width = (uint)frame.Width, Height = (uint)frame.Height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read });
            _stagingW = frame.Width;
            _stagingH = frame.Height;
        }
        _ctx.CopyResource(_staging, frame.Texture);
        int rowBytes = frame.Width * 4;
        // The caller's buffer is used when it holds at least width × 4 × height bytes, for example
        // 7680 × 1080 for 1920 × 1080. Bytes beyond that are left as they were.
        var data = dest != null && dest.Length >= rowBytes * frame.Height ? dest : new byte[rowBytes * frame.Height];
        // Mapping for read makes the CPU wait until the copy above has finished.
        var map = _ctx.Map(_staging, 0, MapMode.Read);
        try
        {
            // RowPitch can be larger than width × 4, so each row is copied on its own to drop the
            // padding.
            for (int y = 0; y < frame.Height; y++) Marshal.Copy(map.DataPointer + y * (int)map.RowPitch, data, y * rowBytes, rowBytes);
        }
        finally { _ctx.Unmap(_staging, 0); }
        return data;
    }

    public void Dispose()
    {
        // Frees every pooled target, held snapshot, cached cube and the staging texture, then the
        // effects helper and all shader and state objects made in the constructor.
        foreach (var s in _scratch.Values) DisposeScratch(s);
        foreach (var s in _snapshots.Values) DisposeScratch(s);
        foreach (var c in _cubes.Values) c.Dispose();
        _staging?.Dispose();
        _effects.Dispose();
        _vsLayer.Dispose(); _vsFull.Dispose();
        _psLayer.Dispose(); _psCopy.Dispose(); _psBlur.Dispose(); _psSolid.Dispose(); _psEffects.Dispose(); _psTransition.Dispose();
        _layerCb.Dispose(); _fullCb.Dispose();
        _blendPremultiplied.Dispose(); _blendOpaque.Dispose(); _raster.Dispose(); _linear.Dispose(); _point.Dispose();
    }

    /// <summary>
    /// Writes the shader to the out field and also returns it. Every shader goes through
    /// Fullscreen.hlsl at pixel shader model 5.0.
    /// </summary>
    private ID3D11PixelShader PS(string src, string entry, out ID3D11PixelShader ps)
    {
        ps = _device.CreatePixelShader(ShaderLibrary.Compile(src, "Fullscreen.hlsl", entry, "ps_5_0"));
        return ps;
    }

    private ID3D11Buffer CB(int floats)
    {
        // Default usage matches UpdateCb, which rewrites the whole buffer with UpdateSubresource
        // rather than mapping it.
        var b = _device.CreateBuffer(new BufferDescription((uint)(floats * 4), BindFlags.ConstantBuffer, ResourceUsage.Default));
        return b;
    }
}
