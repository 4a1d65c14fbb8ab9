using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

public static class CreditsAfterInfo
{
    /// <summary>
    /// Either scene action goes to a scene only when a scene id is set. Without one, or for an
    /// unknown or null action, the reel stays.
    /// </summary>
    public static CreditsAfter Of(Overlay o) => o.CreditsAfterAction switch
    {
        "fadeToBlack" => CreditsAfter.FadeToBlack,
        "nextScene" or "goToScene" when o.CreditsAfterSceneId != null => CreditsAfter.GoToScene,
        _ => CreditsAfter.Stay,
    };
}

/// <summary>
/// Runtime state for a credits reel's first on-air run: when it timed is when the
/// action fires, whether or not anyone is watching. Reveal/cut drive it; the frame
/// loop only ticks it.
/// </summary>
public sealed class CreditsRuntime
{
    /// <summary>When the run started; null while not running.</summary>
    public double? StartTime { get; private set; }

    /// <summary>True once the run timed through to its end — the state a
    /// goToScene condition waits on.</summary>
    public bool Finished { get; private set; }

    /// <summary>True once the run's action has fired (it fires once).</summary>
    public bool ActionFired { get; private set; }

    public bool IsRunning => StartTime != null;

    public void Revealed(double now)
    {
        StartTime = now;
        Finished = false;
        ActionFired = false;
    }

    /// <summary>
    /// Only the start is cleared: Finished and ActionFired keep their values until the next reveal
    /// resets them.
    /// </summary>
    public void Hidden() => StartTime = null;

    /// <summary>
    /// A clock reading before the start counts as 0.
    /// </summary>
    public double Elapsed(double now) => StartTime is { } t ? System.Math.Max(0, now - t) : 0;

    /// <summary>Runs once: reports whether the reel has timed through, marking it done.</summary>
    public bool TakeCompletion(double now, double completionSeconds)
    {
        // ActionFired makes this true at most once per reveal, and a hidden run never completes.
        if (StartTime == null || ActionFired || Elapsed(now) < completionSeconds) return false;
        Finished = true;
        ActionFired = true;
        return true;
    }
}
