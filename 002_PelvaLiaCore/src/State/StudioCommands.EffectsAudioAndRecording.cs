/*
 * Turns remote-control commands into calls on the studio state `S` for camera groups and names,
 * creator and cinematic effects, audio levels and filters, and recording, and answers each with a
 * `ControlResult` in a `Task`. Most handlers finish at once and wrap their result with
 * `Task.FromResult`; only the speed ramp awaits. Every effect handler first checks its module
 * gate, then picks a target camera that falls back to the program source. Failures come back as
 * `Fail` results with a short code and a message. Settings edits are followed by
 * `S.SettingsChanged()`, and the two input-chain toggles also rebuild the audio engine's chain.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Control;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.State;

/// <summary>
/// Where a remote's commands meet the app: cameras, effects, audio and recording.
/// Effects gated by <c>creatorEffects</c> and <c>cinematicMotion</c> open with their gate check.
/// </summary>
public sealed partial class StudioCommands : IStudioCommands
{
    // MARK: - Cameras

    public Task<ControlResult> CameraGroup(ControlCall call, string camera, string group, bool unassign)
    {
        // The resolver is tried first; if it finds nothing, the first camera whose name matches
        // case-insensitively is used, so with duplicate names the earliest one in `S.Cameras`
        // wins.
        var id = ControlCameraResolver.Resolve(this, camera)?.Id
            ?? S.Cameras.FirstOrDefault(c => string.Equals(c.Name, camera, StringComparison.OrdinalIgnoreCase))?.Id;
        // If nothing matches, nothing is assigned and the remote gets `unknown_camera`.
        if (id == null) return Task.FromResult(ControlResult.Fail("unknown_camera", $"No camera matches {camera}."));

        // `unassign` wins over any group given; a null group is turned into an empty string before
        // the letter lookup.
        var target = unassign ? Models.CameraGroup.Unassigned : (group ?? "").FromLetter();
        S.AssignCamera(id.Value, target);
        // The auto switcher's source list is refreshed after the assignment, so it sees the
        // camera's new group.
        S.AutoSwitcher.UpdateAvailableSources();
        // The note shows the group's raw value, while the result below reports its letter.
        call.Note($"Assigned {Label(id.Value)} to {target.Raw()}");
        return Task.FromResult(ControlResult.Ok(
            ("camera", Label(id.Value)), ("group", target.Letter())));
    }

    /// <summary>
    /// Reports whether some source in the group already carries the given camera number, by pairing
    /// each group entry with that source's stored number.
    /// </summary>
    public Task<ControlResult> CameraSlotUsed(ControlCall call, string group, int number)
    {
        var g = group.FromLetter();
        var used = S.Settings.SourceGroups.Any(p =>
            p.Value == g && S.Settings.SourceCameraNumbers.GetValueOrDefault(p.Key) == number);

        // The group is echoed as the caller wrote it, not as the parsed value.
        return Task.FromResult(ControlResult.Ok(
            ("group", group), ("number", number), ("inUse", used)));
    }

    public Task<ControlResult> CameraNamesPurge(ControlCall call)
    {
        var purged = 0;
        // When `S.Sources` is null, `live` stays null and is passed on as such.
        var live = S.Sources?.NdiSources.Select(n => n.Id).ToHashSet();
        // Each stale candidate is forgotten and counted; the count is the only thing returned.
        foreach (var entry in S.Settings.StaleCameraMemoryCandidates(live))
        {
            S.ForgetCamera(entry.Id);
            purged++;
        }
        return Task.FromResult(ControlResult.Ok(("purged", purged)));
    }

    public Task<ControlResult> CameraNamesDedupe(ControlCall call)
    {
        // The settings give back how many duplicate numbers they renumbered; the state is told of
        // a change only when that count is above zero.
        var fixeds = S.Settings.ResolveDuplicateCameraNumbers();
        if (fixeds > 0) S.Changed();
        return Task.FromResult(ControlResult.Ok(("fixed", fixeds)));
    }

    // MARK: - Effects

    /// <summary>The effect's camera: the program by default.</summary>
    private Guid? EffectTarget(ControlCamera? camera) => camera?.Id ?? S.ProgramSourceId;

    /// <summary>
    /// Returns null when the module is unlocked, so callers write `is { } gate` and return the
    /// finished `locked` failure early.
    /// </summary>
    private Task<ControlResult>? Gate(string module, string what) =>
        S.ModuleUnlocked(module) ? null : Task.FromResult(ControlResult.Fail("locked", what + " needs its pack."));

    /// <summary>
    /// Used when no camera was given and there is no program source either.
    /// </summary>
    private static Task<ControlResult> NoCamera() =>
        Task.FromResult(ControlResult.Fail("no_camera", "No camera is live."));

    public Task<ControlResult> PunchIn(ControlCall call, ControlCamera? camera)
    {
        if (Gate("creatorEffects", "Punch In") is { } gate) return gate;
        if (EffectTarget(camera) is not { } id) return NoCamera();

        // Punch In toggles: the return says whether it is now on, so a second call on the same
        // camera releases it.
        var nowOn = S.Effects.TriggerPunchIn(id, faceBottomLeft: S.FaceBottomLeft(id), now: Studio.EffectsNow);
        call.Note(nowOn ? $"Punch In on {Label(id)}" : $"Released Punch In on {Label(id)}");
        return Task.FromResult(ControlResult.Ok(("camera", Label(id)), ("punchedIn", nowOn)));
    }

    private Task<ControlResult> Impact(ControlCall call, ImpactKind kind)
    {
        if (Gate("creatorEffects", "Impact effects") is { } gate) return gate;

        // `Hit` returns whether the effect is on afterwards; the note adds "on" or "off" only for
        // kinds that `ImpactKindInfo` marks as toggles.
        var isOn = S.Effects.Impact.Hit(kind, Studio.EffectsNow);
        call.Note($"Impact {kind}{(ImpactKindInfo.IsToggle(kind) ? (isOn ? " on" : " off") : "")}");
        return Task.FromResult(ControlResult.Ok(("kind", kind.ToString()), ("on", isOn)));
    }

    public Task<ControlResult> ImpactFlash(ControlCall call) => Impact(call, ImpactKind.Flash);
    public Task<ControlResult> ImpactShake(ControlCall call) => Impact(call, ImpactKind.Shake);
    public Task<ControlResult> ImpactFreeze(ControlCall call) => Impact(call, ImpactKind.Freeze);

    public Task<ControlResult> ImpactHit(ControlCall call, string kind)
    {
        // The error lists every `ImpactKind` name with its first letter lowercased, so `Shake` is
        // shown as `shake`.
        if (!ImpactKindInfo.TryParse(kind, out var chosen))
            return Task.FromResult(ControlResult.Fail("bad_kind", $"kind must be one of: " +
                string.Join(", ", Enum.GetNames<ImpactKind>().Select(n => char.ToLowerInvariant(n[0]) + n[1..])) + "."));
        return Impact(call, chosen);
    }

    public Task<ControlResult> CinematicCrashZoom(ControlCall call, ControlCamera? camera)
    {
        if (Gate("creatorEffects", "Crash zoom") is { } gate) return gate;
        if (EffectTarget(camera) is not { } id) return NoCamera();

        // `fired` is true when the zoom went in and false when the call released it, as the note
        // reflects.
        var fired = S.Effects.TriggerCrashZoom(id, faceBottomLeft: S.FaceBottomLeft(id), now: Studio.EffectsNow);
        call.Note(fired ? $"Crash zoom on {Label(id)}" : $"Released crash zoom on {Label(id)}");
        return Task.FromResult(ControlResult.Ok(("camera", Label(id)), ("zoomedIn", fired)));
    }

    public Task<ControlResult> CinematicHeroShot(ControlCall call, ControlCamera? camera)
    {
        if (Gate("cinematicMotion", "The hero shot") is { } gate) return gate;
        if (EffectTarget(camera) is not { } id) return NoCamera();

        // The hero shot gives no state back, so the result carries only the camera.
        S.Effects.TriggerHeroShot(id, now: Studio.EffectsNow);
        call.Note($"Hero shot on {Label(id)}");
        return Task.FromResult(ControlResult.Ok(("camera", Label(id))));
    }

    public Task<ControlResult> CinematicLightLeak(ControlCall call, ControlCamera? camera, string? style)
    {
        if (Gate("cinematicMotion", "Light leaks") is { } gate) return gate;
        if (EffectTarget(camera) is not { } id) return NoCamera();

        // A missing or blank style leaves `chosen` null, and the trigger receives null.
        LightLeakStyle? chosen = null;
        if (!string.IsNullOrWhiteSpace(style))
        {
            // The text is trimmed and matched ignoring case, so " WarmLeak " is accepted.
            if (!Enum.TryParse<LightLeakStyle>(style.Trim(), ignoreCase: true, out var parsed))
                return Task.FromResult(ControlResult.Fail("bad_style",
                    "style must be warmLeak, rainbowLeak or lensFlare."));
            chosen = parsed;
        }
        S.Effects.TriggerLightLeak(id, chosen, now: Studio.EffectsNow);
        call.Note($"Light leak on {Label(id)}");
        return Task.FromResult(ControlResult.Ok(("camera", Label(id))));
    }

    public Task<ControlResult> CinematicDollyZoom(ControlCall call, ControlCamera? camera)
    {
        if (Gate("cinematicMotion", "The dolly zoom") is { } gate) return gate;
        if (EffectTarget(camera) is not { } id) return NoCamera();

        // The state returns a refusal message, or null when the zoom fired; a refusal becomes a
        // `refused` failure.
        var refusal = S.FireCinematicDollyZoom(id);
        if (refusal != null) return Task.FromResult(ControlResult.Fail("refused", refusal));

        call.Note($"Dolly zoom on {Label(id)}");
        return Task.FromResult(ControlResult.Ok(("camera", Label(id))));
    }

    public async Task<ControlResult> CinematicSpeedRamp(ControlCall call, ControlCamera? camera)
    {
        // The method is async, so the ready gate and no-camera tasks are awaited instead of
        // returned.
        if (Gate("cinematicMotion", "The speed ramp") is { } gate) return await gate;
        if (EffectTarget(camera) is not { } id) return await NoCamera();
        // The note is written before the ramp runs, so it is logged even if the ramp is refused.
        call.Note($"Speed ramp on {Label(id)}");
        if (await S.FireSpeedRampAsync(id) is { } refusal)
            return ControlResult.Fail("refused", refusal);
        return ControlResult.Ok(("camera", Label(id)));
    }

    public Task<ControlResult> CinematicFreezeFrame(ControlCall call, string? name, string? subtitle)
    {
        if (Gate("cinematicMotion", "The freeze frame") is { } gate) return gate;

        call.Note("Freeze frame");
        // Toggles the freeze; the result reads the state afterwards to say whether it is now
        // frozen.
        S.ToggleCinematicFreeze(name, subtitle);
        return Task.FromResult(ControlResult.Ok(("frozen", S.CinematicFreezeIsActive)));
    }

    public Task<ControlResult> CinematicSlate(ControlCall call, string? production, string? scene,
        string? roll, int? take, bool? enabled)
    {
        if (Gate("cinematicMotion", "The clapper slate") is { } gate) return gate;

        // Only the fields passed in are overwritten; null ones keep their current values.
        var slate = S.CinematicSlateSettingsLive;
        if (production is { } p) slate.Production = p;
        if (scene is { } s) slate.Scene = s;
        if (roll is { } r) slate.Roll = r;
        // The take is kept at one or more: 0 or -3 both become 1.
        if (take is { } t) slate.Take = Math.Max(1, t);
        if (enabled is { } e) slate.IsOn = e;
        // The change is announced after all fields are set, so one notification covers the whole
        // edit.
        S.SettingsChanged();

        call.Note($"Slate set: scene {slate.Scene}, take {slate.Take}");
        return Task.FromResult(ControlResult.Ok(
            ("enabled", slate.IsOn), ("production", slate.Production), ("scene", slate.Scene),
            ("roll", slate.Roll), ("take", slate.Take)));
    }

    /// <summary>
    /// Shared failure for malformed parameters, used below by the resolution command.
    /// </summary>
    private static ControlResult BadParams(string message) =>
        ControlResult.Fail("bad_params", message);

    // MARK: - Audio

    public Task<ControlResult> AudioStatus(ControlCall call) =>
        Task.FromResult(ControlResult.Ok(
            ("masterVolume", S.MasterVolume),
            ("broadcastMuted", S.BroadcastMuted),
            ("lowCut", S.Settings.LowCutEnabled),
            ("echoCancellation", S.Settings.EchoCancellationEnabled)));
    
    public Task<ControlResult> AudioMasterVolume(ControlCall call, double level)
    {
        // The engine gets a level clamped to 0..4, but the note clamps to 0..1, so a level of 2.5
        // is set as 2.5 and noted as 100%; the result reads the value back from the state.
        S.SetMasterVolume((float)Math.Clamp(level, 0, 4));
        call.Note($"Set the master volume to {(int)(Math.Clamp(level, 0, 1) * 100)}%");
        return Task.FromResult(ControlResult.Ok(("masterVolume", S.MasterVolume)));
    }
    
    public Task<ControlResult> AudioMute(ControlCall call, bool muted)
    {
        S.SetBroadcastMuted(muted);
        call.Note(muted ? "Muted the broadcast audio" : "Unmuted the broadcast audio");
        return Task.FromResult(ControlResult.Ok(("broadcastMuted", S.BroadcastMuted)));
    }
    
    public Task<ControlResult> AudioSourceVolume(ControlCall call, ControlCamera camera, double level)
    {
        // Per-camera volume is clamped to 0..1, so 1.4 is stored as 1.
        var value = (float)Math.Clamp(level, 0, 1);
        S.SetSourceVolume(camera.Id, value);
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("volume", value)));
    }
    
    /// <summary>
    /// Nothing is changed; the level is ignored and the command is answered as unavailable.
    /// </summary>
    public Task<ControlResult> AudioSourceMonitor(ControlCall call, ControlCamera camera, double level) =>
        Task.FromResult(Unavailable("A per-camera monitor level"));
    
    public Task<ControlResult> AudioCameraFilters(ControlCall call, ControlCamera camera, bool enabled)
    {
        S.SetCameraFilters(camera.Id, enabled);
        return Task.FromResult(ControlResult.Ok(
            ("camera", Label(camera.Id)), ("filtersEnabled", enabled)));
    }
    
    public Task<ControlResult> AudioLowCut(ControlCall call, bool enabled)
    {
        // The flag is stored, settings are announced, and the input chain is rebuilt only when an
        // audio engine exists.
        S.Settings.LowCutEnabled = enabled;
        S.SettingsChanged();
        S.AudioEngine?.RefreshInputChain();
        return Task.FromResult(ControlResult.Ok(("lowCut", enabled)));
    }
    
    public Task<ControlResult> AudioEchoCancellation(ControlCall call, bool enabled)
    {
        S.Settings.EchoCancellationEnabled = enabled;
        S.SettingsChanged();
        S.AudioEngine?.RefreshInputChain();
        return Task.FromResult(ControlResult.Ok(("echoCancellation", enabled)));
    }

    /// <summary>
    /// Matches the kind exactly and case-sensitively, hands off to the matching toggle, then swaps
    /// its result for one keyed `enabled`.
    /// </summary>
    public Task<ControlResult> AudioEffect(ControlCall call, string kind, bool enabled) => kind switch
    {
        // The two input-chain toggles; anything else is unknown.
        "lowCut" => AudioLowCut(call, enabled).ContinueWith(_ =>
            ControlResult.Ok(("enabled", enabled))),
        "echoCancellation" => AudioEchoCancellation(call, enabled).ContinueWith(_ =>
            ControlResult.Ok(("enabled", enabled))),
        _ => Task.FromResult(ControlResult.Fail("bad_action", "Unknown audio effect.")),
    };

    // MARK: - Recording

    readonly record struct DiskInfoSnapshot(bool Available);

    private DiskInfoSnapshot Disk()
    {
        // Whether the record folder's volume is under the usage limit; anything that
        // means we cannot look counts as available.
        try
        {
            // With no resolvable directory the method falls through and reports space as
            // available.
            var directory = RecordingConfigFactory.ResolveDirectory(S.Settings);
            if (directory != null)
            {
                // The full path's root names the volume, for example `C:\` on Windows.
                var root = Path.GetPathRoot(Path.GetFullPath(directory));
                if (!string.IsNullOrEmpty(root))
                {
                    var drive = new DriveInfo(root);
                    var disk = new DiskInfo(drive.TotalSize, drive.AvailableFreeSpace);
                    // Space counts as available only while usage stays strictly below the
                    // configured maximum percentage.
                    var usage = DiskSpacePolicy.UsagePercent(disk);
                    return new DiskInfoSnapshot(usage < S.Settings.MaxDiskUsagePercent);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return new DiskInfoSnapshot(true);
    }

    /// <summary>
    /// `isRecording` reads false when there is no recorder at all.
    /// </summary>
    public Task<ControlResult> RecordingStatus(ControlCall call) =>
        Task.FromResult(ControlResult.Ok(
            ("isRecording", S.Recording?.IsRecording ?? false),
            ("resolution", S.Settings.ProgramRecordingResolution.Raw()),
            ("recordIndividualFeeds", S.Settings.RecordIndividualFeeds),
            ("directory", S.Settings.RecordingDirectory),
            ("diskSpaceAvailable", Disk().Available)));

    /// <summary>
    /// Starts the recording through <c>Studio.StartRecording(false)</c>, with the recording
    /// rules taken from the settings.
    /// </summary>
    public Task<ControlResult> RecordStart(ControlCall call)
    {
        // Without a recorder the command is unavailable and nothing is noted.
        if (S.Recording == null)
            return Task.FromResult<ControlResult>(Unavailable("Recording"));
        // The note is written before the folder check, so it is logged even when the folder is
        // missing.
        call.Note("Starting the recording");
        if (!S.HasRecordingDirectory)
            return Task.FromResult(ControlResult.Fail("no_folder", "Choose a recording folder in PelvaLia first."));
        try
        {
            S.StartRecording(false);
        }
        catch (RecordingException ex)
        {
            // A `RecordingException` becomes a `record_failed` answer with its message; other
            // exceptions are not caught here.
            return Task.FromResult(ControlResult.Fail("record_failed", ex.Message));
        }
        // The result reads the recorder's state after starting, not an assumed true.
        return Task.FromResult(ControlResult.Ok(("isRecording", S.Recording.IsRecording)));
    }

    public Task<ControlResult> RecordStop(ControlCall call)
    {
        call.Note("Stopping the recording");
        // Stop is sent whether or not a recorder exists; the result then reads its state, false if
        // absent.
        S.StopRecording();
        return Task.FromResult(ControlResult.Ok(("isRecording", S.Recording?.IsRecording ?? false)));
    }

    public Task<ControlResult> RecordingPause(ControlCall call)
    {
        // Pause and resume report `isRecording` only, not a paused state.
        S.PauseRecording();
        call.Note("Paused the recording");
        return Task.FromResult(ControlResult.Ok(("isRecording", S.Recording?.IsRecording ?? false)));
    }

    public Task<ControlResult> RecordingResume(ControlCall call)
    {
        S.ResumeRecording();
        call.Note("Resumed the recording");
        return Task.FromResult(ControlResult.Ok(("isRecording", S.Recording?.IsRecording ?? false)));
    }

    public Task<ControlResult> RecordingResolution(ControlCall call, string resolution)
    {
        // Parsed through its raw value, so the text must match the raw form rather than the enum
        // member name.
        if (!SwiftEnumRaw.TryParse<ProgramRecordingResolution>(resolution, out var value))
            return Task.FromResult(BadParams("resolution must be 1080p or 2160p."));
        // Not while recording: the resolution cannot change during one.
        if (S.Recording?.IsRecording ?? false)
            return Task.FromResult(ControlResult.Fail("busy", "Stop the recording before changing its resolution."));
        // Reached only when not recording; the new resolution is stored and announced.
        S.Settings.ProgramRecordingResolution = value;
        S.SettingsChanged();
        // The codec is derived from the resolution: `Uhd2160` gives hevc, any other value gives
        // h264.
        return Task.FromResult(ControlResult.Ok(
            ("resolution", value.Raw()), ("codec", value == ProgramRecordingResolution.Uhd2160 ? "hevc" : "h264")));
    }
}
