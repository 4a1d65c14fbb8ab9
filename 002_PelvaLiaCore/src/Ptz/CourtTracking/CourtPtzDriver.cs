namespace PelvaLia.Core.Ptz.CourtTracking;

/// <summary>
/// Which way to point so the play stays in frame as it moves, and how far to zoom so it 
/// stays big enough.
/// </summary>
/// <remarks>
/// Works in normalised rates only, so it can be tested without a camera.
/// </remarks>
public sealed class CourtPtzDriver
{
    /// <summary>Forget the previous command and the time of the last step.</summary>
    public void Reset()
    {
        // With no last time, the next step has zero elapsed time and a zero slew limit, so it
        // outputs all zeros.
        _previous = new CourtDriveOutput();
        _lastTime = null;
    }

    /// <summary>The horizontal angle a frame covers at these settings, as a fraction of <see cref="ReferenceFieldOfView"/>. A missing field of view counts as the reference, and zooming in narrows the angle.</summary>
    public double FieldScale(double? fieldOfView, double? zoomRatio)
    {
        // A zoom below 1 counts as 1. Example: a 43° field at 2× zoom gives 0.5 / 2 = 0.25.
        var angle = (fieldOfView.GetValueOrDefault(ReferenceFieldOfView) / ReferenceFieldOfView) / Math.Max(1, zoomRatio.GetValueOrDefault(1));
        return Math.Min(1, Math.Max(MinimumFieldScale, angle));
    }

    /// <param name="estimate">Where the play is, how wide it is, and whether it has been found at all.</param>
    public CourtDriveOutput Step(
        PlayEstimate estimate,
        double time,
        double? zoomRatio,
        double? fieldOfView,
        double frameAspect,
        CourtTrackingSettings s)
    {
        // A clock that goes backwards gives zero elapsed time, never a negative one.
        var elapsed = _lastTime is { } last ? Math.Max(0, time - last) : 0;
        _lastTime = time;

        // Nothing to point at: holding still is the safe answer.
        if (estimate.State == PlayState.Searching)
        {
            // Clearing the previous command makes the rates ramp up from zero once play is found
            // again.
            _previous = default;
            return _previous;
        }

        // Example: 2 per second over 0.05 s allows a change of 0.1 per step.
        var limit = Math.Max(0, s.SlewPerSecond) * elapsed;
        var scale = FieldScale(fieldOfView, zoomRatio);

        // Pan and tilt share one scale: the same horizontal angle subtends the same vertical one whatever the frame's shape, and that angle is exactly what FieldScale measures.
        var speed = Math.Min(1, Math.Max(0, s.MaxSpeed));
        var excessX = Excess(estimate.Target.X - 0.5, s.Deadband);
        // The sign is negated, so a target right of centre gives a negative pan. Example: X 0.7,
        // deadband 0.05, gain 2, scale 0.5 gives −0.15.
        var pan = excessX == 0 ? 0 : -Math.Min(speed, Math.Max(-speed, excessX * s.Gain * scale));
        var excessY = Excess(estimate.Target.Y - 0.5, s.TiltDeadband);

        // Tilt is followed only when enabled, and its error is divided by the frame's aspect.
        var tilt = excessY == 0 || !s.FollowTilt ? 0 : -Math.Min(speed, Math.Max(-speed, excessY * s.Gain * scale / Math.Max(0.1, frameAspect)));

        var zoom = 0d;
        if (estimate.Span > 0)
        {
            // Working in log space makes zooming in and out symmetric. Framing 0.5 with span 0.25
            // gives ln 2 ≈ 0.69, which zooms in.
            var logRatio = Math.Log(Math.Max(0.01, s.Framing) / estimate.Span);
            // A ZoomDeadband of 0.1 ignores ratios between 1/1.1 and 1.1.
            var excessZoom = Excess(logRatio, Math.Log(1 + Math.Max(0, s.ZoomDeadband)));
            zoom = Math.Min(s.ZoomMaxSpeed, Math.Max(-s.ZoomMaxSpeed, excessZoom * s.ZoomGain));

            // Stop zooming at the configured limits.
            if (zoomRatio is { } current)
            {
                // The limits apply only when the current zoom ratio is known.
                if (zoom > 0 && current >= s.MaxZoom) zoom = 0;
                if (zoom < 0 && current <= s.MinZoom) zoom = 0;
            }
        }

        // A zero target stops that axis at once; only non-zero rates are slewed.
        _previous = new CourtDriveOutput(
            pan == 0 ? 0f : Slew(pan, _previous.Pan, limit),
            tilt == 0 ? 0f : Slew(tilt, _previous.Tilt, limit),
            zoom == 0 ? 0f : Slew(zoom, _previous.Zoom, limit));

        return _previous;
    }

    /// <summary>The horizontal field of view, in degrees, that counts as a field scale of 1.</summary>
    public double ReferenceFieldOfView { get; set; } = 86;

    /// <summary>The smallest field scale used, so a narrow angle never shrinks the gain below this.</summary>
    public double MinimumFieldScale { get; set; } = 0.08;

    /// <summary>How far the error lies beyond the deadband, keeping its sign; 0 inside it.</summary>
    private static double Excess(double error, double deadband)
    {
        var magnitude = Math.Abs(error) - Math.Max(0, deadband);
        // Example: error −0.2 with deadband 0.05 gives −0.15.
        return magnitude <= 0 ? 0d : magnitude * (error < 0 ? -1 : 1);
    }

    /// <summary>Move towards the target rather than jumping to it, by at most <paramref name="limit"/> this step.</summary>
    private static float Slew(double target, float current, double limit)
    {
        var delta = target - current;
        // Example: target 0.5, current 0.1, limit 0.1 gives 0.2.
        return (float)(current + Math.Min(limit, Math.Max(-limit, delta)));
    }

    private CourtDriveOutput _previous;
    private double? _lastTime;
}
