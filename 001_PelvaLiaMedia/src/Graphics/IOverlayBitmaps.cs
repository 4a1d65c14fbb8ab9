using Vortice.Direct2D1;

namespace PelvaLia.Media.Graphics;

/// <summary>
/// GPU bitmaps for transform-space overlay source keys. The compositor imports these live source
/// texture keys; PNG file:// keys remain the responsibility of <see cref="IOverlayImageCache"/>.
/// </summary>
public interface IOverlayBitmaps
{
    /// <summary>
    /// Null means no bitmap for this source; check it before using width and height.
    /// </summary>
    ID2D1Bitmap? Get(ID2D1DeviceContext context, string source, out int width, out int height);
}
