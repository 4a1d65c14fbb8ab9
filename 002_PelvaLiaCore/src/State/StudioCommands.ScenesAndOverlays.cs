/*
 * Lets a control client probe a camera's PTZ motion, list and edit scenes, change which cameras
 * the current scene or the AutoScene holds, and run overlay commands, all against the live Studio.
 * Scene commands first find their target scene, change the Studio's own objects, and most then
 * call TriggerAutosave so the change is saved. Overlay commands are passed to a single
 * OverlayControlCommands that is created the first time one is used. Every method returns a
 * ControlResult: name/value pairs on success, or a short code plus a message on failure.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Control;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.State;

/// <summary>
/// The studio's control surface.
///
/// This is the bridge between <see cref="IStudioCommands"/> — the interface
/// the control server calls — and <see cref="Studio"/>, which owns the
/// scenes, the cameras and the UI.
///
/// <para>Scenes, sources and overlays are read from and written to the
/// studio itself; no cached copy is kept here.</para>
/// </summary>
public sealed partial class StudioCommands : IStudioCommands
{
    /// <summary>
    /// Runs three guards in order before anything moves: a PTZ subsystem exists, the camera reports
    /// PTZ, and the camera is safe to probe. Only then is the probe awaited, and a null profile is
    /// reported as probe_failed.
    /// </summary>
    public async Task<ControlResult> PtzCapabilityTest(ControlCall call, ControlCamera camera)
    {
        // NoPtz yields a ready-made failure when it has one, and that failure is returned
        // unchanged.
        if (NoPtz() is { } none) return none;
        if (!S.Ptz.IsPtzCapable(camera.Id))
            return ControlResult.Fail("not_ptz", $"{Label(camera.Id)} does not report PTZ control.");
        // The safety check comes after the capability check, so a camera without PTZ reports
        // not_ptz even when it is on air.
        if (!S.Ptz.IsSafeToProbe(camera.Id))
            return ControlResult.Fail("not_safe", $"Capability tests move the camera. {Label(camera.Id)} is on air, on deck, or the studio is recording or broadcasting.");

        // The note is recorded before the awaited probe starts, so the warning that the camera
        // will move comes before the motion.
        call.Note($"Running motion calibration on {Label(camera.Id)} — it will move");
        var profile = await S.Ptz.ProbeCapabilityAsync(camera.Id, operatorRequested: true);
        if (profile is null)
            return ControlResult.Fail("probe_failed", "Motion calibration did not complete. The camera was returned to its starting position.");

        // Each Skipped entry is cast to JsonNode? so the array can be passed to the JsonArray
        // constructor.
        return ControlResult.Ok(
            ("camera", Label(camera.Id)),
            ("completeness", profile.Completeness),
            ("distinctPanSteps", profile.DistinctPanSteps),
            ("distinctZoomSteps", profile.DistinctZoomSteps),
            ("rampsInternally", profile.RampsInternally),
            ("safeCommandHz", profile.SafeCommandHz),
            ("skipped", new JsonArray(profile.Skipped.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray())));
    }

    public Task<ControlResult> PtzCapabilityCancel(ControlCall call)
    {
        // The null-conditional call means this succeeds even with no PTZ subsystem, and cancelled
        // is true whether or not a probe was running.
        S.Ptz?.CancelCapabilityProbe();
        return Task.FromResult(ControlResult.Ok(("cancelled", true)));
    }

    public Task<ControlResult> PtzCapabilityPending(ControlCall call)
    {
        if (NoPtz() is { } none) return Task.FromResult(none);
        // Pending probes are shown as camera labels, and measured profile keys are sorted with
        // Order() so the list comes out in the same order each time.
        return Task.FromResult(ControlResult.Ok(
            ("probing", S.Ptz.IsProbingCapability),
            ("pending", new JsonArray(S.Ptz.PendingCapabilityProbes.Select(i => (JsonNode?)JsonValue.Create(Label(i))).ToArray())),
            ("measured", new JsonArray(S.Ptz.CapabilityProfiles.Keys.Order().Select(k => (JsonNode?)JsonValue.Create(k)!).ToArray()))));
    }
    /// <summary>
    /// Created on first use and cached in _overlayCommands; all the overlay methods below forward
    /// to this one instance.
    /// </summary>
    private OverlayControlCommands Ov => _overlayCommands ??= new OverlayControlCommands(S);

    /// <summary>
    /// Makes three case-insensitive passes, each taking the first scene in S.Scenes order: exact
    /// raw id, then exact name, then name containing the needle. For example, "cam" with scenes
    /// "Camera 1" and "Wide cam" matches neither exactly and returns "Camera 1". A null or empty
    /// needle returns null.
    /// </summary>
    private StudioScene? ResolveScene(string needle) =>
        string.IsNullOrEmpty(needle) ? null : S.Scenes.FirstOrDefault(s => string.Equals(Raw(s.Id), needle, StringComparison.OrdinalIgnoreCase))
            ?? S.Scenes.FirstOrDefault(s => string.Equals(s.Name, needle, StringComparison.OrdinalIgnoreCase))
            ?? S.Scenes.FirstOrDefault(s => s.Name.Contains(needle, StringComparison.OrdinalIgnoreCase));

    private static ControlResult NoScene(string message = "No scene matches that.") =>
        ControlResult.Fail("unknown_scene", message);

    /// <summary>The scene SwitcherPanel.ActivateScene keeps on air — the one
    /// a scene buttonbox key stands in for.</summary>
    private StudioScene? AutoScene() =>
        S.Scenes.FirstOrDefault(s => s.IsAutoScene && !ProgrammeTargetInfo.IsVertical(s.CanvasTarget));

    // ------------------------------------------------------------ scenes

    public Task<ControlResult> Scenes(ControlCall call)
    {
        var arr = new JsonArray();
        foreach (var s in S.Scenes)
        {
            // isActive is true only when ActiveSceneId has a value equal to this scene's id.
            arr.Add(new JsonObject
            {
                ["id"] = Raw(s.Id),
                ["name"] = s.Name,
                ["isActive"] = S.ActiveSceneId is Guid a && s.Id == a,
                ["isAutoScene"] = s.IsAutoScene,
                ["isLocked"] = s.IsLocked,
                ["shortcut"] = s.KeyboardShortcut ?? "",
                ["sources"] = s.Sources.Count,
                ["overlays"] = s.Overlays.Count,
                // Raw, not DisplayName, so a client can send the value back
                // unchanged.
                ["transition"] = ProgramTransitionTypeInfo.RawValue(s.TransitionType),
                ["transitionFollowsDefault"] = s.TransitionFollowsDefault,
                ["crossfadeSeconds"] = s.CrossfadeDuration,
            });
        }
        return Task.FromResult(ControlResult.Ok(("scenes", arr)));
    }

    public Task<ControlResult> SceneActivate(ControlCall call, string scene, bool force)
    {
        var sc = ResolveScene(scene);
        if (sc is null) return Task.FromResult(NoScene("No scene matches that name or id."));
        // With force set, ActivationBlock is never consulted and the scene is activated even if
        // none of its cameras has a picture.
        if (!force && ActivationBlock(S, sc) is { } why)
            return Task.FromResult(ControlResult.Fail("scene_blocked", why));
        S.ActivateScene(sc.Id);
        call.Note($"Activated scene {sc.Name}");
        return Task.FromResult(ControlResult.Ok(("activated", sc.Name)));
    }

    /// <summary>
    /// Whether SwitcherPanel.ActivateScene goes straight to air.
    ///
    /// It does unless <b>every</b> source this scene has switched on is
    /// unusable. A source that is just connecting beside one that is live is
    /// deliberately not a reason to hold back. The empty cases are excluded
    /// too, so a scene with nothing wired into it never announces a
    /// blackout.
    /// </summary>
    internal static string? ActivationBlock(Studio studio, StudioScene scene)
    {
        // The AutoScene and scenes with no sources are never blocked.
        if (scene.IsAutoScene || scene.Sources.Count == 0) return null;

        // Hidden sources are ignored, and each visible source is mapped through ResolveSourceId
        // before its usability is checked.
        var visible = scene.Sources
            .Where(s => s.IsVisible)
            .Select(studio.ResolveSourceId)
            .ToList();
        // One usable source is enough to allow activation. For example, with one camera connecting
        // and one live, Any returns true and the result is null. A scene whose sources are all
        // hidden is also allowed.
        if (visible.Count == 0 || visible.Any(studio.IsSourceUsable)) return null;
        // When no scene is active, activation is allowed even if every visible camera has no
        // picture.
        if (studio.ActiveScene is null) return null;
        return "None of that scene's cameras has a picture right now.";
    }

    public Task<ControlResult> SceneCanActivate(ControlCall call, string scene)
    {
        var sc = ResolveScene(scene);
        if (sc is null) return Task.FromResult(NoScene("No scene matches that."));
        // Uses the same check SceneActivate makes without force. reason is empty when activation
        // is allowed.
        var why = ActivationBlock(S, sc);
        return Task.FromResult(ControlResult.Ok(("scene", sc.Name), ("canActivate", why is null), ("reason", why ?? "")));
    }

    public Task<ControlResult> SceneDelete(ControlCall call, string scene)
    {
        var sc = ResolveScene(scene);
        if (sc is null) return Task.FromResult(NoScene("No scene matches that."));
        // Delete-protected scenes are refused before anything is removed.
        if (sc.IsDeleteProtected)
            return Task.FromResult(ControlResult.Fail("protected", "The AutoScene cannot be deleted."));
        // The name is kept before RemoveScene so the note and the result can still use it.
        var name = sc.Name;
        S.RemoveScene(sc.Id);
        call.Note($"Deleted scene {name}");
        return Task.FromResult(ControlResult.Ok(("deleted", name)));
    }

    public Task<ControlResult> SceneRename(ControlCall call, string scene, string name)
    {
        var sc = ResolveScene(scene);
        // An unresolved scene and an empty name both return bad_params rather than unknown_scene.
        if (sc is null || name.Length == 0)
            return Task.FromResult(ControlResult.Fail("bad_params", "scene and name are both required."));
        var from = sc.Name;
        sc.Name = name;
        S.TriggerAutosave();
        return Task.FromResult(ControlResult.Ok(("renamed", new JsonObject { ["from"] = from, ["to"] = name })));
    }

    public Task<ControlResult> SceneShortcut(ControlCall call, string scene, string shortcut)
    {
        var sc = ResolveScene(scene);
        if (sc is null) return Task.FromResult(NoScene("No scene matches that."));

        // A null shortcut, or one that Normalize rejects, goes to the else branch and clears the
        // scene's shortcut.
        if (shortcut is not null && OverlayShortcuts.Normalize(shortcut) is { } key)
        {
            // This scene is left out of the search, so giving a scene the key it already has is
            // not a conflict.
            var other = S.Scenes.FirstOrDefault(x => x != sc
                && OverlayShortcuts.Normalize(x.KeyboardShortcut) == key);
            // Scenes were already checked above without this scene. Passing an empty scene list to
            // OwnerName leaves it only overlays to match, so it cannot report this scene as the
            // owner.
            var owner = other is not null
                ? "Scene: " + other.Name
                : OverlayShortcuts.OwnerName(key, Array.Empty<StudioScene>(), S.Overlays, null);
            if (owner is not null)
                return Task.FromResult(ControlResult.Fail("shortcut_taken",
                    $"{shortcut} is already used by {owner}."));
            // Reserved keys are refused even when nothing else uses them.
            if (Profiles.ProfileLoader.ReservedShortcuts.Contains(key))
                return Task.FromResult(ControlResult.Fail("shortcut_taken", $"{shortcut} is reserved; loading a profile clears it."));
            // The normalized key is stored, and later lookups compare normalized forms.
            sc.KeyboardShortcut = key;
        }
        else sc.KeyboardShortcut = null;

        S.TriggerAutosave();
        return Task.FromResult(ControlResult.Ok(("scene", sc.Name), ("shortcut", sc.KeyboardShortcut ?? "")));
    }

    public Task<ControlResult> SceneByShortcut(ControlCall call, string shortcut)
    {
        var key = OverlayShortcuts.Normalize(shortcut);
        // Keys are compared after normalizing both sides. The scene found here is activated
        // without consulting ActivationBlock.
        var sc = key is null ? null
            : S.Scenes.FirstOrDefault(s => OverlayShortcuts.Normalize(s.KeyboardShortcut) == key);
        if (sc is null) return Task.FromResult(ControlResult.Fail("no_scene", $"No scene uses {shortcut}."));

        S.ActivateScene(sc.Id);
        call.Note($"Activated the scene on {shortcut}");
        return Task.FromResult(ControlResult.Ok(("shortcut", shortcut)));
    }

    public Task<ControlResult> SceneTransition(ControlCall call, string scene,
        double? seconds, string? type)
    {
        var sc = ResolveScene(scene);
        if (sc is null) return Task.FromResult(NoScene("No scene matches that."));

        // Duration is clamped to 0–3 seconds: 5 becomes 3, and -1 becomes 0.
        if (seconds is { } sec) sc.CrossfadeDuration = Math.Clamp(sec, 0, 3);
        if (type is not null)
        {
            // "default" only sets TransitionFollowsDefault and leaves TransitionType as it is. A
            // type string that neither matches nor parses is ignored, and the call still saves and
            // returns Ok.
            if (type == "default")
                sc.TransitionFollowsDefault = true;
            else if (ProgramTransitionTypeInfo.TryParse(type, out var t))
            {
                sc.TransitionType = t;
                sc.TransitionFollowsDefault = false;
            }
        }
        S.TriggerAutosave();
        return Task.FromResult(ControlResult.Ok(
            ("scene", sc.Name),
            ("transition", ProgramTransitionTypeInfo.RawValue(sc.TransitionType)),
            ("transitionFollowsDefault", sc.TransitionFollowsDefault),
            ("crossfadeSeconds", sc.CrossfadeDuration)));
    }

    public Task<ControlResult> SceneNextShortcut(ControlCall call)
        => Task.FromResult(ControlResult.Ok(("shortcut",
            OverlayShortcuts.NextFree(S.Scenes, S.Overlays) ?? "")));

    public Task<ControlResult> SceneAddSource(ControlCall call, ControlCamera camera)
    {
        var sc = S.ActiveScene;
        // If there is no active scene, or the camera is already in it, nothing changes, but the
        // note and the Ok result are still returned.
        if (sc is not null && sc.Sources.All(x => x.SourceId != camera.Id))
        {
            // The new source is placed above every existing one: Z-indexes 0 and 2 give 3, and an
            // empty scene gives 0.
            sc.Sources.Add(new SceneSource
            {
                SourceId = camera.Id,
                ZIndex = sc.Sources.Count == 0 ? 0 : sc.Sources.Max(x => x.ZIndex) + 1,
            });
            S.TriggerAutosave();
        }
        call.Note($"Added {Label(camera.Id)} to the current scene");
        return Task.FromResult(ControlResult.Ok(("added", Label(camera.Id))));
    }

    public Task<ControlResult> SceneRemoveSource(ControlCall call, ControlCamera camera)
    {
        var sc = S.ActiveScene;
        // Autosave runs only when at least one entry was removed.
        if (sc is not null && sc.Sources.RemoveAll(x => x.SourceId == camera.Id) > 0)
            S.TriggerAutosave();
        call.Note($"Removed {Label(camera.Id)} from the current scene");
        return Task.FromResult(ControlResult.Ok(("removed", Label(camera.Id))));
    }

    public Task<ControlResult> SceneToggleSource(ControlCall call, ControlCamera camera)
    {
        // If there is no active scene, or the camera is not in it, nothing changes and visible is
        // reported as false.
        var sc = S.ActiveScene?.Sources.FirstOrDefault(x => x.SourceId == camera.Id);
        if (sc is not null)
        {
            sc.IsVisible = !sc.IsVisible;
            S.TriggerAutosave();
        }
        return Task.FromResult(ControlResult.Ok(("camera", Label(camera.Id)), ("visible", sc?.IsVisible ?? false)));
    }

    public Task<ControlResult> AutoSceneAdd(ControlCall call, ControlCamera camera)
    {
        // AutoScene() skips scenes on a vertical canvas target. If no AutoScene is found, the add
        // is skipped but autosave and the Ok result still happen.
        AutoScene()?.AddSourceToAutoScene(camera.Id);
        S.TriggerAutosave();
        call.Note($"Added {Label(camera.Id)} to the AutoScene");
        return Task.FromResult(ControlResult.Ok(("added", Label(camera.Id))));
    }

    public Task<ControlResult> AutoSceneRemove(ControlCall call, ControlCamera camera)
    {
        // As with adding, the removal is skipped when no AutoScene is found, yet Ok is returned.
        AutoScene()?.RemoveSourceFromAutoScene(camera.Id);
        S.TriggerAutosave();
        call.Note($"Removed {Label(camera.Id)} from the AutoScene");
        return Task.FromResult(ControlResult.Ok(("removed", Label(camera.Id))));
    }

    /// <summary>
    /// The overlay helpers return their results synchronously, so each one is wrapped in a
    /// completed task.
    /// </summary>
    public Task<ControlResult> Overlays(ControlCall call) => Task.FromResult(Ov.Overlays());

    public Task<ControlResult> OverlayToggle(ControlCall call, string overlay)
        => Task.FromResult(Ov.Toggle(call, overlay));

    public Task<ControlResult> OverlayByShortcut(ControlCall call, string shortcut)
        => Task.FromResult(Ov.ByShortcut(call, shortcut));

    public Task<ControlResult> OverlayText(ControlCall call, string overlay, string primary, string secondary)
        => Task.FromResult(Ov.Text(call, overlay, primary, secondary));

    public Task<ControlResult> OverlayShortcut(ControlCall call, string overlay, string shortcut)
        => Task.FromResult(Ov.Shortcut(call, overlay, shortcut));

    public Task<ControlResult> OverlayNextShortcut(ControlCall call)
        => Task.FromResult(Ov.NextShortcut());

    public Task<ControlResult> OverlayHideAll(ControlCall call)
        => Task.FromResult(Ov.HideAll(call));

    public Task<ControlResult> ShortcutOwner(ControlCall call, string shortcut)
        => Task.FromResult(Ov.ShortcutOwner(shortcut));

    public Task<ControlResult> OverlayVisibility(ControlCall call, string kind, bool visible)
        => Task.FromResult(Ov.Visibility(call, kind, visible));

    public Task<ControlResult> NamedOverlay(ControlCall call, string name, bool visible)
        => Task.FromResult(Ov.Named(call, name, visible));

    public Task<ControlResult> TickerStatus(ControlCall call)
        => Task.FromResult(Ov.TickerStatus());

    /// <summary>
    /// All of the optional ticker settings are passed through unchanged for
    /// OverlayControlCommands.Ticker to handle.
    /// </summary>
    public Task<ControlResult> Ticker(ControlCall call, string? name,
        IReadOnlyList<string>? items, string? addItem, double? speed,
        string? position, string? layout, bool? visible)
        => Task.FromResult(Ov.Ticker(call, name, items, addItem, speed, position, layout, visible));

}
