/*
 * Appends one SettingKey per tunable timing, count, speed, rate or size of AppSettings to a list
 * the caller owns, in the order the calls appear. Each entry comes from Key.Of<T> and pairs a
 * camelCase string name with a getter and a setter on an AppSettings instance, WriteMode.Always,
 * and a lambda that raises any value below a fixed floor to that floor. The one boolean entry
 * passes null in place of that lambda. No lambda here caps a value from above, and none compares
 * one setting with another. The method only calls Add on the list, so it reads no settings and
 * leaves the list's existing items alone.
 */
using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Settings;

public sealed partial class AppSettings
{
    /// <summary>
    /// Being private static, it is reachable only from inside AppSettings and needs no instance,
    /// because every getter and setter takes the instance as its parameter s. The list must be
    /// non-null, or the first Add throws a NullReferenceException. List.Add does not check for
    /// duplicates, so a second call on the same list adds a second copy of every key. The name
    /// strings are passed exactly as written, so renaming one changes only what this code hands to
    /// Key.Of, not the C# property it reads and writes.
    /// </summary>
    private static void RegisterTimings(List<SettingKey> keys)
    {
        // A floor of 0 only rules out negative seconds: -2.5 gives Math.Max(0, -2.5) = 0, and 3.0
        // is returned unchanged. Zero itself survives, unlike the 0.1 floor on the interval keys
        // further down. Math.Max returns NaN when either argument is NaN, so a NaN input comes
        // back as NaN from this lambda and from every other double or float lambda in the method.
        keys.Add(Key.Of<double>("ndiFrozenAfterSeconds",
                s => s.NdiFrozenAfterSeconds,
                (s, v) => s.NdiFrozenAfterSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ndiDisconnectedAfterSeconds",
                s => s.NdiDisconnectedAfterSeconds,
                (s, v) => s.NdiDisconnectedAfterSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Same floor of 0 as the two keys above, so a grace period of exactly zero is kept as zero
        // rather than raised.
        keys.Add(Key.Of<double>("ndiInitialConnectionGraceSeconds",
                s => s.NdiInitialConnectionGraceSeconds,
                (s, v) => s.NdiInitialConnectionGraceSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // The floor of 0.1 makes the lambda's result strictly positive for any non-NaN input: 0
        // becomes 0.1, 0.05 becomes 0.1, and 2 stays 2.
        keys.Add(Key.Of<double>("ndiReconnectIntervalSeconds",
                s => s.NdiReconnectIntervalSeconds,
                (s, v) => s.NdiReconnectIntervalSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Has the same 0.1 floor as the fast interval above, but neither lambda looks at the
        // other, so a slow interval shorter than the fast one is passed through unchanged.
        keys.Add(Key.Of<double>("ndiSlowReconnectIntervalSeconds",
                s => s.NdiSlowReconnectIntervalSeconds,
                (s, v) => s.NdiSlowReconnectIntervalSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // For int keys Math.Max resolves to the int overload, so -1 gives 0 and int.MinValue also
        // gives 0. Comparing the values cannot overflow.
        keys.Add(Key.Of<int>("ndiMaxFastReconnectAttempts",
                s => s.NdiMaxFastReconnectAttempts,
                (s, v) => s.NdiMaxFastReconnectAttempts = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // An attempt count of 0 is kept as 0. Only negative counts are raised.
        keys.Add(Key.Of<int>("ndiUrlFallbackAfterAttempts",
                s => s.NdiUrlFallbackAfterAttempts,
                (s, v) => s.NdiUrlFallbackAfterAttempts = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ndiRecentFrameSeconds",
                s => s.NdiRecentFrameSeconds,
                (s, v) => s.NdiRecentFrameSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ndiSourceRemovalGraceSeconds",
                s => s.NdiSourceRemovalGraceSeconds,
                (s, v) => s.NdiSourceRemovalGraceSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Floor of 0.1 seconds, so a sweep period of 0 becomes 0.1 and can never come out of the
        // lambda as zero or negative.
        keys.Add(Key.Of<double>("ndiHealthSweepSeconds",
                s => s.NdiHealthSweepSeconds,
                (s, v) => s.NdiHealthSweepSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        keys.Add(Key.Of<double>("ndiFinderPollSeconds",
                s => s.NdiFinderPollSeconds,
                (s, v) => s.NdiFinderPollSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // The unit is milliseconds rather than seconds, so the floor of 1 means one millisecond:
        // 0.5 becomes 1, and 0 becomes 1.
        keys.Add(Key.Of<double>("ndiCaptureTimeoutMilliseconds",
                s => s.NdiCaptureTimeoutMilliseconds,
                (s, v) => s.NdiCaptureTimeoutMilliseconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("ndiJitterTargetDelaySeconds",
                s => s.NdiJitterTargetDelaySeconds,
                (s, v) => s.NdiJitterTargetDelaySeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // An int with a floor of 1, so a queue limit of 0 or less becomes 1 and at least one frame
        // is always allowed by the lambda's result.
        keys.Add(Key.Of<int>("ndiJitterMaxQueuedFrames",
                s => s.NdiJitterMaxQueuedFrames,
                (s, v) => s.NdiJitterMaxQueuedFrames = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("ndiReceiverRestartThrottleSeconds",
                s => s.NdiReceiverRestartThrottleSeconds,
                (s, v) => s.NdiReceiverRestartThrottleSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ndiNewSourceDetectionDelaySeconds",
                s => s.NdiNewSourceDetectionDelaySeconds,
                (s, v) => s.NdiNewSourceDetectionDelaySeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // The floor is 1, not 0, so a count of 0 is raised to 1. The neighbouring
        // ndiMaxBackoffDoublings keeps 0.
        keys.Add(Key.Of<int>("ndiHealsBeforeBackoff",
                s => s.NdiHealsBeforeBackoff,
                (s, v) => s.NdiHealsBeforeBackoff = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // Floor of 0, so 0 doublings passes through, while any negative count becomes 0.
        keys.Add(Key.Of<int>("ndiMaxBackoffDoublings",
                s => s.NdiMaxBackoffDoublings,
                (s, v) => s.NdiMaxBackoffDoublings = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ndiFpsTickSeconds",
                s => s.NdiFpsTickSeconds,
                (s, v) => s.NdiFpsTickSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // The clock keys from here to compositorMinPoolSize use floors of 0.1 or 1 instead of 0,
        // so a tolerance of 0 becomes 0.1.
        keys.Add(Key.Of<double>("clockJitterTolerance",
                s => s.ClockJitterTolerance,
                (s, v) => s.ClockJitterTolerance = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Values are counted in intervals, with a floor of 1: 0.4 becomes 1 and 2.5 is kept,
        // because the type is double and fractions are allowed.
        keys.Add(Key.Of<double>("clockStallSnapIntervals",
                s => s.ClockStallSnapIntervals,
                (s, v) => s.ClockStallSnapIntervals = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("clockWatchdogIntervals",
                s => s.ClockWatchdogIntervals,
                (s, v) => s.ClockWatchdogIntervals = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // A fraction with a floor of 0.05 and no ceiling, so 0.01 becomes 0.05 while 1.5 passes
        // through unchanged.
        keys.Add(Key.Of<double>("clockSecondPassBudgetFraction",
                s => s.ClockSecondPassBudgetFraction,
                (s, v) => s.ClockSecondPassBudgetFraction = v,
                WriteMode.Always, v => Math.Max(0.05, v)));
        // Int floor of 1 for the minimum pool size. The maximum below has its own floor and is not
        // compared with this one.
        keys.Add(Key.Of<int>("compositorMinPoolSize",
                s => s.CompositorMinPoolSize,
                (s, v) => s.CompositorMinPoolSize = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // The floor is 2 rather than 1, so a maximum of 1 becomes 2. Because neither pool lambda
        // reads the other setting, a minimum of 5 with a maximum of 3 both come out unchanged.
        keys.Add(Key.Of<int>("compositorMaxPoolSize",
                s => s.CompositorMaxPoolSize,
                (s, v) => s.CompositorMaxPoolSize = v,
                WriteMode.Always, v => Math.Max(2, v)));
        // Blur radii use a floor of 0, so a radius of exactly zero is kept, and so is any positive
        // radius, however large.
        keys.Add(Key.Of<double>("letterboxBlurRadius",
                s => s.LetterboxBlurRadius,
                (s, v) => s.LetterboxBlurRadius = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("privacyBlurRadius",
                s => s.PrivacyBlurRadius,
                (s, v) => s.PrivacyBlurRadius = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("greenScreenBackgroundBlurRadius",
                s => s.GreenScreenBackgroundBlurRadius,
                (s, v) => s.GreenScreenBackgroundBlurRadius = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // An int divisor-style factor with a floor of 1, so 0 and negative values become 1 and the
        // result is never zero.
        keys.Add(Key.Of<int>("compositorBlurDownscale",
                s => s.CompositorBlurDownscale,
                (s, v) => s.CompositorBlurDownscale = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // A rate rather than a duration, with a floor of 0.1, so 0 frames per second becomes 0.1.
        keys.Add(Key.Of<double>("ptzPreviewFrameRate",
                s => s.PtzPreviewFrameRate,
                (s, v) => s.PtzPreviewFrameRate = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // A floor of 1 for a divisor, so values between 0 and 1 are raised as well: 0.5 becomes 1
        // and 0 becomes 1.
        keys.Add(Key.Of<double>("ptzHeartbeatDivisor",
                s => s.PtzHeartbeatDivisor,
                (s, v) => s.PtzHeartbeatDivisor = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // A floor of 0.01 seconds, the smallest slice this lambda returns. 0.001 becomes 0.01.
        keys.Add(Key.Of<double>("ptzMovementCancelSliceSeconds",
                s => s.PtzMovementCancelSliceSeconds,
                (s, v) => s.PtzMovementCancelSliceSeconds = v,
                WriteMode.Always, v => Math.Max(0.01, v)));
        // Floor of 0 here, so a reprobe interval of 0 is kept as 0 rather than raised.
        keys.Add(Key.Of<double>("ptzCapabilityReprobeSeconds",
                s => s.PtzCapabilityReprobeSeconds,
                (s, v) => s.PtzCapabilityReprobeSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Int floor of 1, so a poll limit of 0 becomes 1.
        keys.Add(Key.Of<int>("ptzZoomUnansweredPollLimit",
                s => s.PtzZoomUnansweredPollLimit,
                (s, v) => s.PtzZoomUnansweredPollLimit = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // For float keys, the literal 0 converts to float and Math.Max(float, float) is chosen, so
        // the lambda returns a float that matches the setter without a cast. -0.3f becomes 0f, and
        // there is no upper limit on the speed.
        keys.Add(Key.Of<float>("ptzMovementPrepRecallSpeed",
                s => s.PtzMovementPrepRecallSpeed,
                (s, v) => s.PtzMovementPrepRecallSpeed = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<float>("ptzSlowZoomSpeed",
                s => s.PtzSlowZoomSpeed,
                (s, v) => s.PtzSlowZoomSpeed = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<float>("ptzSlowPanTiltSpeed",
                s => s.PtzSlowPanTiltSpeed,
                (s, v) => s.PtzSlowPanTiltSpeed = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // The three API move durations have different floors: 0.1 for the maximum, 1 for the slow
        // maximum and 0.05 for the default. None of them is compared with another, so a default
        // larger than the maximum is left as it is.
        keys.Add(Key.Of<double>("ptzApiMoveMaxSeconds",
                s => s.PtzApiMoveMaxSeconds,
                (s, v) => s.PtzApiMoveMaxSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // The floor of 1 second is higher than the 0.1 floor on ptzApiMoveMaxSeconds above, so 0.5
        // becomes 1 here but would be kept there.
        keys.Add(Key.Of<double>("ptzApiSlowMoveMaxSeconds",
                s => s.PtzApiSlowMoveMaxSeconds,
                (s, v) => s.PtzApiSlowMoveMaxSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // Floor of 0.05: 0 becomes 0.05 and 0.2 is kept.
        keys.Add(Key.Of<double>("ptzApiMoveDefaultSeconds",
                s => s.PtzApiMoveDefaultSeconds,
                (s, v) => s.PtzApiMoveDefaultSeconds = v,
                WriteMode.Always, v => Math.Max(0.05, v)));
        keys.Add(Key.Of<double>("ptzProbeResponseGapSeconds",
                s => s.PtzProbeResponseGapSeconds,
                (s, v) => s.PtzProbeResponseGapSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // A sample count with an int floor of 1, so 0 samples becomes 1.
        keys.Add(Key.Of<int>("ptzProbeResponseSamples",
                s => s.PtzProbeResponseSamples,
                (s, v) => s.PtzProbeResponseSamples = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // The probe settle, travel, easing, return and noise durations from here to
        // ptzProbeNoiseGapSeconds all use a floor of 0, so zero-length waits are kept.
        keys.Add(Key.Of<double>("ptzProbeScratchSettleSeconds",
                s => s.PtzProbeScratchSettleSeconds,
                (s, v) => s.PtzProbeScratchSettleSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ptzProbeStopSettleSeconds",
                s => s.PtzProbeStopSettleSeconds,
                (s, v) => s.PtzProbeStopSettleSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ptzProbeStepTravelSeconds",
                s => s.PtzProbeStepTravelSeconds,
                (s, v) => s.PtzProbeStepTravelSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ptzProbeEasingShortSeconds",
                s => s.PtzProbeEasingShortSeconds,
                (s, v) => s.PtzProbeEasingShortSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ptzProbeEasingLongSeconds",
                s => s.PtzProbeEasingLongSeconds,
                (s, v) => s.PtzProbeEasingLongSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ptzProbePresetReturnMoveSeconds",
                s => s.PtzProbePresetReturnMoveSeconds,
                (s, v) => s.PtzProbePresetReturnMoveSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ptzProbePresetReturnPauseSeconds",
                s => s.PtzProbePresetReturnPauseSeconds,
                (s, v) => s.PtzProbePresetReturnPauseSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ptzProbeNoiseSpeedSeconds",
                s => s.PtzProbeNoiseSpeedSeconds,
                (s, v) => s.PtzProbeNoiseSpeedSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("ptzProbeNoiseGapSeconds",
                s => s.PtzProbeNoiseGapSeconds,
                (s, v) => s.PtzProbeNoiseGapSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Float speed with a floor of 0, resolved through the float overload as with the earlier
        // PTZ speeds.
        keys.Add(Key.Of<float>("ptzProbeReturnRecallSpeed",
                s => s.PtzProbeReturnRecallSpeed,
                (s, v) => s.PtzProbeReturnRecallSpeed = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<float>("ptzProbeScratchReturnSpeed",
                s => s.PtzProbeScratchReturnSpeed,
                (s, v) => s.PtzProbeScratchReturnSpeed = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // An int with a floor of 0, so a negative preset number such as -1 becomes 0, while 0 and
        // any positive number are returned unchanged.
        keys.Add(Key.Of<int>("ptzProbeScratchPreset",
                s => s.PtzProbeScratchPreset,
                (s, v) => s.PtzProbeScratchPreset = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Floor of 0, so an allowance of 0 is kept.
        keys.Add(Key.Of<double>("ptzProbeDeadlineMoveAllowanceSeconds",
                s => s.PtzProbeDeadlineMoveAllowanceSeconds,
                (s, v) => s.PtzProbeDeadlineMoveAllowanceSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // A floor of 0.001, so 0 becomes 0.001 and the starting value coming out of the lambda is
        // always positive for a non-NaN input.
        keys.Add(Key.Of<double>("ptzProbeStallSpeedStart",
                s => s.PtzProbeStallSpeedStart,
                (s, v) => s.PtzProbeStallSpeedStart = v,
                WriteMode.Always, v => Math.Max(0.001, v)));
        // The step has the same 0.001 floor as the start above, so a step of 0 or below becomes
        // 0.001.
        keys.Add(Key.Of<double>("ptzProbeStallSpeedStep",
                s => s.PtzProbeStallSpeedStep,
                (s, v) => s.PtzProbeStallSpeedStep = v,
                WriteMode.Always, v => Math.Max(0.001, v)));
        // The ceiling has a floor of 0.01 but is not compared with the start or the step, so a
        // start of 0.5 with a ceiling of 0.02 both pass through unchanged.
        keys.Add(Key.Of<double>("ptzProbeStallSpeedCeiling",
                s => s.PtzProbeStallSpeedCeiling,
                (s, v) => s.PtzProbeStallSpeedCeiling = v,
                WriteMode.Always, v => Math.Max(0.01, v)));
        // Same 0.1 floor as clockJitterTolerance, applied separately to this key.
        keys.Add(Key.Of<double>("companionProgramPreviewJitterTolerance",
                s => s.CompanionProgramPreviewJitterTolerance,
                (s, v) => s.CompanionProgramPreviewJitterTolerance = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        keys.Add(Key.Of<double>("companionMasterModeStateSeconds",
                s => s.CompanionMasterModeStateSeconds,
                (s, v) => s.CompanionMasterModeStateSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Block and close delays keep 0, unlike the state and resend periods around them, which
        // have a floor of 0.1.
        keys.Add(Key.Of<double>("companionBlockSeconds",
                s => s.CompanionBlockSeconds,
                (s, v) => s.CompanionBlockSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("companionCloseDelaySeconds",
                s => s.CompanionCloseDelaySeconds,
                (s, v) => s.CompanionCloseDelaySeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("companionReadyResendSeconds",
                s => s.CompanionReadyResendSeconds,
                (s, v) => s.CompanionReadyResendSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // The resend count keeps 0, while companionNudgesBeforeEscalating below raises 0 to 1.
        keys.Add(Key.Of<int>("companionReadyResendCount",
                s => s.CompanionReadyResendCount,
                (s, v) => s.CompanionReadyResendCount = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("companionWatchdogTickSeconds",
                s => s.CompanionWatchdogTickSeconds,
                (s, v) => s.CompanionWatchdogTickSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        keys.Add(Key.Of<int>("companionNudgesBeforeEscalating",
                s => s.CompanionNudgesBeforeEscalating,
                (s, v) => s.CompanionNudgesBeforeEscalating = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("companionDirectorStateSeconds",
                s => s.CompanionDirectorStateSeconds,
                (s, v) => s.CompanionDirectorStateSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Int floor of 1, so a missed-heartbeat limit of 0 becomes 1.
        keys.Add(Key.Of<int>("companionMissedHeartbeatsBeforeLost",
                s => s.CompanionMissedHeartbeatsBeforeLost,
                (s, v) => s.CompanionMissedHeartbeatsBeforeLost = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // The step and the maximum in this retry pair both have a floor of 0.1 and are not
        // compared, so a step of 5 with a maximum of 1 is returned as is.
        keys.Add(Key.Of<double>("companionControlRetryAddressInUseStepSeconds",
                s => s.CompanionControlRetryAddressInUseStepSeconds,
                (s, v) => s.CompanionControlRetryAddressInUseStepSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        keys.Add(Key.Of<double>("companionControlRetryAddressInUseMaxSeconds",
                s => s.CompanionControlRetryAddressInUseMaxSeconds,
                (s, v) => s.CompanionControlRetryAddressInUseMaxSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        keys.Add(Key.Of<double>("companionControlRetryStepSeconds",
                s => s.CompanionControlRetryStepSeconds,
                (s, v) => s.CompanionControlRetryStepSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Int floor of 1, so an attempt limit of 0 or less becomes 1.
        keys.Add(Key.Of<int>("companionControlRetryMaxAttempts",
                s => s.CompanionControlRetryMaxAttempts,
                (s, v) => s.CompanionControlRetryMaxAttempts = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // A floor of 1 second, so a handshake timeout of 0.2 becomes 1.
        keys.Add(Key.Of<double>("companionTlsHandshakeTimeoutSeconds",
                s => s.CompanionTlsHandshakeTimeoutSeconds,
                (s, v) => s.CompanionTlsHandshakeTimeoutSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // Floor of 0, so a first-send delay of 0 is kept.
        keys.Add(Key.Of<double>("companionMasterModeFirstSendSeconds",
                s => s.CompanionMasterModeFirstSendSeconds,
                (s, v) => s.CompanionMasterModeFirstSendSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // The suite keys use floors of 1 or 0.1: a heartbeat of 0.5 becomes 1, and a status period
        // of 0.05 becomes 0.1.
        keys.Add(Key.Of<double>("suiteHeartbeatSeconds",
                s => s.SuiteHeartbeatSeconds,
                (s, v) => s.SuiteHeartbeatSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("suiteStatusSeconds",
                s => s.SuiteStatusSeconds,
                (s, v) => s.SuiteStatusSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Int floor of 1, so an attempt limit of 0 becomes 1.
        keys.Add(Key.Of<int>("suiteMaxReconnectAttempts",
                s => s.SuiteMaxReconnectAttempts,
                (s, v) => s.SuiteMaxReconnectAttempts = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("suiteMeshRestartSeconds",
                s => s.SuiteMeshRestartSeconds,
                (s, v) => s.SuiteMeshRestartSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Floor of 1 second, so a lifetime of 0.3 becomes 1.
        keys.Add(Key.Of<double>("suiteChallengeLifetimeSeconds",
                s => s.SuiteChallengeLifetimeSeconds,
                (s, v) => s.SuiteChallengeLifetimeSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("suitePushedAssemblyTimeoutSeconds",
                s => s.SuitePushedAssemblyTimeoutSeconds,
                (s, v) => s.SuitePushedAssemblyTimeoutSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // Floor of 1 second: 0 becomes 1.
        keys.Add(Key.Of<double>("snapPresenterStudioStateSeconds",
                s => s.SnapPresenterStudioStateSeconds,
                (s, v) => s.SnapPresenterStudioStateSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // Int floor of 1, so a streak threshold of 0 becomes 1.
        keys.Add(Key.Of<int>("autoSwitcherLowFpsStreakThreshold",
                s => s.AutoSwitcherLowFpsStreakThreshold,
                (s, v) => s.AutoSwitcherLowFpsStreakThreshold = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("autoSwitcherLowFpsStreakBumpSeconds",
                s => s.AutoSwitcherLowFpsStreakBumpSeconds,
                (s, v) => s.AutoSwitcherLowFpsStreakBumpSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Unlike the other seconds keys, this one is typed int, so it holds whole seconds only.
        // The int overload of Math.Max raises negatives to 0.
        keys.Add(Key.Of<int>("autoSwitcherPrePositionLeadSeconds",
                s => s.AutoSwitcherPrePositionLeadSeconds,
                (s, v) => s.AutoSwitcherPrePositionLeadSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("autoSwitcherZoneRecentlyOccupiedSeconds",
                s => s.AutoSwitcherZoneRecentlyOccupiedSeconds,
                (s, v) => s.AutoSwitcherZoneRecentlyOccupiedSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("autoSwitcherDecisionReasonRecencySeconds",
                s => s.AutoSwitcherDecisionReasonRecencySeconds,
                (s, v) => s.AutoSwitcherDecisionReasonRecencySeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("autoSwitcherPanePollSeconds",
                s => s.AutoSwitcherPanePollSeconds,
                (s, v) => s.AutoSwitcherPanePollSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Floor of 1 second for retention, so 0.5 becomes 1.
        keys.Add(Key.Of<double>("autoSwitcherZoneSampleRetentionSeconds",
                s => s.AutoSwitcherZoneSampleRetentionSeconds,
                (s, v) => s.AutoSwitcherZoneSampleRetentionSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // Floor of 0.05: 0.01 becomes 0.05, and 1.0 is kept.
        keys.Add(Key.Of<double>("autoSwitcherLogicalSecondSeconds",
                s => s.AutoSwitcherLogicalSecondSeconds,
                (s, v) => s.AutoSwitcherLogicalSecondSeconds = v,
                WriteMode.Always, v => Math.Max(0.05, v)));
        keys.Add(Key.Of<double>("autoSwitcherTimeToleranceSeconds",
                s => s.AutoSwitcherTimeToleranceSeconds,
                (s, v) => s.AutoSwitcherTimeToleranceSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Both timeouts have a floor of 1 second, so 0 becomes 1.
        keys.Add(Key.Of<double>("aiDirectorRequestTimeoutSeconds",
                s => s.AiDirectorRequestTimeoutSeconds,
                (s, v) => s.AiDirectorRequestTimeoutSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("aiDirectorSceneNameTimeoutSeconds",
                s => s.AiDirectorSceneNameTimeoutSeconds,
                (s, v) => s.AiDirectorSceneNameTimeoutSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // The AI director counts from here to aiDirectorMaxTranscriptTurns are ints with a floor
        // of 1, so a value of 0 becomes 1 and the lambda never returns zero.
        keys.Add(Key.Of<int>("aiDirectorMaxToolRounds",
                s => s.AiDirectorMaxToolRounds,
                (s, v) => s.AiDirectorMaxToolRounds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<int>("aiDirectorMaxTokens",
                s => s.AiDirectorMaxTokens,
                (s, v) => s.AiDirectorMaxTokens = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<int>("aiDirectorSceneNameMaxTokens",
                s => s.AiDirectorSceneNameMaxTokens,
                (s, v) => s.AiDirectorSceneNameMaxTokens = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<int>("aiDirectorMaxTranscriptTurns",
                s => s.AiDirectorMaxTranscriptTurns,
                (s, v) => s.AiDirectorMaxTranscriptTurns = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // Float floor of 0 with no ceiling, so -0.2f becomes 0f and 1.7f passes through unchanged.
        keys.Add(Key.Of<float>("aiDirectorLocalParseMinimumConfidence",
                s => s.AiDirectorLocalParseMinimumConfidence,
                (s, v) => s.AiDirectorLocalParseMinimumConfidence = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // The history and minimum-history lengths both have a floor of 0.01 but are not compared,
        // so a minimum longer than the history is kept.
        keys.Add(Key.Of<double>("concertEnergyHistorySeconds",
                s => s.ConcertEnergyHistorySeconds,
                (s, v) => s.ConcertEnergyHistorySeconds = v,
                WriteMode.Always, v => Math.Max(0.01, v)));
        keys.Add(Key.Of<double>("concertMinimumHistorySeconds",
                s => s.ConcertMinimumHistorySeconds,
                (s, v) => s.ConcertMinimumHistorySeconds = v,
                WriteMode.Always, v => Math.Max(0.01, v)));
        keys.Add(Key.Of<double>("concertVocalQuietSeconds",
                s => s.ConcertVocalQuietSeconds,
                (s, v) => s.ConcertVocalQuietSeconds = v,
                WriteMode.Always, v => Math.Max(0.01, v)));
        keys.Add(Key.Of<double>("concertSilenceResetSeconds",
                s => s.ConcertSilenceResetSeconds,
                (s, v) => s.ConcertSilenceResetSeconds = v,
                WriteMode.Always, v => Math.Max(0.01, v)));
        // Floor of 0.01, so a refractory period of 0 becomes 0.01.
        keys.Add(Key.Of<double>("concertBeatRefractorySeconds",
                s => s.ConcertBeatRefractorySeconds,
                (s, v) => s.ConcertBeatRefractorySeconds = v,
                WriteMode.Always, v => Math.Max(0.01, v)));
        // This key floors at 0, not at the 0.01 of the concert keys above, so a cooldown of
        // exactly 0 is kept.
        keys.Add(Key.Of<double>("concertVocalOnsetCooldownSeconds",
                s => s.ConcertVocalOnsetCooldownSeconds,
                (s, v) => s.ConcertVocalOnsetCooldownSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // The audio debounce, gate, rebuild and restart durations through
        // audioRestartBackoffSeconds use a floor of 0.
        keys.Add(Key.Of<double>("audioDeviceTopologyDebounceSeconds",
                s => s.AudioDeviceTopologyDebounceSeconds,
                (s, v) => s.AudioDeviceTopologyDebounceSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("audioFallbackGateExtraSeconds",
                s => s.AudioFallbackGateExtraSeconds,
                (s, v) => s.AudioFallbackGateExtraSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("audioCoalescedRebuildSeconds",
                s => s.AudioCoalescedRebuildSeconds,
                (s, v) => s.AudioCoalescedRebuildSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("audioRestartDebounceSeconds",
                s => s.AudioRestartDebounceSeconds,
                (s, v) => s.AudioRestartDebounceSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("audioRestartBackoffSeconds",
                s => s.AudioRestartBackoffSeconds,
                (s, v) => s.AudioRestartBackoffSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Int floor of 1: 0 becomes 1.
        keys.Add(Key.Of<int>("audioRestartInstabilityThreshold",
                s => s.AudioRestartInstabilityThreshold,
                (s, v) => s.AudioRestartInstabilityThreshold = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // The watch and dead-chain periods use a floor of 0.1, so 0 becomes 0.1.
        keys.Add(Key.Of<double>("audioHealthWatchSeconds",
                s => s.AudioHealthWatchSeconds,
                (s, v) => s.AudioHealthWatchSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        keys.Add(Key.Of<double>("audioDeadChainSeconds",
                s => s.AudioDeadChainSeconds,
                (s, v) => s.AudioDeadChainSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Both warning delays floor at 0, so 0 is kept.
        keys.Add(Key.Of<double>("audioEngineStoppedWarningSeconds",
                s => s.AudioEngineStoppedWarningSeconds,
                (s, v) => s.AudioEngineStoppedWarningSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("audioRecordingSilenceWarningSeconds",
                s => s.AudioRecordingSilenceWarningSeconds,
                (s, v) => s.AudioRecordingSilenceWarningSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Floor of 0.05, so 0.01 becomes 0.05.
        keys.Add(Key.Of<double>("audioSourceMeterSilenceTimeoutSeconds",
                s => s.AudioSourceMeterSilenceTimeoutSeconds,
                (s, v) => s.AudioSourceMeterSilenceTimeoutSeconds = v,
                WriteMode.Always, v => Math.Max(0.05, v)));
        // Floor of 0.01, so 0 becomes 0.01.
        keys.Add(Key.Of<double>("audioInputActivityStampSeconds",
                s => s.AudioInputActivityStampSeconds,
                (s, v) => s.AudioInputActivityStampSeconds = v,
                WriteMode.Always, v => Math.Max(0.01, v)));
        keys.Add(Key.Of<double>("audioFeedbackHoldSeconds",
                s => s.AudioFeedbackHoldSeconds,
                (s, v) => s.AudioFeedbackHoldSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Int floor of 1, so a window of 0 becomes 1.
        keys.Add(Key.Of<int>("audioFeedbackWindow",
                s => s.AudioFeedbackWindow,
                (s, v) => s.AudioFeedbackWindow = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // The only floor of 64 in the method: 32 becomes 64, and 64 or more is kept.
        keys.Add(Key.Of<int>("audioFeedbackSampleFrames",
                s => s.AudioFeedbackSampleFrames,
                (s, v) => s.AudioFeedbackSampleFrames = v,
                WriteMode.Always, v => Math.Max(64, v)));
        keys.Add(Key.Of<double>("audioNdiLipSyncBaseSeconds",
                s => s.AudioNdiLipSyncBaseSeconds,
                (s, v) => s.AudioNdiLipSyncBaseSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("audioWalkieHoldSeconds",
                s => s.AudioWalkieHoldSeconds,
                (s, v) => s.AudioWalkieHoldSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // The boolean entry passes null in place of a floor lambda, because both bool values are
        // accepted as they are.
        keys.Add(Key.Of<bool>("audioGraceExpires",
                s => s.AudioGraceExpires,
                (s, v) => s.AudioGraceExpires = v,
                WriteMode.Always, null));
        // Float floor of 0 with no ceiling, resolved through the float overload.
        keys.Add(Key.Of<float>("audioPadCueThreshold",
                s => s.AudioPadCueThreshold,
                (s, v) => s.AudioPadCueThreshold = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Every DSP attack, release, lookahead, decay and crossfade time from here to
        // dspDelayCrossfadeSeconds has a floor of 0, so an instant (zero) time is kept.
        keys.Add(Key.Of<double>("dspGateAttackSeconds",
                s => s.DspGateAttackSeconds,
                (s, v) => s.DspGateAttackSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("dspGateReleaseSeconds",
                s => s.DspGateReleaseSeconds,
                (s, v) => s.DspGateReleaseSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("dspCompressorAttackSeconds",
                s => s.DspCompressorAttackSeconds,
                (s, v) => s.DspCompressorAttackSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("dspCompressorReleaseSeconds",
                s => s.DspCompressorReleaseSeconds,
                (s, v) => s.DspCompressorReleaseSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("dspLimiterLookaheadSeconds",
                s => s.DspLimiterLookaheadSeconds,
                (s, v) => s.DspLimiterLookaheadSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("dspLimiterDecaySeconds",
                s => s.DspLimiterDecaySeconds,
                (s, v) => s.DspLimiterDecaySeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("dspDelayCrossfadeSeconds",
                s => s.DspDelayCrossfadeSeconds,
                (s, v) => s.DspDelayCrossfadeSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Floor of 0.05, so a processing interval of 0 becomes 0.05.
        keys.Add(Key.Of<double>("scriptureProcessIntervalSeconds",
                s => s.ScriptureProcessIntervalSeconds,
                (s, v) => s.ScriptureProcessIntervalSeconds = v,
                WriteMode.Always, v => Math.Max(0.05, v)));
        keys.Add(Key.Of<double>("scripturePauseThresholdSeconds",
                s => s.ScripturePauseThresholdSeconds,
                (s, v) => s.ScripturePauseThresholdSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("scriptureOverlayFadeSeconds",
                s => s.ScriptureOverlayFadeSeconds,
                (s, v) => s.ScriptureOverlayFadeSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("scriptureMinimumDwellSeconds",
                s => s.ScriptureMinimumDwellSeconds,
                (s, v) => s.ScriptureMinimumDwellSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // A captions key placed between scripture keys. Its only effect on position is where it
        // lands in the list, and its floor of 0 matches its neighbours.
        keys.Add(Key.Of<double>("captionsRestartThrottleSeconds",
                s => s.CaptionsRestartThrottleSeconds,
                (s, v) => s.CaptionsRestartThrottleSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("scriptureCalloutRankResetSeconds",
                s => s.ScriptureCalloutRankResetSeconds,
                (s, v) => s.ScriptureCalloutRankResetSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("captionsNdiTextClearSeconds",
                s => s.CaptionsNdiTextClearSeconds,
                (s, v) => s.CaptionsNdiTextClearSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("captionsMinimumOnScreenSeconds",
                s => s.CaptionsMinimumOnScreenSeconds,
                (s, v) => s.CaptionsMinimumOnScreenSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Floor of 0, so a warm-up of 0 is kept.
        keys.Add(Key.Of<double>("recordingWarmUpSeconds",
                s => s.RecordingWarmUpSeconds,
                (s, v) => s.RecordingWarmUpSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // The fragment length and finish timeout both have a floor of 1 second, so 0.5 becomes 1.
        keys.Add(Key.Of<double>("recordingFragmentSeconds",
                s => s.RecordingFragmentSeconds,
                (s, v) => s.RecordingFragmentSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("recordingFinishTimeoutSeconds",
                s => s.RecordingFinishTimeoutSeconds,
                (s, v) => s.RecordingFinishTimeoutSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // An int with a floor of 0, so a negative margin becomes 0.
        keys.Add(Key.Of<int>("recordingDiskWarningMarginPoints",
                s => s.RecordingDiskWarningMarginPoints,
                (s, v) => s.RecordingDiskWarningMarginPoints = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Floor of 0.1, so 0 becomes 0.1.
        keys.Add(Key.Of<double>("recordingReadoutSeconds",
                s => s.RecordingReadoutSeconds,
                (s, v) => s.RecordingReadoutSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Int floor of 1, so 0 attempts becomes 1. The retry step below keeps 0.
        keys.Add(Key.Of<int>("broadcastConnectAttempts",
                s => s.BroadcastConnectAttempts,
                (s, v) => s.BroadcastConnectAttempts = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("broadcastConnectRetryStepSeconds",
                s => s.BroadcastConnectRetryStepSeconds,
                (s, v) => s.BroadcastConnectRetryStepSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("broadcastMonitorSeconds",
                s => s.BroadcastMonitorSeconds,
                (s, v) => s.BroadcastMonitorSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        // Int floor of 1 sample, and the bitrate sample period below has a floor of 1 second.
        keys.Add(Key.Of<int>("broadcastCongestionSamples",
                s => s.BroadcastCongestionSamples,
                (s, v) => s.BroadcastCongestionSamples = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("broadcastBitrateSampleSeconds",
                s => s.BroadcastBitrateSampleSeconds,
                (s, v) => s.BroadcastBitrateSampleSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // Floor of 0, so a refresh margin of 0 is kept.
        keys.Add(Key.Of<double>("streamingTokenRefreshMarginSeconds",
                s => s.StreamingTokenRefreshMarginSeconds,
                (s, v) => s.StreamingTokenRefreshMarginSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Attempts floor at 1 and the poll period floors at 0.1, so a 0 count becomes 1 and a 0
        // period becomes 0.1.
        keys.Add(Key.Of<int>("streamingGoLivePollAttempts",
                s => s.StreamingGoLivePollAttempts,
                (s, v) => s.StreamingGoLivePollAttempts = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("streamingGoLivePollSeconds",
                s => s.StreamingGoLivePollSeconds,
                (s, v) => s.StreamingGoLivePollSeconds = v,
                WriteMode.Always, v => Math.Max(0.1, v)));
        keys.Add(Key.Of<double>("streamingYouTubeStartOffsetSeconds",
                s => s.StreamingYouTubeStartOffsetSeconds,
                (s, v) => s.StreamingYouTubeStartOffsetSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Same pattern as the go-live poll: an attempt count with a floor of 1 and, below it, a
        // retry step with a floor of 0.
        keys.Add(Key.Of<int>("streamingThumbnailAttempts",
                s => s.StreamingThumbnailAttempts,
                (s, v) => s.StreamingThumbnailAttempts = v,
                WriteMode.Always, v => Math.Max(1, v)));
        keys.Add(Key.Of<double>("streamingThumbnailRetryStepSeconds",
                s => s.StreamingThumbnailRetryStepSeconds,
                (s, v) => s.StreamingThumbnailRetryStepSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Throttle and bind-wait durations floor at 0, so 0 is kept.
        keys.Add(Key.Of<double>("streamingProbeThrottleSeconds",
                s => s.StreamingProbeThrottleSeconds,
                (s, v) => s.StreamingProbeThrottleSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("streamingLoopbackBindWaitSeconds",
                s => s.StreamingLoopbackBindWaitSeconds,
                (s, v) => s.StreamingLoopbackBindWaitSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Floor of 1 second, so 0.5 becomes 1.
        keys.Add(Key.Of<double>("streamingSpeedTestTimeoutSeconds",
                s => s.StreamingSpeedTestTimeoutSeconds,
                (s, v) => s.StreamingSpeedTestTimeoutSeconds = v,
                WriteMode.Always, v => Math.Max(1, v)));
        // The fade and hold durations floor at 0.
        keys.Add(Key.Of<double>("overlayCreditsFadeSeconds",
                s => s.OverlayCreditsFadeSeconds,
                (s, v) => s.OverlayCreditsFadeSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        keys.Add(Key.Of<double>("overlayAutoDisplayHoldSeconds",
                s => s.OverlayAutoDisplayHoldSeconds,
                (s, v) => s.OverlayAutoDisplayHoldSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // Floor of 0.05, so 0 becomes 0.05.
        keys.Add(Key.Of<double>("overlayClockCoarseStepSeconds",
                s => s.OverlayClockCoarseStepSeconds,
                (s, v) => s.OverlayClockCoarseStepSeconds = v,
                WriteMode.Always, v => Math.Max(0.05, v)));
        // A floor of 0.25 on a density, so 0.1 becomes 0.25, and 2.0 is kept.
        keys.Add(Key.Of<double>("overlayTextureDensity",
                s => s.OverlayTextureDensity,
                (s, v) => s.OverlayTextureDensity = v,
                WriteMode.Always, v => Math.Max(0.25, v)));
        // Floor of 0, so a lead of 0 is kept.
        keys.Add(Key.Of<double>("overlayVideoAudioLeadSeconds",
                s => s.OverlayVideoAudioLeadSeconds,
                (s, v) => s.OverlayVideoAudioLeadSeconds = v,
                WriteMode.Always, v => Math.Max(0, v)));
        // The smallest floor in the method, 0.001. 0 becomes 0.001, so the lambda's result is
        // positive for any non-NaN input.
        keys.Add(Key.Of<double>("overlayWindowCaptureMinIntervalSeconds",
                s => s.OverlayWindowCaptureMinIntervalSeconds,
                (s, v) => s.OverlayWindowCaptureMinIntervalSeconds = v,
                WriteMode.Always, v => Math.Max(0.001, v)));
    }
}
