namespace PelvaLia.Core.Models;

public static class OverlayTransitionInfo
{
    /// <summary>
    /// Any transition not listed gets 0.5. Cut is 0, an instant change.
    /// </summary>
    public static double DefaultDuration(this OverlayTransition t) => t switch
    {
        OverlayTransition.Cut => 0.0,
        OverlayTransition.Crossfade => 0.5,
        OverlayTransition.SlowCrossfade => 1.5,
        OverlayTransition.FlyFromBottom or OverlayTransition.FlyFromTop or
        OverlayTransition.FlyFromLeft or OverlayTransition.FlyFromRight => 0.4,
        OverlayTransition.Flash => 0.15,
        OverlayTransition.Zoom => 0.3,
        OverlayTransition.Bounce => 0.5,
        OverlayTransition.Spin => 0.4,
        OverlayTransition.Wipe => 0.5,
        OverlayTransition.Dissolve => 0.6,
        _ => 0.5,
    };

    /// <summary>
    /// Unlisted transitions show their enum member name.
    /// </summary>
    public static string DisplayName(this OverlayTransition t) => t switch
    {
        OverlayTransition.SlowCrossfade => "Slow Crossfade",
        OverlayTransition.FlyFromBottom => "Fly from Below",
        OverlayTransition.FlyFromTop => "Fly from Top",
        OverlayTransition.FlyFromLeft => "Fly from Left",
        OverlayTransition.FlyFromRight => "Fly from Right",
        _ => t.ToString(),
    };
}
