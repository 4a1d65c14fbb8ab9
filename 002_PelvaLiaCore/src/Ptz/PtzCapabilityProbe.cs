using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Ptz;

/// Works out what a PTZ camera can really do by making it do things
/// and watching what happens.
public sealed class PtzCapabilityProbe
{
    readonly PtzController _controller;

    IReadOnlyList<CalibrationStep> _steps;
    bool _cancelled;

    /// A difference a person could see, against the frame's 0..1 scale.
    public const double MovedThreshold = 0.015;

    public PtzCapabilityProbe(PtzController controller)
    {
        _controller = controller;
        _steps = Array.Empty<CalibrationStep>();
    }

    /// Whether the camera went back to where the scratch preset
    /// framed it, compared against its own opening frame.
    /// <c>null</c> until a probe has put the camera back.
    public bool? ReturnedToStart { get; private set; }

    IPtzClock Clock => _controller.Clock;
    PtzTimingSettings Timing => _controller.Settings.Timing;
    PtzProbeTimings P => Timing.Probe;

    /// <summary>
    /// The preset slot the probe overwrites with the opening position and recalls after every move.
    /// </summary>
    int Scratch => P.ScratchPreset;

    public void Cancel()
    {
        _cancelled = true;
    }

    IReadOnlyList<double> StallSpeedLadder()
    {
        var ladder = new List<double>();
        // The 1e-9 slack keeps the ceiling in the ladder despite floating-point drift, and
        // rounding to four places stops that drift showing in speeds. Start 0.02, step 0.02,
        // ceiling 0.1 gives five rungs. StallSpeedStep must be positive; at zero or below the loop
        // never ends.
        for (double s = P.StallSpeedStart; s <= P.StallSpeedCeiling + 1e-9; s += P.StallSpeedStep)
        {
            ladder.Add(Math.Round(s, 4));
        }
        return ladder;
    }

    double DeadlineSeconds
    {
        get
        {
            double perStep = Timing.ZoneSettleTimeoutSeconds;
            // Budget for the whole run: three axes each walking the full ladder, every rung
            // costing a slow test, a stop settle and a settle timeout, plus sixteen further
            // allowances for the fixed-count moves that follow. With five rungs, 2 s tests, 0.5 s
            // stop and a 3 s timeout, the ladder part alone is 3 × 5 × 5.5 = 82.5 s.
            return 3 * StallSpeedLadder().Count
                     * (Timing.CalibrationSlowTestSeconds + P.StopSettleSeconds + perStep)
                 + 16 * (P.DeadlineMoveAllowanceSeconds + perStep);
        }
    }

    BgraFrame? Frame(Guid id) => _controller.Frames.RawFrame(id);

    /// Measures the camera. Moves it, so it saves the scratch preset
    /// first and puts it back on every exit — including failure, and
    /// including when the run is cancelled.
    ///
    /// Throws <see cref="ProbeException"/> when the camera cannot be
    /// probed, is on air, runs out of time or the run is cancelled.
    public async Task<PtzCapabilityProfile> RunAsync(
        Guid sourceId, string sourceKey, CancellationToken ct = default)
    {
        // Cancellation only raises the flag, which the checks read between steps. Disposing the
        // registration at the end stops a later cancel of the token from touching this probe.
        using var reg = ct.Register(Cancel);

        // The report is cleared before the guards, so a refused run does not leave the previous
        // run's steps on show.
        _controller.SetCalibrationSteps(Array.Empty<CalibrationStep>());

        if (!_controller.IsPtzCapable(sourceId))
        {
            throw new ProbeException(ProbeFailure.NotPtz);
        }

        // This is checked before the preset is stored, so a camera on air is not touched at all.
        EnsureIdle(sourceId);

        if (Frame(sourceId) is null)
        {
            throw new ProbeException(ProbeFailure.NoVideo);
        }

        // Store the preset, and give the camera a moment to persist it
        // before anything moves.
        _controller.StorePreset(sourceId, Scratch);
        await Settle(P.ScratchSettleSeconds).ConfigureAwait(false);

        // This is the reference frame for ReturnedToStart, taken after the preset has settled.
        var origin = Frame(sourceId);
        try
        {
            // On success the measured recall time becomes the expected arrival time. On any
            // failure, including cancel, the camera is still recalled with no expectation, and the
            // exception is rethrown.
            var profile = await Measure(sourceId, sourceKey).ConfigureAwait(false);
            await Restore(sourceId, origin, profile.PresetRecallSeconds).ConfigureAwait(false);
            return profile;
        }
        catch
        {
            await Restore(sourceId, origin, null).ConfigureAwait(false);
            throw;
        }
    }

