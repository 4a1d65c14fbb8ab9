using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Control;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Sports;
using PelvaLia.Core.Scripture;

namespace PelvaLia.Core.State;

/// <summary>
/// The operator's control surface: every action behind a stable name.
///
/// Kept apart from <see cref="Studio"/> because these commands reach engines the
/// model does not own -- the audio engine, the replay controller, the companion host.
/// </summary>
public sealed partial class StudioCommands : IStudioCommands
{
	private readonly Studio S;
	private OverlayControlCommands? _overlayCommands;
	private int _zoneArmGeneration;
	private const string NotOnAir = "This needs an approved session that allows on-air changes.";

	public StudioCommands(Studio studio) { S = studio; }

	/// <summary>
	/// Returns whether a connected phone took the Main Input; null releases the phone. Phone
	/// selection is unavailable while this is unset.
	/// </summary>
	public Func<System.Guid?, bool>? SetCompanionMainInput { get; set; }

	// ---- Sound -------------------------------------------------------------------

	/// <summary>
	/// Make one input the Main Input. Exactly one source is on at once, so this is
	/// "Mac", a device name, or a connected phone.
	/// </summary>
	public Task<ControlResult> AudioInputDevice(ControlCall call, string? device,
		string? phone, bool pc)
	{
		// Exactly one source is on at once: a live phone and the input device cannot
		// both be heard at the program bus. A phone takes precedence when both are given.
		if (phone is not null)
		{
			if (SetCompanionMainInput is null)
				return Task.FromResult(Unavailable("Audio Source phones"));
			// A string that is not a Guid and a Guid that matches no connected phone both give
			// unknown_phone.
			if (!Guid.TryParse(phone, out var phoneID)
			    || !SetCompanionMainInput(phoneID))
				return Task.FromResult(ControlResult.Fail("unknown_phone",
					"No connected Audio Source phone matches that."));
			call.Note($"Made an Audio Source phone the Main Input");
			return Task.FromResult(ControlResult.Ok(("phone", phone)));
		}
		if (device is null)
		{
			// Passing null releases any phone that held the Main Input, which keeps exactly one
			// source on.
			SetCompanionMainInput?.Invoke(null);
			call.Note("Made the Mac's own input the Main Input");
			return Task.FromResult(ControlResult.Ok(("mac", true)));
		}
		var engine = S.AudioEngine;
		if (engine is null) return Task.FromResult(Unavailable("The audio engine"));
		// Names must match exactly; string equality here is ordinal and case-sensitive.
		if (!engine.InputDevices.Any(d => d.Name == device))
			return Task.FromResult(ControlResult.Fail("unknown_device",
				"No audio input matches that name."));
		// The phone is released before the device is selected, for the same one-source rule.
		SetCompanionMainInput?.Invoke(null);
		// Reselecting the device that is already selected is skipped.
		if (engine.SelectedName != device) engine.SelectInputDevice(device, true);
		call.Note($"Set the Main Input to {device}");
		return Task.FromResult(ControlResult.Ok(("device", device)));
	}

	// ---- keys --------------------------------------------------------------------

	/// <summary>
	/// Sports replay's [ / ] marks, or space.
	/// </summary>
	public Task<ControlResult> ShortcutKeyNamed(ControlCall call, string key)
	{
		switch (key)
		{
			case "[" or "]":
				// The pack check comes first, so a locked module reports "locked" even when no
				// replay controller exists.
				if (!S.ModuleUnlocked("sportsReplay"))
					return Task.FromResult(ControlResult.Fail("locked",
						"Instant replay is part of the Sports Pack."));
				if (S.SportsReplay is not { } replay)
					return Task.FromResult(Unavailable("Instant replay"));
				if (key == "[") replay.MarkStartFromDesk(true); else replay.MarkEndFromDesk();
				break;
			case "space":
				// Space drives the video scene's transport; when that does not take it,
				// it advances the auto switcher.
				if (!S.VideoSceneTransport()) S.AutoSwitcherNext();
				break;
			default:
				// Unknown keys fail without adding a note to the call.
				return Task.FromResult(ControlResult.Fail("bad_key", "key is [, ] or space."));
		}
		call.Note($"Key {key}");
		return Task.FromResult(ControlResult.Ok(("key", key)));
	}

