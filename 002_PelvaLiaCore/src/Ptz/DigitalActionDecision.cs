namespace PelvaLia.Core.Ptz;

public static class DigitalActionDecision
{
    // Whether a push or pull runs as a digital crop rather than on the motor.
    public static bool RunsDigitally(
        bool isPushPull, bool canCrop, bool oneShotDigital,
        MovementRunsWith? actionOverride, DigitalActionMode cameraMode,
        bool motorRunsCleanly, bool mustBeQuiet) => isPushPull switch
        {
        // Only pushes and pulls can run digitally.
        false => false,
        // The trigger for one-shot motions is where it runs, nothing else.
        true when oneShotDigital => canCrop,
        _ => actionOverride switch
            {
            // The control deck always wins, on every camera.
            not null => actionOverride.Value == MovementRunsWith.Digital && canCrop,
            // Auto: each camera decides by its own mode.
            _ => cameraMode switch
                {
                DigitalActionMode.Motor => false,
                DigitalActionMode.Digital => canCrop,
                _ => canCrop && (!motorRunsCleanly || mustBeQuiet)
                }
            }
    };

    /// <summary>
    /// The minimum size is clamped to between 0.1 and 1, so the zoom always lands between 1 and 10:
    /// 0.25 gives 4, 0.05 gives 10, and 1.5 gives 1.
    /// </summary>
    public static double MaximumZoom(double minimumSize) => 1 / Math.Min(1, Math.Max(0.1, minimumSize));
}
