/*
 * Loads a tile image into an Image control. Stills decode straight from the file path at the
 * requested width, while videos use the storage thumbnail API. A missing file, a null thumbnail or
 * any caught I/O, access, argument or COM error leaves the target's source unchanged.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using PelvaLia.Core.Media;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace PelvaLia.App.Panels.Media;

// Decode-to-fit thumbnail loader; errors degrade to an empty tile.
internal static class MediaThumbs
{
    public static async Task Load(MediaItem item, Image target, int pixelWidth)
    {
        try
        {
            if (!item.FileExists) return;
            if (!item.IsVideo)
            {
                target.Source = new BitmapImage(new Uri(item.FilePath)) { DecodePixelWidth = pixelWidth };
                return;
            }

            var file = await StorageFile.GetFileFromPathAsync(item.FilePath);
            // The requested size is capped, so a width of 2000 asks for 1024.
            StorageItemThumbnail? thumb = await file.GetThumbnailAsync(ThumbnailMode.VideosView,
                (uint)Math.Min(1024, pixelWidth));
            if (thumb is null) return;
            // The stream is disposed only after SetSourceAsync has finished reading it.
            using (thumb)
            {
                var img = new BitmapImage();
                await img.SetSourceAsync(thumb);
                target.Source = img;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or ArgumentException or System.Runtime.InteropServices.COMException) { }
    }
}
