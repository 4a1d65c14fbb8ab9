// Effects: the pixel passes of EffectsGpu, drawn with VSFull. Constants: F0..F3 at b0 (cbF, from
// Fullscreen), G0..G3 at b1 (cbG) and H[16] at b2 (cbH, the light-leak blobs). Inputs: t0 the
// current picture, t1..t3 the extra inputs each caller names, t4 a 3D colour cube.

cbuffer EffectsG : register(b1)
{
    float4 G0;
    float4 G1;
    float4 G2;
    float4 G3;
};

cbuffer EffectsH : register(b2)
{
    float4 H[16];
};

Texture2D Tex2 : register(t2);
Texture2D Tex3 : register(t3);
Texture3D Cube4 : register(t4);

static const float GoldenAngle = 2.39996323;

float2 Size0()
{
    float w, h;
    Tex0.GetDimensions(w, h);
    return float2(w, h);
}

/// Distance from the centre in half-diagonals (1 at the corners).
float HalfDiagonals(float2 uv)
{
    float2 s = Size0();
    return length((uv - 0.5) * s) / (0.5 * length(s));
}

float3 HsvToRgb(float h, float s, float v)
{
    float3 k = saturate(abs(frac(h + float3(0.0, 2.0 / 3.0, 1.0 / 3.0)) * 6.0 - 3.0) - 1.0);
    return v * lerp(float3(1.0, 1.0, 1.0), k, s);
}

/// Sobel gradient magnitude of Tex0's luma.
float SobelLuma(float2 uv)
{
    float2 t = 1.0 / Size0();
    float l[9];
    [unroll]
    for (int k = 0; k < 9; k++)
        l[k] = Luma709(Tap(Tex0, uv + float2(k % 3 - 1, k / 3 - 1) * t).rgb);
    float gx = (l[2] + 2.0 * l[5] + l[8]) - (l[0] + 2.0 * l[3] + l[6]);
    float gy = (l[6] + 2.0 * l[7] + l[8]) - (l[0] + 2.0 * l[1] + l[2]);
    return sqrt(gx * gx + gy * gy);
}

/// Colour-cube lookup of a straight colour (red fastest, texel centres at the lattice points).
float4 CubeLookup(float3 rgb)
{
    float n, nh, nd;
    Cube4.GetDimensions(n, nh, nd);
    float3 uvw = saturate(rgb) * ((n - 1.0) / n) + 0.5 / n;
    return Cube4.SampleLevel(LinearSampler, uvw, 0);
}

/// F0: normalised source rect (x, y, w, h) stretched over the output.
float4 PSCropZoom(VSOut i) : SV_Target
{
    return Tap(Tex0, F0.xy + i.Uv * F0.zw);
}

/// F0: centre (x, y), amount. Averages taps along the line toward the centre.
float4 PSZoomBlur(VSOut i) : SV_Target
{
    float4 sum = 0.0;
    [loop]
    for (int k = 0; k < 24; k++)
        sum += Tap(Tex0, F0.xy + (i.Uv - F0.xy) * (1.0 - F0.z * k / 24.0));
    return sum / 24.0;
}

/// F0: centre (x, y), segment count, turn angle in radians.
float4 PSKaleidoscope(VSOut i) : SV_Target
{
    float2 s = Size0();
    float aspect = s.x / s.y;
    float2 p = (i.Uv - F0.xy) * float2(aspect, 1.0);
    float seg = 2.0 * PI / max(F0.z, 1.0);
    float a = atan2(p.y, p.x) - F0.w;
    a = a - seg * floor(a / seg);
    if (a > seg / 2.0) a = seg - a;
    float r = length(p);
    return Tap(Tex0, F0.xy + float2(cos(a), sin(a)) * r / float2(aspect, 1.0));
}

/// F0.x: cell size in pixels.
float4 PSPixellate(VSOut i) : SV_Target
{
    float2 s = Size0();
    float cell = max(F0.x, 1.0);
    float2 p = (floor(i.Uv * s / cell) + 0.5) * cell;
    return Tap(Tex0, p / s);
}

