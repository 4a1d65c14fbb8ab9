/*
 * Acts as the studio's side of a producer connection. It builds a JSON status snapshot by taking
 * the status object from StudioCommands and adding scenes, overlays, audio, scripture, PTZ and
 * feature entries. It routes remote calls through the ControlServer, with settings and setup
 * patches as the write callback, and serializes the studio setup for sync: SetupSignature gives a
 * compact fingerprint and SetupPayload the full body. ApplySetupPatch merges incoming overlays and
 * scenes by id into the shared Studio instance S, which every method here reads or changes in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Control;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.Producers;

namespace PelvaLia.Core.State;

/// <summary>
/// The studio's side of the Content Producer bridge (see Producers/IProducerStudio.cs).
/// </summary>
public sealed class StudioProducerBridge : IProducerStudio
{
    private readonly StudioCommands _commands;
    private readonly ControlServer _server;
    private readonly Studio S;

    public StudioProducerBridge(Studio studio, StudioCommands commands, ControlServer server)
    {
        S = studio; _commands = commands; _server = server;
        // Read once at construction from a newly created options object, so this is that type's
        // default value and stays fixed for the bridge's lifetime.
        MaxMoveSeconds = new ControlServerOptions().MaxMoveSeconds;
    }

    public string StudioName => Environment.MachineName;

    // --- Encoding: raw uppercase id strings and Swift enum names.

    private static string Raw(Guid id) => id.ToString("D").ToUpperInvariant();

    /// <summary>
    /// Serializes the enum with the Swift settings options and trims the surrounding quotes, so the
    /// result is the bare string those options would write for the value.
    /// </summary>
    private static string EnumRaw<T>(T value) where T : struct, Enum =>
        JsonSerializer.Serialize(value, SwiftJson.SettingsOptions).Trim('"');

    public JsonObject Snapshot()
    {
        // Blocks on the async status call because Snapshot is synchronous; the returned object is
        // then amended and pruned in place rather than copied.
        JsonObject snapshot = _commands.StatusAsync().GetAwaiter().GetResult();

        var cameras = _commands.OrderedCameras();
        if (snapshot["cameras"] is JsonArray items)
        {
            foreach (JsonObject item in items.OfType<JsonObject>())
            {
                // Entries whose id does not parse get no ptz key; an id with no matching camera
                // gets false, because a null from FirstOrDefault does not equal true.
                if (Guid.TryParse(Jn.Str(item, "id"), out Guid id))
                {
                    item["ptz"] = cameras.FirstOrDefault(c => c.Id == id)?.PtzCapable == true;
                }
            }
        }

        var scenes = new JsonArray();
        foreach (StudioScene s in S.Scenes)
        {
            scenes.Add(new JsonObject
            {
                ["id"] = Raw(s.Id),
                ["name"] = s.Name,
                ["isActive"] = s.Id == S.ActiveSceneId,
            });
        }
        snapshot["scenes"] = scenes;

        var overlays = new JsonArray();
        foreach (Overlay o in S.Overlays)
        {
            var entry = new JsonObject
            {
                ["id"] = Raw(o.Id),
                ["name"] = o.Name,
                ["isVisible"] = S.IsOverlayVisible(o),
                ["type"] = EnumRaw(o.Type),
            };
            // Only lower thirds carry the two text fields, with missing text sent as an empty
            // string rather than null.
            if (o.Type == OverlayType.LowerThird)
            {
                entry["primary"] = o.PrimaryText ?? "";
                entry["secondary"] = o.SecondaryText ?? "";
            }
            overlays.Add(entry);
        }
        snapshot["overlays"] = overlays;

        snapshot["broadcastMuted"] = S.BroadcastMuted;

        var recent = new JsonArray();
        // The server is asked for its eight most recent actions.
        foreach (string action in _server.RecentActions(8))
        {
            recent.Add(action);
        }
        snapshot["recentActions"] = recent;

        snapshot["broadcast"] = new JsonObject
        {
            ["isBroadcasting"] = S.Broadcast?.IsBroadcasting == true,
            ["isStarting"] = S.Broadcast?.IsStarting == true,
            ["isPaused"] = S.Broadcast?.IsPaused == true,
        };
        // Recording pause is not tracked here, so isPaused is always reported as false.
        snapshot["recording"] = new JsonObject
        {
            ["isRecording"] = S.Recording?.IsRecording == true,
            ["isPaused"] = false,
        };
        // Which overlay TYPES exist here, plus the unlocked modules.
        var present = S.Overlays.Select(o => o.Type).ToHashSet();
        // Module flags come from unlock state, while the three overlay flags only say that an
        // overlay of that type exists, visible or not.
        snapshot["features"] = new JsonObject
        {
            ["ptz"] = cameras.Any(c => c.PtzCapable),
            ["sportsScoreboard"] = S.ModuleUnlocked("sportsScoreboard"),
            ["sportsReplay"] = S.ModuleUnlocked("sportsReplay"),
            ["commercialBreak"] = S.ModuleUnlocked("commercialBreak"),
            ["creatorEffects"] = S.ModuleUnlocked("creatorEffects"),
            ["cinematicMotion"] = S.ModuleUnlocked("cinematicMotion"),
            ["scripture"] = present.Contains(OverlayType.Scripture),
            ["ticker"] = present.Contains(OverlayType.Ticker),
            ["lowerThird"] = present.Contains(OverlayType.LowerThird),
        };

        // Live mix. The levels are reported as zeroes: sources are not metered here.
        var audioSources = new JsonArray();
        foreach (ControlCamera camera in cameras)
        {
            audioSources.Add(new JsonObject
            {
                ["id"] = Raw(camera.Id),
                ["name"] = camera.Label,
                ["volume"] = S.Settings.SourceVolumes.GetValueOrDefault(camera.Id, 1f),
                ["level"] = 0,
            });
        }
        snapshot["audio"] = new JsonObject
        {
            ["master"] = S.MasterVolume,
            ["levelLeft"] = 0,
            ["levelRight"] = 0,
            ["lowCut"] = S.Settings.LowCutEnabled,
            ["echoCancellation"] = S.Settings.EchoCancellationEnabled,
            ["sources"] = audioSources,
            ["running"] = S.AudioEngine?.IsRunning == true,
            ["inputDevice"] = S.AudioEngine?.SelectedName,
        };

        // Scripture panel state: the visible scripture overlay, else the first one.
        // Distinct from features.scripture, which only says a scripture overlay exists.
        Overlay? scripture = S.Overlays.FirstOrDefault(
                o => o.Type == OverlayType.Scripture && S.IsOverlayVisible(o))
            ?? S.Overlays.FirstOrDefault(o => o.Type == OverlayType.Scripture);
        // With no scripture overlay at all, visible is false and reference and version are empty
        // strings.
        snapshot["scripture"] = new JsonObject
        {
            ["visible"] = scripture is not null && S.IsOverlayVisible(scripture),
            ["reference"] = scripture?.ScriptureReference ?? "",
            ["version"] = scripture?.ScriptureVersion ?? "",
            ["autoDetect"] = S.Settings.ScriptureAutoDetectEnabled,
        };

        // PTZ cameras as {cameras:[{id, label, number}]}, numbered by their position
        // in the camera order.
        var numbers = new JsonArray();
        // The counter advances for every camera, so PTZ numbers can skip: in the order [A non-PTZ,
        // B PTZ, C PTZ], B gets 2 and C gets 3, and A is left out.
        int number = 0;
        foreach (ControlCamera camera in cameras)
        {
            number++;
            if (camera.PtzCapable)
            {
                numbers.Add(new JsonObject { ["id"] = Raw(camera.Id), ["label"] = camera.Label, ["number"] = number });
            }
        }
        snapshot["ptz"] = new JsonObject { ["cameras"] = numbers };

        // Cleared and retired keys.
        snapshot["ticker"] = null;
        // The ticker key stays present with a JSON null, while these three keys are removed
        // entirely from the snapshot.
        foreach (string retired in new[] { "session", "ndiSources", "companionCameras" })
        {
            snapshot.Remove(retired);
        }
        return snapshot;
    }

    public Task<JsonObject> ExecuteAsync(string method, JsonObject parameters,
        string producerName, IReadOnlySet<string> allowedMethods)
    {
        // LeadOnly is passed as the callback for writes; any method other than settings_patch that
        // reaches it is treated as a setup patch.
        return _server.ExecuteRemoteProducerAsync(
            method, parameters, producerName, allowedMethods, LeadOnly);
    }

    /// <summary>Patch settings, or else patch the setup — the only producer writes.</summary>
    private JsonObject LeadOnly(string method, JsonObject p) =>
        method == "settings_patch" ? ApplySettingsPatch(p) : ApplySetupPatch(p);

    public JsonObject ApplySettingsPatch(JsonObject p)
    {
        JsonObject? patch = Jn.Obj(p, "settings");
        // A missing or empty settings object fails before anything is applied.
        if (patch is null || patch.Count == 0)
        {
            return ControlEnvelope.Failure("bad_params", "settings is required.");
        }

        // AdoptPatch applies only keys that pass RemoteStudioPatch.IsShared and returns their
        // names; if none apply, nothing changes and SettingsChanged is not raised.
        IReadOnlyList<string> applied = S.Settings.AdoptPatch(patch, RemoteStudioPatch.IsShared);
        if (applied.Count == 0)
        {
            return ControlEnvelope.Failure("bad_settings", "None of those settings exist in this PelvaLia.");
        }

        S.SettingsChanged();
        var names = new JsonArray();
        foreach (string name in applied)
        {
            names.Add(name);
        }
        return ControlEnvelope.Success(new JsonObject { ["settings"] = names });
    }

    /// <summary>Camera ids in control order.</summary>
    public IReadOnlyList<Guid> CameraIds() => _commands.OrderedCameras().Select(c => c.Id).ToList();

    public async Task<byte[]?> CameraPreviewJpegAsync(Guid sourceId, int maxBytes)
    {
        var encode = S.ProducerJpeg;
        // Returns null when no JPEG encoder is set or the source has no frame to copy.
        if (encode is null ||
            S.Source(sourceId)?.LatestFrame?.ReadCpuCopy() is not { } frame)
        {
            return null;
        }
        // Widths shrink by a quarter with integer division: 320, 240, 180, 135, 101, then 75 ends
        // the loop. With two qualities each, that is up to ten encodes. The first result within
        // maxBytes is returned, and null if none fits.
        for (int width = 320; width >= 80; width = width * 3 / 4)
        {
            // Quality steps down within a size too.
            foreach (double quality in new[] { 0.5, 0.35 })
            {
                byte[]? bytes = await encode(frame, width, quality);
                if (bytes is not null && bytes.Length <= maxBytes)
                {
                    return bytes;
                }
            }
        }
        return null;
    }

    /// <summary>No named camera movements on this end; always empty.</summary>
    public JsonArray Movements() => new();

    public IReadOnlyList<string> ScriptureVersions
    {
        get
        {
            var versions = new List<string>();
            // Builds a new list on each get, so callers can't change the known version set through
            // it.
            versions.AddRange(Scripture.BibleVersionInfo.Known.Select(v => v.Id));
            return versions;
        }
    }

    public double MaxMoveSeconds { get; }

    // --- Setup sync: this studio's scenes, overlays, cameras and settings.

    private static string CameraType(string kind) => kind switch
    {
        "screen" => "screenCapture",
        "local" => "local",
        "companion" => "companion",
        _ => "ndi",
    };

    private IEnumerable<(ControlCamera Camera, int Number)> SetupCameras()
    {
        // Numbers come from S.Cameras by id; an ordered camera missing there gets 0. ToDictionary
        // throws if S.Cameras holds a duplicate id.
        var numbers = S.Cameras.ToDictionary(c => c.Id, c => c.Number);
        return _commands.OrderedCameras()
            .Select(c => (c, numbers.GetValueOrDefault(c.Id)));
    }

    /// <summary>
    /// Scene weight counts non-override sources plus overlays. Each camera's tag is its label,
    /// number and a p for PTZ, e.g. Wide#2p, so a change to any of these shows up in the inputs to
    /// the signature.
    /// </summary>
    public string SetupSignature() => SetupWire.Signature(
        S.Scenes.Select(s => (Raw(s.Id), s.Name, s.Sources.Count(x => !x.IsOverride) + s.Overlays.Count)),
        S.Overlays.Select(o => (Raw(o.Id), o.Name)),
        SetupCameras().Select(c => (Raw(c.Camera.Id), c.Camera.Name,
            $"{c.Camera.Label}#{c.Number}{(c.Camera.PtzCapable ? "p" : "")}")));

    public byte[] SetupPayload()
    {
        // Swift encoding: dates as seconds since the 2001 reference date.
        var options = SwiftJson.Create(SwiftDateStyle.ReferenceSeconds);
        // Camera kinds map to Swift type names, and any unrecognised kind becomes ndi.
        var cameras = new JsonArray();
        foreach ((ControlCamera camera, int number) in SetupCameras())
        {
            cameras.Add(new JsonObject
            {
                ["id"] = Raw(camera.Id),
                ["name"] = camera.Name,
                ["type"] = CameraType(camera.Kind),
                ["number"] = number,
                ["label"] = camera.Label,
                ["hasPTZ"] = camera.PtzCapable,
            });
        }
        // The settings blob, encoded with the same options, with secrets stripped.
        JsonObject withoutSecrets =
            SetupWire.WithoutSecrets(S.Settings.Encode(options));
        // settingsJSON is a JSON string nested inside the body, not an object, and activeSceneId
        // is added only when a scene is active.
        var body = new JsonObject
        {
            ["version"] = 1,
            ["scenes"] = JsonSerializer.SerializeToNode(S.Scenes.ToList(), options),
            ["overlays"] = JsonSerializer.SerializeToNode(S.Overlays.ToList(), options),
            ["cameras"] = cameras,
            ["settingsJSON"] = withoutSecrets.ToJsonString(),
        };
        if (S.ActiveSceneId is { } active)
        {
            body["activeSceneId"] = Raw(active);
        }
        // The body is sent as UTF-8 JSON bytes.
        return Encoding.UTF8.GetBytes(body.ToJsonString());
    }

    /// <summary>Decodes each array element as <typeparamref name="T"/>, skipping those that fail.</summary>
    internal static IEnumerable<T> Decoded<T>(JsonNode? items, JsonSerializerOptions options) where T : class
    {
        // A non-array input yields nothing. Null elements, null results and elements that throw
        // one of the three caught exception types are skipped; other exceptions still propagate.
        foreach (JsonNode? node in items as JsonArray ?? new JsonArray())
        {
            T? value = null;
            try
            {
                value = node is null ? null : JsonSerializer.Deserialize<T>(node, options);
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
            {
            }
            if (value is not null)
            {
                yield return value;
            }
        }
    }

    internal static HashSet<Guid> Ids(JsonNode? node)
    {
        var set = new HashSet<Guid>();
        // Strings that don't parse become Guid.Empty and are dropped, and duplicate ids collapse
        // in the set.
        foreach (Guid id in (node as JsonArray ?? new JsonArray())
            .Select(n => Guid.TryParse(n?.GetValue<string>(), out Guid g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty))
        {
            set.Add(id);
        }
        return set;
    }

    /// <summary>
    /// Patches the setup in place, matched by id: adds or replaces overlays and scenes and
    /// removes the listed ones. Visibility and override sources stay as they are here.
    /// </summary>
    public JsonObject ApplySetupPatch(JsonObject p)
    {
        var options = SwiftJson.SettingsOptions;
        var changed = new List<string>();

        foreach (Overlay overlay in Decoded<Overlay>(p["overlays"], options))
        {
            // Matching is by id against a copied list; a match is replaced in place at the same
            // index, and an unknown id is appended.
            int at = S.Overlays.ToList().FindIndex(o => o.Id == overlay.Id);
            if (at >= 0)
            {
                overlay.IsVisible = S.Overlays[at].IsVisible; // visibility stays as it is here
                S.Overlays[at] = overlay;
            }
            else
            {
                S.Overlays.Add(overlay);
            }
            // Both added and replaced overlays are reported by their incoming name.
            changed.Add(overlay.Name);
        }
        foreach (Guid gone in Ids(p["removedOverlays"]))
        {
            Overlay? overlay = S.OverlayById(gone);
            // The name is taken before removal; an id is reported only if it was found and
            // RemoveOverlay returned true. Removals run after additions, so an id in both lists
            // ends up removed.
            if (overlay is not null && S.RemoveOverlay(gone))
            {
                changed.Add($"{overlay.Name} removed");
            }
        }

        foreach (StudioScene scene in Decoded<StudioScene>(p["scenes"], options))
        {
            int at = S.Scenes.ToList().FindIndex(s => s.Id == scene.Id);
            if (at >= 0)
            {
                // For each overlay id, the first local entry's visibility wins, and overlays new
                // to this scene keep their incoming visibility.
                StudioScene current = S.Scenes[at];
                // Keep this studio's per-scene overlay visibility.
                Dictionary<Guid, bool> readyByOverlay = current.Overlays
                    .GroupBy(o => o.OverlayId)
                    .ToDictionary(g => g.Key, g => g.First().IsVisible);
                foreach (SceneOverlay o in scene.Overlays)
                {
                    if (readyByOverlay.TryGetValue(o.OverlayId, out bool ready))
                    {
                        o.IsVisible = ready;
                    }
                }
                // The incoming non-override sources, then this studio's override sources.
                scene.Sources =
                [
                    ..scene.Sources.Where(s => !s.IsOverride),
                    ..current.Sources.Where(s => s.IsOverride),
                ];
                // The incoming scene object replaces the local one, so local override sources
                // survive only through the merge just above.
                S.Scenes[at] = scene;
            }
            else
            {
                S.Scenes.Add(scene);
            }
            changed.Add(scene.Name);
        }
        // Scene removals follow the same rule as overlay removals and run after the scene
        // additions.
        foreach (Guid gone in Ids(p["removedScenes"]))
        {
            StudioScene? scene = S.SceneById(gone);
            if (scene is not null && S.RemoveScene(gone))
            {
                changed.Add($"{scene.Name} removed");
            }
        }

        var names = new JsonArray();
        foreach (string name in changed)
        {
            names.Add(name);
        }
        // Autosave runs only when something changed, but success is returned even for an empty
        // patch, with an empty changed list.
        if (changed.Count > 0)
        {
            S.TriggerAutosave();
        }
        return ControlEnvelope.Success(new JsonObject { ["changed"] = names });
    }
}
