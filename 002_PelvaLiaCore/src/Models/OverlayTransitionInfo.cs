/*
 * Maps each overlay transition kind to its default duration and its display label.
 * Overlay.EffectiveTransitionDuration uses the duration only when no explicit TransitionDuration
 * is set.
 */
using PelvaLia.Core.Compositing;
namespace PelvaLia.Core.Models;

public static class OverlayTransitionInfo
{
    /// <summary>
    /// Same unit as TransitionDuration. Cut is 0, so the change is immediate, and any kind without
    /// a case falls back to 0.5.
    /// </summary>
    public static double DefaultDuration(this OverlayTransitionKind t) => t switch
    {
        OverlayTransitionKind.Cut => 0.0,
        OverlayTransitionKind.Crossfade => 0.5,
        OverlayTransitionKind.SlowCrossfade => 1.5,
        OverlayTransitionKind.FlyFromBottom or OverlayTransitionKind.FlyFromTop or
        OverlayTransitionKind.FlyFromLeft or OverlayTransitionKind.FlyFromRight => 0.4,
        OverlayTransitionKind.Flash => 0.15,
        OverlayTransitionKind.Zoom => 0.3,
        OverlayTransitionKind.Bounce => 0.5,
        OverlayTransitionKind.Spin => 0.4,
        OverlayTransitionKind.Wipe => 0.5,
        OverlayTransitionKind.Dissolve => 0.6,
        _ => 0.5,
    };

    /// <summary>
    /// Only the multi-word kinds are given labels; the rest show their enum member name.
    /// </summary>
    public static string DisplayName(this OverlayTransitionKind t) => t switch
    {
        OverlayTransitionKind.SlowCrossfade => "Slow Crossfade",
        OverlayTransitionKind.FlyFromBottom => "Fly from Below",
        OverlayTransitionKind.FlyFromTop => "Fly from Top",
        OverlayTransitionKind.FlyFromLeft => "Fly from Left",
        OverlayTransitionKind.FlyFromRight => "Fly from Right",
        _ => t.ToString(),
    };
}
