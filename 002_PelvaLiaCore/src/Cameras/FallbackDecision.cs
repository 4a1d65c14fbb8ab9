namespace PelvaLia.Core.Cameras;

/// <summary>
/// What to do about a preview camera that has lost usable frames for the whole
/// grace period.
/// </summary>
public enum FallbackActionKind {
    /// Keep the bad camera (grace still running, or nothing to cut to).
    Hold = 0,
    /// Cut to the camera in `Target`.
    Cut,
    /// Nothing else usable — fall back.
    Fallback,
}

/// <summary>
/// Target is set only for Cut. Hold and Fallback leave it null.
/// </summary>
public readonly record struct FallbackAction(FallbackActionKind Kind, Guid? Target = null) {
    public static FallbackAction Hold => new(FallbackActionKind.Hold);
    public static FallbackAction Fallback => new(FallbackActionKind.Fallback);
    public static FallbackAction Cut(Guid id) => new(FallbackActionKind.Cut, id);
}

/// <summary>
/// Pure decision logic, with no I/O, timers or engine calls, so the monitor's
/// low-fps gating and the reconnect redirect are unit-testable.
/// </summary>
public static class FallbackDecision {
    // ---- Monitor: low FPS -----------------------------------------------------

    /// <summary>
    /// Once a camera is below the fps floor, no longer usable, and its grace
    /// period has elapsed, cut away from it. The camera on deck is preferred,
    /// then any other usable one, and otherwise fall back.
    /// </summary>
    public static FallbackAction LowFps(
        bool currentUsable, bool meetsMinimumFps, bool graceElapsed, Guid? onDeck, IReadOnlyList<Guid> otherUsable
    ) {
        // Hold while it meets the fps floor, is still usable, or its grace
        // window is still running.
        if (meetsMinimumFps || currentUsable || !graceElapsed) return FallbackAction.Hold;
        // The camera on deck beats the other candidates. Among those, the caller's list order
        // decides, and only the first is used.
        if (onDeck is { } d) return FallbackAction.Cut(d);
        if (otherUsable.Count > 0) return FallbackAction.Cut(otherUsable[0]);
        return FallbackAction.Fallback;
    }

    // ---- Reconnect: redirect the engine onto a usable camera -------------------

    /// <summary>
    /// Where to cut when the operator hits reconnect. The engine's current
    /// camera is preferred, then the one that's healthy now, then the camera on
    /// deck, then anything usable.
    /// </summary>
    public static FallbackAction Recover(
        Guid? engineCurrent, Guid? healthy, Guid? onDeck, IReadOnlyList<Guid> otherUsable
    ) {
        // Checks run in preference order and the first non-null id is cut to. None of these ids is
        // checked for usability here.
        if (engineCurrent is { } c) return FallbackAction.Cut(c);
        if (healthy is { } h) return FallbackAction.Cut(h);
        if (onDeck is { } d) return FallbackAction.Cut(d);
        if (otherUsable.Count > 0) return FallbackAction.Cut(otherUsable[0]);
        return FallbackAction.Fallback;
    }

    /// <summary>
    /// Where to resume after a pause: the paused source if it is healthy,
    /// otherwise the healthy alternative.
    /// </summary>
    public static Guid? ResumeProgramTarget(Guid? pausedSourceId, bool isHealthy, Guid? healthyAlternative) {
        // An unhealthy paused source yields the alternative, which is null when the caller has
        // nothing healthy to offer.
        if (pausedSourceId is { } paused && isHealthy) return paused;
        return healthyAlternative;
    }
}

/// <summary>
/// A camera affected by a connection outage.
/// </summary>
public sealed record ConnectionAffectedCamera(Guid DeviceId, string Name);
