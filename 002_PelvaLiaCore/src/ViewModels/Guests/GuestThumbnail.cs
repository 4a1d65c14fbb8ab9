using System;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.ViewModels.Guests;

/// <summary>
/// Shrinks a live frame to a small picture, sampled nearest-neighbour into a fresh buffer, so
/// the picture does not depend on the camera reusing its own buffer.
/// </summary>
public static class GuestThumbnail
{
    /// <summary>A bgra32 picture of the given size, or null when a size is not positive.</summary>
    public static byte[]? Render(BgraFrame frame, int width, int height)
    {
        // A frame with no width or height would make scale zero and divide by zero below, so it
        // returns null just like an empty box.
        if (width <= 0 || height <= 0 || frame.Width <= 0 || frame.Height <= 0) return null;

        // Fit inside the box, letterboxed with black, so the face is not stretched.
        var scale = Math.Min((double)width / frame.Width, (double)height / frame.Height);
        // Example: a 1920×1080 frame into a 160×160 box gives scale 1/12, a 160×90 picture and
        // offY 35, so 35 black rows above it and 35 below.
        var drawW = Math.Max(1, (int)Math.Round(frame.Width * scale));
        var drawH = Math.Max(1, (int)Math.Round(frame.Height * scale));
        var offX = (width - drawW) / 2;
        var offY = (height - drawH) / 2;

        var output = new byte[width * height * 4];
        // The new buffer is all zero, which is black; setting only the alpha bytes makes the
        // letterbox bars opaque black.
        for (var i = 3; i < output.Length; i += 4) output[i] = 255;

        var src = frame.Data.Span;
        for (var y = 0; y < drawH; y++)
        {
            // Samples at the pixel centre and clamps to the last row, so rounding never reads past
            // the frame.
            var sy = Math.Min(frame.Height - 1, (int)((y + 0.5) / scale));

            for (var x = 0; x < drawW; x++)
            {
                var sx = Math.Min(frame.Width - 1, (int)((x + 0.5) / scale));
                // Rows are Stride bytes apart, which need not equal Width × 4.
                var s = sy * frame.Stride + sx * 4;
                var o = ((offY + y) * width + offX + x) * 4;

                // Output is always BGRA with alpha left at 255. Rgba swaps the first and third
                // bytes, and any other order takes blue, green and red from bytes 3, 2 and 1.
                if (frame.Order == PixelOrder.Bgra) { output[o] = src[s]; output[o + 1] = src[s + 1]; output[o + 2] = src[s + 2]; }
                else if (frame.Order == PixelOrder.Rgba) { output[o] = src[s + 2]; output[o + 1] = src[s + 1]; output[o + 2] = src[s]; }
                else { output[o] = src[s + 3]; output[o + 1] = src[s + 2]; output[o + 2] = src[s + 1]; }
            }
        }

        return output;
    }
}
