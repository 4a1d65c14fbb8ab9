/*
 * Builds a BroadcastConfig from saved AppSettings by copying the stream and adaptive-bitrate
 * settings, clamping the frame backlog limit through FrameBacklog.Clamp, and taking the timings
 * with only the ingest-verify and reconnect-window seconds replaced.
 */
using PelvaLia.Core.Settings;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Maps persisted <see cref="AppSettings"/> onto the runtime <see cref="BroadcastConfig"/>.
/// </summary>
public static class BroadcastConfigFactory
{
    /// <summary>
    /// A null timings falls back to a default BroadcastTimings, and the with expression builds a
    /// copy, so the caller's instance keeps its own two second values.
    /// </summary>
    public static BroadcastConfig From(AppSettings s, BroadcastTimings? timings = null) => new()
    {
        Size = s.StreamSize,
        Fps = s.StreamFrameRate.Fps(),
        AudioQuality = s.StreamAudioQuality,
        Adaptive = s.StreamAdaptiveBitrateEnabled,
        FloorFraction = s.StreamBitrateFloorFraction,
        ClimbFraction = s.StreamBitrateClimbFraction,
        RecoveryReports = s.StreamBitrateRecoveryReports,
        FrameBacklogLimit = FrameBacklog.Clamp(s.BroadcastFrameBacklogLimit),
        Timings = (timings ?? new BroadcastTimings()) with
        {
            IngestVerifySeconds = s.IngestVerifySeconds,
            ReconnectWindowSeconds = s.StreamReconnectWindowSeconds,
        },
    };
}
