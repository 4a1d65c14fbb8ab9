// Stand-in for Win2D (Microsoft.Graphics.Canvas), a GPU renderer that is not served here: a plain replacement
// with only the members PelvaLia.App calls (Panels/Scenes/Win2DTemplateRenderer.cs). Render targets are CPU pixel
// buffers; Clear, solid axis-aligned rectangle fills, DrawImage and PNG saving do real work, while shapes,
// gradients, geometry and text leave the pixels as they are. Text layout is measured from the font size alone.
using System.IO.Compression;
using System.Numerics;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;

namespace Microsoft.Graphics.Canvas
{
    /// <summary>Something that can create canvas resources (the device, or a drawing session).</summary>
    public interface ICanvasResourceCreator
    {
        CanvasDevice Device { get; }
    }

    /// <summary>An image that a drawing session can draw.</summary>
    public interface ICanvasImage : IDisposable
    {
    }

    /// <summary>The (CPU) device shared by everything drawn in this process.</summary>
    public sealed class CanvasDevice : ICanvasResourceCreator
    {
        private static readonly CanvasDevice Shared = new();

        public CanvasDevice Device => this;

        public static CanvasDevice GetSharedDevice() => Shared;
    }

    /// <summary>File formats a bitmap can be saved in.</summary>
    public enum CanvasBitmapFileFormat
    {
        Auto, Bmp, Png, Jpeg, Tiff, Gif, JpegXR,
    }

    /// <summary>How drawn pixels combine with those already in the target.</summary>
    public enum CanvasBlend
    {
        SourceOver, Copy, Min, Add,
    }

    /// <summary>An offscreen target of straight-alpha RGBA pixels.</summary>
    public sealed class CanvasRenderTarget : ICanvasImage, ICanvasResourceCreator
    {
        internal readonly int PixelWidth, PixelHeight;
        internal readonly byte[] Pixels;

        public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
        {
            Device = resourceCreator.Device;
            float s = dpi / 96f;
            PixelWidth = Math.Max(1, (int)Math.Round(width * s));
            PixelHeight = Math.Max(1, (int)Math.Round(height * s));
            Pixels = new byte[PixelWidth * PixelHeight * 4];
        }

        public CanvasDevice Device { get; }

        public CanvasDrawingSession CreateDrawingSession() => new(this);

        /// <summary>Writes the pixels to the stream in the given format (PNG is the one written here).</summary>
        public async Task SaveAsync(IRandomAccessStream stream, CanvasBitmapFileFormat fileFormat)
        {
            if (fileFormat is not (CanvasBitmapFileFormat.Png or CanvasBitmapFileFormat.Auto))
                throw new NotSupportedException($"The Win2D stand-in saves PNG only, not {fileFormat}.");
            byte[] png = Png.Encode(Pixels, PixelWidth, PixelHeight);
            using var writer = new DataWriter(stream);
            writer.WriteBytes(png);
            await writer.StoreAsync();
            await writer.FlushAsync();
            writer.DetachStream();
        }

        public void Dispose() { }
    }

    /// <summary>Draws onto a render target.</summary>
    public sealed class CanvasDrawingSession : ICanvasResourceCreator, IDisposable
    {
        private readonly CanvasRenderTarget _target;

        internal CanvasDrawingSession(CanvasRenderTarget target) => _target = target;

        public CanvasDevice Device => _target.Device;
        public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
        public CanvasBlend Blend { get; set; } = CanvasBlend.SourceOver;

        public void Clear(Color color)
        {
            var px = _target.Pixels;
            for (int i = 0; i < px.Length; i += 4)
            {
                px[i] = color.R; px[i + 1] = color.G; px[i + 2] = color.B; px[i + 3] = color.A;
            }
        }

        public void FillRectangle(float x, float y, float w, float h, Color color)
        {
            // Only scale and translation are honoured: a rotated transform fills the bounding box.
            var a = Vector2.Transform(new Vector2(x, y), Transform);
            var b = Vector2.Transform(new Vector2(x + w, y + h), Transform);
            int x0 = Math.Clamp((int)MathF.Round(MathF.Min(a.X, b.X)), 0, _target.PixelWidth);
            int x1 = Math.Clamp((int)MathF.Round(MathF.Max(a.X, b.X)), 0, _target.PixelWidth);
            int y0 = Math.Clamp((int)MathF.Round(MathF.Min(a.Y, b.Y)), 0, _target.PixelHeight);
            int y1 = Math.Clamp((int)MathF.Round(MathF.Max(a.Y, b.Y)), 0, _target.PixelHeight);
            for (int py = y0; py < y1; py++)
                for (int px = x0; px < x1; px++)
                    Put((py * _target.PixelWidth + px) * 4, color.R, color.G, color.B, color.A);
        }

