using System.Text.Json;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Settings;

public sealed partial class AppSettings
{
    // MARK: health engine + telemetry persistence. The heartbeat
    // tolerance knobs are retuning-conscious numbers: conservative now (fewer
    // lost windows than the best-in-class target), single point to loosen once
    // field data proves the races around explicit stops are covered.
    private static void RegisterHealth(List<SettingKey> k)
    {
        // Negative values collapse to -1, which disables the stale check. Other values are capped
        // at 7 days, so -5 is saved as -1, 30 as 7 and 3 as 3. Only this key is registered with
        // WriteMode.Always and a normalizer.
        k.Add(Key.Of("staleCameraMemoryDays", (AppSettings s) => s.StaleCameraMemoryDays, (s, v) => s.StaleCameraMemoryDays = v, WriteMode.Always,
            v => v < 0 ? -1 : Math.Min(v, 7)));
        // The keys below use Key.Of's default write mode and have no normalizer, so their values
        // are saved exactly as set.
        k.Add(Key.Of("fallbackGraceSeconds", (AppSettings s) => s.FallbackGraceSeconds, (s, v) => s.FallbackGraceSeconds = v));
        k.Add(Key.Of("fallbackCrossfadeSeconds", (AppSettings s) => s.FallbackCrossfadeSeconds, (s, v) => s.FallbackCrossfadeSeconds = v));
        k.Add(Key.Of("adaptiveFallbackEnabled", (AppSettings s) => s.AdaptiveFallbackEnabled, (s, v) => s.AdaptiveFallbackEnabled = v));
        k.Add(Key.Of("fallbackBadgeRefreshSeconds", (AppSettings s) => s.FallbackBadgeRefreshSeconds, (s, v) => s.FallbackBadgeRefreshSeconds = v));
        k.Add(Key.Of("fallbackResumedBadgeSeconds", (AppSettings s) => s.FallbackResumedBadgeSeconds, (s, v) => s.FallbackResumedBadgeSeconds = v));
        k.Add(Key.Of("reliabilityWindowSeconds", (AppSettings s) => s.ReliabilityWindowSeconds, (s, v) => s.ReliabilityWindowSeconds = v));
        k.Add(Key.Of("reliabilityStableFlaps", (AppSettings s) => s.ReliabilityStableFlaps, (s, v) => s.ReliabilityStableFlaps = v));
        k.Add(Key.Of("reliabilityUnstableFlaps", (AppSettings s) => s.ReliabilityUnstableFlaps, (s, v) => s.ReliabilityUnstableFlaps = v));
        k.Add(Key.Of("fallbackMinGraceSeconds", (AppSettings s) => s.FallbackMinGraceSeconds, (s, v) => s.FallbackMinGraceSeconds = v));
        k.Add(Key.Of("lowFPSGraceSeconds", (AppSettings s) => s.LowFPSGraceSeconds, (s, v) => s.LowFPSGraceSeconds = v));
        k.Add(Key.Of("cameraSwitchFPSGraceSeconds", (AppSettings s) => s.CameraSwitchFPSGraceSeconds, (s, v) => s.CameraSwitchFPSGraceSeconds = v));
        k.Add(Key.Of("companionMaxFrameDelaySeconds", (AppSettings s) => s.CompanionMaxFrameDelaySeconds, (s, v) => s.CompanionMaxFrameDelaySeconds = v));
        k.Add(Key.Of("companionLateFramesWaitSeconds", (AppSettings s) => s.CompanionLateFramesWaitSeconds, (s, v) => s.CompanionLateFramesWaitSeconds = v));
        k.Add(Key.Of("companionLateFramesRecoverySeconds", (AppSettings s) => s.CompanionLateFramesRecoverySeconds, (s, v) => s.CompanionLateFramesRecoverySeconds = v));
        k.Add(Key.Of("mountedMotionCutawayEnabled", (AppSettings s) => s.MountedMotionCutawayEnabled, (s, v) => s.MountedMotionCutawayEnabled = v));
        k.Add(Key.Of("mountedMotionThreshold", (AppSettings s) => s.MountedMotionThreshold, (s, v) => s.MountedMotionThreshold = v));
        k.Add(Key.Of("mountedMotionSettleSeconds", (AppSettings s) => s.MountedMotionSettleSeconds, (s, v) => s.MountedMotionSettleSeconds = v));
        k.Add(Key.Of("zoneSettleTranslationThreshold", (AppSettings s) => s.ZoneSettleTranslationThreshold, (s, v) => s.ZoneSettleTranslationThreshold = v));
        k.Add(Key.Of("zoneSettleConfirmationSeconds", (AppSettings s) => s.ZoneSettleConfirmationSeconds, (s, v) => s.ZoneSettleConfirmationSeconds = v));
        k.Add(Key.Of("zoneSettleTimeoutSeconds", (AppSettings s) => s.ZoneSettleTimeoutSeconds, (s, v) => s.ZoneSettleTimeoutSeconds = v));
        k.Add(Key.Of("zoneSettleSampleIntervalSeconds", (AppSettings s) => s.ZoneSettleSampleIntervalSeconds, (s, v) => s.ZoneSettleSampleIntervalSeconds = v));
        k.Add(Key.Of("liveZoneCallBehavior", (AppSettings s) => s.LiveZoneCallBehavior, (s, v) => s.LiveZoneCallBehavior = v));
        k.Add(Key.Of("liveZoneSlowMoveSpeed", (AppSettings s) => s.LiveZoneSlowMoveSpeed, (s, v) => s.LiveZoneSlowMoveSpeed = v));
        // Safe default: a switcher-fired push-in is a
        // mid-show, AI-initiated crop change. Off = AI motions are
        // suggestion-only.
        k.Add(Key.Of("autoSwitcherRunsCinematicMotions", (AppSettings s) => s.AutoSwitcherRunsCinematicMotions, (s, v) => s.AutoSwitcherRunsCinematicMotions = v));
        // Customized shortcut assignments (schema 20) —
        // the newer-build-written union survives a rollback via the
        // UnknownFields rail in AppSettingsJson.
        k.Add(Key.Of("shortcutAssignmentOverrides", (AppSettings s) => s.ShortcutAssignmentOverrides, (s, v) => s.ShortcutAssignmentOverrides = v));
        k.Add(Key.Of("companionStallThresholdSeconds", (AppSettings s) => s.CompanionStallThresholdSeconds, (s, v) => s.CompanionStallThresholdSeconds = v));
        k.Add(Key.Of("companionStallGraceSeconds", (AppSettings s) => s.CompanionStallGraceSeconds, (s, v) => s.CompanionStallGraceSeconds = v));
        k.Add(Key.Of("companionStallRetrySeconds", (AppSettings s) => s.CompanionStallRetrySeconds, (s, v) => s.CompanionStallRetrySeconds = v));
        k.Add(Key.Of("companionVideoListenerRetryMaxSeconds", (AppSettings s) => s.CompanionVideoListenerRetryMaxSeconds, (s, v) => s.CompanionVideoListenerRetryMaxSeconds = v));
        k.Add(Key.Of("companionLostFloorSeconds", (AppSettings s) => s.CompanionLostFloorSeconds, (s, v) => s.CompanionLostFloorSeconds = v));
        k.Add(Key.Of("companionLostMinSeconds", (AppSettings s) => s.CompanionLostMinSeconds, (s, v) => s.CompanionLostMinSeconds = v));
        k.Add(Key.Of("companionFrameSilenceEnabled", (AppSettings s) => s.CompanionFrameSilenceEnabled, (s, v) => s.CompanionFrameSilenceEnabled = v));
        k.Add(Key.Of("companionFrameSilenceGaps", (AppSettings s) => s.CompanionFrameSilenceGaps, (s, v) => s.CompanionFrameSilenceGaps = v));
        k.Add(Key.Of("companionHeartbeatSeconds", (AppSettings s) => s.CompanionHeartbeatSeconds, (s, v) => s.CompanionHeartbeatSeconds = v));
        k.Add(Key.Of("companionKeyChallengeSeconds", (AppSettings s) => s.CompanionKeyChallengeSeconds, (s, v) => s.CompanionKeyChallengeSeconds = v));
        k.Add(Key.Of("companionAudioReceiptSeconds", (AppSettings s) => s.CompanionAudioReceiptSeconds, (s, v) => s.CompanionAudioReceiptSeconds = v));
        k.Add(Key.Of("allowUnencryptedCompanions", (AppSettings s) => s.AllowUnencryptedCompanions, (s, v) => s.AllowUnencryptedCompanions = v));
        k.Add(Key.Of("companionHeartbeatHalfSecondMigrated", (AppSettings s) => s.CompanionHeartbeatHalfSecondMigrated, (s, v) => s.CompanionHeartbeatHalfSecondMigrated = v));
        k.Add(Key.Of("ndiNoVideoRepairAfterSeconds", (AppSettings s) => s.NdiNoVideoRepairAfterSeconds, (s, v) => s.NdiNoVideoRepairAfterSeconds = v));
        k.Add(Key.Of("ndiRepairIntervalSeconds", (AppSettings s) => s.NdiRepairIntervalSeconds, (s, v) => s.NdiRepairIntervalSeconds = v));
        k.Add(Key.Of("engineRateHz", (AppSettings s) => s.EngineRateHz, (s, v) => s.EngineRateHz = v));
        k.Add(Key.Of("performanceMode", (AppSettings s) => s.PerformanceMode, (s, v) => s.PerformanceMode = v));
        k.Add(Key.Of("faceDetectionEnhancedRate", (AppSettings s) => s.FaceDetectionEnhancedRate, (s, v) => s.FaceDetectionEnhancedRate = v));
        k.Add(Key.Of("thermalAdaptationEnabled", (AppSettings s) => s.ThermalAdaptationEnabled, (s, v) => s.ThermalAdaptationEnabled = v));
        k.Add(Key.Of("idleAdaptationEnabled", (AppSettings s) => s.IdleAdaptationEnabled, (s, v) => s.IdleAdaptationEnabled = v));
        k.Add(Key.Of("autoDropToSlowTickAfterSeconds", (AppSettings s) => s.AutoDropToSlowTickAfterSeconds, (s, v) => s.AutoDropToSlowTickAfterSeconds = v));
        k.Add(Key.Of("perCameraDetectorRateHz", (AppSettings s) => s.PerCameraDetectorRateHz, (s, v) => s.PerCameraDetectorRateHz = v));
        k.Add(Key.Of("activeStageZoneIdsBySource", (AppSettings s) => s.ActiveStageZoneIdsBySource, (s, v) => s.ActiveStageZoneIdsBySource = v));
    }

