/*
 * Holds the tunable timings, speeds and limits for camera movement as one immutable record whose
 * defaults make a bare instance usable. Most values are plain seconds, and three computed
 * properties give the command gap, safety stop and a derived heartbeat as TimeSpan values.
 */
using System;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// As a sealed record with init-only properties, changed copies come from with-expressions, and two
/// instances are equal when every value matches; nothing here validates or clamps the values.
/// </summary>
public sealed record PtzTimingSettings
{
    public double CommandGapSeconds { get; init; } = 0.05;
    public double SafetyStopSeconds { get; init; } = 0.35;
    public double ArrowNudgeSeconds { get; init; } = 0.30;
    public double UnmeasuredCommandRate { get; init; } = 5;
    public double MotionCheckSeconds { get; init; } = 0.20;
    public double CalibrationSlowTestSeconds { get; init; } = 4;
    public double InquiryReplySeconds { get; init; } = 1;
    public double CameraRequestTimeoutSeconds { get; init; } = 5;
    public double CameraStatusRefreshSeconds { get; init; } = 2;
    public double MovementPresetSettleSeconds { get; init; } = 2.5;
    public double SlowMoveSeconds { get; init; } = 8;
    public double CuePtzNudgeSeconds { get; init; } = 0.4;
    public double CuePtzSettleSeconds { get; init; } = 1.5;
    public double PreviewFrameRate { get; init; } = 1;
    public double ZoneSettleTranslationThreshold { get; init; } = 2;
    public double ZoneSettleConfirmationSeconds { get; init; } = 0.5;
    public double ZoneSettleTimeoutSeconds { get; init; } = 8;
    public double ZoneSettleSampleIntervalSeconds { get; init; } = 0.15;
    public double HeartbeatDivisor { get; init; } = 3;
    public double MovementCancelSliceSeconds { get; init; } = 0.25;
    public double CapabilityReprobeSeconds { get; init; } = 30;
    public int ZoomUnansweredPollLimit { get; init; } = 3;
    public float MovementPrepRecallSpeed { get; init; } = 0.7f;
    public float SlowZoomSpeed { get; init; } = 0.06f;
    public float SlowPanTiltSpeed { get; init; } = 0.08f;
    public double ApiMoveMaxSeconds { get; init; } = 3.0;
    public double ApiSlowMoveMaxSeconds { get; init; } = 60.0;
    public double ApiMoveDefaultSeconds { get; init; } = 0.4;
    public PtzProbeTimings Probe { get; init; } = new();

    public TimeSpan CommandGap => TimeSpan.FromSeconds(CommandGapSeconds);
    public TimeSpan SafetyStop => TimeSpan.FromSeconds(SafetyStopSeconds);
    /// <summary>
    /// The safety stop is split by the divisor, e.g. 0.35 / 3 ≈ 0.117 seconds with the defaults; a
    /// divisor below 1, including zero, is raised to 1, so the division never uses a divisor under
    /// 1.
    /// </summary>
    public TimeSpan Heartbeat => TimeSpan.FromSeconds(SafetyStopSeconds / Math.Max(1, HeartbeatDivisor));
}
