namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Holds delayed frame decoding back rather than holding frames back. A would-be
/// late frame is skipped outright and the latest is decoded, so the picture
/// freezes for skipped frames and otherwise plays at normal speed.
///
/// Two cushions ride on top. A transient spike inside
/// <c>CompanionLateFramesWaitSeconds</c> changes nothing — the verdict only flips
/// once slow frames persist that long, and clears as soon as one frame on time
/// shows up. After it flips, <c>CompanionLateFramesRecoverySeconds</c> of frames
/// back under the limit flip it back, so one on-time frame cannot end the state.
///
/// Nothing here talks to the companion — the caller owns the state machine and
/// what "late" costs.
/// </summary>
public struct FrameDelayGate
{
    /// When the frames that are running late started going late, null while on time.
    private double? _overSince;

    /// When the run of on-time frames that would end a late period began, null while late.
    private double? _underSince;

    /// The verdict the next frame starts from — what recovery has decided, which
    /// lags the frames themselves by the recovery time.
    public bool IsLate { get; private set; }

    /// The delay behind the newest accepted frame in seconds, never below zero.
    /// Kept even when the verdict has not flipped.
    public double? LatestDelay { get; private set; }

    /// <summary>
    /// Records one frame's delay and reports whether that changes the verdict.
    /// A delay past <paramref name="limit"/> that holds for
    /// <paramref name="lateAfter"/> seconds is late; a run that stays under it for
    /// <paramref name="recoverAfter"/> seconds is back on time. <paramref name="now"/>
    /// must be the same steady clock on every call.
    ///
    /// A delay more negative than the clock uncertainty cannot be explained by clock
    /// error, so it is ignored and changes nothing.
    /// </summary>
    public FrameDelayChange? Record(
        double delay, double now, double clockUncertainty, double limit, double lateAfter, double recoverAfter)
    {
        // A NaN or infinite delay, or one earlier than clock error can explain, returns before
        // LatestDelay is touched, so the last good reading and both runs stay as they were.
        if (!double.IsFinite(delay) || delay < -Math.Max(0.0, clockUncertainty))
        {
            return null;
        }

        // Clamped so a small negative delay within the uncertainty reads as zero rather than as a
        // negative age.
        LatestDelay = Math.Max(0.0, delay);
        // A delay exactly equal to the limit counts as on time.
        if (delay > limit)
        {
            // Any late frame breaks a run of on-time frames, so recovery has to start over from
            // the next on-time frame.
            _underSince = null;
            // The late run starts at the first late frame and is kept across later ones. With
            // lateAfter 2, late frames at 10.0 and 12.0 flip the verdict at 12.0.
            var since = _overSince ??= now;

            // The change is reported once; further late frames while already late return null.
            if (!IsLate && now - since >= lateAfter)
            {
                IsLate = true;
                return FrameDelayChange.BecameLate;
            }
        }
        else
        {
            // A single on-time frame resets the late run even before the verdict has flipped, so a
            // spike shorter than lateAfter changes nothing.
            _overSince = null;
            var since = _underSince ??= now;

            // With recoverAfter 10, on-time frames from 20.0 onward clear the verdict at 30.0.
            if (IsLate && now - since >= recoverAfter)
            {
                IsLate = false;
                return FrameDelayChange.Recovered;
            }
        }

        return null;
    }
}