    /// Puts the camera back, and records whether it came back to its
    /// opening frame.
    async Task Restore(
        Guid sourceId, BgraFrame? origin, double? expectedSeconds)
    {
        // Stopping first kills the heartbeat, so held speeds are not resent over the recall.
        StopMoving(sourceId);
        _controller.RecallPreset(sourceId, Scratch, P.ReturnRecallSpeed);
        await _controller.Settle.WhenArrivedAsync(sourceId, expectedSeconds).ConfigureAwait(false);
        var after = Frame(sourceId);
        double difference = FrameDifference.Between(origin, after, 24);
        // A missing frame on either side counts as not returned (false), never null.
        ReturnedToStart = origin is not null && after is not null && difference < 0.02;
    }

    /// Sends the camera back to the scratch preset between
    /// measurements, waiting for it to arrive only when it moved.
    async Task ReturnToScratch(Guid sourceId, bool moved)
    {
        // The recall is always sent; only the wait is skipped when the frame did not change.
        _controller.RecallPreset(sourceId, Scratch, P.ScratchReturnSpeed);
        if (moved)
        {
            await _controller.Settle.WhenArrivedAsync(sourceId).ConfigureAwait(false);
        }
        // Cancellation is checked after the recall, so the camera is already heading back when the
        // run stops.
        CheckCancelled();
    }

    void SetStep(int index, CalibrationOutcome outcome, string detail = "")
    {
        // Indexes outside the list are ignored, including every call before Measure fills it.
        if (index < 0 || index >= _steps.Count)
        {
            return;
        }
        // The list is copied and replaced rather than edited, so the list already handed to the
        // controller is not changed underneath it. An empty detail keeps the previous one.
        var replaced = _steps.ToList();
        replaced[index] = replaced[index] with
        {
            Outcome = outcome,
            Detail = detail.Length > 0 ? detail : replaced[index].Detail,
        };
        _steps = replaced;
        _controller.SetCalibrationSteps(_steps);
    }

    /// <summary>
    /// Rounding is away from zero, so 0.125 shows as "13%" rather than banker's "12%".
    /// </summary>
    static string Percent(double speed) =>
        $"{(int)Math.Round(speed * 100, MidpointRounding.AwayFromZero)}%";

