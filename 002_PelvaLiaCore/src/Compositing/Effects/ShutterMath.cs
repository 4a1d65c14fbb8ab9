using System;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The Shutter Angle knob's two judgment calls, as pure functions so they can
/// be proven rather than trusted — the Crash Zoom's discipline, on a control
/// that has to work on a clip this machine never saw.
/// </summary>
public static class ShutterMath
{
    /// <summary>
    /// BlendWeight clamps the angle to 180..360, so 270 weights the current frame 2/3. HoldFrames
    /// returns 1 at 179.5 or above, and for NaN. At 90 it returns 2, but never more than
    /// floor(cameraFps / minOutputFps).
    /// </summary>
    public const double NeutralAngle = 180; // the 180-degree shutter — "leave the look alone".
    /// <summary>
    /// SharpenAmount reaches 1 at this floor. 112.5 gives 0.5.
    /// </summary>
    public const double MinAngle = 45;      // the panel's slider floor.
    public const double MaxAngle = 360;

    /// <summary>
    /// The current frame's weight in the blend: 1 at or below the neutral angle,
    /// falling to one half at the widest angle.
    /// </summary>
    public static double BlendWeight(double angle)
        => NeutralAngle / Math.Min(MaxAngle, Math.Max(NeutralAngle, angle));

    /// <summary>
    /// The number of CAMERA frames each output frame stands for.
    ///
    /// The angle's share of the neutral shutter, capped so the output never
    /// falls below <paramref name="minOutputFps"/>. One at the neutral angle or
    /// when the camera rate is unknown, so the effect becomes a pass-through
    /// rather than slower.
    /// </summary>
    public static int HoldFrames(double angle, double cameraFps, double minOutputFps)
        => !(angle < 179.5) || !double.IsFinite(cameraFps) || cameraFps <= 0
            ? 1
            : Math.Max(1, Math.Min(
                (int)Math.Round(NeutralAngle / Math.Max(1, angle), MidpointRounding.AwayFromZero),
                (int)Math.Floor(cameraFps / Math.Max(1, minOutputFps))));

    /// <summary>
    /// How much the knob's unsharp pass adds. Max at the slider floor and zero
    /// at the neutral angle — an amount depending only on the angle, never on
    /// the measured motion, so no per-frame tracked state.
    /// </summary>
    public static double SharpenAmount(double angle)
        => angle < NeutralAngle
            ? Math.Min(1, Math.Max(0, (NeutralAngle - angle) / (NeutralAngle - MinAngle)))
            : 0;
    /// <summary>The convolution radius, held fixed. Only <see cref="SharpenAmount"/> may vary.</summary>
    public const double SharpenRadius = 1.5;
    /// <summary>The fixed centre weight.</summary>
    public const double SharpenGain = 1.6;
}

/// <summary>
/// The frame counter and measured frame rate the shutter knobs share, so that
/// both decide "the previous frame" from one implementation rather than from
/// two copies that have to stay in step.
/// </summary>
public sealed class ShutterFrameCadence
{
    /// <summary>
    /// _last and _interval stay null until the first and second frames, so MeasuredFps is null
    /// before two timestamps exist.
    /// </summary>
    private double? _last;
    private double? _interval;
    private const double Smoothing = 0.1;
    // An idle stretch would otherwise coalesce into one long frame in the
    // measurement and collapse the cadence the blend relies on.
    private const double StallFactor = 4;

    public int FrameIndex { get; private set; }
    public double? MeasuredFps => _interval is > 0 ? 1 / _interval.Value : null;

    /// <summary>
    /// Advance one STREAM FRAME. Exponential, not an accumulator: a long idle
    /// pause must lose its influence rather than dominate by size.
    /// </summary>
    public void NewFrame(double now)
    {
        if (_last is { } last)
        {
            var dt = now - last;
            // A duplicate or backward timestamp leaves the measurement alone but still counts the
            // frame.
            if (dt > 0)
            {
                // The first positive dt seeds the interval. After that a stall counts as at most 4
                // intervals, so a 1 s gap at 30 fps weighs as about 0.133 s.
                var clamped = Math.Min(dt, (_interval ?? dt) * StallFactor);
                // This moves 10% toward the sample: an interval of 0.0333 with a sample of 0.05
                // becomes 0.035.
                _interval = (_interval ?? clamped) + (clamped - (_interval ?? clamped)) * Smoothing;
            }
        }
        _last = now;
        // The first call makes this 1. With holdFrames 3, frames 3, 6 and 9 advance.
        FrameIndex++;
    }

    /// <summary>
    /// Whether the current frame shows the knob's previous output instead of a
    /// new one; every <paramref name="holdFrames"/>-th frame advances.
    /// </summary>
    public bool ShouldHold(int holdFrames) => holdFrames > 1 && FrameIndex % holdFrames != 0;
}
