/*
 * Computes one output pixel of a program transition at (x, y) in a W×H frame, from samplers for
 * the outgoing and incoming frames and progress p passed through TransitionMath.ClampProgress.
 * Each type either mixes the two samples or blends them with a 0..1 mask from LinearMask or
 * RadialMask. Other types sample one frame at displaced coordinates through Inside, which gives
 * Rgba.Clear outside the frame, and composite it with Rgba.Over. Dip, Push and PixelSample are
 * shared by several types.
 */
using System;

namespace PelvaLia.Core.Compositing;

/// <summary>
/// CPU reference models of the one-pass transition shaders (per-pixel
/// semantics the composite pass implements). Lets transition parity be
/// tested without a GPU backend.
/// </summary>
public static class TransitionReference
{
    public delegate Rgba Sampler(double x, double y);

    public static Rgba Evaluate(ProgramTransitionType type, double p, double W, double H,
        Sampler from, Sampler to, double x, double y,
        (double, double, double)? dip = null)
    {
        p = TransitionMath.ClampProgress(p);
        // The frame centre anchors the zoom, spin, iris and clock types.
        double cx = W / 2, cy = H / 2;
        switch (type)
        {
            case ProgramTransitionType.Cut:
                // Cut switches at the halfway point; p exactly 0.5 already shows the incoming
                // frame.
                return p >= 0.5 ? to(x, y) : from(x, y);
            case ProgramTransitionType.Crossfade:
            case ProgramTransitionType.Stinger:
                // Stinger is evaluated as a plain crossfade.
                return Rgba.Mix(from(x, y), to(x, y), p);
            case ProgramTransitionType.DipToBlack:
                return Dip(from, to, x, y, p, new Rgba(0, 0, 0, 1));
            case ProgramTransitionType.DipToWhite:
                return Dip(from, to, x, y, p, new Rgba(1, 1, 1, 1));
            case ProgramTransitionType.DipToColor:
                // A null dip colour falls back to black.
                var c = dip ?? (0.0, 0.0, 0.0);
                return Dip(from, to, x, y, p, new Rgba(c.Item1, c.Item2, c.Item3, 1));
            case ProgramTransitionType.WipeLeft:
            case ProgramTransitionType.WipeRight:
            case ProgramTransitionType.WipeUp:
            case ProgramTransitionType.WipeDown:
            {
                // Feather is 2% of width in every direction. The edge travels from −feather to
                // size+feather so the soft band lies off-frame at p 0 and p 1. Example: W 1000
                // gives feather 20, and at p 0.5 the WipeRight edge sits at 0.5·1040 − 20 = 500.
                // The mask is 1 (incoming) left of 480 and 0 right of 520.
                double feather = 0.02 * W;
                double m;
                switch (type)
                {
                    case ProgramTransitionType.WipeRight:
                    {
                        double e = p * (W + 2 * feather) - feather;
                        m = LinearMask(x, y, e - feather, 0, e + feather, 0);
                        break;
                    }
                    case ProgramTransitionType.WipeLeft:
                    {
                        double e = (1 - p) * (W + 2 * feather) - feather;
                        m = LinearMask(x, y, e + feather, 0, e - feather, 0);
                        break;
                    }
                    case ProgramTransitionType.WipeUp:
                    {
                        double e = p * (H + 2 * feather) - feather;
                        m = LinearMask(x, y, 0, e - feather, 0, e + feather);
                        break;
                    }
                    default:
                    {
                        double e = (1 - p) * (H + 2 * feather) - feather;
                        m = LinearMask(x, y, 0, e + feather, 0, e - feather);
                        break;
                    }
                }
                return MaskBlend(from(x, y), to(x, y), m);
            }
            case ProgramTransitionType.WipeDiagonalTL:
            case ProgramTransitionType.WipeDiagonalTR:
            {
                // t runs from −tf to 1+tf along the diagonal, so the band starts and ends past the
                // corners. TL moves its band centre from (0,H) toward (W,0), and TR moves it from
                // (W,H) toward (0,0).
                double dmax = Math.Sqrt(W * W + H * H);
                double ddiag = 0.02 * dmax;
                double t = (p * (dmax + 2 * ddiag) - ddiag) / dmax;
                double tf = ddiag / dmax;
                double md = type == ProgramTransitionType.WipeDiagonalTL
                    ? LinearMask(x, y, (t - tf) * W, H - (t - tf) * H,
                                 (t + tf) * W, H - (t + tf) * H)
                    : LinearMask(x, y, W - (t - tf) * W, H - (t - tf) * H,
                                 W - (t + tf) * W, H - (t + tf) * H);
                return MaskBlend(from(x, y), to(x, y), md);
            }
            case ProgramTransitionType.PushLeft:
            case ProgramTransitionType.PushRight:
            case ProgramTransitionType.PushUp:
            case ProgramTransitionType.PushDown:
            {
                // Direction gives the (dx, dy) multipliers of W and H that Push applies.
                var (dx, dy) = TransitionMath.Direction(type);
                return Push(from, to, W, H, x, y, p, dx, dy);
            }
            case ProgramTransitionType.SlideLeft:
            case ProgramTransitionType.SlideRight:
            {
                double dx = TransitionMath.Direction(type).Item1;
                // Only the incoming frame moves. It starts displaced by −dx·W and reaches offset 0
                // at p 1, and uncovered pixels fall through to the static outgoing frame via Over.
                double ox = (1 - p) * (-dx) * W;
                var o = Inside(to, W, H, x - ox, y);
                return Rgba.Over(o, from(x, y));
            }
            case ProgramTransitionType.ZoomIn:
            {
                // The incoming frame is scaled about the centre by p, so the offset is divided by
                // p. Below 0.01 the outgoing frame is returned to avoid the division. Example: p
                // 0.5, W 1000 sends pixel x 750 to x 1000, which Inside makes clear.
                double s = p;
                if (s < 0.01) return from(x, y);
                var t = Inside(to, W, H, cx + (x - cx) / s, cy + (y - cy) / s);
                return Rgba.Over(t, from(x, y));
            }
            case ProgramTransitionType.ZoomOut:
            {
                // ZoomOut mirrors ZoomIn: the outgoing frame shrinks by 1−p over the incoming
                // frame.
                double s = 1 - p;
                if (s < 0.01) return to(x, y);
                var o = Inside(from, W, H, cx + (x - cx) / s, cy + (y - cy) / s);
                return Rgba.Over(o, to(x, y));
            }
            case ProgramTransitionType.SpinCW:
            case ProgramTransitionType.SpinCCW:
            {
                // The incoming frame turns through a full revolution while growing from the
                // centre. Rotating each offset by −a maps the output pixel back into incoming
                // coordinates. The outgoing frame under it is scaled by 1−p.
                double dir = type == ProgramTransitionType.SpinCW ? 1 : -1;
                double a = dir * p * 2 * Math.PI;
                double s = p;
                if (s < 0.01) return from(x, y);
                double ex = x - cx, ey = y - cy;
                double ca = Math.Cos(-a), sa = Math.Sin(-a);
                double rx = (ex * ca - ey * sa) / s;
                double ry = (ex * sa + ey * ca) / s;
                var t = Inside(to, W, H, cx + rx, cy + ry);
                var o = from(x, y) * (1 - p);
                return Rgba.Over(t, o);
            }
            case ProgramTransitionType.IrisOpen:
            case ProgramTransitionType.IrisClose:
            {
                // rmax is the centre-to-corner distance, so a radius of rmax covers every pixel.
                // Open grows a circle of the incoming frame; close shrinks a circle of the
                // outgoing frame, with the blend arguments swapped so the inside stays outgoing.
                // The inner feather radius is floored at 0.
                double rmax = Math.Sqrt(cx * cx + cy * cy);
                bool open = type == ProgramTransitionType.IrisOpen;
                double r = (open ? p : 1 - p) * rmax;
                double feather = 0.02 * rmax;
                double m = RadialMask(Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)),
                                      Math.Max(0, r - feather), r + feather);
                return open
                    ? MaskBlend(from(x, y), to(x, y), m)
                    : MaskBlend(to(x, y), from(x, y), m);
            }
            case ProgramTransitionType.ClockWipe:
            {
                // The mask is a linear ramp along a ray from the centre, pointing toward smaller y
                // at p 0 and rotating with sweep. It is 1 behind the centre and falls to 0 at
                // distance max(W, H). The result is then pulled by 0.3·p toward whichever whole
                // frame is current.
                double sweep = 2 * Math.PI * p;
                double r = Math.Max(W, H);
                double mask = LinearMask(x, y, cx, cy,
                    cx + Math.Cos(sweep - Math.PI / 2) * r,
                    cy + Math.Sin(sweep - Math.PI / 2) * r);
                double sep = p;
                return Rgba.Mix(
                    MaskBlend(from(x, y), to(x, y), mask),
                    sep > 0.5 ? to(x, y) : from(x, y),
                    0.3 * sep);
            }
            case ProgramTransitionType.Pixelate:
            {
                // The source switches at p 0.5, and TransitionMath.PixelateCell sets the block
                // size.
                Sampler src = p < 0.5 ? from : to;
                double cell = TransitionMath.PixelateCell(p);
                return PixelSample(src, W, H, x, y, cell);
            }
            case ProgramTransitionType.BlurDissolve:
            {
                // This computes the same fade through opaque black as DipToBlack.
                var black = new Rgba(0, 0, 0, 1);
                return p < 0.5
                    ? Rgba.Mix(from(x, y), black, p * 2)
                    : Rgba.Mix(black, to(x, y), (p - 0.5) * 2);
            }
            case ProgramTransitionType.Mosaic:
            {
                // Both frames are block-sampled at one cell size and crossfaded by p.
                double cell = TransitionMath.MosaicCell(p);
                return Rgba.Mix(PixelSample(from, W, H, x, y, cell),
                                PixelSample(to, W, H, x, y, cell), p);
            }
            case ProgramTransitionType.WhipLeft:
            case ProgramTransitionType.WhipRight:
            case ProgramTransitionType.WhipUp:
            case ProgramTransitionType.WhipDown:
            {
                var (dx, dy) = TransitionMath.Direction(type);
                // WhipTravel replaces p as Push progress. RGB is multiplied by 2 raised to
                // WhipExposureEV, without clamping, and alpha keeps its composed value; an EV of 1
                // doubles each channel.
                double travel = TransitionMath.WhipTravel(p);
                Rgba comp = Push(from, to, W, H, x, y, travel, dx, dy);
                double gain = Math.Pow(2, TransitionMath.WhipExposureEV(p));
                return new Rgba(comp.R * gain, comp.G * gain, comp.B * gain, comp.A);
            }
            default:
                // Unlisted types show the incoming frame.
                return to(x, y);
        }
    }

    /// <summary>
    /// The first half mixes outgoing toward c and the second half mixes c toward incoming, so at p
    /// 0.5 the pixel is exactly c. Example: p 0.25 gives a 50% mix with c.
    /// </summary>
    private static Rgba Dip(Sampler from, Sampler to, double x, double y,
        double p, Rgba c)
        => p < 0.5
            ? Rgba.Mix(from(x, y), c, p * 2)
            : Rgba.Mix(c, to(x, y), (p - 0.5) * 2);

    private static Rgba Push(Sampler from, Sampler to, double W, double H,
        double x, double y, double p, double dx, double dy)
    {
        // Both frames shift by (dx·W, dy·H)·p. The incoming frame trails one full frame behind, so
        // at p 1 its offset is 0.
        double ox = dx * p * W, oy = dy * p * H;
        var o = Inside(from, W, H, x - ox, y - oy);
        var i = Inside(to, W, H, x - (ox - dx * W), y - (oy - dy * H));
        return Rgba.Over(i, o);
    }

    /// <summary>
    /// The bounds are half-open, so a coordinate equal to W or H counts as outside and yields
    /// Clear.
    /// </summary>
    private static Rgba Inside(Sampler s, double W, double H, double x, double y)
        => !(x < 0) && !(y < 0) && !(x >= W) && !(y >= H) ? s(x, y) : Rgba.Clear;

    private static Rgba PixelSample(Sampler s, double W, double H,
        double x, double y, double cell)
    {
        double cx = W / 2, cy = H / 2;
        // Cells are anchored on the frame centre, each pixel samples its cell's centre, and the
        // sample point is clamped just inside the frame. Example: cell 10, W 1000, x 503 gives
        // floor(0.3) = 0 and px 505.
        double px = cx + (Math.Floor((x - cx) / cell) + 0.5) * cell;
        double py = cy + (Math.Floor((y - cy) / cell) + 0.5) * cell;
        return s(Math.Min(Math.Max(px, 0), W - 1e-6),
                 Math.Min(Math.Max(py, 0), H - 1e-6));
    }

    public static double LinearMask(double x, double y,
        double x0, double y0, double x1, double y1)
    {
        // Projects (x, y) onto the segment from the start point to the end point. The mask is 1 at
        // or behind the start and falls linearly to 0 at or past the end; a zero-length segment
        // gives 0 everywhere.
        double dx = x1 - x0, dy = y1 - y0;
        double d = dx * dx + dy * dy;
        if (d <= 0) return 0;
        double t = ((x - x0) * dx + (y - y0) * dy) / d;
        return 1 - Math.Min(Math.Max(t, 0), 1);
    }

    public static double RadialMask(double dist, double r0, double r1)
    {
        // A collapsed or inverted band becomes a hard edge: 1 up to r0 and 0 beyond it.
        if (r1 <= r0) return dist <= r0 ? 1 : 0;
        return 1 - Math.Min(Math.Max((dist - r0) / (r1 - r0), 0), 1);
    }

    /// <summary>
    /// m 1 gives fg alone, and m 0 gives bg alone.
    /// </summary>
    public static Rgba MaskBlend(Rgba bg, Rgba fg, double m)
        => fg * m + bg * (1 - m);
}
