/*
 * Builds the "looks" and "movements" parts of the settings key list. Each static method only
 * appends to a list its caller owns, and keeps no state of its own. Each entry binds a JSON key to
 * a getter and a setter lambda on an AppSettings instance, and to a write mode. Three keys also
 * get a normalizer, and one key clamps inside its setter instead.
 */
using PelvaLia.Core.Cameras;
using System.Text.Json;

namespace PelvaLia.Core.Settings;

/// <summary>
/// The application's settings. Each setting is registered as a <see cref="SettingKey"/>
/// with its JSON key, its accessors, its write mode and, where needed, a normalizer
/// applied to the stored value.
/// </summary>
public sealed partial class AppSettings
{
    // ---- Looks -----------------------------------------------------------

    private static void RegisterLooks(List<SettingKey> k)
    {
        // The getter and setter in each entry must name the same property. If they differ, loading
        // fills one property while saving reads another, and the value silently fails to
        // round-trip.
        k.Add(Key.Of("minimumFPS", s => s.MinimumFPS, (s, v) => s.MinimumFPS = v, WriteMode.Always));
        k.Add(Key.Of("requireRecordingForGroupCD", s => s.RequireRecordingForGroupCD, (s, v) => s.RequireRecordingForGroupCD = v, WriteMode.Always));
        // A value within 0.001 of 0.84 is replaced by 1.18, so 0.8405 becomes 1.18, while 0.842 or
        // any other value passes through unchanged. The tolerance test, rather than ==, also
        // catches values that differ from 0.84 only by floating-point error.
        k.Add(Key.Of("previewWidthScale", s => s.PreviewWidthScale, (s, v) => s.PreviewWidthScale = v, WriteMode.Always,
            v => Math.Abs(v - 0.84) < 0.001 ? 1.18 : v));
        // Camera Previews layout: whether the source chips are split across two rows.
        k.Add(Key.Of("cameraPreviewsUseTwoRows", s => s.CameraPreviewsUseTwoRows, (s, v) => s.CameraPreviewsUseTwoRows = v, WriteMode.Always));
        // None of the frame-rate keys here (this one and the guest, stage-zone and multiview rows
        // below) has a normalizer. A zero or negative number in the JSON therefore reaches the
        // property as written.
        k.Add(Key.Of("previewFrameRate", s => s.PreviewFrameRate, (s, v) => s.PreviewFrameRate = v, WriteMode.Always));
        k.Add(Key.Of("qualityChipMetric", s => s.QualityChipMetric, (s, v) => s.QualityChipMetric = v, WriteMode.Always));
        // Lower-third glyph-cycling timing.
        k.Add(Key.Of("lowerThirdGlyphStagger", s => s.LowerThirdGlyphStagger, (s, v) => s.LowerThirdGlyphStagger = v, WriteMode.Always));
        // The stagger, duration and reveal budget are registered independently. No rule here ties
        // the budget to the stagger or the duration.
        k.Add(Key.Of("lowerThirdGlyphDuration", s => s.LowerThirdGlyphDuration, (s, v) => s.LowerThirdGlyphDuration = v, WriteMode.Always));
        k.Add(Key.Of("lowerThirdRevealBudget", s => s.LowerThirdRevealBudget, (s, v) => s.LowerThirdRevealBudget = v, WriteMode.Always));
        k.Add(Key.Of("guestRowFrameRate", s => s.GuestRowFrameRate, (s, v) => s.GuestRowFrameRate = v, WriteMode.Always));
        k.Add(Key.Of("stageZonePreviewFrameRate", s => s.StageZonePreviewFrameRate, (s, v) => s.StageZonePreviewFrameRate = v, WriteMode.Always));
        k.Add(Key.Of("multiviewRowFrameRate", s => s.MultiviewRowFrameRate, (s, v) => s.MultiviewRowFrameRate = v, WriteMode.Always));
        // Math.Clamp bounds the sample period to 0.5–30 seconds, so a stored 0.1 becomes 0.5, 60
        // becomes 30, and 5 stays 5.
        k.Add(Key.Of("opticalQualitySampleSeconds", s => s.OpticalQualitySampleSeconds, (s, v) => s.OpticalQualitySampleSeconds = v, WriteMode.Always,
            v => Math.Clamp(v, 0.5, 30.0)));
        // The same clamp pattern with tighter bounds, 0.25–15 seconds: 0.1 becomes 0.25 and 20
        // becomes 15.
        k.Add(Key.Of("frameIntelligenceSampleSeconds", s => s.FrameIntelligenceSampleSeconds, (s, v) => s.FrameIntelligenceSampleSeconds = v, WriteMode.Always,
            v => Math.Clamp(v, 0.25, 15.0)));
        // This key lists sources by an "enabled" name, while virtualPTZDisabledSources below uses
        // a "disabled" name. Swapping the two while editing would invert their meaning.
        k.Add(Key.Of("autoFrameEnabledSources", s => s.AutoFrameEnabledSources, (s, v) => s.AutoFrameEnabledSources = v, WriteMode.Always));
        k.Add(Key.Of("programFrameCriticEnabled", s => s.ProgramFrameCriticEnabled, (s, v) => s.ProgramFrameCriticEnabled = v, WriteMode.Always));
        k.Add(Key.Of("operatorCameraRowsGrouped", s => s.OperatorCameraRowsGrouped, (s, v) => s.OperatorCameraRowsGrouped = v, WriteMode.Always));
        k.Add(Key.Of("operatorSortedRows", s => s.OperatorSortedRows, (s, v) => s.OperatorSortedRows = v, WriteMode.Always));
        k.Add(Key.Of("autoFrameSubjects", s => s.AutoFrameSubjects, (s, v) => s.AutoFrameSubjects = v, WriteMode.Always));
        k.Add(Key.Of("autoFrameZoomLimit", s => s.AutoFrameZoomLimit, (s, v) => s.AutoFrameZoomLimit = v, WriteMode.Always));
        k.Add(Key.Of("autoFrameResponsiveness", s => s.AutoFrameResponsiveness, (s, v) => s.AutoFrameResponsiveness = v, WriteMode.Always));
        k.Add(Key.Of("autoGroupTrackingZoomInPerSecond", s => s.AutoGroupTrackingZoomInPerSecond, (s, v) => s.AutoGroupTrackingZoomInPerSecond = v, WriteMode.Always));
        k.Add(Key.Of("autoGroupTrackingZoomOutPerSecond", s => s.AutoGroupTrackingZoomOutPerSecond, (s, v) => s.AutoGroupTrackingZoomOutPerSecond = v, WriteMode.Always));
        // The virtual PTZ rates, minimum window side and timing keys below have no bounds applied
        // in this file.
        k.Add(Key.Of("virtualPTZDisabledSources", s => s.VirtualPTZDisabledSources, (s, v) => s.VirtualPTZDisabledSources = v, WriteMode.Always));
        k.Add(Key.Of("virtualPTZPanRate", s => s.VirtualPTZPanRate, (s, v) => s.VirtualPTZPanRate = v, WriteMode.Always));
        k.Add(Key.Of("virtualPTZZoomRate", s => s.VirtualPTZZoomRate, (s, v) => s.VirtualPTZZoomRate = v, WriteMode.Always));
        k.Add(Key.Of("virtualPTZMinimumWindowShortSide", s => s.VirtualPTZMinimumWindowShortSide, (s, v) => s.VirtualPTZMinimumWindowShortSide = v, WriteMode.Always));
        k.Add(Key.Of("virtualPTZGlideSeconds", s => s.VirtualPTZGlideSeconds, (s, v) => s.VirtualPTZGlideSeconds = v, WriteMode.Always));
        k.Add(Key.Of("virtualPTZCrawlEaseSeconds", s => s.VirtualPTZCrawlEaseSeconds, (s, v) => s.VirtualPTZCrawlEaseSeconds = v, WriteMode.Always));
        k.Add(Key.Of("digitalActionModes", s => s.DigitalActionModes, (s, v) => s.DigitalActionModes = v, WriteMode.Always));
        k.Add(Key.Of("digitalPadSources", s => s.DigitalPadSources, (s, v) => s.DigitalPadSources = v, WriteMode.Always));
        k.Add(Key.Of("cameraShake", s => s.CameraShake, (s, v) => s.CameraShake = v, WriteMode.Always));
        k.Add(Key.Of("cameraShakeRampSeconds", s => s.CameraShakeRampSeconds, (s, v) => s.CameraShakeRampSeconds = v, WriteMode.Always));
        k.Add(Key.Of("cinematicLook", s => s.CinematicLook, (s, v) => s.CinematicLook = v, WriteMode.Always));
        // This and four other "looks" keys (cinematicStage, cinematicStageTuning,
        // creatorEffectsTuning, courtTracking) use WriteMode.IfPresent. Every other key in this
        // method uses Always, so changing a key's mode changes how it is written alongside the
        // rest.
        k.Add(Key.Of("cinematicLookTuning", s => s.CinematicLookTuning, (s, v) => s.CinematicLookTuning = v, WriteMode.IfPresent));
        k.Add(Key.Of("cinematicStage", s => s.CinematicStage, (s, v) => s.CinematicStage = v, WriteMode.IfPresent));
        k.Add(Key.Of("cinematicStageTuning", s => s.CinematicStageTuning, (s, v) => s.CinematicStageTuning = v, WriteMode.IfPresent));
        k.Add(Key.Of("cinematicCardOrder", s => s.CinematicCardOrder, (s, v) => s.CinematicCardOrder = v, WriteMode.Always));
        k.Add(Key.Of("paneLayouts", s => s.PaneLayouts, (s, v) => s.PaneLayouts = v, WriteMode.Always));
        k.Add(Key.Of("mediaLibraryTileSize", s => s.MediaLibraryTileSize, (s, v) => s.MediaLibraryTileSize = v, WriteMode.Always));
        k.Add(Key.Of("mediaLibraryNewestFirst", s => s.MediaLibraryNewestFirst, (s, v) => s.MediaLibraryNewestFirst = v, WriteMode.Always));
        // Unlike the normalizers above, this lower bound sits in the setter lambda. Whenever this
        // key's setter runs, 0 or -5 is stored as 1 and 7 stays 7; a direct assignment to the
        // property elsewhere bypasses it.
        k.Add(Key.Of("mediaLibraryRecentDays", s => s.MediaLibraryRecentDays, (s, v) => s.MediaLibraryRecentDays = Math.Max(1, v), WriteMode.Always));
        k.Add(Key.Of("creatorEffects", s => s.CreatorEffects, (s, v) => s.CreatorEffects = v, WriteMode.Always));
        k.Add(Key.Of("creatorEffectsTuning", s => s.CreatorEffectsTuning, (s, v) => s.CreatorEffectsTuning = v, WriteMode.IfPresent));
        // This is the last "looks" registration. Any new key for this group is added here, using
        // the same Key.Of shape.
        k.Add(Key.Of("courtTracking", s => s.CourtTracking, (s, v) => s.CourtTracking = v, WriteMode.IfPresent));
    }

