/*
 * Handles command-bus requests for PTZ cameras: camera actions such as presets, white balance,
 * focus, saved motion and stop, plus stage zones and the subjects those zones answer to. Zones are
 * stored as JSON elements on each scene source and are decoded again on every request, so there is
 * no cached copy to keep in sync. Reads go through ZonesFor or StageZonesByCamera, and the only
 * write path is MutateZones, which re-serializes and triggers autosave. Every move to a zone,
 * whether from PtzZone, StageZoneRecall or SubjectRecall, goes through RecallZone. Each public
 * method returns an already completed task, and failures carry a short code.
 */
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Control;
using PelvaLia.Core.Models;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.State;

/// <summary>Puts this studio's PTZ cameras and their stage zones on the command bus.</summary>
public sealed partial class StudioCommands : IStudioCommands
{
    /// <summary>
    /// The slot given by the caller is converted with CameraMovement.PresetIndex before storing,
    /// but the note and the result report the caller's slot. An empty target list still returns Ok.
    /// </summary>
    public Task<ControlResult> PtzSavePreset(ControlCall call, IReadOnlyList<ControlCamera> targets, int slot)
    {
        // When NoPtz yields a result, that result is returned as is and no camera is touched. Each
        // PTZ action below opens with the same guard.
        if (NoPtz() is { } f) return Task.FromResult(f);
        foreach (var target in targets)
            S.Ptz.StorePreset(target.Id, CameraMovement.PresetIndex(slot));
        call.Note($"PTZ {NamesOf(targets)}: SAVED the current position as preset {slot}");
        return Task.FromResult(ControlResult.Ok(("savedPreset", slot), ("cameras", NamesOf(targets))));
    }

    public Task<ControlResult> PtzWhiteBalanceLock(ControlCall call, IReadOnlyList<ControlCamera> targets)
    {
        if (NoPtz() is { } f) return Task.FromResult(f);
        foreach (var target in targets) S.Ptz.HoldWhiteBalanceAsync(target.Id);
        call.Note("PTZ " + NamesOf(targets) + ": locked white balance");
        return Task.FromResult(ControlResult.Ok(("whiteBalanceLocked", NamesOf(targets))));
    }

    public Task<ControlResult> PtzAutoFocus(ControlCall call, IReadOnlyList<ControlCamera> targets)
    {
        if (NoPtz() is { } f) return Task.FromResult(f);
        foreach (var target in targets) S.Ptz.AutoFocus(target.Id);
        call.Note("PTZ " + NamesOf(targets) + ": auto focus");
        return Task.FromResult(ControlResult.Ok(("autoFocused", NamesOf(targets))));
    }

    /// <summary>
    /// Only the exact, case-sensitive string "stop" stops the motion. Any other value, such as
    /// "Stop" or "pause", starts it on every target.
    /// </summary>
    public Task<ControlResult> PtzSequence(ControlCall call, IReadOnlyList<ControlCamera> targets, string state)
    {
        if (NoPtz() is { } f) return Task.FromResult(f);
        foreach (var target in targets)
        {
            if (state == "stop") S.Ptz.StopCinematicMotion(target.Id);
            else S.Ptz.StartCinematicMotion(target.Id);
        }
        call.Note($"PTZ {NamesOf(targets)}: {(state == "stop" ? "stopped" : "started")} the saved motion");
        return Task.FromResult(ControlResult.Ok(("sequence", state), ("cameras", NamesOf(targets))));
    }

    public Task<ControlResult> PtzStop(ControlCall call, IReadOnlyList<ControlCamera> targets)
    {
        if (NoPtz() is { } f) return Task.FromResult(f);
        // Both the saved cinematic motion and the camera's ongoing movement are halted on each
        // target.
        foreach (var target in targets)
        {
            S.Ptz.StopCinematicMotion(target.Id);
            S.Ptz.Stop(target.Id);
        }
        call.Note("PTZ " + NamesOf(targets) + ": stop");
        return Task.FromResult(ControlResult.Ok(("stopped", NamesOf(targets))));
    }

