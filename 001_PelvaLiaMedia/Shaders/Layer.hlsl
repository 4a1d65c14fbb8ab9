// Layer: one layer quad (Draw(4) as a triangle strip, no vertex buffer) over its canvas bounds,
// sampling the source through the layer geometry of LayerShaderParams.Map.
// Constants at b0 for both stages: the 96 floats of LayerConstants.Pack, one float4 per row.
// Inputs: t0 source, t1 backdrop copy (blend modes), t2 chroma-key cube, t3 blurred plate
// (letterbox and privacy), t4 green-screen replacement.

cbuffer LayerConstants : register(b0)
{
    float4 CanvasBounds;      // 0: x, y, width, height in canvas pixels
    float4 Sizes;             // 1: canvas width, height, frame width, height
    float4 CanvasToFrame0;    // 2: canvas → frame matrix, first row
    float4 CanvasToFrame1;    // 3: second row
    float4 CanvasToFrame2;    // 4: third row (perspective)
    float4 Roll;              // 5: roll cos, roll sin, roll inverse scale, opacity
    float4 Crop;              // 6: normalised crop x, y, w, h
    float4 CropInfo;          // 7: crop pixel width, height, fit mode, letterbox style
    float4 SourceInfo;        // 8: source width, height, rotation degrees, flags
    float4 BlendInfo;         // 9: blend mode, green-screen fade level, privacy rect count, 0
    float4 Picture[4];        // 10–13: PictureConstants.Pack
    float4 Privacy[8];        // 14–21: privacy rects (x, y, w, h) in the layer's 0–1 space
    float4 LayerPad[2];       // 22–23: zero
};

Texture2D LayerSource : register(t0);
Texture2D LayerBackdrop : register(t1);
Texture3D LayerChromaCube : register(t2);
Texture2D LayerPlate : register(t3);
Texture2D LayerReplacement : register(t4);

// Row 8's flag bits (LayerConstants.LayerFlags).
static const int FlagReflectHorizontal = 1;
static const int FlagReflectVertical = 2;
static const int FlagInvert = 4;
static const int FlagGreenScreen = 8;
static const int FlagReplacement = 16;

struct LayerVSOut
{
    float4 Pos : SV_Position;
    float2 Canvas : TEXCOORD0;
};

LayerVSOut VSLayer(uint id : SV_VertexID)
{
    LayerVSOut o;
    float2 corner = float2(id & 1, id >> 1);
    float2 p = CanvasBounds.xy + corner * CanvasBounds.zw;
    o.Canvas = p;
    o.Pos = float4(p / Sizes.xy * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
    return o;
}

/// LayerGeometry.FitUv: the fit-mode uv of a frame-local point (0 Fill, 1 Fit, 2 Stretch, 3 Center).
float2 LayerFitUv(int mode, float2 l, float2 frame, float2 content)
{
    if (mode == 2 || content.x <= 0.0 || content.y <= 0.0) return l / frame;
    float2 k = frame / content;
    float s = mode == 0 ? max(k.x, k.y) : min(k.x, k.y);
    return 0.5 + (l - frame / 2.0) / (content * s);
}

/// Source texture uv for a uv of the effected picture: reflections, then the quarter turn.
float2 LayerSourceUv(float2 uv, int flags)
{
    if (flags & FlagReflectHorizontal) uv.x = 1.0 - uv.x;
    if (flags & FlagReflectVertical) uv.y = 1.0 - uv.y;
    return RotateQuarterUv(uv, QuarterTurns(SourceInfo.z));
}

float4 PSLayer(LayerVSOut i) : SV_Target
{
    float3 h = float3(i.Canvas, 1.0);
    float2 frame = float2(dot(CanvasToFrame0.xyz, h), dot(CanvasToFrame1.xyz, h)) / dot(CanvasToFrame2.xyz, h);
    float2 size = Sizes.zw;
    // Half-open frame bounds; the negated test also drops NaN from the perspective divide.
    if (!(frame.x >= 0.0 && frame.y >= 0.0 && frame.x < size.x && frame.y < size.y)) discard;
    float2 frameUv = frame / size;

    // Roll: the layer behind the fixed viewport is turned and scaled about the frame centre.
    float2 d = frame - size / 2.0;
    float2 l = size / 2.0 + float2(d.x * Roll.x - d.y * Roll.y, d.x * Roll.y + d.y * Roll.x) * Roll.z;
    int fit = (int)CropInfo.z;
    float2 fitUv = LayerFitUv(fit, l, size, CropInfo.xy);
    bool outside = any(fitUv < 0.0) || any(fitUv > 1.0);
    if (outside && fit == 3) { fitUv = saturate(fitUv); outside = false; }
    int flags = (int)SourceInfo.w;

    float4 color = 0.0;
    if (outside)
    {
        // Letterbox bars: 0 none, 1 the blurred plate filling the frame, 2 black.
        int letterbox = (int)CropInfo.w;
        if (letterbox == 2) color = float4(0.0, 0.0, 0.0, 1.0);
        else if (letterbox == 1)
        {
            float2 fill = saturate(LayerFitUv(0, l, size, CropInfo.xy));
            color = Tap(LayerPlate, LayerSourceUv(Crop.xy + fill * Crop.zw, flags));
        }
        else discard;
    }
    else
    {
        float2 uv = LayerSourceUv(Crop.xy + fitUv * Crop.zw, flags);
        color = SampleSharpened(LayerSource, uv, Picture[3].z);

        // Privacy rects show the blurred plate.
        int count = min((int)BlendInfo.z, 8);
        [loop]
        for (int k = 0; k < count; k++)
        {
            float4 r = Privacy[k];
            if (all(fitUv >= r.xy) && all(fitUv <= r.xy + r.zw)) color = Tap(LayerPlate, uv);
        }

        float3 rgb = Unpremultiply(color);
        float alpha = color.a;
        float keyed = 1.0;
        if (flags & FlagGreenScreen)
        {
            // The cube holds the key alpha at each straight colour, red fastest.
            float n, nh, nd;
            LayerChromaCube.GetDimensions(n, nh, nd);
            float3 uvw = saturate(rgb) * ((n - 1.0) / n) + 0.5 / n;
            keyed = LayerChromaCube.SampleLevel(LinearSampler, uvw, 0).a;
        }
        rgb = saturate(ApplyPicture(rgb, Picture[0], Picture[1], Picture[2], (flags & FlagInvert) != 0, Picture[3].y, frameUv));
        color = Premultiply(rgb, alpha * keyed);
        // The replacement fills the frame behind the keyed subject.
        if (flags & FlagReplacement) color += Tap(LayerReplacement, frameUv) * (1.0 - color.a);
    }

    color *= saturate(Roll.w);
    int mode = (int)BlendInfo.x;
    if (mode == 0) return color;
    float4 backdrop = LayerBackdrop.Load(int3(i.Pos.xy, 0));
    return BlendOver(mode, backdrop, color, i.Pos.xy);
}
