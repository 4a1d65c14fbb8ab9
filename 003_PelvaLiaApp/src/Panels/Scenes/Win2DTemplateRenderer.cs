/*
 * Renders a composed template picture to PNG bytes with Win2D offscreen targets, working in a
 * 1920x1080 design space that is multiplied by the requested scale. RenderPngAsync draws the
 * picture's Layer ops onto one target and its Under ops onto a second, then draws the first target
 * over the second. Because of this split, a clearing polygon in Layer erases only layer pixels and
 * lets the under content show through. Draw dispatches each ArtOp by its runtime type, and helpers
 * handle colour conversion, polygons, gradients, font choice and shrink-to-fit text.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Text;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Scenes.Templates;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;

namespace PelvaLia.App.Panels.Scenes;

// Renders a TemplateComposer picture to PNG bytes via offscreen CanvasRenderTargets
// on the shared device at 96 DPI.
public sealed class Win2DTemplateRenderer : PelvaLia.Core.Scenes.Templates.ITemplatePictureRenderer
{
    /// <summary>
    /// The work runs on the thread pool. The token is passed only to Task.Run, so it can stop the
    /// work from starting but is not checked while drawing or encoding.
    /// </summary>
    public Task<byte[]> RenderPngAsync(TemplateComposer.Picture picture, double scale,
        System.Threading.CancellationToken ct = default)
    {
        return Task.Run(async () =>
        {
            CanvasDevice device = CanvasDevice.GetSharedDevice();
            double W = 1920, H = 1080;
            // Pixel size is the design size times scale, rounded, with a minimum of 1. For
            // example, scale 0.5 gives 960x540, and scale 0 gives 1x1.
            int Pw = Math.Max(1, (int)Math.Round(W * scale)), Ph = Math.Max(1, (int)Math.Round(H * scale));
            using CanvasRenderTarget layerRt = new(device, Pw, Ph, 96);
            using (CanvasDrawingSession c = layerRt.CreateDrawingSession())
            {
                c.Clear(Colors.Transparent);
                // This scale maps design coordinates to pixels for every op drawn in this session.
                c.Transform = Matrix3x2.CreateScale((float)scale);
                // Layer is rendered on its own target so that Copy-blend clears in DrawPolygon
                // cannot erase the under content.
                Draw(device, c, picture.Layer);
            }
            // The under layer is drawn first, then the pre-rendered layer on top, onto one clear target.
            using CanvasRenderTarget rt = new(device, Pw, Ph, 96);
            using (CanvasDrawingSession c = rt.CreateDrawingSession())
            {
                c.Clear(Colors.Transparent);
                c.Transform = Matrix3x2.CreateScale((float)scale);
                Draw(device, c, picture.Under);
                // layerRt is already at pixel size, so the scale is removed here. Without this,
                // the layer would be scaled a second time.
                c.Transform = Matrix3x2.Identity;
                c.DrawImage(layerRt);
            }
            using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await rt.SaveAsync(ms, CanvasBitmapFileFormat.Png);
            // The encoded PNG is copied out of the in-memory stream. Reading starts from position
            // 0 because SaveAsync leaves the stream at its end.
            byte[] bytes = new byte[ms.Size];
            using Windows.Storage.Streams.DataReader dr = new(ms.GetInputStreamAt(0));
            await dr.LoadAsync((uint)ms.Size);
            dr.ReadBytes(bytes);
            return bytes;
        }, ct);
    }

    /// <summary>
    /// Converts 0–1 channel values to bytes, clamping out-of-range input. The extra alpha factor
    /// multiplies A before clamping. For example, A 0.5 with alpha 0.12 gives 0.06 × 255 = 15.3,
    /// which becomes 15.
    /// </summary>
    static Color C(OverlayColor c, double alpha = 1)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(c.A * alpha, 0, 1) * 255),
            (byte)Math.Round(Math.Clamp(c.R, 0, 1) * 255), (byte)Math.Round(Math.Clamp(c.G, 0, 1) * 255),
            (byte)Math.Round(Math.Clamp(c.B, 0, 1) * 255));
    static Vector2 V(PointD p) => new((float)p.X, (float)p.Y);

    /// <summary>
    /// Builds a filled polygon geometry from the points in their given order.
    /// </summary>
    static CanvasGeometry Poly(ICanvasResourceCreator device, System.Collections.Generic.IReadOnlyList<PointD> pts)
        => CanvasGeometry.CreatePolygon(device, pts.Select(V).ToArray());

    static CanvasLinearGradientBrush Linear(ICanvasResourceCreator device,
        System.Collections.Generic.IReadOnlyList<OverlayColor> colors, PointD from, PointD to)
    {
        // Stops are spaced evenly from 0 to 1, so three colours sit at 0, 0.5 and 1. A single
        // colour sits at 0, which avoids dividing by zero.
        var stops = colors.Select((c, i) => new CanvasGradientStop
        { Position = colors.Count == 1 ? 0f : i / (float)(colors.Count - 1), Color = C(c) }).ToArray();
        return new CanvasLinearGradientBrush(device, stops) { StartPoint = V(from), EndPoint = V(to) };
    }

    /// <summary>
    /// Any font value not listed falls back to Segoe UI Variable Display.
    /// </summary>
    static string FontFamily(TemplateFont font) => font switch
    {
        TemplateFont.Serif => "Georgia",
        TemplateFont.Display => "Segoe UI Black",
        TemplateFont.Mono => "Consolas",
        TemplateFont.Script => "Segoe Script",
        _ => "Segoe UI Variable Display",
    };

    static void Draw(CanvasDevice device, CanvasDrawingSession ds, System.Collections.Generic.IReadOnlyList<ArtOp> ops)
    {
        // Ops are drawn in list order, so later ops paint over earlier ones. Op types not matched
        // here are skipped.
        foreach (ArtOp op in ops)
        {
            switch (op)
            {
                case ArtGradient g:
                    using (var b = Linear(device, g.Colors, g.Start, g.End)) ds.FillRectangle((float)g.Area.X, (float)g.Area.Y, (float)g.Area.Width, (float)g.Area.Height, b);
                    break;
                case ArtRectOp r:
                {
                    // The rotation turns the rect about its own centre. It is multiplied before
                    // the saved transform, so it applies in design space before scaling. The saved
                    // transform is restored afterwards so later ops are unaffected.
                    Matrix3x2 saved = ds.Transform;
                    if (r.RotationDegrees != 0)
                        ds.Transform = Matrix3x2.CreateRotation((float)(r.RotationDegrees * Math.PI / 180), new Vector2((float)r.Rect.MidX, (float)r.Rect.MidY)) * saved;
                    ds.FillRectangle((float)r.Rect.X, (float)r.Rect.Y, (float)r.Rect.Width, (float)r.Rect.Height, C(r.Color));
                    ds.Transform = saved;
                    break;
                }
                case ArtEllipseOp e:
                    // FillEllipse takes a centre and radii, so half the rect's width and height
                    // are passed.
                    ds.FillEllipse((float)e.Rect.MidX, (float)e.Rect.MidY, (float)e.Rect.Width / 2, (float)e.Rect.Height / 2, C(e.Color));
                    break;
                case ArtLineOp l:
                    ds.DrawLine(V(l.From), V(l.To), C(l.Color), (float)l.Width);
                    break;
                case ArtBand band:
                    // This is a vertical gradient that runs from the band's top edge (Top colour)
                    // to its bottom edge (Bottom colour).
                    using (var b = Linear(device, [band.Top, band.Bottom], new PointD(band.Rect.MidX, band.Rect.MinY), new PointD(band.Rect.MidX, band.Rect.MaxY)))
                        ds.FillRectangle((float)band.Rect.X, (float)band.Rect.Y, (float)band.Rect.Width, (float)band.Rect.Height, b);
                    break;
                case ArtRoundRect rr:
                    // The fill is drawn before the stroke. Either one can be absent, and the
                    // stroke is skipped when its width is not positive.
                    if (rr.Fill is { } fill) ds.FillRoundedRectangle((float)rr.Rect.X, (float)rr.Rect.Y, (float)rr.Rect.Width, (float)rr.Rect.Height, (float)rr.Radius, (float)rr.Radius, C(fill));
                    if (rr.Stroke is { } st && rr.StrokeWidth > 0) ds.DrawRoundedRectangle((float)rr.Rect.X, (float)rr.Rect.Y, (float)rr.Rect.Width, (float)rr.Rect.Height, (float)rr.Radius, (float)rr.Radius, C(st), (float)rr.StrokeWidth);
                    break;
                case ArtPolygon pg:
                    DrawPolygon(device, ds, pg);
                    break;
                case ArtText txt:
                    DrawText(device, ds, txt);
                    break;
                case ArtEmoji emoji:
                {
                    // Emoji glyphs come from the Segoe UI Emoji face with colour fonts enabled.
                    using CanvasTextFormat fmt = new()
                    {
                        FontFamily = "Segoe UI Emoji", FontSize = (float)emoji.Size,
                        HorizontalAlignment = CanvasHorizontalAlignment.Center,
                        VerticalAlignment = CanvasVerticalAlignment.Center,
                        WordWrapping = CanvasWordWrapping.NoWrap,
                        Options = CanvasDrawTextOptions.EnableColorFont,
                    };
                    // The glyph is centred in a square of side 2 × Size around Center. Glyphs with
                    // colour data use the font's own colours; any other glyph is drawn white.
                    ds.DrawText(emoji.Glyph, new Rect(emoji.Center.X - emoji.Size, emoji.Center.Y - emoji.Size,
                        emoji.Size * 2, emoji.Size * 2), Colors.White, fmt);
                    break;
                }
                case ArtPlaceholder ph:
                {
                    using CanvasGeometry outline = Poly(device, ph.Outline);
                    // The placeholder outline is always filled in a fixed dark grey.
                    ds.FillGeometry(outline, Color.FromArgb(255, 58, 58, 64));
                    // Placeholder label, centered inside the rect.
                    using var ph2Label = new CanvasTextFormat
                    {
                        FontFamily = "Segoe UI Variable Display",
                        FontSize = (float)Math.Clamp(ph.Rect.Height * 0.12, 14, 48),
                        HorizontalAlignment = CanvasHorizontalAlignment.Center,
                        VerticalAlignment = CanvasVerticalAlignment.Center,
                        WordWrapping = CanvasWordWrapping.NoWrap,
                    };
                    ds.DrawText(ph.Label, new Rect(ph.Rect.X, ph.Rect.Y, ph.Rect.Width, ph.Rect.Height),
                        Color.FromArgb(180, 255, 255, 255), ph2Label);
                    break;
                }
            }
        }
    }

    static void DrawPolygon(CanvasDevice device, CanvasDrawingSession ds, ArtPolygon p)
    {
        using CanvasGeometry geom = Poly(device, p.Points);
        // Copy blend replaces the covered pixels with transparent ones, erasing earlier ops on the
        // same target. The blend is then set back to SourceOver, and the clear path draws nothing
        // else.
        if (p.Clear) { ds.Blend = CanvasBlend.Copy; ds.FillGeometry(geom, Colors.Transparent); ds.Blend = CanvasBlend.SourceOver; return; }
        // ShadowRadius only switches the shadow on. All six passes use the same offset, with
        // alphas rising from 14 to 34, so they stack under the fill.
        if (p.ShadowRadius > 0)
        {
            // Soft floor shadow: a few low-alpha underlays, offset downward.
            for (int i = 6; i >= 1; i--)
                ds.FillGeometry(geom, new Vector2(0, (float)p.ShadowOffsetY), Color.FromArgb((byte)(10 + 4 * (7 - i)), 0, 0, 0));
        }
        if (p.Fill is { } fill) ds.FillGeometry(geom, C(fill));
        if (p.Stroke is { } stroke && p.StrokeWidth > 0)
        {
            // The glow needs a stroke. It draws five strokes from widest to narrowest at 12% of
            // the glow alpha. For example, stroke 4 with glow 10 gives widths 24, 20, 16, 12 and
            // 8, and the overlaps get darker towards the edge.
            if (p.GlowRadius > 0 && p.GlowColor is { } glow)
                for (int i = 5; i >= 1; i--)
                    ds.DrawGeometry(geom, C(glow, 0.12), (float)(p.StrokeWidth + p.GlowRadius * i / 5.0 * 2));
            ds.DrawGeometry(geom, C(stroke), (float)p.StrokeWidth);
        }
    }

    static void DrawText(CanvasDevice device, CanvasDrawingSession ds, ArtText t)
    {
        // Alignments other than Center and Trailing map to Left.
        static CanvasTextFormat Format(ArtText t, double s) => new()
        {
            FontFamily = FontFamily(t.Font), FontSize = (float)s,
            FontWeight = t.Heavy ? FontWeights.Black : FontWeights.SemiBold,
            WordWrapping = CanvasWordWrapping.NoWrap,
            HorizontalAlignment = t.Align == TextAlign.Center ? CanvasHorizontalAlignment.Center : t.Align == TextAlign.Trailing ? CanvasHorizontalAlignment.Right : CanvasHorizontalAlignment.Left,
            VerticalAlignment = CanvasVerticalAlignment.Center,
        };
        // Shrink-to-fit on width only; the box height and Y stay fixed.
        double size = t.Size;
        // The layout width is effectively unbounded, so the measured width is the text's natural
        // width. The size drops by 2 until the text fits or reaches MinSize, and the last size in
        // the loop is never measured. For example, Size 40 with MinSize 31 tries 40 down to 32,
        // ends at 30, and is then raised to 31.
        while (size > t.MinSize)
        {
            using CanvasTextFormat f = Format(t, size);
            using CanvasTextLayout lay = new(device, t.Text, f, 100_000, (float)t.Box.Height);
            if (lay.LayoutBounds.Width <= t.Box.Width) break;
            size -= 2;
        }
        using CanvasTextFormat fmt = Format(t, Math.Max(size, t.MinSize));
        var box = new Rect(t.Box.X, t.Box.Y, t.Box.Width, t.Box.Height);
        // The shadow is a semi-transparent black copy offset by 3 right and 4 down. It is drawn
        // first so the main text covers it.
        if (t.Shadow) ds.DrawText(t.Text, new Rect(box.X + 3, box.Y + 4, box.Width, box.Height), Color.FromArgb(150, 0, 0, 0), fmt);
        ds.DrawText(t.Text, box, C(t.Color), fmt);
    }
}
