/*
 * Names twenty creator looks. The values are ordinal, so if a look is ever stored as a number,
 * inserting one shifts every later value.
 */
namespace PelvaLia.Core.Compositing.Effects;

public enum CreatorLook
{
    BackgroundDim,
    SubjectGlow,
    NeonOutline,
    DuotoneRoom,
    PixelateRoom,
    SoftFocus,
    Warmth,
    VintageFilm,
    DreamyGlow,
    Comic,
    SpotlightRoom,
    RainbowOutline,
    GlitchEdge,
    ColorSpinRoom,
    KaleidoscopeRoom,
    Halftone,
    Sketch,
    Thermal,
    NightVision,
    RetroTV,
}
