/*
 * Holds every companion link tunable behind ICompanionSettings. CompanionSettings keeps each value
 * in its own auto-property, starting from the default written beside it.
 * AppSettingsCompanionSettings overrides each of the 42 properties, so both get and set go
 * straight to the AppSettings object the accessor returns at that moment. A consumer that sees
 * only ICompanionSettings uses the same names either way, and nothing in these classes validates,
 * clamps or saves a value.
 */
using System.Text.Json;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// The companion link's tunables, read by name. These defaults apply wherever no
/// settings document backs the values; <c>AppSettingsCompanionSettings</c> is what
/// an app run consults.
/// </summary>
public class CompanionSettings : ICompanionSettings
{
    /// <summary>
    /// Every property is virtual so the subclass can replace both accessors; this initialiser still
    /// runs for the subclass, but the property there never reads its value.
    /// </summary>
    public virtual bool AllowUnencryptedCompanions { get; set; } = true;

    /// <summary>
    /// These defaults are plain numbers with no range checks: a caller may set zero, a negative
    /// value or NaN, and the value is kept as given.
    /// </summary>
    public virtual double HeartbeatSeconds { get; set; } = 0.5;

    public virtual double LostFloorSeconds { get; set; } = 3;

    /// <summary>
    /// LostMinSeconds defaults below LostFloorSeconds, 1 against 3; neither class checks any
    /// ordering between the two.
    /// </summary>
    public virtual double LostMinSeconds { get; set; } = 1;

    public virtual bool FrameSilenceEnabled { get; set; } = true;

    public virtual double FrameSilenceGaps { get; set; } = 6;

    public virtual double KeyChallengeSeconds { get; set; } = 5;

    public virtual double AudioReceiptSeconds { get; set; } = 0.25;

    public virtual double StallThresholdSeconds { get; set; } = 5;

    public virtual double StallGraceSeconds { get; set; } = 8;

    public virtual double StallRetrySeconds { get; set; } = 10;

    public virtual double VideoListenerRetryMaxSeconds { get; set; } = 30;

    public virtual double MaxFrameDelaySeconds { get; set; } = 1;

    public virtual double LateFramesWaitSeconds { get; set; } = 2;

    public virtual double LateFramesRecoverySeconds { get; set; } = 10;

    public virtual bool ClockSyncEnabled { get; set; } = true;

    public virtual double ClockPingIntervalSeconds { get; set; } = 2;

    public virtual int ClockSampleWindow { get; set; } = 16;

    /// <summary>
    /// By default ClockBestSampleCount (4) is smaller than ClockSampleWindow (16); setting it
    /// larger is not prevented here.
    /// </summary>
    public virtual int ClockBestSampleCount { get; set; } = 4;

    public virtual double ClockPingTimeoutSeconds { get; set; } = 5;

    public virtual double PrompterUpdateSeconds { get; set; } = 0.2;

    public virtual double ProgramPreviewSeconds { get; set; } = 1;

    public virtual double ProgramPreviewMaxFps { get; set; } = 30;

    public virtual int ProgramPreviewMaxHeight { get; set; } = 1080;

    public virtual double ProgramPreviewJitterTolerance { get; set; } = 0.75;

    public virtual double MasterModePreviewRefreshSeconds { get; set; } = 5;

    public virtual double MasterModeStateSeconds { get; set; } = 1;

    /// <summary>
    /// HoldDownloadsWhileRecording defaults to true; in the subclass it is backed by a settings
    /// field with a different name, CompanionDownloadsWaitForIdle.
    /// </summary>
    public virtual bool HoldDownloadsWhileRecording { get; set; } = true;

    public virtual double BlockSeconds { get; set; } = 300;

    public virtual double CloseDelaySeconds { get; set; } = 0.5;

    public virtual double ReadyResendSeconds { get; set; } = 1;

    public virtual int ReadyResendCount { get; set; } = 3;

    public virtual double WatchdogTickSeconds { get; set; } = 2;

    public virtual int NudgesBeforeEscalating { get; set; } = 3;

    public virtual double DirectorStateSeconds { get; set; } = 0.5;

    public virtual int MissedHeartbeatsBeforeLost { get; set; } = 3;

    /// <summary>
    /// The AddressInUse step and maximum default to 2 and 30; ControlRetryStepSeconds and
    /// ControlRetryMaxAttempts are separate values and default to 1 and 5.
    /// </summary>
    public virtual double ControlRetryAddressInUseStepSeconds { get; set; } = 2;

    public virtual double ControlRetryAddressInUseMaxSeconds { get; set; } = 30;

    public virtual double ControlRetryStepSeconds { get; set; } = 1;

    public virtual int ControlRetryMaxAttempts { get; set; } = 5;

