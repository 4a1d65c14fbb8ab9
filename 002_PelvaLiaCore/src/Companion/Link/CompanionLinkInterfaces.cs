/*
 * Holds the companion link contracts. A handler receives registrations, messages, link closures
 * and stall signals. A link table checks, sends on and closes links by id. A master host takes
 * Master Mode, multi-view, command and status requests. The file also covers a large settings
 * surface, a video decoder, a program preview encoder and walkie playback. Links are addressed by
 * link Guid, while master, decoder and walkie calls use device Guids, and the handler's
 * SlowestRecentRoundTrip and ModeOfferPayload take device ids.
 */
using PelvaLia.Core.Companion.Video;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Link;

public interface ICompanionLinkHandler
{
    void HandleRegistration(CompanionRegistrationRequest request);
    void HandleMessage(NetworkMessage message, Guid linkId);
    void LinkClosed(Guid linkId);
    /// <summary>
    /// The result is nullable, so callers handle the case where there is no round-trip figure.
    /// </summary>
    double? SlowestRecentRoundTrip(Guid deviceId);
    void SignalStalled(Guid linkId);
    IReadOnlyDictionary<string, string> ModeOfferPayload(Guid? deviceId);
}

public interface ICompanionLinks
{
    bool IsOpen(Guid linkId);
    /// <summary>
    /// Send returns a bool and can also report through the optional completion callback, which is
    /// null by default.
    /// </summary>
    bool Send(Guid linkId, NetworkMessage message, Action<bool>? completion = null);
    void Close(Guid linkId);
    void ForceClose(Guid linkId);
}

public interface ICompanionMasterHost
{
    bool HoldsMasterMode(Guid deviceId);
    void HandleMasterModeRequest(Guid deviceId);
    void HandleMultiViewRequest(Guid deviceId, bool registered);
    void HandleCommand(Guid deviceId, string command, string targetId, IReadOnlyDictionary<string, string> payload);
    void HandlePreviewRequest(Guid deviceId);
    void HandleStatusQuery(Guid deviceId);
    void HandleWatchKeyRequest(Guid deviceId);
    void DeviceDisconnected(Guid deviceId);
    bool TryRestoreOnReconnect(Guid deviceId);
    void DeviceRemoved(Guid deviceId);
}

/// <summary>
/// Properties named with Seconds are doubles, while counts such as ClockSampleWindow,
/// ReadyResendCount, NudgesBeforeEscalating and MissedHeartbeatsBeforeLost are ints.
/// </summary>
public interface ICompanionSettings
{
    bool AllowUnencryptedCompanions { get; }
    double HeartbeatSeconds { get; }
    double LostFloorSeconds { get; }
    double LostMinSeconds { get; }
    bool FrameSilenceEnabled { get; }
    double FrameSilenceGaps { get; }
    double KeyChallengeSeconds { get; }
    double AudioReceiptSeconds { get; }
    double StallThresholdSeconds { get; }
    double StallGraceSeconds { get; }
    double StallRetrySeconds { get; }
    double VideoListenerRetryMaxSeconds { get; }
    double MaxFrameDelaySeconds { get; }
    double LateFramesWaitSeconds { get; }
    double LateFramesRecoverySeconds { get; }
    bool ClockSyncEnabled { get; }
    double ClockPingIntervalSeconds { get; }
    int ClockSampleWindow { get; }
    int ClockBestSampleCount { get; }
    double ClockPingTimeoutSeconds { get; }
    double PrompterUpdateSeconds { get; }
    double ProgramPreviewSeconds { get; }
    double ProgramPreviewMaxFps { get; }
    int ProgramPreviewMaxHeight { get; }
    double ProgramPreviewJitterTolerance { get; }
    double MasterModePreviewRefreshSeconds { get; }
    double MasterModeStateSeconds { get; }
    bool HoldDownloadsWhileRecording { get; }
    double BlockSeconds { get; }
    double CloseDelaySeconds { get; }
    double ReadyResendSeconds { get; }
    int ReadyResendCount { get; }
    double WatchdogTickSeconds { get; }
    int NudgesBeforeEscalating { get; }
    double DirectorStateSeconds { get; }
    int MissedHeartbeatsBeforeLost { get; }
    double ControlRetryAddressInUseStepSeconds { get; }
    double ControlRetryAddressInUseMaxSeconds { get; }
    double ControlRetryStepSeconds { get; }
    int ControlRetryMaxAttempts { get; }
    double TlsHandshakeTimeoutSeconds { get; }
    double MasterModeFirstSendSeconds { get; }
}

public interface ICompanionVideoDecoder
{
    /// <summary>
    /// Parameter sets arrive through their own call, apart from the access units passed to Decode.
    /// </summary>
    void ParameterSetsChanged(CompanionVideoParameterSets sets);
    void Decode(CompanionVideoAccessUnit unit);
    void DeviceStopped(Guid deviceId);
}

public interface IProgramPreviewSource
{
    bool IsLive { get; }
    /// <summary>
    /// Takes a collection of maximum heights and returns a dictionary keyed by int, so one call can
    /// ask for several preview sizes; ProgramPreviewMaxHeight is also an int.
    /// </summary>
    Task<IReadOnlyDictionary<int, EncodedPreview>> EncodeAsync(IReadOnlyCollection<int> maxHeights);
}

public interface IWalkieAudio
{
    /// <summary>
    /// Samples arrive as one float array with a uint sample rate, tagged by the sending device so
    /// StopPlaying can target that device.
    /// </summary>
    void Play(Guid fromDevice, uint sampleRate, float[] samples);
    void StopPlaying(Guid fromDevice);
}
