namespace PelvaLia.Core.Overlays;

/// <summary>
/// The ticker's show/hide clock, kept apart from the clock it follows.
/// </summary>
/// <remarks>
/// <para>It ramps in REAL time, off the caller's own monotonic clock, so the transition lasts
/// equally long at any frame rate. And it is STATEFUL, so turning the ticker off fades from
/// wherever the ramp currently stands instead of snapping.</para>
/// </remarks>
public sealed class TickerVisibilityState
{
    private double _lastNow;
    private bool _hasLast;

    /// <summary>The visible fraction, 0 (hidden) … 1 (fully shown).</summary>
    public double Fraction { get; private set; }

    /// <summary>
    /// When the crawl began, on the same clock as <c>now</c>.
    /// <para>Set only when the ticker is switched on while nothing of it is visible
    /// (<c>Fraction</c> at 0).</para>
    /// </summary>
    public double CrawlStart { get; private set; }

    /// <summary>The requested state, which the ramp is heading for.</summary>
    public bool Wanted { get; private set; }

    /// <summary>
    /// <see cref="Fraction"/> pushed through the smoothstep.
    /// </summary>
    public double Eased => TickerEngine.Smoothstep(Fraction);

    /// <summary>
    /// True once nothing remains on screen AND nothing is wanted.
    /// </summary>
    public bool IsFullyHidden => Fraction <= 0 && !Wanted;

    /// <summary>
    /// Move toward the requested state by the elapsed time.
    /// </summary>
    /// <param name="now">The same monotonic clock the renderer paints with.</param>
    /// <param name="wantVisible">The ticker this frame.</param>
    /// <param name="transitionSeconds">Time for a full 0 → 1, and the same for 1 → 0.</param>
    public void Update(double now, bool wantVisible, double transitionSeconds)
    {
        // A fresh show begins the crawl at the moment of the flip.
        if (wantVisible && !Wanted && Fraction <= 0d)
            CrawlStart = now;

        // Assigned only after the check above, which has to compare against the previous request;
        // setting it first would stop a fresh show from resetting CrawlStart.
        Wanted = wantVisible;

        // The first call has no earlier time, so it moves nothing. A clock reading earlier than
        // the last one counts as zero rather than moving the ramp backwards.
        var elapsed = _hasLast ? Math.Max(0, now - _lastNow) : 0;
        _lastNow = now;
        _hasLast = true;

        var target = wantVisible ? 1d : 0d;

        // A zero or negative transition jumps straight to the target, which also avoids dividing
        // by zero below.
        if (transitionSeconds <= 0)
        {
            Fraction = target;
            return;
        }

        // For example, a 16 ms frame with a 0.5 s transition moves the fraction by 0.032.
        var step = elapsed / transitionSeconds;
        // Clamped, so a dropped frame that reports a huge elapsed cannot overshoot the end
        // and make the fade non-monotonic.
        Fraction = target > Fraction
            ? Math.Min(target, Fraction + step)
            : Math.Max(target, Fraction - step);
    }

    /// <summary>
    /// Seconds the crawl has been running on <paramref name="now"/>'s clock, never negative.
    /// </summary>
    public double Elapsed(double now) => Math.Max(0d, now - CrawlStart);
}