    // ---- Movements -------------------------------------------------------

    public JsonElement? PresenterPlacement { get; set; }

    /// <summary>
    /// Has the same shape as RegisterLooks: it appends one entry per key to the caller's list and
    /// normalizes none of the values.
    /// </summary>
    private static void RegisterMovements(List<SettingKey> k)
    {
        // The profiles, movements, pinned ids, endpoints, reach maps and placements are all
        // written with WriteMode.Always. The only exception in this group is presenterPlacement.
        k.Add(Key.Of("ptzCapabilityProfiles", s => s.PtzCapabilityProfiles, (s, v) => s.PtzCapabilityProfiles = v, WriteMode.Always));
        k.Add(Key.Of("cameraMovements", s => s.CameraMovements, (s, v) => s.CameraMovements = v, WriteMode.Always));
        k.Add(Key.Of("pinnedCameraMovementIds", s => s.PinnedCameraMovementIds, (s, v) => s.PinnedCameraMovementIds = v, WriteMode.Always));
        k.Add(Key.Of("cameraMovementEndpoints", s => s.CameraMovementEndpoints, (s, v) => s.CameraMovementEndpoints = v, WriteMode.Always));
        k.Add(Key.Of("ptzReachMaps", s => s.PtzReachMaps, (s, v) => s.PtzReachMaps = v, WriteMode.Always));
        k.Add(Key.Of("cameraPlacements", s => s.CameraPlacements, (s, v) => s.CameraPlacements = v, WriteMode.Always));
        // PresenterPlacement is declared in this file as a nullable JsonElement, not a typed
        // model. Its JSON is therefore held as-is, and it is the one movements key registered with
        // IfPresent.
        k.Add(Key.Of("presenterPlacement", s => s.PresenterPlacement, (s, v) => s.PresenterPlacement = v, WriteMode.IfPresent));
        // The six guest lower-third timings are separate keys with no normalizer. Nothing here
        // requires, for example, the long duration to exceed the short one.
        k.Add(Key.Of("guestLowerThirdShortSeconds", s => s.GuestLowerThirdShortSeconds, (s, v) => s.GuestLowerThirdShortSeconds = v, WriteMode.Always));
        k.Add(Key.Of("guestLowerThirdLongSeconds", s => s.GuestLowerThirdLongSeconds, (s, v) => s.GuestLowerThirdLongSeconds = v, WriteMode.Always));
        k.Add(Key.Of("guestLowerThirdRepeatSeconds", s => s.GuestLowerThirdRepeatSeconds, (s, v) => s.GuestLowerThirdRepeatSeconds = v, WriteMode.Always));
        k.Add(Key.Of("guestLowerThirdRepeatPauseSeconds", s => s.GuestLowerThirdRepeatPauseSeconds, (s, v) => s.GuestLowerThirdRepeatPauseSeconds = v, WriteMode.Always));
        k.Add(Key.Of("guestLowerThirdOccasionalSeconds", s => s.GuestLowerThirdOccasionalSeconds, (s, v) => s.GuestLowerThirdOccasionalSeconds = v, WriteMode.Always));
        k.Add(Key.Of("guestLowerThirdOccasionalPauseSeconds", s => s.GuestLowerThirdOccasionalPauseSeconds, (s, v) => s.GuestLowerThirdOccasionalPauseSeconds = v, WriteMode.Always));
        // The three reach-scan timings are independent numbers. This file applies no minimum to
        // any of them.
        k.Add(Key.Of("reachScanTypicalSeconds", s => s.ReachScanTypicalSeconds, (s, v) => s.ReachScanTypicalSeconds = v, WriteMode.Always));
        k.Add(Key.Of("ptzReachScanSeconds", s => s.PtzReachScanSeconds, (s, v) => s.PtzReachScanSeconds = v, WriteMode.Always));
        k.Add(Key.Of("reachScanCompletionHoldSeconds", s => s.ReachScanCompletionHoldSeconds, (s, v) => s.ReachScanCompletionHoldSeconds = v, WriteMode.Always));
        // Radial Camera Speed Dial.
        k.Add(Key.Of("cameraSpeedDialEnabled", s => s.CameraSpeedDialEnabled, (s, v) => s.CameraSpeedDialEnabled = v, WriteMode.Always));
        // The speed-dial slots, pinned tile action ids and tile action usage are stored as given,
        // with no bound on their length or content in this file.
        k.Add(Key.Of("cameraSpeedDialSlots", s => s.CameraSpeedDialSlots, (s, v) => s.CameraSpeedDialSlots = v, WriteMode.Always));
        k.Add(Key.Of("pinnedCameraTileActionIds", s => s.PinnedCameraTileActionIds, (s, v) => s.PinnedCameraTileActionIds = v, WriteMode.Always));
        k.Add(Key.Of("cameraTileActionUsage", s => s.CameraTileActionUsage, (s, v) => s.CameraTileActionUsage = v, WriteMode.Always));
        k.Add(Key.Of("cameraSpeedDialOpenSeconds", s => s.CameraSpeedDialOpenSeconds, (s, v) => s.CameraSpeedDialOpenSeconds = v, WriteMode.Always));
        // Both speed-dial timings, like every key in this method, are written with
        // WriteMode.Always and passed through unchanged.
        k.Add(Key.Of("cameraSpeedDialAutoCloseSeconds", s => s.CameraSpeedDialAutoCloseSeconds, (s, v) => s.CameraSpeedDialAutoCloseSeconds = v, WriteMode.Always));
    }
}