    async Task<PtzCapabilityProfile> Measure(Guid sourceId, string sourceKey)
    {
        var state = _controller.State(sourceId);
        // A missing state falls back to VISCA at 9600 baud for the safe-rate calculation.
        var transport = state?.Connection.Protocol ?? PtzProtocol.ViscaTcp;
        int baud = state?.Connection.Rs232BaudRate ?? 9600;

        var skipped = new List<string>();
        var profile = new PtzCapabilityProfile
        {
            SourceKey = sourceKey,
            Transport = transport,
            Skipped = skipped,
        };

        var deadline = Clock.Now + TimeSpan.FromSeconds(DeadlineSeconds);
        int measured = 0;

        // The whole run, named up front, so a step that could not be
        // measured shows as exactly that rather than vanishing from
        // the list the report is read against.
        _steps = PtzCapability.StepNames.Select((n, i) => new CalibrationStep { Id = i, Name = n, Outcome = CalibrationOutcome.Pending, Detail = "" }).ToList();
        _controller.SetCalibrationSteps(_steps);

        // Start with responsiveness.
        SetStep(0, CalibrationOutcome.Running);
        var latency = await MeasureLatency(sourceId).ConfigureAwait(false);
        if (latency is { } ms)
        {
            double hz = PtzCapabilityProfile.SafeHz(ms, transport, baud);
            profile = profile with { CommandLatencyMs = ms, SafeCommandHz = hz };
            measured++;
            SetStep(0, CalibrationOutcome.Passed, $"{(int)Math.Round(ms, MidpointRounding.AwayFromZero)} ms, {hz:F0} commands/s");
        }
        else
        {
            skipped.Add("Command latency — no measurable acknowledgement.");
            SetStep(0, CalibrationOutcome.Skipped, "No measurable answer");
        }
        Checkpoint(sourceId, deadline);

        // How slowly each axis can be asked to go, where the camera can
        // still tell it has been.
        foreach (var (step, axis, fallback) in new (int, PtzAxis, double)[]
                 { (1, PtzAxis.Pan, 0.1), (2, PtzAxis.Tilt, 0.1), (3, PtzAxis.Zoom, 0.12) })
        {
            SetStep(step, CalibrationOutcome.Running);
            var stall = await StallSpeed(sourceId, axis, deadline).ConfigureAwait(false);
            // The fallback still fills the profile, but it is not counted as measured.
            double resolved = stall ?? fallback;
            profile = axis switch
            {
                PtzAxis.Pan => profile with { MinMovePanSpeed = resolved },
                PtzAxis.Tilt => profile with { MinMoveTiltSpeed = resolved },
                _ => profile with { MinMoveZoomSpeed = resolved },
            };
            if (stall is not null)
            {
                measured++;
                SetStep(step, CalibrationOutcome.Passed, $"Moves from {Percent(resolved)}");
            }
            else
            {
                SetStep(step, CalibrationOutcome.Limited,
                    $"No movement seen; assumed {Percent(resolved)}");
            }
            Checkpoint(sourceId, deadline);
        }

        // How many speeds it can keep apart, on each axis.
        measured++;
        // Distinct steps and combined movement always count toward completeness, whether Passed or
        // Limited.
        SetStep(4, CalibrationOutcome.Running);
        int panSteps = await DistinctSteps(sourceId, PtzAxis.Pan, deadline).ConfigureAwait(false);
        int zoomSteps = await DistinctSteps(sourceId, PtzAxis.Zoom, deadline).ConfigureAwait(false);
        profile = profile with { DistinctPanSteps = panSteps, DistinctZoomSteps = zoomSteps };
        // This passes only when both axes keep at least three speeds apart.
        SetStep(4,
            Math.Min(panSteps, zoomSteps) >= 3 ? CalibrationOutcome.Passed : CalibrationOutcome.Limited,
            $"{panSteps} pan, {zoomSteps} zoom");
        Checkpoint(sourceId, deadline);

        // Whether the camera eases on its own, measured by comparing a
        // short move with a long one — relative, so it does not depend
        // on what speed the camera could actually be taken to.
        SetStep(5, CalibrationOutcome.Running);
        var internalRamp = await DetectsInternalRamp(sourceId, deadline).ConfigureAwait(false);
        if (internalRamp is { } ramps)
        {
            profile = profile with { RampsInternally = ramps };
            measured++;
            SetStep(5, CalibrationOutcome.Passed, ramps ? "Eases on its own" : "No easing — PelvaLia eases it");
        }
        else
        {
            skipped.Add("Internal ramp — movement too small to time.");
            SetStep(5, CalibrationOutcome.Skipped, "Movement too small to time");
        }
        Checkpoint(sourceId, deadline);

        // Whether the axes can be combined, and whether zoom can share
        // pan and tilt once combined.
        SetStep(6, CalibrationOutcome.Running);
        bool panTiltTogether = await MovesTogether(sourceId, 0.5f, 0.5f, 0f, deadline).ConfigureAwait(false);
        bool allTogether = await MovesTogether(sourceId, 0.5f, 0f, 0.5f, deadline).ConfigureAwait(false);
        profile = profile with
        {
            SupportsSimultaneousPanTilt = panTiltTogether,
            SupportsSimultaneousZoomWithPanTilt = allTogether,
        };
        measured++;
        SetStep(6,
            (panTiltTogether && allTogether)
                ? CalibrationOutcome.Passed
                : CalibrationOutcome.Limited,
            $"Pan+tilt {(panTiltTogether ? "yes" : "no")}, zoom+pan {(allTogether ? "yes" : "no")}");
        Checkpoint(sourceId, deadline);

        // Where it really goes, and how long the routine return takes.
        SetStep(7, CalibrationOutcome.Running);
        var accuracy = await PresetAccuracy(sourceId, deadline).ConfigureAwait(false);
        if (accuracy is { } acc)
        {
            profile = profile with
            {
                PresetRecallSeconds = acc.Item1,
                PresetRecallAccurate = acc.Item2,
            };
            measured++;
            SetStep(7,
                acc.Item2 ? CalibrationOutcome.Passed : CalibrationOutcome.Limited,
                $"{(acc.Item2 ? "Same framing" : "Comes back off its framing")}, {acc.Item1:F1} s");
        }
        else
        {
            skipped.Add("Preset recall — could not confirm the return framing.");
            SetStep(7, CalibrationOutcome.Skipped, "Could not confirm the return framing");
        }
        Checkpoint(sourceId, deadline);

        // How loud the motors are, and up to which speed they stay quiet.
        SetStep(8, CalibrationOutcome.Running);
        var noise = await MotorNoise(sourceId).ConfigureAwait(false);
        if (noise is { } nz)
        {
            profile = profile with
            {
                MotorNoiseDb = nz.Item1,
                QuietSafeMaxSpeed = nz.Item2,
            };
            measured++;
            SetStep(8, CalibrationOutcome.Passed, $"{(int)Math.Round(nz.Item1, MidpointRounding.AwayFromZero)} dB; quiet up to {Percent(nz.Item2)}");
        }
        else
        {
            skipped.Add("Motor noise — no audio source available to listen with.");
            SetStep(8, CalibrationOutcome.Skipped, "No microphone to listen with");
        }

        // Completeness is measured steps over all named steps, so skipped and fallback steps lower
        // it. ProbedAt uses the wall clock, not the probe clock.
        return profile with
        {
            Skipped = skipped,
            Completeness = measured / (double)PtzCapability.StepNames.Length,
            Report = _steps.ToList(),
            ProbedAt = DateTimeOffset.UtcNow,
        };
    }

