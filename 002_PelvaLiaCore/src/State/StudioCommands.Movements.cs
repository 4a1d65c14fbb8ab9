/*
 * Command handlers for a camera's stage zones, its movements, centering and its measured PTZ
 * capability profile. Each handler returns a ControlResult: the synchronous ones wrap it with
 * Task.FromResult, and the ones that wait for a camera await S.Ptz. They share state through
 * S.Settings, S.Movements and S.Ptz. Handlers that use S.Ptz call NoPtz first and return its
 * result if there is one. Handlers that move a camera then call OnAirRefusal before anything else,
 * so a refused call leaves the camera and the stored state unchanged.
 */
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Control;
using PelvaLia.Core.Ptz;
namespace PelvaLia.Core.State;
/// The movement and center commands — split from `StudioCommands` like every
/// other group.
public sealed partial class StudioCommands
{
    /// Rename a stage zone on a camera.
    public Task<ControlResult> StageZoneRename(ControlCall call, ControlCamera camera, string zone, string name)
    {
        // The zone is looked up before any mutation, so an unknown zone fails with unknown_zone
        // and leaves the stored list alone.
        var found = FindZone(camera.Id, zone);
        if (found == null) return Task.FromResult(ControlResult.Fail("unknown_zone", $"No stage zone matches {zone}."));
        // MutateZones hands over the camera's list, and the lambda returns the list to keep. Here
        // the entry is renamed in place and the same list is returned.
        MutateZones(camera.Id, list =>
        {
            // A source sharing the camera id need not hold the zone FindZone found above.
            if (list.FirstOrDefault(x => x.Id == found.Id) is { } match) match.Name = name;
            return list;
        });
        // The result reports the requested name even when the lambda found no matching entry to
        // rename.
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("zone", name)));
    }

    /// Step to the next or previous stage zone on a camera.
    public Task<ControlResult> StageZoneCycle(ControlCall call, ControlCamera camera, int direction)
    {
        // Only zones with a preset slot take part in cycling, so zones without one are skipped in
        // both directions.
        var list = ZonesFor(camera.Id).Where(z => z.PresetSlot != null).ToList();
        // With no recallable zones, no recall and no on-air check happen, yet the call is still
        // noted and reported as Ok.
        if (list.Count > 0)
        {
            // The on-air check sits inside this branch, so only a call that would actually recall
            // a zone can be refused.
            if (OnAirRefusal(camera.Id, call) is { } blocked) return Task.FromResult(blocked);
            // If the camera has no active zone, TryGetValue leaves active at its default,
            // FindIndex then returns -1, and the start-point rule below applies.
            S.Settings.ActiveStageZoneIdsBySource.TryGetValue(camera.Id, out var active);
            var index = list.FindIndex(z => z.Id == active);
            // With no active zone in the list, forward starts from -1 so it lands on the first
            // zone, and backward starts from 0 so it lands on the last. Example with 3 zones
            // backward: base0 = 0, then (0 - 1) % 3 = -1, + 3 = 2, and 2 % 3 = 2, which is the
            // last zone.
            var base0 = index < 0 ? direction >= 0 ? -1 : 0 : index;
            // C# % keeps the sign of the dividend, so adding Count and taking % again keeps the
            // index in range. Only the sign of direction matters: any value of zero or more steps
            // +1. Example: index 2 of 3 going forward gives (3 % 3 + 3) % 3 = 0, which wraps to
            // the first zone.
            var next = ((base0 + (direction >= 0 ? 1 : -1)) % list.Count + list.Count) % list.Count;
            RecallZone(camera.Id, list[next]);
        }
        call.Note($"Cycled the stage zone on {Label(camera.Id)}");
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id))));
    }

    /// Remove every stage zone on a camera.
    public Task<ControlResult> StageZonesClear(ControlCall call, ControlCamera camera)
    {
        // The lambda ignores the list it is given and returns an empty collection, which drops
        // every zone on the camera.
        MutateZones(camera.Id, list => []);
        // The active-zone entry is removed too, so cycling afterwards starts from the first or
        // last zone rather than from an id that no longer exists.
        S.Settings.ActiveStageZoneIdsBySource.Remove(camera.Id);
        call.Note($"Cleared every stage zone on {Label(camera.Id)}");
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("cleared", true)));
    }

    /// The movement with `id`, or null.
    private CameraMovement? MovementById(string id) => id is null ? null : S.Movements.Get(id);

    /// Every movement, with its current settings and whether it can run.
    public Task<ControlResult> Movements(ControlCall call, ControlCamera? camera)
    {
        // Builds one JSON object per resolved movement. Enum values are written with their
        // camel-case names.
        var list = new System.Text.Json.Nodes.JsonArray();
        foreach (var mov in S.Movements.Resolved())
        {
            var entry = new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = mov.Id,
                ["name"] = mov.Name,
                ["summary"] = mov.Summary,
                ["pack"] = CamelEnumConverter<MovementPack>.Name(mov.Pack),
                ["shape"] = CamelEnumConverter<MovementShape>.Name(mov.Shape),
                ["durationSeconds"] = CameraMovement.Duration(mov, S.Settings.MovementPresetSettleSeconds),
                ["settings"] = new System.Text.Json.Nodes.JsonArray(MovementEnumInfo.EditableFields(mov.Shape)
                    .Select(f => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(CamelEnumConverter<MovementField>.Name(f))!).ToArray())
            };
            // The availability keys are added only when a camera is given and S.Ptz is present, so
            // a plain listing has no availability keys at all.
            if (camera != null && S.Ptz is { } ptz)
            {
                // Availability is judged from the movement's own requirements, while runsDigitally
                // is asked about the camera-specific version returned by S.Movements.On.
                var (avail, reason) = ptz.Availability(mov.Requirements, camera.Id);
                entry["availability"] = CamelEnumConverter<MovementAvailability>.Name(avail);
                entry["availabilityReason"] = reason;
                entry["digitalAvailable"] = ptz.CanRunDigitally(mov, camera.Id);
                entry["runsDigitally"] = ptz.RunsDigitally(S.Movements.On(mov, camera.Id), camera.Id);
            }
            list.Add(entry);
        }
        return Task.FromResult(ControlResult.Ok(("movements", list)));
    }

    /// Run a movement on a camera, lock until it finishes.
    public async Task<ControlResult> MovementRun(ControlCall call, ControlCamera camera, string movement, bool force)
    {
        // After this check S.Ptz is used without a null test, so NoPtz must stay first.
        if (NoPtz() is { } noPtz) return noPtz;
        var mov = MovementById(movement);
        // An unknown id fails before the on-air check, so that error is reported even for an
        // on-air camera.
        if (mov is null) return ControlResult.Fail("unknown_movement", "No movement with that id. Call movements for the list.");
        if (OnAirRefusal(camera.Id, call) is { } blocked) return blocked;
        call.Note($"Running {mov.Name} on {Label(camera.Id)}");
        var result = await S.Ptz.RunMovementAsync(S.Movements.On(mov, camera.Id), camera.Id, force, true);
        // Completed and Cancelled both count as success and differ only in their flag. Any other
        // outcome becomes refused, with the call's reason or a default text.
        return result.Outcome switch
        {
            MovementOutcome.Completed => ControlResult.Ok(("movement", mov.Name), ("camera", Label(camera.Id)), ("completed", true)),
            MovementOutcome.Cancelled => ControlResult.Ok(("movement", mov.Name), ("camera", Label(camera.Id)), ("cancelled", true)),
            _ => ControlResult.Fail("refused", result.Reason ?? "That movement was refused.")
        };
    }

    /// Refuse a camera command the operator has not permitted here, for a session
    /// approved without on-air permission on a camera that is currently on air.
    private ControlResult? OnAirRefusal(Guid id, ControlCall call)
        => call.AllowsOnAir || !S.OnAirSourceIds().Contains(id)
            ? null
            : ControlResult.Fail("not_permitted", $"{Label(id)} is on air, and this session was approved without on-air permission. Cut away first, or ask the operator for a session with on-air enabled.");

    /// Arm a movement: now, or for when the show is next recalled.
    public async Task<ControlResult> MovementArm(ControlCall call, ControlCamera camera, string movement, string timing)
    {
        if (NoPtz() is { } noPtz) return noPtz;
        var mov = MovementById(movement);
        if (mov is null) return ControlResult.Fail("unknown_movement", "No movement with that id.");
        // The timing is lower-cased, so "onCue" and "ONCUE" both match "oncue". Any other text
        // maps to null and is rejected below with BadParams.
        MovementTiming? chosen = timing.ToLowerInvariant() switch
        {
            "now" => MovementTiming.Now,
            "armed" => MovementTiming.Armed,
            "oncue" => MovementTiming.OnCue,
            _ => null
        };
        if (chosen is not { } parsed) return BadParams("timing must be now, armed or onCue.");
        // Only arming for now is checked against on-air. Armed and OnCue can be set on a camera
        // that is on air, since they do not move it yet.
        if (parsed == MovementTiming.Now && OnAirRefusal(camera.Id, call) is { } blocked) return blocked;
        var result = await S.Ptz.ArmMovementAsync(S.Movements.On(mov, camera.Id), camera.Id, parsed);
        // Unlike MovementRun, a cancelled arming is reported as a failure.
        return result.Outcome switch
        {
            MovementOutcome.Completed => Armed(call, mov, camera, parsed),
            MovementOutcome.Cancelled => ControlResult.Fail("cancelled", "Arming was canceled."),
            _ => ControlResult.Fail("refused", result.Reason ?? "That movement was refused.")
        };
    }

    /// The success result for an armed move.
    private ControlResult Armed(ControlCall call, CameraMovement mov, ControlCamera camera, MovementTiming timing)
    {
        call.Note($"Armed {mov.Name} on {Label(camera.Id)}");
        // performanceSeconds comes from the movement as looked up, not from the camera-specific
        // version that was armed.
        return ControlResult.Ok(("movement", mov.Name), ("camera", Label(camera.Id)), ("timing", CamelEnumConverter<MovementTiming>.Name(timing)),
            ("armed", true), ("performanceSeconds", mov.PerformanceSeconds));
    }

    /// Run the armed movement on a camera now.
    public async Task<ControlResult> MovementFire(ControlCall call, ControlCamera camera)
    {
        if (NoPtz() is { } noPtz) return noPtz;
        // Firing moves the camera, so it gets the same on-air check as running a movement.
        if (OnAirRefusal(camera.Id, call) is { } blocked) return blocked;
        call.Note($"Firing the armed movement on {Label(camera.Id)}");
        var result = await S.Ptz.FireArmedMovementAsync(camera.Id);
        return result.Outcome switch
        {
            MovementOutcome.Completed => ControlResult.Ok(("camera", Label(camera.Id)), ("fired", true)),
            MovementOutcome.Cancelled => ControlResult.Ok(("camera", Label(camera.Id)), ("cancelled", true)),
            _ => ControlResult.Fail("refused", result.Reason ?? "That movement was refused.")
        };
    }

    /// Center a camera on its full digital shot.
    public Task<ControlResult> CameraCenter(ControlCall call, ControlCamera camera)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        if (OnAirRefusal(camera.Id, call) is { } blocked) return Task.FromResult(blocked);
        // Without an action window there is no full shot to return to, so the call fails with
        // no_center.
        if (!S.Ptz.VirtualPtz.HasActionWindow(camera.Id)) return Task.FromResult(ControlResult.Fail("no_center",
            $"{Label(camera.Id)} has no center position to return to. Recall one of its presets instead."));
        // Releasing the camera's action window is the step that returns it to its full digital
        // shot.
        S.Ptz.VirtualPtz.ReleaseActionWindow(camera.Id);
        call.Note($"Centered {Label(camera.Id)} on its full shot");
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("centered", true)));
    }

    /// Remove a camera's armed move.
    public Task<ControlResult> MovementDisarm(ControlCall call, ControlCamera camera)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        // No on-air check and no note are made here, and the result is Ok whether or not a move
        // was armed.
        S.Ptz.DisarmMovement(camera.Id);
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("disarmed", true)));
    }

    /// The armed movement on a camera.
    public Task<ControlResult> MovementArmed(ControlCall call, ControlCamera camera)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        var armed = S.Ptz.ArmedMovementOn(camera.Id);
        if (armed is null) return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("armed", false)));
        // If the armed movement's id no longer resolves to a movement, the raw id is reported as
        // its name.
        var name = S.Movements.Get(armed.MovementId)?.Name ?? armed.MovementId;
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("armed", true), ("movement", name),
            ("timing", CamelEnumConverter<MovementTiming>.Name(armed.Timing)), ("prepared", armed.IsPrepared)));
    }

    /// Stop a camera's movement mid-run.
    public Task<ControlResult> MovementCancel(ControlCall call, ControlCamera camera)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        // Stopping has no on-air check, so an approved session can stop a move on an on-air
        // camera.
        S.Ptz.CancelMovement(camera.Id);
        call.Note($"Stopped the movement on {Label(camera.Id)}");
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("cancelled", true)));
    }

    /// Whether a camera is running a movement, and how much of it remains.
    public Task<ControlResult> MovementStatus(ControlCall call, ControlCamera camera)
    {
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        // Both values come straight from S.Ptz at the moment of the call.
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("running", S.Ptz.IsRunningMovement(camera.Id)),
            ("secondsRemaining", S.Ptz.MovementTimeRemaining(camera.Id))));
    }

    /// Change a movement's settings. Only what is given changes.
    public Task<ControlResult> MovementUpdate(ControlCall call, MovementUpdateRequest r)
    {
        var mov = MovementById(r.Movement);
        if (mov is null) return Task.FromResult(ControlResult.Fail("unknown_movement", "No movement with that id."));
        // An empty or null name keeps the current name. Each with expression builds a copy, so
        // nothing is stored until Set below.
        if (!string.IsNullOrEmpty(r.Name)) mov = mov with { Name = r.Name };
        // Out-of-range values are clamped rather than rejected. For example, a speed of 1.5 is
        // stored as 1.0 and a speed of 0 is stored as 0.01.
        if (r.Speed is { } speed) mov = mov with { Speed = Math.Clamp(speed, 0.01, 1.0) };
        if (r.Seconds is { } seconds) mov = mov with { Seconds = Math.Clamp(seconds, 0.1, 600.0) };
        if (r.TargetPreset is { } target) mov = mov with { TargetPreset = target };
        if (r.FromPreset is { } from) mov = mov with { FromPreset = from };
        if (r.ToPreset is { } to) mov = mov with { ToPreset = to };
        // The axis is parsed case-insensitively. Text that does not parse is ignored silently and
        // leaves the axis unchanged.
        if (r.Axis is { } axis && Enum.TryParse<MovementAxis>(axis, true, out var forAxis)) mov = mov with { Axis = forAxis };
        if (r.PositiveDirection is { } positive) mov = mov with { PositiveDirection = positive };
        if (r.PreRollSeconds is { } preRoll) mov = mov with { PreRollSeconds = Math.Clamp(preRoll, 0.0, 30.0) };
        if (r.DwellSeconds is { } dwell) mov = mov with { DwellSeconds = Math.Clamp(dwell, 0.0, 60.0) };
        if (r.ReturnsToStart is { } back) mov = mov with { ReturnsToStart = back };
        // The movement is saved even when the request changed nothing.
        S.Movements.Set(mov);
        return Task.FromResult(ControlResult.Ok(("movement", mov.Id), ("name", mov.Name), ("saved", true)));
    }

    /// Restore a movement to its default.
    public Task<ControlResult> MovementReset(ControlCall call, string movement)
    {
        // An empty id is rejected as a parameter error before any reset is attempted.
        if (movement.Length == 0) return Task.FromResult(BadParams("movement is required."));
        S.Movements.Reset(movement);
        return Task.FromResult(ControlResult.Ok(("movement", movement), ("reset", true)));
    }

    /// A camera's measured capability profile, or that it has not been measured.
    public Task<ControlResult> PtzCapability(ControlCall call, ControlCamera camera)
    {
        // A profile that is not there yet is reported with its queue state, not as an error.
        if (NoPtz() is { } noPtz) return Task.FromResult(noPtz);
        if (S.Ptz.Capability(camera.Id) is not { } profile)
        {
            // A missing profile is still an Ok result. It reports whether a probe is queued for
            // the camera.
            var queued = S.Ptz.PendingCapabilityProbes.Contains(camera.Id);
            return Task.FromResult(ControlResult.Ok(
                ("camera", Label(camera.Id)),
                ("measured", false), ("queued", queued),
                ("note", queued
                    ? "Queued for testing. It runs once the studio is idle — not recording, not broadcasting, camera not on air."
                    : "Not measured, and not queued. Call ptz_capability_test to measure it.")));
        }
        // ProbedAt is converted to UTC and written at whole-second precision with a Z suffix.
        // Missing optional measurements are sent as -1 or false, so every key is always present.
        return Task.FromResult(ControlResult.Ok(
            ("camera", Label(camera.Id)), ("measured", true),
            ("probedAt", profile.ProbedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")),
            ("completeness", profile.Completeness), ("transport", profile.Transport),
            ("commandLatencyMs", profile.CommandLatencyMs), ("safeCommandHz", profile.SafeCommandHz),
            ("minMoveSpeed", new System.Text.Json.Nodes.JsonObject { ["pan"] = profile.MinMovePanSpeed, ["tilt"] = profile.MinMoveTiltSpeed, ["zoom"] = profile.MinMoveZoomSpeed }),
            ("distinctSteps", new System.Text.Json.Nodes.JsonObject { ["pan"] = profile.DistinctPanSteps, ["zoom"] = profile.DistinctZoomSteps }),
            ("rampsInternally", profile.RampsInternally),
            ("simultaneousPanTilt", profile.SupportsSimultaneousPanTilt),
            ("simultaneousZoomWithPanTilt", profile.SupportsSimultaneousZoomWithPanTilt),
            ("presetRecallSeconds", profile.PresetRecallSeconds ?? -1),
            ("presetRecallAccurate", profile.PresetRecallAccurate ?? false),
            ("motorNoiseDb", profile.MotorNoiseDb ?? -1),
            ("quietSafeMaxSpeed", profile.QuietSafeMaxSpeed ?? -1),
            ("skipped", new System.Text.Json.Nodes.JsonArray(profile.Skipped.Select(x => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(x)).ToArray()))));
    }
}