/// F0: centre (x, y), radius (in heights), scale. Positive scale bulges the inside of the radius.
float4 PSBump(VSOut i) : SV_Target
{
    float2 s = Size0();
    float2 k = float2(s.x / s.y, 1.0);
    float2 d = (i.Uv - F0.xy) * k;
    float f = saturate(1.0 - length(d) / max(F0.z, 1e-4));
    return Tap(Tex0, F0.xy + d * (1.0 - F0.w * f * f) / k);
}

/// F0: bump scale, fringe. Barrel bulge within 0.95 half-diagonals, red and blue split apart.
float4 PSLens(VSOut i) : SV_Target
{
    float f = saturate(1.0 - HalfDiagonals(i.Uv) / 0.95);
    float2 d = (i.Uv - 0.5) * (1.0 - F0.x * f * f);
    float4 c = Tap(Tex0, 0.5 + d);
    c.r = Tap(Tex0, 0.5 + d * (1.0 + F0.y)).r;
    c.b = Tap(Tex0, 0.5 + d * (1.0 - F0.y)).b;
    return c;
}

/// F0.x: horizontal split in pixels; red moves one way, blue the other.
float4 PSChromaSplit(VSOut i) : SV_Target
{
    float2 o = float2(F0.x / Size0().x, 0.0);
    float4 c = Tap(Tex0, i.Uv);
    c.r = Tap(Tex0, i.Uv + o).r;
    c.b = Tap(Tex0, i.Uv - o).b;
    return c;
}

/// Disc blur. F0: radius in pixels, highlight boost, boost threshold (luma), weight at the disc
/// centre relative to its rim; F1.x: vertical squeeze of the disc (0 counts as 1).
float4 PSBokeh(VSOut i) : SV_Target
{
    float2 t = 1.0 / Size0();
    float squeeze = F1.x > 0.0 ? F1.x : 1.0;
    float4 sum = 0.0;
    float total = 0.0;
    [loop]
    for (int k = 0; k < 64; k++)
    {
        float r = sqrt((k + 0.5) / 64.0);
        float a = k * GoldenAngle;
        float2 o = float2(cos(a), sin(a) * squeeze) * r * F0.x;
        float4 c = Tap(Tex0, i.Uv + o * t);
        float w = lerp(F0.w, 1.0, r) * (1.0 + F0.y * smoothstep(F0.z, 1.0, Luma709(c.rgb)));
        sum += c * w;
        total += w;
    }
    return sum / max(total, 1e-5);
}

/// F0.x: radius in pixels where the mask in t2 is 1; the mask scales it per pixel.
float4 PSMaskedVariableBlur(VSOut i) : SV_Target
{
    float radius = F0.x * saturate(Tap(Tex2, i.Uv).r);
    float4 c = Tap(Tex0, i.Uv);
    if (radius < 0.5) return c;
    float2 t = 1.0 / Size0();
    float4 sum = c;
    [loop]
    for (int k = 0; k < 32; k++)
    {
        float r = sqrt((k + 0.5) / 32.0);
        float a = k * GoldenAngle;
        sum += Tap(Tex0, i.Uv + float2(cos(a), sin(a)) * r * radius * t);
    }
    return sum / 33.0;
}

/// F0: uv step of one texel along the streak, length in texels. Triangle-weighted line blur.
float4 PSDirBlur(VSOut i) : SV_Target
{
    float4 sum = 0.0;
    float total = 0.0;
    [loop]
    for (int k = -16; k <= 16; k++)
    {
        float w = 1.0 - abs(k) / 17.0;
        sum += Tap(Tex0, i.Uv + F0.xy * (F0.z * k / 16.0)) * w;
        total += w;
    }
    return sum / total;
}

/// F0: amount, radius in pixels. Unsharp mask on luma only.
float4 PSSharpenLuminance(VSOut i) : SV_Target
{
    float2 t = F0.y / Size0();
    float4 c = Tap(Tex0, i.Uv);
    float blur = 0.0;
    [unroll]
    for (int k = 0; k < 8; k++)
    {
        float a = k * PI / 4.0;
        blur += Luma709(Tap(Tex0, i.Uv + float2(cos(a), sin(a)) * t).rgb);
    }
    float detail = Luma709(c.rgb) - blur / 8.0;
    return float4(clamp(c.rgb + F0.x * detail, 0.0, c.a), c.a);
}