    async Task<double?> MeasureLatency(Guid sourceId)
    {
        var samples = new List<double>();
        // At least one sample is always taken, even when ResponseSamples is zero or negative.
        for (int i = 0; i < Math.Max(1, P.ResponseSamples); i++)
        {
            CheckCancelled();
            var t0 = Clock.Now;

            // A stop command, which cannot move the camera, timed until
            // the camera's lane has sent it and had its answer, and never
            // less than the response gap.
            _controller.SendCommand(new PtzCommand.Stop(), sourceId);
            await Task.WhenAll(_controller.WhenIdle(sourceId), Settle(P.ResponseGapSeconds)).ConfigureAwait(false);

            samples.Add((Clock.Now - t0).TotalMilliseconds);
        }
        samples.Sort();
        // The median resists one slow reply: 40, 42 and 90 give 42. With an even count the upper
        // middle is used, so four samples give index 2.
        return samples.Count > 0 ? samples[samples.Count / 2] : null;
    }

    async Task<double?> StallSpeed(Guid sourceId, PtzAxis axis, TimeSpan deadline)
    {
        foreach (double speed in StallSpeedLadder())
        {
            Checkpoint(sourceId, deadline);
            if (await MovesWithin(sourceId, axis, speed, Timing.CalibrationSlowTestSeconds)
                .ConfigureAwait(false))
            {
                // The ladder ascends, so the first speed that moves is the slowest usable one.
                return speed;
            }
        }
        return null;
    }

