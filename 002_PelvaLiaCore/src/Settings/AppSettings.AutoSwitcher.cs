/*
 * Declares auto-switcher, control-server LAN, stage-zone overlay, containment and concert-mode
 * properties on the settings class, and registers persisted setting keys. The keys cover auto
 * switching, restrictions, scheduling, the control server, stage zones, handoff timing, captions,
 * dead air and recognizer monitoring. RegisterAutoSwitcher is static and receives a caller-owned
 * list. Each key it appends holds a name, a getter and a setter that act on whatever AppSettings
 * instance the caller later supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Settings;

public sealed partial class AppSettings
{
    /// <summary>
    /// Persisted as the bool key "autoSwitcherRandomMode"; its companion type below is stored under
    /// its own key, so each can be read back without the other.
    /// </summary>
    public bool AutoSwitcherRandomMode { get; set; }
    public RandomModeType AutoSwitcherRandomModeType { get; set; }
    /// <summary>
    /// Groups B to D are declared here, and all four group values, A included, are registered as
    /// plain ints under autoSwitcherGroupA through autoSwitcherGroupD.
    /// </summary>
    public int AutoSwitcherGroupB { get; set; }
    public int AutoSwitcherGroupC { get; set; }
    public int AutoSwitcherGroupD { get; set; }
    /// <summary>
    /// Whether the web control interface (HTTP server) accepts connections from the LAN, not just from this machine.
    /// </summary>
    public bool ControlServerAllowsLAN { get; set; }
    /// <summary>Local editor aid: draw the configured stage volume over the active preview.</summary>
    public bool ShowStageZoneOverlay { get; set; }
    /// <summary>Whether presenter center/mobility should use the full person or the lower-body contact point.</summary>
    public StageZoneContainmentMode StageZoneContainmentMode { get; set; }

    /// <summary>
    /// Only appends to k and never clears or checks it, so calling it twice on one list adds every
    /// key twice. Each Key.Of call pairs a string name with a lambda reading the property from an
    /// AppSettings instance and one writing a value of the stated type back. Every entry here
    /// passes WriteMode.Always.
    /// </summary>
    private static void RegisterAutoSwitcher(List<SettingKey> k)
    {
        // Each name is the property name with its first letter lowercased, for example
        // AutoSwitcherEnabled becomes "autoSwitcherEnabled"; a new entry should keep that pattern
        // so names stay predictable.
        k.Add(Key.Of<bool>("autoSwitcherEnabled", s => s.AutoSwitcherEnabled, (s, v) => s.AutoSwitcherEnabled = v, WriteMode.Always));
        // Both interval values are typed as string rather than a number, so whatever parses them
        // into durations has to cope with the raw text.
        k.Add(Key.Of<string>("autoSwitcherInterval", s => s.AutoSwitcherInterval, (s, v) => s.AutoSwitcherInterval = v, WriteMode.Always));
        k.Add(Key.Of<string>("autoSwitcherMaxInterval", s => s.AutoSwitcherMaxInterval, (s, v) => s.AutoSwitcherMaxInterval = v, WriteMode.Always));
        k.Add(Key.Of<bool>("autoSwitcherRandomMode", s => s.AutoSwitcherRandomMode, (s, v) => s.AutoSwitcherRandomMode = v, WriteMode.Always));
        // The enum is registered through Key.Of<RandomModeType>, so the key's type parameter
        // decides how the value is converted.
        k.Add(Key.Of<RandomModeType>("autoSwitcherRandomModeType", s => s.AutoSwitcherRandomModeType, (s, v) => s.AutoSwitcherRandomModeType = v, WriteMode.Always));
        k.Add(Key.Of<int>("autoSwitcherGroupA", s => s.AutoSwitcherGroupA, (s, v) => s.AutoSwitcherGroupA = v, WriteMode.Always));
        k.Add(Key.Of<int>("autoSwitcherGroupB", s => s.AutoSwitcherGroupB, (s, v) => s.AutoSwitcherGroupB = v, WriteMode.Always));
        k.Add(Key.Of<int>("autoSwitcherGroupC", s => s.AutoSwitcherGroupC, (s, v) => s.AutoSwitcherGroupC = v, WriteMode.Always));
        k.Add(Key.Of<int>("autoSwitcherGroupD", s => s.AutoSwitcherGroupD, (s, v) => s.AutoSwitcherGroupD = v, WriteMode.Always));
        k.Add(Key.Of<bool>("ptzRestrictionEnabled", s => s.PtzRestrictionEnabled, (s, v) => s.PtzRestrictionEnabled = v, WriteMode.Always));
        k.Add(Key.Of<bool>("ptzRestrictionAllowOverride", s => s.PtzRestrictionAllowOverride, (s, v) => s.PtzRestrictionAllowOverride = v, WriteMode.Always));
        // The double-valued timing keys that follow each store one number whose unit is given by
        // the name's suffix, such as Seconds or Minutes.
        k.Add(Key.Of<double>("movementPresetSettleSeconds", s => s.MovementPresetSettleSeconds, (s, v) => s.MovementPresetSettleSeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("actionScheduleWindowMinutes", s => s.ActionScheduleWindowMinutes, (s, v) => s.ActionScheduleWindowMinutes = v, WriteMode.Always));
        k.Add(Key.Of<double>("actionScheduleWarningSeconds", s => s.ActionScheduleWarningSeconds, (s, v) => s.ActionScheduleWarningSeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("actionScheduleHorizonMinutes", s => s.ActionScheduleHorizonMinutes, (s, v) => s.ActionScheduleHorizonMinutes = v, WriteMode.Always));
        k.Add(Key.Of<double>("slowMoveSeconds", s => s.SlowMoveSeconds, (s, v) => s.SlowMoveSeconds = v, WriteMode.Always));
        // The port is an int and the LAN flag is a separate bool key, so changing one never
        // rewrites the other.
        k.Add(Key.Of<int>("controlServerPort", s => s.ControlServerPort, (s, v) => s.ControlServerPort = v, WriteMode.Always));
        k.Add(Key.Of<bool>("controlServerAllowsLAN", s => s.ControlServerAllowsLAN, (s, v) => s.ControlServerAllowsLAN = v, WriteMode.Always));
        k.Add(Key.Of<bool>("stageZonePersonDetection", s => s.StageZonePersonDetection, (s, v) => s.StageZonePersonDetection = v, WriteMode.Always));
        k.Add(Key.Of<bool>("showStageZoneOverlay", s => s.ShowStageZoneOverlay, (s, v) => s.ShowStageZoneOverlay = v, WriteMode.Always));
        // Registered with its enum type as the type parameter, like the random mode type above.
        k.Add(Key.Of<StageZoneContainmentMode>("stageZoneContainmentMode", s => s.StageZoneContainmentMode, (s, v) => s.StageZoneContainmentMode = v, WriteMode.Always));
        k.Add(Key.Of<double>("stageZoneEmptyDelaySeconds", s => s.StageZoneEmptyDelaySeconds, (s, v) => s.StageZoneEmptyDelaySeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("faceTurnAwayDelaySeconds", s => s.FaceTurnAwayDelaySeconds, (s, v) => s.FaceTurnAwayDelaySeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("cameraHandoffCooldownSeconds", s => s.CameraHandoffCooldownSeconds, (s, v) => s.CameraHandoffCooldownSeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("liveCaptionsTranscriptPauseSeconds", s => s.LiveCaptionsTranscriptPauseSeconds, (s, v) => s.LiveCaptionsTranscriptPauseSeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("deadAirWarningSeconds", s => s.DeadAirWarningSeconds, (s, v) => s.DeadAirWarningSeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("defaultScreenRetryIntervalSeconds", s => s.DefaultScreenRetryIntervalSeconds, (s, v) => s.DefaultScreenRetryIntervalSeconds = v, WriteMode.Always));
        k.Add(Key.Of<bool>("recognizerWatchdogEnabled", s => s.RecognizerWatchdogEnabled, (s, v) => s.RecognizerWatchdogEnabled = v, WriteMode.Always));
        k.Add(Key.Of<double>("recognizerStallSeconds", s => s.RecognizerStallSeconds, (s, v) => s.RecognizerStallSeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("recognizerRestartCooldownSeconds", s => s.RecognizerRestartCooldownSeconds, (s, v) => s.RecognizerRestartCooldownSeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("defaultHandoffDwellSeconds", s => s.DefaultHandoffDwellSeconds, (s, v) => s.DefaultHandoffDwellSeconds = v, WriteMode.Always));
        k.Add(Key.Of<double>("defaultHandoffFreshnessSeconds", s => s.DefaultHandoffFreshnessSeconds, (s, v) => s.DefaultHandoffFreshnessSeconds = v, WriteMode.Always));
        // Per-camera maps take a Guid for each camera and a double value. The getter hands back
        // the property's dictionary and the setter replaces the whole property with the value it
        // receives.
        k.Add(Key.Of<Dictionary<Guid, double>>("perCameraHandoffDwell", s => s.PerCameraHandoffDwell, (s, v) => s.PerCameraHandoffDwell = v, WriteMode.Always));
        k.Add(Key.Of<Dictionary<Guid, double>>("perCameraHandoffFreshness", s => s.PerCameraHandoffFreshness, (s, v) => s.PerCameraHandoffFreshness = v, WriteMode.Always));
        k.Add(Key.Of<Dictionary<Guid, double>>("perCameraMinimumDwell", s => s.PerCameraMinimumDwell, (s, v) => s.PerCameraMinimumDwell = v, WriteMode.Always));
        // A set of Guids rather than a map: a source is either in the set or not, and the set
        // itself cannot hold the same Guid twice.
        k.Add(Key.Of<HashSet<Guid>>("ignoreEmptyZoneSources", s => s.IgnoreEmptyZoneSources, (s, v) => s.IgnoreEmptyZoneSources = v, WriteMode.Always));
        k.Add(Key.Of<double>("darkFeedBrightnessThreshold", s => s.DarkFeedBrightnessThreshold, (s, v) => s.DarkFeedBrightnessThreshold = v, WriteMode.Always));
        // Last key registered; the list order follows the order of these Add calls.
        k.Add(Key.Of<Dictionary<Guid, double>>("perCameraMinimumFPS", s => s.PerCameraMinimumFPS, (s, v) => s.PerCameraMinimumFPS = v, WriteMode.Always));
    }

    /// <summary>Whether concert-only features are active.</summary>
    public bool ConcertModeEnabled { get; set; }
}