    /// <summary>
    /// Normalizes remembered camera identities: migrates name-keyed entries,
    /// splits duplicate camera numbers, and stamps a last-seen time of now on
    /// every remembered or active source that has none yet. The returned count
    /// is the number of normalizations made.
    /// </summary>
    public int SanitizeCameraMemory(DateTime? now = null)
    {
        // Migration and duplicate splitting run before the stamping loop, so any identity they
        // produce is also given a last-seen stamp below.
        var legacyMigrations = MigrateNameKeyedCameraIdentity();
        var duplicateSplits = ResolveDuplicateCameraNumbers();
        // Each step adds at most 1 however much it changed. With 3 migrations, 0 splits and 2 new
        // stamps, the method returns 1 + 0 + 2 = 3.
        var normalizedLegacyCameraIdentityCount = (legacyMigrations > 0 ? 1 : 0) + (duplicateSplits > 0 ? 1 : 0);
        // One instant is taken up front, so every identity stamped in this call gets the same
        // time. Callers can pass now to get repeatable results.
        var stamp = now ?? DateTime.UtcNow;
        // Always-available sources, companion names and parents, and hidden local cameras are not
        // stamped here. Without a last-seen time they are never reported as stale.
        var candidates = new HashSet<Guid>(SourceGroups.Keys);
        candidates.UnionWith(SourceCameraNumbers.Keys);
        candidates.UnionWith(SourceCustomNames.Keys);
        candidates.UnionWith(SourceIsGraphicContent.Keys);
        candidates.UnionWith(SavedSourceNames.Keys);
        candidates.UnionWith(ActiveNDISources);
        candidates.UnionWith(ActiveLocalCameraIds);
        foreach (var id in candidates)
        {
            // Existing stamps are never moved, so calling this again stamps nothing new.
            if (SourceLastSeen.ContainsKey(id)) continue;
            // First sight of an identity written before L1 stamped timestamps:
            // start its window now rather than treating it as infinitely stale.
            SourceLastSeen[id] = stamp;
            normalizedLegacyCameraIdentityCount++;
        }
        return normalizedLegacyCameraIdentityCount;
    }