    public Task<ControlResult> PtzZone(
        ControlCall call, string zone, IReadOnlyList<ControlCamera>? restrictTo)
    {
        if (NoPtz() is { } f) return Task.FromResult(f);

        // Lowercase and trimmed for a substring match. A blank or whitespace-only zone gives an
        // empty key, so the search is skipped and the call fails with unknown_zone.
        var key = zone.ToLowerInvariant().Trim();
        var hits = new List<(Guid Camera, PtzPositionedStageZone Zone)>();
        if (key.Length > 0 && S.ActiveScene is { } scene)
            foreach (var src in scene.Sources)
            {
                // A null restrictTo searches every source. With a list, a source is kept only if
                // some listed camera has its id, so an empty list excludes every source.
                if (restrictTo is not null && restrictTo.All(c => c.Id != src.SourceId)) continue;
                foreach (var candidate in DecodeZones(src))
                {
                    // This is a substring match, so "stage" hits both "Main Stage" and "Stage
                    // Left", and each of them is recalled.
                    if (candidate.Name is null || !candidate.Name.ToLowerInvariant().Contains(key)) continue;
                    // Zones with no stored preset slot are ignored here, even when their name
                    // matches.
                    if (candidate.PresetSlot.HasValue) hits.Add((src.SourceId, candidate));
                }
            }

        if (hits.Count == 0)
        {
            const string CODE = "unknown_zone";
            return Task.FromResult(ControlResult.Fail(CODE,
                $"No stage zone matching “{zone}” with a stored PTZ position{(restrictTo is null ? "" : " on that camera")}."));
        }

        // Several hits can fall on the same camera. They are recalled in scan order, so the last
        // one becomes that camera's recorded active zone.
        foreach (var hit in hits) RecallZone(hit.Camera, hit.Zone);
        // Only the first hit's zone name is reported, although every hit was recalled.
        call.Note("PTZ: recalled the “" + hits[0].Zone.Name + "” zone on " + Names(hits.Select(h => Label(h.Camera))));
        return Task.FromResult(ControlResult.Ok(
            ("zone", hits[0].Zone.Name),
            ("cameras", new System.Text.Json.Nodes.JsonArray(hits.Select(
                h => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(Label(h.Camera))).ToArray()))));
    }

    private static IEnumerable<PtzPositionedStageZone> DecodeZones(SceneSource source)
    {
        foreach (var element in source.StageZones)
        {
            PtzPositionedStageZone? decoded = null;
            // A JsonException or a null result leaves decoded null, and that element is left out
            // of the sequence.
            try { decoded = System.Text.Json.JsonSerializer.Deserialize<PtzPositionedStageZone>(element.GetRawText(), ZoneOptions); }
            catch (System.Text.Json.JsonException) { /* a zone it does not know is skipped, not broken */ }
            if (decoded is not null) yield return decoded;
        }
    }

    /// <summary>
    /// Merges zones from every source that shares the camera id. Returns an empty list when no
    /// scene is active.
    /// </summary>
    private List<PtzPositionedStageZone> ZonesFor(Guid camera) =>
        S.ActiveScene?.Sources.Where(s => s.SourceId == camera).SelectMany(DecodeZones).ToList() ?? [];

    /// <summary>Every camera's zones, decoded once for one request.</summary>
    private Dictionary<Guid, IReadOnlyList<PtzPositionedStageZone>> StageZonesByCamera()
    {
        var byCamera = new Dictionary<Guid, IReadOnlyList<PtzPositionedStageZone>>();
        if (S.ActiveScene is not { } scene) return byCamera;
        // Grouped because one camera can appear as several sources. A camera with no decodable
        // zones gets no key at all.
        foreach (var group in scene.Sources.GroupBy(s => s.SourceId))
        {
            var zones = group.SelectMany(DecodeZones).ToList();
            if (zones.Count > 0) byCamera[group.Key] = zones;
        }
        return byCamera;
    }

