namespace PelvaLia.Core.Cameras;

/// <summary>
/// One frame of four-byte pixels; <see cref="Order"/> says where each channel sits.
/// </summary>
public readonly record struct BgraFrame(ReadOnlyMemory<byte> Data, int Width, int Height, int Stride, PixelOrder Order = PixelOrder.Bgra)
{
    /// <summary>A tightly packed BGRA frame filled with one colour.</summary>
    public static BgraFrame Solid(int width, int height, byte b, byte g, byte r, byte a = 255)
    {
        var data = new byte[width * height * 4];
        for (var i = 0; i < data.Length; i += 4)
        {
            data[i] = b;
            data[i + 1] = g;
            data[i + 2] = r;
            data[i + 3] = a;
        }

        // The stride is width × 4 with no row padding. Example: a 2 × 1 frame is 8 bytes with a
        // stride of 8.
        return new BgraFrame(data, width, height, width * 4, PixelOrder.Bgra);
    }
}
