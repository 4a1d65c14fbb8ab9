/*
 * Projects the flat studio settings object onto the typed timing and option objects that each Core
 * subsystem consumes. Each method reads only the AppSettings it is given, plus the preferences
 * store for Suite, and returns a new object, so no state is shared and the methods can be called
 * in any order, or again after a reload to pick up changed values. Most values are copied as they
 * are. Duration fields that are TimeSpans go through Sec, which floors them at zero. Only the two
 * NDI repair timings are clamped to a range.
 */
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.Suite;
using System;

namespace PelvaLia.Core.Settings;

/// <summary>
/// Assembles the Core's typed config structs from the studio's persisted settings.
/// </summary>
public static class EngineSettings
{
    /// <summary>
    /// Turns a seconds count into a TimeSpan after flooring it at zero, so a negative persisted
    /// value becomes TimeSpan.Zero instead of a negative interval: -2 gives zero, 1.5 gives 1.5
    /// seconds. There is no upper bound.
    /// </summary>
    private static TimeSpan Sec(double s) => TimeSpan.FromSeconds(Math.Max(0, s));

    /// <summary>
    /// Every NDI value is passed through in its stored unit with no checks, except the two repair
    /// timings. NoVideoRepairAfterSeconds is clamped to 3–30 and RepairIntervalSeconds to 3–60. A
    /// stored 1 becomes 3 for both. A stored 45 becomes 30 for the no-video delay but stays 45 for
    /// the repair interval.
    /// </summary>
    public static NdiTimings Ndi(AppSettings s) => new()
    {
        FrozenAfterSeconds = s.NdiFrozenAfterSeconds,
        DisconnectedAfterSeconds = s.NdiDisconnectedAfterSeconds,
        InitialConnectionGraceSeconds = s.NdiInitialConnectionGraceSeconds,
        ReconnectIntervalSeconds = s.NdiReconnectIntervalSeconds,
        SlowReconnectIntervalSeconds = s.NdiSlowReconnectIntervalSeconds,
        MaxFastReconnectAttempts = s.NdiMaxFastReconnectAttempts,
        UrlFallbackAfterAttempts = s.NdiUrlFallbackAfterAttempts,
        RecentFrameSeconds = s.NdiRecentFrameSeconds,
        SourceRemovalGraceSeconds = s.NdiSourceRemovalGraceSeconds,
        HealthSweepSeconds = s.NdiHealthSweepSeconds,
        FinderPollSeconds = s.NdiFinderPollSeconds,
        CaptureTimeoutMilliseconds = s.NdiCaptureTimeoutMilliseconds,
        JitterTargetDelaySeconds = s.NdiJitterTargetDelaySeconds,
        JitterMaxQueuedFrames = s.NdiJitterMaxQueuedFrames,
        ReceiverRestartThrottleSeconds = s.NdiReceiverRestartThrottleSeconds,
        NewSourceDetectionDelaySeconds = s.NdiNewSourceDetectionDelaySeconds,
        NoVideoRepairAfterSeconds = Math.Clamp(s.NdiNoVideoRepairAfterSeconds, 3.0, 30.0),
        RepairIntervalSeconds = Math.Clamp(s.NdiRepairIntervalSeconds, 3.0, 60.0),
        HealsBeforeBackoff = s.NdiHealsBeforeBackoff,
        MaxBackoffDoublings = s.NdiMaxBackoffDoublings,
    };

    /// <summary>
    /// Built through a positional constructor, so the argument order alone binds each value to its
    /// parameter. Reordering these arguments, or the constructor's parameters, mismatches them
    /// silently wherever the types agree.
    /// </summary>
    public static ReliabilitySettings Reliability(AppSettings s) => new(
        s.ReliabilityWindowSeconds, s.ReliabilityStableFlaps,
        s.ReliabilityUnstableFlaps, s.FallbackMinGraceSeconds, s.AdaptiveFallbackEnabled);

    /// <summary>
    /// The four clock tuning values are copied without range checks, so whatever the settings hold
    /// reaches the clock unchanged.
    /// </summary>
    public static ClockTuning Clock(AppSettings s) => new()
    {
        JitterTolerance = s.ClockJitterTolerance,
        StallSnapIntervals = s.ClockStallSnapIntervals,
        WatchdogIntervals = s.ClockWatchdogIntervals,
        SecondPassBudgetFraction = s.ClockSecondPassBudgetFraction,
    };

    /// <summary>The program output frame rate: 25 for the first stream frame-rate choice, otherwise 30.</summary>
    public static double ProgramFps(AppSettings s) => s.StreamFrameRate == 0 ? 25d : 30d;