/// t0 where the mask (t2) is 1, t1 where it is 0.
float4 PSMaskBlend(VSOut i) : SV_Target
{
    return lerp(Tap(Tex1, i.Uv), Tap(Tex0, i.Uv), saturate(Tap(Tex2, i.Uv).r));
}

/// F0.x: weight of t1 over t0.
float4 PSMix(VSOut i) : SV_Target
{
    return lerp(Tap(Tex0, i.Uv), Tap(Tex1, i.Uv), F0.x);
}

/// t0 plus t1 times the per-channel gain F0.xyz.
float4 PSAddGain(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    return float4(saturate(c.rgb + Tap(Tex1, i.Uv).rgb * F0.xyz), c.a);
}

/// F0: threshold, tint (r, g, b). Keeps what lies above the threshold, rescaled to 0..1 and tinted.
float4 PSHighlights(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    float3 h = saturate((c.rgb - F0.x) / max(1.0 - F0.x, 0.02));
    return float4(h * F0.yzw, c.a);
}

/// F0.x: amount of t1 screened over t0.
float4 PSScreenMix(VSOut i) : SV_Target
{
    float4 a = Tap(Tex0, i.Uv);
    float4 b = Tap(Tex1, i.Uv);
    return lerp(a, a + b - a * b, F0.x);
}

/// F0.x: gain on every channel, clamped.
float4 PSGain(VSOut i) : SV_Target
{
    return saturate(Tap(Tex0, i.Uv) * F0.x);
}

/// F0.x: exposure in EV applied where the mask (t1) is 0, none where it is 1.
float4 PSMaskedExposure(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    float m = saturate(Tap(Tex1, i.Uv).r);
    return float4(saturate(c.rgb * exp2(F0.x * (1.0 - m))), c.a);
}

/// F0.x: exposure in EV.
float4 PSExposure(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    return float4(saturate(c.rgb * exp2(F0.x)), c.a);
}

/// F0: glow colour, strength. The blurred matte in t1 tints t0 toward the colour.
float4 PSGlow(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    float g = saturate(Tap(Tex1, i.Uv).r * F0.w);
    return float4(lerp(c.rgb, F0.rgb * c.a, g), c.a);
}

/// F0: top colour, F1: bottom colour, F2.x: turn in radians. Opaque; the input is not read.
float4 PSGradient(VSOut i) : SV_Target
{
    float2 dir = float2(sin(F2.x), cos(F2.x));
    float t = saturate(dot(i.Uv - 0.5, dir) + 0.5);
    return float4(lerp(F0.rgb, F1.rgb, t), 1.0);
}

/// t1 (premultiplied) over t0.
float4 PSOver(VSOut i) : SV_Target
{
    float4 o = Tap(Tex1, i.Uv);
    return o + Tap(Tex0, i.Uv) * (1.0 - o.a);
}

/// F0.x: radius in pixels. Maximum of the mask over the disc.
float4 PSDilate(VSOut i) : SV_Target
{
    float2 t = 1.0 / Size0();
    float m = Tap(Tex0, i.Uv).r;
    [loop]
    for (int ring = 1; ring <= 4; ring++)
    {
        for (int k = 0; k < 16; k++)
        {
            float a = k * PI / 8.0;
            m = max(m, Tap(Tex0, i.Uv + float2(cos(a), sin(a)) * (F0.x * ring / 4.0) * t).r);
        }
    }
    return float4(m, m, m, 1.0);
}

/// The dilated mask (t0) less the mask (t1): a band just outside the subject.
float4 PSRingDiff(VSOut i) : SV_Target
{
    float m = saturate(Tap(Tex0, i.Uv).r - Tap(Tex1, i.Uv).r);
    return float4(m, m, m, 1.0);
}

