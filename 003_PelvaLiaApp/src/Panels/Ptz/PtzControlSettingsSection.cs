/*
 * Builds a settings panel with one slider per row exposed by a settings view model created over
 * the shell's studio. Each slider writes its value straight back to its row as it moves and
 * refreshes that row's value label, so there is no separate apply step.
 */
namespace PelvaLia.App.Panels.Ptz;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

using static PelvaLia.Core.ViewModels.Ptz.PtzText;

/// <summary>The PTZ control timing sliders, applied as they move.</summary>
public sealed class PtzControlSettingsSection : UserControl
{
    public PtzControlSettingsSection(ShellViewModel shell)
    {
        var vm = new PtzSettingsViewModel(shell.Studio);
        var root = new StackPanel { Spacing = 10 };
        root.Children.Add(PtzUi.Text(PtzSettingsViewModel.PtzControlTitle, size: 14, bold: true));
        foreach (var row in vm.Rows)
        {
            var valueLabel = PtzUi.Text(row.ValueText, size: 12, bold: true);
            var slider = new Slider
            {
                Minimum = row.Min, Maximum = row.Max, StepFrequency = row.Step, Value = row.Value,
            };
            // The new value is stored on the row before ValueText is reread, so the label shows
            // the row's own formatting of the stored value.
            slider.ValueChanged += (_, e) => { row.Value = e.NewValue; valueLabel.Text = row.ValueText; };

            // Header grid: the title fills the star column and the value label sits right-aligned
            // in the auto column.
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(PtzUi.Text(row.Title, size: 12));
            Grid.SetColumn(valueLabel, 1);
            header.Children.Add(valueLabel);

            // Each row stacks header, slider and caption.
            root.Children.Add(PtzUi.Column(2, header, slider, PtzUi.Caption(row.Caption, 11, 0.65)));
        }
        Content = root;
    }
}
