using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Cameras;

/// <summary>Pure inputs for one low-FPS evaluation pass of the live camera.</summary>
public sealed record LowFpsInput(
    Guid Source,
    double Fps,
    double MinimumFps,
    Guid? HealthyAlternative,
    bool CurrentUsable,
    Guid? OnDeck,
    IReadOnlyList<Guid> OtherUsable,
    double LowFpsGraceSeconds);

/// <summary>
/// Per-shot low-FPS start grace and verdict logic.
/// The class is stateful only in per-source grace-start timestamps, which are
/// cleared on a good evaluation or an explicit clear. It never mutates the
/// switcher, program passthrough, undo, or cut queue.
/// </summary>
public sealed class LowFpsMonitor
{
    /// <summary>
    /// Keys are source IDs; values are the `now` of the first low reading, compared directly with
    /// LowFpsGraceSeconds, so callers must pass `now` in seconds.
    /// </summary>
    private readonly Dictionary<Guid, double> _graceStart = new();

    /// <summary>
    /// A healthy reading returns Hold and clears the grace start. A low reading
    /// first records the grace start and returns Hold; once the grace window has
    /// elapsed it applies the fallback condition: CutNow when a healthy
    /// alternative exists (returned regardless of CurrentUsable);
    /// otherwise the Cut or Fallback choice.
    /// </summary>
    public FpsMonitorDecision Evaluate(double now, LowFpsInput i)
    {
        // Reaching the minimum counts as healthy: 30 fps against a minimum of 30 holds.
        if (i.Fps >= i.MinimumFps)
        {
            _graceStart.Remove(i.Source);
            return new FpsMonitorDecision(FpsMonitorVerdict.Hold, null);
        }
        // A healthy alternative cuts at once, before any grace start is recorded or checked, and
        // drops the stored start.
        if (i.HealthyAlternative is { } alt)
        {
            _graceStart.Remove(i.Source);
            return new FpsMonitorDecision(FpsMonitorVerdict.CutNow, alt);
        }
        // The first low reading only records the start and holds, so a fallback needs at least one
        // more evaluation.
        if (!_graceStart.ContainsKey(i.Source)) { _graceStart[i.Source] = now; return new FpsMonitorDecision(FpsMonitorVerdict.Hold, null); }
        // While the current camera is usable, the start moves forward to now on every low reading.
        if (i.CurrentUsable) { _graceStart[i.Source] = now; }
        // Inclusive: start 10.0, now 13.0, grace 3 counts as elapsed.
        bool graceElapsed = now - _graceStart[i.Source] >= i.LowFpsGraceSeconds;
        FallbackAction fallback = FallbackDecision.LowFps(i.CurrentUsable, false, graceElapsed, i.OnDeck, i.OtherUsable);
        // Any other kind maps to Hold.
        return fallback.Kind switch
        {
            FallbackActionKind.Cut => new FpsMonitorDecision(FpsMonitorVerdict.Cut, fallback.Target),
            FallbackActionKind.Fallback => new FpsMonitorDecision(FpsMonitorVerdict.Fallback, null),
            _ => new FpsMonitorDecision(FpsMonitorVerdict.Hold, null),
        };
    }

    /// <summary>
    /// Removing an unknown source does nothing.
    /// </summary>
    public void Clear(Guid source) => _graceStart.Remove(source);
    public void ClearAll() => _graceStart.Clear();

    /// <summary>Pure black-screen verdict: CutNow when a healthy alternative is named, else Fallback when a default-screen fallback is configured, else Hold.</summary>
    public static FpsMonitorDecision EvaluateBlack(bool blackTripped, Guid? healthyAlternative, bool defaultScreenConfigured)
    {
        if (!blackTripped)
            return new FpsMonitorDecision(FpsMonitorVerdict.Hold, null);

        // A healthy alternative takes precedence over the default-screen fallback: switch
        // to it rather than to the configured fallback screen.
        if (healthyAlternative is { } alt)
            return new FpsMonitorDecision(FpsMonitorVerdict.CutNow, alt);

        if (defaultScreenConfigured)
            return new FpsMonitorDecision(FpsMonitorVerdict.Fallback, null);

        return new FpsMonitorDecision(FpsMonitorVerdict.Hold, null);
    }
}

/// <summary>Resolves a per-camera minimum monitored FPS, falling back to the global value.</summary>
public static class MinimumFps
{
    /// <summary>
    /// A per-camera entry wins even when it is 0; a null map or a missing ID gives the global
    /// value.
    /// </summary>
    public static double For(Guid id, double global, IReadOnlyDictionary<Guid, double>? perCamera)
    {
        if (perCamera != null && perCamera.TryGetValue(id, out double value))
            return value;

        return global;
    }
}
