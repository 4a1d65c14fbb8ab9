namespace PelvaLia.Core.Compositing;

public readonly record struct PointD(Double X, Double Y);

/// <summary>The fallback crossfade policy (design §8.2.4), time-injected:
/// FREEZING → CROSSFADING → DEFAULT_SCREEN, ≤ N+2 composited frames for the
/// N=30 worst case (Y10 fixes that losses commit on the next clock vsync).</summary>
public readonly record struct FallbackDecision(FallbackAction Action, Double Progress = 0);

public sealed class FallbackStateMachine
{
    /// <summary>
    /// This is the time the current Freezing or Crossfading phase began; other phases leave it
    /// stale.
    /// </summary>
    private Double _since;

    /// <summary>The operator raised the default screen: only the operator or a cut takes it down.</summary>
    private Boolean _held;

    public FallbackPhase Phase { get; private set; }
    public Double Since => _since;

    public void ShowFallbackScreen(Boolean hasLastGoodFrame, Double now,
                                   Boolean immediate = false, Boolean held = false)
    {
        // A fallback started from Live is held only when the operator asked for it.
        _held = held || (_held && Phase != FallbackPhase.Live);
        // Immediate jumps to DefaultScreen from any phase, including Live and mid-crossfade.
        if (immediate) { Phase = FallbackPhase.DefaultScreen; return; }
        if (Phase != FallbackPhase.Live) return;              // idempotent if already degraded
        if (hasLastGoodFrame)
        {
            Phase = FallbackPhase.Freezing;
            _since = now;
        }
        else Phase = FallbackPhase.DefaultScreen;
    }

    /// <summary>Grace elapsed and still no live frame: start the crossfade, or go
    /// straight to DEFAULT_SCREEN when there is no last-good frame to hold.</summary>
    public void ShowFallbackAfterGrace(Boolean hasLastGoodFrame, Double now)
    {
        // This only acts while Freezing; every other phase is left as it is.
        if (Phase != FallbackPhase.Freezing) return;
        if (hasLastGoodFrame)
        {
            Phase = FallbackPhase.Crossfading;
            _since = now;
        }
        else Phase = FallbackPhase.DefaultScreen;
    }

    public void SetLive() { Phase = FallbackPhase.Live; _held = false; }

    /// <summary>A real frame is content again while DEFAULT_SCREEN still holds; one the operator
    /// raised stays up.</summary>
    public void LiveContentReturned()
    {
        if (Phase == FallbackPhase.DefaultScreen && !_held) Phase = FallbackPhase.Live;
    }

    /// <summary>One output vsync's decision — the clock calls this before composing.</summary>
    public FallbackDecision OnOutputTick(Double now, Boolean hasActiveOverride,
                                         Boolean hasLastGoodFrame,
                                         Boolean hasDefaultScreenFrame,
                                         Double gracePeriod, Double crossfadeSeconds)
    {
        // An override cuts a freeze back to Live but completes a crossfade to DefaultScreen,
        // instead of leaving it half-faded.
        if (hasActiveOverride)
        {
            // An override arrived mid-animation: leave the freeze or finish the crossfade
            if (Phase == FallbackPhase.Freezing) Phase = FallbackPhase.Live;
            else if (Phase == FallbackPhase.Crossfading) Phase = FallbackPhase.DefaultScreen;
        }
        switch (Phase)
        {
            case FallbackPhase.Freezing:
                // The freeze holds only while a last-good frame exists; losing it ends the grace
                // early.
                if (now - _since < gracePeriod && hasLastGoodFrame)
                    return new FallbackDecision(FallbackAction.SendLastGood);
                Phase = FallbackPhase.Crossfading;   // grace elapsed, still no live frame
                _since = now;
                // This recurses at most once, because the phase is now Crossfading and the
                // override flag is passed as false.
                return OnOutputTick(now, false, hasLastGoodFrame, hasDefaultScreenFrame,
                                    gracePeriod, crossfadeSeconds);
            case FallbackPhase.Crossfading:
                Double progress = TransitionMath.FallbackProgress(now - _since, crossfadeSeconds);
                if (progress >= 1)
                {
                    Phase = FallbackPhase.DefaultScreen;
                    return new FallbackDecision(FallbackAction.SendDefaultScreen, 1);
                }
                // With no default-screen frame to blend toward, the last-good frame is held, but
                // progress still advances.
                if (!hasDefaultScreenFrame)
                    return new FallbackDecision(FallbackAction.SendLastGoodNoDefault, progress);
                return new FallbackDecision(FallbackAction.Crossfade, progress);
            case FallbackPhase.DefaultScreen:
                return new FallbackDecision(FallbackAction.SendDefaultScreen, 1);
            default:
                // Live renders the scene normally.
                return new FallbackDecision(FallbackAction.RenderScene);
        }
    }
}
