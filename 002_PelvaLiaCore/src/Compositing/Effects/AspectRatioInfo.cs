/*
 * Gives each AspectRatioKind's width-to-height ratio; Widescreen169 evaluates to 16/9 (about
 * 1.778) and unlisted values give 1.
 */
namespace PelvaLia.Core.Compositing.Effects;

public static class AspectRatioInfo
{
    public static double Value(this AspectRatioKind k) => k switch
    {
        AspectRatioKind.Cinema239 => 2.39,
        AspectRatioKind.Flat185 => 1.85,
        AspectRatioKind.Widescreen169 => 1.0 / 0.5625,
        AspectRatioKind.Academy43 => 4.0 / 3.0,
        _ => 1,
    };
}
