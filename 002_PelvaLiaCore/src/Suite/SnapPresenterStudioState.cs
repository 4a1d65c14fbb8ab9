/*
 * Builds JSON snapshots of a Studio for the presenter UI. Build collects each distinct source
 * across all scenes and describes it as a camera with its name, PTZ presets, named stage zones,
 * unavailable movements and tracking options. It then adds sorted lists of roles, scenes, audio
 * profiles, voices, shot types and movements. Timers reports pause state and broadcast and
 * recording start times. The only state kept between calls is the broadcast start time, which is
 * first set by whichever Timers call sees broadcasting, so its accuracy depends on how often
 * Timers is polled.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.Suite;

/// <summary>StudioAgent's inventory for SnapPresenter's UI.</summary>
public sealed class SnapPresenterStudioState
{
    private readonly Studio s;
    private DateTimeOffset? _broadcastStartedAt;

    public SnapPresenterStudioState(Studio s) => this.s = s;

    /// <summary>
    /// Gives Unix seconds with millisecond precision, so 1500 ms after the epoch becomes 1.5.
    /// </summary>
    private static double Unix(DateTimeOffset t) => t.ToUnixTimeMilliseconds() / 1000.0;

    private static JsonArray Strings(IEnumerable<string> values)
        => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

    /// <summary>Cues and names use the camera's saved display name so every report names the same camera.
    /// The saved device name, then a scene's camera name, are only fallbacks if settings lack that entry.</summary>
    private string CueName(Guid id, string? device)
    {
        var saved = s.Settings.CameraDisplayName(id);
        // A saved name of "Unassigned" counts as no name, so the lookup moves on to the fallbacks.
        if (saved.Length > 0 && saved != "Unassigned") return saved;
        if (device is { Length: > 0 }) return device;
        // Consider every scene, never just the selected or top one — another scene's editor
        // can be the only place the person had written this source's name.
        foreach (var scene in s.Scenes)
            foreach (var source in scene.Sources.Where(x => x.SourceId == id))
                if (source.CameraName is { Length: > 0 } name) return name;
        // Last fallback uses the first four characters of the id's uppercase D form, so an id
        // whose D form starts 3f2a9c1e is named "Camera 3F2A".
        return "Camera " + id.ToString("D").ToUpperInvariant()[..4];
    }

    public JsonObject Build()
    {
        var settings = s.Settings;
        // The list keeps each source once, in order of first appearance, so the cameras array
        // follows scene order.
        var sources = new List<Guid>();
        foreach (var scene in s.Scenes)
            foreach (var source in scene.Sources)
                if (!sources.Contains(source.SourceId)) sources.Add(source.SourceId);

        var movements = s.Movements.Resolved().ToList();
        var cameras = new JsonArray();
        foreach (var id in sources)
        {
            var saved = settings.SavedSourceNames.GetValueOrDefault(id);
            // The saved source name is passed as the device name, so it is tried before any
            // scene's camera name.
            var device = saved;
            var cueName = CueName(id, device);
            // Without a PTZ controller or a state for this source, the camera reports an empty
            // presets array.
            var ptz = s.Ptz?.State(id)?.Presets ?? [];
            var presets = new JsonArray(ptz.Select(p => (JsonNode?)new JsonObject
            {
                ["id"] = p.Id.ToString("D").ToUpperInvariant(),
                ["name"] = p.Name,
                ["index"] = p.PresetIndex,
            }).ToArray());
            // Name + preset slot for every camera-positioned stage zone of this source, across
            // every scene.
            var zonePresets = new Dictionary<Guid, (string Name, int? Slot)>();
            // Zones without a name are skipped. If several sources decode the same zone id, the
            // last one visited wins.
            foreach (var scene in s.Scenes)
                foreach (var source in scene.Sources.Where(x => x.SourceId == id))
                    foreach (var zone in StudioCueHost.Decode(source))
                        if (zone.Name is { Length: > 0 } name)
                            zonePresets[zone.Id] = (name, zone.PresetSlot);
            // Sorting by name with ordinal comparison keeps the output order stable between
            // snapshots.
            var zonePresetArray = new JsonArray(zonePresets
                .OrderBy(z => z.Value.Name, StringComparer.Ordinal)
                .Select(z =>
                {
                    var zoneEntry = new JsonObject
                    {
                        ["id"] = z.Key.ToString("D").ToUpperInvariant(),
                        ["name"] = z.Value.Name,
                    };
                    // presetSlot is left out entirely, not sent as null, when the zone has no
                    // slot.
                    if (z.Value.Slot is { } slot) zoneEntry["presetSlot"] = slot;
                    return (JsonNode?)zoneEntry;
                })
                .ToArray());
            var entry = new JsonObject
            {
                ["id"] = id.ToString("D").ToUpperInvariant(),
                ["name"] = cueName,
                ["isPTZ"] = s.Ptz?.IsPtzCapable(id) ?? false,
                ["presets"] = presets,
                ["zonePresets"] = zonePresetArray,
                ["number"] = settings.SourceCameraNumbers.GetValueOrDefault(id),
            };
            // device is sent only when it adds information, meaning it is non-empty and differs
            // from the displayed name.
            if (device is { Length: > 0 } && device != cueName) entry["device"] = device;
            if (s.Ptz != null)
            {
                // Only movements reported as Unavailable are listed. Any other availability result
                // leaves the movement out.
                var unavailable = movements.Where(m => s.Ptz.Availability(m.Requirements, id).Availability
                                                       == MovementAvailability.Unavailable).ToList();
                if (unavailable.Count > 0) entry["unavailableMovements"] = Strings(unavailable.Select(m => m.Id));
                if (s.Ptz.ObsbotModelFor(id) is { } model)
                {
                    // Any model other than Tail2 is reported as "tailAir".
                    entry["tracking"] = model == ObsbotModel.Tail2 ? "tail2" : "tailAir";
                    entry["trackingName"] = ObsbotInfo.DisplayName(model);
                    // Distinct is applied because several track modes can share one raw value.
                    entry["trackingModes"] = Strings(Enum.GetValues<ObsbotTrackMode>()
                        .Where(m => ObsbotInfo.SupportedModel(m) == model)
                        .Select(ObsbotInfo.RawValue).Distinct());
                    entry["trackingSpeeds"] = Strings(Enum.GetValues<ObsbotTrackSpeed>()
                        .Where(sp => ObsbotInfo.SupportedModel(sp) == model)
                        .Select(sp => sp.ToString().ToUpperInvariant()));
                }
            }
            cameras.Add(entry);
        }

        // The same sorted role names are sent as both "roles" and "cameraGroups".
        var cameraRoles = s.Settings.CameraRoleMembers.Keys.Order(StringComparer.Ordinal).ToList();
        return new JsonObject
        {
            ["type"] = "studioState",
            ["cameras"] = cameras,
            ["roles"] = Strings(cameraRoles),
            ["scenes"] = Strings(s.Scenes.Select(x => x.Name).Order(StringComparer.Ordinal)),
            ["audioProfiles"] = Strings(CueAudioLibrary.BuiltInNames
                .Concat(settings.AudioProfilesByName.Keys).Distinct().Order(StringComparer.Ordinal)),
            ["voices"] = Strings(VoiceAdjustment.ReadAll(settings).Values.Select(v => v.Name)
                .Order(StringComparer.Ordinal)),
            ["cameraGroups"] = Strings(cameraRoles),
            ["shotTypes"] = Strings(Enum.GetValues<CameraShotType>().Select(CameraShotTypeInfo.Raw)),
            ["movements"] = new JsonArray(movements.Select(m => (JsonNode?)new JsonObject
            {
                ["id"] = m.Id,
                ["name"] = m.Name,
                ["summary"] = m.Summary,
                ["pack"] = CamelEnumConverter<MovementPack>.Name(m.Pack),
                ["seconds"] = CameraMovement.Duration(m, settings.MovementPresetSettleSeconds),
                ["timings"] = Strings(m.SupportedTimings.Select(CueExecutor.CueToken)),
            }).ToArray()),
            ["timestamp"] = Unix(DateTimeOffset.UtcNow),
        };
    }

    public JsonObject Timers()
    {
        var timers = new JsonObject
        {
            ["type"] = "studioTimers",
            ["recordingPaused"] = s.Recording?.State == RecordingState.Paused,
            ["timestamp"] = Unix(DateTimeOffset.UtcNow),
        };
        if (s.Broadcast?.IsBroadcasting == true)
        {
            // The ??= keeps the first time broadcasting was seen. It resets only when a call sees
            // broadcasting has stopped.
            _broadcastStartedAt ??= DateTimeOffset.UtcNow;
            timers["broadcastStartedAt"] = Unix(_broadcastStartedAt.Value);
        }
        else _broadcastStartedAt = null;
        // An Unspecified start time is treated as local time, because constructing a
        // DateTimeOffset from it requires knowing its offset. Utc and Local kinds keep their own
        // kind.
        if (s.Recording is { IsRecording: true } rec)
            timers["recordingStartedAt"] = Unix(new DateTimeOffset(
                DateTime.SpecifyKind(
                    rec.StartTime,
                    rec.StartTime.Kind == DateTimeKind.Unspecified ? DateTimeKind.Local : rec.StartTime.Kind)));
        return timers;
    }
}