    /// <summary>Apply a change to every matching source's decoded zones and write them back.</summary>
    private void MutateZones(Guid camera, Func<List<PtzPositionedStageZone>, List<PtzPositionedStageZone>> change)
    {
        // Each matching source gets the change applied to its own freshly decoded list. Only
        // decoded zones are serialized back, so any element that failed to decode is not written
        // back.
        foreach (var src in S.ActiveScene?.Sources.Where(s => s.SourceId == camera) ?? [])
        {
            var updated = change(DecodeZones(src).ToList());
            src.StageZones = updated.Select(z => z.ToJson()).ToList();
        }
        // Autosave is triggered even when no source matched the camera.
        S.TriggerAutosave();
    }

    /// <summary>Recall a decoded zone on its camera — fan-out when the host wired that, else the
    /// one camera and the record of which zone that camera is watching.</summary>
    private void RecallZone(Guid camera, PtzPositionedStageZone zone)
    {
        // When the host supplies RecallStageZone, it alone handles the move, and the active-zone
        // setting below is not written here.
        if (S.RecallStageZone is { } recallAll)
        {
            recallAll(camera, zone.Id);
            return;
        }
        // A zone without a preset slot moves nothing, yet it is still recorded as the camera's
        // active zone.
        if (zone.PresetSlot is { } slot)
            S.Ptz?.RecallZone(camera, slot, zone.RecallSpeed);
        S.Settings.ActiveStageZoneIdsBySource[camera] = zone.Id;
    }

    /// <summary>Refs are a short uppercase id or a human name.
    /// Resolve either — the opaque id first, so an existing id keeps its meaning.</summary>
    private PtzPositionedStageZone? FindZone(Guid camera, string reference) =>
        ZonesFor(camera).FirstOrDefault(z => Raw(z.Id) == reference.ToUpperInvariant())
        ?? ZonesFor(camera).FirstOrDefault(z =>
            string.Equals(z.Name ?? "", reference, StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------------------
    // The stage zones a camera can be pointed at.
    // ------------------------------------------------------------------

    public Task<ControlResult> StageZones(ControlCall call, ControlCamera camera)
    {
        // When the camera has no entry, active keeps its default value, and isActive is true only
        // for a zone whose id equals it.
        S.Settings.ActiveStageZoneIdsBySource.TryGetValue(camera.Id, out var active);
        var zones = new System.Text.Json.Nodes.JsonArray();
        // presetSlot is -1 when the zone has no stored position.
        foreach (var zone in ZonesFor(camera.Id))
            zones.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["id"] = Raw(zone.Id),
                    ["name"] = zone.Name ?? "",
                    ["isActive"] = zone.Id == active,
                    ["presetSlot"] = zone.PresetSlot ?? -1,
                });
        return Task.FromResult(ControlResult.Ok(
            ("camera", Label(camera.Id)),
            ("zones", zones)));
    }

    public Task<ControlResult> StageZoneRecall(ControlCall call, ControlCamera camera, string zone)
    {
        // Unlike PtzZone, this matches one zone on one camera. It tries the uppercased id first
        // and then the exact name, ignoring case, so "stage" does not match "Main Stage".
        var hit = FindZone(camera.Id, zone);
        if (hit is null)
        {
            const string CODE = "unknown_zone";
            return Task.FromResult(ControlResult.Fail(CODE, $"No stage zone matches {zone}."));
        }
        RecallZone(camera.Id, hit);
        call.Note($"Recalled stage zone {hit.Name} on {Label(camera.Id)}");
        return Task.FromResult(ControlResult.Ok(
            ("camera", Label(camera.Id)), ("zone", hit.Name ?? "")));
    }

    // ------------------------------------------------------------------
    // Subjects — “point at the host”, resolved over the whole studio and
    // answered with the framing that reads best.
    // ------------------------------------------------------------------

