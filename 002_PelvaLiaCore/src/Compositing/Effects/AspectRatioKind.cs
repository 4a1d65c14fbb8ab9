/*
 * Lists the five aspect ratio kinds the effects can apply.
 */
namespace PelvaLia.Core.Compositing.Effects;

public enum AspectRatioKind
{
    Cinema239,
    Flat185,
    Widescreen169,
    Academy43,
    Square,
}
