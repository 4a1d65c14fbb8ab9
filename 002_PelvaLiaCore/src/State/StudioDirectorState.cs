/*
 * Builds a DirectorState snapshot from a Studio: which camera is live, which one the program auto
 * switcher takes next, the countdown and reason text for that switch, and one DirectorCamera per
 * studio camera.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Companion.Director;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.State;

/// <summary>
/// The studio's <see cref="DirectorState"/>: what is on program, what the program AutoSwitcher has
/// committed to next, and every camera, for <see cref="StageDirectionBroadcaster"/>.
/// </summary>
public static class StudioDirectorState
{
    public static DirectorState Build(Studio s)
    {
        var engine = s.ProgramAutoSwitcher;
        var live = s.ProgramSourceId;
        var next = engine?.NextSourceId;
        var devices = s.Companion?.Manager.RegisteredCameras ?? [];
        // The label is the group letter followed by the number when the camera has a group, so
        // letter "B" and number 2 give "B2"; otherwise it is the display name. The device id comes
        // from the first registered companion camera whose stable source id matches, or is null.
        var cameras = s.Cameras.Select(c => new DirectorCamera(c.Id,
            c.Group.IsAssigned() ? c.Group.Letter() + c.Number : c.DisplayName, c.DisplayName,
            c.Group.IsAssigned() ? c.Group.Letter() : "", c.Number, c.Id == live, c.Id == next,
            devices.FirstOrDefault(d => d.StableSourceId == c.Id)?.DeviceId)).ToList();
        var liveCamera = cameras.FirstOrDefault(c => c.IsLive);
        var nextCamera = cameras.FirstOrDefault(c => c.IsNext);
        // The countdown is 0 when there is no next camera, no engine, or the engine is holding for
        // a speech gap, and a countdown of 0 counts as imminent below.
        int countdown = nextCamera is null || engine is null || engine.HoldingForSpeechGap ? 0 : engine.CountdownSeconds;
        // The engine! in Reason cannot be null, because a next camera needs a next id and that id
        // only comes from a non-null engine. When the live id matches no camera, the live name
        // falls back to the settings display name for that id.
        return new DirectorState
        {
            LiveCameraId = live,
            LiveCameraLabel = liveCamera?.Label ?? "",
            LiveCameraName = liveCamera?.Name ?? (live is { } id ? s.Settings.CameraDisplayName(id) : ""),
            NextCameraId = nextCamera?.Id,
            NextCameraLabel = nextCamera?.Label ?? "",
            NextCameraName = nextCamera?.Name ?? "",
            CountdownSeconds = countdown,
            IsImminent = nextCamera is not null && countdown <= 1,
            // "Next: Host, 6s", or "Next: Co-host (HELD)" while the switcher is paused.
            Reason = nextCamera is null ? ""
                : engine!.IsPaused ? $"Next: {nextCamera.Name} (HELD)" : $"Next: {nextCamera.Name}, {countdown}s",
            AutoSwitcherActive = engine is not null,
            AutoSwitcherPaused = engine?.IsPaused ?? false,
            OverrideActive = s.CommandOverrideSourceId is not null,
            Cameras = cameras,
            FallbackActive = engine?.FallbackTriggered ?? false,
            WaitsForSpeechPause = engine?.CountdownSpeechPauseSuffix is not null,
            HoldingForSpeechPause = engine?.HoldingForSpeechGap ?? false,
        };
    }
}
