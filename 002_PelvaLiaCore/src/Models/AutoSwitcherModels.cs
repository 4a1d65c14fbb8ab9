using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Models;

/// <summary>
/// Auto Switcher overlay — named to avoid colliding with SCORE's Camera
/// Controller overlay, which is a genuinely different thing. Ported
/// wholesale from SCORE AutoSwitcherOverlayModels.swift
/// (PropertiesProtocol.swift:456). Percentages are Int 0-100, matching
/// upstream.
/// </summary>
public sealed class AutoSwitcherOverlaySettings
{
    public bool IsRandomMode { get; set; }
    /// <summary>
    /// Kept as the raw strings the companion app writes, not as parsed numbers.
    /// </summary>
    public string IntervalRawValue { get; set; } = "5";
    public string MaxIntervalRawValue { get; set; } = "30";
    public string RandomModeType { get; set; } = "Targeted Group Mix";
    public string SelectionMode { get; set; } = "equalProbability";
    public List<Guid> SourcePool { get; set; } = [];
    public Dictionary<string, string> SourceGroups { get; set; } = new();
    /// <summary>
    /// The group defaults sum to 100 (100/0/0/0), as do the zone-mix defaults below (60+30+5+5).
    /// </summary>
    public int GroupAPercentage { get; set; } = 100;
    public int GroupBPercentage { get; set; }
    public int GroupCPercentage { get; set; }
    public int GroupDPercentage { get; set; }
    public int ZoneMixFacePercentage { get; set; } = 60;
    public int ZoneMixPersonPercentage { get; set; } = 30;
    public int ZoneMixMotionPercentage { get; set; } = 5;
    public int ZoneMixNoZonePercentage { get; set; } = 5;
    public bool SpeechPauseEnabled { get; set; } = true;
    public double SpeechPauseThreshold { get; set; } = 0.1;
    public double SpeechPauseDuration { get; set; } = 2.0;
    public double SpeechPauseCooldown { get; set; } = 5.0;
    public bool SpeechPauseDeferEnabled { get; set; }
    public double SpeechPauseDeferGap { get; set; } = 1.0;
    public double SpeechPauseDeferMaxWait { get; set; } = 10.0;
    public bool SpeechPauseDeferSentenceEnd { get; set; } = true;
    public bool ConcertModeEnabled { get; set; }
    public int ConcertBeatsPerSwitch { get; set; } = 8;
    public double ConcertBeatSensitivity { get; set; } = 0.5;
    public bool ConcertPhraseDetection { get; set; } = true;
    /// <summary>
    /// Shot length bounds in beats, defaulting to 4–17. No scene override exists for these.
    /// </summary>
    public int ConcertMinShotBeats { get; set; } = 4;
    public int ConcertMaxShotBeats { get; set; } = 17;
    public string NoGoodCameraAction { get; set; } = "showDefaultScreen";
    public double NoCandidateGracePeriodSeconds { get; set; } = 5.0;
    /// <summary>
    /// MinimumDwellSeconds through WideShotSourceId have no counterpart in
    /// AutoSwitcherSceneOverrides, so every scene uses the overlay's values.
    /// </summary>
    public double MinimumDwellSeconds { get; set; }
    public bool FaceAwareSwitchingEnabled { get; set; }
    public double FallbackWarmupSeconds { get; set; }
    public string? DirectorStyle { get; set; }
    public Guid? WideShotSourceId { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }
}

