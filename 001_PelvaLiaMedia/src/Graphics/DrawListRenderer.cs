/*
 * Renders a draw list into a D3D11 texture through a Direct2D device context built on the same D3D
 * device. Render binds a cached target bitmap for the texture, clears it, sets a points-to-pixels
 * scale, and passes each item to a per-type drawing method. Groups push clips, masks and opacity
 * layers, then nest their own transform before drawing their children recursively. The single
 * device context is shared by all of these calls. Its Target is set only for the span of one
 * Render, and each group restores its transform and pops its layers in a finally block.
 */
using System.Numerics;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Overlays;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace PelvaLia.Media.Graphics;

/// <summary>
/// Draws a Core draw-list into a D3D11 texture with Direct2D: rects with layered soft shadows,
/// text (DirectWrite, with tracking), images (from the overlay bitmap cache), polygons, and groups
/// with clips, gradient masks, opacity and rotation. Output is premultiplied, into a cached target bitmap.
/// </summary>
public sealed class DrawListRenderer : IDisposable
{
    /// <summary>
    /// The factory also creates path geometries and stroke styles directly, outside the device
    /// context.
    /// </summary>
    private readonly ID2D1Factory1 _factory;
    private readonly ID2D1Device _device;
    private readonly ID2D1DeviceContext _ctx;
    private readonly DWriteTextMeasurer _text;
    private readonly IOverlayBitmaps _bitmaps;
    /// <summary>
    /// Target bitmaps keyed by the texture's native pointer; entries stay until Forget or Dispose
    /// releases them.
    /// </summary>
    private readonly Dictionary<nint, ID2D1Bitmap1> _targets = new();

    /// <summary>
    /// Soft-shadow layers per point of blur radius, capped by <see cref="MaxShadowLayers"/>.
    /// </summary>
    public double ShadowLayersPerPoint { get; set; } = 0.75;
    /// <summary>
    /// Default example: a shadow of radius 8 gives ceil(8 × 0.75) = 6 layers, while radius 40 would
    /// give 30 and is capped at 14.
    /// </summary>
    public int MaxShadowLayers { get; set; } = 14;

    public DrawListRenderer(ID3D11Device d3d, DWriteTextMeasurer text, IOverlayBitmaps bitmaps)
    {
        _text = text;
        _bitmaps = bitmaps;
        _factory = Vortice.Direct2D1.D2D1.D2D1CreateFactory<ID2D1Factory1>(
            FactoryType.MultiThreaded, Vortice.Direct2D1.DebugLevel.None);
        // The Direct2D device is created from the D3D device's DXGI interface, so Direct2D can
        // draw into that device's textures.
        using var dxgi = d3d.QueryInterface<IDXGIDevice>();
        _device = _factory.CreateDevice(dxgi);
        _ctx = _device.CreateDeviceContext();
        // Grayscale antialiasing suits a target that is cleared to transparent, rather than drawn
        // over an opaque background.
        _ctx.TextAntialiasMode = TextAntialiasMode.Grayscale;
    }

    private ID2D1Bitmap1 TargetFor(ID3D11Texture2D texture)
    {
        // A cache hit reuses the bitmap already wrapping this texture's surface.
        if (_targets.TryGetValue(texture.NativePointer, out var t)) return t;
        using var surface = texture.QueryInterface<IDXGISurface>();
        // The texture is expected to be B8G8R8A8. Target | CannotDraw makes the bitmap usable only
        // as a render target, never as a drawing source.
        t = _ctx.CreateBitmapFromDxgiSurface(surface,
            new BitmapProperties1(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
                96f, 96f, BitmapOptions.Target | BitmapOptions.CannotDraw));
        _targets[texture.NativePointer] = t;
        return t;
    }

    /// <summary>Drops the cached target for a disposed destination texture.</summary>
    public void Forget(ID3D11Texture2D texture)
    {
        // A texture that was never rendered to is simply ignored.
        if (_targets.Remove(texture.NativePointer, out var t)) t.Dispose();
    }

