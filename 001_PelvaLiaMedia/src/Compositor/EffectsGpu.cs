/*
 * Runs per-source effect chains and whole-frame overlays as fullscreen Direct3D 11 draws. Shader
 * bytecode is cached statically, while shader objects, render textures and colour cubes are cached
 * per instance. Process walks a plan's ops through Apply, which hands some ops to ApplyVisualFx,
 * ApplyCreator and ApplyLeaks. Each pass reads the current chain view and writes the next chain
 * texture through Next, Step, Pass and Draw. Intermediate textures come from Get by tag and are
 * shared by every key and op, so a view from a tag is only good until that tag is used again.
 * ApplyImpact, ApplyFlash and ApplyMonitorAids copy a program frame and draw back onto it.
 */
using System.Collections.Concurrent;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using TD = Vortice.Direct3D11.Texture2DDescription;
using BufferDescription = Vortice.Direct3D11.BufferDescription;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// Runs a <see cref="SourceEffectPlan"/> chain on the GPU. Every step reads the previous step's output and
/// writes the other of two ping-pong textures, with no readbacks.
/// Kept alive across frames: the ping-pong textures, shader objects and GPU-built cubes.
/// </summary>
public sealed partial class EffectsGpu : IDisposable
{
    /// <summary>
    /// Compiled bytecode keyed by shader entry name and shared by every instance. Entries are only
    /// added while CompileGate is held, so each entry is compiled at most once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Bytecode = new();
    /// <summary>
    /// Serialises the lazy load of _source and every compile.
    /// </summary>
    private static readonly object CompileGate = new();
    /// <summary>
    /// Combined shader source, read on the first compile and reused for every later entry.
    /// </summary>
    private static string? _source;

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _ctx;
    private readonly ID3D11VertexShader _vs;
    private readonly Dictionary<string, ID3D11PixelShader> _ps = new();
    private readonly ID3D11Buffer _cbF, _cbG, _cbH;
    private readonly ID3D11BlendState _opaque;
    private readonly ID3D11RasterizerState _raster;
    private readonly ID3D11SamplerState _linear, _point;
    private readonly Dictionary<string, Scratch> _scratch = new();   // intermediate passes, reused per size
    private readonly Dictionary<string, Scratch> _outputs = new();   // persistent GPU effect outputs
    /// <summary>
    /// 3D LUT views keyed by CubeRef.Key, bounded by MaxCubes; see CubeView for the eviction rule.
    /// </summary>
    private readonly Dictionary<string, ID3D11ShaderResourceView> _cubes = new();
    /// <summary>
    /// Held copies of a frozen impact frame, keyed by frame width; the height is checked when the
    /// copy is used.
    /// </summary>
    private readonly Dictionary<int, Scratch> _frozen = new();
    /// <summary>
    /// Toggled on every Next call, so consecutive chain steps alternate between chain0 and chain1
    /// whichever key or op asks.
    /// </summary>
    private int _flip;

    /// <summary>
    /// Returns bytecode for an entry, compiling it on first request: "VSFull" builds as a vs_5_0
    /// vertex shader and every other entry as ps_5_0, all from the same combined source.
    /// </summary>
    private static byte[] CompiledPixelShader(string entry)
    {
        // Lock-free fast path. A miss falls through to the lock, where GetOrAdd checks again so
        // two racing threads do not compile the same entry twice.
        if (Bytecode.TryGetValue(entry, out var cached)) return cached;
        lock (CompileGate)
        {
            _source ??= ShaderLibrary.Source("Common", "Fullscreen", "Effects");
            return Bytecode.GetOrAdd(entry, e =>
                ShaderLibrary.Compile(_source, "Effects.hlsl", e, e == "VSFull" ? "vs_5_0" : "ps_5_0"));
        }
    }

    /// <summary>
    /// Once this many cubes are cached, the next miss disposes all of them before storing the new
    /// one.
    /// </summary>
    public int MaxCubes { get; init; } = 16;        // LUTs kept resident
    /// <summary>
    /// Per-axis size of the chroma key cube; 33 gives 33³ = 35,937 float4 texels, about 575 KB.
    /// </summary>
    public int ChromaCubeSize { get; init; } = 33;  // chroma key cube resolution
    /// <summary>Blur sigma, in workspace pixels, for a green screen's replacement art.</summary>
    public double GreenScreenBackgroundBlurRadius { get; init; } = 24;

    /// <summary>
    /// One texture that can be drawn into and sampled, with its two views and the size it was made
    /// at, so Get can tell whether it can be reused.
    /// </summary>
    private sealed class Scratch
    {
        public ID3D11Texture2D Tex = null!;
        public ID3D11RenderTargetView Rtv = null!;
        public ID3D11ShaderResourceView Srv = null!;
        public int W, H;
    }

    /// <summary>
    /// Returns the scratch stored under tag when its size matches and replaces it otherwise. Tags
    /// are the only ownership rule, so two results that must stay alive at once need different
    /// tags.
    /// </summary>
    private Scratch Get(string tag, int w, int h)
    {
        // D3D11 rejects zero-sized textures, so a degenerate size becomes 1.
        w = Math.Max(1, w); h = Math.Max(1, h);
        if (_scratch.TryGetValue(tag, out var s) && s.W == w && s.H == h) return s;
        // The old texture and both its views are disposed here, so any view a caller still holds
        // from this tag can no longer be used.
        if (s != null) Free(s);
        return _scratch[tag] = Create(w, h);
    }