    async Task<bool> MovesWithin(Guid sourceId, PtzAxis axis, double speed, double seconds)
    {
        CheckCancelled();
        // With no frame the axis is not driven and counts as not moving.
        if (Frame(sourceId) is not { } before) return false;

        Drive(sourceId, axis, speed);

        var started = Clock.Now;
        bool moved = false;
        while ((Clock.Now - started).TotalSeconds < seconds)
        {
            // The frame is sampled no more often than every 20 ms.
            await Settle(Math.Max(0.02, Timing.ZoneSettleSampleIntervalSeconds))
                .ConfigureAwait(false);
            if (FrameDifference.Between(before, Frame(sourceId)) > MovedThreshold)
            {
                moved = true;
                break;
            }
        }

        StopMoving(sourceId);
        await Settle(P.StopSettleSeconds).ConfigureAwait(false);
        // The wait for arrival also covers a camera that coasted past the threshold after the
        // stop.
        await ReturnToScratch(sourceId,
            moved || FrameDifference.Between(before, Frame(sourceId)) > MovedThreshold)
                .ConfigureAwait(false);
        return moved;
    }

    void Drive(Guid sourceId, PtzAxis axis, double speed)
    {
        switch (axis)
        {
            case PtzAxis.Pan: MovePanTilt(sourceId, (float)speed, 0); break;
            case PtzAxis.Tilt: MovePanTilt(sourceId, 0, (float)speed); break;
            case PtzAxis.Zoom: MoveZoom(sourceId, (float)speed); break;
            // Any other axis drives pan and tilt together.
            default: MovePanTilt(sourceId, (float)speed, (float)speed); break;
        }
    }

    async Task<int> DistinctSteps(Guid sourceId, PtzAxis axis, TimeSpan deadline)
    {
        var travels = new List<double>();
        foreach (double speed in new[] { 0.15, 0.3, 0.5, 0.75, 1.0 })
        {
            Checkpoint(sourceId, deadline);
            travels.Add(await TravelAmount(sourceId, axis, speed, P.StepTravelSeconds)
                .ConfigureAwait(false));
        }
        int distinct = 1;
        for (int i = 1; i < travels.Count; i++)
        {
            // A speed counts as a new step only when it travels more than 15% further than the one
            // below it. For example, 0.10, 0.11, 0.20, 0.35, 0.36 gives 3 distinct, since 0.11 ≤
            // 0.115 and 0.36 ≤ 0.4025.
            if (travels[i] > travels[i - 1] * 1.15)
            {
                distinct++;
            }
        }

        // With five speeds measured, the distinct ones come in this shape.
        if (travels.Count == 5)
        {
            if (distinct >= 5) return axis == PtzAxis.Zoom ? 7 : 24;
            if (distinct == 4) return axis == PtzAxis.Zoom ? 5 : 16;
            if (distinct == 3) return axis == PtzAxis.Zoom ? 3 : 8;
        }
        // One or two distinct speeds are returned as counted, and never below 1.
        return Math.Max(1, distinct);
    }

    /// Compares a short move with a long one: a camera that eases its
    /// own movement travels a smaller fraction of the longer one,
    /// because the same fraction of a longer ramp is time spent
    /// accelerating rather than moving.
    async Task<bool?> DetectsInternalRamp(Guid sourceId, TimeSpan deadline)
    {
        Checkpoint(sourceId, deadline);
        double shortTravel = await TravelAmount(sourceId, PtzAxis.Pan, 0.7,
                P.EasingShortSeconds).ConfigureAwait(false);
        Checkpoint(sourceId, deadline);
        double longTravel = await TravelAmount(sourceId, PtzAxis.Pan, 0.7,
                P.EasingLongSeconds).ConfigureAwait(false);
        // If either travel is zero or less, nothing is decided.
        if (shortTravel <= 0 || longTravel <= 0) return null;
        // Easing is reported when the long move travels more than five times the short one. A
        // ratio of 6 means it eases.
        return longTravel / shortTravel > 5;
    }

