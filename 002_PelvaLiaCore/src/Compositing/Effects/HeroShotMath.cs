using System;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The Hero Shot's aiming, as a pure function.
///
/// Nine targets, not three: a corner composition is the difference between
/// framing a face and framing a forehead.
/// </summary>
public static class HeroShotMath
{
    /// <summary>
    /// Where in the frame the subject is, as a fraction of width and height.
    ///
    /// A fraction — not a pixel offset — because the frame changes size and the
    /// point has to survive that. A pixel would pin the aim to the resolution it
    /// was measured at, and the resolution is configurable.
    ///
    /// The nine zones run left to right, starting with the bottom row.
    /// </summary>
    public static (double X, double Y) FocusPoint(int index)
    {
        // An out-of-range index snaps to the nearest end zone instead of failing.
        var i = Math.Clamp(index, 0, 8);
        // Index 0 gives (1/6, 5/6) and index 4 gives (0.5, 0.5). Row 0 takes the largest Y.
        return ((i % 3 + 0.5) / 3, 1 - (i / 3 + 0.5) / 3);
    }
}