/// F0: colour, rainbow flag; F1: hue phase, ring gain. Paints the ring (t1) over t0.
float4 PSOutlineColor(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    float ring = saturate(Tap(Tex1, i.Uv).r * F1.y);
    float3 col = F0.rgb;
    if (F0.w > 0.5)
    {
        float2 d = i.Uv - 0.5;
        col = HsvToRgb(atan2(d.y, d.x) / (2.0 * PI) + F1.x, 1.0, 1.0);
    }
    return float4(lerp(c.rgb, col, ring), max(c.a, ring));
}

/// F0.x: split in pixels. Red and blue pulled apart inside the ring (t1).
float4 PSGlitchEdge(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    float2 o = float2(F0.x / Size0().x, 0.0);
    float4 s = float4(Tap(Tex0, i.Uv + o).r, c.g, Tap(Tex0, i.Uv - o).b, c.a);
    return lerp(c, s, saturate(Tap(Tex1, i.Uv).r));
}

/// F0: saturation, contrast, exposure EV, sepia; F1: tint colour, tint amount; F2.xyz: channel gain.
float4 PSGrade(VSOut i) : SV_Target
{
    float4 src = Tap(Tex0, i.Uv);
    float3 c = Unpremultiply(src) * exp2(F0.z) * F2.xyz;
    float l = Luma709(c);
    c = l + (c - l) * F0.x;
    c = (c - 0.5) * F0.y + 0.5;
    float3 s = float3(dot(c, float3(0.393, 0.769, 0.189)), dot(c, float3(0.349, 0.686, 0.168)), dot(c, float3(0.272, 0.534, 0.131)));
    c = lerp(c, s, F0.w);
    c = lerp(c, c * F1.rgb, F1.w);
    return Premultiply(saturate(c), src.a);
}

/// Luma through a thermal palette: black, blue, magenta, red, yellow, white.
float4 PSThermal(VSOut i) : SV_Target
{
    float4 src = Tap(Tex0, i.Uv);
    float t = saturate(Luma709(Unpremultiply(src))) * 5.0;
    float3 p[6] = { float3(0.0, 0.0, 0.0), float3(0.1, 0.0, 0.6), float3(0.8, 0.0, 0.7),
                    float3(1.0, 0.2, 0.0), float3(1.0, 0.9, 0.0), float3(1.0, 1.0, 1.0) };
    int k = min((int)t, 4);
    return Premultiply(lerp(p[k], p[k + 1], t - k), src.a);
}

/// F0.x: amount. Posterised colour with dark edge lines.
float4 PSComic(VSOut i) : SV_Target
{
    float4 src = Tap(Tex0, i.Uv);
    float3 c = Unpremultiply(src);
    float3 poster = floor(saturate(c) * 4.0 + 0.5) / 4.0;
    float ink = 1.0 - smoothstep(0.2, 0.5, SobelLuma(i.Uv));
    return Premultiply(lerp(c, poster * ink, F0.x), src.a);
}

/// F0: paper colour; F1.x: amount. Pencil edges on paper.
float4 PSLineOverlay(VSOut i) : SV_Target
{
    float4 src = Tap(Tex0, i.Uv);
    float3 c = Unpremultiply(src);
    float edge = smoothstep(0.05, 0.4, SobelLuma(i.Uv));
    float3 sketch = F0.rgb * (1.0 - 0.85 * edge);
    return Premultiply(lerp(c, sketch, F1.x), src.a);
}

/// F0: cell width in pixels, edge sharpness. Dots sized by darkness, coloured by their cell.
float4 PSHalftone(VSOut i) : SV_Target
{
    float2 s = Size0();
    float cell = max(F0.x, 1.0);
    float2 px = i.Uv * s;
    float2 centre = (floor(px / cell) + 0.5) * cell;
    float4 src = Tap(Tex0, centre / s);
    float3 c = Unpremultiply(src);
    float r = sqrt(saturate(1.0 - Luma709(c))) * cell * 0.7071;
    float soft = max(0.5, (1.0 - F0.y) * cell * 0.5);
    float cover = 1.0 - smoothstep(r - soft, r + soft, length(px - centre));
    float a = Tap(Tex0, i.Uv).a;
    return Premultiply(lerp(float3(1.0, 1.0, 1.0), c, cover), a);
}