    /// <summary>Clears the texture and draws the list; pixelsPerPoint is dpi/96.</summary>
    public void Render(DrawList list, ID3D11Texture2D texture, double pixelsPerPoint)
    {
        var target = TargetFor(texture);
        _ctx.Target = target;
        _ctx.BeginDraw();
        try
        {
            // Cleared to fully transparent, so areas the list does not cover stay empty in the
            // premultiplied output.
            _ctx.Clear(new Color4(0, 0, 0, 0));
            // Scales all item coordinates from points to pixels. For example, at 144 dpi the
            // factor is 1.5, so a 10 pt rect covers 15 px. The same matrix is passed down so
            // groups can compose onto it.
            var world = Matrix3x2.CreateScale((float)pixelsPerPoint);
            _ctx.Transform = world;
            DrawItems(list.Items, world);
        }
        finally
        {
            // EndDraw runs even if a draw call throws, so BeginDraw is always paired. Clearing
            // Target afterwards leaves the bitmap unbound between renders.
            _ctx.EndDraw();
            _ctx.Target = null;
        }
    }

    // ---------- Conversions ----------

    private static Color4 C(OverlayColor c, double opacity = 1) =>
        new((float)c.R, (float)c.G, (float)c.B, (float)Math.Clamp(c.A * opacity, 0, 1));

    /// <summary>
    /// Converts an origin-and-size rect into Direct2D's left, top, right, bottom form.
    /// </summary>
    private static RawRectF R(RectD r) => new((float)r.MinX, (float)r.MinY, (float)r.MaxX, (float)r.MaxY);

    // ---------- Items ----------

    private void DrawItems(IReadOnlyList<DrawItem> items, Matrix3x2 world)
    {
        foreach (var item in items)
        {
            // Item types not matched below are skipped without drawing.
            switch (item)
            {
                case RectItem rect: DrawRect(rect); break;
                case TextItem text: DrawText(text); break;
                case ImageItem image: DrawImage(image); break;
                case GroupItem group: DrawGroup(group, world); break;
                case PolygonItem poly: DrawPolygon(poly); break;
            }
        }
    }

    /// <summary>Per-corner rounded-rect path figure; degenerates to a rect when all radii are 0.</summary>
    private ID2D1PathGeometry Rounded(RectD r, CornerRadii radii)
    {
        // Each radius is clamped to [0, half the shorter side]. A 100×40 rect asking for radius 30
        // gets 20.
        float limit = (float)Math.Min(r.Width, r.Height) / 2;
        float Cl(double v) => Math.Min(Math.Max(0f, (float)v), limit);
        float tl = Cl(radii.TopLeft), tr = Cl(radii.TopRight), br = Cl(radii.BottomRight), bl = Cl(radii.BottomLeft);
        float x = (float)r.MinX, y = (float)r.MinY, rr = (float)r.MaxX, b = (float)r.MaxY;
        var geom = _factory.CreatePathGeometry();
        using var sink = geom.Open();
        // The figure starts just past the top-left corner and walks clockwise. An arc is added
        // only for a corner whose radius is above zero, so zero corners stay square.
        sink.BeginFigure(new Vector2(x + tl, y), FigureBegin.Filled);
        sink.AddLine(new Vector2(rr - tr, y));
        if (tr > 0) sink.AddArc(new ArcSegment { Point = new Vector2(rr, y + tr), Size = new Vortice.Mathematics.Size(tr, tr), RotationAngle = 0, SweepDirection = SweepDirection.Clockwise, ArcSize = ArcSize.Small });
        sink.AddLine(new Vector2(rr, b - br));
        if (br > 0) sink.AddArc(new ArcSegment { Point = new Vector2(rr - br, b), Size = new Vortice.Mathematics.Size(br, br), RotationAngle = 0, SweepDirection = SweepDirection.Clockwise, ArcSize = ArcSize.Small });
        sink.AddLine(new Vector2(x + bl, b));
        if (bl > 0) sink.AddArc(new ArcSegment { Point = new Vector2(x, b - bl), Size = new Vortice.Mathematics.Size(bl, bl), RotationAngle = 0, SweepDirection = SweepDirection.Clockwise, ArcSize = ArcSize.Small });
        sink.AddLine(new Vector2(x, y + tl));
        if (tl > 0) sink.AddArc(new ArcSegment { Point = new Vector2(x + tl, y), Size = new Vortice.Mathematics.Size(tl, tl), RotationAngle = 0, SweepDirection = SweepDirection.Clockwise, ArcSize = ArcSize.Small });
        sink.EndFigure(FigureEnd.Closed);
        sink.Close();
        return geom;
    }

