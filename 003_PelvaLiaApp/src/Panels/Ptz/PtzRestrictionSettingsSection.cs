/*
 * Builds the movement restriction panel from a settings view model over the studio. Toggling the
 * main switch writes through and rebuilds the whole panel, so the allow-override switch appears or
 * disappears as ShowsAllowOverride changes.
 */
namespace PelvaLia.App.Panels.Ptz;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

using static PelvaLia.Core.ViewModels.Ptz.PtzText;

/// <summary>Movement restriction settings, with an override toggle when the view model offers one.</summary>
public sealed class PtzRestrictionSettingsSection : UserControl
{
    readonly PtzSettingsViewModel _vm;
    readonly StackPanel _root = new() { Spacing = 8 };

    public PtzRestrictionSettingsSection(ShellViewModel shell)
    {
        _vm = new PtzSettingsViewModel(shell.Studio);
        Content = _root;
        Build();
    }

    void Build()
    {
        // Build runs again on every main toggle, so clearing first keeps controls from being
        // duplicated.
        _root.Children.Clear();
        _root.Children.Add(PtzUi.Text(PtzSettingsViewModel.RestrictionTitle, size: 14, bold: true));
        var toggle = new ToggleSwitch { Header = PtzSettingsViewModel.RestrictionLabel, IsOn = _vm.RestrictionEnabled };
        // Rebuilding after the write makes ShowsAllowOverride be read again with the new setting.
        toggle.Toggled += (_, _) => { _vm.RestrictionEnabled = toggle.IsOn; Build(); };
        _root.Children.Add(toggle);
        _root.Children.Add(PtzUi.Caption(PtzSettingsViewModel.RestrictionCaption));

        if (!_vm.ShowsAllowOverride) return;
        var allow = new ToggleSwitch { Header = PtzSettingsViewModel.AllowOverrideLabel, IsOn = _vm.AllowOverride };
        // The override switch only writes through; it does not rebuild the panel.
        allow.Toggled += (_, _) => _vm.AllowOverride = allow.IsOn;
        _root.Children.Add(allow);
        _root.Children.Add(PtzUi.Caption(PtzSettingsViewModel.AllowOverrideCaption));
    }
}
