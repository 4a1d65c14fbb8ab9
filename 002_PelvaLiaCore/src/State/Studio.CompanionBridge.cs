/*
 * Holds the master side of the companion co-host link, plus a few lookup helpers and small per-run
 * records for the studio's shared state. CompanionBridge adapts the studio to the master-mode,
 * command-deck and pack interfaces. It flattens cameras, scenes, overlays, scripture and
 * auto-switcher state into string dictionaries and records, and it forwards remote commands
 * (camera override, auto-switcher, recording, streaming, scenes, overlays, scripture, stage zones)
 * to the studio's own methods. CameraPowerHost and ProviderSourceView give a camera-power service
 * and a program-source consumer narrow, read-only views of the same studio. Ids go out as
 * uppercase hyphenated GUID strings and booleans as lowercase "true"/"false". Several values come
 * from optional delegates on the studio and are simply absent when a delegate is unset.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Models;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Sports;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Updates;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Profiles;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;

namespace PelvaLia.Core.State;

// The studio's shared state.
public partial class Studio : ObservableObject, IDisposable
{
    // SECTION: Companion co-host — the master's side of the companion connection.

    private static readonly OverlayColor CardAccent = new(0.04, 0.52, 1d, 1d); // --accent #0A84FF.
    private static readonly TimeSpan ConcertPollPeriod = TimeSpan.FromMilliseconds(20);
    private static readonly Guid MultiViewSceneId = Guid.Parse("5B0A7C1E-3D2F-4E8A-9C61-7A1D2B3C4D5E");

    // The score side a companion device's role names — "first" or "second"; anything else, none.
    internal static ScoreSide? ScoreSideForDevice(string id) => id switch
    {
        "first" => ScoreSide.First,
        "second" => ScoreSide.Second,
        _ => null,
    };

    // The companion devices by group letter and camera number — each one's id and assigned name.
    private IReadOnlyList<(Guid Id, string Name)> CameraGroupList() =>
        Companion?.Manager.Devices
            .OrderBy(d => d.GroupLetter)
            .ThenBy(d => d.CameraNumber)
            .Select(d => (d.DeviceId, d.AssignedName))
            .ToList() ?? [];

    // Runs a lookup, treating the usual lookup failures as "nothing found".
    internal static T? TryTake<T>(Func<T> take) where T : class
    {
        // Only these four exception types are caught; any other exception still reaches the
        // caller. Because T is a class, a lookup that legitimately returns null and one that threw
        // look the same to the caller.
        try
        {
            return take();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
            or NullReferenceException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same exception filter as TryTake, for a nullable rectangle result; a null from the lookup
    /// and a caught failure both come back as null.
    /// </summary>
    internal static RectD? TryTakeRect(Func<RectD?> take)
    {
        try
        {
            return take();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
            or NullReferenceException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// A null or empty path is rejected before the file system is touched; File.Exists also returns
    /// false for a directory or an unreadable path.
    /// </summary>
    internal static bool IsExistingFile(string path) => !string.IsNullOrEmpty(path) && File.Exists(path);

    // SECTION: Camera power — the master studio's half of the camera-lifecycle redesign.

    // The camera-power service's view of this studio.
    private sealed class CameraPowerHost : PelvaLia.Core.Ptz.ICameraPowerHost
    {
        /// <summary>
        /// The owning studio; every property and method below reads it live on each call, so
        /// nothing here is cached.
        /// </summary>
        private Studio studio;
        public CameraPowerHost(Studio s) { studio = s; }

        public bool IsMirror => false; // The master is never a mirror.
        public bool IsBroadcasting => studio.Broadcast?.IsBroadcasting ?? false;
        public bool IsRecording => studio.Recording?.IsRecording ?? false;

        // The scheduled-go-live deadline from the streaming preferences, if any.
        public DateTimeOffset? ScheduledStart
        {
            get
            {
                // A fresh preferences wrapper is built on each read, so a changed schedule shows
                // up at once; the DateTime's Kind decides the offset (UTC gives zero, local or
                // unspecified gives the machine's local offset).
                if (new StreamingPreferences(studio.Preferences).ScheduledStart is { } at)
                    return new DateTimeOffset(at);
                return null;
            }
        }

        // Every OBSBOT with a live source and a known address: its set address, else the detected one.
        public IEnumerable<RememberedObsbot> VisibleObsbots()
        {
            // This is an iterator, so the PTZ check and the walk below run only when the caller
            // enumerates, and they run again on each enumeration.
            var ptz = studio.Ptz;
            if (ptz == null) yield break;

            foreach (var state in ptz.States())
            {
                // States for non-OBSBOT models are skipped.
                if (ptz.ObsbotModelFor(state.SourceId) is null) continue;

                // A PTZ state whose source no longer exists in the studio is skipped too.
                if (studio.Source(state.SourceId) == null) continue;
                // The operator-set VISCA host wins; the detected one is used only when the set one
                // is empty, and a camera with neither is skipped below.
                string host = state.Connection.ViscaHost.Length > 0
                    ? state.Connection.ViscaHost : state.Connection.DetectedViscaHost;
                if (host.Length == 0) continue;
                // The name is the saved source name when one exists, else the settings' camera
                // display name.
                yield return new RememberedObsbot(state.SourceId,
                    studio.Settings.SavedSourceNames.GetValueOrDefault(state.SourceId)
                        ?? studio.Settings.CameraDisplayName(state.SourceId), host);
            }
        }

        // The PTZ controller's OSC client for one OBSBOT.
        public ObsbotOscClient? LiveClient(Guid id) => studio.Ptz?.ObsbotClient(id);
    }

    private sealed class ProviderSourceView : IProgramSourceView
    {
        private Studio studio;
        public ProviderSourceView(Studio s) { studio = s; }

        // A source's frame size: its latest frame, else a companion's reported size, else a guest's frame.
        public bool TryGetFrameSize(Guid id, out double width, out double height)
        {
            // Both outputs start at zero, so every false return leaves the caller with 0 by 0.
            width = height = 0d;
            // When a latest frame exists, its size decides the answer: a zero-sized frame returns
            // false without falling back to the companion or guest size.
            if (studio.Source(id)?.LatestFrame is { } frame)
            {
                width = frame.Width;
                height = frame.Height;
                return width > 0d && height > 0d;
            }
            // A companion-reported size is accepted as is and returns true even if either
            // dimension is zero.
            if (studio.CompanionFrameSize?.Invoke(id) is { } size)
            {
                width = size.Item1;
                height = size.Item2;
                return true;
            }
            if (studio.GuestFrameOf(id) is { } guest)
            {
                width = guest.Width;
                height = guest.Height;
                return width > 0d && height > 0d;
            }
            return false;
        }
    }

    private sealed class FreezeRun
    {
        public double Start;
        public string Name = "";
        public string Subtitle = "";
        public FreezeLook Look = new();
    }

    private sealed class RampRun
    {
        public Guid SourceId;
        public Guid? OverlayId;
        public Guid? RestoreOverride;
        /// <summary>
        /// Each run owns its token source, created with it; the field is readonly, so it is never
        /// swapped for another.
        /// </summary>
        public readonly CancellationTokenSource Cts = new();
    }

    private sealed partial class CompanionBridge : IMasterModeStudio, IMasterModeActions, ICommandDeckStudio,
        IPackActionCatalog, ICompanionModuleGate
    {
        private readonly Studio studio;
        private readonly CompanionCameraManager cameraManager;
        public CompanionBridge(Studio s, CompanionCameraManager manager)
        {
            studio = s;
            cameraManager = manager;
        }

        /// <summary>
        /// Format "D" gives 32 hex digits in hyphenated groups; uppercasing keeps every id sent by
        /// this bridge in one spelling, so the other side can compare them as plain strings.
        /// </summary>
        private static string Id(Guid id) => id.ToString("D").ToUpperInvariant();

        // SECTION: Remote command — one camera entry / state projection shared by polling + preview.

        private List<(Guid Id, string Name)> CameraList() =>
            studio.CameraPool().Concat(studio.Companion?.Manager.CameraSourceIds ?? [])
                .Distinct()
                .Select(id => (Id: id, Name: studio.Settings.CameraDisplayName(id)))
                .OrderBy(c => studio.Settings.GroupFor(c.Id).Priority())
                .ThenBy(c => studio.Settings.SourceCameraNumbers.GetValueOrDefault(c.Id))
                .ToList();

        /// <summary>
        /// Every value is a string: a missing camera number becomes "0", and isActive and isOnAir
        /// compare the id with the program source and the on-air set at the moment of the call.
        /// </summary>
        private Dictionary<string, string> CameraEntry(Guid id, string name, bool withPreview)
        {
            var entry = new Dictionary<string, string>
            {
                ["id"] = Id(id),
                ["name"] = name,
                ["group"] = studio.Settings.GroupFor(id).Letter(),
                ["number"] = studio.Settings.SourceCameraNumbers.GetValueOrDefault(id).ToString(),
                ["isActive"] = (studio.ProgramSourceId == id).ToString().ToLowerInvariant(),
                ["isOnAir"] = studio.OnAirSourceIds().Contains(id).ToString().ToLowerInvariant(),
            };
            // The preview key is added only when previews are requested, a thumbnail delegate is
            // set and it returns a value for this id.
            if (withPreview && studio.CameraThumbnailBase64?.Invoke(id) is { } t)
                entry["preview"] = t;
            return entry;
        }

        /// <summary>
        /// Cameras come from the camera pool plus companion camera ids, de-duplicated, then ordered
        /// by group priority and by camera number (0 when unset); the work is synchronous and is
        /// wrapped in an already-completed task.
        /// </summary>
        public Task<IReadOnlyList<IReadOnlyDictionary<string, string>>> GetCameraPreviewsAsync() =>
            Task.FromResult<IReadOnlyList<IReadOnlyDictionary<string, string>>>(
                CameraList().Select(c => (IReadOnlyDictionary<string, string>)CameraEntry(c.Id, c.Name, withPreview: true)).ToList());

        public async Task<MasterModePreviewSet> GetFullPreviewsAsync()
        {
            var cameras = await GetCameraPreviewsAsync();

            // A scene is active only when its id equals the studio's active scene id, so at most
            // one scene reports "true".
            var scenes = studio.Scenes.Select(sc => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
            {
                ["id"] = Id(sc.Id), ["name"] = sc.Name,
                ["isActive"] = (sc.Id == studio.ActiveSceneId).ToString().ToLowerInvariant(),
            }).ToList();

            // Auto-switcher overlays are left out. isActive is what is shown now with any override
            // applied, while isInActiveScene only says the overlay has a placement in the active
            // scene, so an overlay can be placed but hidden.
            var overlays = studio.Overlays.Where(o => o.Type != OverlayType.AutoSwitcher)
                .Select(o => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                {
                    ["id"] = Id(o.Id), ["name"] = o.Name,
                    // What the scene shows now (the override considered) — and whether it is used at all.
                    ["isActive"] = studio.IsOverlayVisible(o).ToString().ToLowerInvariant(),
                    ["isInActiveScene"] = studio.ActivePlacements(o).Any().ToString().ToLowerInvariant(),
                }).ToList();

            return new MasterModePreviewSet(cameras, scenes, overlays);
        }

        public MasterModeStudioState GetStudioState()
        {
            // The switcher is read once into a local, so every switcher field below comes from the
            // same object; with none, flags are false, ids and names null and the countdown 0.
            var switcher = studio.ProgramAutoSwitcher;
            var activeCameraId = studio.ProgramSourceId;
            var state = new MasterModeStudioState
            {
                IsRecording = studio.Recording?.IsRecording ?? false,
                IsBroadcasting = studio.Broadcast?.IsBroadcasting ?? false,
                IsAutoswitchActive = switcher?.IsRunning ?? false,
                IsAutoswitchPaused = switcher?.IsPaused ?? false,
                ActiveCameraId = activeCameraId is { } c ? Id(c) : null,
                ActiveSceneId = studio.ActiveSceneId is { } sc ? Id(sc) : null,
                ActiveOverlayIds = studio.OverlaysOnScene()
                    .Where(o => studio.IsOverlayVisible(o.Overlay))
                    .Select(o => Id(o.Overlay.Id)).ToList(),
                OnDeckCameraId = switcher?.NextSourceId is { } next ? Id(next) : null,
                CountdownSeconds = switcher?.CountdownSeconds ?? 0,
                ActiveCameraName = activeCameraId is { } ac ? studio.Settings.CameraDisplayName(ac) : null,
                OnDeckCameraName = switcher?.NextSourceId is { } nc ? studio.Settings.CameraDisplayName(nc) : null,
                IsOverrideActive = studio.CommandOverrideSourceId != null,
                ActiveCameraNames = studio.OnAirSourceIds().Select(id => studio.Settings.CameraDisplayName(id)).ToList(),
            };
            // The scripture reference, text and version are filled in only when the placed
            // overlay's scene entry is visible; a hidden or absent placement gives nulls and
            // ScriptureVisible false.
            var placed = studio.PlacedScriptureOverlay();
            state = state with { ActiveScriptureReference = placed is { SceneEntry.IsVisible: true } ? placed.Value.Overlay.ScriptureReference : null };
            state = state with { ActiveScriptureText = placed is { SceneEntry.IsVisible: true } ? placed.Value.Overlay.ScriptureText : null };
            state = state with { ActiveScriptureVersion = placed is { SceneEntry.IsVisible: true } ? placed.Value.Overlay.ScriptureVersion : null };
            state = state with { ScriptureVisible = placed?.SceneEntry.IsVisible ?? false };
            return state;
        }

        // The AI Director panel's values — also the packs surface's "read studio deck state" step.
        public IReadOnlyDictionary<string, string> GetDeckStateFields()
        {
            var fields = new Dictionary<string, string>();
            // With no program auto-switcher overlay, none of the zone, gap, music or group-mix
            // keys are present. Only the speech-pause pair and the score fields follow.
            // Read where the engine reads them: the scene's snapshot when the scene pins one.
            var settings = studio.ProgramAutoSwitcherOverlay() is { AutoSwitcherSettings: not null } overlay
                ? AutoSwitcherSettingsEditor.ForActiveScene(studio, overlay).Settings : null;
            // These seven keys are present only when the program auto-switcher overlay has
            // settings.
            if (settings != null)
            {
                fields["zoneAwareness"] = Bool(settings.FaceAwareSwitchingEnabled);
                fields["gapAwareness"] = Bool(settings.SpeechPauseEnabled);
                fields["musicAwareness"] = Bool(settings.ConcertModeEnabled);
                fields["groupMixA"] = settings.GroupAPercentage.ToString();
                fields["groupMixB"] = settings.GroupBPercentage.ToString();
                fields["groupMixC"] = settings.GroupCPercentage.ToString();
                fields["groupMixD"] = settings.GroupDPercentage.ToString();
            }
            // This reads the overlay's own settings directly, not the scene-resolved copy used for
            // gapAwareness above.
            fields["waitsForSpeechPause"] =
                Bool(studio.ProgramAutoSwitcherOverlay()?.AutoSwitcherSettings?.SpeechPauseEnabled ?? false);
            // This key is always sent as "false" from here.
            fields["holdingForSpeechPause"] = Bool(false);
            // Score fields are copied last, so a key they share with an earlier one overwrites it;
            // with no score delegate or no result, only scoreAvailable "false" is added.
            if (studio.ScoreStateFields?.Invoke() is { } scoreFields)
                foreach (var kv in scoreFields) fields[kv.Key] = kv.Value;
            else fields["scoreAvailable"] = "false";

            return fields;
        }

        /// <summary>
        /// Matches the lowercase output of ToString().ToLowerInvariant() used elsewhere in this
        /// bridge.
        /// </summary>
        private static string Bool(bool v) => v ? "true" : "false";

        /// <summary>
        /// Returns null when no issue-watch delegate is set.
        /// </summary>
        public IReadOnlyDictionary<string, string>? IssueWatchKey() =>
            studio.IssueWatchKeyFields?.Invoke();

        // Release this device's override, and only this one (another device's override is theirs to release).
        public void OnMasterModeRevoked(Guid deviceId)
        {
            // An unknown device, or a device with no stable source id, leaves the override
            // untouched.
            if (cameraManager.Get(deviceId)?.StableSourceId is { } stable
                && studio.CommandOverrideSourceId == stable)
                studio.CommandOverrideSourceId = null;
        }

        // Per-device override (the Deck half) — set and cleared by stable camera id.
        public void SetMasterModeOverride(Guid stableSourceId)
        {
            studio.CommandOverrideSourceId = stableSourceId;
            // A cut takes down a default screen the operator raised, as switch_camera does.
            studio.Fallback.SetLive();
        }

        /// <summary>
        /// The override is cleared only while it still points at this camera, so a late clear
        /// cannot drop a newer override set for another camera.
        /// </summary>
        public void ClearMasterModeOverrideIf(Guid stableSourceId)
        {
            if (studio.CommandOverrideSourceId == stableSourceId) studio.CommandOverrideSourceId = null;
        }

        /// <summary>
        /// With no instruction handler set, the text is dropped silently.
        /// </summary>
        public void InstructAiDirector(string text, double speechConfidence)
            => studio.AiDirectorInstruction?.Invoke(text, speechConfidence);

        public bool IsRecording => studio.Recording?.IsRecording ?? false;
        public bool IsBroadcasting => studio.Broadcast?.IsBroadcasting ?? false;

        // SECTION: Automated command actions — what the post-command confirmation reads back.

        public void ToggleCameraOverride(Guid sourceId)
        {
            // The same id twice clears the override; a different id replaces it. For example, with
            // the override on camera A, toggling A gives null and toggling B gives B.
            studio.CommandOverrideSourceId = studio.CommandOverrideSourceId == sourceId ? null : sourceId;
            // The fallback screen is taken down on both the set and the clear paths.
            studio.Fallback.SetLive();
        }

        public void PauseAutoSwitchers() => studio.AutoSwitcherPause();

        public void ResumeAutoSwitchers() => studio.AutoSwitcherResume();

        public void SkipToNext() => studio.AutoSwitcherNext();

        /// <summary>
        /// Null means success; otherwise the message says why. The checks run in this order:
        /// recording service, then folder, then the start itself.
        /// </summary>
        public Task<string?> StartRecordingAsync()
        {
            if (studio.Recording == null) return Task.FromResult<string?>("Recording is not available.");
            if (!studio.HasRecordingDirectory) return Task.FromResult<string?>("Choose a recording folder first.");
            return Task.FromResult<string?>(
                studio.StartRecording(false) ? null : "Recording did not start.");
        }

        public void StopRecording() => studio.StopRecording();

        /// <summary>
        /// A stream that is still starting counts as success; any exception from starting is
        /// returned as its message instead of being thrown.
        /// </summary>
        public async Task<string?> StartBroadcastAsync()
        {
            if (studio.Broadcast == null) return "Streaming is not available.";
            try
            {
                await studio.StartBroadcastAsync();
                return studio.Broadcast.IsBroadcasting || studio.Broadcast.IsStarting
                    ? null : "The stream did not start.";
            }
            catch (Exception ex) { return ex.Message; }
        }

        public Task StopBroadcastWithFadeAsync() => studio.StopBroadcastWithFadeAsync();

        public void ActivateScene(Guid sceneId) => studio.ActivateScene(sceneId);

        public void ToggleOverlayInActiveScene(Guid overlayId)
        {
            // An overlay id that is not found is ignored.
            if (studio.OverlayById(overlayId) is { } overlay)
                studio.ToggleOverlayInActiveScene(overlay);
        }

        public void ShowScripture(string reference, string verseText, string version, string? displaySceneId)
        {
            // The named display is the active one — switch before the verse is placed.
            if (Guid.TryParse(displaySceneId, out var sceneId) && sceneId != studio.ActiveSceneId)
                studio.ActivateScene(sceneId);
            // An unparseable reference still shows its raw text, with an empty book abbreviation
            // and chapter and verse 0.
            var parsed = BibleData.ParseReference(reference);
            studio.ShowScriptureVerse(new ScriptureVerseDisplay(reference, verseText, version,
                parsed?.Book.Abbreviation ?? "", parsed?.Chapter ?? 0, parsed?.Verse ?? 0));
        }

        public void ScriptureNext() => studio.ScriptureNavigate(true);

        public void ScripturePrevious() => studio.ScriptureNavigate(false);

        public void ScriptureToggle()
        {
            // This flips the current placement's visibility; with no placed scripture overlay,
            // nothing happens.
            if (studio.PlacedScriptureOverlay() is { } placed)
                studio.SetPlacementVisible(placed.SceneEntry, placed.Overlay, !placed.SceneEntry.IsVisible);
        }

        // A stage zone picked on the master deck — recall it on its source.
        public void RecallZone(Guid sourceId, Guid zoneId) => studio.RecallStageZone?.Invoke(sourceId, zoneId);
    }
}
