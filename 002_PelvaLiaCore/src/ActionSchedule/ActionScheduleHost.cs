using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.ActionSchedule;

/// <summary>
/// Everything the schedule runner reaches into the app for — the movements, the camera
/// switcher, the timeline mark. Optional hooks: the runner is testable without a session,
/// and a host that never fills one in gets no-ops rather than a null reference.
/// </summary>
public sealed class ActionScheduleHost
{
    /// <summary>Resolve a movement by the identifier a trigger names.</summary>
    public Func<string, CameraMovement?> Movement { get; set; } = _ => null;

    /// <summary>
    /// Execute a movement on a camera.
    /// </summary>
    public Func<CameraMovement, Guid, Task<MovementResult>> RunMovement { get; set; } =
        (_, _) => Task.FromResult(MovementResult.Completed);

    /// <summary>Release the switcher's gimbal grip.</summary>
    public Action ResumeAutoSwitcher { get; set; } = () => { };

    /// <summary>Put a camera on air, optionally no earlier than a given instant and optionally
    /// announced as a zone/pattern cut.</summary>
    public Action<Guid, double?, bool, string?> TakeCamera { get; set; } = (_, _, _, _) => { };

    /// <summary>Announce an upcoming zone/pattern cut.</summary>
    public Action<Guid, Guid> PrepareZoneCut { get; set; } = (_, _) => { };

    /// <summary>A preset's settle time in seconds.</summary>
    public Func<Guid, double> PresetSettleSeconds { get; set; } = _ => 2.5;

    /// <summary>How long to wait for Moving to clear before proceeding anyway.</summary>
    public Func<double> SettleTimeoutSeconds { get; set; } = () => 8;

    /// <summary>The reference a mark names a camera by.</summary>
    public Func<Guid, string> CameraReference { get; set; } = id => id.ToString("D").ToUpperInvariant();

    /// <summary>How the display names a camera.</summary>
    public Func<Guid, string> CameraDisplayName { get; set; } = id => id.ToString("D").ToUpperInvariant();

    /// <summary>The named zone a cut references.</summary>
    public Func<Guid, Guid, string?> ZoneName { get; set; } = (_, _) => null;

    /// <summary>Drop a timeline mark.</summary>
    public Action<string, IReadOnlyDictionary<string, string>> MarkChapter { get; set; } = (_, _) => { };

    /// <summary>A transient toast.</summary>
    public Action<string, double> TransientMessage { get; set; } = (_, _) => { };
}
