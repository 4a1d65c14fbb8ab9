/*
 * OfferAsync checks whether calibration is possible, fills in the output delegates, asks the
 * operator to accept and then awaits the run. Attach places a HUD stack on the program monitor and
 * adds one progress card for each camera id that the PTZ service reports as probing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Controls;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>
/// The calibration start: explains what happens, asks the operator to accept
/// and then runs the calibration.
/// </summary>
internal static class CalibrationUi
{
    public static async Task OfferAsync(ShellViewModel shell, PtzCalibrationViewModel vm,
        XamlRoot root)
    {
        // When calibration is not possible the reason is shown briefly and no dialog opens.
        if (!vm.CanCalibrate)
        {
            shell.ShowTransient(vm.MenuTooltip);
            return;
        }

        // ??= keeps any delegates already assigned and fills in the hub's only when they are null,
        // before the run needs them.
        vm.TurnOutputsOff ??= PtzHub.TurnOutputsOff;
        vm.RestoreOutputs ??= PtzHub.RestoreOutputs;

        if (!await PtzUi.ConfirmAsync(root, vm.OfferTitle, vm.OfferMessage,
                vm.AcceptLabel))
        {
            shell.ShowTransient(vm.DeclinedMessage);
            return;
        }

        await vm.RunAsync();
    }
}

internal static class CalibrationOverlay
{
    /// <summary>
    /// A progress HUD on the program monitor for each camera whose calibration
    /// begins, added once per camera.
    /// </summary>
    public static void Attach(ShellViewModel shell)
    {
        // Without a program monitor or a PTZ service nothing is added and no handler is attached.
        if (ProgramMonitorHost.Current is not { } monitor
            || shell.Studio.Ptz is not { } ptz)
        {
            return;
        }

        // The HUD layer must take hit tests so the cards' Stop and Close pills receive clicks.
        monitor.HudLayer.IsHitTestVisible = true;
        var stack = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        monitor.HudLayer.Children.Add(stack);

        var shown = new HashSet<Guid>();
        ptz.CalibrationStepsChanged += () => monitor.DispatcherQueue.TryEnqueue(() =>
        {
            // A set's Add returns false for an id it already holds, so a camera gets one card
            // however often its steps change; cards are not removed here.
            if (ptz.ProbingSourceId is not { } id || !shown.Add(id))
            {
                return;
            }
            stack.Children.Add(new CalibrationProgressView(PtzHub.Calibration(ptz, id)));
        });
    }
}