    /// <summary>
    /// Gathers every PTZ timing, including several settings without the Ptz prefix (camera request
    /// and status timings, cue nudge and settle, zone-settle values). A rename of any of those must
    /// be followed here. The nested Probe object takes only the PtzProbe settings. None of the
    /// values are floored or converted, so seconds stay as plain numbers.
    /// </summary>
    public static PtzTimingSettings Ptz(AppSettings s) => new()
    {
        CommandGapSeconds = s.PtzCommandGapSeconds,
        SafetyStopSeconds = s.PtzSafetyStopSeconds,
        ArrowNudgeSeconds = s.PtzArrowNudgeSeconds,
        UnmeasuredCommandRate = s.PtzUnmeasuredCommandRate,
        MotionCheckSeconds = s.PtzMotionCheckSeconds,
        CalibrationSlowTestSeconds = s.PtzCalibrationSlowTestSeconds,
        InquiryReplySeconds = s.PtzInquiryReplySeconds,
        CameraRequestTimeoutSeconds = s.CameraRequestTimeoutSeconds,
        CameraStatusRefreshSeconds = s.CameraStatusRefreshSeconds,
        MovementPresetSettleSeconds = s.MovementPresetSettleSeconds,
        SlowMoveSeconds = s.SlowMoveSeconds,
        CuePtzNudgeSeconds = s.CuePTZNudgeSeconds,
        CuePtzSettleSeconds = s.CuePTZSettleSeconds,
        PreviewFrameRate = s.PtzPreviewFrameRate,
        ZoneSettleTranslationThreshold = s.ZoneSettleTranslationThreshold,
        ZoneSettleConfirmationSeconds = s.ZoneSettleConfirmationSeconds,
        ZoneSettleTimeoutSeconds = s.ZoneSettleTimeoutSeconds,
        ZoneSettleSampleIntervalSeconds = s.ZoneSettleSampleIntervalSeconds,
        HeartbeatDivisor = s.PtzHeartbeatDivisor,
        MovementCancelSliceSeconds = s.PtzMovementCancelSliceSeconds,
        CapabilityReprobeSeconds = s.PtzCapabilityReprobeSeconds,
        ZoomUnansweredPollLimit = s.PtzZoomUnansweredPollLimit,
        MovementPrepRecallSpeed = s.PtzMovementPrepRecallSpeed,
        SlowZoomSpeed = s.PtzSlowZoomSpeed,
        SlowPanTiltSpeed = s.PtzSlowPanTiltSpeed,
        ApiMoveMaxSeconds = s.PtzApiMoveMaxSeconds,
        ApiSlowMoveMaxSeconds = s.PtzApiSlowMoveMaxSeconds,
        ApiMoveDefaultSeconds = s.PtzApiMoveDefaultSeconds,
        Probe = new PtzProbeTimings
        {
            ResponseGapSeconds = s.PtzProbeResponseGapSeconds,
            ResponseSamples = s.PtzProbeResponseSamples,
            ScratchSettleSeconds = s.PtzProbeScratchSettleSeconds,
            StopSettleSeconds = s.PtzProbeStopSettleSeconds,
            StepTravelSeconds = s.PtzProbeStepTravelSeconds,
            EasingShortSeconds = s.PtzProbeEasingShortSeconds,
            EasingLongSeconds = s.PtzProbeEasingLongSeconds,
            PresetReturnMoveSeconds = s.PtzProbePresetReturnMoveSeconds,
            PresetReturnPauseSeconds = s.PtzProbePresetReturnPauseSeconds,
            NoiseSpeedSeconds = s.PtzProbeNoiseSpeedSeconds,
            NoiseGapSeconds = s.PtzProbeNoiseGapSeconds,
            ReturnRecallSpeed = s.PtzProbeReturnRecallSpeed,
            ScratchReturnSpeed = s.PtzProbeScratchReturnSpeed,
            ScratchPreset = s.PtzProbeScratchPreset,
            DeadlineMoveAllowanceSeconds = s.PtzProbeDeadlineMoveAllowanceSeconds,
            StallSpeedStart = s.PtzProbeStallSpeedStart,
            StallSpeedStep = s.PtzProbeStallSpeedStep,
            StallSpeedCeiling = s.PtzProbeStallSpeedCeiling,
        },
    };

    /// <summary>
    /// Auto-switcher timings are copied one to one, with no flooring or clamping.
    /// </summary>
    public static AutoSwitcherTimings AutoSwitcher(AppSettings s) => new()
    {
        LowFpsStreakThreshold = s.AutoSwitcherLowFpsStreakThreshold,
        LowFpsStreakBumpSeconds = s.AutoSwitcherLowFpsStreakBumpSeconds,
        PrePositionLeadSeconds = s.AutoSwitcherPrePositionLeadSeconds,
        ZoneRecentlyOccupiedSeconds = s.AutoSwitcherZoneRecentlyOccupiedSeconds,
        DecisionReasonRecencySeconds = s.AutoSwitcherDecisionReasonRecencySeconds,
        PanePollSeconds = s.AutoSwitcherPanePollSeconds,
        ZoneSampleRetentionSeconds = s.AutoSwitcherZoneSampleRetentionSeconds,
        LogicalSecondSeconds = s.AutoSwitcherLogicalSecondSeconds,
        TimeToleranceSeconds = s.AutoSwitcherTimeToleranceSeconds,
    };

