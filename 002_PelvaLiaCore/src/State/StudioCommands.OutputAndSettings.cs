/*
 * Control-command handlers for streaming, NDI, the virtual camera, snapshots, studio settings, the
 * AutoSwitcher and PTZ, all working on the shared studio state `S`. Each handler checks its
 * arguments, changes `S` or calls an optional hook, and wraps a `ControlResult` in a Task. Every
 * settings write is followed by `S.SettingsChanged()`. Hooks that may be null (NDI, virtual
 * camera, checklist) answer `Unavailable` when absent. Only the broadcast start/stop and
 * virtual-camera handlers await anything; the rest finish at once through `Task.FromResult`.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Control;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.Scenes;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.AutoSwitcher;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.State;

public sealed partial class StudioCommands : IStudioCommands
{
    public Task<ControlResult> RecordingIsoFeeds(ControlCall call, bool enabled)
    {
        // The value is stored unchecked and then announced through SettingsChanged, the same
        // write-then-notify order every setting handler here follows.
        S.Settings.RecordIndividualFeeds = enabled;
        S.SettingsChanged();
        return Task.FromResult(ControlResult.Ok(("recordIndividualFeeds", enabled)));
    }


    public Task<ControlResult> DiskSpace(ControlCall call)
    {
        // Free space is read fresh through Disk() and sent beside the configured usage cap; the
        // two are not compared here, so the caller decides whether the cap is exceeded.
        return Task.FromResult(ControlResult.Ok(("available", Disk().Available), ("maxUsagePercent", S.Settings.MaxDiskUsagePercent)));
    }


    public async Task<ControlResult> BroadcastStart(ControlCall call)
    {
        if (S.Broadcast == null) return Unavailable("Streaming");
        call.Note("Starting the broadcast");
        // The state is read only after the start completes, so the reply shows whether
        // broadcasting actually began.
        await S.StartBroadcastAsync();
        return ControlResult.Ok(("isBroadcasting", S.Broadcast.IsBroadcasting));
    }


    public async Task<ControlResult> BroadcastStop(ControlCall call)
    {
        call.Note("Stopping the broadcast");
        // Unlike start, there is no null check on the broadcast, so the stop request is always
        // passed on.
        await S.StopBroadcastAsync();
        // With no broadcast object, the reply falls back to false.
        return ControlResult.Ok(("isBroadcasting", S.Broadcast?.IsBroadcasting ?? false));
    }


    public Task<ControlResult> BroadcastPause(ControlCall call)
    {
        if (S.Broadcast == null) return Task.FromResult(Unavailable("Streaming"));
        // IsBroadcasting is read after Pause, so the reply shows whatever state the pause left.
        S.Broadcast.Pause();
        call.Note("Paused the broadcast");
        return Task.FromResult(ControlResult.Ok(("isBroadcasting", S.Broadcast.IsBroadcasting)));
    }


    public Task<ControlResult> BroadcastResume(ControlCall call)
    {
        if (S.Broadcast == null) return Task.FromResult(Unavailable("Streaming"));
        S.Broadcast.Resume();
        call.Note("Resumed the broadcast");
        return Task.FromResult(ControlResult.Ok(("isBroadcasting", S.Broadcast.IsBroadcasting)));
    }


    public async Task<ControlResult> BroadcastStopWithFade(ControlCall call)
    {
        call.Note("Stopping the broadcast with a fade to black");
        await S.StopBroadcastWithFadeAsync();
        return ControlResult.Ok(("isBroadcasting", S.Broadcast?.IsBroadcasting ?? false));
    }


    public Task<ControlResult> StreamSettings(ControlCall call)
    {
        var size = S.Settings.StreamSize;
        // Resolution and bitrate both come from the stream size alone; the frame rate does not
        // change the reported bitrate.
        var (width, height) = size.Resolution();
        return Task.FromResult(ControlResult.Ok(
            ("size", size.Raw()),
            ("resolution", new JsonObject { ["width"] = width, ["height"] = height }),
            ("frameRate", S.Settings.StreamFrameRate.Raw()),
            ("bitrateKbps", size.VideoBitrateKbps())));
    }


    public Task<ControlResult> StreamSize(ControlCall call, string size)
    {
        // Parsing uses the enum's raw strings; on failure the setting is left as it was and
        // nothing is announced.
        if (!SwiftEnumRaw.TryParse<PelvaLia.Core.Settings.StreamSize>(size, out var value))
            return Task.FromResult(BadParams("size must be Low, Med or High."));
        S.Settings.StreamSize = value;
        S.SettingsChanged();
        return Task.FromResult(ControlResult.Ok(("size", value.Raw())));
    }


    public Task<ControlResult> StreamFrameRate(ControlCall call, string frameRate)
    {
        if (!SwiftEnumRaw.TryParse<PelvaLia.Core.Settings.StreamFrameRate>(frameRate, out var value))
            return Task.FromResult(BadParams("frameRate must be \"25 fps\" or \"30 fps\"."));
        S.Settings.StreamFrameRate = value;
        S.SettingsChanged();
        return Task.FromResult(ControlResult.Ok(("frameRate", value.Raw())));
    }


    public Task<ControlResult> NdiOutput(ControlCall call, string action)
    {
        if (SetNdiOutput == null) return Task.FromResult(Unavailable("NDI output"));
        // The action string is passed on as is; the reply then reads IsNdiOutputEnabled, so it
        // reflects whatever the hook did with the action.
        SetNdiOutput(action);
        call.Note($"NDI output: {(S.IsNdiOutputEnabled ? "on" : "off")}");
        return Task.FromResult(ControlResult.Ok(("ndiOutputEnabled", S.IsNdiOutputEnabled)));
    }


    public Task<ControlResult> NdiOutputResolution(ControlCall call, string resolution)
    {
        // Same raw-string parse as the stream settings; an unknown value leaves the NDI resolution
        // unchanged.
        if (!SwiftEnumRaw.TryParse<PelvaLia.Core.Settings.NDIOutputResolution>(resolution, out var value))
            return Task.FromResult(BadParams("resolution must be 720p or 1080p."));
        S.Settings.NdiOutputResolution = value;
        S.SettingsChanged();
        return Task.FromResult(ControlResult.Ok(("ndiOutputResolution", value.Raw())));
    }


    public async Task<ControlResult> VirtualCamera(ControlCall call, bool start)
    {
        if (SetVirtualCamera == null) return Unavailable("The virtual camera");
        var started = await SetVirtualCamera(start);
        // The reply is what the platform did: a start that failed answers false.
        call.Note($"{(start ? "Started" : "Stopped")} virtual camera");
        return ControlResult.Ok(("started", started));
    }


    public Task<ControlResult> VirtualCameraState(ControlCall call)
    {
        return Task.FromResult(ControlResult.Ok(("enabled", S.IsVirtualCameraEnabled)));
    }


    public Task<ControlResult> PreviewFps(ControlCall call, string mode, string target)
    {
        // The mode is lowercased, so "HIGH" is accepted. It is parsed before being checked, but
        // the parsed value is used only once the check below passes.
        var parsed = PelvaLia.Core.Cameras.PreviewPowerModes.Parse(mode.ToLowerInvariant());
        if (mode.ToLowerInvariant() is not ("high" or "med" or "low" or "off"))
            return Task.FromResult(BadParams("mode must be high, med, low or off."));
        // Only the exact, case-sensitive string "cameras" sets the camera mode; any other target,
        // including "Cameras" or null, sets the preview mode.
        if (target == "cameras") S.Settings.CameraPowerMode = parsed;
        else S.Settings.PreviewPowerMode = parsed;
        S.SettingsChanged();
        return Task.FromResult(ControlResult.Ok(
            ("target", target),
            ("mode", parsed.Raw()),
            ("fps", parsed.FrameRate())));
    }


    public Task<ControlResult> Snapshot(ControlCall call, bool cameraTarget, ControlCamera? camera)
    {
        if (cameraTarget)
        {
            if (camera == null)
                return Task.FromResult(ControlResult.Fail("unknown_camera", "No matching camera is available for a snapshot."));
            // If the capture hook is null, Invoke yields null, which is not true, so a missing
            // hook is reported as capture_failed rather than Unavailable.
            var ok = CaptureCameraSnapshot?.Invoke(camera.Id) == true;
            return Task.FromResult(ok
                ? ControlResult.Ok(("captured", Label(camera.Id)))
                : ControlResult.Fail("capture_failed", "The camera snapshot failed."));
        }
        // The program capture hook is called with null because no camera is meant; a missing hook
        // again ends in capture_failed.
        var programOk = CaptureProgramSnapshot?.Invoke(null!) == true;
        return Task.FromResult(programOk
            ? ControlResult.Ok(("captured", "program output"))
            : ControlResult.Fail("capture_failed", "The program snapshot failed."));
    }


    public Task<ControlResult> SettingsGet(ControlCall call)
    {
        var settings = S.Settings;
        // A read-only snapshot of the current values, with enums sent as their raw strings;
        // nothing is changed or saved.
        return Task.FromResult(ControlResult.Ok(
            ("previewPowerMode", settings.PreviewPowerMode.Raw()),
            ("cameraPowerMode", settings.CameraPowerMode.Raw()),
            ("minimumFPS", settings.MinimumFPS),
            ("crossfadeDuration", settings.CrossfadeDuration),
            ("streamSize", settings.StreamSize.Raw()),
            ("streamFrameRate", settings.StreamFrameRate.Raw()),
            ("ndiOutputResolution", settings.NdiOutputResolution.Raw()),
            ("programRecordingResolution", settings.ProgramRecordingResolution.Raw()),
            ("recordIndividualFeeds", settings.RecordIndividualFeeds),
            ("portraitBroadcastMode", settings.PortraitBroadcastMode),
            ("performanceMode", settings.PerformanceMode),
            ("scriptureAutoDetect", settings.ScriptureAutoDetectEnabled)));
    }


    public Task<ControlResult> SettingsSave(ControlCall call)
    {
        // Writes the settings through the store. The reply claims success without checking any
        // result from Save.
        S.SettingsStore.Save();
        return Task.FromResult(ControlResult.Ok(("saved", true)));
    }


    public Task<ControlResult> ProfileSave(ControlCall call)
    {
        S.SaveProfile();
        return Task.FromResult(ControlResult.Ok(("saved", true)));
    }


    public Task<ControlResult> PerformanceMode(ControlCall call, bool enabled)
    {
        S.Settings.PerformanceMode = enabled;
        S.SettingsChanged();
        call.Note(enabled ? "Performance mode on" : "Performance mode off");
        return Task.FromResult(ControlResult.Ok(("performanceMode", enabled)));
    }


    public Task<ControlResult> MinimumFps(ControlCall call, double fps)
    {
        // Clamped to 1–60 before storing; for example, 0 becomes 1 and 120 becomes 60. The reply
        // reads the stored value back, so the caller sees the clamped number.
        S.Settings.MinimumFPS = Math.Clamp(fps, 1, 60);
        S.SettingsChanged();
        return Task.FromResult(ControlResult.Ok(("minimumFPS", S.Settings.MinimumFPS)));
    }


    public Task<ControlResult> ChecklistEvaluate(ControlCall call)
    {
        if (EvaluateChecklist == null) return Task.FromResult(Unavailable("The Get Ready checklist"));
        EvaluateChecklist();
        return Task.FromResult(ControlResult.Ok(("evaluated", true)));
    }


    public Task<ControlResult> ChecklistOpen(ControlCall call)
    {
        if (OpenChecklist == null) return Task.FromResult(Unavailable("The Get Ready checklist"));
        OpenChecklist();
        return Task.FromResult(ControlResult.Ok(("opened", true)));
    }


    public Task<ControlResult> TransientMessage(ControlCall call, string text, double seconds)
    {
        // Only an empty string is rejected; whitespace-only text is still shown.
        if (text.Length == 0) return Task.FromResult(BadParams("text is required."));
        // The duration is clamped to 0.5–10 seconds; for example, 30 becomes 10.
        S.ShowTransientMessage(text, Math.Clamp(seconds, 0.5, 10));
        return Task.FromResult(ControlResult.Ok(("shown", text)));
    }


    public Task<ControlResult> CachesPurge(ControlCall call)
    {
        // A missing purge hook is skipped silently, and the reply still says purged.
        PurgeCaches?.Invoke();
        return Task.FromResult(ControlResult.Ok(("purged", true)));
    }


    public Task<ControlResult> Autosave(ControlCall call)
    {
        S.TriggerAutosave();
        return Task.FromResult(ControlResult.Ok(("saved", true)));
    }


    public Task<ControlResult> Awareness(ControlCall call, string kind, bool enabled)
    {
        // The AutoSwitcher check comes first, so a scene without AutoSwitcher settings reports
        // no_autoswitcher even when the kind is also invalid.
        if (S.ProgramAutoSwitcherOverlay()?.AutoSwitcherSettings == null)
            return Task.FromResult(ControlResult.Fail("no_autoswitcher", "This scene has no AutoSwitcher settings."));
        if (AutoSwitcherControl.ParseAwarenessKind(kind) is not { } awareness)
            return Task.FromResult(ControlResult.Fail("bad_action", "Unknown awareness type."));
        S.SetAwareness(awareness, enabled);
        return Task.FromResult(ControlResult.Ok(("updated", true)));
    }


    public Task<ControlResult> GroupMix(ControlCall call, string? group, int? percentage)
    {
        if (S.ProgramAutoSwitcherOverlay()?.AutoSwitcherSettings == null)
            return Task.FromResult(ControlResult.Fail("no_autoswitcher", "This scene has no AutoSwitcher settings."));
        // The percentage is required but not range-checked here; any limits are left to
        // SetGroupMix.
        if (percentage is not { } value) return Task.FromResult(BadParams("A percentage is required."));
        // A null group becomes an empty string before letter parsing, so it ends in the same group
        // error as an unknown letter.
        var letter = (group ?? "").FromLetter();
        // An unassigned letter and a refusal from SetGroupMix produce the same message, so the
        // caller cannot tell them apart.
        if (!letter.IsAssigned() || !S.SetGroupMix(letter, value))
            return Task.FromResult(BadParams("Camera group must be A, B, C, or D."));
        return Task.FromResult(ControlResult.Ok(("updated", true)));
    }

    private static string Names(IEnumerable<string> labels) => string.Join(", ", labels);

    private string NamesOf(IReadOnlyList<ControlCamera> targets) => Names(targets.Select(t => Label(t.Id)));

    /// <summary>
    /// Returns null when PTZ is present, so each PTZ handler can pattern-match `is { }` and return
    /// early with the Unavailable result.
    /// </summary>
    private ControlResult? NoPtz() => S.Ptz == null ? Unavailable("PTZ control") : null;


    public Task<ControlResult> PtzMove(ControlCall call, IReadOnlyList<ControlCamera> targets, double pan, double tilt, double seconds)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        // Each camera's move is started without being awaited, so the reply returns before any
        // move finishes. Pan and tilt are narrowed to float, and zoom is 0. An empty target list
        // moves nothing but still replies with an empty name list.
        foreach (var camera in targets) S.Ptz!.ApiMoveAsync(camera.Id, (float)pan, (float)tilt, 0, seconds);
        call.Note($"PTZ {NamesOf(targets)}: pan {pan:0.00} tilt {tilt:0.00} for {seconds:0.0}s");
        return Task.FromResult(ControlResult.Ok(("moved", NamesOf(targets)), ("seconds", seconds)));
    }


    public Task<ControlResult> PtzZoom(ControlCall call, IReadOnlyList<ControlCamera> targets, double speed, double seconds)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        // The same move call is used for zoom, with pan and tilt at 0 and the speed in the zoom
        // slot.
        foreach (var camera in targets) S.Ptz!.ApiMoveAsync(camera.Id, 0, 0, (float)speed, seconds);
        call.Note($"PTZ {NamesOf(targets)}: zoom {speed:0.00} for {seconds:0.0}s");
        return Task.FromResult(ControlResult.Ok(("zoomed", NamesOf(targets)), ("seconds", seconds)));
    }


    public Task<ControlResult> PtzSlowPan(ControlCall call, IReadOnlyList<ControlCamera> targets, string direction, double seconds)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        // The direction is mapped to a slow-move kind once, and that kind is used for every
        // target; the moves are not awaited.
        var kind = PtzController.SlowPanKindFor(direction);
        foreach (var camera in targets) S.Ptz!.SlowMoveAsync(camera.Id, kind, seconds);
        // `(int)` truncates only the note (for example, 2.9 shows as 2s); the reply keeps the full
        // seconds value.
        call.Note($"PTZ {NamesOf(targets)}: slow pan {direction} for {(int)seconds}s");
        return Task.FromResult(ControlResult.Ok(("slowPan", direction), ("cameras", NamesOf(targets)), ("seconds", seconds)));
    }


    public Task<ControlResult> PtzSlowZoom(ControlCall call, IReadOnlyList<ControlCamera> targets, string direction, double seconds)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        // Any direction other than exactly "out" zooms in, including unknown or misspelled values.
        var kind = direction == "out" ? SlowMoveKind.ZoomOut : SlowMoveKind.ZoomIn;
        foreach (var camera in targets) S.Ptz!.SlowMoveAsync(camera.Id, kind, seconds);
        call.Note($"PTZ {NamesOf(targets)}: slow zoom {direction} for {(int)seconds}s");
        return Task.FromResult(ControlResult.Ok(("slowZoom", direction), ("cameras", NamesOf(targets)), ("seconds", seconds)));
    }


    public Task<ControlResult> PtzPreset(ControlCall call, IReadOnlyList<ControlCamera> targets, int slot)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        // The slot number is converted through CameraMovement.PresetIndex before the recall; the
        // reply and the note report the caller's original slot number.
        foreach (var camera in targets) S.Ptz!.RecallPreset(camera.Id, CameraMovement.PresetIndex(slot), 0.5f);
        call.Note($"PTZ {NamesOf(targets)}: recalled preset {slot}");
        return Task.FromResult(ControlResult.Ok(("preset", slot), ("cameras", NamesOf(targets))));
    }
}
