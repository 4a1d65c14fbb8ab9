using System;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// A full-frame black fade laid over the program, independent of any overlay. Used by
/// the credits "Fade to black" afterwards: the credits reel dims the program down, then
/// this fade takes it the rest of the way to black — at which point the app cuts to the
/// chosen next scene under cover of it and removes it once that cut is on air.
/// </summary>
public sealed class ProgramBlackFade
{
    private double? _start;
    private double _seconds;

    public bool IsActive => _start != null;

    /// <param name="seconds">Length of the fade; anything &lt; 0 is treated as 0.</param>
    public void Begin(double now, double seconds)
    {
        // Calling Begin during a fade restarts it from 0.
        _start = now;
        _seconds = Math.Max(0, seconds);
    }

    /// <summary>Abandons the fade (switching scenes away from the run).</summary>
    public void Clear() => _start = null;

    /// <returns>Black alpha 0..1 — 0 with nothing running.</returns>
    public double Alpha(double now)
    {
        if (_start is not { } t) return 0;
        // A zero-length fade is fully black at once, which also avoids dividing by zero.
        if (_seconds <= 0) return 1;
        // A 2 s fade 0.5 s in gives 0.25. The clamp holds times before the start at 0 and after
        // the end at 1.
        return Math.Clamp((now - t) / _seconds, 0, 1);
    }
}
