namespace PelvaLia.Core.State;

using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Models;

/// <summary>
/// Frame health: one periodic pass over every assigned source. Its dark,
/// static and quality readings feed the switcher's gate and scores.
/// </summary>
public partial class Studio
{
    /// <summary>The monitor behind the sweep, created on first use.</summary>
    public FrameHealthMonitor FrameHealth => _frameHealth ??= CreateFrameHealth();

    /// <summary>The monitor and its logged edges.</summary>
    private FrameHealthMonitor CreateFrameHealth()
    {
        // Only builds the monitor. Nothing is measured until StartFrameHealth arms the timer.
        var monitor = new FrameHealthMonitor();

        monitor.PassFailed += e => Log.Warn("Cameras", $"Frame health pass failed: {e.Message}");

        // The display name is looked up when the edge fires, so a camera renamed mid-show is
        // logged under its current name.
        monitor.Black.SourceBecameBlack += id => Log.Info(
            "BlackFrameDetector", $"Camera {Settings.CameraDisplayName(id)} is BLACK");
        monitor.Black.SourceRecovered += id => Log.Info(
            "BlackFrameDetector",
            $"Camera {Settings.CameraDisplayName(id)} recovered");

        return monitor;
    }

    /// <summary>Starts the sweep, twice per second.</summary>
    public void StartFrameHealth()
    {
        // The timer is created once, so calling Start again re-arms the same timer instead of
        // stacking a second sweep.
        _frameHealthTimer ??= Timers.Create(SweepFrameHealth);
        // Used as both the first delay and the period: the first pass comes half a second after
        // start, then one every half second.
        var interval = TimeSpan.FromSeconds(0.5);
        _frameHealthTimer.Start(interval, interval);
    }

    /// <summary>The shutdown half of <see cref="StartFrameHealth"/>.</summary>
    public void StopFrameHealth() => _frameHealthTimer?.Stop();

    /// <summary>
    /// One pass: every assigned source with a frame is measured, marked as
    /// running when an auto switcher is live on program and not hard stopped.
    /// </summary>
    public void SweepFrameHealth()
    {
        var monitor = FrameHealth;                                                   // one look
        // Copied on every pass, so a change to the setting takes effect within one tick without a
        // restart.
        monitor.Black.BrightnessThreshold = Settings.DarkFeedBrightnessThreshold;    // live knob
        // A hard stop wins over both an auto scene and a program auto switcher.
        var running = !AutoSwitcher.IsHardStopped &&
                      (ActiveScene?.IsAutoScene == true || ProgramAutoSwitcher is not null);

        // The pool is read once, so the measured list and Retain come from the same snapshot.
        var pool = CameraPool();
        var targets = new List<FrameHealthMonitor.Target>(pool.Count);
        foreach (var id in pool)
        {
            // Only sources assigned to a group are measured.
            if (!Settings.GroupFor(id).IsAssigned()) continue;

            // A source with no frame yet is not measured this pass, but Retain still keeps its
            // history.
            var (frame, isNdi) = HealthFrameOf(id);
            if (frame is not null) targets.Add(new(id, frame, isNdi, running));
        }
        // Retain gets the whole pool, unassigned sources included, so only identities that have
        // left the pool lose their state.
        monitor.Retain(pool.ToHashSet());                                            // drop images and clocks for departed feeds
        monitor.Sweep(targets);

        // Auto Frame refreshes on the same beat, but only once it is in use.
        if (_autoFrame is not null || Settings.AutoFrameEnabledSources.Count > 0)
            AutoFrame.Refresh();
    }

    /// <summary>The latest frame of a source or a registered Companion camera,
    /// and whether it travels NDI.</summary>
    private (IVideoFrame? Frame, bool IsNdi) HealthFrameOf(System.Guid id)
    {
        // A source with this identity wins over a Companion camera that has the same id.
        if (Source(id) is { } source) return (source.LatestFrame, source.Kind == SourceKind.Ndi);
        // With no Companion service or no matching camera, the frame is null and the sweep skips
        // the id.
        var cam = _companion?.Manager.RegisteredCameras.FirstOrDefault(
            c => c.StableSourceId == id);
        return (cam?.LatestFrame as IVideoFrame, true);    // a phone travels NDI, period
    }

    /// <summary>Whether an identity's source travels NDI.</summary>
    private bool IsNdiSource(System.Guid id) => Source(id)?.Kind == SourceKind.Ndi;

    /// <summary>Whether an identity is a registered Companion camera and no
    /// source.</summary>
    private bool IsCompanionSource(System.Guid id) =>
        Source(id) is null && _companion?.Manager.RegisteredCameras.Any(c => c.StableSourceId == id) == true;

    /// <summary>Whether the monitor has seen this identity go black;
    /// <c>false</c> before any sweep.</summary>
    public bool IsFeedDark(System.Guid id) => _frameHealth?.IsDark(id) == true;

    /// <summary>Whether this feed shows a static scene; <c>false</c> until
    /// measured.</summary>
    public bool IsStaticScene(System.Guid id) =>
        // Only NDI sources and Companion cameras are judged.
        IsNdiSource(id) || IsCompanionSource(id) ? _frameHealth?.IsStaticScene(id) == true : false;

    /// <summary>The 0..1 delivery-quality score, when something has actually been
    /// measured; <c>1.0</c> (clean) otherwise.</summary>
    public double FrameQualityScore(System.Guid id)
        => Settings.StaticSceneOverrides.GetValueOrDefault(id)
            ? 1.0                                                       // operator override
            : IsNdiSource(id) ? _frameHealth?.QualityScore(id) ?? 1.0   // source arm
            : 1.0;                                                      // non-NDI - no scorer yet: neutral

    /// <summary>Why the switcher will not use a feed: dark, or static without
    /// being held by hand; <c>null</c> when it may.</summary>
    private FilterReason? FrameHealthRejection(System.Guid id)
    {
        // Dark is checked first, so an always-available source or an operator override does not
        // rescue a dark feed.
        if (IsFeedDark(id)) return FilterReason.DarkFeed;
        // An always-available source, an operator override or a source an
        // engine is on is not rejected for static visuals.
        var setByHand = Settings.AlwaysAvailableSources.GetValueOrDefault(id)
            || Settings.StaticSceneOverrides.GetValueOrDefault(id)
            || AutoSwitcher.Instances.Values.Any(e => e.CurrentSourceId == id);
        // Non-NDI, non-Companion ids always read as not static, so they are never rejected for
        // static visuals.
        if (setByHand is false && IsStaticScene(id)) return FilterReason.StaticVisuals;
        return null;
    }

}
