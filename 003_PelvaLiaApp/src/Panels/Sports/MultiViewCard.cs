/*
 * Builds the multiview card from SportsPaneViewModel: with no views it offers only a setup button,
 * otherwise an on-air toggle, an All Views choice and one pill per view, then any problem and
 * LeftOffNames captions. The settings action passed in serves both the setup and the edit buttons.
 */
namespace PelvaLia.App.Panels.Sports;

using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Sports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;

/// <summary>The Multiview card: the rendered mix, and which view is being watched.</summary>
sealed class MultiViewCard : SignatureCard
{
    readonly SportsPaneViewModel _vm;
    readonly Action _openSettings;

    public MultiViewCard(SportsPaneViewModel vm, Action openSettings)
    {
        _vm = vm;
        _openSettings = openSettings;
    }

    /// <summary>
    /// Live views are counted with ViewIsLive, so a view going live or dark changes the hash even
    /// when the number of views stays the same.
    /// </summary>
    protected override int Signature()
        => HashCode.Combine(_vm.MultiOnAir, _vm.Views.Count, _vm.SelectedView,
                            _vm.MultiProblem, _vm.Views.Count(_vm.ViewIsLive));

    protected override UIElement Build()
    {
        if (!_vm.HasViews)
            return Kit.VStack(8,
                Kit.Caption(_vm.MultiEmptyText, 11, opacity: 0.7),
                SportsUi.Pill(L10n.Get("Set Up Views…"), _openSettings));

        var panel = Kit.VStack(8);
        var flow = SportsUi.Flow();
        flow.Children.Add(SportsUi.Pill(_vm.MultiShowButton,
            () => { _vm.ToggleMulti(); Rebuild(); }, _vm.MultiOnAir));
        // Selecting null means all views; this pill is lit only while the mix is on air with no
        // single view chosen.
        flow.Children.Add(SportsUi.Pill(L10n.Get("All Views"),
            () => { _vm.SelectView(null); Rebuild(); },
            lit: _vm.MultiOnAir && _vm.SelectedView == null, enabled: _vm.MultiOnAir));
        foreach (var strip in _vm.Views)
        {
            var id = strip.Id;
            // A view's pill can be lit while disabled, since lit follows the selection alone but
            // enabled also needs the mix on air and the view live.
            flow.Children.Add(SportsUi.Pill(strip.Name,
                () => { _vm.SelectView(id); Rebuild(); },
                lit: _vm.SelectedView == id,
                enabled: _vm.MultiOnAir && _vm.ViewIsLive(strip)));
        }
        flow.Children.Add(SportsUi.Pill(L10n.Get("Edit Views…"), _openSettings));
        panel.Children.Add(flow);

        if (_vm.MultiProblem is { } problem)
            panel.Children.Add(RecordingUi.Colored(problem, "WarningBrush", 11, true));
        if (_vm.LeftOffNames is { } leftOff)
            panel.Children.Add(Kit.Caption(leftOff, 11, opacity: 0.7));
        return panel;
    }
}
