using Vortice.Direct3D11;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using BufferDescription = Vortice.Direct3D11.BufferDescription;
namespace PelvaLia.Media.Compositor;

/// <summary>Buffer and sampler descriptions used when setting up the GPU effect path.</summary>
public sealed partial class EffectsGpu
{
    /// <summary>Sets up the fullscreen pipeline on the device: the shared vertex shader, the three
    /// constant buffers (16, 16 and 64 floats), opaque blending, no culling, and the bilinear and
    /// point samplers.</summary>
    public EffectsGpu(ID3D11Device device, ID3D11DeviceContext ctx)
    {
        _device = device;
        _ctx = ctx;
        _vs = device.CreateVertexShader(CompiledPixelShader("VSFull"));
        _cbF = Buf(16, device);
        _cbG = Buf(16, device);
        _cbH = Buf(64, device);
        var opaque = new BlendDescription();
        opaque.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = false,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _opaque = device.CreateBlendState(opaque);
        _raster = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { DepthClipEnable = false });
        _linear = device.CreateSamplerState(Bilinear(Vortice.Direct3D11.Filter.MinMagMipLinear));
        _point = device.CreateSamplerState(Bilinear(Vortice.Direct3D11.Filter.MinMagMipPoint));
    }

    /// <summary>
    /// floats must be a multiple of 4, since Direct3D 11 constant buffers are sized in 16-byte
    /// steps; 16 floats give 64 bytes.
    /// </summary>
    private static ID3D11Buffer Buf(int floats, ID3D11Device device)
    {
        return device.CreateBuffer(new BufferDescription((uint)(floats * 4),
            Vortice.Direct3D11.BindFlags.ConstantBuffer, ResourceUsage.Default));
    }

    /// <summary>
    /// Clamp on every axis, so taps past an edge repeat the border texel instead of wrapping; the
    /// LOD range is open.
    /// </summary>
    internal static Vortice.Direct3D11.SamplerDescription Bilinear(Vortice.Direct3D11.Filter f)
        => new(f, Vortice.Direct3D11.TextureAddressMode.Clamp, Vortice.Direct3D11.TextureAddressMode.Clamp,
            Vortice.Direct3D11.TextureAddressMode.Clamp, 0, 1, Vortice.Direct3D11.ComparisonFunction.Never,
            float.MinValue, float.MaxValue);
}