	public Task<ControlResult> ShortcutKeyDigit(ControlCall call,
		int digit, bool shift, bool mute)
	{
		string label = (shift ? "⇧" : "") + digit;
		// Shifted digits use a second bank of shortcut indexes: shift+1 is 10 and shift+9 is 18,
		// while unshifted 1 to 9 keep their own number.
		int customIndex = shift ? digit + 9 : digit;
		// Keys fall through in a fixed order: a mute press only mutes the shortcut; otherwise a
		// replay angle is tried first, then the assigned shortcut, and last, for unshifted keys
		// only, locking the camera at that position. The first step that succeeds ends the chain,
		// so reordering changes what a key does while replay plays.
		if (mute)
		{
			MuteShortcut(customIndex);
			call.Note($"Key ⌘{label}");
			return Task.FromResult(ControlResult.Ok(("key", "⌘" + label)));
		}
		else if (!ShowReplayAngleByShortcut(digit, shift)
			&& !ActivateShortcut(customIndex)
			&& (shift || !SwitchToCameraByPositionAndLock(digit)))
			return Task.FromResult(ControlResult.Fail("unassigned",
				$"Nothing is on {label} in this studio."));
		call.Note($"Key {label}");
		return Task.FromResult(ControlResult.Ok(("key", label)));
	}

	/// <summary>
	/// While instant replay is playing, shows the angle for the shortcut's camera or
	/// stage zone -- or, for an unshifted key with no such target, the camera at that
	/// position. Returns false when no angle was shown.
	/// </summary>
	public bool ShowReplayAngleByShortcut(int digit, bool shift)
	{
		// Outside a playing replay this returns false at once, so the key goes on to the shortcut
		// and camera-lock steps.
		if (S.SportsReplay is not { IsPlaying: true } replay) return false;
		var target = UnifiedShortcuts.TargetFor(new ShortcutKey(digit, shift),
			ShortcutAssignments());
		// A guest-slot target deliberately shows no angle. The positional fallback is reached only
		// when there is no target or its type is unlisted, and only unshifted digits from 1 up:
		// digit 3 picks the third ordered camera, and 0 never matches.
		var source = target?.Type switch
		{
			ShortcutTargetType.Camera => (Guid?)target.Value.Id,
			ShortcutTargetType.StageZone => target.Value.Id,
			ShortcutTargetType.GuestSlot => null,
			_ when !shift && digit >= 1
				&& digit - 1 < OrderedCameras().Count => OrderedCameras()[digit - 1].Id,
			_ => null
		};
		// False when there is no source or the replay controller does not show that angle.
		return source is { } sourceID && replay.ShowCameraAngle(sourceID);
	}

	/// <summary>
	/// Switch to and lock the camera at the requested one-based position (1, 2, 3, ...)
	/// of the ordered cameras; asking again for the locked camera releases the lock.
	/// Returns false -- and changes nothing -- when the position is not an existing
	/// camera. The lock is the <c>CommandOverrideSourceId</c> state.
	/// </summary>
	public bool SwitchToCameraByPositionAndLock(int position)
	{
		var cameras = OrderedCameras();
		// Positions are one-based; 0, negatives and anything past the last camera change nothing.
		if (position < 1 || position > cameras.Count) return false;

		var cameraID = cameras[position - 1].Id;
		// Asking for the camera that is already locked clears the lock. Changed() then reports the
		// new override.
		S.CommandOverrideSourceId = S.CommandOverrideSourceId == cameraID ? null : cameraID;
		// The cut takes down a default screen the operator raised, as switch_camera does.
		S.Fallback.SetLive();
		S.Changed();
		return true;
	}

	// ---- Scripture ---------------------------------------------------------------

	/// <summary>
	/// Displays the recognized reference that is waiting.
	/// </summary>
	public Task<ControlResult> ScriptureDisplayRecognized(ControlCall call)
	{
		if (S.ScriptureRecognizedReference is not { } reference)
			return Task.FromResult(ControlResult.Fail("no_reference",
				"No recognized reference is waiting."));
		// The reference is captured before displaying, so the note names what was shown.
		S.ScriptureDetector.DisplayRecognizedReferenceNow();
		call.Note($"Displayed {reference}");
		return Task.FromResult(ControlResult.Ok(("reference", reference)));
	}

	/// <summary>
	/// Clears the recognized-reference alert.
	/// </summary>
	public Task<ControlResult> ScriptureDismissRecognized(ControlCall call)
	{
		S.ScriptureRecognizedReference = null;
		call.Note("Dismissed the recognized reference");
		return Task.FromResult(ControlResult.Ok());
	}

