namespace PelvaLia.Core.Audio;

/// <summary>
/// Linear gain ramp. The application layer decides when to start it and
/// applies its output to the program gain.
/// </summary>
public sealed class GainRamp
{
    private double _from, _to, _start, _duration;
    private bool _active;

    public bool IsActive => _active;

    public void Begin(double from, double to, double seconds, double now)
    {
        _from = from;
        _to = to;
        _start = now;
        _duration = Math.Max(0, seconds);
        _active = true;
    }

    /// <summary>Returns the gain for the given instant and deactivates when the
    /// ramp completes. A non-positive duration or an already-elapsed instant
    /// settles at the target immediately.</summary>
    public double Value(double now)
    {
        // Before any Begin, this returns 0, the default of _to.
        if (!_active) return _to;
        // Deactivates on the first call at or past the end, and returns the exact target.
        if (_duration <= 0 || now - _start >= _duration) { _active = false; return _to; }
        // Example: 0 to 1 over 2 s begun at 10 gives Value(11) = 0.5.
        return _from + (_to - _from) * ((now - _start) / _duration);
    }
}
