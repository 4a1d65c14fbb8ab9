// Common: shared definitions for every program. Joined first, so the later fragments see all of it.
// Samplers follow the C# bindings: slot 0 linear, slot 1 point, both clamped.
// Textures hold premultiplied BGRA; colour work runs on straight colour and premultiplies again.

SamplerState LinearSampler : register(s0);
SamplerState PointSampler : register(s1);

static const float PI = 3.14159265;

struct VSOut
{
    float4 Pos : SV_Position;
    float2 Uv : TEXCOORD0;
};

/// Bilinear tap of the top level. SampleLevel keeps taps legal inside per-pixel loops and branches;
/// every texture the compositor binds has a single level.
float4 Tap(Texture2D tex, float2 uv) { return tex.SampleLevel(LinearSampler, uv, 0); }

float Luma709(float3 c) { return dot(c, float3(0.2126, 0.7152, 0.0722)); }

float3 Unpremultiply(float4 c) { return c.a > 0.0 ? c.rgb / c.a : float3(0.0, 0.0, 0.0); }

float4 Premultiply(float3 rgb, float a) { return float4(rgb * a, a); }

/// Pseudo-random value in [0, 1) from a 2D point.
float Hash12(float2 p)
{
    float n = sin(dot(p, float2(12.9898, 78.233))) * 43758.5453;
    return frac(n);
}

/// Source uv for an output uv under a quarter-turn rotation (0..3, clockwise) of the picture.
float2 RotateQuarterUv(float2 uv, int turns)
{
    if (turns == 1) return float2(uv.y, 1.0 - uv.x);
    if (turns == 2) return float2(1.0 - uv.x, 1.0 - uv.y);
    if (turns == 3) return float2(1.0 - uv.y, uv.x);
    return uv;
}

/// Whole quarter turns (0..3) from degrees.
int QuarterTurns(float degrees)
{
    int t = (int)round(degrees / 90.0);
    return ((t % 4) + 4) % 4;
}

/// Blackbody white at a temperature in kelvin (polynomial approximation).
float3 KelvinWhite(float kelvin)
{
    float t = clamp(kelvin, 1000.0, 40000.0) / 100.0;
    float red = t <= 66.0 ? 255.0 : 329.698727446 * pow(t - 60.0, -0.1332047592);
    float green = t <= 66.0 ? 99.4708025861 * log(t) - 161.1195681661
                            : 288.1221695283 * pow(t - 60.0, -0.0755148492);
    float blue = t >= 66.0 ? 255.0 : (t <= 19.0 ? 0.0 : 138.5177312231 * log(t - 10.0) - 305.0447927307);
    return saturate(float3(red, green, blue) / 255.0);
}

/// Four-segment Catmull-Rom tone curve through (0, .25+sh, .5+(sh+hi)/2, .75+hi, 1).
float ToneCurve(float x, float shadows, float highlights)
{
    if (x <= 0.0 || x >= 1.0) return x;
    float sh = shadows * 0.2, hi = highlights * 0.2;
    float k[5] = { 0.0, 0.25 + sh, 0.5 + (sh + hi) / 2.0, 0.75 + hi, 1.0 };
    int i = min(3, (int)(x / 0.25));
    float t = (x - i * 0.25) / 0.25;
    float p0 = k[i], p1 = k[i + 1];
    float m0 = i > 0 ? k[max(i - 1, 0)] : 2.0 * p0 - p1;
    float m2 = i < 3 ? k[min(i + 2, 4)] : 2.0 * p1 - p0;
    return 0.5 * (2.0 * p0 + (-m0 + p1) * t + (2.0 * m0 - 5.0 * p0 + 4.0 * p1 - m2) * t * t
        + (-m0 + 3.0 * p0 - 3.0 * p1 + m2) * t * t * t);
}

/// The picture recipe on straight colour, in the order of the CPU reference. The sixteen packed
/// values: brightness, saturation, gamma, exposure EV; temperature, tint, contrast, highlights;
/// shadows, vibrance, hue (radians), sepia; invert, vignette, sharpness, 0.
float3 ApplyPicture(float3 c, float4 k0, float4 k1, float4 k2, bool invert, float vignette, float2 uv)
{
    float brightness = k0.x, saturation = k0.y, gammaPower = k0.z, exposure = k0.w;
    float temperature = k1.x, tint = k1.y, contrast = k1.z, highlights = k1.w;
    float shadows = k2.x, vibrance = k2.y, hue = k2.z, sepia = k2.w;

    if (brightness != 0.0 || saturation != 1.0 || contrast != 1.0)
    {
        float l = Luma709(c);
        c = l + (c - l) * saturation + brightness;
        if (contrast != 1.0) c = (c - 0.5) * contrast + 0.5;
    }
    if (highlights != 0.0 || shadows != 0.0)
        c = float3(ToneCurve(c.r, shadows, highlights), ToneCurve(c.g, shadows, highlights), ToneCurve(c.b, shadows, highlights));
    if (temperature != 0.0 || tint != 0.0)
    {
        float3 m = KelvinWhite(6500.0) / KelvinWhite(6500.0 + 2500.0 * temperature);
        c = c * m * float3(1.0, 1.0 - 0.15 * tint, 1.0);
    }
    if (vibrance != 0.0)
    {
        float mx = max(c.r, max(c.g, c.b));
        float avg = (c.r + c.g + c.b) / 3.0;
        float adj = (mx - avg) * (-vibrance * 3.0);
        c = c + (mx - c) * adj;
    }
    if (hue != 0.0)
    {
        float y = dot(c, float3(0.299, 0.587, 0.114));
        float i = dot(c, float3(0.596, -0.274, -0.322));
        float q = dot(c, float3(0.211, -0.523, 0.312));
        float cs = cos(hue), sn = sin(hue);
        float i2 = i * cs - q * sn, q2 = i * sn + q * cs;
        c = float3(y + 0.956 * i2 + 0.621 * q2, y - 0.272 * i2 - 0.647 * q2, y - 1.106 * i2 + 1.703 * q2);
    }
    if (gammaPower != 1.0) c = pow(max(c, 0.0), gammaPower);
    if (exposure != 0.0) c = c * exp2(exposure);
    if (sepia != 0.0)
    {
        float3 s = float3(dot(c, float3(0.393, 0.769, 0.189)), dot(c, float3(0.349, 0.686, 0.168)), dot(c, float3(0.272, 0.534, 0.131)));
        c = c + (s - c) * sepia;
    }
    if (invert) c = 1.0 - c;
    if (vignette != 0.0)
    {
        float2 d = (uv - 0.5) * 2.0;
        float r2 = dot(d, d) / 2.0;
        c = c * saturate(1.0 - vignette * r2 * r2);
    }
    return c;
}

/// Unsharp mask on one texture: the centre plus a gain times its difference from the four
/// neighbours one texel away.
float4 SampleSharpened(Texture2D tex, float2 uv, float sharpness)
{
    float4 c = Tap(tex, uv);
    if (sharpness <= 0.0) return c;
    float w, h;
    tex.GetDimensions(w, h);
    float2 t = 1.0 / float2(w, h);
    float4 n = Tap(tex, uv + float2(t.x, 0.0)) + Tap(tex, uv - float2(t.x, 0.0))
             + Tap(tex, uv + float2(0.0, t.y)) + Tap(tex, uv - float2(0.0, t.y));
    float gain = 2.0 * sharpness;   // PictureConstants.SharpenGain
    float3 s = c.rgb + (c.rgb - n.rgb * 0.25) * gain;
    return float4(clamp(s, 0.0, c.a), c.a);
}
