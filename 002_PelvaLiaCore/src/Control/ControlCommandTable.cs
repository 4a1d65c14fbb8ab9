/*
 * Maps each method name of the local control API to a ControlCommand that pairs a ControlGate with
 * an asynchronous handler taking the call, its parameters and a context. A handler reads its
 * parameters through ControlParams, fills in defaults, resolves camera references through the
 * context, and rejects bad input with ControlResult.Fail, which returns a short code and a
 * readable message rather than throwing. When the input passes, most handlers hand the work to a
 * single ctx.Studio method and return its result unchanged. Both dictionaries are built with
 * indexer initializers when the class is first used, so a name repeated within one table keeps its
 * last entry instead of failing at startup. TryGet is the lookup that joins the two tables.
 */
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Control;

/// <summary>
/// The local API's switchboard: each method name and what it is allowed to do.
///
/// Two tables exist:
///   - <see cref="Commands"/> holds the studio commands;
///   - <see cref="AppLevelCommands"/> holds the application-level commands.
///
/// <see cref="TryGet"/> looks in <see cref="Commands"/> first.
/// </summary>
internal static class ControlCommandTable
{
    /// <summary>
    /// Resolves a method name to its command without reporting which table supplied it, so a caller
    /// that needs to know must check the dictionaries itself.
    /// </summary>
    public static bool TryGet(string method, out ControlCommand command)
    {
        // The || short-circuits, so when Commands holds the name, AppLevelCommands is never
        // searched and a name in both tables resolves to the studio entry. When neither table
        // matches, the second TryGetValue leaves command null and the result is false. Keys use
        // the default ordinal, case-sensitive string comparer, so "Slate_Show" finds nothing. A
        // null method makes Dictionary.TryGetValue throw ArgumentNullException.
        return Commands.TryGetValue(method, out command) || AppLevelCommands.TryGetValue(method, out command);
    }

