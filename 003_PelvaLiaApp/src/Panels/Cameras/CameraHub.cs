using System;
using System.Collections.Generic;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>Composition root for the Cameras floating-panel layer.</summary>
public static class CameraHub
{
    /// <summary>
    /// Starts null and stays so until something assigns it, so readers must check before use.
    /// </summary>
    public static ICameraCommands? Commands { get; set; }

    /// <summary>
    /// The live camera session's state; NullCameraLiveState while the live
    /// session is off.
    /// </summary>
    public static ICameraLiveState Live { get; set; } = NullCameraLiveState.Instance;

    /// <summary>Creates the per-camera preview surfaces.</summary>
    public static IPreviewSurfaceFactory? Previews { get; set; }

    /// <summary>The last session-lost snapshot, if any.</summary>
    public static Func<StaleCameraSnapshot?>? StaleSnapshot { get; set; }

    /// <summary>Devices newly added to the live session, with their names.</summary>
    public static Func<IEnumerable<(Guid Device, string Name)>>? PendingNewSources
    {
        get;
        set;
    }

    /// <summary>
    /// Yields an empty sequence both while PendingNewSources is unset and when it returns null, so
    /// callers can enumerate without a null check. The delegate is invoked afresh on every call.
    /// </summary>
    internal static IEnumerable<(Guid Device, string Name)> PendingNewCameras() =>
        PendingNewSources?.Invoke() ?? [];

    /// <summary>
    /// Given a camera's device id, captures one still; null while unwired.
    /// </summary>
    public static Func<Guid, System.Threading.Tasks.Task>? CaptureStill { get; set; }

    /// <summary>Whether the camera is a Board Reader camera.</summary>
    public static Func<Guid, bool>? IsBoardReaderCamera { get; set; }

    /// <summary>Opens one camera's Scoreboard Boxes panel.</summary>
    public static Action<Guid>? OpenScoreboardBoxes { get; set; }
}
