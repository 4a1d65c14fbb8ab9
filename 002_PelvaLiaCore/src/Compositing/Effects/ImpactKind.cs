/*
 * Names the ten impact effects, such as flash, shake and freeze.
 */
namespace PelvaLia.Core.Compositing.Effects;

public enum ImpactKind
{
    Flash,
    Shake,
    Freeze,
    ZoomPulse,
    Mono,
    Spotlight,
    SpotlightMono,
    Strobe,
    DipToBlack,
    Glitch,
}