    /// <summary>
    /// Every camera identity the settings remember anything about.
    /// </summary>
    public HashSet<Guid> RememberedCameraIds()
    {
        // The set removes duplicates when an id is held by several collections. This list is wider
        // than the stamping set in SanitizeCameraMemory.
        var ids = new HashSet<Guid>(SourceGroups.Keys);
        ids.UnionWith(SourceCameraNumbers.Keys);
        ids.UnionWith(SourceCustomNames.Keys);
        ids.UnionWith(SourceIsGraphicContent.Keys);
        ids.UnionWith(SavedSourceNames.Keys);
        ids.UnionWith(SourceLastSeen.Keys);
        ids.UnionWith(AlwaysAvailableSources.Keys);
        ids.UnionWith(CompanionDeviceNames.Keys);
        ids.UnionWith(CompanionParentIds.Keys);
        ids.UnionWith(ActiveNDISources);
        ids.UnionWith(ActiveLocalCameraIds);
        ids.UnionWith(HiddenLocalCameraIds);
        return ids;
    }

    /// <summary>The camera's group, or Unassigned when none is saved.</summary>
    public CameraGroup GroupFor(Guid id)
    {
        // Cameras with no saved group fall back to Unassigned instead of throwing.
        return SourceGroups.GetValueOrDefault(id, CameraGroup.Unassigned);
    }

