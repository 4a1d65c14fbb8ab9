/*
 * Shows one calibration as a bordered card: title, progress bar and Stop while it runs, then
 * status, verdict, per-step rows and Close once it finishes. The card collapses when the view
 * model is neither running nor finished. Every property change queues a full rebuild, and Build is
 * also passed to PtzUi.WhileLoaded together with PtzHub.StatusRefreshSeconds.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>
/// Progress while calibration runs and the result when it ends, in an HUD over
/// the program monitor.
/// </summary>
public sealed class CalibrationProgressView : UserControl
{
    private readonly PtzCalibrationViewModel _vm;
    private readonly StackPanel _root;

    public CalibrationProgressView(PtzCalibrationViewModel vm)
    {
        _root = new StackPanel
        {
            Spacing = 6,
            Padding = new Thickness(10),
        };
        _vm = vm;

        Content = new Border
        {
            Child = _root,
            CornerRadius = new CornerRadius(8),
            Background = PtzUi.Res("RecessBrush"),
            BorderBrush = PtzUi.Res("SeparatorBrush"),
            BorderThickness = new Thickness(1),
        };

        // The rebuild runs for any property change without checking which property it was.
        vm.PropertyChanged += (_, _) => DispatcherQueue?.TryEnqueue(Build);
        PtzUi.WhileLoaded(this, () => PtzHub.StatusRefreshSeconds(), Build);
        Build();
    }

    public bool IsVisibleNow => _vm.IsRunning || _vm.IsFinished;

    private void Build()
    {
        // Visibility is set before the early return, so a card that is no longer needed both
        // collapses and loses its children.
        Visibility = IsVisibleNow ? Visibility.Visible : Visibility.Collapsed;
        _root.Children.Clear();
        if (!IsVisibleNow)
        {
            return;
        }

        // Failed = cross, done = tick, otherwise the calibration's own mark.
        var icon = _vm.DidFail ? "\uE7BA" : _vm.IsFinished ? "\uE73E" : "\uE9A9";
        _root.Children.Add(PtzUi.Row(8,
            PtzUi.Icon(icon),
            PtzUi.Text(_vm.Title, 13, bold: true)));

        // Progress is on a 0 to 1 scale, so 0.25 fills a quarter of the 240-wide bar.
        _root.Children.Add(new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = _vm.Progress,
            Width = 240,
            HorizontalAlignment = HorizontalAlignment.Left,
        });

        if (_vm.StepLine.Length > 0)
        {
            _root.Children.Add(PtzUi.Text(_vm.StepLine, 11));
        }

        if (_vm.IsFinished)
        {
            if (_vm.StatusLine.Length > 0)
            {
                _root.Children.Add(PtzUi.Caption(_vm.StatusLine));
            }
            if (_vm.Verdict.Length > 0)
            {
                _root.Children.Add(PtzUi.Text(_vm.Verdict, 12, bold: true));
            }
            // Each step row shows the mark for its outcome, the localized step name and the view
            // model's detail text, dimmed.
            foreach (var step in _vm.Steps)
            {
                _root.Children.Add(PtzUi.Row(6,
                    PtzUi.Text(PtzCalibrationViewModel.Mark(step.Outcome), 12, bold: true),
                    PtzUi.Text(PtzText.Get(step.Name), 11, bold: true),
                    PtzUi.Text(_vm.StepDetail(step), 11, opacity: 0.7)));
            }
            _root.Children.Add(PtzUi.Pill(PtzText.Get("Close"), _vm.Close));
        }
        else
        {
            // While running, Stop takes the place of Close and carries the view model's tooltip.
            _root.Children.Add(PtzUi.Pill(PtzText.Get("Stop"), _vm.Stop,
                PtzCalibrationViewModel.StopTooltip, glyph: "\uE71A"));
        }
    }
}