    /// <summary>
    /// Makes a single-mip B8G8R8A8_UNorm texture that no dictionary tracks; the caller owns it and
    /// must pass it to Free.
    /// </summary>
    private Scratch Create(int w, int h)
    {
        var tex = _device.CreateTexture2D(new TD
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
        });
        return new Scratch
        {
            Tex = tex, Rtv = _device.CreateRenderTargetView(tex), Srv = _device.CreateShaderResourceView(tex), W = w, H = h,
        };
    }

    /// <summary>
    /// Releases both views before the texture they were made from.
    /// </summary>
    private static void Free(Scratch s) { s.Srv.Dispose(); s.Rtv.Dispose(); s.Tex.Dispose(); }

    /// <summary>
    /// Pixel shader objects belong to the device, so they are cached per instance on top of the
    /// static bytecode cache.
    /// </summary>
    private ID3D11PixelShader Ps(string entry) => _ps.TryGetValue(entry, out var ps)
        ? ps
        : _ps[entry] = _device.CreatePixelShader(CompiledPixelShader(entry), null);

    /// <summary>Builds a cube's LUT as a 3D texture. The cache is cleared wholesale past MaxCubes, which
    /// keeps the logic obvious and LUTs are cheap to rebuild on demand.</summary>
    private unsafe ID3D11ShaderResourceView? CubeView(CubeRef cube)
    {
        // On a hit the builder is not called again until the whole cache is evicted.
        if (_cubes.TryGetValue(cube.Key, out var view)) return view;
        var built = cube.Build();
        // A failed or invalid build yields null, which both CubeOp and the chroma key treat as "no
        // cube".
        if (built == null || !built.IsValid) return null;
        int n = built.Size;
        ID3D11Texture3D tex;
        fixed (float* p = built.Data)
        {
            // Row pitch is n texels × 4 floats × 4 bytes, and slice pitch is n rows of that; n =
            // 33 gives 528 and 17,424 bytes. The fixed block pins the array only while the
            // immutable texture takes its copy.
            var data = new SubresourceData((IntPtr)p, (uint)(n * 16), (uint)(n * n * 16));
            tex = _device.CreateTexture3D(new Texture3DDescription
            {
                Width = (uint)n, Height = (uint)n, Depth = (uint)n, MipLevels = 1,
                Format = Format.R32G32B32A32_Float, Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource,
            }, new[] { data });
        }
        view = _device.CreateShaderResourceView(tex);
        // Only the view is cached. It keeps its own reference to the texture, so the local texture
        // interface can be released here.
        tex.Dispose();
        // Wholesale eviction: with MaxCubes 16, a 17th distinct key disposes all 16 views and
        // leaves only the new view in the cache.
        if (_cubes.Count >= MaxCubes)
        {
            foreach (var v in _cubes.Values) v.Dispose();
            _cubes.Clear();
        }
        return _cubes[cube.Key] = view;
    }

    /// <summary>Padded to 16 floats: line runs send arrays shorter than the cbuffer otherwise.</summary>
    private static float[] F(params float[] v) { var f = new float[16]; Array.Copy(v, f, Math.Min(v.Length, 16)); return f; }
    /// <summary>Pads an 11-float (or 44-float) payload to the cbuffer's 16 (or 64).</summary>
    private static float[] Pad(float[] v, int n) { var f = new float[n]; Array.Copy(v, f, Math.Min(v.Length, n)); return f; }

    /// <summary>Fullscreen pass into <paramref name="dst"/> with the named pixel shader.</summary>
    private void Pass(string ps, float[] f, Scratch dst, params ID3D11ShaderResourceView[] srvs)
    {
        // Only cbF is uploaded, so cbG and cbH keep whatever an earlier Draw left in them.
        Draw(ps, f, null, null, dst.Rtv, dst.W, dst.H, srvs);
    }

    /// <summary>
    /// Binds everything a fullscreen draw needs, because earlier draws may have left other state.
    /// That covers the target with a matching viewport, samplers s0 linear and s1 point, constant
    /// buffers b0 to b2, and up to five textures on t0 to t4 in srvs order, where a null entry
    /// leaves a slot empty.
    /// </summary>
    private void Draw(string ps, float[] f, float[]? g, float[]? h, ID3D11RenderTargetView dst, int w, int hgt, params ID3D11ShaderResourceView?[] srvs)
    {
        _ctx.OMSetRenderTargets(dst);
        _ctx.RSSetViewport(0, 0, w, hgt);
        _ctx.RSSetState(_raster);
        _ctx.PSSetSamplers(0, new[] { _linear, _point });
        // Always (re)upload cbF: the buffer is shared across effects, so skipping the upload when the
        // new params happen to match the previous call's would silently reuse that call's values.
        _ctx.UpdateSubresource(Pad(f, 16), _cbF);
        // cbG and cbH are only rewritten when supplied. A null leaves the previous contents bound,
        // so a shader that reads them must get fresh values from its caller.
        if (g != null) _ctx.UpdateSubresource(Pad(g, 16), _cbG);
        if (h != null) _ctx.UpdateSubresource(Pad(h, 64), _cbH);
        // Three vertices with no vertex buffer or input layout: the shared vertex shader builds
        // the covering triangle from the vertex index.
        _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _ctx.VSSetShader(_vs);
        _ctx.PSSetShader(Ps(ps));
        _ctx.PSSetConstantBuffer(0, _cbF);
        _ctx.PSSetConstantBuffer(1, _cbG);
        _ctx.PSSetConstantBuffer(2, _cbH);
        _ctx.OMSetBlendState(_opaque);
        var bound = new ID3D11ShaderResourceView?[5];
        // Views past the fifth are ignored.
        for (int i = 0; i < srvs.Length && i < 5; i++) bound[i] = srvs[i];
        _ctx.PSSetShaderResources(0, bound);
        _ctx.Draw(3, 0);
        // Unbinding the inputs and the target afterwards lets the next pass sample the texture
        // just written, or draw into a texture just read, without the runtime's hazard unbinding.
        _ctx.PSSetShaderResources(0, new ID3D11ShaderResourceView?[5]);
        _ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
    }

    /// <summary>Separable gaussian; past sigma 10 it runs at reduced resolution with sigma held at 10.</summary>
    private Scratch Blur(ID3D11ShaderResourceView src, int w, int h, double sigma, string tag)
    {
        // Above sigma 10 the blur runs at a 10/sigma scale with sigma fixed at 10. For example,
        // sigma 40 on 1920×1080 gives k = 0.25, a 480×270 texture pair and sigma 10 there, which
        // is the same 40-pixel spread at full size. Neither side drops below 16.
        double k = sigma > 10 ? 10 / sigma : 1;
        int hw = Math.Max(16, (int)Math.Round(w * k)), hh = Math.Max(16, (int)Math.Round(h * k));
        // At full scale sigma is floored at 0.01, so a zero or negative request still gives the
        // shader a positive width.
        double s = k < 1 ? 10 : Math.Max(sigma, 0.01);
        var a = Get(tag + "A", hw, hh);
        var b = Get(tag + "B", hw, hh);
        // Horizontal pass: the first constant is one texel step in x at the reduced width. The
        // second pass then reads A with a one-texel step in y.
        Pass("PSBlur", F(1f / a.W, 0, (float)s), a, src);
        Pass("PSBlur", F(0, 1f / b.H, (float)s), b, a.Srv);
        // The result lives under tag + "B", and it is smaller than w×h whenever sigma is above 10.
        return b;
    }

    /// <summary>
    /// Resizes with a copy pass into a tag-owned target, with each side floored at 8 pixels; a
    /// scale of 0.5 on 1920×1080 gives 960×540.
    /// </summary>
    private Scratch Down(ID3D11ShaderResourceView src, int w, int h, double scale, string tag)
    {
        var d = Get(tag, Math.Max(8, (int)Math.Round(w * scale)), Math.Max(8, (int)Math.Round(h * scale)));
        Pass("PSCopy", F(), d, src);
        return d;
    }

    /// <summary>
    /// State for one Process run. W and H are the working size, which a quarter-turn in
    /// ApplyVisualFx swaps, and Prev is this key's last output when its size matched.
    /// </summary>
    private sealed class Run
    {
        public required string Key;
        public required int W, H;
        public required ID3D11ShaderResourceView Source;   // pristine: bokeh, tilt, etc. sample this
        public ID3D11ShaderResourceView Cur = null!;       // current chain position
        public ID3D11ShaderResourceView? Matte;
        public ID3D11ShaderResourceView? Prev;
        public double Time;
    }

    /// <summary>
    /// The returned texture is always the one the previous Next call did not return. A pass that
    /// reads the last chain result therefore never writes into it.
    /// </summary>
    private Scratch Next(Run r)
    {
        _flip ^= 1;
        return Get(_flip == 0 ? "chain0" : "chain1", r.W, r.H);
    }

    /// <summary>Runs a gate's plan over <paramref name="src"/>. The result is owned here and reused — the
    /// caller must consume it (cut, mix, or retain) before the next frame.</summary>
    public SourceTexture Process(string key, SourceEffectPlan plan, SourceTexture src, ID3D11ShaderResourceView? matte, PictureLookup? pictures, double time)
    {
        // The key's previous output serves both as the shutter-blend history and as the held
        // result.
        _outputs.TryGetValue(key, out var prev);
        var (ow, oh) = plan.OutputSize(src.Width, src.Height);
        // A hold returns last frame's texture unchanged, but only while its size matches what the
        // plan would produce; otherwise the chain runs as usual.
        if (plan.HoldPrevious && prev != null && prev.W == ow && prev.H == oh)
            return new SourceTexture(prev.Srv, prev.W, prev.H);

        // Prev is only offered at a matching size, so ShutterBlendOp never mixes textures of
        // different sizes.
        var r = new Run
        {
            Key = key, W = src.Width, H = src.Height, Source = src.View, Matte = matte, Time = time,
            Prev = prev != null && prev.W == ow && prev.H == oh ? prev.Srv : null,
        };
        r.Cur = src.View;
        // Ops run strictly in plan order; each one reads r.Cur and leaves its result there.
        foreach (var op in plan.Ops) Apply(op, r, pictures);

        // Chain textures are shared by every key, so the result is copied into this key's own
        // texture. That texture is remade when the final working size differs, for example after a
        // 90° turn has swapped W and H.
        if (prev == null || prev.W != r.W || prev.H != r.H)
        {
            if (prev != null) Free(prev);
            prev = _outputs[key] = Create(r.W, r.H);
        }
        // This copy comes after the ops, so a ShutterBlendOp above has already read last frame's
        // contents from this same texture.
        Pass("PSCopy", F(), prev, r.Cur);
        return new SourceTexture(prev.Srv, prev.W, prev.H);
    }

    /// <summary>Drops persistent outputs for lanes that no longer exist.</summary>
    public void Retain(IReadOnlySet<string> keys)
    {
        // ToList takes a snapshot of the keys to drop, so the dictionary can be changed inside the
        // loop.
        foreach (var k in _outputs.Keys.Where(k => !keys.Contains(k)).ToList())
        {
            Free(_outputs[k]);
            _outputs.Remove(k);
        }
    }

    /// <summary>
    /// Narrows doubles to the floats the constant buffers hold.
    /// </summary>
    private static float C(double v) => (float)v;

    /// <summary>
    /// The chain step most ops use: r.Cur goes to t0, the extra views to t1 onward, and the chain
    /// texture just written becomes the new r.Cur.
    /// </summary>
    private void Step(Run r, string ps, float[] f, params ID3D11ShaderResourceView[] extra)
    {
        var dst = Next(r);
        var srvs = new ID3D11ShaderResourceView[extra.Length + 1];
        srvs[0] = r.Cur;
        for (int i = 0; i < extra.Length; i++) srvs[i + 1] = extra[i];
        Pass(ps, f, dst, srvs);
        r.Cur = dst.Srv;
    }

    /// <summary>Blurs and resizes the matte for a selective effect; null when the op has no matte.</summary>
    private ID3D11ShaderResourceView? FeatheredMask(Run r, double featherPx)
    {
        var m = r.Matte;
        if (m == null) return null;
        // With a positive feather, the matte is blurred under the "mask" tag, so the view is good
        // only until the next feathered mask. A zero or negative feather returns the run's matte
        // as it is.
        if (featherPx > 0)
        {
            var b = Blur(m, r.W, r.H, featherPx, "mask");
            return b.Srv;
        }
        return m;
    }

    /// <summary>
    /// Each case reads r.Cur and replaces it when it does anything. A case whose guard or inputs
    /// fail leaves r.Cur untouched, so that op does nothing.
    /// </summary>
    private void Apply(EffectOp op, Run r, PictureLookup? pictures)
    {
        switch (op)
        {
            // The guard calls FeatheredMask only after the type matches; when the run has no matte
            // this case is skipped.
            case DollyOp d when FeatheredMask(r, 1.5) is { } mask:
            {
                // Scale toward the anchor point, masked — CropZoom's crop, drawn through the matte.
                double s = 1 / Math.Max(d.Scale, 0.01);
                var zoomed = Get("fx0", r.W, r.H);
                // A crop rect with origin anchor × (1 − s) and size s keeps the anchor in place.
                // Scale 2 at anchor 0.5 gives s = 0.5 and the rect 0.25 to 0.75, which is the
                // centre half enlarged. Scale is floored at 0.01, so s is at most 100.
                Pass("PSCropZoom", F(C(d.AnchorX * (1 - s)), C(d.AnchorY * (1 - s)), C(s), C(s)), zoomed, r.Cur);
                var dst = Next(r);
                // PSMaskBlend takes the original on t0, the replacement on t1 and the mask on t2;
                // the depth of field and creator compose use the same layout.
                Draw("PSMaskBlend", F(), null, null, dst.Rtv, dst.W, dst.H, r.Cur, zoomed.Srv, mask);
                r.Cur = dst.Srv;
                break;
            }

            // Same guard as the dolly case: without a matte there is no depth of field.
            case DofOp dof when FeatheredMask(r, dof.FeatherPixels) is { } mask:
            {
                var src = r.Cur;
                // With a bloom gain, highlights above 0.8 are added back at that gain before the
                // blur. fx0 and fx1 are free to reuse because the blend below reads only r.Cur,
                // bok and mask.
                if (dof.BloomGain > 0)
                {
                    // Bias the bokeh source toward blown-out speculars before blurring.
                    var hThreshold = Get("fx0", r.W, r.H);
                    Pass("PSHighlights", F(0.8f, 1f, 1f, 1f), hThreshold, r.Cur);
                    var gained = Get("fx1", r.W, r.H);
                    Pass("PSAddGain", F(C(dof.BloomGain), C(dof.BloomGain), C(dof.BloomGain)), gained, r.Cur, hThreshold.Srv);
                    src = gained.Srv;
                }
                // Bokeh runs at half size on the "half" and "bokeh" tags, which the creator bokeh
                // background also uses.
                var half = Down(src, r.W, r.H, 0.5, "half");
                var bok = Get("bokeh", half.W, half.H);
                Pass("PSBokeh", F(C(dof.BokehRadius), 0.35f, 0.1f, 0.6f, dof.Oval ? 0.6f : 1f), bok, half.Srv);
                var dst = Next(r);
                Draw("PSMaskBlend", F(), null, null, dst.Rtv, dst.W, dst.H, r.Cur, bok.Srv, mask);
                r.Cur = dst.Srv;
                break;
            }
            case CreatorOp c:
                ApplyCreator(c, r, pictures);
                break;
            case VisualFxOp v:
                ApplyVisualFx(v, r, pictures);
                break;

            case CropOp crop:
                Step(r, "PSCropZoom", F(C(crop.Rect.X), C(crop.Rect.Y), C(crop.Rect.Width), C(crop.Rect.Height)));
                break;

            case ZoomBlurOp zb:
                Step(r, "PSZoomBlur", F(C(zb.CenterX), C(zb.CenterY), C(zb.Amount)));
                break;

            case CubeOp cu:
                // A cube that fails to build makes this op do nothing.
                if (CubeView(cu.Cube) is { } view)
                {
                    var dst = Next(r);
                    // The cube is bound on t4, so t1 to t3 are passed as explicit nulls.
                    Draw("PSColorCube", F(32f), null, null, dst.Rtv, dst.W, dst.H, r.Cur, null, null, null, view);
                    r.Cur = dst.Srv;
                }
                break;

            case HalationOp ha:
            {
                var tint = CinematicParams.HalationTint(ha.Amount, ha.Mix);
                var thresh = Get("fx0", r.W, r.H);
                // Highlights above the threshold are taken with the halation tint applied,
                // blurred, and then added onto the current picture.
                Pass("PSHighlights", F(C(ha.Threshold), C(tint.X), C(tint.Y), C(tint.Z)), thresh, r.Cur);
                var blurred = Blur(thresh.Srv, r.W, r.H, CinematicParams.HalationRadius(ha.Radius, r.H), "hal");
                Step(r, "PSAddGain", F(1f, 1f, 1f), blurred.Srv);
                break;
            }

            case StreakOp sk:
            {
                var tint = sk.Amber ? CinematicParams.StreakAmber : CinematicParams.StreakBlue;
                double sg = CinematicParams.StreakGain(sk.Amount);
                var thresh = Get("fx0", r.W, r.H);
                // Highlights are tinted and scaled by the streak gain before being halved and
                // smeared.
                Pass("PSHighlights", F(C(sk.Threshold), C(tint.X * sg), C(tint.Y * sg), C(tint.Z * sg)), thresh, r.Cur);
                var smallSrc = Down(thresh.Srv, r.W, r.H, 0.5, "streakHalf");
                var streak = Get("streak", smallSrc.W, smallSrc.H);
                // The smear runs along x only, one texel step in x and none in y, with a length
                // computed against the half-size width.
                Pass("PSDirBlur", F(1f / smallSrc.W, 0f, C(CinematicParams.StreakLength(sk.Amount, smallSrc.W))), streak, smallSrc.Srv);
                Step(r, "PSAddGain", F(1f, 1f, 1f), streak.Srv);
                break;
            }

            case LeakOp lk:
                ApplyLeaks(lk, r);
                break;

            case LensOp lo:
            {
                // The lens pass is skipped entirely when distortion and fringe are both zero.
                if (lo.Distortion != 0 || lo.Fringe != 0)
                    Step(r, "PSLens", F(C(CinematicParams.LensBumpScale(lo.Distortion)), C(CinematicParams.LensFringe(lo.Fringe))));
                if (lo.EdgeSoftness > 0)
                {
                    // Edge softness blends in a blurred copy of the picture, and the blur reads
                    // r.Cur, so it must come after the lens step.
                    var soft = Blur(r.Cur, r.W, r.H, CinematicParams.LensEdgeSigma(lo.EdgeSoftness, r.H), "lens");
                    Step(r, "PSEdgeBlend", F(0.45f, 1f, 1f), soft.Srv);
                }
                break;
            }
            case TiltShiftOp tilt:
            {
                // Outside the focus band the picture goes through a masked blur, then optionally gets
                // extra saturation and contrast.
                var band = Get("band", r.W, r.H);
                // The band mask is generated with no input texture.
                Pass("PSBandMask", F(C(tilt.Focus), C(tilt.Band), 0.25f), band);

                double radius = CinematicParams.TiltRadius(tilt.Blur, r.H);
                // The null! leaves t1 empty, so the band mask lands on t2 beside the picture on
                // t0.
                Step(r, "PSMaskedVariableBlur", F(C(radius)), null!, band.Srv);
                if (tilt.Pop > 0)
                    Step(r, "PSGrade", F(
                        C(CinematicParams.TiltPopSaturation(tilt.Pop)), C(CinematicParams.TiltPopContrast(tilt.Pop)),
                        0f, 0f,   1f, 1f, 1f,   0f,   1f, 1f, 1f));
                break;
            }

            case VignetteOp v:
            {
                var (innerR, outerR, lift) = CinematicParams.Vignette(v.Amount, v.Size, v.Softness, 1);
                Step(r, "PSVignette", F(C(innerR), C(outerR), C(lift)));
                break;
            }

            case GrainOp g:
            {
                // The grain offset comes from the frame index and is passed along with the amount,
                // bias, scale and mono flag.
                var (dx, dy) = CinematicParams.GrainOffset(g.FrameIndex);
                Step(r, "PSGrain", F(
                    C(CinematicParams.GrainK(g.Amount)), C(CinematicParams.GrainBias(g.Amount)), C(CinematicParams.GrainScale(g.Size, r.H)),
                    g.Mono ? 1f : 0f, C(dx), C(dy)));
                break;
            }

            case AspectOp a:
                Step(r, "PSAspect", F(C(a.Visible.X), C(a.Visible.Y), C(a.Visible.Width), C(a.Visible.Height)));
                break;

            case ShutterSharpenOp sh:
                // The strength is 1.6 × Amount, and the second constant is fixed at 1.5.
                Step(r, "PSSharpenLuminance", F(C(1.6 * sh.Amount), C(1.5)));
                break;

            case ShutterBlendOp sb:
                var previous = r.Prev;
                // Blending needs last frame's output at the same size. On the first frame, or
                // after a size change, Prev is null and the op does nothing; otherwise PSMix gets
                // last frame on t0 and the current picture on t1.
                if (previous is not null)
                {
                    var mixed = Next(r);
                    Pass("PSMix", F(C(sb.Weight)), mixed, previous, r.Cur);
                    r.Cur = mixed.Srv;
                }
                break;
        }
    }

    /// <summary>
    /// Applies a packed picture spec in one PSVisualFx pass, with an optional blur afterward.
    /// </summary>
    private void ApplyVisualFx(VisualFxOp v, Run r, PictureLookup? pictures)
    {
        var spec = v.Spec;
        // Transform bits are 1 horizontal reflect, 2 vertical reflect, 4 invert, 8 chroma cube
        // bound and 16 replacement bound; the shader receives them as a float in slot 12.
        int transform = 0; bool swap = false;
        // Only a transform at 90 or 270 degrees swaps the size; the reflect and invert bits are
        // set whether or not HasTransform is true.
        if (spec.HasTransform)
            swap = spec.Rotation is 90 or 270;
        if (spec.ReflectHorizontal) transform |= 1;
        if (spec.ReflectVertical) transform |= 2;
        if (spec.Invert) transform |= 4;
        // The swap happens before Next, so the destination, every later op and the persistent
        // output all take the rotated size.
        if (swap) { (r.W, r.H) = (r.H, r.W); }   // a quarter turn swaps the workspace's width and height

        ID3D11ShaderResourceView? chroma = null, replacement = null;
        if (spec.GreenScreenEnabled)
        {
            // The cube is cached under the chroma key id, so its builder runs only when that id is
            // missing. Changing other spec fields under the same id keeps using the cached cube.
            var key = "chroma|" + spec.ChromaKeyId;
            chroma = CubeView(new CubeRef(key, () => new ColorCube(ChromaCubeSize, ChromaKeyCube.Data(ChromaCubeSize, spec))));
            if (chroma is not null)
            {
                // Bit 8 is set only when the cube exists, and bit 16 below only when a replacement
                // picture was also found.
                transform |= 8;
                if (!string.IsNullOrEmpty(v.ReplacementPath) && pictures?.Invoke(v.ReplacementPath) is { } rep)
                {
                    replacement = rep.View;
                    if (spec.GreenScreenBlurBackground)
                    {
                        // Blur the replacement, its radius scaled to the replacement's width.
                        double rr = GreenScreenBackgroundBlurRadius * rep.Width / Math.Max(1, r.W);
                        // For example, radius 24 with a 3840-wide replacement over a 1920-wide
                        // workspace gives 48, which Blur runs at a 10/48 scale.
                        var blurred = Blur(rep.View, rep.Width, rep.Height, rr, "replFx");
                        replacement = blurred.Srv;
                    }
                    transform |= 16;
                }
            }
        }

        // Pack's first twelve floats fill slots 0 to 11. With transform, vignette, sharpness and
        // rotation in radians added, the payload is exactly 16 floats.
        var pal = PictureConstants.Pack(spec);
        var dst = Next(r);
        Draw("PSVisualFx", F(pal[0], pal[1], pal[2], pal[3], pal[4], pal[5], pal[6], pal[7], pal[8], pal[9], pal[10], pal[11],
            transform, C(spec.Vignette), C(spec.Sharpness), C(spec.Rotation * Math.PI / 180)),
            null, null, dst.Rtv, dst.W, dst.H, r.Cur, replacement, null, null, chroma);
        r.Cur = dst.Srv;
        // A blur afterward leaves r.Cur on the "vfxBlur" scratch, which is smaller than the run
        // when the radius is above 10.
        if (spec.Blur > 0)
            r.Cur = Blur(r.Cur, r.W, r.H, spec.BlurRadius(r.W, r.H), "vfxBlur").Srv;
    }

    /// <summary>
    /// Packs up to five light-leak blobs into the 64-float cbH for a single PSLeaks pass.
    /// </summary>
    private void ApplyLeaks(LeakOp l, Run r)
    {
        var blobs = new float[64];
        // Blobs past the fifth are dropped.
        int n = Math.Min(5, l.Blobs.Count);
        // Header float4: blob count, level, flare flag and the width-to-height ratio.
        blobs[0] = n;
        blobs[1] = C(l.Level);
        blobs[2] = l.Flare ? 1f : 0f;
        blobs[3] = C((double)r.W / r.H);
        for (int i = 0; i < n; i++)
        {
            var b = l.Blobs[i];
            // Each blob takes two float4 registers after the header: blob 0 at floats 4 to 11 and
            // blob 4 at 36 to 43, so 44 floats are used. The eighth float of each blob stays 0.
            int o = (1 + 2 * i) * 4;
            blobs[o] = C(b.X); blobs[o + 1] = C(b.Y); blobs[o + 2] = C(b.Radius); blobs[o + 3] = C(b.Strength);
            blobs[o + 4] = C(b.Red); blobs[o + 5] = C(b.Green); blobs[o + 6] = C(b.Blue);
        }

        var dst = Next(r);
        // f is empty, so cbF goes up as zeros and the blobs travel only in cbH.
        Draw("PSLeaks", F(), null, blobs, dst.Rtv, dst.W, dst.H, r.Cur);
        r.Cur = dst.Srv;
    }

    /// <summary>Packs RGB into a float4 with a trailing pad float.</summary>
    private static float[] Rgb(Vec3 c, float w = 0)
        => new[] { (float)c.X, (float)c.Y, (float)c.Z, w };

    /// <summary>
    /// Background looks build one shared background (the room), which is composited under the subject
    /// through the matte; edge looks follow, and picture-wide looks apply afterward.
    /// </summary>
    private void ApplyCreator(CreatorOp c, Run r, PictureLookup? pictures)
    {
        // Without a matte, all background work is skipped and only the whole-picture looks run.
        var spec = c.Spec;
        int w = r.W, h = r.H;
        // NeedsMatte decides whether a matte is used at all; its feather comes from EdgeSoftness
        // and the height.
        ID3D11ShaderResourceView? matte = spec.NeedsMatte
            ? FeatheredMask(r, CreatorParams.EdgeFeatherPixels(spec.EdgeSoftness, h))
            : null;

        if (matte is not null)
        {
            // --- CROP pass: soft-focus (picture-level input prep — not a background look) ---
            var rb = r.Cur;
            // rb is the subject layer for the final blend and starts as the current picture; soft
            // focus mixes a blurred copy into it by the look's amount.
            if (spec.IsOn(CreatorLook.SoftFocus))
            {
                var blurred = Blur(r.Cur, w, h, CreatorParams.SoftFocusSigma(h), "soft");
                var sf = Get("cp0", w, h);
                Pass("PSMix", F(C(CreatorParams.SoftFocusMix(spec.Amount(CreatorLook.SoftFocus)))), sf, r.Cur, blurred.Srv);
                rb = sf.Srv;
            }
            // --- CROP pass: background replacement ---
            var room = r.Cur;
            // room starts as the current picture, and each mode replaces it; a mode whose inputs
            // are missing leaves it as it is.
            switch (spec.Background)
            {
                case CreatorBackgroundMode.Bokeh:
                {
                    if (!c.YieldBokehToDof)   // DOF already ran this frame when something upstream needed it
                    {
                        var half = Down(r.Cur, w, h, 0.5, "half");
                        var bok = Get("bokeh", half.W, half.H);
                        // The radius is halved along with the half-size source it blurs.
                        Pass("PSBokeh", F(C(CreatorParams.BokehRadius(spec.BokehStrength, h) * 0.5), 0f, 0.1f, 1f), bok, half.Srv);
                        room = bok.Srv;
                    }
                    break;
                }
                case CreatorBackgroundMode.ColorPop:
                {
                    // "room0" is shared by the four modes that use it, since only one mode runs
                    // per call.
                    var flat = Get("room0", w, h);
                    Pass("PSGrade", F(C(spec.ColorPopSaturation), 1f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f), flat, r.Cur);
                    room = flat.Srv;
                    break;
                }
                case CreatorBackgroundMode.Color:
                {
                    var solid = Get("room0", w, h);
                    var col = EffectColor.Parse(spec.BackgroundColorHex);
                    // Both gradient ends get the same colour, which gives a flat fill; slot 8
                    // stays 0 here, while the colour spin below fills it with its angle.
                    Pass("PSGradient", F(C(col.X), C(col.Y), C(col.Z), 0, C(col.X), C(col.Y), C(col.Z), 0, 0, 0), solid, r.Cur);
                    room = solid.Srv;
                    break;
                }
                case CreatorBackgroundMode.Gradient:
                {
                    var grad = Get("room0", w, h);
                    var t = EffectColor.Parse(spec.GradientTopHex);
                    var b = EffectColor.Parse(spec.GradientBottomHex);
                    Pass("PSGradient", F(C(t.X), C(t.Y), C(t.Z), 0, C(b.X), C(b.Y), C(b.Z), 0, 0, 0), grad, r.Cur);
                    room = grad.Srv;
                    break;
                }
                case CreatorBackgroundMode.Image:
                    // A missing path or an unresolved picture leaves room as the current picture.
                    if (!string.IsNullOrEmpty(spec.BackgroundImagePath)
                        && pictures?.Invoke(spec.BackgroundImagePath) is { } bg)
                    {
                        // Aspect-fill crop into a full-size working surface.
                        var drawn = Get("room0", w, h);
                        // FillRect picks the centred source rect that fills w×h without
                        // distortion.
                        var src = FillRect(bg.Width, bg.Height, w, h);
                        Pass("PSCropZoom", F(C(src.X), C(src.Y), C(src.Width), C(src.Height)), drawn, bg.View);
                        room = drawn.Srv;
                    }
                    break;
            }
            // --- CROP passes: spin/kaleidoscope, matted looks, spotlight and glow on the background ---
            string[] tags = { "room1", "room2" };
            // Mini draws room, plus any extra views, into room1 and room2 in turn and returns the
            // result; ti starts at 0, so the first call writes room2.
            int ti = 0; ID3D11ShaderResourceView Mini(string ps, float[] f, params ID3D11ShaderResourceView[] more)
            {
                var dst = Get(tags[ti ^= 1], w, h);
                // If room already is that texture, room3 is used instead, so a pass never reads
                // and writes the same texture.
                if (ReferenceEquals(room, dst.Srv)) dst = Get("room3", w, h);
                var all = new ID3D11ShaderResourceView[more.Length + 1];
                all[0] = room;
                for (int i = 0; i < more.Length; i++) all[i + 1] = more[i];
                Pass(ps, f, dst, all);
                return dst.Srv;
            }

            if (spec.IsOn(CreatorLook.ColorSpinRoom))
            {
                var col = EffectColor.Parse(spec.SpinColorAHex);
                var to = EffectColor.Parse(spec.SpinColorBHex);
                var grad = Get("spin", w, h);
                Pass("PSGradient", F(C(col.X), C(col.Y), C(col.Z), 0, C(to.X), C(to.Y), C(to.Z), 0, C(CreatorParams.SpinAngle(c.Phase)), 0), grad, room);
                // Each room look is mixed over room by its own amount, and the result feeds the
                // next look in this fixed order: spin, kaleidoscope, pixelate, duotone, dim,
                // spotlight, glow, text.
                room = Mini("PSMix", F(C(spec.Amount(CreatorLook.ColorSpinRoom))), grad.Srv);
            }
            if (spec.IsOn(CreatorLook.KaleidoscopeRoom))
            {
                var kal = Get("kal", w, h);
                // Centred at (0.5, 0.5), with 6 and the phase-based angle as the remaining
                // constants.
                Pass("PSKaleidoscope", F(0.5f, 0.5f, 6f, C(CreatorParams.SpinAngle(c.Phase))), kal, room);
                room = Mini("PSMix", F(C(spec.Amount(CreatorLook.KaleidoscopeRoom))), kal.Srv);
            }
            if (spec.IsOn(CreatorLook.PixelateRoom))
                room = Mini("PSPixellate", F(C(CreatorParams.PixelateScale(spec.Amount(CreatorLook.PixelateRoom), w))));
            if (spec.IsOn(CreatorLook.DuotoneRoom))
            {
                var duo = Get("duo", w, h);
                // Two Rgb float4s make 8 floats, and Draw pads them to 16.
                Pass("PSFalseColor", Rgb(EffectColor.Parse(spec.DuotoneShadowHex))
                    .Concat(Rgb(EffectColor.Parse(spec.DuotoneHighlightHex))).ToArray(), duo, room);
                room = Mini("PSMix", F(C(spec.Amount(CreatorLook.DuotoneRoom))), duo.Srv);
            }
            if (spec.IsOn(CreatorLook.BackgroundDim))
                room = Mini("PSExposure", F(C(CreatorParams.DimExposure(spec.Amount(CreatorLook.BackgroundDim)))));
            if (spec.IsOn(CreatorLook.SpotlightRoom))
            {
                double a = spec.Amount(CreatorLook.SpotlightRoom);
                // The spotlight mask is the matte at one eighth size, at least 8 pixels a side,
                // blurred and then gained by 2.4 before it drives a masked exposure on room.
                var m = Down(matte!, w, h, 0.125, "spotDown");
                var soft = Blur(m.Srv, m.W, m.H, CreatorParams.SpotlightMaskSigma(h), "spotBlur");
                var gained = Get("spotGain", soft.W, soft.H);
                Pass("PSGain", F(C(2.4)), gained, soft.Srv);
                room = Mini("PSMaskedExposure", F(C(CreatorParams.SpotlightExposure(a))), gained.Srv);
            }
            if (spec.IsOn(CreatorLook.SubjectGlow))
            {
                double a = spec.Amount(CreatorLook.SubjectGlow);
                // The glow is the matte blurred by an amount-based sigma and tinted with
                // GlowColorHex.
                var g = Blur(matte!, w, h, CreatorParams.GlowSigma(a, h), "glow");
                var col = EffectColor.Parse(spec.GlowColorHex);
                room = Mini("PSGlow", F(C(col.X), C(col.Y), C(col.Z), C(CreatorParams.GlowDissolve(a))), g.Srv);
            }

            // The overlay is fetched under the "overlay:" prefix, and the step is skipped when
            // nothing is found.
            if (c.BehindTextKey is not null
                && pictures?.Invoke("overlay:" + c.BehindTextKey) is { } overlay)
                room = Mini("PSOver", F(), overlay.View);   // text into the background, under the subject

            // --- compose: sharp/soft, with normal or ring/glitch edge ---
            var dst = Next(r);
            // The subject rb goes on t0, the background room on t1 and the matte on t2.
            Draw("PSMaskBlend", F(), null, null, dst.Rtv, w, h, rb, room, matte);
            r.Cur = dst.Srv;

            // Every outline look calls RingOf, which reuses "dil" and "ringDiff", so each outline
            // must use its ring before the next one calls RingOf.
            if (spec.IsOn(CreatorLook.NeonOutline) && matte is not null)
            {
                double maj = CreatorParams.NeonDilate(spec.Amount(CreatorLook.NeonOutline), h);
                var outside = RingOf(matte, w, h, maj);
                var softRing = Blur(outside.Srv, w, h, Math.Max(0.5, maj * 0.6), "ring");
                var col = EffectColor.Parse(spec.NeonColorHex);
                // Rewrites r.Cur while softRing comes from a scratch — no aliasing.
                Step(r, "PSOutlineColor", F(C(col.X), C(col.Y), C(col.Z), 0, 0, 2), softRing.Srv);
            }
            if (spec.IsOn(CreatorLook.RainbowOutline) && matte is not null)
            {
                var outside = RingOf(matte, w, h, CreatorParams.RainbowBand(spec.Amount(CreatorLook.RainbowOutline), h));
                Step(r, "PSOutlineColor", F(1f, 1f, 1f, 1f, C(c.Phase), 2), outside.Srv);
            }
            if (spec.IsOn(CreatorLook.GlitchEdge) && matte is not null)
            {
                double frac = spec.Amount(CreatorLook.GlitchEdge);
                // The same hashed noise sets both the split amount and the flag passed to
                // GlitchEdgeSplit.
                double noise = CinematicParams.HashNoise(c.FrameIndex * 0.37, 3.1);
                // The ring width is 0.3% of the height with a floor of 1.5 pixels; a height of
                // 1080 gives 3.24.
                var outside = RingOf(matte, w, h, Math.Max(1.5, h * 0.003));
                Step(r, "PSGlitchEdge", F(C(CreatorParams.GlitchEdgeSplit(frac, w, noise, noise > 0.5))), outside.Srv);
            }
        }

        // --- PICTURE pass: looks over the whole picture ---
        PictureLooks(c, r);
    }

    /// <summary>
    /// Dilates the mask by px into "dil", then PSRingDiff combines the dilated and original masks
    /// into the ring, which stays in "ringDiff" until that tag is used again.
    /// </summary>
    private Scratch RingOf(ID3D11ShaderResourceView mask, int w, int h, double px)
    {
        var dil = Get("dil", w, h);
        Pass("PSDilate", F(C(px)), dil, mask);
        var ringed = Get("ringDiff", w, h);
        Pass("PSRingDiff", F(), ringed, dil.Srv, mask);
        return ringed;
    }

    /// <summary>
    /// Applies whole-picture looks in a fixed order (warmth, dreamy glow, comic, vintage film,
    /// thermal, night vision, sketch, halftone, retro TV), each as one or more chain Steps.
    /// </summary>
    private void PictureLooks(CreatorOp c, Run r)
    {
        var spec = c.Spec;
        int w = r.W, h = r.H;
        if (spec.IsOn(CreatorLook.Warmth))
        {
            // The target white is divided by the 6500 K white, so a target of 6500 K gives channel
            // multipliers of exactly 1.
            var u = ColorEffectsMath.KelvinWhite(CreatorParams.WarmthKelvin(spec.Amount(CreatorLook.Warmth)));
            var nw = ColorEffectsMath.KelvinWhite(6500);
            Step(r, "PSGrade", F(1f, 1f, 0f, 0f,   1f, 1f, 1f, 0f,   C(u.X / nw.X), C(u.Y / nw.Y), C(u.Z / nw.Z)));
        }
        if (spec.IsOn(CreatorLook.DreamyGlow))
        {
            var bloom = Blur(r.Cur, w, h, CreatorParams.DreamyBloomRadius(h), "dream");
            Step(r, "PSScreenMix", F(C(spec.Amount(CreatorLook.DreamyGlow))), bloom.Srv);
        }
        if (spec.IsOn(CreatorLook.Comic))
            Step(r, "PSComic", F(C(spec.Amount(CreatorLook.Comic))));
        if (spec.IsOn(CreatorLook.VintageFilm))
        {
            double a = spec.Amount(CreatorLook.VintageFilm);
            Step(r, "PSGrade", F(1f, 1f, 0f, C(CreatorParams.VintageSepia(a)),   1f, 1f, 1f, 0f,   1f, 1f, 1f));
            double vignette = CreatorParams.VintageVignette(a);
            // The lift is max(0, 1 − 0.45 × min(1, vignette)); a vignette of 1 gives 0.55.
            Step(r, "PSVignette", F(0.35f, 1.05f, C(Math.Max(0, 1 - 0.45 * Math.Min(1, vignette)))));
            var (nx, ny) = CinematicParams.GrainOffset(c.FrameIndex);
            // The grain amount is 0.30 × a with bias 0.5 × (1 − 0.30 × a); at a = 1 these are 0.30
            // and 0.35.
            Step(r, "PSGrain", F(C(0.30 * a), C(0.5 * (1 - 0.30 * a)), C(CinematicParams.GrainScale(0.30, h)), 1, C(nx), C(ny)));
        }
        if (spec.IsOn(CreatorLook.Thermal))
            Step(r, "PSThermal", F());
        if (spec.IsOn(CreatorLook.NightVision))
        {
            double a = spec.Amount(CreatorLook.NightVision);
            var tint = CreatorParams.NightVisionTint;
            Step(r, "PSGrade", F(0, 1.2f, 0.6f, 0,   C(tint.X), C(tint.Y), C(tint.Z),   1, 1, 1, 1));
            Step(r, "PSVignette", F(0.3f, 1f, 0.35f));
            var (gnx, gny) = CinematicParams.GrainOffset(c.FrameIndex);
            // The same grain form at 0.45 × a: at a = 1 the amount is 0.45 and the bias 0.275.
            Step(r, "PSGrain", F(C(0.75 * 0.6 * a), C(0.5 * (1 - 0.75 * 0.6 * a)), C(CinematicParams.GrainScale(0.30, h)), 1, C(gnx), C(gny)));
        }
        if (spec.IsOn(CreatorLook.Sketch))
        {
            var paper = CreatorParams.SketchPaper;
            Step(r, "PSLineOverlay", F(C(paper.X), C(paper.Y), C(paper.Z), 0, C(spec.Amount(CreatorLook.Sketch))));
        }
        if (spec.IsOn(CreatorLook.Halftone))
            Step(r, "PSHalftone", F(C(CreatorParams.HalftoneWidth(h)), C(0.7)));
        if (spec.IsOn(CreatorLook.RetroTV))
        {
            double a = spec.Amount(CreatorLook.RetroTV);
            // Retro TV is three chain steps in order: a chroma split, then a saturation and
            // contrast grade, then stripes whose bar position follows the phase.
            Step(r, "PSChromaSplit", F(C(CreatorParams.RetroSplit(a, w))));
            Step(r, "PSGrade", F(C(CreatorParams.RetroSaturation(a)), C(CreatorParams.RetroContrast(a)), 0, 0,   1, 1, 1,   0,   1, 1, 1));
            Step(r, "PSStripes", F(C(CreatorParams.RetroScanWidth(h)), C(CreatorParams.RetroScanAlpha(a)), C(CreatorParams.RetroBarTop(c.Phase)), C(0.12), C(CreatorParams.RetroBarAlpha(a))));
        }
    }

    /// <summary>Aspect-fill crop of a picture into a full-frame canvas, as a normalized source rect.</summary>
    public static RectD FillRect(int picW, int picH, int w, int h)
    {
        // Compares the picture and canvas aspects: a wider picture keeps its full height and trims
        // the sides, and a taller one keeps its full width and trims top and bottom. For example,
        // 4000×3000 (1.33) into 1920×1080 (1.78) gives (0, 0.125, 1, 0.75). Heights below 1 count
        // as 1.
        double pa = (double)picW / Math.Max(1, picH), ca = (double)w / Math.Max(1, h);
        return pa > ca ? new RectD((1 - ca / pa) / 2, 0, ca / pa, 1) : new RectD(0, (1 - pa / ca) / 2, 1, pa / ca);
    }

    // --- impact: the EffectsCpu.ApplyImpact pipeline, one shader pass ---

    public void ApplyImpact(ProgramFrame frame, ImpactFrame hit)
    {
        // A frozen copy is dropped as soon as a frame at that width arrives without Freeze, so the
        // next freeze captures a fresh frame.
        int w = frame.Width, h = frame.Height;
        if (!hit.Freeze && _frozen.Remove(w, out var stale)) Free(stale);

        var live = Get("impactSrc", w, h);
        ID3D11ShaderResourceView source;
        if (hit.Freeze)
        {
            // Recaptured only when no copy exists for this width or its height has changed.
            if (!_frozen.TryGetValue(w, out var frozen) || frozen.H != h)
            {
                // Captured once; later frames of the freeze reuse the held copy.
                if (frozen != null) Free(frozen);
                frozen = _frozen[w] = Create(w, h);
                // CopyResource needs the frame texture to match this texture's size and have a
                // compatible format.
                _ctx.CopyResource(frozen.Tex, frame.Texture);
            }
            source = frozen.Srv;
        }
        else
        {
            // The shader reads a copy because it renders into frame.Rtv, the texture it would
            // otherwise be sampling.
            _ctx.CopyResource(live.Tex, frame.Texture);
            source = live.Srv;
        }

        // Exactly 16 floats. The spotlight radius becomes pixels as the shorter side times
        // SpotlightRadius, so 1920×1080 at 0.3 gives 324.
        var f = F(C(hit.ShakeDx), C(hit.ShakeDy), C(hit.Scale), hit.Mono ? 1f : 0f,
            hit.Spotlight ? 1f : 0f, C(Math.Min(w, h) * hit.SpotlightRadius), C(hit.SpotlightStrength),
            C(hit.GlitchSplit), C(hit.DipAlpha), C(hit.StrobeAlpha), C(hit.FlashAlpha), C(hit.Desaturate),
            C(hit.TintR), C(hit.TintG), C(hit.TintB), C(hit.TintAlpha));
        Draw("PSImpact", f, null, null, frame.Rtv, w, h, source);
    }

    /// <summary>Flash-only impact composite: a flash at the given alpha, 0..1.</summary>
    public void ApplyFlash(ProgramFrame frame, double alpha)
    {
        var live = Get("flashSrc", frame.Width, frame.Height);
        _ctx.CopyResource(live.Tex, frame.Texture);
        // Only the scale of 1, slot 5 at 1 and the flash alpha in slot 10 are set; every other
        // impact value is 0.
        Draw("PSImpact", F(0, 0, 1, 0, 0, 1, 0, 0, 0, 0, C(alpha)), null, null, frame.Rtv,
            frame.Width, frame.Height, live.Srv);
    }

    /// <summary>Monitoring overlays (zebras, false colour, focus peaking, safe areas, frame guides) drawn onto the frame.</summary>
    public void ApplyMonitorAids(ProgramFrame frame, MonitorAidsSpec aids, double peakThreshold)
    {
        var src = Get("monitorSrc", frame.Width, frame.Height);
        _ctx.CopyResource(src.Tex, frame.Texture);
        // One bit per aid, from 1 for zebras to 256 for the 4:3 guide, sent as a float in slot 0.
        int flags = (aids.Zebras ? 1 : 0) | (aids.FalseColor ? 2 : 0) | (aids.FocusPeaking ? 4 : 0)
            | (aids.ActionSafe ? 8 : 0) | (aids.TitleSafe ? 16 : 0) | (aids.CenterCross ? 32 : 0)
            | (aids.Frame239 ? 64 : 0) | (aids.Frame185 ? 128 : 0) | (aids.Frame43 ? 256 : 0);
        // The zebra threshold arrives as a percentage and is divided by 100, so 95 becomes 0.95.
        Draw("PSMonitor", F(flags, C(aids.ZebraThreshold / 100d), C(peakThreshold), 0f, C(0.93), C(0.9), C(0.06)),
            null, null, frame.Rtv, frame.Width, frame.Height, src.Srv);
    }

    /// <summary>
    /// Releases every texture, view, shader and state this instance created; the static bytecode
    /// stays cached for other instances.
    /// </summary>
    public void Dispose()
    {
        foreach (var s in _scratch.Values) Free(s);
        foreach (var s in _outputs.Values) Free(s);
        foreach (var s in _frozen.Values) Free(s);
        foreach (var v in _cubes.Values) v.Dispose();
        foreach (var p in _ps.Values) p.Dispose();
        _vs.Dispose();
        _cbF.Dispose();
        _cbG.Dispose();
        _cbH.Dispose();
        _opaque.Dispose();
        _raster.Dispose();
        _linear.Dispose();
        _point.Dispose();
    }
}