    /// <summary>
    /// Display name from the custom name, group and camera number.
    /// </summary>
    public string CameraDisplayName(Guid id)
    {
        // When no custom name is saved, customName stays null.
        SourceCustomNames.TryGetValue(id, out var customName);
        // A missing camera number passes the default value of its type, and the group is passed in
        // its raw form.
        return CameraNumbering.DisplayName(customName, GroupFor(id).Raw(), SourceCameraNumbers.GetValueOrDefault(id));
    }

    /// <summary>
    /// Remembered cameras that are not live and were last seen longer ago than
    /// the stale threshold, oldest first. A negative threshold disables the check.
    /// </summary>
    public List<StaleCameraMemoryEntry> StaleCameraMemoryCandidates(ISet<Guid>? live = null, DateTime? now = null)
    {
        var entries = new List<StaleCameraMemoryEntry>();
        // Any negative threshold returns an empty list without reading any timestamps.
        if (StaleCameraMemoryDays < 0) return entries;
        var stamp = now ?? DateTime.UtcNow;
        // With now on the 10th and a 7-day threshold, the cutoff is the 3rd. At a threshold of 0
        // the cutoff is now, so anything seen earlier counts as stale.
        var cutoff = stamp.AddDays(-StaleCameraMemoryDays);
        foreach (var id in RememberedCameraIds())
        {
            // A null live set means no camera is treated as live.
            if (live != null && live.Contains(id)) continue;
            // Identities without a last-seen time are skipped, and so is one seen exactly at the
            // cutoff, because the comparison is >=.
            if (!SourceLastSeen.TryGetValue(id, out var lastSeen) || lastSeen >= cutoff) continue;
            // TotalDays is truncated toward zero, so 7.9 days is reported as 7. A camera with no
            // saved name gets the default value for that field.
            entries.Add(new StaleCameraMemoryEntry(id, SavedSourceNames.GetValueOrDefault(id), lastSeen, (int)(stamp - lastSeen).TotalDays));
        }
        // OrderBy is stable, but the input comes from HashSet enumeration, so entries with equal
        // times have no defined order.
        return entries.OrderBy(e => e.LastSeen).ToList();
    }