    private ID2D1Brush? GradientBrush(LinearGradient g, double opacity = 1)
    {
        // A gradient without stops yields null, and callers then skip the fill.
        if (g.Stops.Count == 0) return null;
        var stops = g.Stops.Select(s => new Vortice.Direct2D1.GradientStop { Position = (float)s.Offset, Color = C(s.Color, opacity) }).ToArray();
        // The brush keeps its own reference to the stop collection, so the local one can be
        // released here. Start and End are interpreted in the current transform's coordinates.
        using var collection = _ctx.CreateGradientStopCollection(stops);
        return _ctx.CreateLinearGradientBrush(
            new LinearGradientBrushProperties
            {
                StartPoint = new Vector2((float)g.Start.X, (float)g.Start.Y),
                EndPoint = new Vector2((float)g.End.X, (float)g.End.Y)
            }, collection);
    }

    private void FillShape(RectD rect, CornerRadii radii, ID2D1Brush brush)
    {
        // Zero radii take the plain-rectangle path.
        if (radii.IsZero) { _ctx.FillRectangle(R(rect), brush); return; }
        // Uniform simple roundness → rounded-rect primitive; otherwise true per-corner path.
        if (Math.Abs(radii.TopLeft - radii.TopRight) < 1e-9 && Math.Abs(radii.TopLeft - radii.BottomLeft) < 1e-9 &&
            Math.Abs(radii.TopLeft - radii.BottomRight) < 1e-9)
        {
            // With a uniform radius, it is limited to half the shorter side, the same cap that
            // Rounded applies.
            var rad = Math.Min(radii.TopLeft, Math.Min(rect.Width, rect.Height) / 2);
            _ctx.FillRoundedRectangle(new RoundedRectangle { Rect = R(rect), RadiusX = (float)rad, RadiusY = (float)rad }, brush);
            return;
        }
        // Mixed radii need the full per-corner path, which is disposed right after filling.
        using var g = Rounded(rect, radii);
        _ctx.FillGeometry(g, brush);
    }

    private void DrawRect(RectItem r)
    {
        // An empty or negative rect draws nothing, not even its shadow.
        if (r.Rect.Width <= 0 || r.Rect.Height <= 0) return;

        // Drawing order is shadow, solid fill, gradient over the fill, then stroke on top.
        if (r.Shadow is { } sh && sh.Color.A > 0) DrawRectShadow(r, sh);

        if (r.Fill is { A: > 0 } fill)
        {
            using var brush = _ctx.CreateSolidColorBrush(C(fill, r.Opacity));
            FillShape(r.Rect, r.Radii, brush);
        }
        if (r.Gradient is { } grad)
        {
            using var gb = GradientBrush(grad, r.Opacity);
            if (gb is not null) FillShape(r.Rect, r.Radii, gb);
        }
        if (r.StrokeColor is { A: > 0 } sc && r.StrokeWidth > 0)
        {
            using var brushS = _ctx.CreateSolidColorBrush(C(sc, r.Opacity));
            ID2D1StrokeStyle? dash = null;
            // Direct2D scales custom dash lengths by the stroke width.
            if (r.Dash is { Count: > 0 } dashes)
                dash = _factory.CreateStrokeStyle(
                    new StrokeStyleProperties { DashStyle = Vortice.Direct2D1.DashStyle.Custom },
                    dashes.Select(d => (float)d).ToArray());
            // Inset half the stroke so it stays inside the rect.
            double inset = r.StrokeWidth / 2;
            // Example: a 0,0,100,50 rect with a 4 pt stroke gives an inner rect of 2,2,96,46. The
            // stroke's outer edge then lands exactly on the original bounds.
            var rectIn = new RectD(r.Rect.X + inset, r.Rect.Y + inset,
                Math.Max(0, r.Rect.Width - r.StrokeWidth), Math.Max(0, r.Rect.Height - r.StrokeWidth));
            if (r.Radii.IsZero)
                _ctx.DrawRectangle(R(rectIn), brushS, (float)r.StrokeWidth, dash);
            else
            {
                // The radii shrink by the same inset, so the stroke's centre line follows the
                // outer corner curves.
                var radiiIn = new CornerRadii(Math.Max(0, r.Radii.TopLeft - inset), Math.Max(0, r.Radii.TopRight - inset),
                    Math.Max(0, r.Radii.BottomRight - inset), Math.Max(0, r.Radii.BottomLeft - inset));
                using var stroke = Rounded(rectIn, radiiIn);
                _ctx.DrawGeometry(stroke, brushS, (float)r.StrokeWidth, dash);
            }
            dash?.Dispose();
        }
    }

