/*
 * Uploads BGRA pixel rows into a Direct3D 11 texture that this object owns. It recreates the
 * texture and its shader resource view whenever the incoming size changes, and exposes the current
 * view with its size as a SourceTexture. Current stays null until Update has received a positive
 * size at least once.
 */
using PelvaLia.Media.Compositor;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace PelvaLia.Media.Graphics;

// Producer-side GPU texture from BGRA32 bytes. Only the shader
// resource view crosses the seam; ownership of the texture stays here.
public sealed class BgraTexture : IDisposable
{
    private readonly ID3D11Device _device;
    private ID3D11Texture2D? _texture;
    private ID3D11ShaderResourceView? _srv;

    public BgraTexture(ID3D11Device device) => _device = device;

    public int Width { get; private set; }
    public int Height { get; private set; }

    public SourceTexture? Current => _srv is null
        ? null : new SourceTexture(_srv, Width, Height);

    public unsafe void Update(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // A zero or negative size leaves the existing texture, size and Current unchanged.
        if (width <= 0 || height <= 0) return;
        // The texture is rebuilt on the first frame or on a size change. Same-size frames reuse
        // the texture and only copy pixels into it.
        if (_texture is null || width != Width || height != Height)
            Recreate(width, height);
        // The span is pinned so the pointer stays valid during the copy. The stride is the number
        // of bytes per source row, and the null box writes the whole of subresource 0.
        fixed (byte* p = &bgra.GetPinnableReference())
            _device.ImmediateContext.UpdateSubresource(
                _texture!, 0, null, (nint)p, (uint)stride, 0);
    }

    private void Recreate(int width, int height)
    {
        // The view refers to the old texture, so both are released before their replacements are
        // made.
        _srv?.Dispose();
        _texture?.Dispose();
        _texture = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height,
            MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = Vortice.Direct3D11.ResourceUsage.Default,
            BindFlags = Vortice.Direct3D11.BindFlags.ShaderResource,
        });
        _srv = _device.CreateShaderResourceView(_texture);
        Width = width;
        Height = height;
    }

    public static BgraTexture FromPixels(ID3D11Device device,
        ReadOnlySpan<byte> bgra, int width, int height)
    {
        var t = new BgraTexture(device);
        // Assumes tightly packed rows. For example, a width of 640 gives a stride of 2560 bytes.
        t.Update(bgra, width, height, width * 4);
        return t;
    }

    /// <summary>
    /// With the fields nulled, Current returns null, and a later Update rebuilds the texture
    /// because _texture is null.
    /// </summary>
    public void Dispose()
    {
        _srv?.Dispose();
        _texture?.Dispose();
        _srv = null;
        _texture = null;
    }
}