    public LiveZoneCallBehavior LiveZoneCallBehavior { get; set; }

    public bool PerformanceMode { get; set; }

    public bool FaceDetectionEnhancedRate { get; set; }

    public double AutoDropToSlowTickAfterSeconds { get; set; }

    /// <summary>
    /// L5.6 amendment, preview preference: seam pills are always four-corner
    /// on the 16:9 thesis, no toggle. Number-tile previews can stack the
    /// four corners as two inset rows of paired chips when there is no seam
    /// indicator to dodge, which frees the crop-region row and roughly doubles
    /// the thumbnail. Proven against the saved show at a 1200pt-wide group:
    /// false -> ~126pt previews (no layout change), true -> ~280pt.
    /// Off by default: switching is a deliberate operator choice.
    /// </summary>
    public bool CameraPreviewsUseTwoRows { get; set; }

    /// <summary>
    /// Which headline metric leads the camera-tile quality chip.
    /// VMAF by default — the
    /// visual-quality number operators already read as PQ; the
    /// per-source choice (header double-click) overrides without
    /// touching this default.
    /// </summary>
    public QualityChipMetric QualityChipMetric { get; set; } = QualityChipMetric.FrameQuality;

    public bool RequireRecordingForGroupCD { get; set; }

    /// <summary>
    /// Program-out quality critic.
    /// On by default, including -36 LKFS.
    /// Detection is gated to the program source in StreamingPipeline.
    /// </summary>
    public bool ProgramFrameCriticEnabled { get; set; } = true;

    /// <summary>
    /// Eagle-follow trigger feel. Default set:
    /// careful. The Plan's Q means QUICK, so only the UI relabels.
    /// </summary>
    public AutoFrameResponsiveness AutoFrameResponsiveness { get; set; } =
        AutoFrameResponsiveness.Lazy;

    /// <summary>
    /// Cinematic look tuning override (schema 10): the image
    /// design — FPS, shutter, noise — as one Lab tuning bag for every
    /// camera. null = ship defaults. Written to both file keys across the
    /// schema-9/10 window; reading falls back so an ignorant schema-9 read
    /// keeps the values (prefer over migrate).
    /// </summary>
    public JsonElement? CinematicLookTuning { get; set; }

    /// <summary>
    /// Cinematic stamp survey output: the timeline-order
    /// recorded-master set. Cleared by any project replace (teardown);
    /// named in the restore receipt when restored.
    /// </summary>
    public JsonElement? CinematicStage { get; set; }

    /// <summary>
    /// Lab-tunable Cinematic Stage setpieces (reveal/threshold feel, shot
    /// list blend), shared by render and preview.
    /// </summary>
    public JsonElement? CinematicStageTuning { get; set; }

    /// <summary>Media Library tile size.</summary>
    public MediaLibraryTileSize MediaLibraryTileSize { get; set; } =
        MediaLibraryTileSize.Medium;

    /// <summary>Media Library sort order: newest-first when set.</summary>
    public bool MediaLibraryNewestFirst { get; set; }

    /// <summary>
    /// Creator Effects settings (schema 17): grain look tuning, optional
    /// Sharp export grade, optional creator stinger material. The user's
    /// legal/claim attestation is a SEPARATE managed sibling file
    /// (CreatorEffectsSettingsStore), never riding this shared-file schema
    /// seam — a narrower checkbox grant than GitHub/Cloud/Sync.
    /// </summary>
    public JsonElement? CreatorEffectsTuning { get; set; }

    /// <summary>
    /// Court Tracking model contract (schema 18): thresholds, smoothing,
    /// crop constraints, reframe taste, graphic defaults, review state —
    /// one versioned settings set, shared by live preview and render.
    /// </summary>
    public JsonElement? CourtTracking { get; set; }
}
