using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.State;

public partial class Studio
{
    /// <summary>
    /// One low-FPS pass over the camera the program AutoSwitcher is on: once it is below its minimum
    /// and unusable for the Low FPS wait, the program cuts to the camera on deck or another usable
    /// one, else the fallback screen shows. The cut to a healthy alternative is the engine's own
    /// emergency cut, which keeps its switch grace, so none is named here.
    /// </summary>
    public void SweepLowFps()
    {
        if (ProgramAutoSwitcher is not { IsPaused: false } engine || engine.CurrentSourceId is not { } live)
        {
            _lowFps.ClearAll();
            return;
        }
        var others = CameraPool().Where(id => id != live && IsSourceUsable(id)).ToList();
        var now = Clock.Monotonic.TotalSeconds;
        var decision = _lowFps.Evaluate(now, new LowFpsInput(live, SourceFps(live), MinimumFpsFor(live), null,
            IsSourceUsable(live), engine.NextSourceId, others, Settings.LowFPSGraceSeconds));
        if (decision.Verdict == FpsMonitorVerdict.Cut && decision.Target is { } target)
            AutoSwitcherCutTo(target);
        else if (decision.Verdict == FpsMonitorVerdict.Fallback)
            Fallback.ShowFallbackScreen(HasProducedFrame, now);
    }
}
