using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Settings
{
    public sealed partial class AppSettings
    {
        /// <summary>
        /// Every property takes its default from its initializer, so a new instance is already a
        /// complete default configuration. When System.Text.Json reads saved settings, a property
        /// the file does not mention keeps its initializer. That is how a setting added later gets
        /// its default from an older file. Renaming a property breaks this: the value stored under
        /// the old name is no longer matched, and the default comes back.
        /// </summary>
        public string AppThemeId { get; set; } = "studioDark";
        public string AppAudioCaptureBundleId { get; set; } = string.Empty;
        public double NoAudioWarningSeconds { get; set; } = 5.0;
        /// <summary>How long the setup-checklist replay banner stays up — the pin-it nudge and the replay button.</summary>
        public double SetupChecklistBannerSeconds { get; set; } = 5.0;
        /// <summary>How long a state-confirming framed message shows before it clears itself (replay, "nothing armed", wind-down, Ready check "all good").</summary>
        public double ConfirmationSeconds { get; set; } = 1.8;
        public float MasterVolume { get; set; } = 1.0f;
        public float InputGain { get; set; } = 0.6f;
        public Dictionary<string, float> InputGainsByDevice { get; set; } = new Dictionary<string, float>();
        /// <summary>
        /// Kept as raw JSON, so saving and loading carry each profile through as it is, without
        /// this type knowing its fields.
        /// </summary>
        public Dictionary<string, JsonElement> AudioProfilesByDevice { get; set; } = new Dictionary<string, JsonElement>();
        public Dictionary<Guid, JsonElement> AudioProfilesByCamera { get; set; } = new Dictionary<Guid, JsonElement>();
        public Dictionary<Guid, float> SourceVolumes { get; set; } = new Dictionary<Guid, float>();
        public Dictionary<Guid, bool> CameraFiltersEnabled { get; set; } = new Dictionary<Guid, bool>();
        public Dictionary<string, JsonElement> InputChannelPairs { get; set; } = new Dictionary<string, JsonElement>();
        public Dictionary<string, JsonElement> InputChannelRoutings { get; set; } = new Dictionary<string, JsonElement>();
        public Dictionary<string, JsonElement> NamedInputsByDevice { get; set; } = new Dictionary<string, JsonElement>();
        public double LoudnessTargetLUFS { get; set; } = -14.0;
        public double LoudnessToleranceLU { get; set; } = 1.0;
        public double LowOutputWarningDB { get; set; } = -30.0;
        public double LowLoudnessWarningLU { get; set; } = 6.0;
        /// <summary>
        /// For example, a −6 dB peak is held for 1.5 s, then falls at 20 dB per second and reaches
        /// −26 dB one second later.
        /// </summary>
        public double MeterPeakHoldSeconds { get; set; } = 1.5;
        public double MeterPeakFallDBPerSecond { get; set; } = 20;
        public HashSet<Guid> MutedAudioSources { get; set; } = new HashSet<Guid>();
        public Dictionary<Guid, float> PreMuteSourceVolumes { get; set; } = new Dictionary<Guid, float>();
        public float PreMuteInputGain { get; set; } = 1.0f;
        public Dictionary<string, string> VoiceBySource { get; set; } = new Dictionary<string, string>();
        public double RoutingQuietAfterSeconds { get; set; } = 90.0;
        public Dictionary<string, string> CompanionAudioRoles { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, bool> CompanionAudioAutoSync { get; set; } = new Dictionary<string, bool>();
        public double AudioSourceFallbackAfterSeconds { get; set; } = 1;
        public double AudioSourceCrossfadeSeconds { get; set; } = 0.5;
        public double AudioSourceFallbackSilenceDb { get; set; } = -60.0;
        /// <summary>
        /// Measured in milliseconds, unlike the seconds used by the neighbouring audio timings.
        /// </summary>
        public double AudioSourceResyncToleranceMs { get; set; } = 40;
        public double AudioSourceResyncHoldSeconds { get; set; } = 3;
        /// <summary>
        /// Whole seconds only; the other audio timings here accept fractions.
        /// </summary>
        public int AudioGraceperiodSeconds { get; set; } = 90;
        public bool MainInputProcessingEnabled { get; set; } = true;
        public bool MainMixProcessingEnabled { get; set; } = true;
        public Dictionary<string, JsonElement> AudioProfilesByName { get; set; } = new Dictionary<string, JsonElement>();
        public Dictionary<string, JsonElement> VoiceAdjustments { get; set; } = new Dictionary<string, JsonElement>();
        public bool CuesAcceptCameraCommands { get; set; } = true;
        public bool CuesAcceptLyricCommands { get; set; } = true;
        public bool CuesAcceptSceneCommands { get; set; } = true;
        public List<JsonElement> LyricTemplates { get; set; } = new List<JsonElement>();
        public bool CuesAcceptPTZCommands { get; set; } = true;
        public bool CuesPersonTargetsAdjustAudio { get; set; } = true;

        public double SoundCharacter { get; set; } = 0.5;
        public double CueTargetEvaluationSeconds { get; set; } = 0.5;
        public double CueTargetLossGraceSeconds { get; set; } = 2.0;
        public double CueTargetMinimumShotSeconds { get; set; } = 4.0;
        public Dictionary<Guid, CameraShotType> CameraShotTypes { get; set; } = new Dictionary<Guid, CameraShotType>();
        public double CueAudioCompareSeconds { get; set; } = 4.0;
        public double BroadcastAnalysisSeconds { get; set; } = 25.0;
        public double CuePTZNudgeSeconds { get; set; } = 0.4;
        public double CuePTZSettleSeconds { get; set; } = 1.5;
        public double CueTakeSettleWaitSeconds { get; set; } = 4.0;
        public AdaptiveAudioMode AdaptiveAudioMode { get; set; } = AdaptiveAudioMode.Normal;
        public double AdaptiveAudioIntervalSeconds { get; set; } = 20;
        public float LowCutFrequency { get; set; } = 80f;
        public float NoiseGateThreshold { get; set; } = -50f;
        public float CompressorThreshold { get; set; } = -24f;
        public float CompressorRatio { get; set; } = 4f;
        public float DeEsserFrequency { get; set; } = 6000f;
        public float DeEsserReduction { get; set; } = -4f;
        public bool EchoCancellationEnabled { get; set; } = true;
        public Dictionary<string, bool> EchoCancellationByDevice { get; set; } = new Dictionary<string, bool>();
        public float EchoCancellationStrength { get; set; } = 0.75f;
        public bool EchoCancellationAuto { get; set; } = true;
        public float PresenceFrequency { get; set; } = 4000f;
        public float PresenceGain { get; set; } = 4f;
        public float ReverbWetDryMix { get; set; } = 30f;
        public int ReverbPreset { get; set; } = 1;

        public bool AutoSwitcherEnabled { get; set; } = true;
        /// <summary>
        /// Kept as text rather than a number. The default here is the word "manual", and the
        /// maximum below carries a unit suffix.
        /// </summary>
        public string AutoSwitcherInterval { get; set; } = "manual";
        public string AutoSwitcherMaxInterval { get; set; } = "30s";
        public int AutoSwitcherGroupA { get; set; } = 100;

        // Movement presets — global restriction and settle time for processed PTZ moves.
        public bool PtzRestrictionEnabled { get; set; } = true;
        public bool PtzRestrictionAllowOverride { get; set; } = true;
        public double MovementPresetSettleSeconds { get; set; } = 2.5;

        /// <summary>
        /// The window and the horizon are in minutes, while the warning below is in seconds.
        /// </summary>
        public double ActionScheduleWindowMinutes { get; set; } = 30.0;
        public double ActionScheduleWarningSeconds { get; set; } = 10.0;
        public double ActionScheduleHorizonMinutes { get; set; } = 120.0;
        public double SlowMoveSeconds { get; set; } = 8.0;   // protected moves are speed-capped over this duration

        /// <summary>
        /// A port number must fall between 0 and 65535.
        /// </summary>
        public int ControlServerPort { get; set; } = 8770;                     // port the local-network control server listens on
        public bool StageZonePersonDetection { get; set; } = true;             // detect presence inside configured stage zones
        public double StageZoneEmptyDelaySeconds { get; set; } = 1.0;          // zone-empty confirmation delay in seconds
        public double FaceTurnAwayDelaySeconds { get; set; } = 1.0;            // how long a face-turn-away condition must persist before it is acted on
        public double CameraHandoffCooldownSeconds { get; set; } = 2.0;        // minimum quiet time before another automatic PTZ move
        public double LiveCaptionsTranscriptPauseSeconds { get; set; } = 3.0;          // transcript auto-scroll pause after the operator scrolls the transcript upward
        public double DeadAirWarningSeconds { get; set; } = 45.0;                      // show the dead-air warning after this much continuous silence
        public double DefaultScreenRetryIntervalSeconds { get; set; } = 10.0;          // how often a default-screen fallback card re-triggers until its source recovers; 0 restores single-shot
        public bool RecognizerWatchdogEnabled { get; set; } = true;                    // the watchdog that catches a hung recognizer and restarts just its lane
        public double RecognizerStallSeconds { get; set; } = 15.0;                     // a recognizer that completes no pass for this long, while its lane has frames, is treated as hung
        public double RecognizerRestartCooldownSeconds { get; set; } = 20.0;           // at least this long between restarts of the same recognizer
        public double DefaultHandoffDwellSeconds { get; set; } = 1.0;                  // how long something must stay put on one lens to win a hand-off by default; 0 behaves as before
        public double DefaultHandoffFreshnessSeconds { get; set; } = 6.0;              // an operator nudge outranks watching only while fresh; 0 behaves as before
        /// <summary>Per-camera overrides of <see cref="DefaultHandoffDwellSeconds"/>. Empty means every camera uses the global default.</summary>
        public Dictionary<Guid, double> PerCameraHandoffDwell { get; set; } = new Dictionary<Guid, double>();
        /// <summary>Per-camera overrides of <see cref="DefaultHandoffFreshnessSeconds"/>. Empty means every camera uses the global default.</summary>
        public Dictionary<Guid, double> PerCameraHandoffFreshness { get; set; } = new Dictionary<Guid, double>();
        public Dictionary<Guid, double> PerCameraMinimumDwell { get; set; } = new Dictionary<Guid, double>();
        public HashSet<Guid> IgnoreEmptyZoneSources { get; set; } = new HashSet<Guid>();
        public double DarkFeedBrightnessThreshold { get; set; } = 0.05;
        /// <summary>Per-camera frame-rate floor below which frames are dropped before reaching the recognizer lanes. 0 disables.</summary>
        public Dictionary<Guid, double> PerCameraMinimumFPS { get; set; } = new Dictionary<Guid, double>();
        /// <summary>Per-source operator group used for routing, companion targeting, the default camera and the preferred camera order.</summary>
        public Dictionary<Guid, CameraGroup> SourceGroups { get; set; } = new Dictionary<Guid, CameraGroup>();
        public HashSet<Guid> PoolRemovedCameraIds { get; set; } = new HashSet<Guid>();
        /// <summary>Name-keyed mirror of <see cref="SourceGroups"/>, written from the same resolved value. Reads always prefer <see cref="SourceGroups"/>.</summary>
        public Dictionary<string, CameraGroup> SourceGroupsByName { get; set; } = new Dictionary<string, CameraGroup>();
        /// <summary>Last operator-entered name per source, so a camera whose feed isn't running still shows its name instead of a blank row. Persisted so the names survive an app restart.</summary>
        public Dictionary<Guid, string> SavedSourceNames { get; set; } = new Dictionary<Guid, string>();
        /// <summary>The camera row order as the operator set it with Move Up / Move Down, so the list and the preview columns reopen in that order (<see cref="AutoSortCamerasByGroup"/> off). Persisted.</summary>
        public List<string> CameraPreviewOrder { get; set; } = new List<string>();
        /// <summary>Whether the camera preview columns are laid out in group order rather than discovery order. Persisted.</summary>
        public bool AutoSortCamerasByGroup { get; set; } = true;
        /// <summary>Presentation-only flag — shows the graphic badge for a source.</summary>
        public Dictionary<Guid, bool> SourceIsGraphicContent { get; set; } = new Dictionary<Guid, bool>();
        /// <summary>A source the operator wants kept running even when nothing has it on Preview or Program. Personal to the operator (persisted, never in a saved show).</summary>
        public Dictionary<Guid, bool> AlwaysAvailableSources { get; set; } = new Dictionary<Guid, bool>();
        /// <summary>Camera ↔ companion pairing the operator confirmed by hand. Maps the companion-source id to its camera. Persisted; never in a saved show.</summary>
        public Dictionary<Guid, Guid> CompanionParentIds { get; set; } = new Dictionary<Guid, Guid>();
        /// <summary>Per-source "treat this as a static scene" override. Persisted, never in a saved show.</summary>
        public Dictionary<Guid, bool> StaticSceneOverrides { get; set; } = new Dictionary<Guid, bool>();
        public double CompanionPrompterUpdateSeconds { get; set; } = 0.2;             // the prompter's send throttle — 5 per second
        public double CompanionProgramPreviewSeconds { get; set; } = 1.0;             // interval between Program-preview frames sent to a phone
        public double CompanionProgramPreviewMaxFPS { get; set; } = 30.0;             // frame-rate ceiling for the Program preview
        public int CompanionProgramPreviewMaxHeight { get; set; } = 1080;             // decode height cap for the Program preview
        /// <summary>
        /// At 120 BPM a beat lasts 0.5 s, so 8 beats is 4 s.
        /// </summary>
        public int ConcertBeatsPerSwitch { get; set; } = 8;
        public float ConcertBeatSensitivity { get; set; } = 0.5f;
        public bool ConcertPhraseDetectionEnabled { get; set; } = true;
        public string ConcertLeadMicChannel { get; set; } = "left";
        /// <summary>
        /// At 120 BPM, a range of 4 to 17 beats gives shots of 2 to 8.5 s.
        /// </summary>
        public int ConcertMinShotBeats { get; set; } = 4;
        public int ConcertMaxShotBeats { get; set; } = 17;
        public bool ConcertVaryShotLength { get; set; } = true;
        public bool ConcertEnergyPacingEnabled { get; set; } = true;
        public double ConcertEnergyMidScale { get; set; } = 0.75;
        public double ConcertEnergyHighScale { get; set; } = 0.55;
        /// <summary>
        /// At 30 fps, 3 frames is 100 ms.
        /// </summary>
        public int ConcertCutLeadFrames { get; set; } = 3;
        public bool ConcertHoldThroughBuilds { get; set; } = true;
        public int ConcertWideReturnAfterShots { get; set; } = 4;
        public int ConcertNoRevisitCuts { get; set; } = 2;
        public double ConcertPhraseStartBias { get; set; } = 1.5;
        public bool ConcertPairBeats { get; set; } = true;
        public bool ConcertTempoTransitionsEnabled { get; set; } = true;
        /// <summary>
        /// 72 BPM is one beat every 0.83 s.
        /// </summary>
        public double ConcertDissolveBelowBPM { get; set; } = 72.0;
        public double ConcertShortestDissolve { get; set; } = 1.0;
        public double ConcertLongestDissolve { get; set; } = 3.0;
        public Dictionary<Guid, bool> SourceLowBandwidth { get; set; } = new Dictionary<Guid, bool>(); // startup-only low-bandwidth NDI receive preference per source
        public Dictionary<Guid, bool> SourcePortraitMode { get; set; } = new Dictionary<Guid, bool>(); // per-camera portrait framing preference
        public Dictionary<Guid, VisualEffects> SourceVisualEffects { get; set; } = new Dictionary<Guid, VisualEffects>(); // the per-camera visual effect stack
        public Dictionary<Guid, bool> LocalCameraAudioEnabled { get; set; } = new Dictionary<Guid, bool>(); // per-local-camera microphone opt-in. Absent = opted in
        /// <summary>Per-companion delivery policy (video/audio/both). Absent = both. Persisted.</summary>
        public Dictionary<Guid, JsonElement> CompanionCapturePolicies { get; set; } = new Dictionary<Guid, JsonElement>();
        public bool CompanionClockSyncEnabled { get; set; } = true;
        public double CompanionClockPingInterval { get; set; } = 2.0;
        /// <summary>
        /// At one ping every 2 s, a 16-sample window covers about 32 s of history.
        /// </summary>
        public int CompanionClockSampleWindow { get; set; } = 16;
        /// <summary>
        /// Keep this no larger than CompanionClockSampleWindow. A count above the window size can
        /// never be filled; the defaults take 4 out of 16.
        /// </summary>
        public int CompanionClockBestSampleCount { get; set; } = 4;
        public double CompanionClockPingTimeout { get; set; } = 5.0;

        /// <summary>Per-source operator camera number (Operator Dashboard badge).</summary>
        public Dictionary<Guid, int> SourceCameraNumbers { get; set; } = new Dictionary<Guid, int>();
        /// <summary>NDI-name fallback for <see cref="SourceCameraNumbers"/>; ids are regenerated on every NDI restart but names persist.</summary>
        public Dictionary<string, int> SourceCameraNumbersByName { get; set; } = new Dictionary<string, int>();
        /// <summary>Per-source operator-entered display name. Omitted from saved Shows.</summary>
        public Dictionary<Guid, string> SourceCustomNames { get; set; } = new Dictionary<Guid, string>();
        /// <summary>How many one-action undo windows are open for each source. Session only.</summary>
        public Dictionary<Guid, int> SourceAddUndoCount { get; set; } = new Dictionary<Guid, int>();

        public List<JsonElement> BroadcastDestinations { get; set; } = new List<JsonElement>();
        /// <summary>Per-source companion device name.</summary>
        public Dictionary<Guid, string> CompanionDeviceNames { get; set; } = new Dictionary<Guid, string>();
        public Dictionary<Guid, DateTime> SourceLastSeen { get; set; } = new Dictionary<Guid, DateTime>();
        /// <summary>Highest settings schema version the previous session understood. Equal = same build;
        /// lower = the app was updated since that session; higher = a newer build wrote these settings.</summary>
        public int SettingsSchemaVersion { get; set; } = 1;
        public List<Guid> ActiveNDISources { get; set; } = new List<Guid>();
        public List<Guid> ActiveLocalCameraIds { get; set; } = new List<Guid>();      // local cameras switched on in the picker (relaunch restores program sources)
        public List<Guid> HiddenLocalCameraIds { get; set; } = new List<Guid>();    // local cameras explicitly hidden by the operator — auto-reappear is suppressed for these
        public List<Guid> RemovedNDISourceIds { get; set; } = new List<Guid>();
        public Dictionary<string, List<JsonElement>> CameraOverlays { get; set; } = new Dictionary<string, List<JsonElement>>();        // per-camera overlay configs saved on relaunch
        public List<Guid> ActiveScreenCaptureIds { get; set; } = new List<Guid>();                          // live screen-capture feeds in the preview matrix, restored on relaunch. Stable ids only — a display's list position is not a durable identity.
        public List<Guid> HiddenScreenCaptureIds { get; set; } = new List<Guid>();                          // screen captures the operator closed — auto-reattach skips them; stable ids only
        public bool TalkerFollowEnabled { get; set; } = true;                    // dynamic hand-off: follow the camera nearest whoever is speaking
        public double TalkerSpeechSustainSeconds { get; set; } = 0.4;            // speech level must persist this long before the speaker counts — ignores coughs
        public double TalkerReturnAfterSeconds { get; set; } = 6.0;              // how long after the speaker's speech stops before the switch returns
        public double TalkerManualHoldSeconds { get; set; } = 15.0;              // a manual camera pick holds before an automatic one may displace it
        /// <summary>
        /// For example, with the loudest input at −20 dB, a second input at −25 dB also counts,
        /// while one at −27 dB does not.
        /// </summary>
        public double TalkerBleedMarginDB { get; set; } = 6.0;                   // a second speaker this close to the loudest one counts too — bleed / shared audio stays where it is
        public double TalkerMinimumLevelDB { get; set; } = -45.0;               // assigned-input levels below this count as quiet
        public double TalkerVoiceRatio { get; set; } = 0.55;                     // spectral speech test: at least this share of the signal's energy within the voice band for its sound to count as a person talking
        public double TalkerPreferPercent { get; set; } = 60.0;                  // the "Prefer" control position expressed as a 0…100 preference inside the existing anti-bounce limits

        public Dictionary<string, List<Guid>> CameraRoleMembers { get; set; } = new Dictionary<string, List<Guid>>();
        public Dictionary<string, Guid> LegacyCameraRoles { get; set; } = new Dictionary<string, Guid>();           // older named roles migrate on load; never written
        public Dictionary<string, List<Guid>> LegacyCameraGroupNames { get; set; } = new Dictionary<string, List<Guid>>(); // older arbitrary group names; migrated on load; never written
        public Dictionary<string, AudioSourceRole> AudioSourceRoles { get; set; } = new Dictionary<string, AudioSourceRole>(); // captureRouteKey → role
        public double StaleCameraMemoryDays { get; set; } = 7.0;        // days before remembered status/capabilities/preferences are marked stale
        // The grace durations are user-tunable.
        public double FallbackGraceSeconds { get; set; } = 5.0;                                                    // how long the selected camera must stay below MinimumFPS before the fallback goes active
        public double FallbackCrossfadeSeconds { get; set; } = 1.0;
        public bool AdaptiveFallbackEnabled { get; set; } = true;
        public double FallbackBadgeRefreshSeconds { get; set; } = 0.5;                                             // 2 Hz badge tick
        public double FallbackResumedBadgeSeconds { get; set; } = 2.0;                                             // the INPUT RESUMED badge's visible duration

        public double ReliabilityWindowSeconds { get; set; } = 60.0;             // flaps in this trailing window drive adaptive grace timing
        public int ReliabilityStableFlaps { get; set; } = 1;                     // at or below this many recent flaps a source counts as stable
        /// <summary>
        /// With a stable ceiling of 1 and an unstable floor of 5, a source with two to four flaps
        /// in the 60 s window is in neither band. Keep this above ReliabilityStableFlaps, or one
        /// flap count could meet both tests.
        /// </summary>
        public int ReliabilityUnstableFlaps { get; set; } = 5;                   // at or above this many recent flaps a source counts as unstable
        public double FallbackMinGraceSeconds { get; set; } = 0.5;               // adaptive-grace floor — a camera that flaps constantly is trimmed to this rather than down to zero
        public double LowFPSGraceSeconds { get; set; } = 2.0;
        public double CameraSwitchFPSGraceSeconds { get; set; } = 3.0;           // a manual NDI switch reacquires a fresh receiver, so allow it extra time before showing a fallback card
        public double CompanionMaxFrameDelaySeconds { get; set; } = 1.0;
        public double CompanionLateFramesWaitSeconds { get; set; } = 2.0;
        public double CompanionLateFramesRecoverySeconds { get; set; } = 10.0;
        public bool MountedMotionCutawayEnabled { get; set; } = true;
        public double MountedMotionThreshold { get; set; } = 0.05;              // keeps the "Moving" LED on obvious pans, tilts and zooms; gentle framing nudges are not moves
        public double MountedMotionSettleSeconds { get; set; } = 3.0;          // post-stop window during which the moving state stays latched
        public double ZoneSettleTranslationThreshold { get; set; } = 2.0;      // normalized face-centre delta below this counts as zone-stationary
        public double ZoneSettleConfirmationSeconds { get; set; } = 0.5;       // dwell that must elapse before the face counts as settled
        public double ZoneSettleTimeoutSeconds { get; set; } = 8.0;            // hard cap on settle waiting
        /// <summary>
        /// At one read every 0.15 s, the 0.5 s confirmation spans about three reads and the 8 s
        /// timeout about 53.
        /// </summary>
        public double ZoneSettleSampleIntervalSeconds { get; set; } = 0.15;   // how often the settle loop reads camera position
        public float LiveZoneSlowMoveSpeed { get; set; } = 0.15f;              // operator-adjustable slow-move fallback speed (motor units/s)
        public bool AutoSwitcherRunsCinematicMotions { get; set; } = true;
        public Dictionary<string, JsonElement> ShortcutAssignmentOverrides { get; set; } = new Dictionary<string, JsonElement>(); // shortcut id → combo strings; keyboard shortcut overrides

        public double CompanionStallThresholdSeconds { get; set; } = 5.0;
        public double CompanionStallGraceSeconds { get; set; } = 8.0;
        public double CompanionStallRetrySeconds { get; set; } = 10.0;           // how long past the grace in a sustained stall before the watchdog re-subscribes
        public double CompanionVideoListenerRetryMaxSeconds { get; set; } = 30.0; // cap on the retry-with-backoff schedule for transient listener-install failures
        public double CompanionLostFloorSeconds { get; set; } = 3.0;             // minimum duration the lost state stays visible once it has fired, even if frames resume quickly
        public double CompanionLostMinSeconds { get; set; } = 1.0;               // dwell before the UI escalates to lost, so sub-second stalls never show red
        public bool CompanionFrameSilenceEnabled { get; set; } = true;            // detects lost video via frame silence
        public double CompanionFrameSilenceGaps { get; set; } = 6.0;
        public double CompanionHeartbeatSeconds { get; set; } = 0.5;             // base heartbeat cadence on the control channel
        public double CompanionKeyChallengeSeconds { get; set; } = 5.0;          // companion liveness challenge/response interval
        /// <summary>
        /// One packet every 0.25 s is four per second.
        /// </summary>
        public double CompanionAudioReceiptSeconds { get; set; } = 0.25; // how often a phone source's audio-receipt packet must arrive
        public bool AllowUnencryptedCompanions { get; set; } = true;
        /// <summary>
        /// Starts as true, so a freshly created settings object already counts as migrated.
        /// </summary>
        public bool CompanionHeartbeatHalfSecondMigrated { get; set; } = true; // migration sentinel for the stored heartbeat value
        /// <summary>An NDI source that has been producing frames, yet shows no video for this long, is torn down and recreated. Set to 0 to disable.</summary>
        public double NdiNoVideoRepairAfterSeconds { get; set; } = 8.0;
        public double NdiRepairIntervalSeconds { get; set; } = 8.0;

        /// <summary>
        /// 4 Hz is one pass every 0.25 s.
        /// </summary>
        public int EngineRateHz { get; set; } = 4;
        public bool ThermalAdaptationEnabled { get; set; } = true; // force the detector rate down on serious/critical thermal

        public bool IdleAdaptationEnabled { get; set; } = true; // drop the detector rate with no live consumer
        public Dictionary<Guid, int> PerCameraDetectorRateHz { get; set; } = new Dictionary<Guid, int>(); // per-camera override of the global detector rate
        public Dictionary<Guid, Guid> ActiveStageZoneIdsBySource { get; set; } = new Dictionary<Guid, Guid>(); // per-camera active stage-zone choice; missing key = camera follows the global active zone

        /// <summary>Pane-grid cell FPS threshold for yellow.</summary>
        public double MinimumFPS { get; set; } = 24.0;
        public double PreviewWidthScale { get; set; } = 1.18;
        /// <summary>
        /// The preview rates here are frames per second, so 1.0 is one frame each second.
        /// </summary>
        public double PreviewFrameRate { get; set; } = 1.0;              // active camera in the preview matrix
        public double LowerThirdGlyphStagger { get; set; } = 0.028;     // per-character stagger on the name reveal, seconds
        public double LowerThirdGlyphDuration { get; set; } = 0.22;     // fade-in length per character on the name reveal
        /// <summary>
        /// If each character starts one stagger after the one before and fades for the glyph
        /// duration, a 14-character name finishes at 13 × 0.028 + 0.22 = 0.584 s, inside the 0.6 s
        /// budget. A 15-character name would need 0.612 s, so its reveal collapses to two steps.
        /// </summary>
        public double LowerThirdRevealBudget { get; set; } = 0.6;       // seconds a long name may take before the reveal collapses to 2 steps
        /// <summary>
        /// 0.5 is one frame every 2 s.
        /// </summary>
        public double GuestRowFrameRate { get; set; } = 0.5;            // guest framing display rows
        /// <summary>
        /// 0.2 is one frame every 5 s.
        /// </summary>
        public double StageZonePreviewFrameRate { get; set; } = 0.2;    // stage zone snapshot previews
        public double MultiviewRowFrameRate { get; set; } = 0.5;        // multiview derived rows
        /// <summary>Optical-quality advisory sampling window default (seconds).</summary>
        public double OpticalQualitySampleSeconds { get; set; } = 3.0;
        /// <summary>Minimum seconds between two optical quality samples on the same camera.</summary>
        public double FrameIntelligenceSampleSeconds { get; set; } = 2.0;
        public HashSet<Guid> AutoFrameEnabledSources { get; set; } = new HashSet<Guid>();
        /// <summary>Operator camera rows are grouped by <see cref="CameraGroup"/> (vs. sorted by number).</summary>
        public bool OperatorCameraRowsGrouped { get; set; } = true;
        /// <summary>Grouped-mode per-row sort ("group:&lt;slot&gt;").</summary>
        public HashSet<string> OperatorSortedRows { get; set; } = new HashSet<string>();
        public Dictionary<Guid, AutoFrameSubject> AutoFrameSubjects { get; set; } = new Dictionary<Guid, AutoFrameSubject>();
        public double AutoFrameZoomLimit { get; set; } = 0.5;
        public double AutoGroupTrackingZoomInPerSecond { get; set; } = 0.15;
        /// <summary>
        /// With these defaults, zoom-out runs four times faster than zoom-in (0.6 against 0.15 per
        /// second).
        /// </summary>
        public double AutoGroupTrackingZoomOutPerSecond { get; set; } = 0.6;
        public HashSet<Guid> VirtualPTZDisabledSources { get; set; } = new HashSet<Guid>();
        public double VirtualPTZPanRate { get; set; } = 0.5;
        public double VirtualPTZZoomRate { get; set; } = 0.7;
        /// <summary>
        /// On a 1920×1080 source, the window's short side can shrink from 1080 to 720, which is a
        /// zoom of at most 1.5×.
        /// </summary>
        public int VirtualPTZMinimumWindowShortSide { get; set; } = 720;
        public double VirtualPTZGlideSeconds { get; set; } = 1.5;
        public double VirtualPTZCrawlEaseSeconds { get; set; } = 1.0;
        public Dictionary<Guid, DigitalActionMode> DigitalActionModes { get; set; } = new Dictionary<Guid, DigitalActionMode>();
        public HashSet<Guid> DigitalPadSources { get; set; } = new HashSet<Guid>();
        public Dictionary<Guid, JsonElement> CameraShake { get; set; } = new Dictionary<Guid, JsonElement>();
        public double CameraShakeRampSeconds { get; set; } = 0.6;
        public Dictionary<Guid, JsonElement> CinematicLook { get; set; } = new Dictionary<Guid, JsonElement>();
        public List<string> CinematicCardOrder { get; set; } = new List<string>(); // saved card order; ids missing from it keep their default slot
        public Dictionary<string, JsonElement> PaneLayouts { get; set; } = new Dictionary<string, JsonElement>(); // Move Up/Move Down reorder per tab
        public int MediaLibraryRecentDays { get; set; } = 7;
        public Dictionary<Guid, JsonElement> CreatorEffects { get; set; } = new Dictionary<Guid, JsonElement>();
        public Dictionary<string, JsonElement> PtzCapabilityProfiles { get; set; } = new Dictionary<string, JsonElement>();
        public Dictionary<string, JsonElement> CameraMovements { get; set; } = new Dictionary<string, JsonElement>();
        public List<string> PinnedCameraMovementIds { get; set; } = new List<string>(); // user-pinned recorded movements, pane order
        public Dictionary<string, JsonElement> CameraMovementEndpoints { get; set; } = new Dictionary<string, JsonElement>(); // user-authored angle endpoints
        public Dictionary<string, JsonElement> PtzReachMaps { get; set; } = new Dictionary<string, JsonElement>(); // per-device reach map for PTZ direction guidance
        public List<JsonElement> CameraPlacements { get; set; } = new List<JsonElement>(); // physical camera placements
        public double GuestLowerThirdShortSeconds { get; set; } = 10.0;
        public double GuestLowerThirdLongSeconds { get; set; } = 20.0;
        public double GuestLowerThirdRepeatSeconds { get; set; } = 20.0;
        public double GuestLowerThirdRepeatPauseSeconds { get; set; } = 120.0;
        public double GuestLowerThirdOccasionalSeconds { get; set; } = 15.0;
        public double GuestLowerThirdOccasionalPauseSeconds { get; set; } = 300.0;     // 5 minutes — identical names stop repeating on-air for five minutes
        public double ReachScanTypicalSeconds { get; set; } = 120.0;              // typical full-range wide-to-tele travel time before per-device calibration
        public Dictionary<string, double> PtzReachScanSeconds { get; set; } = new Dictionary<string, double>(); // per-device calibrated travel time, written when a scan or calibration completes
        public double ReachScanCompletionHoldSeconds { get; set; } = 1.2;         // success card dwell before the row returns to its calibrated offer

        public bool CameraSpeedDialEnabled { get; set; } = true;
        public int CameraSpeedDialSlots { get; set; } = 4;
        public List<string> PinnedCameraTileActionIds { get; set; } = new List<string>();
        public Dictionary<string, int> CameraTileActionUsage { get; set; } = new Dictionary<string, int>();
        public double CameraSpeedDialOpenSeconds { get; set; } = 0.22;
        public double CameraSpeedDialAutoCloseSeconds { get; set; } = 4.0;
        public List<SavedNetworkCamera> NetworkCameras { get; set; } = new List<SavedNetworkCamera>();
        public double NetworkCameraReconnectSeconds { get; set; } = 2.0;
        public double NetworkCameraRequestTimeoutSeconds { get; set; } = 10.0;
        public double OnvifDiscoverySeconds { get; set; } = 4.0;
        public int LowBatteryPercent { get; set; } = 20;                    // low battery warning threshold
        public double PtzPadSpeed { get; set; } = 0.25;                    // continuous pan/tilt/zoom drive speed from the PTZ arrows
        public double PtzCommandGapSeconds { get; set; } = 0.05;
        public double PtzSafetyStopSeconds { get; set; } = 0.35;           // a still button stops itself this long after its last good command
        public double PtzArrowNudgeSeconds { get; set; } = 0.3;            // duration of one arrow nudge before the self-stop halts it
        /// <summary>
        /// Five commands per second is one command every 0.2 s.
        /// </summary>
        public double PtzUnmeasuredCommandRate { get; set; } = 5.0;        // commands/second assumed for a device with no measured rate; measured rates always win
        public double PtzMotionCheckSeconds { get; set; } = 0.2;           // how soon after a command the motion-state delta is compared against the command's own delta
        public double PtzCalibrationSlowTestSeconds { get; set; } = 4.0;   // duration of the slow sanity test run as part of camera calibration
        public double PtzInquiryReplySeconds { get; set; } = 1.0;          // how long a protocol inquiry waits for a camera's reply
        public double CameraRequestTimeoutSeconds { get; set; } = 5.0;     // timeout for camera control and inquiry requests
        public double CameraStatusRefreshSeconds { get; set; } = 2.0;      // default camera status refresh interval
        public bool AnticipatoryAutoFocusEnabled { get; set; } = true;
        public int CameraRegionStabilitySamples { get; set; } = 3;
        public List<string> GetReadyChecklistManualSkips { get; set; } = new List<string>(); // checklist item keys the user manually skipped
        public bool CompanionDownloadsWaitForIdle { get; set; } = true;
        public int MasterModePreviewRefreshSeconds { get; set; } = 5;
        public Dictionary<string, List<string>> CompanionModeGrants { get; set; } = new Dictionary<string, List<string>>(); // per-device capability grants for the mobile control deck (keyed by device UUID string)
        public Dictionary<string, JsonElement> CompanionCommandDecks { get; set; } = new Dictionary<string, JsonElement>(); // per-device mobile command deck layouts (keyed by device UUID string)
        public List<JsonElement> CommandDeckPresets { get; set; } = new List<JsonElement>(); // saved named command-deck layouts
        public Dictionary<string, Guid> CompanionCommandDeckPresetIds { get; set; } = new Dictionary<string, Guid>(); // device UUID string → assigned preset id
        public TimecodeRate TimecodeRate { get; set; } = TimecodeRate.Fps30;
        /// <summary>
        /// An hour of timecode, 0–23. The default of 1 starts timecode at 01:00:00:00.
        /// </summary>
        public int StartTimecodeHour { get; set; } = 1;
        public int MaxISOFeeds { get; set; } = 3;
        public double RecordingQualityLevel { get; set; } = 0.75;
        public string RecordingDirectory { get; set; } = string.Empty;
        public int MaxDiskUsagePercent { get; set; } = 98;
        public List<Guid> FeedsToRecord { get; set; } = new List<Guid>();
        public List<Guid> FeedsDownloadLater { get; set; } = new List<Guid>();
        public SeparateAudioFormat SeparateAudioFormat { get; set; } = SeparateAudioFormat.Aac;
        public bool SeparateAudioIncludeEffects { get; set; } = true;
        /// <summary>Per-source sync offset (stable key → ms) entered by the operator; applied as a fixed delay on top of the measured jitter target.</summary>
        public Dictionary<string, double> AudioSyncOffsetsMs { get; set; } = new Dictionary<string, double>();
        public string StillsDirectory { get; set; } = string.Empty;
        public LetterboxStyle LetterboxStyle { get; set; } = LetterboxStyle.Blurred;
        public float MonitorVolume { get; set; } = 1.0f;
        public float AppAudioVolume { get; set; } = 1.0f;
        public HashSet<string> SeparateAudioSources { get; set; } = new HashSet<string>();
        public int RtspOutputPort { get; set; } = 8554;
        public string RtspOutputPath { get; set; } = "program";
        public string RtspOutputUsername { get; set; } = string.Empty;
        public NDIOutputResolution RtspOutputResolution { get; set; } = NDIOutputResolution.Hd1080;
        public int RtspOutputBitrateKbps { get; set; } = 6000;
        public int RtspOutputMaxClients { get; set; } = 4;
        public bool DefaultScreenVideoMuted { get; set; } = true;
        public bool DefaultScreenVideoLoop { get; set; } = true;
        /// <summary>Global crossfade duration in seconds for video-to-video transitions.</summary>
        public double CrossfadeDuration { get; set; } = 1.0;
        public ProgramTransitionType DefaultTransitionType { get; set; } = ProgramTransitionType.Crossfade;
        public double MediaOverrideFadeDuration { get; set; } = 3.0;
        public string LiveCaptionsGlobalVocabulary { get; set; } = string.Empty;            // operator vocabulary that always biases captions/scripture (semicolon separated)
        public double ScriptureAutoDwellSeconds { get; set; } = 8.0;          // minimum on-air dwell before another detection may change the verse (seconds)
        public int ScriptureAutoMinWords { get; set; } = 7;
        public bool ScriptureAutoRequireDistinctive { get; set; } = true;
        public bool ScriptureListenForCallouts { get; set; } = true;
        public bool ScriptureAutoFastReferenceDisplay { get; set; } = true;
        public int ScriptureAutoArmedMinWords { get; set; } = 3;
        public bool ScriptureAutoDisplayEnabled { get; set; } = true;
        public bool ScriptureStickyCallOuts { get; set; } = true;
        public double ScriptureStickyCallOutMinutes { get; set; } = 60.0;
        public bool ScriptureCalloutIntegrationEnabled { get; set; } = true;
        public double ScriptureCalloutFadeSeconds { get; set; } = 7.0;          // slow on-screen fade
        public double ScriptureRecentCalloutsMinutes { get; set; } = 15.0;      // recent-callouts history (15 min)
        public StreamSize StreamSize { get; set; } = StreamSize.High;
        public StreamFrameRate StreamFrameRate { get; set; } = StreamFrameRate.Fps30;
        /// <summary>Rolling per-venue bitrate samples observed while streaming that venue.</summary>
        public List<JsonElement> VenueBitrateSamples { get; set; } = new List<JsonElement>();
        /// <summary>Enable the adaptive bitrate controller (default on). Off pins the encoder at its target bitrate.</summary>
        public bool StreamAdaptiveBitrateEnabled { get; set; } = true;
        /// <summary>Adaptive bitrate floor as a fraction of the target (0.25 = 25%). The controller never goes below this.</summary>
        public double StreamBitrateFloorFraction { get; set; } = 0.25;
        /// <summary>Bitrate steadily climbs back toward target when the encoder is healthy. Fraction of the gap closed per stats report (0.1 = 10%).</summary>
        public double StreamBitrateClimbFraction { get; set; } = 0.1;
        public double BroadcastStopFadeSeconds { get; set; } = 1.0;
        public double IngestVerifySeconds { get; set; } = 3.0;                              // how long the stream tabs show "waiting for the platform" after a Test Connection
        public double StreamReconnectWindowSeconds { get; set; } = 300.0;                   // total paced-retry budget before giving up (5 min)
        public double StreamChatCheckSeconds { get; set; } = 60.0;                          // while Live Chat is enabled, verify the chat still returns the right video at this interval
        public int StreamBitrateRecoveryReports { get; set; } = 15;                         // stats reports a network-caused degrade is held before climbing back to target
        /// <summary>
        /// At 30 fps, 30 frames is one second of video.
        /// </summary>
        public int BroadcastFrameBacklogLimit { get; set; } = 30;                           // encode backlog above this sheds queued frames
        public bool StreamSyncEnabled { get; set; } = true;
        public double StreamSyncMaxHoldSeconds { get; set; } = 1.0;
        public bool RecordVerticalProgramme { get; set; } = true;
        /// <summary>
        /// Set below NdiDisconnectedAfterSeconds (5 s by default), so that of the two states,
        /// frozen is reached first.
        /// </summary>
        public double NdiFrozenAfterSeconds { get; set; } = 2.0;
        public double NdiDisconnectedAfterSeconds { get; set; } = 5.0;
        public double NdiInitialConnectionGraceSeconds { get; set; } = 10.0;
        public double NdiReconnectIntervalSeconds { get; set; } = 4.0;
        // NDI sources are persistent — a source stays attached and resumes whenever it comes back online.
        public double NdiSlowReconnectIntervalSeconds { get; set; } = 30.0;
        /// <summary>
        /// At the 4 s fast reconnect interval, 15 attempts cover about 60 s.
        /// </summary>
        public int NdiMaxFastReconnectAttempts { get; set; } = 15;
        public int NdiUrlFallbackAfterAttempts { get; set; } = 2;
        public double NdiRecentFrameSeconds { get; set; } = 5.0;
        public double NdiSourceRemovalGraceSeconds { get; set; } = 12.0;
        public double NdiHealthSweepSeconds { get; set; } = 2.0;
        public double NdiFinderPollSeconds { get; set; } = 1.0;
        /// <summary>
        /// Measured in milliseconds; the default of 100 is a tenth of a second.
        /// </summary>
        public double NdiCaptureTimeoutMilliseconds { get; set; } = 100.0;
        public double NdiJitterTargetDelaySeconds { get; set; } = 0.3;
        /// <summary>
        /// At 30 fps, 20 frames hold about 0.67 s. The 0.3 s target delay above is about 9 frames.
        /// </summary>
        public int NdiJitterMaxQueuedFrames { get; set; } = 20;
        public double NdiReceiverRestartThrottleSeconds { get; set; } = 10.0;
        public double NdiNewSourceDetectionDelaySeconds { get; set; } = 5.0;
        public int NdiHealsBeforeBackoff { get; set; } = 3;
        /// <summary>
        /// Three doublings let an interval grow to at most 8 times its starting length (2³).
        /// </summary>
        public int NdiMaxBackoffDoublings { get; set; } = 3;
        public double NdiFpsTickSeconds { get; set; } = 1.0;
        /// <summary>
        /// A frame slot is one frame interval. At 30 fps that is 33.3 ms, so 0.75 of a slot allows
        /// about 25 ms of drift.
        /// </summary>
        public double ClockJitterTolerance { get; set; } = 0.75; // frame-slots of jitter before the compositor noticeably veers off the wall clock
        /// <summary>
        /// At 30 fps, two slots are about 67 ms of stall.
        /// </summary>
        public double ClockStallSnapIntervals { get; set; } = 2.0; // ticker re-anchors its deadline against wall clock when it has stalled at least this many slots
        public double ClockWatchdogIntervals { get; set; } = 10.0;
        /// <summary>
        /// At 30 fps, half a slot leaves about 16.7 ms for the second pass.
        /// </summary>
        public double ClockSecondPassBudgetFraction { get; set; } = 0.5; // if a late frame leaves less than this fraction of a slot of budget for a second compositor pass, skip it
        /// <summary>
        /// Keep this at or below CompositorMaxPoolSize.
        /// </summary>
        public int CompositorMinPoolSize { get; set; } = 3;
        public int CompositorMaxPoolSize { get; set; } = 8;
        public double LetterboxBlurRadius { get; set; } = 30.0; // blur radius the LetterboxStyle.Blurred mode renders behind non-canvas-aspect sources. Lower = sharper backdrop; higher = softer.
        public double PrivacyBlurRadius { get; set; } = 40.0; // blur sigma used to obscure the background of a filterable source. Higher = stronger obscuring.
        public double GreenScreenBackgroundBlurRadius { get; set; } = 20.0; // blur sigma for the green-screen background branch. Higher = softer background blur.
        /// <summary>
        /// At the default of 4, a 1920×1080 frame is blurred at 480×270, which is one sixteenth of
        /// the pixels.
        /// </summary>
        public int CompositorBlurDownscale { get; set; } = 4; // blur work runs at 1/N resolution before being upsampled
        public double PtzPreviewFrameRate { get; set; } = 1.0;
        public double PtzHeartbeatDivisor { get; set; } = 3.0;
        public double PtzMovementCancelSliceSeconds { get; set; } = 0.25;
        public double PtzCapabilityReprobeSeconds { get; set; } = 30.0;
        public int PtzZoomUnansweredPollLimit { get; set; } = 3; // consecutive unanswered position polls before a discovered axis is called unverified
        public float PtzMovementPrepRecallSpeed { get; set; } = 0.7f; // move-completion prep recall speed
        public float PtzSlowZoomSpeed { get; set; } = 0.06f;
        public float PtzSlowPanTiltSpeed { get; set; } = 0.08f;
        public double PtzApiMoveMaxSeconds { get; set; } = 3.0;
        public double PtzApiSlowMoveMaxSeconds { get; set; } = 60.0;
        public double PtzApiMoveDefaultSeconds { get; set; } = 0.4;
        public double PtzProbeResponseGapSeconds { get; set; } = 0.12;
        public int PtzProbeResponseSamples { get; set; } = 5;
        public double PtzProbeScratchSettleSeconds { get; set; } = 0.6;
        public double PtzProbeStopSettleSeconds { get; set; } = 0.35;
        public double PtzProbeStepTravelSeconds { get; set; } = 0.5;
        public double PtzProbeEasingShortSeconds { get; set; } = 0.25;
        public double PtzProbeEasingLongSeconds { get; set; } = 1.0;
        public double PtzProbePresetReturnMoveSeconds { get; set; } = 0.8;
        public double PtzProbePresetReturnPauseSeconds { get; set; } = 0.4;
        public double PtzProbeNoiseSpeedSeconds { get; set; } = 0.45;
        public double PtzProbeNoiseGapSeconds { get; set; } = 0.25;
        public float PtzProbeReturnRecallSpeed { get; set; } = 0.6f;
        public float PtzProbeScratchReturnSpeed { get; set; } = 0.7f;
        public int PtzProbeScratchPreset { get; set; } = 98;
        public double PtzProbeDeadlineMoveAllowanceSeconds { get; set; } = 1.35;
        /// <summary>
        /// Starting at 0.04 and stepping by 0.04, the speeds run 0.04, 0.08, … up to the 0.4
        /// ceiling, ten speeds in all.
        /// </summary>
        public double PtzProbeStallSpeedStart { get; set; } = 0.04;
        public double PtzProbeStallSpeedStep { get; set; } = 0.04;
        public double PtzProbeStallSpeedCeiling { get; set; } = 0.4;
        public double CompanionProgramPreviewJitterTolerance { get; set; } = 0.75; // same shape, for the companion program preview compositor
        public double CompanionMasterModeStateSeconds { get; set; } = 1.0;      // resend interval for the master-mode state packet, to recover from a missed packet on a lossy link
        /// <summary>
        /// 300 s is 5 minutes.
        /// </summary>
        public double CompanionBlockSeconds { get; set; } = 300.0;
        public double CompanionCloseDelaySeconds { get; set; } = 0.5;
        public double CompanionReadyResendSeconds { get; set; } = 1.0;
        /// <summary>
        /// Three resends at 1 s intervals span about 3 s.
        /// </summary>
        public int CompanionReadyResendCount { get; set; } = 3;
        public double CompanionWatchdogTickSeconds { get; set; } = 2.0;
        public int CompanionNudgesBeforeEscalating { get; set; } = 3;            // per-cycle escalation gate
        public double CompanionDirectorStateSeconds { get; set; } = 0.5;
        /// <summary>
        /// With the default 0.5 s heartbeat, three missed beats span 1.5 s.
        /// </summary>
        public int CompanionMissedHeartbeatsBeforeLost { get; set; } = 3;
        public double CompanionControlRetryAddressInUseStepSeconds { get; set; } = 2.0;
        public double CompanionControlRetryAddressInUseMaxSeconds { get; set; } = 30.0;
        public double CompanionControlRetryStepSeconds { get; set; } = 1.0;
        public int CompanionControlRetryMaxAttempts { get; set; } = 5;
        public double CompanionTlsHandshakeTimeoutSeconds { get; set; } = 10.0;
        public double CompanionMasterModeFirstSendSeconds { get; set; } = 0.3;   // first masterState send delay on a new secure connection; resends fill in any dropped packet
        public double SuiteHeartbeatSeconds { get; set; } = 10.0;   // the steady heartbeat after the authenticated connection is established
        public double SuiteStatusSeconds { get; set; } = 1.0;
        public int SuiteMaxReconnectAttempts { get; set; } = 10;
        public double SuiteMeshRestartSeconds { get; set; } = 2.0;
        public double SuiteChallengeLifetimeSeconds { get; set; } = 30.0; // pairing challenge lifetime
        public double SuitePushedAssemblyTimeoutSeconds { get; set; } = 300.0;
        public double SnapPresenterStudioStateSeconds { get; set; } = 10.0;
        public int AutoSwitcherLowFpsStreakThreshold { get; set; } = 3;
        public double AutoSwitcherLowFpsStreakBumpSeconds { get; set; } = 1.0;
        public int AutoSwitcherPrePositionLeadSeconds { get; set; } = 2;
        public double AutoSwitcherZoneRecentlyOccupiedSeconds { get; set; } = 5.0;
        public double AutoSwitcherDecisionReasonRecencySeconds { get; set; } = 1.5;
        public double AutoSwitcherPanePollSeconds { get; set; } = 0.5;
        /// <summary>
        /// 900 s is 15 minutes.
        /// </summary>
        public double AutoSwitcherZoneSampleRetentionSeconds { get; set; } = 900.0; // per-camera occupancy buffer trim
        public double AutoSwitcherLogicalSecondSeconds { get; set; } = 1.0;          // shot-timer tick cadence (injected clock)
        public double AutoSwitcherTimeToleranceSeconds { get; set; } = 0.001;
        public double AiDirectorRequestTimeoutSeconds { get; set; } = 90.0;
        public double AiDirectorSceneNameTimeoutSeconds { get; set; } = 20.0;
        public int AiDirectorMaxToolRounds { get; set; } = 8;
        public int AiDirectorMaxTokens { get; set; } = 4096;
        public int AiDirectorSceneNameMaxTokens { get; set; } = 64;
        public int AiDirectorMaxTranscriptTurns { get; set; } = 200;
        public float AiDirectorLocalParseMinimumConfidence { get; set; } = 0.65f;
        public double ConcertEnergyHistorySeconds { get; set; } = 1.8346666666666667; // rolling window the beat detector averages levels over, in seconds
        public double ConcertMinimumHistorySeconds { get; set; } = 0.17066666666666666;
        public double ConcertVocalQuietSeconds { get; set; } = 0.2986666666666667;
        public double ConcertSilenceResetSeconds { get; set; } = 0.5973333333333334;
        public double ConcertBeatRefractorySeconds { get; set; } = 0.3;
        public double ConcertVocalOnsetCooldownSeconds { get; set; } = 1.5;
        /// <summary>
        /// Device changes arriving within 0.7 s of one another are handled as one.
        /// </summary>
        public double AudioDeviceTopologyDebounceSeconds { get; set; } = 0.7;
        public double AudioFallbackGateExtraSeconds { get; set; } = 0.1;
        public double AudioCoalescedRebuildSeconds { get; set; } = 0.5;
        public double AudioRestartDebounceSeconds { get; set; } = 0.3;
        public double AudioRestartBackoffSeconds { get; set; } = 3.0;
        public int AudioRestartInstabilityThreshold { get; set; } = 3;
        public double AudioHealthWatchSeconds { get; set; } = 2.0;
        public double AudioDeadChainSeconds { get; set; } = 5.0;
        public double AudioEngineStoppedWarningSeconds { get; set; } = 3.0;   // shows the "Audio Device Not Ready" warning after the engine has stayed stopped this long
        public double AudioRecordingSilenceWarningSeconds { get; set; } = 5.0;
        public double AudioSourceMeterSilenceTimeoutSeconds { get; set; } = 0.3;
        public double AudioInputActivityStampSeconds { get; set; } = 0.25;
        public double AudioFeedbackHoldSeconds { get; set; } = 1.5;
        public int AudioFeedbackWindow { get; set; } = 12;
        /// <summary>
        /// At 48 kHz, 4096 frames are about 85 ms of audio.
        /// </summary>
        public int AudioFeedbackSampleFrames { get; set; } = 4096;
        /// <summary>
        /// For example, with 20 ms of hardware output latency the lip-sync delay comes to 0.32 s.
        /// </summary>
        public double AudioNdiLipSyncBaseSeconds { get; set; } = 0.3; // + hardware output latency
        public double AudioWalkieHoldSeconds { get; set; } = 0.1;
        public float AudioPadCueThreshold { get; set; } = 0.1f;
        public double DspGateAttackSeconds { get; set; } = 0.001;
        public double DspGateReleaseSeconds { get; set; } = 0.05;
        public double DspCompressorAttackSeconds { get; set; } = 0.005;
        public double DspCompressorReleaseSeconds { get; set; } = 0.05;
        public double DspLimiterLookaheadSeconds { get; set; } = 0.012;
        public double DspLimiterDecaySeconds { get; set; } = 0.024;
        public double DspDelayCrossfadeSeconds { get; set; } = 0.005;
        public double ScriptureProcessIntervalSeconds { get; set; } = 0.3;
        public double ScripturePauseThresholdSeconds { get; set; } = 0.7;
        public double ScriptureOverlayFadeSeconds { get; set; } = 1.0;
        public double ScriptureMinimumDwellSeconds { get; set; } = 1.0;
        public double CaptionsRestartThrottleSeconds { get; set; } = 1.5;
        public double ScriptureCalloutRankResetSeconds { get; set; } = 120.0; // the ranking restarts after this long with nothing heard
        public double CaptionsNdiTextClearSeconds { get; set; } = 20.0;
        public double CaptionsMinimumOnScreenSeconds { get; set; } = 1.2;
        public double RecordingWarmUpSeconds { get; set; } = 0.7;
        public double RecordingFragmentSeconds { get; set; } = 5.0;
        public double RecordingFinishTimeoutSeconds { get; set; } = 10.0;
        /// <summary>
        /// With the 98% usage ceiling, a 3-point margin puts the warning at 95% disk use.
        /// </summary>
        public int RecordingDiskWarningMarginPoints { get; set; } = 3;
        public double RecordingReadoutSeconds { get; set; } = 1.0;
        public int BroadcastConnectAttempts { get; set; } = 3;
        public double BroadcastConnectRetryStepSeconds { get; set; } = 1.0;
        public double BroadcastMonitorSeconds { get; set; } = 1.0;
        public int BroadcastCongestionSamples { get; set; } = 2;
        public double BroadcastBitrateSampleSeconds { get; set; } = 10.0;
        public double StreamingTokenRefreshMarginSeconds { get; set; } = 60.0;
        /// <summary>
        /// Thirty polls 2 s apart cover about 60 s.
        /// </summary>
        public int StreamingGoLivePollAttempts { get; set; } = 30;
        public double StreamingGoLivePollSeconds { get; set; } = 2.0;
        public double StreamingYouTubeStartOffsetSeconds { get; set; } = 10.0; // explicit YouTube event start offset
        public int StreamingThumbnailAttempts { get; set; } = 3;
        public double StreamingThumbnailRetryStepSeconds { get; set; } = 1.0;
        public double StreamingProbeThrottleSeconds { get; set; } = 60.0;
        public double StreamingLoopbackBindWaitSeconds { get; set; } = 3.0;
        public double StreamingSpeedTestTimeoutSeconds { get; set; } = 15.0;
        public double OverlayCreditsFadeSeconds { get; set; } = 2.0;
        public double OverlayAutoDisplayHoldSeconds { get; set; } = 10.0;
        public double OverlayClockCoarseStepSeconds { get; set; } = 1.0;
        public double OverlayTextureDensity { get; set; } = 1.0;
        public double OverlayVideoAudioLeadSeconds { get; set; } = 5.0;
        /// <summary>
        /// Written as a division so the value is exactly one thirtieth of a second, about 33.3 ms.
        /// That caps window captures at 30 per second.
        /// </summary>
        public double OverlayWindowCaptureMinIntervalSeconds { get; set; } = 1.0 / 30.0;
        public ThemeAppearance ThemeAppearance { get; set; } = ThemeAppearance.Automatic;
        public bool AttentionBounceDock { get; set; } = true;           // bounce the Dock icon when something needs operator attention while Studio is in the background
        public bool AttentionNotifications { get; set; } = true;        // post a notification for critical attention tiers so backgrounded alerts are not missed
        public double TrayWidth { get; set; } = 330.0;                  // the combined system-tray panel's width in points
        public int ControlLevelCalloutLimit { get; set; } = 3;         // how many recently used control tabs the New / Recent section names
        /// <summary>
        /// Changes arriving within 0.5 s of one another are gathered into a single save.
        /// </summary>
        public double SettingsSaveDebounceSeconds { get; set; } = 0.5;
        public double ProfileAutosaveDelaySeconds { get; set; } = 1.0;  // the profile autosave delay
    }
}
