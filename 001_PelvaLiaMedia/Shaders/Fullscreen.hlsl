// Fullscreen: one triangle from the vertex id (Draw(3), no vertex buffer) and the whole-frame passes
// of ProgramRenderer. Constants: the 16-float buffer at b0 (ProgramRenderer._fullCb and
// EffectsGpu._cbF). Inputs start at t0.

cbuffer FullConstants : register(b0)
{
    float4 F0;
    float4 F1;
    float4 F2;
    float4 F3;
};

Texture2D Tex0 : register(t0);
Texture2D Tex1 : register(t1);

VSOut VSFull(uint id : SV_VertexID)
{
    VSOut o;
    float2 uv = float2((id << 1) & 2, id & 2);
    o.Uv = uv;
    o.Pos = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
    return o;
}

float4 PSCopy(VSOut i) : SV_Target
{
    return Tap(Tex0, i.Uv);
}

/// One separable gaussian pass. F0.xy: uv step of one output texel along the pass, F0.z: sigma in
/// those texels.
float4 PSBlur(VSOut i) : SV_Target
{
    float sigma = max(F0.z, 0.01);
    int radius = min((int)ceil(3.0 * sigma), 48);
    float4 sum = Tap(Tex0, i.Uv);
    float total = 1.0;
    [loop]
    for (int k = 1; k <= radius; k++)
    {
        float w = exp(-(k * k) / (2.0 * sigma * sigma));
        float2 o = F0.xy * k;
        sum += (Tap(Tex0, i.Uv + o) + Tap(Tex0, i.Uv - o)) * w;
        total += 2.0 * w;
    }
    return sum / total;
}

/// A flat colour, F0 (premultiplied RGBA).
float4 PSSolid(VSOut i) : SV_Target
{
    return F0;
}

/// Scene effects in one pass. F0..F2: the twelve picture values; F3: flags (1 reflect
/// horizontally, 2 reflect vertically, 4 invert), vignette, sharpness, rotation in radians.
float4 PSEffects(VSOut i) : SV_Target
{
    int flags = (int)F3.x;
    float2 uv = i.Uv;
    if (flags & 1) uv.x = 1.0 - uv.x;
    if (flags & 2) uv.y = 1.0 - uv.y;
    if (F3.w != 0.0)
    {
        // Turned about the centre in pixels, so the picture keeps its proportions.
        float w, h;
        Tex0.GetDimensions(w, h);
        float2 p = (uv - 0.5) * float2(w, h);
        float cs = cos(F3.w), sn = sin(F3.w);
        p = float2(p.x * cs + p.y * sn, -p.x * sn + p.y * cs);
        uv = p / float2(w, h) + 0.5;
        if (any(uv < 0.0) || any(uv > 1.0)) return float4(0.0, 0.0, 0.0, 1.0);
    }
    float4 src = SampleSharpened(Tex0, uv, F3.z);
    float3 c = ApplyPicture(Unpremultiply(src), F0, F1, F2, (flags & 4) != 0, F3.y, i.Uv);
    return Premultiply(saturate(c), src.a);
}

// --- transitions: the per-pixel models of TransitionReference, in canvas pixels with y up ---

/// The canvas size in F0.zw.
float2 TrCanvas() { return max(F0.zw, 1.0); }

float4 TrSample(Texture2D tex, float2 p)
{
    return Tap(tex, float2(p.x / TrCanvas().x, 1.0 - p.y / TrCanvas().y));
}

/// The sample, or clear outside the frame.
float4 TrInside(Texture2D tex, float2 p)
{
    return (p.x >= 0.0 && p.y >= 0.0 && p.x < TrCanvas().x && p.y < TrCanvas().y) ? TrSample(tex, p) : float4(0.0, 0.0, 0.0, 0.0);
}

/// Premultiplied source-over.
float4 TrOver(float4 s, float4 d) { return s + d * (1.0 - s.a); }

/// 1 at or before p0, 0 at or past p1, linear along the projection between.
float LinearMask(float2 p, float2 p0, float2 p1)
{
    float2 d = p1 - p0;
    float dd = dot(d, d);
    if (dd <= 0.0) return 0.0;
    return 1.0 - saturate(dot(p - p0, d) / dd);
}

float RadialMask(float dist, float r0, float r1)
{
    if (r1 <= r0) return dist <= r0 ? 1.0 : 0.0;
    return 1.0 - saturate((dist - r0) / (r1 - r0));
}

float4 TrPush(float2 p, float progress, float2 dir)
{
    float2 o = dir * progress * TrCanvas();
    float4 a = TrInside(Tex0, p - o);
    float4 b = TrInside(Tex1, p - (o - dir * TrCanvas()));
    return TrOver(b, a);
}

float4 TrPixel(Texture2D tex, float2 p, float cell)
{
    float2 c = TrCanvas() / 2.0;
    float2 q = c + (floor((p - c) / cell) + 0.5) * cell;
    return TrSample(tex, clamp(q, 0.0, TrCanvas() - 1e-3));
}

float2 TrDirection(int type)
{
    if (type == 11 || type == 15 || type == 27) return float2(-1.0, 0.0);   // Push/Slide/Whip left
    if (type == 12 || type == 16 || type == 28) return float2(1.0, 0.0);    // right
    if (type == 13 || type == 29) return float2(0.0, 1.0);                  // up
    if (type == 14 || type == 30) return float2(0.0, -1.0);                 // down
    return float2(0.0, 0.0);
}

