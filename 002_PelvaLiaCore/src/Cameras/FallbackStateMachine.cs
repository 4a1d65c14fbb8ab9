/*
 * Works out which picture a camera output should show as its feed fails. ShowFallbackScreen moves
 * it from live to a freeze on the last good frame, or straight to the default screen. Tick turns a
 * freeze whose grace period has run out into a crossfade and reports the default screen's weight.
 * Every change goes through Set, which stamps PhaseSince, so all calls must pass times from the
 * same clock.
 */
namespace PelvaLia.Core.Cameras;

/// Phase machine for falling back from a live picture to the default screen. Pure: no timers;
/// callers observe Phase and the blend weight returned by Tick.
public sealed class FallbackStateMachine
{
    public FallbackPhaseKind Phase { get; private set; }

    public double PhaseSince { get; private set; }

    public bool HasLastGoodFrame { get; set; }

    public bool ShowingDefaultScreenMedia
    {
        get
        {
            var p = Phase;
            return p == FallbackPhaseKind.DefaultScreen || p == FallbackPhaseKind.Crossfading;
        }
    }

    /// Returns true exactly when the machine leaves the live phase.
    public bool ShowFallbackScreen(double now, double graceSeconds, bool immediate = false)
    {
        var prior = Phase;
        // With no last good frame there is nothing to freeze on, so the default screen is shown at
        // once.
        if (immediate || !HasLastGoodFrame)
        {
            Set(FallbackPhaseKind.DefaultScreen, now);
        }
        else if (Phase == FallbackPhaseKind.Live)
        {
            Set(FallbackPhaseKind.Freezing, now);
        }
        else if (Phase == FallbackPhaseKind.Freezing && now - PhaseSince >= graceSeconds)
        {
            // Only a repeat call after the grace period gets here, and it skips the crossfade that
            // Tick would start. Example: freezing since 10 with a grace of 2, a call at 12
            // switches.
            Set(FallbackPhaseKind.DefaultScreen, now);
        }

        // Repeat calls while already frozen or on the default screen return false, so callers see
        // the departure from live only once.
        return prior == FallbackPhaseKind.Live
            && (Phase == FallbackPhaseKind.Freezing || Phase == FallbackPhaseKind.DefaultScreen);
    }

    public void OperatorOverride(double now)
    {
        // A freeze returns to live and a crossfade jumps to its end; Live and DefaultScreen are
        // left as they are.
        if (Phase == FallbackPhaseKind.Freezing)
        {
            Set(FallbackPhaseKind.Live, now);
        }
        else if (Phase == FallbackPhaseKind.Crossfading)
        {
            Set(FallbackPhaseKind.DefaultScreen, now);
        }
    }

    public void SetDefaultScreenVisible(bool visible, bool crossfade, double now)
    {
        // visible+crossfade -> Crossfading; visible+immediate -> DefaultScreen; hidden -> Live.
        Set(visible ? (crossfade ? FallbackPhaseKind.Crossfading : FallbackPhaseKind.DefaultScreen)
                  : FallbackPhaseKind.Live, now);
    }

    /// Advances phase timing and returns the default-screen blend weight.
    public double Tick(double now, double graceSeconds, double crossfadeSeconds, bool hasDefaultFrame)
    {
        if (Phase == FallbackPhaseKind.Freezing && now - PhaseSince >= graceSeconds)
        {
            Set(FallbackPhaseKind.Crossfading, now);
        }

        if (Phase == FallbackPhaseKind.Crossfading)
        {
            // This is the fraction of the crossfade that has passed: starting at 5 with 2 seconds,
            // t is 0.5 at 6. A zero or negative duration ends the crossfade at once.
            double t = crossfadeSeconds <= 0 ? 1.0 : (now - PhaseSince) / crossfadeSeconds;
            if (t >= 1.0)
            {
                Set(FallbackPhaseKind.DefaultScreen, now);
                return 1.0;
            }

            // With no default frame to blend in, the weight stays 0 until the crossfade ends.
            return hasDefaultFrame ? t : 0.0;
        }

        return Phase == FallbackPhaseKind.DefaultScreen ? 1.0 : 0.0;
    }

    public void Reset(double now) => Set(FallbackPhaseKind.Live, now);

    private void Set(FallbackPhaseKind phase, double now)
    {
        Phase = phase;
        PhaseSince = now;
    }
}