	/// <summary>
	/// Takes the displayed verse off the program.
	/// </summary>
	public Task<ControlResult> ScriptureDismissDisplayed(ControlCall call)
	{
		S.ScriptureDetector.DismissDisplayedVerse();
		call.Note("Took the verse off the program");
		return Task.FromResult(ControlResult.Ok());
	}

	/// <summary>Holds the displayed verse.</summary>
	public Task<ControlResult> ScriptureHold(ControlCall call)
	{
		S.ScriptureDetector.HoldDisplayedVerse();
		call.Note("Holding the verse");
		// The reply reads the held flag after the call instead of assuming true.
		return Task.FromResult(ControlResult.Ok(("held", S.ScriptureHeld)));
	}

	/// <summary>Releases a held verse.</summary>
	public Task<ControlResult> ScriptureRelease(ControlCall call)
	{
		S.ScriptureDetector.ReleaseHeldVerse();
		call.Note("Released the held verse");
		return Task.FromResult(ControlResult.Ok(("held", S.ScriptureHeld)));
	}

	/// <summary>
	/// Toggles whether the active callout is showing.
	/// </summary>
	public Task<ControlResult> ScriptureCalloutToggle(ControlCall call)
	{
		var coordinator = S.ScriptureCallouts;
		coordinator.ToggleActiveCalloutVisibility();
		// IsShowing is read after the toggle, so the note and reply give the new state.
		call.Note($"Callout {(coordinator.IsShowing ? "shown" : "hidden")}");
		return Task.FromResult(ControlResult.Ok(("showing", coordinator.IsShowing)));
	}

	/// <summary>Hides the active callout.</summary>
	public Task<ControlResult> ScriptureCalloutDismiss(ControlCall call)
	{
		S.ScriptureCallouts.DismissActiveCallout();
		call.Note("Dismissed the callout");
		return Task.FromResult(ControlResult.Ok());
	}

	// ---- Slate -------------------------------------------------------------------

	/// <summary>
	/// Shows the slate.
	/// </summary>
	public Task<ControlResult> SlateShow(ControlCall call)
	{
		S.Slate.Show();
		call.Note("Slate shown");
		return Task.FromResult(ControlResult.Ok());
	}

	public Task<ControlResult> SlateClap(ControlCall call)
	{
		S.Slate.Clap();
		call.Note("Slate clapped");
		return Task.FromResult(ControlResult.Ok());
	}

	public Task<ControlResult> SlateHide(ControlCall call)
	{
		S.Slate.Hide();
		call.Note("Slate hidden");
		return Task.FromResult(ControlResult.Ok());
	}

	// ---- Takes -------------------------------------------------------------------

	public Task<ControlResult> TakeToggle(ControlCall call)
	{
		S.Takes.ToggleTake();
		// Read after toggling, so the reply reports whether a take is now rolling.
		bool rolling = S.Takes.IsTakeRolling;
		call.Note(rolling ? "Take started" : "Take ended");
		return Task.FromResult(ControlResult.Ok(("rolling", rolling)));
	}

	public Task<ControlResult> TakeCircle(ControlCall call)
	{
		S.Takes.CircleCurrentTake();
		call.Note("Take circled");
		return Task.FromResult(ControlResult.Ok());
	}

	public Task<ControlResult> TakeReport(ControlCall call, bool cutList)
	{
		string? path = cutList ? S.Takes.WriteCutListEdl() : S.Takes.WriteSupervisorReport();
		// A null path means nothing was written, for either report kind.
		if (path is null) return Task.FromResult(ControlResult.Fail("not_written",
			"Nothing to write yet."));
		call.Note($"Wrote {System.IO.Path.GetFileName(path)}");
		return Task.FromResult(ControlResult.Ok(("path", path)));
	}

	// ---- Companion ---------------------------------------------------------------

	private static ControlResult NoCompanionStack()
	{
		return ControlResult.Fail("unavailable", "Companion camera control is not available.");
	}

	public Task<ControlResult> CompanionCameras(ControlCall call)
	{
		var companion = S.Companion;
		return Task.FromResult(companion is not null
			? companion.Commands.Cameras()
			: NoCompanionStack());
	}

	public Task<ControlResult> CompanionReady(ControlCall call, string camera, bool ready)
	{
		var companion = S.Companion;
		return Task.FromResult(companion is not null
			? companion.Commands.Ready(call, camera, ready)
			: NoCompanionStack());
	}

	public Task<ControlResult> CompanionDisconnect(ControlCall call, string camera, bool block)
	{
		var companion = S.Companion;
		return Task.FromResult(companion is not null
			? companion.Commands.Disconnect(call, camera, block)
			: NoCompanionStack());
	}