    public Task<ControlResult> Subjects(ControlCall call)
    {
        // Decoded once, and the same dictionary is passed to every SubjectResolver call in the
        // loop.
        var byCamera = StageZonesByCamera();
        var subjects = new System.Text.Json.Nodes.JsonArray();
        foreach (var name in Core.AutoSwitcher.SubjectResolver.AllSubjects(byCamera))
            subjects.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["subject"] = name,
                ["cameras"] = new System.Text.Json.Nodes.JsonArray(Core.AutoSwitcher.SubjectResolver.Framings(name, byCamera)
                    .Select(f => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(Label(f.SourceId))).ToArray()),
                ["best"] = FramingOf(name) is { } best ? Label(best.SourceId) : "",
            });
        return Task.FromResult(ControlResult.Ok(
            ("subjects", subjects), ("count", subjects.Count)));
    }

    /// <summary>Give a shot a name it answers to, or take one away.</summary>
    public Task<ControlResult> SubjectAlias(
        ControlCall call, ControlCamera camera, string? zone, string action, string? alias)
    {
        // The zone may be given as an id, compared after uppercasing, or as any name the zone
        // answers to.
        var zones = ZonesFor(camera.Id);
        var target = zone is null ? null
            : zones.FirstOrDefault(z => Raw(z.Id) == zone.ToUpperInvariant() || z.AnswersTo(zone));
        // A null zone fails here as unknown_zone before the alias is checked.
        if (target is null)
        {
            const string CODE = "unknown_zone";
            return Task.FromResult(ControlResult.Fail(CODE, "No zone on that camera matches. Call stage_zones for the list."));
        }
        if (string.IsNullOrWhiteSpace(alias))
        {
            const string CODE = "missing_alias";
            return Task.FromResult(ControlResult.Fail(CODE, "Give the name this shot should answer to."));
        }

        // Edits a copy; the stored zone changes only through MutateZones below.
        var aliases = target.Aliases.ToList();
        // Any action other than "remove" adds the alias. Removal compares normalized forms, so
        // each spelling that normalizes equal is dropped.
        if (action == "remove")
            aliases.RemoveAll(a => SubjectResolver.Normalize(a) == SubjectResolver.Normalize(alias));
        else
        {
            // The collision check covers the other zones on this camera and passes the target's id
            // along with them.
            if (SubjectResolver.AliasCollides(alias, zones, target.Id))
            {
                const string CODE = "alias_taken";
                return Task.FromResult(ControlResult.Fail(CODE,
                    "Another shot on that camera already answers to " + alias + "."));
            }
            // An alias already present in normalized form is not added again, and the call still
            // reports success.
            if (!aliases.Any(a => SubjectResolver.Normalize(a) == SubjectResolver.Normalize(alias)))
                aliases.Add(alias);
        }

        // The target came from an earlier decode, so it is found again by id in each source's
        // fresh list. Every source with that camera id receives the same alias list.
        MutateZones(camera.Id, list =>
        {
            if (list.FirstOrDefault(z => z.Id == target.Id) is { } match) match.Aliases = aliases;
            return list;
        });
        // For "remove", the note and result are the same whether or not the alias was present.
        call.Note($"{(action == "remove" ? "Removed" : "Added")} the name {alias} on {Label(camera.Id)}");
        return Task.FromResult(ControlResult.Ok(
            ("camera", Label(camera.Id)),
            ("zone", target.DisplayName),
            ("aliases", new System.Text.Json.Nodes.JsonArray(aliases.Select(
                a => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(a)).ToArray()))));
    }

    /// <summary>
    /// Point a camera at a named subject and answer with the framing that reads best,
    /// so one phrase frames the right camera without saying which one that is.
    /// </summary>
    public Task<ControlResult> SubjectRecall(ControlCall call, string subject)
    {
        // The subject is resolved by FramingOf, which also picks the camera, so the caller never
        // names one.
        if (subject is null || FramingOf(subject) is not { } framing)
        {
            const string CODE = "unknown_subject";
            return Task.FromResult(ControlResult.Fail(CODE, "Nothing is named that. Call subjects for the list."));
        }
        // Recall happens only when the framing's zone id is found among that camera's currently
        // decoded zones.
        var hit = ZonesFor(framing.SourceId).FirstOrDefault(z => z.Id == framing.ZoneId);
        if (hit is not null) RecallZone(framing.SourceId, hit);
        call.Note("Pointed " + Label(framing.SourceId) + " at " + framing.MatchedName);
        return Task.FromResult(ControlResult.Ok(
            ("subject", framing.MatchedName), ("camera", Label(framing.SourceId))));
    }
}
