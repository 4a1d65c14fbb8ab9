/*
 * Selects one of six creator background treatments, Off among them.
 */
namespace PelvaLia.Core.Compositing.Effects;

public enum CreatorBackgroundMode
{
    Off,
    Bokeh,
    ColorPop,
    Color,
    Gradient,
    Image,
}