/// F0: shadow colour, F1: highlight colour. Duotone by luma.
float4 PSFalseColor(VSOut i) : SV_Target
{
    float4 src = Tap(Tex0, i.Uv);
    float l = saturate(Luma709(Unpremultiply(src)));
    return Premultiply(lerp(F0.rgb, F1.rgb, l), src.a);
}

/// F0: scanline width in pixels, scanline darkening, rolling bar top, bar height; F1.x: bar
/// brightening.
float4 PSStripes(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    float y = i.Uv.y * Size0().y;
    if (fmod(floor(y / max(F0.x, 1.0)), 2.0) >= 1.0) c.rgb *= 1.0 - F0.y;
    if (i.Uv.y >= F0.z && i.Uv.y <= F0.z + F0.w) c.rgb = lerp(c.rgb, c.aaa, F1.x);
    return c;
}

/// The colour cube in t4 applied to the straight colour. The cube's own size is read from the
/// texture.
float4 PSColorCube(VSOut i) : SV_Target
{
    float4 src = Tap(Tex0, i.Uv);
    return Premultiply(saturate(CubeLookup(Unpremultiply(src)).rgb), src.a);
}

/// A visual-effects spec in one pass. F0..F2: the twelve picture values; F3: bits (1 reflect
/// horizontally, 2 reflect vertically, 4 invert, 8 chroma cube in t4, 16 replacement in t1),
/// vignette, sharpness, rotation in radians (whole quarter turns; the output is already turned).
float4 PSVisualFx(VSOut i) : SV_Target
{
    int bits = (int)F3.x;
    float2 uv = i.Uv;
    if (bits & 1) uv.x = 1.0 - uv.x;
    if (bits & 2) uv.y = 1.0 - uv.y;
    uv = RotateQuarterUv(uv, QuarterTurns(degrees(F3.w)));
    float4 src = SampleSharpened(Tex0, uv, F3.z);
    float3 c = Unpremultiply(src);
    float keyed = (bits & 8) != 0 ? CubeLookup(c).a : 1.0;
    c = saturate(ApplyPicture(c, F0, F1, F2, (bits & 4) != 0, F3.y, i.Uv));
    float4 o = Premultiply(c, src.a * keyed);
    if (bits & 16) o += Tap(Tex1, i.Uv) * (1.0 - o.a);
    return o;
}

// --- monitor aids ---

bool IsSkin(float3 c)
{
    float mx = max(c.r, max(c.g, c.b));
    float mn = min(c.r, min(c.g, c.b));
    if (!(mx > 0.0 && c.r >= c.g && c.g >= c.b && c.r == mx)) return false;
    float ch = mx - mn;
    float s = ch / mx;
    float hue = ch == 0.0 ? 0.0 : 60.0 * (c.g - c.b) / ch;
    float l = Luma709(c);
    float3 v = c * 255.0;
    float cb = 128.0 - 0.168736 * v.r - 0.331264 * v.g + 0.5 * v.b;
    float cr = 128.0 + 0.5 * v.r - 0.418688 * v.g - 0.081312 * v.b;
    return s >= 0.15 && s <= 0.68 && hue >= 0.0 && hue <= 50.0 && l >= 0.08 && l <= 0.92
        && cb >= 77.0 && cb <= 127.0 && cr >= 133.0 && cr <= 173.0;
}

/// FalseColorMath.Color: the skin ramp, else the exposure band's colour (greys keep their luma).
float3 FalseColorOf(float3 c)
{
    float l = Luma709(c);
    if (IsSkin(c))
    {
        float t = saturate((l - 0.08) / (0.92 - 0.08));
        return lerp(float3(0.45, 0.1, 0.28), float3(1.0, 0.78, 0.86), t);
    }
    float q = saturate(round(l * 255.0) / 255.0);
    if (q < 0.05) return float3(0.45, 0.0, 0.7);
    if (q < 0.15) return float3(0.1, 0.25, 0.95);
    if (q < 0.42) return q;
    if (q < 0.52) return float3(0.0, 0.72, 0.2);
    if (q < 0.9) return q;
    if (q < 0.98) return float3(1.0, 0.9, 0.0);
    return float3(1.0, 0.0, 0.0);
}