    /// <summary>Soft shadow = stacked fills of growing spread, each with the same per-layer alpha.</summary>
    private void DrawRectShadow(RectItem r, ShadowSpec sh)
    {
        // At least one layer is always drawn, even when the radius is 0.
        int layers = Math.Clamp((int)Math.Ceiling(sh.Radius * ShadowLayersPerPoint), 1, MaxShadowLayers);
        // Per-layer alpha so overlap sums to ~the requested alpha.
        double perLayer = 1 - Math.Pow(1 - Math.Clamp(sh.Color.A, 0, 0.999), 1.0 / layers);
        // The rect's own opacity also multiplies the shadow alpha.
        using var brush = _ctx.CreateSolidColorBrush(C(sh.Color.WithAlpha(perLayer), r.Opacity));
        for (int i = 1; i <= layers; i++)
        {
            // Spread runs from just above −R/2 up to +R/2. With R = 8 and 6 layers, it goes from
            // about −2.67 to 4. Inner layers overlap more, so the shadow is densest near the shape
            // and fades outward.
            double spread = sh.Radius * (i / (double)layers) - sh.Radius / 2;
            var biased = new RectD(
                r.Rect.X + sh.OffsetX - spread, r.Rect.Y + sh.OffsetY - spread,
                r.Rect.Width + 2 * spread, r.Rect.Height + 2 * spread);
            // Layers that shrink to nothing on a small rect are skipped.
            if (biased.Width <= 0 || biased.Height <= 0) continue;
            // Only growing layers get larger radii, which keeps their corners rounded. Shrinking
            // layers keep the original radii, and FillShape clamps them to fit.
            FillShape(biased, new CornerRadii(
                r.Radii.TopLeft + Math.Max(0, spread), r.Radii.TopRight + Math.Max(0, spread),
                r.Radii.BottomRight + Math.Max(0, spread), r.Radii.BottomLeft + Math.Max(0, spread)), brush);
        }
    }

    private void DrawPolygon(PolygonItem p)
    {
        // Fewer than three points, a transparent fill, or zero opacity draws nothing.
        if (p.Points.Count < 3 || p.Fill.A <= 0 || p.Opacity <= 0) return;
        using var geom = _factory.CreatePathGeometry();
        using (var sink = geom.Open())
        {
            // Points are joined in list order, and the figure is closed back to the first point.
            sink.BeginFigure(new Vector2((float)p.Points[0].X, (float)p.Points[0].Y), FigureBegin.Filled);
            for (int i = 1; i < p.Points.Count; i++)
                sink.AddLine(new Vector2((float)p.Points[i].X, (float)p.Points[i].Y));
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
        }
        using var brush = _ctx.CreateSolidColorBrush(C(p.Fill, p.Opacity));
        _ctx.FillGeometry(geom, brush);
    }