    public virtual double TlsHandshakeTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// A property added here without an override in AppSettingsCompanionSettings falls back to its
    /// own backing value there, starting from this default, and is never read from the settings
    /// document.
    /// </summary>
    public virtual double MasterModeFirstSendSeconds { get; set; } = 0.3;
}

/// <summary>
/// Every companion link tunable on <see cref="AppSettings"/>, read live through the
/// supplied accessor, so a settings object replaced on load is picked up.
/// </summary>
public sealed class AppSettingsCompanionSettings(
    System.Func<AppSettings> current) : CompanionSettings
{
    /// <summary>
    /// S calls the accessor on every use and caches no reference, so a get followed by a set may
    /// touch two different AppSettings objects if the accessor starts returning a new one in
    /// between.
    /// </summary>
    private AppSettings S => current();

    /// <summary>
    /// AllowUnencryptedCompanions and MasterModePreviewRefreshSeconds map to settings fields
    /// without the Companion prefix, unlike the rest.
    /// </summary>
    public override bool AllowUnencryptedCompanions
    {
        get => S.AllowUnencryptedCompanions;
        // A setter changes only the in-memory object the accessor returns; this class never asks
        // for a save.
        set => S.AllowUnencryptedCompanions = value;
    }

    public override double HeartbeatSeconds
    {
        get => S.CompanionHeartbeatSeconds;
        set => S.CompanionHeartbeatSeconds = value;
    }

    public override double LostFloorSeconds
    {
        get => S.CompanionLostFloorSeconds;
        set => S.CompanionLostFloorSeconds = value;
    }

    public override double LostMinSeconds
    {
        get => S.CompanionLostMinSeconds;
        set => S.CompanionLostMinSeconds = value;
    }

    public override bool FrameSilenceEnabled
    {
        get => S.CompanionFrameSilenceEnabled;
        set => S.CompanionFrameSilenceEnabled = value;
    }

    public override double FrameSilenceGaps
    {
        get => S.CompanionFrameSilenceGaps;
        set => S.CompanionFrameSilenceGaps = value;
    }

    public override double KeyChallengeSeconds
    {
        get => S.CompanionKeyChallengeSeconds;
        set => S.CompanionKeyChallengeSeconds = value;
    }

    public override double AudioReceiptSeconds
    {
        get => S.CompanionAudioReceiptSeconds;
        set => S.CompanionAudioReceiptSeconds = value;
    }

    public override double StallThresholdSeconds
    {
        get => S.CompanionStallThresholdSeconds;
        set => S.CompanionStallThresholdSeconds = value;
    }

    public override double StallGraceSeconds
    {
        get => S.CompanionStallGraceSeconds;
        set => S.CompanionStallGraceSeconds = value;
    }

    public override double StallRetrySeconds
    {
        get => S.CompanionStallRetrySeconds;
        set => S.CompanionStallRetrySeconds = value;
    }

    public override double VideoListenerRetryMaxSeconds
    {
        get => S.CompanionVideoListenerRetryMaxSeconds;
        set => S.CompanionVideoListenerRetryMaxSeconds = value;
    }

    public override double MaxFrameDelaySeconds
    {
        get => S.CompanionMaxFrameDelaySeconds;
        set => S.CompanionMaxFrameDelaySeconds = value;
    }

    public override double LateFramesWaitSeconds
    {
        get => S.CompanionLateFramesWaitSeconds;
        set => S.CompanionLateFramesWaitSeconds = value;
    }

    public override double LateFramesRecoverySeconds
    {
        get => S.CompanionLateFramesRecoverySeconds;
        set => S.CompanionLateFramesRecoverySeconds = value;
    }

    public override bool ClockSyncEnabled
    {
        get => S.CompanionClockSyncEnabled;
        set => S.CompanionClockSyncEnabled = value;
    }

    /// <summary>
    /// Both clock ping properties drop the Seconds suffix on the settings side:
    /// CompanionClockPingInterval and CompanionClockPingTimeout.
    /// </summary>
    public override double ClockPingIntervalSeconds
    {
        get => S.CompanionClockPingInterval;
        set => S.CompanionClockPingInterval = value;
    }

    public override int ClockSampleWindow
    {
        get => S.CompanionClockSampleWindow;
        set => S.CompanionClockSampleWindow = value;
    }

    public override int ClockBestSampleCount
    {
        get => S.CompanionClockBestSampleCount;
        set => S.CompanionClockBestSampleCount = value;
    }

    public override double ClockPingTimeoutSeconds
    {
        get => S.CompanionClockPingTimeout;
        set => S.CompanionClockPingTimeout = value;
    }

    public override double PrompterUpdateSeconds
    {
        get => S.CompanionPrompterUpdateSeconds;
        set => S.CompanionPrompterUpdateSeconds = value;
    }

    public override double ProgramPreviewSeconds
    {
        get => S.CompanionProgramPreviewSeconds;
        set => S.CompanionProgramPreviewSeconds = value;
    }

    /// <summary>
    /// Fps here maps to the upper-case CompanionProgramPreviewMaxFPS field.
    /// </summary>
    public override double ProgramPreviewMaxFps
    {
        get => S.CompanionProgramPreviewMaxFPS;
        set => S.CompanionProgramPreviewMaxFPS = value;
    }

    public override int ProgramPreviewMaxHeight
    {
        get => S.CompanionProgramPreviewMaxHeight;
        set => S.CompanionProgramPreviewMaxHeight = value;
    }

    public override double MasterModePreviewRefreshSeconds
    {
        get => S.MasterModePreviewRefreshSeconds;
        // The value is written through an int cast, which truncates toward zero: setting 2.9
        // stores 2, and the next get returns 2.0, so a fractional refresh time does not survive a
        // round trip.
        set => S.MasterModePreviewRefreshSeconds = (int)value;
    }

    /// <summary>
    /// From here the overrides follow a different order from the base declarations; this changes
    /// nothing, because each override is matched by name.
    /// </summary>
    public override bool HoldDownloadsWhileRecording
    {
        get => S.CompanionDownloadsWaitForIdle;
        set => S.CompanionDownloadsWaitForIdle = value;
    }

    public override double ProgramPreviewJitterTolerance
    {
        get => S.CompanionProgramPreviewJitterTolerance;
        set => S.CompanionProgramPreviewJitterTolerance = value;
    }

    public override double MasterModeStateSeconds
    {
        get => S.CompanionMasterModeStateSeconds;
        set => S.CompanionMasterModeStateSeconds = value;
    }

    public override double BlockSeconds
    {
        get => S.CompanionBlockSeconds;
        set => S.CompanionBlockSeconds = value;
    }

    public override double CloseDelaySeconds
    {
        get => S.CompanionCloseDelaySeconds;
        set => S.CompanionCloseDelaySeconds = value;
    }

    public override double ReadyResendSeconds
    {
        get => S.CompanionReadyResendSeconds;
        set => S.CompanionReadyResendSeconds = value;
    }

    /// <summary>
    /// ReadyResendCount and the other counts are ints on both sides and pass through unchanged;
    /// only the preview refresh time is converted.
    /// </summary>
    public override int ReadyResendCount
    {
        get => S.CompanionReadyResendCount;
        set => S.CompanionReadyResendCount = value;
    }

    public override double WatchdogTickSeconds
    {
        get => S.CompanionWatchdogTickSeconds;
        set => S.CompanionWatchdogTickSeconds = value;
    }

    public override int NudgesBeforeEscalating
    {
        get => S.CompanionNudgesBeforeEscalating;
        set => S.CompanionNudgesBeforeEscalating = value;
    }

    public override double DirectorStateSeconds
    {
        get => S.CompanionDirectorStateSeconds;
        set => S.CompanionDirectorStateSeconds = value;
    }

    public override int MissedHeartbeatsBeforeLost
    {
        get => S.CompanionMissedHeartbeatsBeforeLost;
        set => S.CompanionMissedHeartbeatsBeforeLost = value;
    }

    public override double ControlRetryAddressInUseStepSeconds
    {
        get => S.CompanionControlRetryAddressInUseStepSeconds;
        set => S.CompanionControlRetryAddressInUseStepSeconds = value;
    }

    public override double ControlRetryAddressInUseMaxSeconds
    {
        get => S.CompanionControlRetryAddressInUseMaxSeconds;
        set => S.CompanionControlRetryAddressInUseMaxSeconds = value;
    }

    public override double ControlRetryStepSeconds
    {
        get => S.CompanionControlRetryStepSeconds;
        set => S.CompanionControlRetryStepSeconds = value;
    }

    /// <summary>
    /// Like every override, ControlRetryMaxAttempts keeps no value of its own in this class, so
    /// replacing the settings object replaces the value that is read.
    /// </summary>
    public override int ControlRetryMaxAttempts
    {
        get => S.CompanionControlRetryMaxAttempts;
        set => S.CompanionControlRetryMaxAttempts = value;
    }

    public override double TlsHandshakeTimeoutSeconds
    {
        get => S.CompanionTlsHandshakeTimeoutSeconds;
        set => S.CompanionTlsHandshakeTimeoutSeconds = value;
    }

    public override double MasterModeFirstSendSeconds
    {
        get => S.CompanionMasterModeFirstSendSeconds;
        set => S.CompanionMasterModeFirstSendSeconds = value;
    }
}
