namespace PelvaLia.Core.Compositing;

/// <summary>
/// Per-frame modifiers applied to a transitioning overlay layer at composite time. Every motion
/// vocabulary entry is a fixed function of (showing, elapsed, duration) over these fields, so an
/// entry can never blur into another.
/// </summary>
/// <param name="Opacity">Multiplied into the layer's opacity (0..1).</param>
/// <param name="OffsetX">Canvas pixels added to the frame's x position.</param>
/// <param name="OffsetY">Canvas pixels added to the frame's y position.</param>
/// <param name="Scale">Scale factor around the frame centre (1 = unscaled).</param>
/// <param name="RotationDegrees">Clockwise rotation around the frame centre.</param>
public readonly record struct OverlayModifiers(double Opacity, double OffsetX, double OffsetY, double Scale, double RotationDegrees)
{
    /// <summary>
    /// Each kind starts from this, so fields it does not animate stay neutral.
    /// </summary>
    public static readonly OverlayModifiers Identity = new(1, 0, 0, 1, 0);
}

/// <summary>
/// Maps an <see cref="OverlayTransitionKind"/> to a deterministic frame of motion: given whether
/// the overlay is showing or hiding, the elapsed time, the duration, the frame rect and the
/// canvas size, return the modifiers for that exact instant.
/// </summary>
public static class OverlayTransitionMath
{
    /// <summary>Ease-in-out progress curve.</summary>
    public static double EaseInOut(double t) => t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;

    /// <summary>Hold-and-pop scale: grows to 1.2, settles to 1.0.</summary>
    public static double Bounce(double t) => t < 0.6 ? t / 0.6 * 1.2 : t < 0.8 ? 1.2 - 0.2 * (t - 0.6) / 0.2 : 1.0;

    public static OverlayModifiers Compute(
        OverlayTransitionKind kind,
        bool isShowing,
        double elapsed,
        double duration,
        RectD frame,
        double canvasWidth = 1920.0,
        double canvasHeight = 1080.0)
    {
        // A zero or negative duration counts as finished. Otherwise progress is clamped to 0..1,
        // so times outside the transition hold the end states.
        var rawProgress = duration <= 0 ? 1.0 : Math.Min(Math.Max(elapsed / duration, 0), 1);
        // Hiding runs the showing curve backwards, so an overlay leaves along the same path it
        // came in by.
        var progress = isShowing ? rawProgress : 1.0 - rawProgress;
        var eased = EaseInOut(progress);

        switch (kind)
        {
            case OverlayTransitionKind.Cut:
                // Cut switches fully on or off at the halfway point.
                return OverlayModifiers.Identity with { Opacity = progress >= 0.5 ? 1 : 0 };
            case OverlayTransitionKind.Crossfade:
            case OverlayTransitionKind.SlowCrossfade:
            case OverlayTransitionKind.Dissolve:
                return OverlayModifiers.Identity with { Opacity = eased };
            case OverlayTransitionKind.FlyFromBottom:
                // At progress 0 the frame's top sits one frame height past the canvas bottom. With
                // canvas 1080, MinY 800 and height 200, the offset is 480 and the top lands at
                // 1280. Opacity is full after the first third.
                return OverlayModifiers.Identity with { Opacity = Math.Min(3 * progress, 1), OffsetY = (1 - eased) * (canvasHeight - frame.MinY + frame.Height) };
            case OverlayTransitionKind.FlyFromTop:
                return OverlayModifiers.Identity with { Opacity = Math.Min(3 * progress, 1), OffsetY = -(1 - eased) * (frame.MaxY + frame.Height) };
            case OverlayTransitionKind.FlyFromLeft:
                return OverlayModifiers.Identity with { Opacity = Math.Min(3 * progress, 1), OffsetX = -(1 - eased) * (frame.MaxX + frame.Width) };
            case OverlayTransitionKind.FlyFromRight:
                return OverlayModifiers.Identity with { Opacity = Math.Min(3 * progress, 1), OffsetX = (1 - eased) * (canvasWidth - frame.MinX + frame.Width) };
            case OverlayTransitionKind.Flash:
                return OverlayModifiers.Identity with { Opacity = Math.Min(6 * progress, 1) };
            case OverlayTransitionKind.Zoom:
                return OverlayModifiers.Identity with { Opacity = eased, Scale = eased };
            case OverlayTransitionKind.Bounce:
                // Opacity is full after the first quarter. Scale overshoots to 1.2 at 0.6 and
                // settles to 1.0 by 0.8.
                return OverlayModifiers.Identity with { Opacity = Math.Min(4 * progress, 1), Scale = Bounce(progress) };
            case OverlayTransitionKind.Spin:
                // One full clockwise turn that unwinds to 0 as the overlay scales up from nothing.
                return OverlayModifiers.Identity with { Opacity = eased, RotationDegrees = (1 - eased) * 360, Scale = eased };
            case OverlayTransitionKind.Wipe:
                return OverlayModifiers.Identity with { Opacity = eased, OffsetX = -(1 - eased) * frame.Width };
            default:
                return OverlayModifiers.Identity;
        }
    }
}