    private void DrawText(TextItem t)
    {
        if (t.Text.Length == 0 || t.Opacity <= 0) return;
        // The layout comes from the shared measurer with tracking applied, and it is disposed when
        // the method returns.
        using var layout = _text.Layout(t.Text, t.Font, t.Tracking);
        // Trailing whitespace counts toward the width. For example, a 60 pt wide text in a box at
        // x 10, width 100, centres at x 30.
        float width = layout.Metrics.WidthIncludingTrailingWhitespace;
        double x = t.Align switch
        {
            TextAlign.Center => t.Box.X + (t.Box.Width - width) / 2,
            TextAlign.Trailing => t.Box.MaxX - width,
            _ => t.Box.X
        };
        // Text always starts at the box top; there is no vertical alignment.
        double y = t.Box.Y;

        // Highlight plate spanning the laid-out width and the box height.
        if (t.Highlight is { A: > 0 } hl)
        {
            using var plate = _ctx.CreateSolidColorBrush(C(hl, t.Opacity));
            // The highlight padding extends the plate horizontally only.
            _ctx.FillRectangle(R(new RectD(x - t.HighlightPadding, y, width + 2 * t.HighlightPadding, t.Box.Height)), plate);
        }
        // Shadows and the outline render as offset copies behind the fill.
        var shadows = new List<ShadowSpec>();
        if (t.Shadow is not null) shadows.Add(t.Shadow);
        if (t.ExtraShadows is not null) shadows.AddRange(t.ExtraShadows);
        foreach (var sh in shadows)
        {
            if (sh.Color.A <= 0) continue;
            // Blur approximated by up to four rings of eight taps around the offset copy;
            // radii up to 0.5 pt draw a single hard copy.
            int rings = sh.Radius <= 0.5 ? 0 : Math.Clamp((int)Math.Ceiling(sh.Radius / 3.0), 1, 4);
            int steps = 1 + rings * 8;
            double tap = sh.Color.A * (rings == 0 ? 1.0 : Math.Min(1.0, 1.6 / Math.Sqrt(steps)));
            using var b = _ctx.CreateSolidColorBrush(C(sh.Color.WithAlpha(tap), t.Opacity));
            _ctx.DrawTextLayout(new Vector2((float)(x + sh.OffsetX), (float)(y + sh.OffsetY)), layout, b);
            for (int ring = 1; ring <= rings; ring++)
            {
                // Ring distances reach 0.6 of the radius. With radius 7, the three rings sit at
                // 1.4, 2.8 and 4.2 pt.
                double rr = sh.Radius * ring / rings * 0.6;
                for (int k = 0; k < 8; k++)
                {
                    double a = k * Math.PI / 4;
                    _ctx.DrawTextLayout(new Vector2((float)(x + sh.OffsetX + rr * Math.Cos(a)), (float)(y + sh.OffsetY + rr * Math.Sin(a))), layout, b);
                }
            }
        }
        if (t.OutlineColor is { } oc && t.OutlineWidth > 0)
        {
            using var brush = _ctx.CreateSolidColorBrush(C(oc, t.Opacity));
            // The outline is eight copies placed every 45° at the outline width. They are drawn
            // after the shadows and before the fill, so the fill covers their centre.
            for (int k = 0; k < 8; k++)
            {
                double a = k * Math.PI / 4;
                _ctx.DrawTextLayout(
                    new Vector2((float)(x + t.OutlineWidth * Math.Cos(a)), (float)(y + t.OutlineWidth * Math.Sin(a))),
                    layout, brush);
            }
        }
        using var fill = _ctx.CreateSolidColorBrush(C(t.Color, t.Opacity));
        // Only the final fill enables color fonts. The shadow and outline copies take their brush
        // color.
        _ctx.DrawTextLayout(new Vector2((float)x, (float)y), layout, fill, DrawTextOptions.EnableColorFont);
    }

    private void DrawImage(ImageItem item)
    {
        // The bitmap cache supplies the pixel size. A missing bitmap, zero size, or an empty
        // destination draws nothing.
        var source = _bitmaps.Get(_ctx, item.Source, out int pw, out int ph);
        if (source is null || pw <= 0 || ph <= 0 || item.Dest.IsEmpty) return;

        // Source crop, in pixels.
        var srcNorm = item.Crop ?? new RectD(0, 0, 1, 1);
        // The crop is given in 0..1 fractions. A 0.5-wide crop of an 800 px image selects 400 px.
        var src = new RectD(srcNorm.X * pw, srcNorm.Y * ph, srcNorm.Width * pw, srcNorm.Height * ph);

        // Fit into the destination box: Contain letterboxes (whole image visible), Cover crops
        // (destination covered, overflow clipped — achieved by tightening the source rect to
        // the destination aspect).
        var dest = item.Dest;
        var srcUsed = src;
        switch (item.Fit)
        {
            case ImageFit.Contain:
                var (cw, ch) = LayerGeometry.FitSize(src.Width, src.Height, dest.Width, dest.Height, fill: false);
                // The destination box shrinks to the fitted size and is centred inside the
                // original box.
                dest = new RectD(dest.X + (dest.Width - cw) / 2, dest.Y + (dest.Height - ch) / 2, cw, ch);
                break;
            case ImageFit.Cover:
                var (covW, covH) = LayerGeometry.FitSize(src.Width, src.Height, dest.Width, dest.Height, fill: true);
                // The source rect is scaled by the destination-to-cover ratio and kept centred. If
                // the cover width is twice the destination width, half of the source width is
                // used. Any other fit stretches the whole crop into the destination.
                double sw = src.Width * dest.Width / covW, sh = src.Height * dest.Height / covH;
                srcUsed = new RectD(src.X + (src.Width - sw) / 2, src.Y + (src.Height - sh) / 2, sw, sh);
                break;
        }

        // The item's opacity is applied directly here, and scaling uses linear interpolation.
        _ctx.DrawBitmap(source, R(dest), (float)item.Opacity, InterpolationMode.Linear, R(srcUsed), null);
    }

