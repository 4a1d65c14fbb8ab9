using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>Show policy and cut-trigger state for the running
/// (timer/duration) and countdown modes.</summary>
public sealed class ClockTimerRuntime
{
    /// <summary>
    /// One run lives for the life of this runtime, and Appeared and Left only start, stop or reset
    /// it.
    /// </summary>
    public ClockTimerRun Run { get; } = new();

    /// <summary>Whether the element is currently on program — set by
    /// <see cref="Appeared"/>, cleared by <see cref="Left"/>.</summary>
    public bool OnProgram { get; private set; }

    /// <summary>The <c>cutToScene</c> once-only gate — reset by
    /// <see cref="Appeared"/> or <see cref="ResetZeroAction"/>, never by
    /// <see cref="Left"/>, so cutting to a scene that contains this same
    /// element doesn't re-arm it and ping-pong forever.</summary>
    public bool ZeroActionFired { get; private set; }

    /// <summary>Element revealed on Program — re-arms the cut action
    /// and, for the run modes, applies the settings'
    /// <c>ShowPolicy</c>.</summary>
    public void Appeared(CountdownSettings s, double now)
    {
        OnProgram = true;
        // Each reveal re-arms the cut, even if the previous stint already fired it.
        ZeroActionFired = false;
        // Clock and target-countdown modes read the wall clock, so their run is never touched.
        if (!ClockTimerReader.IsRunMode(s.Mode)) return;
        switch (s.ShowPolicy)
        {
            case "resume":
                // Keeps the banked time through a cut off Program and
                // carries on from it when configured to start on show.
                if (!s.StartsWhenShown) break;
                // Start keeps the banked time, and it does nothing if the run is already running.
                Run.Start(now);
                break;
            case "keepRunning":
                // Only a first reveal may start it; after that the
                // running state persists untouched across every cut.
                if (Run.HasBeenStarted || !s.StartsWhenShown) break;
                // HasBeenStarted stays true until a Reset, so later reveals never restart the run.
                Run.Start(now);
                break;
            default: // fresh
                // Every reveal starts again from 00:00.00, running only
                // when configured to start on show.
                Run.Reset();
                // Without StartsWhenShown the run sits reset and stopped at zero.
                if (s.StartsWhenShown) Run.Start(now);
                break;
        }
    }

    /// <summary>
    /// Clears OnProgram but not ZeroActionFired, so nothing re-arms the cut until the next reveal.
    /// </summary>
    public void Left(CountdownSettings s, double now)
    {
        OnProgram = false;
        // Run modes stop (banking their time) when leaving Program,
        // except `keepRunning`, which keeps counting.
        if (ClockTimerReader.IsRunMode(s.Mode) && s.ShowPolicy != "keepRunning")
            Run.Stop(now);
    }

    /// <summary>Clear the cut gate without a full Program-appearance
    /// reset, e.g. when the target moves away from zero.</summary>
    public void ResetZeroAction() => ZeroActionFired = false;

    /// <summary>Whether the Program should switch to
    /// <see cref="CountdownSettings.ZeroSceneID"/> right now. Fires once
    /// per on-program stint when a countdown reaches zero;
    /// <see cref="ZeroActionFired"/> stays set until the next
    /// <see cref="Appeared"/> or <see cref="ResetZeroAction"/>.</summary>
    public bool ShouldCutToScene(CountdownSettings s, double? remaining)
    {
        // Every check here must match SecondsUntilCut, or that method would report a cut that
        // never fires.
        if (ZeroActionFired || !OnProgram || s.ZeroBehavior != "cutToScene" ||
            s.ZeroSceneID is null || !ClockTimerReader.IsCountdown(s.Mode))
            return false;
        // A null remaining time never cuts, and the cut waits while time is still positive.
        if (remaining is not { } r || r > 0) return false;
        // The gate is set before returning true, so any further call in the same stint returns
        // false.
        ZeroActionFired = true;
        return true;
    }

    /// <summary>Seconds from now until a pending <c>cutToScene</c>
    /// should fire (zero once the countdown is at or past zero), or
    /// null when the action is not eligible (already fired, off
    /// program, another zero behavior, no scene, not a countdown mode,
    /// or no remaining time).</summary>
    public double? SecondsUntilCut(CountdownSettings s, double? remaining)
    {
        if (ZeroActionFired || !OnProgram || s.ZeroBehavior != "cutToScene" ||
            s.ZeroSceneID is null || !ClockTimerReader.IsCountdown(s.Mode))
            return null;
        if (remaining is not { } r) return null;
        // Overdue time clamps to 0, meaning cut now. This only reports and does not set the gate,
        // which ShouldCutToScene does.
        return Math.Max(0, r);
    }
}