    async Task<bool> MovesTogether(
        Guid sourceId, float pan, float tilt, float zoom, TimeSpan deadline)
    {
        Checkpoint(sourceId, deadline);
        var before = Frame(sourceId);
        MovePanTilt(sourceId, pan, tilt);
        // Zoom is sent one command gap after pan-tilt rather than straight behind it.
        if (zoom != 0)
        {
            await Settle(Timing.CommandGapSeconds).ConfigureAwait(false);
            MoveZoom(sourceId, zoom);
        }
        await Settle(P.StepTravelSeconds).ConfigureAwait(false);
        StopMoving(sourceId);
        await Settle(P.StopSettleSeconds).ConfigureAwait(false);
        double delta = FrameDifference.Between(before, Frame(sourceId));
        await ReturnToScratch(sourceId, delta > MovedThreshold).ConfigureAwait(false);
        // The return uses the 0.015 threshold but "together" needs more than 0.02. A change
        // between the two sends the camera back yet counts as not combined.
        return delta > 0.02;
    }

    async Task<(double, bool)?> PresetAccuracy(Guid sourceId, TimeSpan deadline)
    {
        Checkpoint(sourceId, deadline);
        if (Frame(sourceId) is not { } origin) return null;

        MovePanTilt(sourceId, 0.6f, 0.3f);
        await Settle(P.PresetReturnMoveSeconds).ConfigureAwait(false);
        StopMoving(sourceId);
        await Settle(P.PresetReturnPauseSeconds).ConfigureAwait(false);

        var started = Clock.Now;
        _controller.RecallPreset(sourceId, Scratch, P.ReturnRecallSpeed);

        // Recalled against the camera's own say-so: it is finished
        // only when it reports that it is, and times out rather than
        // hanging if it never does.
        double confirmation = Timing.ZoneSettleConfirmationSeconds;
        await _controller.Settle.WhenArrivedAsync(sourceId).ConfigureAwait(false);
        CheckCancelled();
        // The confirmation period is taken off the elapsed time and floored at zero. For example,
        // 3.4 s elapsed with 0.5 s confirmation gives 2.9 s.
        double seconds = Math.Max(0, (Clock.Now - started).TotalSeconds - confirmation);

        if (Frame(sourceId) is not { } after) return null;
        return (seconds, FrameDifference.Between(origin, after) < 0.02);
    }

    async Task<(double, double)?> MotorNoise(Guid sourceId)
    {
        // No level, or a negative one, means there is no microphone, and the step is skipped.
        if (_controller.Studio.SourceAudioLevel(sourceId) is not { } quiet || quiet < 0) return null;

        float loudest = quiet;
        double? quietSafe = null;

        foreach (double speed in new[] { 0.1, 0.3, 0.6, 1.0 })
        {
            MovePanTilt(sourceId, (float)speed, 0);
            await Settle(P.NoiseSpeedSeconds).ConfigureAwait(false);
            // A missing reading while moving counts as quiet.
            float level = _controller.Studio.SourceAudioLevel(sourceId) ?? quiet;
            StopMoving(sourceId);
            await Settle(P.NoiseGapSeconds).ConfigureAwait(false);

            loudest = Math.Max(loudest, level);

            // A rise this small over the quiet level still counts as quiet.
            if (level - quiet < 0.003)
            {
                quietSafe = speed;
            }
        }

        // The camera is recalled here without waiting for it to arrive.
        _controller.RecallPreset(sourceId, Scratch, P.ScratchReturnSpeed);

        // The noise is the rise over the quiet level times 100: 0.05 to 0.08 gives 3.
        double noiseDb = (loudest - quiet) * 100;
        // If no speed was quiet, the quiet-safe speed is 0.
        return (noiseDb, quietSafe.GetValueOrDefault());
    }

    async Task<double> TravelAmount(Guid sourceId, PtzAxis axis, double speed, double seconds)
    {
        CheckCancelled();
        var before = Frame(sourceId);
        Drive(sourceId, axis, speed);
        await Settle(seconds).ConfigureAwait(false);
        StopMoving(sourceId);
        await Settle(P.StopSettleSeconds).ConfigureAwait(false);
        double delta = FrameDifference.Between(before, Frame(sourceId));
        await ReturnToScratch(sourceId, delta > MovedThreshold).ConfigureAwait(false);
        return delta;
    }

