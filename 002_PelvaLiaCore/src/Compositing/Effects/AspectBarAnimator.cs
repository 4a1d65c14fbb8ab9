using System;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The showpiece of the Aspect Ratio panel: a letterbox that turns on, widens
/// into a strip, and is unmistakably a strip AS it opens — and that
/// turns back into a plain frame.
///
/// WHY IT HOLDS WHAT IT INTERPOLATES
///
/// It interpolates the one thing the valid set of crops is defined BY: the
/// ASPECT, in log space, where perceived ratio change is proportional.
///
/// Two consequences fall out:
///
///   1. Every interpolated crop is a valid crop (`VisibleRect` over a positive
///      aspect), because the aspect is always a valid aspect. A mid-flight
///      drag reversal just restarts FROM the current value without leaving
///      the set.
///
///   2. Removing the bars is its own pass toward `null` — never a crop
///      toward identity — so the settled end state is EXACTLY the unbounded
///      one (a pass-through), not the frame the crop animation happened to
///      land on.
///
/// <para><b>Aspect space, not edge space.</b> Linear in edge fraction stretches
/// most of the perceived path into the endpoint; log in aspect is what reads
/// as one steady widening.</para>
///
/// <para><b>Retarget restarts FROM the current aspect, never from both
/// endpoints.</b> A mid-flight button press lands on a frame that was
/// already showing a PARTIAL aspect. Restarting from the original start would
/// replay the opening of the animation at the new destination, which is worse
/// than discontinuous.</para>
///
/// This type reads no clock, starts no timer and touches no effect or window,
/// so a harness can step it and print a table of reals.
/// </summary>
public sealed class AspectBarAnimator
{
    /// <summary>Where the animator is along the current log-space segment, 0..1.</summary>
    public double Progress { get; private set; } = 1;
    /// <summary>
    /// Null on either end means no bars. A default animator starts null to null with Progress 1, so
    /// it is already settled clear.
    /// </summary>
    private double? _from, _to;
    private double? _lastTime;

    /// <param name="target">The settled aspect, so a freshly created animator is idle until a user gesture retargets it.</param>
    public AspectBarAnimator(double? target = null) { _from = target; _to = target; }

    /// <summary>True while travelling.</summary>
    public bool IsAnimating => Progress < 1;

    /// <summary>
    /// True once the bars are fully GONE: a settled "off" must stop driving the
    /// pipeline, and `null` is the state Aspect-off must reach EXACTLY so
    /// toggling off is a no-op.
    /// </summary>
    public bool IsSettledClear => Progress >= 1 && _to is null;

    /// <summary>
    /// The aspect right now. `null` is a valid DESTINATION (remove the bars)
    /// and therefore a valid START (restore them); it is mapped to the frame's
    /// own aspect only to form a log-space span.
    /// </summary>
    public double CurrentAspect(double frameAspect)
    {
        // Null stands in as the frame's own aspect. The logs below need a positive frameAspect.
        var from_ = _from ?? frameAspect;
        var to_ = _to ?? frameAspect;
        // Once settled, the target is returned as stored, skipping the log and exponent round
        // trip.
        if (Progress >= 1) return to_;
        var u = AspectMath.Ease(Progress);
        // This is geometric interpolation: going from 1.0 to 4.0, the eased midpoint is 2.0, not
        // 2.5.
        return Math.Exp(Math.Log(from_) + (Math.Log(to_) - Math.Log(from_)) * u);
    }

    /// <summary>
    /// Restart toward a new target from wherever the aspect is NOW. Retargeting
    /// to the value that is already there changes nothing at all (no zero-length
    /// segment to animate).
    /// </summary>
    public void Retarget(double? target, double frameAspect)
    {
        // Null equals null here, so re-sending the current destination, even mid-flight, leaves
        // the running segment untouched.
        if (target == _to) return;
        // This is read before _to changes, so the new segment starts at the aspect on screen now.
        _from = CurrentAspect(frameAspect);
        _to = target;
        Progress = 0;
        // The old timestamp is cleared so time spent before the retarget cannot advance the new
        // segment.
        _lastTime = null;
    }

    /// <summary>Advance the clock. Reaching the end lands on the TARGET exactly, not a float neighbour of it.</summary>
    public void Step(double now, double seconds)
    {
        // The first step after creation or a retarget has no previous time and advances nothing.
        var dt = Math.Max(0, now - (_lastTime ?? now));
        _lastTime = now;
        // A zero or negative duration jumps straight to the end.
        Progress = seconds <= 0 ? 1 : Math.Min(1, Progress + dt / seconds);
        // Copying the target into _from keeps the next retarget from starting at the old start
        // point.
        if (Progress >= 1) _from = _to;
    }

    /// <summary>
    /// The crop to apply NOW: null when the bars are settled off or the crop
    /// keeps the whole frame (the pass-through), a valid rect otherwise.
    /// </summary>
    public RectD? VisibleRect(double frameAspect)
    {
        if (IsSettledClear) return null;
        var rect = AspectMath.VisibleRect(frameAspect, CurrentAspect(frameAspect));
        // A crop within 0.0001 of the full frame on both axes counts as the pass-through.
        return rect.Width > 0.9999 && rect.Height > 0.9999 ? null : rect;
    }
}
