/*
 * Fallback phases: live, freezing, crossfading, and showing the default screen.
 */
namespace PelvaLia.Core.Compositing;

public enum FallbackPhase
{
    Live,
    Freezing,
    Crossfading,
    DefaultScreen,
}