/// True on the outline of a normalised rect, the line w pixels wide.
bool OnRectEdge(float2 px, float4 r, float2 s, float w)
{
    float2 a = r.xy * s, b = (r.xy + r.zw) * s;
    bool inside = px.x >= a.x - w && px.x <= b.x + w && px.y >= a.y - w && px.y <= b.y + w;
    bool inner = px.x > a.x + w && px.x < b.x - w && px.y > a.y + w && px.y < b.y - w;
    return inside && !inner;
}

float4 AspectFrameRect(float ratio, float pictureAspect)
{
    if (ratio >= pictureAspect) { float h = pictureAspect / ratio; return float4(0.0, (1.0 - h) / 2.0, 1.0, h); }
    float w = ratio / pictureAspect;
    return float4((1.0 - w) / 2.0, 0.0, w, 1.0);
}

/// F0: aid bits (1 zebras, 2 false colour, 4 focus peaking, 8 action safe, 16 title safe,
/// 32 centre cross, 64 2.39 frame, 128 1.85 frame, 256 4:3 frame), zebra threshold (0–1), peaking
/// threshold; F1: action-safe fraction, title-safe fraction, cross length (of the height).
float4 PSMonitor(VSOut i) : SV_Target
{
    int bits = (int)F0.x;
    float2 s = Size0();
    float2 px = i.Uv * s;
    float4 src = Tap(Tex0, i.Uv);
    float3 c = Unpremultiply(src);
    float3 o = c;
    if (bits & 2) o = FalseColorOf(saturate(c));
    if ((bits & 4) != 0 && SobelLuma(i.Uv) > F0.z) o = float3(1.0, 0.0, 0.0);
    if ((bits & 1) != 0 && Luma709(c) >= F0.y - 1e-6)
        o = lerp(o, frac((px.x + px.y) / 16.0) < 0.5 ? float3(1.0, 1.0, 1.0) : float3(0.0, 0.0, 0.0), 0.6);

    float w = max(1.0, s.y / 720.0);
    float3 guide = float3(0.9, 0.9, 0.9);
    if ((bits & 8) != 0 && OnRectEdge(px, float4((1.0 - F1.x) / 2.0, (1.0 - F1.x) / 2.0, F1.x, F1.x), s, w)) o = guide;
    if ((bits & 16) != 0 && OnRectEdge(px, float4((1.0 - F1.y) / 2.0, (1.0 - F1.y) / 2.0, F1.y, F1.y), s, w)) o = guide;
    if (bits & 32)
    {
        float2 d = abs(px - s / 2.0);
        float arm = F1.z * s.y / 2.0;
        if ((d.x <= arm && d.y <= w) || (d.y <= arm && d.x <= w)) o = guide;
    }
    float aspect = s.x / s.y;
    if ((bits & 64) != 0 && OnRectEdge(px, AspectFrameRect(2.39, aspect), s, w)) o = guide;
    if ((bits & 128) != 0 && OnRectEdge(px, AspectFrameRect(1.85, aspect), s, w)) o = guide;
    if ((bits & 256) != 0 && OnRectEdge(px, AspectFrameRect(4.0 / 3.0, aspect), s, w)) o = guide;
    return float4(saturate(o), 1.0);
}

/// F0: inner and outer radius in half-diagonals, darkest factor.
float4 PSVignette(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    float d = HalfDiagonals(i.Uv);
    float t = F0.y > F0.x ? saturate((d - F0.x) / (F0.y - F0.x)) : (d > F0.x ? 1.0 : 0.0);
    return float4(c.rgb * (1.0 + (F0.z - 1.0) * t), c.a);
}

/// F0: inner and outer radius in half-diagonals, strength. The soft copy (t1) toward the edges.
float4 PSEdgeBlend(VSOut i) : SV_Target
{
    float m = smoothstep(F0.x, F0.y, HalfDiagonals(i.Uv)) * F0.z;
    return lerp(Tap(Tex0, i.Uv), Tap(Tex1, i.Uv), saturate(m));
}

