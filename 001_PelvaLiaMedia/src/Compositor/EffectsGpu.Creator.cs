using Vortice.Direct3D11;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using BufferDescription = Vortice.Direct3D11.BufferDescription;
namespace PelvaLia.Media.Compositor;

/// <summary>Buffer and sampler descriptions used when setting up the GPU effect path.</summary>
public sealed partial class EffectsGpu
{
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
