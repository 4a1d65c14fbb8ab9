using System;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Reusable stereo bar with per-channel falloff + peak-hold markers. Drive it per
/// block.
/// </summary>
public sealed class StereoMeter
{
    // A right channel below this against a left above MonoFoldLeftAbove is
    // treated as a mono source and mirrored from the left.
    public const float MonoFoldRightBelow = 0.01f;
    public const float MonoFoldLeftAbove = 0.05f;
    public const float ActivityThreshold = 0.05f;

    private PeakHoldTracker _left;
    private PeakHoldTracker _right;
    private TimeSpan? _lastActivityStamp;

    public TimeSpan LastActivityAt { get; private set; } = TimeSpan.MinValue;

    public StereoMeter(double holdSeconds = 1.5, double fallDbPerSecond = 20.0)
    {
        _left = new PeakHoldTracker(holdSeconds, fallDbPerSecond);
        _right = new PeakHoldTracker(holdSeconds, fallDbPerSecond);
    }

    /// <summary>Reconfigures both channels (used when options change).</summary>
    public void Configure(double holdSeconds, double fallDbPerSecond)
    {
        // Only the timing changes; current peaks and hold timers carry over.
        _left.HoldSeconds = _right.HoldSeconds = holdSeconds;
        _left.FallDbPerSecond = _right.FallDbPerSecond = fallDbPerSecond;
    }

    public float LeftLevel { get; private set; }
    public float RightLevel { get; private set; }
    public float LeftPeak => _left.Peak;
    public float RightPeak => _right.Peak;

    /// <summary>
    /// Updates from a stereo block; pass an empty right span for mono sources.
    /// </summary>
    public void Update(ReadOnlySpan<float> left, ReadOnlySpan<float> right, double elapsedSeconds, TimeSpan now, TimeSpan activityStampInterval)
    {
        var left01 = DbfsScale.Normalized(LevelMath.Rms(left));
        var leftPeak01 = DbfsScale.Normalized(LevelMath.SamplePeak(left));

        // An empty right span copies the left values, so a mono source drives both bars equally.
        var right01 = left01;
        var rightPeak01 = leftPeak01;
        if (!right.IsEmpty)
        {
            right01 = DbfsScale.Normalized(LevelMath.Rms(right));
            rightPeak01 = DbfsScale.Normalized(LevelMath.SamplePeak(right));
        }

        Apply(left01, right01, leftPeak01, rightPeak01, elapsedSeconds, now, activityStampInterval);
    }

    /// <summary>Applies pre-computed normalized values (one source may report mono).</summary>
    public void Apply(float l, float r, float lp, float rp, double elapsedSeconds, TimeSpan now, TimeSpan activityStampInterval)
    {
        // A near-silent right against a live left is a mono source: mirror the left.
        if (r < MonoFoldRightBelow && l > MonoFoldLeftAbove)
        {
            // Mirroring needs right RMS under 0.01 normalized (−59.4 dBFS) and left over 0.05 (−57
            // dBFS).
            r = l;
            rp = lp;
        }
        // The peak-hold trackers take the sample-peak values, while the bars show RMS.
        _left.Update(lp, elapsedSeconds);
        _right.Update(rp, elapsedSeconds);
        LeftLevel = l;
        RightLevel = r;
        if (l > ActivityThreshold || r > ActivityThreshold)
        {
            // The activity stamp moves at most once per interval.
            if (_lastActivityStamp is not { } last || now - last >= activityStampInterval)
            {
                _lastActivityStamp = now;
                LastActivityAt = now;
            }
        }
    }

    public void Reset()
    {
        _left.Reset();
        _right.Reset();
        // The activity stamp survives Reset.
        LeftLevel = RightLevel = 0;
    }
}