    /// <summary>
    /// Timeouts, token limits, round and turn caps, and the local-parse confidence threshold are
    /// copied unvalidated. A zero or negative stored value arrives at the director as it is.
    /// </summary>
    public static AIDirectorSettings AIDirector(AppSettings s) => new()
    {
        RequestTimeoutSeconds = s.AiDirectorRequestTimeoutSeconds,
        SceneNameTimeoutSeconds = s.AiDirectorSceneNameTimeoutSeconds,
        MaxToolRounds = s.AiDirectorMaxToolRounds,
        MaxTokens = s.AiDirectorMaxTokens,
        SceneNameMaxTokens = s.AiDirectorSceneNameMaxTokens,
        MaxTranscriptTurns = s.AiDirectorMaxTranscriptTurns,
        LocalParseMinimumConfidence = s.AiDirectorLocalParseMinimumConfidence,
    };

    /// <summary>
    /// Concert detector windows and cooldowns are copied one to one in seconds.
    /// </summary>
    public static ConcertDetectorTimings Concert(AppSettings s) => new()
    {
        EnergyHistorySeconds = s.ConcertEnergyHistorySeconds,
        MinimumHistorySeconds = s.ConcertMinimumHistorySeconds,
        VocalQuietSeconds = s.ConcertVocalQuietSeconds,
        SilenceResetSeconds = s.ConcertSilenceResetSeconds,
        BeatRefractorySeconds = s.ConcertBeatRefractorySeconds,
        VocalOnsetCooldownSeconds = s.ConcertVocalOnsetCooldownSeconds,
    };

    /// <summary>
    /// Starts from the object that AudioTimings.FromSettings builds and then overrides the listed
    /// members with a with-expression. Each member named here replaces what FromSettings set for
    /// it, and every other member keeps the FromSettings value. Durations pass through Sec. The
    /// restart threshold, feedback window, sample frame count and the lip-sync base stay raw, so a
    /// negative lip-sync seconds value is not floored.
    /// </summary>
    public static AudioTimings Audio(AppSettings s) => AudioTimings.FromSettings(s) with
    {
        DeviceTopologyDebounce = Sec(s.AudioDeviceTopologyDebounceSeconds),
        FallbackGateExtra = Sec(s.AudioFallbackGateExtraSeconds),
        CoalescedRebuildDelay = Sec(s.AudioCoalescedRebuildSeconds),
        RestartDebounce = Sec(s.AudioRestartDebounceSeconds),
        RestartBackoff = Sec(s.AudioRestartBackoffSeconds),
        RestartInstabilityThreshold = s.AudioRestartInstabilityThreshold,
        HealthWatchInterval = Sec(s.AudioHealthWatchSeconds),
        DeadChainSilence = Sec(s.AudioDeadChainSeconds),
        EngineStoppedWarningAfter = Sec(s.AudioEngineStoppedWarningSeconds),
        RecordingSilenceWarningAfter = Sec(s.AudioRecordingSilenceWarningSeconds),
        SourceMeterSilenceTimeout = Sec(s.AudioSourceMeterSilenceTimeoutSeconds),
        InputActivityStampInterval = Sec(s.AudioInputActivityStampSeconds),
        FeedbackHold = Sec(s.AudioFeedbackHoldSeconds),
        FeedbackWindow = s.AudioFeedbackWindow,
        FeedbackSampleFrames = s.AudioFeedbackSampleFrames,
        NdiLipSyncBaseSeconds = s.AudioNdiLipSyncBaseSeconds,
        WalkieHoldThreshold = Sec(s.AudioWalkieHoldSeconds),
    };

    /// <summary>
    /// DSP attack, release, lookahead, decay and crossfade times stay plain seconds with no zero
    /// floor, unlike the TimeSpan fields built elsewhere through Sec.
    /// </summary>
    public static DspTimings Dsp(AppSettings s) => new()
    {
        GateAttackSeconds = s.DspGateAttackSeconds,
        GateReleaseSeconds = s.DspGateReleaseSeconds,
        CompressorAttackSeconds = s.DspCompressorAttackSeconds,
        CompressorReleaseSeconds = s.DspCompressorReleaseSeconds,
        LimiterLookaheadSeconds = s.DspLimiterLookaheadSeconds,
        LimiterDecaySeconds = s.DspLimiterDecaySeconds,
        DelayCrossfadeSeconds = s.DspDelayCrossfadeSeconds,
    };

