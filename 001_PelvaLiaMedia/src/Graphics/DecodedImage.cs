namespace PelvaLia.Media.Graphics;

/// <summary>A decoded image as premultiplied BGRA32 pixels.</summary>
public sealed record DecodedImage(byte[] Bgra, int Width, int Height)
{
    /// <summary>Bytes per pixel row.</summary>
    public int Stride => Width * 4;
}
