/*
 * Names the program transitions: cut, crossfade, dips, wipes, pushes, slides, zooms, spins,
 * irises, clock wipe, pixelate, blur dissolve, mosaic, whips and stinger. Their ordinal values
 * follow declaration order.
 */
namespace PelvaLia.Core.Compositing;

public enum ProgramTransitionType
{
    Cut,
    Crossfade,
    DipToBlack,
    DipToWhite,
    DipToColor,
    WipeLeft,
    WipeRight,
    WipeUp,
    WipeDown,
    WipeDiagonalTL,
    WipeDiagonalTR,
    PushLeft,
    PushRight,
    PushUp,
    PushDown,
    SlideLeft,
    SlideRight,
    ZoomIn,
    ZoomOut,
    SpinCW,
    SpinCCW,
    IrisOpen,
    IrisClose,
    ClockWipe,
    Pixelate,
    BlurDissolve,
    Mosaic,
    WhipLeft,
    WhipRight,
    WhipUp,
    WhipDown,
    Stinger,
}
