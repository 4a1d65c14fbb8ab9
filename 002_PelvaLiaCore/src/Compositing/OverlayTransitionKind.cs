namespace PelvaLia.Core.Compositing;

/// <summary>
/// How an overlay appears. Cut/Crossfade keep the switcher's existing clock-driven
/// cross-dissolve; the rest are progress-driven motions.
/// </summary>
public enum OverlayTransitionKind
{
    /// <summary>
    /// Cut is 0, so an unset overlay transition reads as a cut.
    /// </summary>
    Cut,
    Crossfade,
    SlowCrossfade,
    Dissolve,
    FlyFromBottom,
    FlyFromTop,
    FlyFromLeft,
    FlyFromRight,
    Flash,
    Zoom,
    Bounce,
    Spin,
    Wipe,
}
