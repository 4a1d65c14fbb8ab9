/*
 * Builds the camera, source and talker part of the settings key registry. Each Key.Of call ties a
 * persisted key string to a getter lambda, a setter lambda on AppSettings and a WriteMode, and
 * RegisterCameras and RegisterTalker append those entries to a list the caller supplies. Most
 * entries use WriteMode.Always, the two name-keyed legacy maps use WriteMode.Never, and
 * CreatorAutoDirect alone uses WriteMode.IfPresent. This part of the class also declares
 * CreatorAutoDirect as raw JSON and an extension-data dictionary for JSON keys that no member
 * matches. Neither register method depends on the other, and each appends a fresh set of entries
 * every time it runs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using PelvaLia.Core.Models;

namespace PelvaLia.Core.Settings;

/// <summary>
/// Application settings.
/// </summary>
public sealed partial class AppSettings
{
    /// <summary>
    /// Only appends to the list it is given and creates nothing, so the caller owns the list and
    /// decides where these entries fall relative to others. Running it twice on the same list adds
    /// every key twice, because List.Add does not check for duplicates.
    /// </summary>
    private static void RegisterCameras(List<SettingKey> k)
    {
        // The string is the name the entry is registered under, while the lambdas bind it to a
        // property. A property can therefore be renamed without touching the key, but changing the
        // string changes the registered name.
        k.Add(Key.Of("sourceGroups",
            s => s.SourceGroups, (s, v) => s.SourceGroups = v, WriteMode.Always));

        // Like most entries, this one is registered with WriteMode.Always, so its getter is always
        // part of what the registry writes.
        k.Add(Key.Of("poolRemovedCameraIds",
            s => s.PoolRemovedCameraIds, (s, v) => s.PoolRemovedCameraIds = v, WriteMode.Always));

        // name-keyed legacy view: read/migrate only, never written.
        k.Add(Key.Of("sourceGroupsByName",
            s => s.SourceGroupsByName, (s, v) => s.SourceGroupsByName = v, WriteMode.Never));

        // The getter and setter of each entry must name the same property, or a read would land in
        // a different member from the one later written.
        k.Add(Key.Of("savedSourceNames",
            s => s.SavedSourceNames, (s, v) => s.SavedSourceNames = v, WriteMode.Always));

        // preview tile order
        k.Add(Key.Of("cameraPreviewOrder",
            s => s.CameraPreviewOrder, (s, v) => s.CameraPreviewOrder = v, WriteMode.Always));

        // A single flag stored beside the group and order data above, registered on its own with
        // no link to those entries.
        k.Add(Key.Of("autoSortCamerasByGroup",
            s => s.AutoSortCamerasByGroup, (s, v) => s.AutoSortCamerasByGroup = v, WriteMode.Always));

        // Registered alone; nothing in this registry relates it to the other per-source maps.
        k.Add(Key.Of("sourceIsGraphicContent",
            s => s.SourceIsGraphicContent, (s, v) => s.SourceIsGraphicContent = v, WriteMode.Always));

        k.Add(Key.Of("alwaysAvailableSources",
            s => s.AlwaysAvailableSources, (s, v) => s.AlwaysAvailableSources = v, WriteMode.Always));

        // The companion entries from here on are plain property bindings; all of them use
        // WriteMode.Always.
        k.Add(Key.Of("companionParentIds",
            s => s.CompanionParentIds, (s, v) => s.CompanionParentIds = v, WriteMode.Always));

        // per-device static-scene overrides (StableId -> bool)
        k.Add(Key.Of("staticSceneOverrides",
            s => s.StaticSceneOverrides, (s, v) => s.StaticSceneOverrides = v, WriteMode.Always));

        // The four companion preview and prompter tunables are separate keys, so each can be read
        // or written without the others.
        k.Add(Key.Of("companionPrompterUpdateSeconds",
            s => s.CompanionPrompterUpdateSeconds, (s, v) => s.CompanionPrompterUpdateSeconds = v, WriteMode.Always));
        k.Add(Key.Of("companionProgramPreviewSeconds",
            s => s.CompanionProgramPreviewSeconds, (s, v) => s.CompanionProgramPreviewSeconds = v, WriteMode.Always));
        k.Add(Key.Of("companionProgramPreviewMaxFPS",
            s => s.CompanionProgramPreviewMaxFPS, (s, v) => s.CompanionProgramPreviewMaxFPS = v, WriteMode.Always));
        k.Add(Key.Of("companionProgramPreviewMaxHeight",
            s => s.CompanionProgramPreviewMaxHeight, (s, v) => s.CompanionProgramPreviewMaxHeight = v, WriteMode.Always));

        // The enable flag is its own key, independent of the concert tunables that follow; turning
        // it off here does not reset or skip them.
        k.Add(Key.Of("concertModeEnabled",
            s => s.ConcertModeEnabled, (s, v) => s.ConcertModeEnabled = v, WriteMode.Always));

        // Each concert tunable is a separate property with its own key, so a stored file may hold
        // any subset of them.
        k.Add(Key.Of("concertBeatsPerSwitch",
            s => s.ConcertBeatsPerSwitch, (s, v) => s.ConcertBeatsPerSwitch = v, WriteMode.Always));
        k.Add(Key.Of("concertBeatSensitivity",
            s => s.ConcertBeatSensitivity, (s, v) => s.ConcertBeatSensitivity = v, WriteMode.Always));
        k.Add(Key.Of("concertPhraseDetectionEnabled",
            s => s.ConcertPhraseDetectionEnabled, (s, v) => s.ConcertPhraseDetectionEnabled = v, WriteMode.Always));
        // Registered like the surrounding scalar tunables, with no range or type check at this
        // level.
        k.Add(Key.Of("concertLeadMicChannel",
            s => s.ConcertLeadMicChannel, (s, v) => s.ConcertLeadMicChannel = v, WriteMode.Always));

        // Minimum and maximum shot beats are two unrelated entries here, and this registry does
        // not check that one stays at or below the other.
        k.Add(Key.Of("concertMinShotBeats",
            s => s.ConcertMinShotBeats, (s, v) => s.ConcertMinShotBeats = v, WriteMode.Always));
        k.Add(Key.Of("concertMaxShotBeats",
            s => s.ConcertMaxShotBeats, (s, v) => s.ConcertMaxShotBeats = v, WriteMode.Always));
        k.Add(Key.Of("concertVaryShotLength",
            s => s.ConcertVaryShotLength, (s, v) => s.ConcertVaryShotLength = v, WriteMode.Always));

        // The energy enable flag and its two scale values are three separate keys, with no
        // grouping at the registry level.
        k.Add(Key.Of("concertEnergyPacingEnabled",
            s => s.ConcertEnergyPacingEnabled, (s, v) => s.ConcertEnergyPacingEnabled = v, WriteMode.Always));
        k.Add(Key.Of("concertEnergyMidScale",
            s => s.ConcertEnergyMidScale, (s, v) => s.ConcertEnergyMidScale = v, WriteMode.Always));
        k.Add(Key.Of("concertEnergyHighScale",
            s => s.ConcertEnergyHighScale, (s, v) => s.ConcertEnergyHighScale = v, WriteMode.Always));

        // Registration order inside this method sets only the order of entries in the list, not
        // any link between them.
        k.Add(Key.Of("concertCutLeadFrames",
            s => s.ConcertCutLeadFrames, (s, v) => s.ConcertCutLeadFrames = v, WriteMode.Always));
        k.Add(Key.Of("concertHoldThroughBuilds",
            s => s.ConcertHoldThroughBuilds, (s, v) => s.ConcertHoldThroughBuilds = v, WriteMode.Always));
        k.Add(Key.Of("concertWideReturnAfterShots",
            s => s.ConcertWideReturnAfterShots, (s, v) => s.ConcertWideReturnAfterShots = v, WriteMode.Always));
        k.Add(Key.Of("concertNoRevisitCuts",
            s => s.ConcertNoRevisitCuts, (s, v) => s.ConcertNoRevisitCuts = v, WriteMode.Always));
        k.Add(Key.Of("concertPhraseStartBias",
            s => s.ConcertPhraseStartBias, (s, v) => s.ConcertPhraseStartBias = v, WriteMode.Always));

        // Stored as its own entry, apart from the beats-per-switch key above.
        k.Add(Key.Of("concertPairBeats",
            s => s.ConcertPairBeats, (s, v) => s.ConcertPairBeats = v, WriteMode.Always));

        // Concert-mode tempo-aware transitions
        k.Add(Key.Of("concertTempoTransitionsEnabled",
            s => s.ConcertTempoTransitionsEnabled, (s, v) => s.ConcertTempoTransitionsEnabled = v, WriteMode.Always));
        // The tempo threshold and the two dissolve bounds are independent keys. As with the shot
        // beats, nothing here orders the shortest bound below the longest.
        k.Add(Key.Of("concertDissolveBelowBPM",
            s => s.ConcertDissolveBelowBPM, (s, v) => s.ConcertDissolveBelowBPM = v, WriteMode.Always));
        k.Add(Key.Of("concertShortestDissolve",
            s => s.ConcertShortestDissolve, (s, v) => s.ConcertShortestDissolve = v, WriteMode.Always));
        k.Add(Key.Of("concertLongestDissolve",
            s => s.ConcertLongestDissolve, (s, v) => s.ConcertLongestDissolve = v, WriteMode.Always));

        // per-source Low Bandwidth flag (StableId -> bool)
        k.Add(Key.Of("sourceLowBandwidth",
            s => s.SourceLowBandwidth, (s, v) => s.SourceLowBandwidth = v, WriteMode.Always));

        // per-device Portrait Mode flag (StableId -> bool)
        k.Add(Key.Of("sourcePortraitMode",
            s => s.SourcePortraitMode, (s, v) => s.SourcePortraitMode = v, WriteMode.Always));

        // per-device saved visual effects (StableId -> VisualEffects)
        k.Add(Key.Of("sourceVisualEffects",
            s => s.SourceVisualEffects, (s, v) => s.SourceVisualEffects = v, WriteMode.Always));

        // per-device local-camera audio inclusion (StableId -> bool)
        k.Add(Key.Of("localCameraAudioEnabled",
            s => s.LocalCameraAudioEnabled, (s, v) => s.LocalCameraAudioEnabled = v, WriteMode.Always));

        // per-device capture policy payload (StableId -> raw JSON element)
        k.Add(Key.Of("companionCapturePolicies",
            s => s.CompanionCapturePolicies, (s, v) => s.CompanionCapturePolicies = v, WriteMode.Always));

        // Companion clock-sync
        k.Add(Key.Of("companionClockSyncEnabled",
            s => s.CompanionClockSyncEnabled, (s, v) => s.CompanionClockSyncEnabled = v, WriteMode.Always));
        // The four clock-sync tunables follow their enable flag as separate keys. Changing one
        // does not touch the flag or the other three.
        k.Add(Key.Of("companionClockPingInterval",
            s => s.CompanionClockPingInterval, (s, v) => s.CompanionClockPingInterval = v, WriteMode.Always));
        k.Add(Key.Of("companionClockSampleWindow",
            s => s.CompanionClockSampleWindow, (s, v) => s.CompanionClockSampleWindow = v, WriteMode.Always));
        k.Add(Key.Of("companionClockBestSampleCount",
            s => s.CompanionClockBestSampleCount, (s, v) => s.CompanionClockBestSampleCount = v, WriteMode.Always));
        k.Add(Key.Of("companionClockPingTimeout",
            s => s.CompanionClockPingTimeout, (s, v) => s.CompanionClockPingTimeout = v, WriteMode.Always));

        // per-device global camera numbering (StableId -> number)
        k.Add(Key.Of("sourceCameraNumbers",
            s => s.SourceCameraNumbers, (s, v) => s.SourceCameraNumbers = v, WriteMode.Always));

        // Deprecated name-keyed string-to-int dict retained for old persisted-file
        // reading -- mirrors sourceGroupsByName above: never written.
        k.Add(Key.Of("sourceCameraNumbersByName",
            s => s.SourceCameraNumbersByName, (s, v) => s.SourceCameraNumbersByName = v, WriteMode.Never));

        // StableId -> custom display name
        k.Add(Key.Of("sourceCustomNames",
            s => s.SourceCustomNames, (s, v) => s.SourceCustomNames = v, WriteMode.Always));

        // StableId -> count
        k.Add(Key.Of("sourceAddUndoCount",
            s => s.SourceAddUndoCount, (s, v) => s.SourceAddUndoCount = v, WriteMode.Always));

        // Registered with WriteMode.Always like its neighbours. Its value type is whatever the
        // BroadcastDestinations property declares.
        k.Add(Key.Of("broadcastDestinations",
            s => s.BroadcastDestinations, (s, v) => s.BroadcastDestinations = v, WriteMode.Always));

        // StableId -> friendly device name
        k.Add(Key.Of("companionDeviceNames",
            s => s.CompanionDeviceNames, (s, v) => s.CompanionDeviceNames = v, WriteMode.Always));

        // StableId -> DateTime
        k.Add(Key.Of("sourceLastSeen",
            s => s.SourceLastSeen, (s, v) => s.SourceLastSeen = v, WriteMode.Always));

        // versioned schema marker
        k.Add(Key.Of("settingsSchemaVersion",
            s => s.SettingsSchemaVersion, (s, v) => s.SettingsSchemaVersion = v, WriteMode.Always));

        // List of currently-active NDI virtual camera sources (by StableId).
        k.Add(Key.Of("activeNDISources",
            s => s.ActiveNDISources, (s, v) => s.ActiveNDISources = v, WriteMode.Always));

        // List of currently-active local camera sources, by StableId.
        k.Add(Key.Of("activeLocalCameraIds",
            s => s.ActiveLocalCameraIds, (s, v) => s.ActiveLocalCameraIds = v, WriteMode.Always));

        // List of local camera sources the operator removed, by StableId.
        k.Add(Key.Of("hiddenLocalCameraIds",
            s => s.HiddenLocalCameraIds, (s, v) => s.HiddenLocalCameraIds = v, WriteMode.Always));

        // List of NDI virtual camera sources the operator removed, by StableId.
        k.Add(Key.Of("removedNDISourceIds",
            s => s.RemovedNDISourceIds, (s, v) => s.RemovedNDISourceIds = v, WriteMode.Always));

        // per-device camera overlays (key -> overlay-object array)
        k.Add(Key.Of("cameraOverlays",
            s => s.CameraOverlays, (s, v) => s.CameraOverlays = v, WriteMode.Always));

        // List of currently-active screen-capture sources (by StableId).
        k.Add(Key.Of("activeScreenCaptureIds",
            s => s.ActiveScreenCaptureIds, (s, v) => s.ActiveScreenCaptureIds = v, WriteMode.Always));

        // List of screen-capture sources the operator removed, by StableId.
        k.Add(Key.Of("hiddenScreenCaptureIds",
            s => s.HiddenScreenCaptureIds, (s, v) => s.HiddenScreenCaptureIds = v, WriteMode.Always));
    }

    /// <summary>
    /// Held as a nullable JsonElement, so the value stays raw JSON and is not mapped to a typed
    /// model. It is null until something sets it.
    /// </summary>
    public JsonElement? CreatorAutoDirect { get; set; }

    /// <summary>
    /// Follows the same append-only pattern as RegisterCameras and writes to its own
    /// caller-supplied list argument. Both methods can be called on one list, in either order.
    /// </summary>
    private static void RegisterTalker(List<SettingKey> k)
    {
        // This is the only entry in the file with WriteMode.IfPresent, and it pairs that mode with
        // a nullable property. Every talker key after it uses Always.
        k.Add(Key.Of("creatorAutoDirect",
            s => s.CreatorAutoDirect, (s, v) => s.CreatorAutoDirect = v, WriteMode.IfPresent));

        // The talker enable flag is its own key, separate from the tuning values below it.
        k.Add(Key.Of("talkerFollowEnabled",
            s => s.TalkerFollowEnabled, (s, v) => s.TalkerFollowEnabled = v, WriteMode.Always));
        // Each of the three time-based talker values gets its own entry, with no check here on
        // sign or range.
        k.Add(Key.Of("talkerSpeechSustainSeconds",
            s => s.TalkerSpeechSustainSeconds, (s, v) => s.TalkerSpeechSustainSeconds = v, WriteMode.Always));
        k.Add(Key.Of("talkerReturnAfterSeconds",
            s => s.TalkerReturnAfterSeconds, (s, v) => s.TalkerReturnAfterSeconds = v, WriteMode.Always));
        k.Add(Key.Of("talkerManualHoldSeconds",
            s => s.TalkerManualHoldSeconds, (s, v) => s.TalkerManualHoldSeconds = v, WriteMode.Always));
        // The two level values and the ratio and percent values below are plain scalar bindings.
        // This registry applies no clamping to any of them.
        k.Add(Key.Of("talkerBleedMarginDB",
            s => s.TalkerBleedMarginDB, (s, v) => s.TalkerBleedMarginDB = v, WriteMode.Always));
        k.Add(Key.Of("talkerMinimumLevelDB",
            s => s.TalkerMinimumLevelDB, (s, v) => s.TalkerMinimumLevelDB = v, WriteMode.Always));
        k.Add(Key.Of("talkerVoiceRatio",
            s => s.TalkerVoiceRatio, (s, v) => s.TalkerVoiceRatio = v, WriteMode.Always));
        // Last talker entry; a new talker setting needs its own Key.Of line here, or the registry
        // will have no entry for it.
        k.Add(Key.Of("talkerPreferPercent",
            s => s.TalkerPreferPercent, (s, v) => s.TalkerPreferPercent = v, WriteMode.Always));
    }

    /// <summary>
    /// Unknown JSON keys, preserved on round-trip so a save does not strip
    /// settings this build does not know.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }
}
