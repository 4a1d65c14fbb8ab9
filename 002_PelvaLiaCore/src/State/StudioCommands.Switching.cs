/*
 * Carries out the switching and status commands the deck sends, and builds the JSON snapshot the
 * watch view reads. Each command reads or changes shared studio state through S, leaves a readable
 * note on the ControlCall, and returns an already completed Task that holds a ControlResult made
 * of key/value pairs. Problems come back as a failure code with a message. Cuts go to the program
 * AutoSwitcher first, and when it does not take them they fall back to ManualAutoSceneSourceId.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Control;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.State;

/// <summary>
/// Implements every command the Stream Deck plugin can send. Swing only forwards; all
/// production logic lives here in core state.
/// </summary>
public sealed partial class StudioCommands : IStudioCommands
{
    /// <summary>
    /// Builds the whole snapshot synchronously from current state and hands it back in a completed
    /// Task.
    /// </summary>
    public Task<JsonObject> WatchSnapshotAsync()
    {
        // Touch Master so the watch sees Companion's connection states currently surfaced on the UI.
        _ = S.Companion?.Master;

        // Lists overlays placed on the active scene, in placement order. With no active scene the
        // list is empty.
        var overlays = new JsonArray();
        foreach (var placement in S.ActiveScene?.Overlays ?? new System.Collections.Generic.List<SceneOverlay>())
        {
            // A placement whose overlay id no longer resolves is skipped, not sent as an empty
            // entry.
            var overlay = S.OverlayById(placement.OverlayId);
            if (overlay != null)
                overlays.Add(new JsonObject { ["id"] = Raw(overlay.Id), ["name"] = overlay.Name });
        }

        var cameras = new JsonArray();
        // Only the first eight cameras, in OrderedCameras order, are sent. CutToPosition uses the
        // same order, so the deck's position buttons line up with this list.
        foreach (var camera in OrderedCameras().Take(8))
            cameras.Add(new JsonObject { ["id"] = Raw(camera.Id), ["label"] = camera.Label });

        var scenes = new JsonArray();
        // Scenes are likewise capped at the first eight, in S.Scenes order.
        foreach (var scene in S.Scenes.Take(8))
            scenes.Add(new JsonObject { ["id"] = Raw(scene.Id), ["name"] = scene.Name });

        // With no program AutoSwitcher, the auto flags read false, the countdown reads 0 and the
        // on-deck fields are null.
        var auto = S.ProgramAutoSwitcher;
        var active = S.ProgramSourceId;
        var onDeck = auto?.NextSourceId;
        // Id and name fields are JSON null when there is no value. activeOverlayIds is sorted so
        // the same visible set always serialises the same way.
        var state = new JsonObject
        {
            ["link"] = "active",
            ["isRecording"] = S.Recording?.IsRecording ?? false,
            ["isBroadcasting"] = S.Broadcast?.IsBroadcasting ?? false,
            ["autoActive"] = auto?.IsRunning ?? false,
            ["autoPaused"] = auto?.IsPaused ?? false,
            ["countdown"] = auto?.CountdownSeconds ?? 0,
            ["isPinned"] = S.CommandOverrideSourceId.HasValue,
            ["activeOverlayIds"] = new JsonArray(
                S.OverlaysOnScene().Where(o => S.IsOverlayVisible(o.Overlay)).Select(o => Raw(o.Overlay.Id))
                    .Order().Select(x => JsonValue.Create(x)!).ToArray()),
            ["cameras"] = cameras,
            ["scenes"] = scenes,
            ["overlays"] = overlays,
            ["activeCameraId"] = active.HasValue ? Raw(active.Value) : null,
            ["activeCameraName"] = active.HasValue ? Label(active.Value) : null,
            ["onDeckId"] = onDeck.HasValue ? Raw(onDeck.Value) : null,
            ["onDeckName"] = onDeck.HasValue ? Label(onDeck.Value) : null,
            ["activeSceneId"] = S.ActiveSceneId.HasValue ? Raw(S.ActiveSceneId.Value) : null,
        };

        // The scorebug fields are gathered once from Companion's variable cache. The deck
        // reads names, scores, the clock and the show/hide state, but never a layer number
        // or a button order — those stay configuration and live in the core.
        var score = S.ScoreStateFields?.Invoke();
        // The score block is added only when scoreAvailable is exactly "true"; otherwise the key
        // is absent.
        if (score is not null && score.GetValueOrDefault("scoreAvailable") == "true")
        {
            // A score that fails to parse becomes 0, so "" or "12a" gives 0. Each flag is true
            // only for the exact string "true".
            state["score"] = new JsonObject
            {
                ["homeName"] = score.GetValueOrDefault("scoreHomeName", ""),
                ["awayName"] = score.GetValueOrDefault("scoreAwayName", ""),
                ["homeScore"] = int.TryParse(score.GetValueOrDefault("scoreHomeScore"), out var h) ? h : 0,
                ["awayScore"] = int.TryParse(score.GetValueOrDefault("scoreAwayScore"), out var a) ? a : 0,
                ["clock"] = score.GetValueOrDefault("scoreClock", ""),
                ["clockRunning"] = score.GetValueOrDefault("scoreClockRunning") == "true",
                ["scorebugVisible"] = score.GetValueOrDefault("scorebugVisible") == "true",
                ["homeSide"] = score.GetValueOrDefault("scoreHomeSide", ""),
                ["awaySide"] = score.GetValueOrDefault("scoreAwaySide", ""),
                ["hasShotClock"] = score.GetValueOrDefault("scoreHasShotClock") == "true",
            };
        }
        // The JsonObject is returned directly, with no copy kept.
        return Task.FromResult(state);
    }

    /// <summary>A camera switch cancels a pin on another camera first, then cuts.</summary>
    public Task<ControlResult> SwitchCamera(ControlCall call, ControlCamera camera)
    {
        // A pin on the same camera is kept. A pin on any other camera is dropped so it cannot hold
        // program away from the new cut.
        if (S.CommandOverrideSourceId is { } pinned && pinned != camera.Id) S.CommandOverrideSourceId = null;
        // CutTo returns null when there is no switcher and false when it refuses. Either way the
        // camera is stored as the manual source.
        if (S.ProgramAutoSwitcher?.CutTo(camera.Id) != true) S.ManualAutoSceneSourceId = camera.Id;
        // A cut takes down a default screen the operator raised, with or without a switcher.
        S.Fallback.SetLive();
        // The note uses the camera's label, not its raw id.
        call.Note($"Cut to {Label(camera.Id)}");
        return Task.FromResult(ControlResult.Ok(("switchedTo", Label(camera.Id))));
    }

    /// <summary>
    /// The action works only when the program scene has an AutoSwitcher overlay and that overlay
    /// has a running engine instance.
    /// </summary>
    public Task<ControlResult> AutoSwitcher(ControlCall call, string action)
    {
        var overlay = S.ProgramAutoSwitcherOverlay();
        if (overlay is null) return Task.FromResult(ControlResult.Fail("no_autoswitcher", "This scene has no AutoSwitcher overlay."));
        var engine = S.AutoSwitcher.Instance(overlay.Id);
        if (engine is null) return Task.FromResult(ControlResult.Fail("no_autoswitcher", "The AutoSwitcher engine is not running."));

        switch (action)
        {
            // Pause and resume act on every engine, but next skips only on the program overlay's
            // engine.
            case "pause": S.AutoSwitcher.PauseAll(); call.Note("Paused the AutoSwitcher"); break;
            case "resume": S.AutoSwitcher.ResumeAll(); call.Note("Resumed the AutoSwitcher"); break;
            case "next": S.AutoSwitcher.SkipToNext(overlay.Id); call.Note("Skipped to the next camera"); break;
            default: return Task.FromResult(ControlResult.Fail("bad_action", "action must be pause, resume or next."));
        }
        // The paused value is read from the engine after the action, so it reflects the pause or
        // resume that was just applied.
        return Task.FromResult(ControlResult.Ok(("action", action), ("paused", engine.IsPaused)));
    }

    /// <summary>
    /// The new state is the inverse of the current one. The result reads it back after setting it,
    /// not from the computed value.
    /// </summary>
    public Task<ControlResult> CameraMuteToggle(ControlCall call, ControlCamera camera)
    {
        S.SetSourceMuted(camera.Id, !S.IsSourceMuted(camera.Id));
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("muted", S.IsSourceMuted(camera.Id))));
    }

    public Task<ControlResult> CameraMute(ControlCall call, ControlCamera camera, bool mute)
    {
        S.SetSourceMuted(camera.Id, mute);
        call.Note((mute ? "Muted" : "Unmuted") + " " + Label(camera.Id));
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("muted", mute)));
    }

    public Task<ControlResult> CameraOverride(ControlCall call, string action, ControlCamera? camera)
    {
        // Cancel needs no camera and leaves the fallback screen as it is. Every other action
        // requires a resolved camera.
        if (action == "cancel") { S.CommandOverrideSourceId = null; call.Note("Canceled camera override"); return Task.FromResult(ControlResult.Ok(("active", false))); }
        if (camera is null) return Task.FromResult(ControlResult.Fail("unknown_camera", "No camera matches that."));
        // A pin or toggle takes down a default screen the operator raised, as switch_camera does.
        S.Fallback.SetLive();
        if (action == "toggle")
        {
            // Toggle example: pinned to camera 3, toggling camera 3 clears the pin, while toggling
            // camera 5 moves it to 5.
            S.CommandOverrideSourceId = S.CommandOverrideSourceId == camera.Id ? null : camera.Id;
            var on = S.CommandOverrideSourceId == camera.Id;
            call.Note(on ? "Overrode program to " + Label(camera.Id) : "Canceled camera override");
            return Task.FromResult(ControlResult.Ok(("active", on), ("camera", Label(camera.Id))));
        }
        // Any action other than cancel or toggle pins the camera outright.
        S.CommandOverrideSourceId = camera.Id;
        call.Note("Overrode program to " + Label(camera.Id));
        return Task.FromResult(ControlResult.Ok(("active", true), ("camera", Label(camera.Id))));
    }

    public Task<ControlResult> VolumeStep(ControlCall call, string action)
    {
        switch (action)
        {
            // Each step is 0.1, clamped to 0 through 4, so 3.95 plus a step gives 4. Mute and
            // unmute set the broadcast mute and leave MasterVolume unchanged.
            case "up": S.SetMasterVolume(Math.Min(4f, S.MasterVolume + 0.1f)); break;
            case "down": S.SetMasterVolume(Math.Max(0f, S.MasterVolume - 0.1f)); break;
            case "mute": S.SetBroadcastMuted(true); break;
            case "unmute": S.SetBroadcastMuted(false); break;
            default: return Task.FromResult(ControlResult.Fail("bad_action", "Unknown volume action."));
        }
        call.Note("Volume " + action);
        // The reported volume is MasterVolume after the step.
        return Task.FromResult(ControlResult.Ok(("action", action), ("volume", S.MasterVolume)));
    }

    public Task<ControlResult> SwitchScene(ControlCall call, string scene)
    {
        // Matching ignores case.
        var wanted = scene.ToLowerInvariant();
        // The second test removes every "scene" in the lowered input and trims the rest, so "Scene
        // Wide" matches a scene named "Wide". The first match in S.Scenes order wins.
        var sc = S.Scenes.FirstOrDefault(x => x.Name.ToLowerInvariant() == wanted || x.Name.ToLowerInvariant() == wanted.Replace("scene", "").Trim());
        if (sc is null) return Task.FromResult(ControlResult.Fail("unknown_scene", "No scene matches " + wanted + "."));
        S.ActivateScene(sc.Id);
        call.Note("Switched to " + sc.Name);
        return Task.FromResult(ControlResult.Ok(("scene", sc.Name)));
    }

    public Task<ControlResult> CameraDiscovery(ControlCall call)
    {
        // Discovery and refresh both run RefreshSources. Only discovery leaves a note.
        S.RefreshSources();
        call.Note("Started automatic camera discovery");
        return Task.FromResult(ControlResult.Ok(("discovering", true)));
    }

    public Task<ControlResult> CameraRefresh(ControlCall call)
    {
        S.RefreshSources();
        return Task.FromResult(ControlResult.Ok(("refreshed", true)));
    }

    public Task<ControlResult> CutToGroup(ControlCall call, string group)
    {
        var raw = group.ToUpperInvariant();
        // Casting to nullable makes FirstOrDefault return null when nothing matches, instead of
        // the enum's default value. The letter is compared in upper case, so "b" matches B.
        var cameraGroup = CameraGroupExtensions.Assigned.Cast<CameraGroup?>().FirstOrDefault(x => x!.Value.Letter().ToUpperInvariant() == raw);
        if (cameraGroup is null) return Task.FromResult(ControlResult.Fail("bad_group", "group must be A, B, C or D."));
        // Fails when the switcher finds no other camera in the group that can go on air.
        if (!S.AutoSwitcherCutToGroup(cameraGroup.Value))
            return Task.FromResult(ControlResult.Fail("no_camera", $"No other camera in group {cameraGroup.Value.Letter()} can go on air."));
        call.Note("Cut to camera group " + cameraGroup.Value.Letter());
        return Task.FromResult(ControlResult.Ok(("group", cameraGroup.Value.Letter())));
    }

    public Task<ControlResult> CutToPosition(ControlCall call, int position)
    {
        var cams = OrderedCameras();
        // Positions are 1-based, so position 1 is index 0. Zero, negative numbers and values past
        // the count all fail.
        if (position < 1 || position > cams.Count) return Task.FromResult(ControlResult.Fail("no_camera", $"No camera at position {position}."));
        var id = cams[position - 1].Id;
        if (S.ProgramAutoSwitcher?.CutTo(id) != true) S.ManualAutoSceneSourceId = id;
        call.Note($"Cut to camera position {position}");
        return Task.FromResult(ControlResult.Ok(("position", position)));
    }

    public Task<ControlResult> NextCamera(ControlCall call)
    {
        // The current source is captured before advancing so a switcher that stays put can be
        // detected.
        var before = S.ProgramAutoSwitcher?.CurrentSourceId;
        if (!S.AutoSwitcherNext())
            return Task.FromResult(ControlResult.Fail("no_autoswitcher", "This scene has no AutoSwitcher overlay."));
        // The switcher stays on its camera when it has no other to go to; a cut held for motion still goes.
        if (S.ProgramAutoSwitcher is { HoldingForMotionReady: false } engine && engine.CurrentSourceId == before)
            return Task.FromResult(ControlResult.Fail("no_camera", "No other camera can go on air."));
        call.Note("Advanced to the next camera");
        return Task.FromResult(ControlResult.Ok(("advanced", true)));
    }

    public Task<ControlResult> AnotherOnDeck(ControlCall call)
    {
        // Reports success whether or not another camera was actually put on deck.
        S.AutoSwitcherAnotherOnDeck();
        return Task.FromResult(ControlResult.Ok(("requested", true)));
    }

    public Task<ControlResult> CameraOverrideClear(ControlCall call)
    {
        // Clears the command pin unconditionally, even when none was set.
        S.CommandOverrideSourceId = null;
        call.Note("Cleared the camera override");
        return Task.FromResult(ControlResult.Ok(("cleared", true)));
    }

    public Task<ControlResult> StillOverrideClear(ControlCall call)
    {
        // Clears only the still override and leaves the command pin alone.
        S.StillOverrideSourceId = null;
        call.Note("Cleared the still override");
        return Task.FromResult(ControlResult.Ok(("cleared", true)));
    }

    public Task<ControlResult> DefaultScreen(ControlCall call, bool visible, bool crossfade)
    {
        // Crossfade is inverted into the immediate argument, so crossfade=false switches at once.
        // Held keeps the screen up until it is lowered.
        if (visible) S.Fallback.ShowFallbackScreen(S.HasProducedFrame, S.Clock.Monotonic.TotalSeconds, !crossfade, held: true);
        else S.Fallback.SetLive();
        call.Note(visible ? "Raised the Default Screen" : "Lowered the Default Screen");
        return Task.FromResult(ControlResult.Ok(("defaultScreenVisible", visible)));
    }

    public Task<ControlResult> FallbackNow(ControlCall call, bool immediate)
    {
        // Same call as raising the Default Screen, with immediate passed straight through.
        S.Fallback.ShowFallbackScreen(S.HasProducedFrame, S.Clock.Monotonic.TotalSeconds, immediate, held: true);
        call.Note("Went to the fallback screen");
        return Task.FromResult(ControlResult.Ok(("fallback", true)));
    }

    public Task<ControlResult> SetMainCamera(ControlCall call, ControlCamera camera)
    {
        var scene = S.ActiveScene;
        // With no active scene nothing is stored or autosaved, but the result still reports the
        // camera.
        if (scene != null) { scene.CameraControllerSettings.MainCameraSourceId = camera.Id; S.TriggerAutosave(); }
        call.Note("Set " + Label(camera.Id) + " as the scene's main camera");
        return Task.FromResult(ControlResult.Ok(("mainCamera", Label(camera.Id))));
    }

    public Task<ControlResult> CameraHealth(ControlCall call, ControlCamera camera)
    {
        var id = camera.Id;
        var source = S.Source(id);
        // A frame counts if the source itself holds one, or failing that if Companion
        // reports a frame size for the camera.
        var hasFrame = source?.LatestFrame != null || S.CompanionFrameSize?.Invoke(id) != null;

        // Why the decision engine will not pick this one right now. `.kind` is the stable part.
        var autoswitcherReason = "";
        // An empty string means the availability check is not wired or returned no reason.
        if (S.AutoSwitcher.Inputs.IsSourceAvailable?.Invoke(id) is { } reason)
            autoswitcherReason = reason.Kind.ToString();

        // Plain English for a deck face, which has nowhere to show a structured value.
        var failure = source == null ? "" : FailureReason(source);

        // hasLiveContent needs both a frame and IsSourceUsable. A frame that Companion reports for
        // an unusable source therefore gives false.
        return Task.FromResult(ControlResult.Ok(
            ("camera", Label(id)),
            ("fps", S.SourceFps(id)),
            ("hasFrame", hasFrame),
            ("hasLiveContent", hasFrame && S.IsSourceUsable(id)),
            ("autoSwitcherReason", autoswitcherReason),
            ("failureReason", failure)));
    }

    /// <summary>
    /// Maps only Disconnected, Frozen and Black to text. Every other status gives "", as does a
    /// missing source in CameraHealth.
    /// </summary>
    private static string FailureReason(IVideoSource s) => s.Status switch
    {
        SourceStatus.Disconnected => s.HasEverReceivedFrame ? "The source stopped sending." : "The source never sent a frame.",
        SourceStatus.Frozen => "The picture is frozen.",
        SourceStatus.Black => "The picture is black.",
        _ => ""
    };

    public Task<ControlResult> CameraPoolAdd(ControlCall call, ControlCamera camera)
    {
        var scene = S.ActiveScene;
        // Joining the pool requires an active scene that is an auto scene.
        if (scene is null || !scene.IsAutoScene)
            return Task.FromResult(ControlResult.Fail("not_eligible", Label(camera.Id) + " cannot join the active AutoSwitcher pool."));
        scene.AddSourceToAutoScene(camera.Id);
        S.TriggerAutosave();
        call.Note("Added " + Label(camera.Id) + " to the AutoSwitcher pool");
        return Task.FromResult(ControlResult.Ok(("added", Label(camera.Id))));
    }

    public Task<ControlResult> AlwaysCamera(ControlCall call, ControlCamera camera, bool enabled)
    {
        // The indexer adds the camera or overwrites its entry, so a repeated call with the same
        // value changes nothing. SettingsChanged then runs after the write.
        S.Settings.AlwaysAvailableSources[camera.Id] = enabled;
        S.SettingsChanged();
        call.Note("Always-on camera " + Label(camera.Id) + " " + (enabled ? "enabled" : "disabled"));
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("enabled", enabled)));
    }
}