        public void FillRectangle(float x, float y, float w, float h, Brushes.ICanvasBrush brush) { }
        public void FillEllipse(float centerX, float centerY, float radiusX, float radiusY, Color color) { }
        public void DrawLine(Vector2 point0, Vector2 point1, Color color, float strokeWidth) { }
        public void FillRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color) { }
        public void DrawRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color, float strokeWidth) { }
        public void FillGeometry(Geometry.CanvasGeometry geometry, Color color) { }
        public void FillGeometry(Geometry.CanvasGeometry geometry, Vector2 offset, Color color) { }
        public void DrawGeometry(Geometry.CanvasGeometry geometry, Color color, float strokeWidth) { }
        public void DrawText(string text, Rect layoutRectangle, Color color, Text.CanvasTextFormat format) { }

        /// <summary>Draws another target's pixels at the origin (translation of the transform honoured).</summary>
        public void DrawImage(ICanvasImage image)
        {
            if (image is not CanvasRenderTarget src) return;
            int ox = (int)MathF.Round(Transform.M31), oy = (int)MathF.Round(Transform.M32);
            for (int sy = 0; sy < src.PixelHeight; sy++)
            {
                int ty = sy + oy;
                if (ty < 0 || ty >= _target.PixelHeight) continue;
                for (int sx = 0; sx < src.PixelWidth; sx++)
                {
                    int tx = sx + ox;
                    if (tx < 0 || tx >= _target.PixelWidth) continue;
                    int s = (sy * src.PixelWidth + sx) * 4;
                    Put((ty * _target.PixelWidth + tx) * 4, src.Pixels[s], src.Pixels[s + 1], src.Pixels[s + 2], src.Pixels[s + 3]);
                }
            }
        }

        /// <summary>Writes one pixel under the current blend (straight alpha "over", or a plain copy).</summary>
        private void Put(int i, byte r, byte g, byte b, byte a)
        {
            var px = _target.Pixels;
            if (Blend == CanvasBlend.Copy || a == 255)
            {
                px[i] = r; px[i + 1] = g; px[i + 2] = b; px[i + 3] = a;
                return;
            }
            if (a == 0) return;
            float sa = a / 255f, da = px[i + 3] / 255f, oa = sa + da * (1 - sa);
            byte Mix(byte s, byte d) => (byte)Math.Round((s * sa + d * da * (1 - sa)) / oa);
            px[i] = Mix(r, px[i]); px[i + 1] = Mix(g, px[i + 1]); px[i + 2] = Mix(b, px[i + 2]);
            px[i + 3] = (byte)Math.Round(oa * 255);
        }

        public void Dispose() { }
    }

    /// <summary>A minimal PNG writer (8-bit RGBA, no filtering).</summary>
    internal static class Png
    {
        public static byte[] Encode(byte[] rgba, int width, int height)
        {
            using var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
                for (int y = 0; y < height; y++)
                {
                    z.WriteByte(0);
                    z.Write(rgba, y * width * 4, width * 4);
                }
            using var png = new MemoryStream();
            png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            var ihdr = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", []);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(data);
            uint crc = Crc32(head.AsSpan(4), data);
            var tail = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
            s.Write(tail);
        }

        private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        /// <summary>The CRC-32 each chunk carries, over its type and data.</summary>
        private static uint Crc32(ReadOnlySpan<byte> type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in type) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (byte b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}

namespace Microsoft.Graphics.Canvas.Brushes
{
    /// <summary>A brush that fills shapes.</summary>
    public interface ICanvasBrush : IDisposable
    {
    }

    /// <summary>One colour stop of a gradient.</summary>
    public struct CanvasGradientStop
    {
        public float Position;
        public Color Color;
    }

    /// <summary>A linear gradient between two points.</summary>
    public sealed class CanvasLinearGradientBrush : ICanvasBrush
    {
        public CanvasLinearGradientBrush(ICanvasResourceCreator resourceCreator, CanvasGradientStop[] gradientStops)
            => Stops = gradientStops;

        public CanvasGradientStop[] Stops { get; }
        public Vector2 StartPoint { get; set; }
        public Vector2 EndPoint { get; set; }

        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Geometry
{
    /// <summary>A shape made of points.</summary>
    public sealed class CanvasGeometry : IDisposable
    {
        private CanvasGeometry(Vector2[] points) => Points = points;

        public Vector2[] Points { get; }

        public static CanvasGeometry CreatePolygon(ICanvasResourceCreator resourceCreator, Vector2[] points) => new(points);

        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasHorizontalAlignment { Left, Right, Center, Justified }
    public enum CanvasVerticalAlignment { Top, Bottom, Center }
    public enum CanvasWordWrapping { Wrap, NoWrap, EmergencyBreak, WholeWord, Character }

    [Flags]
    public enum CanvasDrawTextOptions { Default = 0, NoPixelSnap = 1, Clip = 2, EnableColorFont = 4 }

    /// <summary>How text is laid out: face, size, weight, alignment and wrapping.</summary>
    public sealed class CanvasTextFormat : IDisposable
    {
        public string FontFamily { get; set; } = "Segoe UI";
        public float FontSize { get; set; } = 20;
        public global::Windows.UI.Text.FontWeight FontWeight { get; set; } = new() { Weight = 400 };
        public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
        public CanvasVerticalAlignment VerticalAlignment { get; set; }
        public CanvasWordWrapping WordWrapping { get; set; }
        public CanvasDrawTextOptions Options { get; set; }

        public void Dispose() { }
    }

    /// <summary>Laid-out text; its bounds are estimated from the font size (no glyph metrics here).</summary>
    public sealed class CanvasTextLayout : IDisposable
    {
        public CanvasTextLayout(ICanvasResourceCreator resourceCreator, string textString, CanvasTextFormat textFormat,
            float requestedWidth, float requestedHeight)
        {
            // An average advance of 0.55 em, a little wider for heavy weights.
            float advance = textFormat.FontSize * (textFormat.FontWeight.Weight >= 700 ? 0.6f : 0.55f);
            float width = Math.Min(requestedWidth, advance * (textString?.Length ?? 0));
            LayoutBounds = new Rect(0, 0, width, Math.Min(requestedHeight, textFormat.FontSize * 1.25f));
        }

        public Rect LayoutBounds { get; }

        public void Dispose() { }
    }
}