    /// <summary>
    /// Draws a group's children inside its clip (gradient mask → layer opacity brush, rounded clip →
    /// geometric layer mask, plain clip → axis-aligned clip), under an opacity layer when the group is
    /// translucent, and with the group's rotation about its pivot and its offset applied to the transform.
    /// </summary>
    private void DrawGroup(GroupItem g, Matrix3x2 world)
    {
        // Counts what was pushed, so the finally block can undo exactly that many layers and
        // clips.
        int pops = 0;
        var savedTransform = _ctx.Transform;
        ID2D1PathGeometry? geometryMask = null;
        ID2D1Brush? opacityBrush = null;
        try
        {
            if (g.Clip is { } cr)
            {
                // The gradient mask becomes a layer opacity brush, and the clip rect serves as the
                // layer's content bounds. If rounded radii are also set, a second geometric layer
                // is pushed on top of it.
                if (g.OpacityMask is { } gm)
                {
                    opacityBrush = GradientBrush(gm);
                    var content = new LayerParameters1
                    {
                        ContentBounds = R(cr),
                        OpacityBrush = opacityBrush,
                        Opacity = 1,
                        MaskAntialiasMode = AntialiasMode.PerPrimitive,
                        MaskTransform = Matrix3x2.Identity,
                        LayerOptions = LayerOptions1.None
                    };
                    // Clips and masks are pushed before the group's transform is changed. They
                    // therefore use the parent's coordinates, unrotated and without the group
                    // offset.
                    _ctx.PushLayer(ref content, null);
                    pops++;
                }
                if (!g.ClipRadii.IsZero)
                {
                    geometryMask = Rounded(cr, g.ClipRadii);
                    var layer = new LayerParameters1
                    {
                        ContentBounds = new RawRectF(float.NegativeInfinity, float.NegativeInfinity, float.PositiveInfinity, float.PositiveInfinity),
                        GeometricMask = geometryMask,
                        Opacity = 1,
                        MaskAntialiasMode = AntialiasMode.PerPrimitive,
                        MaskTransform = Matrix3x2.Identity,
                        LayerOptions = LayerOptions1.None
                    };
                    _ctx.PushLayer(ref layer, null);
                    pops++;
                }
                else if (g.OpacityMask is null)
                {
                    // A plain rectangular clip is used only when there is neither a mask nor
                    // rounded corners.
                    _ctx.PushAxisAlignedClip(R(cr), AntialiasMode.PerPrimitive);
                    pops += 1000; // Marker: axis-aligned clip pop encoded separately below.
                }
            }

            if (g.Opacity < 1)
            {
                // The opacity layer composites all children as one unit, so overlapping children
                // do not show through one another.
                var layer = new LayerParameters1
                {
                    ContentBounds = new RawRectF(float.NegativeInfinity, float.NegativeInfinity, float.PositiveInfinity, float.PositiveInfinity),
                    Opacity = (float)g.Opacity,
                    MaskAntialiasMode = AntialiasMode.PerPrimitive,
                    MaskTransform = Matrix3x2.Identity,
                    LayerOptions = LayerOptions1.None
                };
                _ctx.PushLayer(ref layer, null);
                pops++;
            }

            var worldHere = savedTransform;
            if (Math.Abs(g.RotationDegrees) > 1e-9)
                worldHere = Matrix3x2.CreateRotation((float)(g.RotationDegrees * Math.PI / 180), new Vector2((float)g.Pivot.X, (float)g.Pivot.Y)) * worldHere;
            // The translation is multiplied on the left, so it applies first. Example: an offset
            // of (10,0) with 90° about (0,0) moves a child point at the origin to (10,0), then to
            // (0,10).
            worldHere = Matrix3x2.CreateTranslation((float)g.OffsetX, (float)g.OffsetY) * worldHere;
            _ctx.Transform = worldHere;
            // The combined matrix is passed on, so nested groups build on this one.
            DrawItems(g.Children, worldHere);
        }
        finally
        {
            _ctx.Transform = savedTransform;
            // pops counts pushed layers in ones and the axis-aligned clip in thousands; a group
            // pushes at most one such clip, so the clip loop runs zero or one time. Layers pushed
            // after the clip are popped first.
            for (int i = 0; i < pops % 1000; i++) _ctx.PopLayer();
            for (; pops >= 1000; pops -= 1000) _ctx.PopAxisAlignedClip();
            // The mask geometry and brush are released only after the layers that use them have
            // been popped.
            geometryMask?.Dispose();
            opacityBrush?.Dispose();
        }
    }

    public void Dispose()
    {
        // Target bitmaps are released before the context, device and factory they were created
        // from.
        foreach (var t in _targets.Values) t.Dispose();
        _targets.Clear();
        _ctx.Dispose();
        _device.Dispose();
        _factory.Dispose();
    }
}
