using System;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// The lower third's auto cycle: shows itself for <c>holdSeconds</c> every
/// <c>intervalMinutes</c> and hides again. An interval of 0/null disables it. Pure logic —
/// the app supplies the clock (so it's testable) and acts on the returned action.
/// </summary>
public sealed class LowerThirdAutoDisplay
{
    public enum Action { None, Show, Hide }

    /// <summary>
    /// _lastShown starts the interval clock, and _autoShownAt is set only while an auto show is
    /// holding.
    /// </summary>
    private double? _lastShown;
    private double? _autoShownAt;
    /// <summary>
    /// Last tick's visibility, used to detect show and hide edges.
    /// </summary>
    private bool _wasVisible;

    /// <summary>True while the current on-screen state was triggered by the cycle (not a cue).</summary>
    public bool IsAutoShown => _autoShownAt != null;

    /// <summary>When the lower third was last on air (show, cue, or auto), or null if never.</summary>
    /// <remarks>Reading this does not move the clock — it just reports it.</remarks>
    public double? LastDisplayTime => _lastShown;

    /// <param name="now">Monotonic seconds.</param>
    /// <param name="visible">Whether the lower third is currently on screen.</param>
    /// <param name="intervalMinutes">Minutes between auto showings; null/0 disables the cycle.</param>
    /// <param name="holdSeconds">How long an auto-shown lower third stays up.</param>
    public Action Tick(double now, bool visible, int? intervalMinutes, double holdSeconds)
    {
        if (visible && !_wasVisible) _lastShown = now;     // a cue or manual show resets the clock
        if (!visible && _wasVisible) _autoShownAt = null;   // a cue/manual cut-away ends the hold early
        _wasVisible = visible;

        // Edges are recorded before this return, so re-enabling sees no stale transition.
        // Disabling drops the hold, so a lower third auto-shown before that stays up until hidden
        // by hand.
        if (intervalMinutes is null or <= 0) { _autoShownAt = null; return Action.None; }

        if (visible)
        {
            _lastShown ??= now;
            // Only auto shows time out. A lower third shown by hand has no _autoShownAt and never
            // gets Hide.
            if (_autoShownAt is { } t && now - t >= holdSeconds)
            {
                _autoShownAt = null;            // hold elapsed — take it down
                return Action.Hide;
            }
            return Action.None;
        }

        // The first hidden tick starts the clock, so the first auto show comes one full interval
        // later.
        _lastShown ??= now;
        // Measured from when it appeared, not when it hid. With 5 minutes (300 s), a 60 s manual
        // showing reappears 240 s after being hidden.
        if (now - _lastShown.Value >= intervalMinutes.Value * 60.0)
        {
            _autoShownAt = now;
            _lastShown = now;
            _wasVisible = true;                 // so a manual hide during the hold registers as a cut
            return Action.Show;
        }
        return Action.None;
    }

    /// <param name="visible">Whether the lower third is currently on screen.</param>
    /// <returns>Seconds until the cycle's next change of state, or null when it's disabled.
    /// Reporting it must not move the cycle's clock: a change of state between queries would
    /// otherwise slide the countdown forward.</returns>
    public double? SecondsUntilNext(double now, bool visible, int? intervalMinutes, double holdSeconds)
    {
        if (intervalMinutes is null or <= 0) return null;
        // Visible without an auto hold (shown by hand) gives null, since nothing is scheduled.
        // Hidden and never shown gives the full interval.
        return visible
            ? _autoShownAt is { } t ? Math.Max(0, t + holdSeconds - now) : null
            : Math.Max(0, (_lastShown ?? now) + intervalMinutes.Value * 60.0 - now);
    }
}
