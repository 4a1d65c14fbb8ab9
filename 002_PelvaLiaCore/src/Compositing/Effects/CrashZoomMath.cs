using System;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The two judgment calls the Crash Zoom makes itself, as pure functions so
/// they can be proven rather than trusted.
/// </summary>
public static class CrashZoomMath
{
    /// <summary>
    /// The magnification: the amount scales the way from no zoom to
    /// <paramref name="target"/>, a number that means the same thing for every
    /// clip.
    /// </summary>
    public static double Zoom(double amount, double target)
        => 1 + (Math.Clamp(target, 1, 4) - 1) * Math.Clamp(amount, 0, 1);

    /// <summary>
    /// What the zoom does to the frame, in pixels of blur.
    ///
    /// Driven by the AMOUNT's velocity rather than by amount: a zoom still
    /// running smears, one that has arrived does not. Scaled with zoom
    /// and with resolution, and capped — the cap is the last guard against one
    /// bad sample turning into a large smear.
    /// </summary>
    public static double BlurAmount(double amountVelocity, double zoomTarget, double strength, double frameHeight)
        => Math.Min(Math.Abs(amountVelocity)
                    * (Math.Clamp(zoomTarget, 1, 4) - 1)
                    * Math.Clamp(strength, 0, 1) * 3,
                60)
           * Math.Max(0.25, frameHeight / 1080);

    /// <summary>
    /// What to zoom AT: the subject's face, or the middle while it has none.
    ///
    /// The offset is HEAD, not face. Zooming on the face cuts the head off;
    /// shifting up a little keeps the hair and the forehead in frame.
    /// </summary>
    public static (double X, double Y) FocusPoint(RectD? faceBottomLeft)
    {
        // No face, or a rect of zero or negative size, aims at the centre.
        if (faceBottomLeft is not { } f || f.Width <= 0 || f.Height <= 0)
            return (0.5, 0.5);
        // Y moves by 0.3 of the face height toward larger Y. A face at MidY 0.5 with height 0.2
        // gives 0.56.
        return (f.MidX, f.MidY + f.Height * 0.3);
    }
}
