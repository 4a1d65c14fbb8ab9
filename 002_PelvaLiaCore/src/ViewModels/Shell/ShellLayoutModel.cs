using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>A pure geometry plan for the shell's source/audio region.</summary>
/// <param name="TraySide">Which edge of the row the source tray docks on.</param>
/// <param name="AudioSide">Which edge of the row the audio controls sit on.</param>
/// <param name="AudioInOwnRow">Extended layout gives the audio controls their own row.</param>
/// <param name="AudioMeterWidth">Horizontal meter width (60 compact, 200 extended).</param>
/// <param name="ControlsRowHeight">Extra vertical room for the controls row
/// (105 * fontScale in the extended layout, 0 disables).</param>
public sealed record ShellLayoutPlan(
    Side TraySide,
    Side AudioSide,
    bool AudioInOwnRow,
    double AudioMeterWidth,
    double ControlsRowHeight);

/// <summary>
/// The shell's layout math, kept free of UI types so its geometry decisions are testable
/// without a panel.
/// </summary>
/// <remarks>
/// Mirrored puts both on the left with the compact 60px meter; Extended keeps the source
/// tray on the right with audio beside it, gives it its own row, widens the meter to 200
/// and grows the row with the font scale; Default is the tray on the right.
/// </remarks>
public static class ShellLayoutModel
{
    public static ShellLayoutPlan Plan(LayoutOption option, double fontScale)
    {
        // Zero or negative scales fall back to 1.0, keeping the extended row height positive; a
        // scale of 1.2 gives 105 * 1.2 = 126.
        fontScale = fontScale <= 0 ? 1.0 : fontScale;
        // Any value other than Mirrored or Extended, including an undefined enum value, gets the
        // default plan.
        return option switch
        {
            LayoutOption.Mirrored => new ShellLayoutPlan(
                Side.Left, Side.Left, AudioInOwnRow: false, AudioMeterWidth: 60, ControlsRowHeight: 0),
            LayoutOption.Extended => new ShellLayoutPlan(
                Side.Right, Side.Right, AudioInOwnRow: true, AudioMeterWidth: 200,
                ControlsRowHeight: 105 * fontScale),
            _ => new ShellLayoutPlan(
                Side.Right, Side.Right, AudioInOwnRow: false, AudioMeterWidth: 60, ControlsRowHeight: 0),
        };
    }

    /// <summary>
    /// One font-size step up or down: the stepped value is clamped into range and
    /// rounded to its nearest single decimal.
    /// </summary>
    public static double SteppedFontScale(double current, int direction)
    {
        var (minimum, maximum, step) = GeneralSettingsViewModel.FontScaleRange;
        // Direction multiplies the step, so 2 moves two steps and 0 only clamps and rounds.
        var stepped = current + direction * step;
        // Rounding removes floating drift from repeated steps; with a step of 0.1, 1.2 + 0.1 gives
        // 1.3000000000000003, kept as 1.3.
        return Math.Round(Math.Clamp(stepped, minimum, maximum), 1);
    }
}
