// Blend: the layer blend modes (LayerBlendMode, Normal = 0 … Luminosity = 26) on straight colour,
// b the backdrop and s the layer, and the compositing of the result over the backdrop.

float3 BlendMultiply(float3 b, float3 s) { return b * s; }
float3 BlendScreen(float3 b, float3 s) { return b + s - b * s; }
float3 BlendHardLight(float3 b, float3 s) { return s <= 0.5 ? BlendMultiply(b, 2.0 * s) : BlendScreen(b, 2.0 * s - 1.0); }

float3 BlendColorDodge(float3 b, float3 s)
{
    float3 zero = 0.0, one = 1.0;
    return b <= zero ? zero : (s >= one ? one : min(one, b / max(1.0 - s, 1e-5)));
}

float3 BlendColorBurn(float3 b, float3 s)
{
    float3 zero = 0.0, one = 1.0;
    return b >= one ? one : (s <= zero ? zero : 1.0 - min(one, (1.0 - b) / max(s, 1e-5)));
}

float3 BlendSoftLight(float3 b, float3 s)
{
    float3 d = b <= 0.25 ? ((16.0 * b - 12.0) * b + 4.0) * b : sqrt(b);
    return s <= 0.5 ? b - (1.0 - 2.0 * s) * b * (1.0 - b) : b + (2.0 * s - 1.0) * (d - b);
}

float3 BlendVividLight(float3 b, float3 s)
{
    return s <= 0.5 ? BlendColorBurn(b, 2.0 * s) : BlendColorDodge(b, 2.0 * s - 1.0);
}

float3 BlendPinLight(float3 b, float3 s)
{
    return s <= 0.5 ? min(b, 2.0 * s) : max(b, 2.0 * s - 1.0);
}

// Non-separable helpers (luminosity and saturation keep or take one side's).
float BlendLum(float3 c) { return dot(c, float3(0.3, 0.59, 0.11)); }

float3 BlendClipColor(float3 c)
{
    float l = BlendLum(c);
    float n = min(c.r, min(c.g, c.b));
    float x = max(c.r, max(c.g, c.b));
    if (n < 0.0) c = l + (c - l) * l / max(l - n, 1e-5);
    if (x > 1.0) c = l + (c - l) * (1.0 - l) / max(x - l, 1e-5);
    return c;
}

float3 BlendSetLum(float3 c, float l) { return BlendClipColor(c + (l - BlendLum(c))); }

float BlendSat(float3 c) { return max(c.r, max(c.g, c.b)) - min(c.r, min(c.g, c.b)); }

float3 BlendSetSat(float3 c, float s)
{
    float mn = min(c.r, min(c.g, c.b));
    float mx = max(c.r, max(c.g, c.b));
    return mx > mn ? (c - mn) * s / (mx - mn) : float3(0.0, 0.0, 0.0);
}

/// The blended colour B(b, s) for a mode.
float3 BlendColor(int mode, float3 b, float3 s)
{
    switch (mode)
    {
        case 2: return min(b, s);                                               // Darken
        case 3: return BlendMultiply(b, s);                                     // Multiply
        case 4: return BlendColorBurn(b, s);                                    // ColorBurn
        case 5: return max(b + s - 1.0, 0.0);                                   // LinearBurn
        case 6: return BlendLum(s) < BlendLum(b) ? s : b;                       // DarkerColor
        case 7: return max(b, s);                                               // Lighten
        case 8: return BlendScreen(b, s);                                       // Screen
        case 9: return BlendColorDodge(b, s);                                   // ColorDodge
        case 10: return min(b + s, 1.0);                                        // Add
        case 11: return BlendLum(s) > BlendLum(b) ? s : b;                      // LighterColor
        case 12: return BlendHardLight(s, b);                                   // Overlay
        case 13: return BlendSoftLight(b, s);                                   // SoftLight
        case 14: return BlendHardLight(b, s);                                   // HardLight
        case 15: return BlendVividLight(b, s);                                  // VividLight
        case 16: return saturate(b + 2.0 * s - 1.0);                            // LinearLight
        case 17: return BlendPinLight(b, s);                                    // PinLight
        case 18: return step(0.5, BlendVividLight(b, s));                       // HardMix
        case 19: return abs(b - s);                                             // Difference
        case 20: return b + s - 2.0 * b * s;                                    // Exclusion
        case 21: return max(b - s, 0.0);                                        // Subtract
        case 22: return min(b / max(s, 1e-5), 1.0);                             // Divide
        case 23: return BlendSetLum(BlendSetSat(s, BlendSat(b)), BlendLum(b));  // Hue
        case 24: return BlendSetLum(BlendSetSat(b, BlendSat(s)), BlendLum(b));  // Saturation
        case 25: return BlendSetLum(s, BlendLum(b));                            // Color
        case 26: return BlendSetLum(b, BlendLum(s));                            // Luminosity
        default: return s;                                                      // Normal, Dissolve
    }
}

/// The layer (premultiplied) blended over the backdrop (premultiplied) under a mode, premultiplied.
/// Dissolve shows the layer opaque where a per-pixel random value falls under its alpha.
float4 BlendOver(int mode, float4 backdrop, float4 layer, float2 pixel)
{
    if (mode == 1)
    {
        float keep = Hash12(floor(pixel)) < layer.a ? 1.0 : 0.0;
        float4 s = float4(Unpremultiply(layer), 1.0) * keep;
        return s + backdrop * (1.0 - s.a);
    }
    float3 cb = Unpremultiply(backdrop), cs = Unpremultiply(layer);
    float ba = backdrop.a, la = layer.a;
    float3 mixed = (1.0 - ba) * cs + ba * saturate(BlendColor(mode, cb, cs));
    float3 rgb = la * mixed + (1.0 - la) * backdrop.rgb;
    return float4(rgb, la + ba * (1.0 - la));
}