    /// <summary>
    /// The application-level commands: audio input device, shortcut keys, recognized scripture, the slate and takes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ControlCommand> AppLevelCommands =
        new Dictionary<string, ControlCommand>
        {
            ["audio_input_device"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // The phone id is read first because it outranks the device name: when both are
                // sent, the call below forwards a null name and keeps only the phone id. For
                // example, {"phone":"p1","device":"Mic"} reaches AudioInputDevice as name null,
                // phone "p1" and a false flag.
                string? phoneId = ControlParams.Str(p, "phone");
                string? name = ControlParams.Str(p, "device");
                // A request with neither phone nor device passes this check only when mac is true;
                // a false or absent mac fails with bad_params. The mac value itself is never
                // forwarded. The final argument below is recomputed as "no phone and no device",
                // and after this check that can only be true when mac was true.
                if (phoneId == null && name == null && !(ControlParams.Bool(p, "mac") ?? false))
                    return ControlResult.Fail("bad_params", "device (a name), phone (an id) or mac is required.");
                // Argument trace: phone set gives (null, phone, false); only device set gives
                // (device, null, false); neither set with mac true gives (null, null, true). At
                // most one of name and phoneId reaches the studio, and the flag is true only when
                // both are null.
                return await ctx.Studio.AudioInputDevice(call, phoneId == null ? name : null, phoneId, phoneId == null && name == null);
            }),
            ["shortcut_key"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // A key parameter takes priority over digit. Once key is present, the digit, shift
                // and mute parameters are ignored, even if the key then fails validation.
                string? key = ControlParams.Str(p, "key");
                if (key != null)
                {
                    // The match is exact and case-sensitive, so "Space" or "SPACE" gets bad_key
                    // while "space" passes.
                    if (key != "[" && key != "]" && key != "space")
                        return ControlResult.Fail("bad_key", "key is [, ] or space.");
                    return await ctx.Studio.ShortcutKeyNamed(call, key);
                }
                // The ?? 0 gives digit a plain int for the range test. A missing value still
                // fails, because the null test below reads the parameter again. For example, digit
                // 7 passes, while digit 0, digit 10 or no digit at all each fail with bad_params.
                int digit = ControlParams.Int(p, "digit") ?? 0;
                if (ControlParams.Int(p, "digit") == null || digit < 1 || digit > 9)
                    return ControlResult.Fail("bad_params", "digit is 1 to 9.");
                // shift and mute default to false when absent, so a bare digit request sends the
                // plain, unshifted, unmuted key.
                return await ctx.Studio.ShortcutKeyDigit(call, digit,
                    ControlParams.Bool(p, "shift") ?? false, ControlParams.Bool(p, "mute") ?? false);
            }),
            ["scripture_display_recognized"] = new(ControlGate.None, (call, p, ctx) =>
                ctx.Studio.ScriptureDisplayRecognized(call)),
            ["scripture_dismiss_recognized"] = new(ControlGate.None, (call, p, ctx) =>
                ctx.Studio.ScriptureDismissRecognized(call)),
            ["scripture_dismiss_displayed"] = new(ControlGate.None, (call, p, ctx) =>
                ctx.Studio.ScriptureDismissDisplayed(call)),
            ["scripture_hold"] = new(ControlGate.None, (call, p, ctx) =>
                ctx.Studio.ScriptureHold(call)),
            ["scripture_release"] = new(ControlGate.None, (call, p, ctx) =>
                ctx.Studio.ScriptureRelease(call)),
            ["scripture_callout_toggle"] = new(ControlGate.None, (call, p, ctx) =>
                ctx.Studio.ScriptureCalloutToggle(call)),
            ["scripture_callout_dismiss"] = new(ControlGate.None, (call, p, ctx) =>
                ctx.Studio.ScriptureCalloutDismiss(call)),
            ["slate_show"] = new(ControlGate.None, (call, p, ctx) => ctx.Studio.SlateShow(call)),
            ["slate_clap"] = new(ControlGate.None, (call, p, ctx) => ctx.Studio.SlateClap(call)),
            ["slate_hide"] = new(ControlGate.None, (call, p, ctx) => ctx.Studio.SlateHide(call)),
            ["take_toggle"] = new(ControlGate.None, (call, p, ctx) => ctx.Studio.TakeToggle(call)),
            ["take_circle"] = new(ControlGate.None, (call, p, ctx) => ctx.Studio.TakeCircle(call)),
            ["take_report"] = new(ControlGate.None, (call, p, ctx) => ctx.Studio.TakeReport(call, cutList: false)),
            ["cut_list"] = new(ControlGate.None, (call, p, ctx) => ctx.Studio.TakeReport(call, cutList: true)),
        };

    /// <summary>
    /// The studio commands. The <see cref="ControlGate"/> column marks the commands that are gated while on air.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ControlCommand> Commands =
        new Dictionary<string, ControlCommand>
        {
            // -- switching --
            ["switch_camera"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // ctx.Camera turns the camera parameter into a ControlCamera, and null means
                // nothing matched. Unlike the shorter unknown_camera replies further down, this
                // message quotes what the caller sent by way of ctx.Raw.
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", $"No camera matches {ctx.Raw(p, "camera")}. Call cameras for the list.");
                return await ctx.Studio.SwitchCamera(call, camera);
            }),
            ["autoswitcher"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // A missing action becomes an empty string rather than a failure. This handler
                // applies no list of allowed values, so "" or an unknown word is forwarded to
                // AutoSwitcher as is.
                string action = ControlParams.Str(p, "action") ?? "";
                return await ctx.Studio.AutoSwitcher(call, action);
            }),

            // -- camera mute --
            ["camera_mute_toggle"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // Same lookup as switch_camera, but the failure text does not echo the sent value.
                // This shape recurs throughout the table: resolve first, return unknown_camera on
                // null, and call the studio only with a non-null camera.
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.CameraMuteToggle(call, camera);
            }),

            // -- sports --
            ["sports_pack_action"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // A missing id is forwarded as an empty string; nothing here rejects it.
                string id = ControlParams.Str(p, "id") ?? "";
                return await ctx.Studio.SportsPackAction(call, id);
            }),

            // -- audio --
            ["volume"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // An absent action is forwarded as an empty string, and no set of allowed steps is
                // checked in this handler.
                string action = ControlParams.Str(p, "action") ?? "";
                return await ctx.Studio.VolumeStep(call, action);
            }),

            // -- studio look --
            ["scene"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // scene defaults to an empty string here, while scene_activate and the
                // scene-library commands below forward null for a missing scene. Keep that
                // difference in mind when changing either path.
                string scene = ControlParams.Str(p, "scene") ?? "";
                return await ctx.Studio.SwitchScene(call, scene);
            }),

            // -- camera sources --
            ["camera_discovery"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.CameraDiscovery(call)),

            // -- cuts and cue-up --
            ["cut_to_group"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string group = ControlParams.Str(p, "group") ?? "";
                // The test upper-cases a temporary copy, so lower-case input is accepted: "c"
                // passes. An absent group becomes "" and fails, as does longer text such as "AB".
                if (group.ToUpperInvariant() is not ("A" or "B" or "C" or "D"))
                    return ControlResult.Fail("bad_group", "group must be A, B, C or D.");
                // The check above did not keep its upper-cased copy, so the value is normalised
                // again here. Without this step "b" would pass the test but reach CutToGroup in
                // lower case.
                group = group.ToUpperInvariant();
                return await ctx.Studio.CutToGroup(call, group);
            }),
            ["cut_to_position"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // Only a missing position is rejected. Zero, negative or too-large values are
                // forwarded unchanged, so the 1-based range named in the message is not enforced
                // in this handler.
                int? position = ControlParams.Int(p, "position");
                if (position == null)
                    return ControlResult.Fail("bad_params", "position is required (1-based).");
                return await ctx.Studio.CutToPosition(call, position.Value);
            }),
            ["next_camera"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.NextCamera(call)),
            ["another_on_deck"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.AnotherOnDeck(call)),

            // -- overrides and default-on-air --
            ["camera_override_clear"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.CameraOverrideClear(call)),
            ["still_override_clear"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.StillOverrideClear(call)),
            ["default_screen"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // Both flags default to true, so an empty request shows the default screen with a
                // crossfade. Sending visible false hides it, and crossfade false makes the change
                // without a crossfade.
                bool visible = ControlParams.Bool(p, "visible") ?? true;
                bool crossfade = ControlParams.Bool(p, "crossfade") ?? true;
                return await ctx.Studio.DefaultScreen(call, visible, crossfade);
            }),
            ["fallback_now"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // immediate defaults to true when the parameter is not sent.
                bool immediate = ControlParams.Bool(p, "immediate") ?? true;
                return await ctx.Studio.FallbackNow(call, immediate);
            }),

            // -- camera health and signal monitor --
            ["set_main_camera"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // Both set_main_camera and camera_health stop with unknown_camera before reaching
                // the studio when the reference does not resolve.
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.SetMainCamera(call, camera);
            }),
            ["camera_health"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.CameraHealth(call, camera);
            }),

            // -- cuts and looks --
            ["camera_pool_add"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // The pool only receives resolved cameras; an unmatched reference ends the call
                // with unknown_camera.
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.CameraPoolAdd(call, camera);
            }),
            ["scenes"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.Scenes(call)),
            ["scene_activate"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // scene may be null here. force defaults to false, so activation is unforced
                // unless the caller asks for it.
                string? scene = ControlParams.Str(p, "scene");
                bool force = ControlParams.Bool(p, "force") ?? false;
                return await ctx.Studio.SceneActivate(call, scene, force);
            }),
            ["scene_can_activate"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // Only the scene value is read, and nothing here checks that it was sent.
                string? scene = ControlParams.Str(p, "scene");
                return await ctx.Studio.SceneCanActivate(call, scene);
            }),

            // -- scene library --
            ["scene_delete"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // A missing scene is forwarded as null; this handler raises no error of its own
                // for it.
                string? scene = ControlParams.Str(p, "scene");
                return await ctx.Studio.SceneDelete(call, scene);
            }),
            ["scene_rename"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? scene = ControlParams.Str(p, "scene");
                string? name = ControlParams.Str(p, "name");
                if (name == null)
                    return ControlResult.Fail("bad_params", "scene and name are both required.");
                return await ctx.Studio.SceneRename(call, scene, name);
            }),
            ["scene_shortcut"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? scene = ControlParams.Str(p, "scene");
                // Both scene and shortcut may be null; neither is checked in this handler.
                string? shortcut = ControlParams.Str(p, "shortcut");
                return await ctx.Studio.SceneShortcut(call, scene, shortcut);
            }),
            ["scene_by_shortcut"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? shortcut = ControlParams.Str(p, "shortcut");
                // scene_by_shortcut, overlay_by_shortcut and shortcut_owner share this rule: a
                // missing shortcut fails with bad_params before the studio is called.
                if (shortcut == null)
                    return ControlResult.Fail("bad_params", "shortcut is required.");
                return await ctx.Studio.SceneByShortcut(call, shortcut);
            }),
            ["scene_transition"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? scene = ControlParams.Str(p, "scene");
                // seconds is a nullable double and type a nullable string, so an omitted duration
                // or transition type reaches SceneTransition as null rather than as a default
                // chosen here.
                double? seconds = ControlParams.Dbl(p, "seconds");
                string? type = ControlParams.Str(p, "type");
                return await ctx.Studio.SceneTransition(call, scene, seconds, type);
            }),
            ["scene_next_shortcut"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.SceneNextShortcut(call)),
            ["scene_add_source"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // scene_add_source, scene_remove_source and scene_toggle_source resolve the camera
                // the same way and differ only in the studio method they call.
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.SceneAddSource(call, camera);
            }),
            ["scene_remove_source"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.SceneRemoveSource(call, camera);
            }),
            ["scene_toggle_source"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.SceneToggleSource(call, camera);
            }),
            ["auto_scene_add"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // The auto-scene add and remove commands follow the same resolve-then-call
                // pattern, failing with unknown_camera on an unmatched reference.
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.AutoSceneAdd(call, camera);
            }),
            ["auto_scene_remove"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.AutoSceneRemove(call, camera);
            }),

            // -- lower thirds and bugs --
            ["overlays"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.Overlays(call)),
            ["overlay_toggle"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // overlay is forwarded as null when not sent.
                string? overlay = ControlParams.Str(p, "overlay");
                return await ctx.Studio.OverlayToggle(call, overlay);
            }),
            ["overlay_by_shortcut"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? shortcut = ControlParams.Str(p, "shortcut");
                if (shortcut == null)
                    return ControlResult.Fail("bad_params", "shortcut is required.");
                return await ctx.Studio.OverlayByShortcut(call, shortcut);
            }),
            ["overlay_text"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? overlay = ControlParams.Str(p, "overlay");
                // primary and secondary are independent: either can be omitted and is forwarded as
                // null while the other is still set.
                string? primary = ControlParams.Str(p, "primary");
                string? secondary = ControlParams.Str(p, "secondary");
                return await ctx.Studio.OverlayText(call, overlay, primary, secondary);
            }),
            ["overlay_shortcut"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? overlay = ControlParams.Str(p, "overlay");
                string? shortcut = ControlParams.Str(p, "shortcut");
                return await ctx.Studio.OverlayShortcut(call, overlay, shortcut);
            }),
            ["overlay_next_shortcut"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.OverlayNextShortcut(call)),
            ["overlay_hide_all"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.OverlayHideAll(call)),
            ["shortcut_owner"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? shortcut = ControlParams.Str(p, "shortcut");
                if (shortcut == null)
                    return ControlResult.Fail("bad_params", "shortcut is required.");
                return await ctx.Studio.ShortcutOwner(call, shortcut);
            }),

            // -- audio mixer --
            ["audio_status"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.AudioStatus(call)),
            ["audio_master_volume"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // level is required but not bounded here. The 0.0-1.0 range in the message is not
                // enforced, so 1.5 or -1 is forwarded as sent.
                double? level = ControlParams.Dbl(p, "level");
                if (level == null) return ControlResult.Fail("bad_params", "level is required (0.0-1.0).");
                return await ctx.Studio.AudioMasterVolume(call, level.Value);
            }),
            ["audio_mute"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // muted defaults to true, so a bare audio_mute request mutes; unmuting needs muted
                // set to false.
                bool muted = ControlParams.Bool(p, "muted") ?? true;
                return await ctx.Studio.AudioMute(call, muted);
            }),
            ["audio_source_volume"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // Both values are read before either is checked, and the camera is checked first.
                // A request missing both camera and level therefore gets unknown_camera, not
                // bad_params.
                ControlCamera? camera = ctx.Camera(p, "camera");
                double? level = ControlParams.Dbl(p, "level");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                if (level == null) return ControlResult.Fail("bad_params", "level is required (0.0-1.0).");
                return await ctx.Studio.AudioSourceVolume(call, camera, level.Value);
            }),
            ["audio_source_monitor"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                double? level = ControlParams.Dbl(p, "level");
                // Unlike audio_source_volume, one combined test reports bad_params whether the
                // camera is unknown or the level is missing.
                if (camera == null || level == null)
                    return ControlResult.Fail("bad_params", "camera and level are required.");
                return await ctx.Studio.AudioSourceMonitor(call, camera, level.Value);
            }),
            ["audio_camera_filters"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                // enabled defaults to true, but a resolved camera is still required before the
                // filters are touched.
                bool enabled = ControlParams.Bool(p, "enabled") ?? true;
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.AudioCameraFilters(call, camera, enabled);
            }),
            ["audio_low_cut"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // audio_low_cut and audio_echo_cancellation both default enabled to true, so a
                // request without the flag switches the effect on.
                bool enabled = ControlParams.Bool(p, "enabled") ?? true;
                return await ctx.Studio.AudioLowCut(call, enabled);
            }),
            ["audio_echo_cancellation"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                bool enabled = ControlParams.Bool(p, "enabled") ?? true;
                return await ctx.Studio.AudioEchoCancellation(call, enabled);
            }),

            // -- recording --
            ["recording_status"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.RecordingStatus(call)),
            ["recording_pause"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.RecordingPause(call)),
            ["recording_resume"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.RecordingResume(call)),
            ["recording_resolution"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // The match is exact and case-sensitive: "1080p" and "2160p" pass, while "1080P"
                // or "4k" fail. A missing value fails at the null test before the comparisons run.
                string? resolution = ControlParams.Str(p, "resolution");
                if (resolution == null || (resolution != "1080p" && resolution != "2160p"))
                    return ControlResult.Fail("bad_params", "resolution must be 1080p or 2160p.");
                return await ctx.Studio.RecordingResolution(call, resolution);
            }),
            ["recording_iso_feeds"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // enabled defaults to true, so a request without the flag turns the feeds on.
                bool enabled = ControlParams.Bool(p, "enabled") ?? true;
                return await ctx.Studio.RecordingIsoFeeds(call, enabled);
            }),
            ["disk_space"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.DiskSpace(call)),

            // -- cinematic look and punch --
            ["broadcast_pause"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.BroadcastPause(call)),
            ["broadcast_resume"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.BroadcastResume(call)),
            ["broadcast_stop_with_fade"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.BroadcastStopWithFade(call)),
            ["punch_in"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // The camera is optional for punch_in. When it is absent or empty, no lookup runs
                // and PunchIn receives null. For example, {} or {"camera":""} both lead to
                // PunchIn(call, null).
                ControlCamera? camera = ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera"))
                    ? ctx.Camera(p, "camera") : null;
                // A camera that was sent but did not resolve fails here instead of quietly
                // becoming null. The presence test repeats the one above, so it is true exactly
                // when a lookup was attempted. For example, {"camera":"Cam 9"} with no such camera
                // returns unknown_camera.
                if (camera == null && ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera")))
                    return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.PunchIn(call, camera);
            }),
            ["impact_flash"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.ImpactFlash(call)),
            ["impact_shake"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.ImpactShake(call)),
            ["impact_freeze"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.ImpactFreeze(call)),
            ["impact_hit"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // kind may be null and is forwarded without checking.
                string? kind = ControlParams.Str(p, "kind");
                return await ctx.Studio.ImpactHit(call, kind);
            }),
            ["cinematic_crash_zoom"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // Same optional-camera rule as punch_in: omitted or empty gives null, while a
                // non-empty value that does not match fails with unknown_camera.
                ControlCamera? camera = ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera"))
                    ? ctx.Camera(p, "camera") : null;
                if (camera == null && ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera")))
                    return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.CinematicCrashZoom(call, camera);
            }),
            ["cinematic_hero_shot"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // Same optional-camera rule again; only a sent, non-empty, unmatched value stops
                // the call.
                ControlCamera? camera = ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera"))
                    ? ctx.Camera(p, "camera") : null;
                if (camera == null && ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera")))
                    return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.CinematicHeroShot(call, camera);
            }),
            ["cinematic_light_leak"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // style is read before the failure check but used only after it, so a failed
                // lookup returns without ever using style. A missing style reaches
                // CinematicLightLeak as null.
                ControlCamera? camera = ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera"))
                    ? ctx.Camera(p, "camera") : null;
                string? style = ControlParams.Str(p, "style");
                if (camera == null && ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera")))
                    return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.CinematicLightLeak(call, camera, style);
            }),
            ["cinematic_speed_ramp"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // Optional camera with the same three outcomes: null when omitted or empty,
                // failure when unmatched, and the resolved camera otherwise.
                ControlCamera? camera = ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera"))
                    ? ctx.Camera(p, "camera") : null;
                if (camera == null && ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera")))
                    return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.CinematicSpeedRamp(call, camera);
            }),
            ["cinematic_dolly_zoom"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // Same rule as the other cinematic moves that take an optional camera.
                ControlCamera? camera = ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera"))
                    ? ctx.Camera(p, "camera") : null;
                if (camera == null && ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera")))
                    return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.CinematicDollyZoom(call, camera);
            }),
            ["cinematic_freeze_frame"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // name and subtitle are both optional and forwarded as null when absent.
                string? name = ControlParams.Str(p, "name");
                string? subtitle = ControlParams.Str(p, "subtitle");
                return await ctx.Studio.CinematicFreezeFrame(call, name, subtitle);
            }),
            ["cinematic_slate"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // Every slate field is nullable, including take and enabled, so a partial request
                // forwards only what was sent and leaves the rest null.
                string? production = ControlParams.Str(p, "production");
                string? scene = ControlParams.Str(p, "scene");
                string? roll = ControlParams.Str(p, "roll");
                int? take = ControlParams.Int(p, "take");
                bool? enabled = ControlParams.Bool(p, "enabled");
                return await ctx.Studio.CinematicSlate(call, production, scene, roll, take, enabled);
            }),

            // -- sports replay --
            ["sports_replay"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // which defaults to "end", and the three flags stay null when absent. slow and
                // angles are each looked up with two parameter names handed to ControlParams.Bool.
                string which = ControlParams.Str(p, "which") ?? "end";
                bool? all = ControlParams.Bool(p, "all");
                bool? slow = ControlParams.Bool(p, "slow", "slowMotion");
                bool? angles = ControlParams.Bool(p, "angles", "multiAngle");
                return await ctx.Studio.SportsReplay(call, which, all, slow, angles);
            }),
            ["sports_replay_stop"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.SportsReplayStop(call)),
            ["sports_review_start"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // by defaults to "official" when the caller names no reviewer source.
                string by = ControlParams.Str(p, "by") ?? "official";
                return await ctx.Studio.SportsReviewStart(call, by);
            }),
            ["sports_review_rule"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                string? ruling = ControlParams.Str(p, "ruling");
                // ruling is the one required field here. Its error code is invalid_params, not the
                // bad_params used elsewhere in the table, so clients that branch on codes must
                // handle both.
                if (ruling == null)
                    return ControlResult.Fail("invalid_params", "ruling is required: a ruling id or title from sports_review_status.");
                return await ctx.Studio.SportsReviewRule(call, ruling);
            }),
            ["sports_review_mirror"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // reviewer and onProgram are both optional and forwarded as null when absent.
                string? reviewer = ControlParams.Str(p, "reviewer");
                bool? onProgram = ControlParams.Bool(p, "onProgram");
                return await ctx.Studio.SportsReviewMirror(call, reviewer, onProgram);
            }),
            ["sports_review_cancel"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.SportsReviewCancel(call)),
            ["sports_hold_frame"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                string? kind = ControlParams.Str(p, "kind");
                return await ctx.Studio.SportsHoldFrame(call, kind);
            }),
            ["sports_player_graphic"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // hide defaults to false, so a request without it asks for the graphic to be
                // shown; code may be null.
                bool hide = ControlParams.Bool(p, "hide") ?? false;
                string? code = ControlParams.Str(p, "code");
                return await ctx.Studio.SportsPlayerGraphic(call, hide, code);
            }),
            ["sports_scoring_play"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                string? side = ControlParams.Str(p, "side");
                int? points = ControlParams.Int(p, "points");
                // number defaults to an empty string, so only side and points are mandatory.
                string number = ControlParams.Str(p, "number") ?? "";
                // && binds tighter than ||, so this reads as: side missing, or points missing, or
                // side neither "first" nor "second". For example, side "home" with points 3 fails,
                // while side "first" with points 3 passes. The code here is bad_request, unlike
                // most other handlers.
                if (side == null || points == null || side != "first" && side != "second")
                    return ControlResult.Fail("bad_request", "side (first or second) and points are required.");
                return await ctx.Studio.SportsScoringPlay(call, side, points.Value, number);
            }),
            ["sports_break"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // Both flags are nullable and forwarded unchanged, so an absent hold or start is
                // null, not false.
                bool? hold = ControlParams.Bool(p, "hold");
                bool? start = ControlParams.Bool(p, "start");
                return await ctx.Studio.SportsBreak(call, hold, start);
            }),
            ["sports_halftime"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // action defaults to "start"; step is optional and may be null.
                string action = ControlParams.Str(p, "action") ?? "start";
                string? step = ControlParams.Str(p, "step");
                return await ctx.Studio.SportsHalftime(call, action, step);
            }),
            ["sports_game_preview"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // action defaults to "show" and confirm to false. This command has no gate, unlike
                // sports_game_card below, which is gated while on air.
                string action = ControlParams.Str(p, "action") ?? "show";
                string? graphic = ControlParams.Str(p, "graphic");
                bool confirm = ControlParams.Bool(p, "confirm") ?? false;
                return await ctx.Studio.SportsGamePreview(call, action, graphic, confirm);
            }),
            ["sports_break_status"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.SportsBreakStatus(call)),
            ["sports_game_card"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                string? card = ControlParams.Str(p, "card");
                // confirm defaults to false; card is forwarded as null when absent.
                bool confirm = ControlParams.Bool(p, "confirm") ?? false;
                return await ctx.Studio.SportsGameCard(call, card, confirm);
            }),
            ["sports_highlight_reel"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // ids is read as a list of strings and may be null when the parameter is not sent.
                IReadOnlyList<string>? ids = ControlParams.StrList(p, "ids");
                return await ctx.Studio.SportsHighlightReel(call, ids);
            }),
            ["sports_saved_replays"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.SportsSavedReplays(call)),
            ["sports_saved_replay_play"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // Play and delete share SportsSavedReplay and differ only in the delete flag. The
                // id is not checked here.
                string? id = ControlParams.Str(p, "id");
                return await ctx.Studio.SportsSavedReplay(call, id, delete: false);
            }),
            ["sports_saved_replay_delete"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                string? id = ControlParams.Str(p, "id");
                return await ctx.Studio.SportsSavedReplay(call, id, delete: true);
            }),
            ["sports_sound_pad"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // The id is looked up with three names, "id", "title" and "name", passed to
                // ControlParams.Str. stop defaults to false, so a bare request plays the pad.
                string? id = ControlParams.Str(p, "id", "title", "name");
                bool stop = ControlParams.Bool(p, "stop") ?? false;
                return await ctx.Studio.SportsSoundPad(call, id, stop);
            }),
            ["ticker_status"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.TickerStatus(call)),
            ["ticker"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // name defaults to an empty string and every other ticker field is nullable, so
                // the handler forwards whatever subset the caller sent.
                string name = ControlParams.Str(p, "name") ?? "";
                IReadOnlyList<string>? items = ControlParams.StrList(p, "items");
                string? addItem = ControlParams.Str(p, "addItem");
                double? speed = ControlParams.Dbl(p, "speed");
                string? position = ControlParams.Str(p, "position");
                string? layout = ControlParams.Str(p, "layout");
                bool? visible = ControlParams.Bool(p, "visible");
                return await ctx.Studio.Ticker(call, name, items, addItem, speed, position, layout, visible);
            }),
            ["sports_scorebug"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // visible is nullable and forwarded unchanged, including when it is null.
                bool? visible = ControlParams.Bool(p, "visible");
                return await ctx.Studio.SportsScorebug(call, visible);
            }),
            ["sports_score"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                string? side = ControlParams.Str(p, "side");
                int? score = ControlParams.Int(p, "score");
                int? add = ControlParams.Int(p, "add");
                // side must be exactly "first" or "second", so "Home" or "First" fail. score and
                // add are both optional; nothing here requires either one.
                if (side == null || side is not ("first" or "second"))
                    return ControlResult.Fail("bad_params", "side must be first (home / left) or second (away / right).");
                return await ctx.Studio.SportsScore(call, side, score, add);
            }),
            ["sports_replay_score"] = new(ControlGate.OnAir, async (call, p, ctx) =>
                await ctx.Studio.SportsReplayScore(call)),
            ["sports_scoreboard_status"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.SportsScoreboardStatus(call)),
            ["sports_replay_selftest"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // action defaults to "status" when not sent.
                string action = ControlParams.Str(p, "action") ?? "status";
                return await ctx.Studio.SportsReplaySelfTest(call, action);
            }),
            ["sports_review_status"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.SportsReviewStatus(call)),
            ["sports_replay_status"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.SportsReplayStatus(call)),
            ["sports_commercial"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // action defaults to "skip" when not sent.
                string action = ControlParams.Str(p, "action") ?? "skip";
                return await ctx.Studio.SportsCommercial(call, action);
            }),
            ["sports_start_shot"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // cut defaults to true, so the start shot also cuts unless cut is false.
                bool cut = ControlParams.Bool(p, "cut") ?? true;
                return await ctx.Studio.SportsStartShot(call, cut);
            }),
            ["sports_multistrip"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // action defaults to "show" and strip to an empty string.
                string action = ControlParams.Str(p, "action") ?? "show";
                string strip = ControlParams.Str(p, "strip") ?? "";
                return await ctx.Studio.SportsMultistrip(call, action, strip);
            }),
            ["sports_clock"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // action defaults to an empty string and seconds is optional, forwarded as null
                // when absent.
                string action = ControlParams.Str(p, "action") ?? "";
                double? seconds = ControlParams.Dbl(p, "seconds");
                return await ctx.Studio.SportsClock(call, action, seconds);
            }),
            ["sports_scorebug_look"] = new(ControlGate.OnAir, async (call, p, ctx) =>
            {
                // style and corner are both optional and forwarded as null when absent.
                string? style = ControlParams.Str(p, "style");
                string? corner = ControlParams.Str(p, "corner");
                return await ctx.Studio.SportsScorebugLook(call, style, corner);
            }),
            ["sports_talkback"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // talk is nullable, so an absent value reaches SportsTalkback as null rather than
                // false.
                bool? talk = ControlParams.Bool(p, "talk");
                return await ctx.Studio.SportsTalkback(call, talk);
            }),

            // -- exports --
            ["stream_settings"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.StreamSettings(call)),
            ["stream_size"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? size = ControlParams.Str(p, "size");
                // The same && over || reading as in sports_scoring_play applies. The match is
                // case-sensitive: "Med" passes, while "med" or "Medium" fail.
                if (size == null || size != "Low" && size != "Med" && size != "High")
                    return ControlResult.Fail("bad_params", "size must be Low, Med or High.");
                return await ctx.Studio.StreamSize(call, size);
            }),
            ["stream_frame_rate"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? frameRate = ControlParams.Str(p, "frameRate");
                // The value includes the space and the unit: "30 fps" passes, while "30" or
                // "30fps" fail.
                if (frameRate == null || frameRate != "25 fps" && frameRate != "30 fps")
                    return ControlResult.Fail("bad_params", "frameRate must be \"25 fps\" or \"30 fps\".");
                return await ctx.Studio.StreamFrameRate(call, frameRate);
            }),
            ["ndi_output"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // action defaults to "toggle".
                string action = ControlParams.Str(p, "action") ?? "toggle";
                return await ctx.Studio.NdiOutput(call, action);
            }),
            ["ndi_output_resolution"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? resolution = ControlParams.Str(p, "resolution");
                // The accepted set is "720p" or "1080p", which differs from recording_resolution's
                // "1080p" or "2160p".
                if (resolution == null || resolution != "720p" && resolution != "1080p")
                    return ControlResult.Fail("bad_params", "resolution must be 720p or 1080p.");
                return await ctx.Studio.NdiOutputResolution(call, resolution);
            }),
            ["virtual_camera_state"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.VirtualCameraState(call)),
            ["preview_fps"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // target defaults to "program" and is not validated. mode must be one of four
                // exact lower-case words, so "High" fails.
                string? mode = ControlParams.Str(p, "mode");
                string target = ControlParams.Str(p, "target") ?? "program";
                if (mode == null || mode is not ("high" or "med" or "low" or "off"))
                    return ControlResult.Fail("bad_params", "mode must be high, med, low or off.");
                return await ctx.Studio.PreviewFps(call, mode, target);
            }),

            // -- scripture: what is showing (read) --
            ["scripture_state"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.ScriptureState(call)),
            ["scripture_metrics"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? format = ControlParams.Str(p, "format");
                // sessions defaults to 1 and is clamped to 0..20 before the call. For example, 50
                // becomes 20, -3 becomes 0 and 5 stays 5. format may be null.
                int sessions = ControlParams.Int(p, "sessions") ?? 1;
                return await ctx.Studio.ScriptureMetrics(call, format, Math.Min(20, Math.Max(0, sessions)));
            }),

            // -- scripture: navigation --
            ["scripture_next"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.ScriptureNext(call)),
            ["scripture_previous"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.ScripturePrevious(call)),

            // -- scripture: detection and layers --
            ["scripture_auto_detect"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // enabled defaults to true, so a bare request turns detection on.
                bool enabled = ControlParams.Bool(p, "enabled") ?? true;
                return await ctx.Studio.ScriptureAutoDetect(call, enabled);
            }),
            ["bible_layer_toggle"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.BibleLayerToggle(call)),

            // -- scripture: query and book switching --
            ["scripture_reference"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // reference defaults to an empty string and is not parsed or checked in this
                // handler.
                string reference = ControlParams.Str(p, "reference") ?? "";
                return await ctx.Studio.ScriptureReference(call, reference);
            }),
            ["scripture_version"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // version defaults to an empty string and is forwarded unchecked.
                string version = ControlParams.Str(p, "version") ?? "";
                return await ctx.Studio.ScriptureVersion(call, version);
            }),

            // -- camera capability: stage zones --
            ["stage_zones"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // Stage-zone commands act on one resolved camera; an unmatched reference ends with
                // unknown_camera.
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.StageZones(call, camera);
            }),
            ["stage_zone_recall"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                string? zone = ControlParams.Str(p, "zone");
                // Camera and zone are checked together, so an unknown camera here reports
                // bad_params rather than unknown_camera.
                if (camera == null || zone == null)
                    return ControlResult.Fail("bad_params", "camera and zone are required.");
                return await ctx.Studio.StageZoneRecall(call, camera, zone);
            }),
            ["subjects"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.Subjects(call)),
            ["subject_alias"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                string? zone = ControlParams.Str(p, "zone");
                // action defaults to "add"; zone and alias are nullable. Only the camera is
                // required.
                string action = ControlParams.Str(p, "action") ?? "add";
                string? alias = ControlParams.Str(p, "alias");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.SubjectAlias(call, camera, zone, action, alias);
            }),
            ["subject_recall"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // subject is forwarded as null when absent.
                string? subject = ControlParams.Str(p, "subject");
                return await ctx.Studio.SubjectRecall(call, subject);
            }),
            ["stage_zone_rename"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                string? zone = ControlParams.Str(p, "zone");
                string? name = ControlParams.Str(p, "name");
                // All three values are required, and one combined test reports bad_params for any
                // of them.
                if (camera == null || zone == null || name == null)
                    return ControlResult.Fail("bad_params", "camera, zone and name are required.");
                return await ctx.Studio.StageZoneRename(call, camera, zone, name);
            }),
            ["stage_zone_cycle"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                // direction defaults to 1. No range check applies, so -1 or 3 is forwarded as
                // sent.
                int direction = ControlParams.Int(p, "direction") ?? 1;
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.StageZoneCycle(call, camera, direction);
            }),
            ["stage_zones_clear"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.StageZonesClear(call, camera);
            }),

            // -- the phone as a camera --
            ["companion_cameras"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.CompanionCameras(call)),
            ["companion_ready"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // The companion commands take camera as a plain string and do not resolve it
                // through ctx.Camera. ready defaults to true.
                string? camera = ControlParams.Str(p, "camera");
                bool ready = ControlParams.Bool(p, "ready") ?? true;
                return await ctx.Studio.CompanionReady(call, camera, ready);
            }),
            ["companion_disconnect"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? camera = ControlParams.Str(p, "camera");
                // block defaults to false.
                bool block = ControlParams.Bool(p, "block") ?? false;
                return await ctx.Studio.CompanionDisconnect(call, camera, block);
            }),
            ["companion_group"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? camera = ControlParams.Str(p, "camera");
                string? group = ControlParams.Str(p, "group");
                // Only group is checked; camera may be null here.
                if (group == null)
                    return ControlResult.Fail("bad_params", "camera and group are required.");
                return await ctx.Studio.CompanionGroup(call, camera, group);
            }),
            ["companion_server"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // action defaults to "toggle".
                string action = ControlParams.Str(p, "action") ?? "toggle";
                return await ctx.Studio.CompanionServer(call, action);
            }),
            ["companion_policy_get"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? camera = ControlParams.Str(p, "camera");
                return await ctx.Studio.CompanionPolicyGet(call, camera);
            }),
            ["companion_policy_set"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // All five policy values are nullable and none is validated here, so the request
                // can change any subset.
                string? camera = ControlParams.Str(p, "camera");
                string? storage = ControlParams.Str(p, "storage");
                string? audio = ControlParams.Str(p, "audio");
                string? stabilization = ControlParams.Str(p, "stabilization");
                string? quality = ControlParams.Str(p, "quality");
                return await ctx.Studio.CompanionPolicySet(call, camera, storage, audio, stabilization, quality);
            }),
            ["companion_settings"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? camera = ControlParams.Str(p, "camera");
                return await ctx.Studio.CompanionSettings(call, camera);
            }),
            ["companion_set_setting"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? camera = ControlParams.Str(p, "camera");
                string? key = ControlParams.Str(p, "key");
                string? value = ControlParams.Str(p, "value");
                // key and value are required, while camera is an optional string.
                if (key == null || value == null)
                    return ControlResult.Fail("bad_params", "key and value are required.");
                return await ctx.Studio.CompanionSetSetting(call, camera, key, value);
            }),
            ["companion_zoom"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? camera = ControlParams.Str(p, "camera");
                double? factor = ControlParams.Dbl(p, "factor");
                // seconds defaults to 0 when omitted; factor is required.
                double seconds = ControlParams.Dbl(p, "seconds") ?? 0;
                if (factor == null)
                    return ControlResult.Fail("bad_params", "factor is required.");
                return await ctx.Studio.CompanionZoom(call, camera, factor.Value, seconds);
            }),

            // -- walkie-talkie --
            ["walkie_start"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // camera is an optional string forwarded as is.
                string? camera = ControlParams.Str(p, "camera");
                return await ctx.Studio.WalkieStart(call, camera);
            }),
            ["walkie_stop"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.WalkieStop(call)),
            ["walkie_clear"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.WalkieClear(call)),

            // -- camera data health --
            ["camera_refresh"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.CameraRefresh(call)),
            ["camera_names_purge"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.CameraNamesPurge(call)),
            ["camera_names_dedupe"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.CameraNamesDedupe(call)),

            // -- movements --
            ["movements"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // The camera is optional. Unlike punch_in, a non-empty value that does not resolve
                // is not rejected: the null from ctx.Camera goes straight to Movements, so an
                // unmatched name behaves like no camera.
                ControlCamera? camera = ControlParams.Has(p, "camera") && !string.IsNullOrEmpty(ControlParams.Str(p, "camera"))
                    ? ctx.Camera(p, "camera") : null;
                return await ctx.Studio.Movements(call, camera);
            }),
            ["movement_run"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                string? movement = ControlParams.Str(p, "movement");
                // force defaults to false and movement may be null; the camera is the only value
                // checked.
                bool force = ControlParams.Bool(p, "force") ?? false;
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.MovementRun(call, camera, movement, force);
            }),
            ["movement_arm"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                string? movement = ControlParams.Str(p, "movement");
                // timing defaults to "armed"; movement may be null.
                string timing = ControlParams.Str(p, "timing") ?? "armed";
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.MovementArm(call, camera, movement, timing);
            }),
            ["movement_fire"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.MovementFire(call, camera);
            }),
            ["camera_center"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.CameraCenter(call, camera);
            }),
            ["movement_disarm"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.MovementDisarm(call, camera);
            }),
            ["movement_armed"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.MovementArmed(call, camera);
            }),
            ["movement_cancel"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.MovementCancel(call, camera);
            }),
            ["movement_status"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.MovementStatus(call, camera);
            }),
            ["movement_reset"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? movement = ControlParams.Str(p, "movement");
                // movement_reset needs only a movement id, with no camera.
                if (movement == null) return ControlResult.Fail("bad_params", "movement is required.");
                return await ctx.Studio.MovementReset(call, movement);
            }),

            // -- reach map --
            ["reach_map"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.ReachMap(call, camera);
            }),
            ["reach_scan"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.ReachScan(call, camera);
            }),
            ["reach_scan_cancel"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.ReachScanCancel(call)),
            ["reach_store_preset"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                // The camera is checked before u, v and preset, so an unknown camera reports
                // unknown_camera even when the other values are missing. The 0-1 range for u and v
                // is not enforced here.
                double? u = ControlParams.Dbl(p, "u");
                double? v = ControlParams.Dbl(p, "v");
                int? preset = ControlParams.Int(p, "preset");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                if (u == null || v == null || preset == null)
                    return ControlResult.Fail("bad_params", "u, v and preset are required. u and v are 0-1 across the reach map.");
                return await ctx.Studio.ReachStorePreset(call, camera, u.Value, v.Value, preset.Value);
            }),

            // -- PTZ capability test --
            ["ptz_capability"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.PtzCapability(call, camera);
            }),
            ["ptz_capability_test"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ControlResult.Fail("unknown_camera", "No camera matches that.");
                return await ctx.Studio.PtzCapabilityTest(call, camera);
            }),
            ["ptz_capability_cancel"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.PtzCapabilityCancel(call)),
            ["ptz_capability_pending"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.PtzCapabilityPending(call)),

            // -- slot referral --
            ["camera_slot_used"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? group = ControlParams.Str(p, "group");
                int? number = ControlParams.Int(p, "number");
                // group is neither upper-cased nor limited to A-D here, unlike cut_to_group, so
                // "a" is forwarded as "a".
                if (group == null || number == null)
                    return ControlResult.Fail("bad_params", "group and number are required.");
                return await ctx.Studio.CameraSlotUsed(call, group, number.Value);
            }),

            // -- settings --
            ["settings_get"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.SettingsGet(call)),
            ["settings_save"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.SettingsSave(call)),

            // -- switcher controls: direct set operations --
            ["profile_save"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.ProfileSave(call)),
            ["performance_mode"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // enabled defaults to true.
                bool enabled = ControlParams.Bool(p, "enabled") ?? true;
                return await ctx.Studio.PerformanceMode(call, enabled);
            }),
            ["minimum_fps"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                double? fps = ControlParams.Dbl(p, "fps");
                // fps is required but not bounded here.
                if (fps == null) return ControlResult.Fail("bad_params", "fps is required.");
                return await ctx.Studio.MinimumFps(call, fps.Value);
            }),
            ["checklist_evaluate"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.ChecklistEvaluate(call)),
            ["checklist_open"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.ChecklistOpen(call)),
            ["caches_purge"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.CachesPurge(call)),
            ["autosave"] = new(ControlGate.None, async (call, p, ctx) => await ctx.Studio.Autosave(call)),
            ["virtual_camera"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.VirtualCamera(call, ControlParams.Str(p, "action") == "start")),
            ["camera_mute"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                // ctx.NoCamera builds this failure instead of ControlResult.Fail. The "{camera}"
                // in the text is literal, since the string has no $ prefix.
                if (camera == null) return ctx.NoCamera(p, "No camera matches {camera}.");
                // Only the exact action "mute" mutes; "unmute", a missing action or any other text
                // sends false.
                return await ctx.Studio.CameraMute(call, camera, ControlParams.Str(p, "action") == "mute");
            }),
            ["camera_override"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string action = ControlParams.Str(p, "action") ?? "";
                // cancel is tested before the lookup, so cancelling needs no camera and passes
                // null. Every other action, including a missing one, which becomes "", requires a
                // resolved camera.
                if (action == "cancel") return await ctx.Studio.CameraOverride(call, action, null);
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ctx.NoCamera(p, "No camera matches {camera}.");
                return await ctx.Studio.CameraOverride(call, action, camera);
            }),
            ["always_camera"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ctx.NoCamera(p, "No camera matches {camera}.");
                // Only the exact action "on" sends true; anything else, including no action, sends
                // false.
                return await ctx.Studio.AlwaysCamera(call, camera, ControlParams.Str(p, "action") == "on");
            }),
            ["camera_group"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.CameraGroup(call, ControlParams.Str(p, "camera") ?? "",
                    ControlParams.Str(p, "group") ?? "", ControlParams.Str(p, "action") == "unassign")),
            ["master_mode"] = new(ControlGate.None, async (call, p, ctx) =>
                await ctx.Studio.MasterMode(call, (ControlParams.Str(p, "action") ?? "").ToLowerInvariant(),
                    ControlParams.Str(p, "camera"))),
            ["snapshot"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                if (ControlParams.Str(p, "target") == "camera")
                {
                    ControlCamera? camera = ctx.Camera(p, "camera");
                    if (camera == null)
                        return ControlResult.Fail("unknown_camera", "No matching camera is available for a snapshot.");
                    // cameraTarget: true is a named argument in its own position, followed by the
                    // positional camera. Only an exact target of "camera" takes this path. Any
                    // other target, or none at all, takes a snapshot with cameraTarget false and a null
                    // camera.
                    return await ctx.Studio.Snapshot(call, cameraTarget: true, camera);
                }
                return await ctx.Studio.Snapshot(call, cameraTarget: false, null);
            }),
            ["scripture_navigation"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // The action is looked up as "action" or "direction". Only "next" gives true, and
                // "previous", a missing value or anything else navigates backward.
                bool next = ControlParams.Str(p, "action", "direction") == "next";
                return await ctx.Studio.ScriptureNavigation(call, next);
            }),
            ["overlay_visibility"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // visible defaults to false here, the opposite of default_screen, so a request
                // without it hides the overlay.
                return await ctx.Studio.OverlayVisibility(call, ControlParams.Str(p, "kind", "overlay"),
                    ControlParams.Bool(p, "visible") ?? false);
            }),
            ["named_overlay"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // name defaults to an empty string and visible to false.
                return await ctx.Studio.NamedOverlay(call, ControlParams.Str(p, "name") ?? "",
                    ControlParams.Bool(p, "visible") ?? false);
            }),
            ["audio_effect"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // enabled defaults to false, unlike audio_low_cut and audio_echo_cancellation,
                // which default to true.
                return await ctx.Studio.AudioEffect(call, ControlParams.Str(p, "kind", "effect"),
                    ControlParams.Bool(p, "enabled") ?? false);
            }),
            ["awareness"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // kind is looked up as "kind" or "mode", and enabled defaults to false.
                return await ctx.Studio.Awareness(call, ControlParams.Str(p, "kind", "mode"),
                    ControlParams.Bool(p, "enabled") ?? false);
            }),
            ["group_mix"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // The amount is read as "percentage" or "value" into a nullable int and forwarded
                // without a range check; group may be null.
                return await ctx.Studio.GroupMix(call, ControlParams.Str(p, "group"),
                    ControlParams.Int(p, "percentage", "value"));
            }),
            ["broadcast"] = new(ControlGate.OnAirLong, async (call, p, ctx) =>
            {
                // This command and record carry the OnAirLong gate. A missing action becomes ""
                // and falls to bad_action, as do capitalised forms such as "Start".
                string action = ControlParams.Str(p, "action") ?? "";
                // In the switch expression only the matching arm's await runs, so an unknown
                // action never touches the studio.
                return action switch
                {
                    "start" => await ctx.Studio.BroadcastStart(call),
                    "stop" => await ctx.Studio.BroadcastStop(call),
                    _ => ControlResult.Fail("bad_action", "action must be start or stop."),
                };
            }),
            ["record"] = new(ControlGate.OnAirLong, async (call, p, ctx) =>
            {
                string action = ControlParams.Str(p, "action") ?? "";
                // Same start/stop dispatch as broadcast, sending to RecordStart or RecordStop.
                return action switch
                {
                    "start" => await ctx.Studio.RecordStart(call),
                    "stop" => await ctx.Studio.RecordStop(call),
                    _ => ControlResult.Fail("bad_action", "action must be start or stop."),
                };
            }),
            ["sports_mark"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // kind defaults to "end", so an empty request marks an end point.
                string kind = ControlParams.Str(p, "kind") ?? "end";
                bool isStart;
                // Two spellings map to each side. For example, "actionStart" gives true, "moment"
                // gives false and "begin" fails with bad_params.
                if (kind is "start" or "actionStart") isStart = true;
                else if (kind is "end" or "moment") isStart = false;
                else return ControlResult.Fail("bad_params", "kind is start or end.");
                // player may be null, and cut defaults to true.
                return await ctx.Studio.SportsMark(call, isStart, ControlParams.Str(p, "player"),
                    ControlParams.Bool(p, "cut") ?? true);
            }),
            ["court_tracking"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                // The action is lower-cased, so "STATUS" is treated as "status"; a missing action
                // also means status.
                string action = (ControlParams.Str(p, "action") ?? "status").ToLowerInvariant();
                // Has tests only whether the key is present. A status request with an empty camera
                // value still goes through the lookup and can fail, while one with no camera key
                // gets a null camera.
                if (action == "status" && !ControlParams.Has(p, "camera"))
                    return await ctx.Studio.CourtTracking(call, action, null);
                ControlCamera? camera = ctx.Camera(p, "camera");
                // Every action other than a camera-less status needs a resolved camera.
                if (camera == null) return ctx.NoCamera(p, "No camera matches that.");
                return await ctx.Studio.CourtTracking(call, action, camera);
            }),
            ["camera_tracking"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                ControlCamera? camera = ctx.Camera(p, "camera");
                if (camera == null) return ctx.NoCamera(p, "No camera matches that.");
                string action = ControlParams.Str(p, "action") ?? "start";
                // Any action other than exact "stop", including "Stop" or no action, starts
                // tracking.
                return await ctx.Studio.CameraTracking(call, camera, action != "stop");
            }),
            ["transient_message"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? text = ControlParams.Str(p, "text");
                // IsNullOrEmpty rejects both a missing text and an empty string.
                if (string.IsNullOrEmpty(text))
                    return ControlResult.Fail("bad_params", "text is required.");
                // An omitted duration takes ctx.Options.DefaultMessageSeconds, and that default is
                // clamped below like a sent value.
                double seconds = ControlParams.Dbl(p, "seconds") ?? ctx.Options.DefaultMessageSeconds;
                // Math.Min with the maximum runs first, then Math.Max with the minimum. With a
                // minimum of 2 and a maximum of 30, 45 becomes 30, 0.5 becomes 2 and 10 stays 10.
                // If the minimum exceeded the maximum, the minimum would win.
                return await ctx.Studio.TransientMessage(call, text,
                    Math.Max(ctx.Options.MinMessageSeconds, Math.Min(ctx.Options.MaxMessageSeconds, seconds)));
            }),
            ["movement_update"] = new(ControlGate.None, async (call, p, ctx) =>
            {
                string? id = ControlParams.Str(p, "movement");
                // A missing movement id reports unknown_movement rather than bad_params.
                if (id == null) return ControlResult.Fail("unknown_movement", "No movement with that id.");
                // The request is built positionally from nullable values, so argument order must
                // match the constructor's parameter order. Swapping fromPreset and toPreset would
                // still compile and would quietly exchange them.
                return await ctx.Studio.MovementUpdate(call, new MovementUpdateRequest(
                    id, ControlParams.Str(p, "name"),
                    ControlParams.Dbl(p, "speed"), ControlParams.Dbl(p, "seconds"),
                    ControlParams.Int(p, "targetPreset"), ControlParams.Int(p, "fromPreset"),
                    ControlParams.Int(p, "toPreset"),
                    ControlParams.Str(p, "axis"),
                    ControlParams.Bool(p, "positiveDirection"),
                    ControlParams.Dbl(p, "preRollSeconds"),
                    ControlParams.Dbl(p, "dwellSeconds"),
                    ControlParams.Bool(p, "returnsToStart")));
            }),
            ["ptz"] = new(ControlGate.None, async (call, p, ctx) => await PtzRouter.RouteAsync(call, p, ctx)),
        };
}
