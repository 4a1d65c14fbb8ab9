using System;
using System.Collections.Generic;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// Runs a Dolly Zoom for its length, drives the camera until it finishes, and turns the
/// movement's preference for how it is worn into the mode it actually uses.
/// </summary>
public sealed class DollyZoomRunner
{
    private SourceEffectsController effects;

    /// <summary>
    /// Every seam starts with a harmless answer: no subject, no lens, no head, the whole picture
    /// visible, a matte already present. A runner nobody has wired up therefore refuses for want of
    /// a subject instead of throwing.
    /// </summary>
    public DollyZoomRunner(SourceEffectsController effects)
    {
        this.effects = effects;
        Subject = new System.Func<System.Guid, RectD?>(delegate
        {
            return default(RectD?);
        });
        FrameSequence = new System.Func<System.Guid, long>(delegate
        {
            return 0L;
        });
        FramePeriod = new System.Func<System.Guid, double>(delegate
        {
            double result = 0.0;
            return result;
        });
        LensFactor = new System.Func<System.Guid, double?>(delegate
        {
            return default(double?);
        });
        SetLens = new System.Func<System.Guid, double, double, double?>(delegate
        {
            return default(double?);
        });
        IsCompanion = new System.Func<System.Guid, bool>(delegate
        {
            return false;
        });
        HasOpticalZoomHead = new System.Func<System.Guid, bool>(delegate
        {
            return false;
        });
        HeadZoom = new System.Action<System.Guid, float>(delegate
        {
        });
        VisibleRect = new System.Func<System.Guid, RectD>(delegate
        {
            return new RectD(0.0, 0.0, 1.0, 1.0);
        });
        HasMatte = new System.Func<System.Guid, bool>(delegate
        {
            // Defaulting to true means the simulated path never waits for a matte unless the host
            // says otherwise.
            return true;
        });
        Say = new System.Action<string, double>(delegate
        {
        });
        CameraLabel = new System.Func<System.Guid, string>((System.Guid guid) => guid.ToString());
        Now = new System.Func<double>(delegate
        {
            return System.Environment.TickCount64 / 1000.0;
        });
        Delay = new System.Func<double, System.Threading.CancellationToken, System.Threading.Tasks.Task>(delegate(double s, System.Threading.CancellationToken ct)
        {
            // Task.Delay throws on a negative span, so a late caller's overshoot is clamped to
            // zero rather than faulting the run.
            return System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(System.Math.Max(0.0, s)), ct);
        });
        MatteSampleSeconds = new System.Func<double>(delegate
        {
            return 0.2;
        });
        NoticeSeconds = new System.Func<double>(delegate
        {
            return 4.0;
        });
        // This is a count of passes, so the real timeout depends on Delay. With the default 0.2 s
        // sample that is about 2 s.
        MatteWaitPasses = 10;
    }

    /// <summary>Where the subject is, once the detector has been looking.</summary>
    public System.Func<System.Guid, RectD?> Subject { get; set; }

    /// <summary>The sequence number on my camera, to hear a new frame rather than mistake the last one for this one.</summary>
    public System.Func<System.Guid, long> FrameSequence { get; set; }

    /// <summary>How long one frame takes to arrive, so the next one is looked for in that time.</summary>
    public System.Func<System.Guid, double> FramePeriod { get; set; }

    /// <summary>The lens's current factor, or null where the camera has no lens to turn.</summary>
    public System.Func<System.Guid, double?> LensFactor { get; set; }

    /// <summary>
    /// Asks the lens for a factor over a number of seconds and returns the factor it agreed to;
    /// null when there was no lens to set.
    /// </summary>
    public System.Func<System.Guid, double, double, double?> SetLens { get; set; }

    /// <summary>Whether this camera is a companion camera.</summary>
    public System.Func<System.Guid, bool> IsCompanion { get; set; }

    /// <summary>Whether this camera has an optical-zoom head PelvaLia can drive, so it can be dollied for real and not just simulated.</summary>
    public System.Func<System.Guid, bool> HasOpticalZoomHead { get; set; }

    /// <summary>Drives that head's continuous optical zoom at a speed. 0 stops it.</summary>
    public System.Action<System.Guid, float> HeadZoom { get; set; }

    /// <summary>Which part of the picture is on screen now, to work out what a dolly away has room to show.</summary>
    public System.Func<System.Guid, RectD> VisibleRect { get; set; }

    /// <summary>Whether that camera already has the person outlined, which is all a simulated dolly needs.</summary>
    public System.Func<System.Guid, bool> HasMatte { get; set; }

    /// <summary>What to say when a move cannot be made as asked, and for how many seconds.</summary>
    public System.Action<string, double> Say { get; set; }

    /// <summary>What to call a camera when a message has to name it.</summary>
    public System.Func<System.Guid, string> CameraLabel { get; set; }

    /// <summary>Seconds, on whatever the host counts; the seam that lets this run in a unit test without waiting.</summary>
    public System.Func<double> Now { get; set; }

    /// <summary>Waits a number of seconds while staying cancellable; the seam that lets this run in a unit test without waiting.</summary>
    public System.Func<double, System.Threading.CancellationToken, System.Threading.Tasks.Task> Delay { get; set; }

    /// <summary>How often to look for the matte while waiting for it to arrive.</summary>
    public System.Func<double> MatteSampleSeconds { get; set; }

    /// <summary>How long a notice shows before it fades.</summary>
    public System.Func<double> NoticeSeconds { get; set; }

    /// <summary>How many Delays to wait for the matte before giving up, which is a number of passes rather than a time.</summary>
    public int MatteWaitPasses { get; set; }

    /// <summary>Whether this camera has a lens or an optical-zoom head to hold the subject's size with.</summary>
    private bool CanHoldSubjectSize(System.Guid id)
    {
        // A lens is asked about first. RunRealAsync uses the head only when there is no lens
        // factor.
        return LensFactor.Invoke(id).HasValue || HasOpticalZoomHead.Invoke(id);
    }

    /// <summary>
    /// Turns an unset mode into the one this camera can wear: Real for a companion that can hold
    /// the subject's size, Simulated otherwise.
    /// </summary>
    public DollyZoomMode ResolveMode(DollyZoomMode mode, System.Guid id)
    {
        // An explicit mode passes through untouched, even Real on a camera that cannot hold size.
        // RunAsync downgrades that case afterwards.
        if (mode != DollyZoomMode.Unset)
        {
            return mode;
        }
        if (IsCompanion.Invoke(id) && CanHoldSubjectSize(id))
        {
            return DollyZoomMode.Real;
        }
        return DollyZoomMode.Simulated;
    }

    /// <summary>
    /// Holds the subject at the size it had when the movement began, for as long as the movement runs.
    /// </summary>
    public async System.Threading.Tasks.Task<MovementResult> RunAsync(CameraMovement movement, System.Guid id, System.Threading.CancellationToken ct)
    {
        RectD? subject = Subject.Invoke(id);
        DollyZoomMode dollyZoomMode = ResolveMode(movement.ResolvedDollyMode, id);
        // Only an explicit Real can land here, because an Unset mode has already been checked by
        // ResolveMode.
        if (dollyZoomMode == DollyZoomMode.Real && !CanHoldSubjectSize(id))
        {
            dollyZoomMode = DollyZoomMode.Simulated;
            Say.Invoke(L10n.Get("%@ on %@: this camera has no zoom PelvaLia can drive, so it runs as Camera stays.", movement.Name, CameraLabel.Invoke(id)), NoticeSeconds.Invoke());
        }
        // The notice above is said before this check, so a camera with nobody in shot can get both
        // the notice and the refusal.
        RectD start;
        if (subject.HasValue)
        {
            start = subject.GetValueOrDefault();
        }
        else
        {
            return MovementResult.Refused(L10n.Get("There is nobody in the shot for %@ to hold steady.", movement.Name));
        }
        if (dollyZoomMode == DollyZoomMode.Real)
        {
            return await RunRealAsync(movement, id, start, ct);
        }
        return await RunSimulatedAsync(movement, id, start, ct);
    }

    /// <summary>How long to wait before asking for the next frame, which is how long a frame is expected to take.</summary>
    private double Period(System.Guid id)
    {
        double period = FramePeriod.Invoke(id);
        // The negated test also catches zero, negative and NaN periods, which all fall back to the
        // matte sample interval.
        if (!(period > 0.0))
        {
            return MatteSampleSeconds.Invoke();
        }
        return period;
    }

    /// <summary>
    /// Holds the subject at the size it had at the start by turning the lens, or, where the camera
    /// has no lens to turn, by driving the optical-zoom head.
    /// </summary>
    private async System.Threading.Tasks.Task<MovementResult> RunRealAsync(CameraMovement movement, System.Guid id, RectD startSubject, System.Threading.CancellationToken ct)
    {
        double? lens = LensFactor.Invoke(id);
        // A lens takes precedence: the head is driven only when no lens factor exists, never both.
        bool drivesHead = !lens.HasValue && HasOpticalZoomHead.Invoke(id);
        double factor = lens.GetValueOrDefault(1.0);
        float headSpeed = 0f;
        // Seeded with the start size so the first median already has two heights. It is capped at
        // three below, so one bad detection cannot swing the lens on its own.
        List<RectD> recent = new List<RectD> { startSubject };
        // Read before the loop so the frame the start subject came from is not measured a second
        // time.
        long lastSeq = FrameSequence.Invoke(id);
        double started = Now.Invoke();
        double lastLook = started;
        bool ranOutOfRoom = false;
        try
        {
            while (Now.Invoke() - started < movement.Seconds)
            {
                if (ct.IsCancellationRequested)
                {
                    return MovementResult.Cancelled;
                }
                long seq = FrameSequence.Invoke(id);
                if (seq == lastSeq)
                {
                    await Delay.Invoke(Period(id), ct).ConfigureAwait(false);
                    continue;
                }
                lastSeq = seq;
                RectD? subject = Subject.Invoke(id);
                double now = Now.Invoke();
                // lastLook moves even when no subject is found, so dt is always one frame gap, not
                // the time since the last good detection.
                double dt = now - lastLook;
                lastLook = now;
                if (!subject.HasValue)
                {
                    continue;
                }
                RectD current = subject.GetValueOrDefault();
                recent.Add(current);
                if (recent.Count > 3)
                {
                    recent.RemoveAt(0);
                }
                double? median = DollyZoomMath.Median(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(recent, (RectD r) => r.Height)));
                if (!median.HasValue)
                {
                    continue;
                }
                double height = median.GetValueOrDefault();
                if (lens.HasValue)
                {
                    double wanted = DollyZoomMath.LensFactor(factor, startSubject.Height, height);
                    // Asked for what the move wants, and the answer written into that same request, so what
                    // the next frame is measured against and what the following request is built on are both
                    // what the lens agreed to, never what was wished for.
                    double? agreed = SetLens.Invoke(id, wanted, dt * 1.5);
                    if (agreed.HasValue)
                    {
                        double agreedFactor = agreed.GetValueOrDefault();
                        // A reply more than 0.001 away from the request means the lens stopped
                        // short of its range. The move carries on and is reported at the end.
                        if (Math.Abs(agreedFactor - wanted) > 0.001)
                        {
                            ranOutOfRoom = true;
                        }
                        factor = agreedFactor;
                    }
                }
                else if (drivesHead)
                {
                    float speed = DollyZoomMath.HeadZoomSpeed(startSubject.Height, height);
                    // The head is only told when the speed changes, not once per frame.
                    if (speed != headSpeed)
                    {
                        HeadZoom.Invoke(id, speed);
                        headSpeed = speed;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            return MovementResult.Cancelled;
        }
        finally
        {
            // This runs on completion, cancellation and any throw, so the head is never left
            // zooming.
            if (drivesHead)
            {
                HeadZoom.Invoke(id, 0f);
            }
        }
        if (drivesHead && recent.Count > 0)
        {
            double startHeight = startSubject.Height;
            List<RectD> list = recent;
            // The subject still needing a nonzero speed at the end means the head never brought it
            // back to its starting size.
            if (DollyZoomMath.HeadZoomSpeed(startHeight, list[list.Count - 1].Height) != 0f)
            {
                ranOutOfRoom = true;
            }
        }
        // Reached only on completion. A cancelled run returns before any notice is said.
        if (ranOutOfRoom)
        {
            Say.Invoke(L10n.Get("%@ on %@: the %@ ran out of room. Start tighter before moving in, or wider before moving out.", movement.Name, CameraLabel.Invoke(id), ((!lens.HasValue) ? L10n.Get("zoom", Array.Empty<object>()) : L10n.Get("lens", Array.Empty<object>()))), NoticeSeconds.Invoke());
        }
        return MovementResult.Completed;
    }

    /// <summary>
    /// Stretches the frame over a shot that stays, by the same machinery the button uses on its own.
    /// </summary>
    private async System.Threading.Tasks.Task<MovementResult> RunSimulatedAsync(CameraMovement movement, System.Guid id, RectD subject, System.Threading.CancellationToken ct)
    {
        ValueTuple<double, double> tuple = new ValueTuple<double, double>(subject.MidX, subject.MidY);
        // The subject centre's Y is flipped to measure from the opposite edge before it is used as
        // the stretch anchor.
        ValueTuple<double, double> anchor = new ValueTuple<double, double>(tuple.Item1, 1.0 - tuple.Item2);
        bool isIn = movement.ResolvedDollyDirection == DollyZoomDirection.RushIn;
        // Only a stretch away is checked for room. A rush in is never refused here. 1.6 is the
        // strength used when the movement gives none.
        if (!isIn && !DollyZoomMath.HasRoomToStretch(anchor, VisibleRect.Invoke(id), movement.DollyStrength ?? 1.6))
        {
            return MovementResult.Refused(L10n.Get("Stretches away needs a shot tighter than the whole picture, so more of the room can come into view. Zoom this camera in first, or choose Rushes in."));
        }
        // Any dolly already running on this camera is toggled off first, so the new one starts
        // from rest.
        if (effects.IsDollyZoomRunning(id))
        {
            effects.ToggleDollyZoom(id, null, Now.Invoke());
        }
        // The await flag is cleared on every way out: cancellation, timeout, a thrown
        // cancellation, and success below.
        effects.AwaitDollyMatte(id, value: true);
        try
        {
            double sample = MatteSampleSeconds.Invoke();
            int waited = 0;
            while (!HasMatte.Invoke(id))
            {
                if (ct.IsCancellationRequested)
                {
                    effects.AwaitDollyMatte(id, value: false);
                    return MovementResult.Cancelled;
                }
                if (waited >= MatteWaitPasses)
                {
                    effects.AwaitDollyMatte(id, value: false);
                    return MovementResult.Refused(L10n.Get("PelvaLia could not find the person's outline in that shot."));
                }
                await Delay.Invoke(sample, ct).ConfigureAwait(false);
                waited++;
            }
        }
        catch (OperationCanceledException)
        {
            effects.AwaitDollyMatte(id, value: false);
            return MovementResult.Cancelled;
        }
        effects.AwaitDollyMatte(id, value: false);
        // The effect animates itself over movement.Seconds. The loop below only waits it out and
        // toggles it off if cancelled.
        effects.ToggleDollyZoom(id, anchor, isIn, movement.DollyStrength ?? 1.6, movement.Seconds, Now.Invoke());
        double startedSimulated = Now.Invoke();
        try
        {
            while (Now.Invoke() - startedSimulated < movement.Seconds)
            {
                if (ct.IsCancellationRequested)
                {
                    effects.ToggleDollyZoom(id, null, Now.Invoke());
                    return MovementResult.Cancelled;
                }
                // Each wait is the sample interval or the time left, whichever is shorter, floored
                // at zero once the clock has passed the end.
                await Delay.Invoke(Math.Min(MatteSampleSeconds.Invoke(), Math.Max(0.0, movement.Seconds - (Now.Invoke() - startedSimulated))), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            effects.ToggleDollyZoom(id, null, Now.Invoke());
            return MovementResult.Cancelled;
        }
        return MovementResult.Completed;
    }
}