/// F0: focus row, band height, fade. No input: 0 inside the band, ramping to 1 over the fade.
float4 PSBandMask(VSOut i) : SV_Target
{
    float v = abs(i.Uv.y - F0.x) - F0.y / 2.0;
    float m = v <= 0.0 ? 0.0 : min(1.0, v / max(F0.z, 1e-4));
    return float4(m, m, m, 1.0);
}

/// F0: strength, bias, grain size in pixels, mono; F1.xy: frame offset. Overlay of k·noise + bias.
float4 PSGrain(VSOut i) : SV_Target
{
    float4 src = Tap(Tex0, i.Uv);
    float2 p = floor((i.Uv * Size0() + F1.xy) / max(F0.z, 1e-3));
    float n = Hash12(p);
    float3 grain = F0.w > 0.5 ? float3(n, n, n) : float3(n, Hash12(p + 17.13), Hash12(p + 43.71));
    float3 g = F0.x * grain + F0.y;
    float3 c = saturate(Unpremultiply(src));
    float3 o = c < 0.5 ? 2.0 * c * g : 1.0 - 2.0 * (1.0 - c) * (1.0 - g);
    return Premultiply(saturate(o), src.a);
}

/// F0: visible rect (x, y, w, h); black bars outside it.
float4 PSAspect(VSOut i) : SV_Target
{
    bool inside = all(i.Uv >= F0.xy) && all(i.Uv <= F0.xy + F0.zw);
    return inside ? Tap(Tex0, i.Uv) : float4(0.0, 0.0, 0.0, 1.0);
}

/// H[0]: blob count, level, flare flag, aspect; blob k: H[1 + 2k] centre (x, y), radius, strength,
/// H[2 + 2k] colour. Soft colour pools added over the picture.
float4 PSLeaks(VSOut i) : SV_Target
{
    float4 c = Tap(Tex0, i.Uv);
    float3 glow = 0.0;
    int count = min((int)H[0].x, 5);
    [loop]
    for (int k = 0; k < count; k++)
    {
        float4 b = H[1 + 2 * k];
        float d = length((i.Uv - b.xy) * float2(H[0].w, 1.0)) / max(b.z, 1e-4);
        float f = saturate(1.0 - d);
        glow += H[2 + 2 * k].rgb * b.w * f * f * (3.0 - 2.0 * f);
    }
    return float4(saturate(c.rgb + glow * H[0].y * c.a), c.a);
}

/// F0: shake dx, dy (fractions of the frame), scale, mono; F1: spotlight on, spotlight radius in
/// pixels, spotlight strength, glitch split (of the width); F2: dip, strobe, flash alphas,
/// desaturation; F3: tint colour, tint alpha.
float4 PSImpact(VSOut i) : SV_Target
{
    float2 s = Size0();
    float2 uv = 0.5 + (i.Uv - 0.5) / max(F0.z, 1e-3) - F0.xy;
    if (F1.w != 0.0)
    {
        // Odd and even eight-pixel rows drawn the split apart.
        float row = floor(i.Uv.y * s.y / 8.0);
        uv.x += (fmod(row, 2.0) >= 1.0 ? 0.5 : -0.5) * F1.w;
    }
    float4 src = Tap(Tex0, uv);
    float3 c = Unpremultiply(src);
    float l = Luma709(c);
    if (F0.w > 0.5) c = l;
    c = lerp(c, l, saturate(F2.w));
    c = lerp(c, F3.rgb, saturate(F3.w));
    if (F1.x > 0.5)
    {
        float d = length(i.Uv * s - s / 2.0);
        c *= 1.0 - F1.z * smoothstep(F1.y, F1.y * 1.25 + 1.0, d);
    }
    c = lerp(c, 1.0, saturate(F2.y));
    c = lerp(c, 1.0, saturate(F2.z));
    c = lerp(c, 0.0, saturate(F2.x));
    return Premultiply(saturate(c), src.a);
}
