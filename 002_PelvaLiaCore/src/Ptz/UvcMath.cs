namespace PelvaLia.Core.Ptz;

/// <summary>UVC speed shaping: sub-deadzone speed still moves (floor 1), clamped to the range.</summary>
public static class UvcMath
{
    public static int Relative(float speed, int maxSpeed)
    {
        // Zero speed or an empty range means no motion.
        if (speed == 0 || maxSpeed <= 0) return 0;
        // For example, with maxSpeed 10: 0.01 rounds to 0 and is floored to 1, 0.25 gives 2.5 and
        // rounds to 3, and 1.7 clamps to 10.
        int magnitude = Math.Clamp((int)MathF.Round(MathF.Abs(speed) * maxSpeed, MidpointRounding.AwayFromZero), 1, maxSpeed);
        return speed > 0 ? magnitude : -magnitude;
    }

    /// <summary>
    /// Translate a <see cref="PtzCommand"/> to native UVC camera-terminal calls. Commands with no
    /// UVC counterpart are ignored.
    /// </summary>
    public static void Apply(IUvcControl control, PtzCommand command)
    {
        // Commands with no matching case make no call on the control.
        switch (command)
        {
            case PtzCommand.PanTilt(float Pan, float Tilt): control.PanTilt(Pan, Tilt); break;
            case PtzCommand.Zoom(float Speed): control.Zoom(Speed); break;
            case PtzCommand.Focus(float Speed): control.Focus(Speed); break;
            case PtzCommand.Stop: control.Stop(); break;
            case PtzCommand.AutoFocus: control.AutoFocus(true); break;
            case PtzCommand.ManualFocus: control.AutoFocus(false); break;
            case PtzCommand.ExposureAuto: control.AutoExposure(); break;
            case PtzCommand.WhiteBalanceAuto: control.AutoWhiteBalance(true); break;
            case PtzCommand.WhiteBalanceLock: control.AutoWhiteBalance(false); break;
        }
    }
}
