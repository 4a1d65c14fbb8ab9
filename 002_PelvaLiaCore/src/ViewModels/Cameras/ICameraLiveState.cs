namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>
/// What the Cameras screen reads about the camera pool and the program bus, queried live on each
/// read. <see cref="Changed"/> tells the screen to rebuild its rows.
/// </summary>
public interface ICameraLiveState
{
    /// <summary>One row per camera in the pool.</summary>
    IReadOnlyList<CameraSourceInfo> Sources { get; }

    /// <summary>Who is on Program, any override, and the on-deck countdown.</summary>
    CameraProgramState Program { get; }

    /// <summary>The camera's keyboard shortcut label, or null when it has none.</summary>
    string? ShortcutLabel(Guid id);

    /// <summary>Raised when any live fact changes.</summary>
    event Action? Changed;
}