	public Task<ControlResult> CompanionGroup(ControlCall call, string camera, string group)
	{
		var companion = S.Companion;
		return Task.FromResult(companion is not null
			? companion.Commands.Group(call, camera, group,
				(state, letter) => S.AssignCamera(state.StableSourceId,
					CameraGroupExtensions.FromLetter(letter)))
			: NoCompanionStack());
	}

	public Task<ControlResult> CompanionPolicyGet(ControlCall call, string camera)
	{
		var companion = S.Companion;
		return Task.FromResult(companion is not null
			? companion.Commands.PolicyGet(camera)
			: NoCompanionStack());
	}

	public Task<ControlResult> CompanionPolicySet(ControlCall call, string camera,
		string? storage, string? audio, string? stabilization, string? quality)
	{
		var companion = S.Companion;
		return Task.FromResult(companion is not null
			? companion.Commands.PolicySet(call, camera, storage, audio, stabilization, quality)
			: NoCompanionStack());
	}

	public Task<ControlResult> CompanionSettings(ControlCall call, string camera)
	{
		var companion = S.Companion;
		return Task.FromResult(companion is not null
			? companion.Commands.Settings(camera)
			: NoCompanionStack());
	}

	public Task<ControlResult> CompanionSetSetting(ControlCall call, string camera,
		string key, string value)
	{
		var companion = S.Companion;
		return Task.FromResult(companion is not null
			? companion.Commands.SetSetting(call, camera, key, value)
			: NoCompanionStack());
	}

	public Task<ControlResult> CompanionZoom(ControlCall call, string camera,
		double factor, double seconds)
	{
		var companion = S.Companion;
		return Task.FromResult(companion is not null
			? companion.Commands.Zoom(call, camera, factor, seconds)
			: NoCompanionStack());
	}

	/// <summary>
	/// Starts or stops the companion server; any other action toggles it.
	/// </summary>
	public async Task<ControlResult> CompanionServer(ControlCall call, string action)
	{
		var companion = S.Companion;
		if (companion is null) return NoCompanionStack();
		switch (action)
		{
			case "start":
				await companion.Server.StartAsync();
				break;
			case "stop":
				await companion.Server.StopAsync();
				break;
			// Any other action toggles the server, and the reply echoes the action as given, not
			// whether the server ended up running.
			default:
				if (companion.Server.IsRunning) await companion.Server.StopAsync();
				else await companion.Server.StartAsync();
				break;
		}
		return ControlResult.Ok(("action", action));
	}

	public Task<ControlResult> MasterMode(ControlCall call, string action, string? camera)
	{
		var companion = S.Companion;
		if (companion is null) return Task.FromResult(NoCompanionStack());
		return Task.FromResult(companion.Commands.MasterMode(call, action, camera,
			needle => ControlCameraResolver.Resolve(this, needle)?.Id));
	}

	public Task<ControlResult> WalkieStart(ControlCall call, string camera)
	{
		var walkie = S.Companion?.Walkie;
		if (walkie is null) return Task.FromResult(Unavailable("The walkie-talkie"));
		// Companion is non-null here because the walkie was reached through it.
		var target = S.Companion!.Commands.Resolve(camera);
		if (target is null)
			return Task.FromResult(ControlResult.Fail("unknown_companion",
				"No companion camera matches that."));
		walkie.StartTransmitting(target.DeviceId);
		call.Note($"Opened walkie-talkie to {target.AssignedName}");
		return Task.FromResult(ControlResult.Ok(
			("camera", target.AssignedName),
			("transmitting", true)));
	}

	public Task<ControlResult> WalkieStop(ControlCall call)
	{
		// Stop and clear succeed even with no companion or walkie, so repeating them is harmless.
		S.Companion?.Walkie?.StopTransmitting();
		return Task.FromResult(ControlResult.Ok(("transmitting", false)));
	}

	public Task<ControlResult> WalkieClear(ControlCall call)
	{
		S.Companion?.Walkie?.ClearMessages();
		return Task.FromResult(ControlResult.Ok(("cleared", true)));
	}

	// ---- Scripture state ---------------------------------------------------------