/// <summary>
/// Per-scene Auto Switcher overrides — every property nullable so only
/// what an admin actually edits gets serialized, letting the default
/// Overlay.autoSwitcherSettings apply unchanged to everything else.
/// Full effective settings are carried per-scene (the full-object-blob
/// pattern), NOT a cut-list — a scene with no autoSwitcherOverrides key
/// must fall through to the Overlay default, which a cut-list inside the
/// scene blob would silently reintroduce. SCORE already ships exactly
/// this field at StudioScene.swift:181,254.
/// </summary>
public sealed class AutoSwitcherSceneOverrides
{
    public List<Guid>? SourcePool { get; set; }
    public Dictionary<string, string>? SourceGroups { get; set; }
    public string? IntervalRawValue { get; set; }
    public string? MaxIntervalRawValue { get; set; }
    /// <summary>
    /// bool? lets a scene force false. Null, not false, is what inherits the overlay value.
    /// </summary>
    public bool? IsRandomMode { get; set; }
    public string? RandomModeType { get; set; }
    public string? SelectionMode { get; set; }
    public int? GroupAPercentage { get; set; }
    public int? GroupBPercentage { get; set; }
    public int? GroupCPercentage { get; set; }
    public int? GroupDPercentage { get; set; }
    public int? ZoneMixFacePercentage { get; set; }
    public int? ZoneMixPersonPercentage { get; set; }
    public int? ZoneMixMotionPercentage { get; set; }
    public int? ZoneMixNoZonePercentage { get; set; }
    public bool? SpeechPauseEnabled { get; set; }
    public double? SpeechPauseThreshold { get; set; }
    public double? SpeechPauseDuration { get; set; }
    public double? SpeechPauseCooldown { get; set; }
    public bool? ConcertModeEnabled { get; set; }
    public int? ConcertBeatsPerSwitch { get; set; }
    public double? ConcertBeatSensitivity { get; set; }
    public bool? ConcertPhraseDetection { get; set; }
    public string? NoGoodCameraAction { get; set; }

    /// <summary>
    /// Unknown override keys round-trip here, the same as on the overlay settings.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }
}

/// <summary>
/// AsSceneOverrides copies SourcePool and SourceGroups into new collections, so editing a scene's
/// snapshot never changes the overlay default. Every field it sets is non-null, so the snapshot
/// pins each one. ConcertBeatsPerSwitch, ConcertBeatSensitivity, ConcertPhraseDetection and
/// UnknownKeys are not copied and stay null.
/// </summary>
public static class AutoSwitcherSettingsExtensions
{
    /// <summary>Build a per-scene override set that snapshots `s`'s
    /// current values (rather than relying on every field being
    /// non-null) — a snapshot-on-edit model is the simplest faithful fit.
    /// SpeechPauseDeferEnabled and the three Defer* knobs
    /// (SpeechPauseDeferGap/MaxWait/SentenceEnd) are deliberately left
    /// out — matching SCORE's own sceneAutoSwitcherOverrides struct
    /// field.</summary>
    public static AutoSwitcherSceneOverrides AsSceneOverrides(this AutoSwitcherOverlaySettings s) => new()
    {
        SourcePool = [.. s.SourcePool],
        SourceGroups = new(s.SourceGroups),
        IntervalRawValue = s.IntervalRawValue,
        MaxIntervalRawValue = s.MaxIntervalRawValue,
        IsRandomMode = s.IsRandomMode,
        RandomModeType = s.RandomModeType,
        SelectionMode = s.SelectionMode,
        GroupAPercentage = s.GroupAPercentage,
        GroupBPercentage = s.GroupBPercentage,
        GroupCPercentage = s.GroupCPercentage,
        GroupDPercentage = s.GroupDPercentage,
        ZoneMixFacePercentage = s.ZoneMixFacePercentage,
        ZoneMixPersonPercentage = s.ZoneMixPersonPercentage,
        ZoneMixMotionPercentage = s.ZoneMixMotionPercentage,
        ZoneMixNoZonePercentage = s.ZoneMixNoZonePercentage,
        SpeechPauseEnabled = s.SpeechPauseEnabled,
        SpeechPauseThreshold = s.SpeechPauseThreshold,
        SpeechPauseDuration = s.SpeechPauseDuration,
        SpeechPauseCooldown = s.SpeechPauseCooldown,
        ConcertModeEnabled = s.ConcertModeEnabled,
        NoGoodCameraAction = s.NoGoodCameraAction,
    };
}