/// F0: type (ProgramTransitionType), progress, canvas width, canvas height; F1: dip colour, scale.
/// t0 the outgoing picture, t1 the incoming one.
float4 PSTransition(VSOut i) : SV_Target
{
    int type = (int)round(F0.x);
    float p = saturate(F0.y);
    float W = TrCanvas().x, H = TrCanvas().y;
    float2 pt = float2(i.Uv.x * W, (1.0 - i.Uv.y) * H);
    float2 c = TrCanvas() / 2.0;
    float4 from = TrSample(Tex0, pt);
    float4 to = TrSample(Tex1, pt);

    if (type == 0) return p >= 0.5 ? to : from;                                   // Cut
    if (type == 1 || type == 31) return lerp(from, to, p);                        // Crossfade, Stinger
    if (type >= 2 && type <= 4)                                                   // Dips
    {
        float4 dip = type == 2 ? float4(0.0, 0.0, 0.0, 1.0) : (type == 3 ? float4(1.0, 1.0, 1.0, 1.0) : float4(F1.xyz, 1.0));
        return p < 0.5 ? lerp(from, dip, p * 2.0) : lerp(dip, to, (p - 0.5) * 2.0);
    }
    if (type >= 5 && type <= 8)                                                   // Wipes
    {
        float f = 0.02 * W;
        float m;
        if (type == 6) { float e = p * (W + 2.0 * f) - f; m = LinearMask(pt, float2(e - f, 0.0), float2(e + f, 0.0)); }
        else if (type == 5) { float e = (1.0 - p) * (W + 2.0 * f) - f; m = LinearMask(pt, float2(e + f, 0.0), float2(e - f, 0.0)); }
        else if (type == 7) { float e = p * (H + 2.0 * f) - f; m = LinearMask(pt, float2(0.0, e - f), float2(0.0, e + f)); }
        else { float e = (1.0 - p) * (H + 2.0 * f) - f; m = LinearMask(pt, float2(0.0, e + f), float2(0.0, e - f)); }
        return lerp(from, to, m);
    }
    if (type == 9 || type == 10)                                                  // Diagonal wipes
    {
        float dmax = length(TrCanvas());
        float dd = 0.02 * dmax;
        float t = (p * (dmax + 2.0 * dd) - dd) / dmax;
        float tf = dd / dmax;
        float m = type == 9
            ? LinearMask(pt, float2((t - tf) * W, H - (t - tf) * H), float2((t + tf) * W, H - (t + tf) * H))
            : LinearMask(pt, float2(W - (t - tf) * W, H - (t - tf) * H), float2(W - (t + tf) * W, H - (t + tf) * H));
        return lerp(from, to, m);
    }
    if (type >= 11 && type <= 14) return TrPush(pt, p, TrDirection(type));      // Pushes
    if (type == 15 || type == 16)                                                 // Slides
    {
        float ox = (1.0 - p) * (-TrDirection(type).x) * W;
        return TrOver(TrInside(Tex1, pt - float2(ox, 0.0)), from);
    }
    if (type == 17)                                                               // ZoomIn
    {
        if (p < 0.01) return from;
        return TrOver(TrInside(Tex1, c + (pt - c) / p), from);
    }
    if (type == 18)                                                               // ZoomOut
    {
        float s = 1.0 - p;
        if (s < 0.01) return to;
        return TrOver(TrInside(Tex0, c + (pt - c) / s), to);
    }
    if (type == 19 || type == 20)                                                 // Spins
    {
        if (p < 0.01) return from;
        float a = (type == 19 ? 1.0 : -1.0) * p * 2.0 * PI;
        float2 e = pt - c;
        float ca = cos(-a), sa = sin(-a);
        float2 r = float2(e.x * ca - e.y * sa, e.x * sa + e.y * ca) / p;
        return TrOver(TrInside(Tex1, c + r), from * (1.0 - p));
    }
    if (type == 21 || type == 22)                                                 // Iris
    {
        float rmax = length(c);
        bool open = type == 21;
        float r = (open ? p : 1.0 - p) * rmax;
        float f = 0.02 * rmax;
        float m = RadialMask(length(pt - c), max(0.0, r - f), r + f);
        return open ? lerp(from, to, m) : lerp(to, from, m);
    }
    if (type == 23)                                                               // ClockWipe
    {
        float sweep = 2.0 * PI * p;
        float r = max(W, H);
        float m = LinearMask(pt, c, c + float2(cos(sweep - PI / 2.0), sin(sweep - PI / 2.0)) * r);
        return lerp(lerp(from, to, m), p > 0.5 ? to : from, 0.3 * p);
    }
    if (type == 24)                                                               // Pixelate
    {
        float cell = p < 0.5 ? max(1.0, 2.0 * p * 100.0) : max(1.0, (1.0 - 2.0 * (p - 0.5)) * 100.0);
        return p < 0.5 ? TrPixel(Tex0, pt, cell) : TrPixel(Tex1, pt, cell);
    }
    if (type == 25)                                                               // BlurDissolve (sides pre-blurred)
    {
        float4 black = float4(0.0, 0.0, 0.0, 1.0);
        return p < 0.5 ? lerp(from, black, p * 2.0) : lerp(black, to, (p - 0.5) * 2.0);
    }
    if (type == 26)                                                               // Mosaic
    {
        float cell = max(1.0, sin(PI * p) * 80.0);
        return lerp(TrPixel(Tex0, pt, cell), TrPixel(Tex1, pt, cell), p);
    }
    if (type >= 27 && type <= 30)                                                 // Whips (sides pre-blurred)
    {
        float travel = p * p * (3.0 - 2.0 * p);
        float4 comp = TrPush(pt, travel, TrDirection(type));
        float gain = exp2(4.0 * p * (1.0 - p) * 0.3);
        return float4(comp.rgb * gain, comp.a);
    }
    return to;
}