	/// <summary>
	/// Reports whether a scripture overlay is visible on program and, if so, its name,
	/// reference and version; no side effects.
	/// </summary>
	public Task<ControlResult> ScriptureState(ControlCall call)
	{
		// A scripture overlay that is absent or hidden yields only visible=false. A missing
		// reference or version is sent as "".
		if (S.PlacedScriptureOverlay() is not (var overlay, { IsVisible: true }))
			return Task.FromResult(ControlResult.Ok(("visible", false)));
		return Task.FromResult(ControlResult.Ok(
			("visible", true),
			("overlay", overlay.Name),
			("reference", overlay.ScriptureReference ?? ""),
			("version", overlay.ScriptureVersion ?? "")));
	}

	/// <summary>
	/// Reports the metrics recorder's folder, the current session's live report, and
	/// up to <paramref name="sessions"/> recent sessions (at most 20). format=json
	/// parses each saved report into the reply.
	/// </summary>
	public Task<ControlResult> ScriptureMetrics(ControlCall call, string format, int sessions)
	{
		_ = S.ScriptureDetector;
		if (S.ScriptureMetrics is not { } recorder)
			return Task.FromResult(Unavailable("Scripture metrics"));
		bool asJson = format == "json";
		// The request is held to 0..20: -3 lists no sessions and 50 lists 20.
		int showSessions = Math.Clamp(sessions, 0, 20);

		var data = new JsonObject { ["folder"] = recorder.RootFolder };
		// "current" is null unless a session has started and a live report exists. Its start time
		// is sent in UTC to the second, with a trailing Z.
		data["current"] = recorder.CurrentSessionStartedAt is { } started
			&& recorder.LiveReport() is { } live
			? new JsonObject
			{
				["startedAt"] = started.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
				["report"] = RenderMetricsReport(live, asJson),
			}
			: null;
		var recent = new JsonArray();
		foreach (var session in recorder.RecentSessions(showSessions))
		{
			var entry = new JsonObject { ["session"] = session.Name, ["path"] = session.Path };
			// With format=json a session that saved no JSON falls back to its text report.
			if (asJson && session.Json is not null)
				entry["report"] = JsonNode.Parse(session.Json);
			else if (session.Text is not null)
				entry["report"] = session.Text;
			else
			{
				// With neither report, the entry keeps a null report plus a note, so every recent
				// session still appears.
				entry["report"] = null;
				entry["note"] = "No report: this session never closed "
					+ "(crash or force quit). Raw events are in events.jsonl.";
			}
			recent.Add(entry);
		}
		data["recent"] = recent;
		// A missing CSV is sent as an empty string, never null.
		data["sessionsCsv"] = recorder.SessionsCsv() ?? "";
		return Task.FromResult(ControlResult.Ok(data));
	}

	/// <summary>
	/// Advances the visible scripture overlay to its next verse.
	/// </summary>
	public Task<ControlResult> ScriptureNext(ControlCall call)
	{
		bool advanced = S.ScriptureNavigate(next: true);
		if (advanced) call.Note("Advanced the scripture");
		return Task.FromResult(advanced
			? ControlResult.Ok(("advanced", true))
			: ControlResult.Fail("no_scripture",
				"No visible scripture overlay to advance."));
	}

	/// <summary>
	/// Steps the visible scripture overlay back to the prior verse.
	/// </summary>
	public Task<ControlResult> ScripturePrevious(ControlCall call)
	{
		bool advanced = S.ScriptureNavigate(next: false);
		if (advanced) call.Note("Went back a scripture");
		return Task.FromResult(advanced
			? ControlResult.Ok(("advanced", true))
			: ControlResult.Fail("no_scripture",
				"No visible scripture overlay to step back."));
	}

	/// <summary>Moves the visible scripture one verse forward or back.</summary>
	public Task<ControlResult> ScriptureNavigation(ControlCall call, bool next)
	{
		// Unlike ScriptureNext and ScripturePrevious, this uses the "unavailable" code and adds no
		// note to the call.
		bool moved = S.ScriptureNavigate(next);
		return Task.FromResult(moved
			? ControlResult.Ok(("action", next ? "next" : "previous"))
			: ControlResult.Fail("unavailable",
				"No visible scripture can move in that direction."));
	}

	/// <summary>Turns automatic scripture detection on or off and returns the new
	/// setting.</summary>
	public Task<ControlResult> ScriptureAutoDetect(ControlCall call, bool enabled)
	{
		S.Settings.ScriptureAutoDetectEnabled = enabled;
		// The settings write is followed by SettingsChanged so the change is reported.
		S.SettingsChanged();
		call.Note(enabled ? "Scripture auto-detect on" : "Scripture auto-detect off");
		return Task.FromResult(ControlResult.Ok(("scriptureAutoDetect", enabled)));
	}
}
