/*
 * Three light-leak styles, one of them a lens flare.
 */
namespace PelvaLia.Core.Compositing.Effects;

public enum LightLeakStyle
{
    WarmLeak,
    RainbowLeak,
    LensFlare,
}