    /// <summary>
    /// Mixes units. Warm-up, finish timeout and readout interval become TimeSpans floored at zero,
    /// while the fragment length stays a raw seconds number and the disk warning margin is copied
    /// as points.
    /// </summary>
    public static RecordingTimings Recording(AppSettings s) => new()
    {
        WarmUp = Sec(s.RecordingWarmUpSeconds),
        FragmentSeconds = s.RecordingFragmentSeconds,
        FinishTimeout = Sec(s.RecordingFinishTimeoutSeconds),
        DiskWarningMarginPoints = s.RecordingDiskWarningMarginPoints,
        ReadoutInterval = Sec(s.RecordingReadoutSeconds),
    };

    /// <summary>
    /// Only the connect retry step and the monitor interval go through Sec. Ingest verification,
    /// the reconnect window and the bitrate sample interval remain raw seconds. The reconnect
    /// window comes from StreamReconnectWindowSeconds, not from a Broadcast-prefixed setting.
    /// </summary>
    public static BroadcastTimings Broadcast(AppSettings s) => new()
    {
        ConnectAttempts = s.BroadcastConnectAttempts,
        ConnectRetryStep = Sec(s.BroadcastConnectRetryStepSeconds),
        MonitorInterval = Sec(s.BroadcastMonitorSeconds),
        IngestVerifySeconds = s.IngestVerifySeconds,
        ReconnectWindowSeconds = s.StreamReconnectWindowSeconds,
        BitrateSampleIntervalSeconds = s.BroadcastBitrateSampleSeconds,
        CongestionSamples = s.BroadcastCongestionSamples,
    };

    /// <summary>
    /// Every duration goes through Sec and every attempt count is copied as is. With 3 thumbnail
    /// attempts and a 2-second retry step, for example, both values reach the streaming code
    /// unchanged.
    /// </summary>
    public static StreamingTimings Streaming(AppSettings s) => new()
    {
        TokenRefreshMargin = Sec(s.StreamingTokenRefreshMarginSeconds),
        GoLivePollAttempts = s.StreamingGoLivePollAttempts,
        GoLivePollInterval = Sec(s.StreamingGoLivePollSeconds),
        YouTubeStartOffset = Sec(s.StreamingYouTubeStartOffsetSeconds),
        ThumbnailAttempts = s.StreamingThumbnailAttempts,
        ThumbnailRetryStep = Sec(s.StreamingThumbnailRetryStepSeconds),
        ProbeThrottle = Sec(s.StreamingProbeThrottleSeconds),
        LoopbackBindWait = Sec(s.StreamingLoopbackBindWaitSeconds),
        SpeedTestTimeout = Sec(s.StreamingSpeedTestTimeoutSeconds),
    };

    /// <summary>
    /// Combines the studio settings with the preferences store; each preference read passes its
    /// second argument as the fallback value. The TLS handshake timeout falls back to
    /// CompanionTlsHandshakeTimeoutSeconds, so with no preference and that setting at 10 the
    /// timeout is 10 seconds. The reconnect delay and presenter reconnect fall back to 5 seconds
    /// and the tool query timeout to 8. Encryption is not required unless the preference enables
    /// it. Preference durations also pass through Sec, so a negative stored preference becomes
    /// zero.
    /// </summary>
    public static SuiteOptions Suite(AppSettings s, IPreferences prefs) => new()
    {
        RequireEncrypted = prefs.GetBool("studioConnect.requireEncrypted", false),
        TlsHandshakeTimeout = Sec(prefs.GetDouble("studioConnect.tlsHandshakeTimeoutSeconds",
            s.CompanionTlsHandshakeTimeoutSeconds)),
        TlsReconnectDelay = Sec(prefs.GetDouble("studioConnect.tlsReconnectDelaySeconds", 5.0)),
        HeartbeatInterval = Sec(s.SuiteHeartbeatSeconds),
        StudioStatusInterval = Sec(s.SuiteStatusSeconds),
        MaxReconnectAttempts = s.SuiteMaxReconnectAttempts,
        MeshRestartDelay = Sec(s.SuiteMeshRestartSeconds),
        ToolQueryTimeout = Sec(prefs.GetDouble("PelvaLia.suiteMesh.toolQueryTimeoutSeconds", 8.0)),
        ChallengeLifetime = Sec(s.SuiteChallengeLifetimeSeconds),
        PushedAssemblyTimeout = Sec(s.SuitePushedAssemblyTimeoutSeconds),
        SnapPresenterReconnect = Sec(prefs.GetDouble("snapPBReconnectSeconds", 5.0)),
        SnapPresenterStudioStateInterval = Sec(s.SnapPresenterStudioStateSeconds),
    };
}
