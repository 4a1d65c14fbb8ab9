/*
 * What to output: rendered scene, last good frame, crossfade, or default screen.
 */
namespace PelvaLia.Core.Compositing;

public enum FallbackAction
{
    RenderScene,
    SendLastGood,
    Crossfade,
    SendLastGoodNoDefault,
    SendDefaultScreen,
}