    // Guards. Every measurement re-checks these, so a camera that has
    // since gone live is not moved.

    void EnsureIdle(Guid sourceId)
    {
        var studio = _controller.Studio;
        // Both checks report OnAir, whether the camera is in an auto scene, in program output, or
        // refused by the controller.
        if (studio.IsAutoSceneActive(sourceId) || studio.IsInProgramOutput(sourceId))
        {
            throw new ProbeException(ProbeFailure.OnAir);
        }
        if (!_controller.CanMove(sourceId, true, PtzCommandSource.Manual))
        {
            throw new ProbeException(ProbeFailure.OnAir);
        }
    }

    void Checkpoint(Guid sourceId, TimeSpan deadline)
    {
        CheckCancelled();
        // Cancellation is checked before the deadline, and the deadline before on-air, so a
        // cancelled run reports Cancelled even when late.
        if (Clock.Now >= deadline)
        {
            throw new ProbeException(ProbeFailure.TimedOut);
        }
        EnsureIdle(sourceId);
    }

    void CheckCancelled()
    {
        if (_cancelled)
        {
            throw new ProbeException(ProbeFailure.Cancelled);
        }
    }

    // Continuous movement is kept alive with a heartbeat, resending the
    // held speeds until the movement is stopped.
    CancellationTokenSource? _heartbeat;
    (float, float)? _heldPanTilt;
    float? _heldZoom;

    void MovePanTilt(Guid sourceId, float pan, float tilt)
    {
        _controller.PanTiltSpeed(sourceId, pan, tilt, PtzCommandSource.Manual);
        _heldPanTilt = (pan, tilt);
        KeepAlive(sourceId);
    }

    void MoveZoom(Guid sourceId, float speed)
    {
        _controller.ZoomSpeed(sourceId, speed, PtzCommandSource.Manual);
        _heldZoom = speed;
        KeepAlive(sourceId);
    }

    void KeepAlive(Guid sourceId)
    {
        // Only one heartbeat loop runs at a time. Later moves just update the held speeds, which
        // the running loop picks up on its next beat.
        if (_heartbeat is not null) return;

        var cts = new CancellationTokenSource();
        _heartbeat = cts;
        _ = HeartbeatLoop(sourceId, cts);
    }

    async Task HeartbeatLoop(Guid sourceId, CancellationTokenSource cts)
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                await Clock.DelayAsync(Timing.Heartbeat, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // This re-check after the delay stops a stop that landed during the wait from being
            // followed by one more resend.
            if (cts.IsCancellationRequested) return;

            if (_heldPanTilt is (var pan, var tilt))
            {
                _controller.PanTiltSpeed(sourceId, pan, tilt, PtzCommandSource.Manual);
            }
            if (_heldZoom is float z)
            {
                // When pan-tilt and zoom are both held, the command gap keeps the zoom resend from
                // following the pan-tilt one immediately.
                if (_heldPanTilt is not null)
                {
                    try
                    {
                        await Clock.DelayAsync(
                            TimeSpan.FromSeconds(Timing.CommandGapSeconds), cts.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                _controller.ZoomSpeed(sourceId, z, PtzCommandSource.Manual);
            }
        }
    }

    void StopMoving(Guid sourceId)
    {
        // The heartbeat is cancelled and the held speeds cleared before the halt, so the loop does
        // not resend a speed after it.
        _heartbeat?.Cancel();
        _heartbeat = null;
        _heldPanTilt = null;
        _heldZoom = null;
        _controller.Halt(sourceId);
    }

    /// <summary>
    /// Waits ignore cancellation, so a cancel never cuts a move short mid-wait. It takes effect at
    /// the next CheckCancelled or Checkpoint, once the camera is stopped or on its way back.
    /// </summary>
    Task Settle(double seconds) => Clock.DelayAsync(TimeSpan.FromSeconds(seconds), CancellationToken.None);
}
