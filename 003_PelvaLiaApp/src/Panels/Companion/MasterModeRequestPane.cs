/*
 * Builds the pane that lists pending remote Master requests from the master-mode view model, with
 * a header and one bordered card per request. Each rebuild reads vm.Requests afresh and keeps no
 * state of its own between rebuilds. Deny and Grant pass the request's RequestId to the view model
 * and then call Queue.
 */
using PelvaLia.App.Panels.Cameras;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Companion;

/// <summary>
/// Master-mode request pane: the pending remote Master requests, each with Grant/Deny.
/// </summary>
public sealed class MasterModeRequestPane : CompanionPaneBase
{
    public MasterModeRequestPane(ShellViewModel shell) : base(shell, scroll: true) { }

    protected override void Rebuild()
    {
        var vm = CompanionHub.MasterViewModel(Shell);

        var icon = PanelCards.Icon("\uE7C9", 16);
        icon.Foreground = CompanionUi.Warning;
        // The title takes the star column and the close button the remaining column; with no
        // Master requests a fixed localized message replaces the title.
        var header = CompanionUi.TwoColumn(
            CompanionUi.Wrap(icon,
                CompanionUi.Text(vm.HasMasterRequests ? vm.MasterTitle : L10n.Get("No pending camera requests"))),
            CompanionUi.Btn("", () => Shell.Tray.Dismiss(), glyph: "\uE711"),
            new GridLength(1, GridUnitType.Star));
        Host.Children.Add(header);
        // Each row supplies its own display text, so this loop only lays out the camera label, the
        // request time and the info caption.
        foreach (var row in vm.Requests)
        {
            var card = new StackPanel { Spacing = 6 };
            card.Children.Add(CompanionUi.Text(row.Title, 13));
            card.Children.Add(CompanionUi.Wrap(CompanionUi.Text(L10n.Get("Camera:"), 12, false, 0.7), CompanionUi.Text(row.CameraLabel, 12)));
            card.Children.Add(CompanionUi.Wrap(CompanionUi.Text(L10n.Get("Request time:"), 12, false, 0.7), CompanionUi.Text(row.TimeText, 12, false)));
            card.Children.Add(CompanionUi.Caption(row.Info, 11, 0.85));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            // Both buttons capture this row's RequestId, so each card acts only on its own
            // request.
            actions.Children.Add(CompanionUi.Btn(L10n.Get("Deny"), () => { vm.Deny(row.RequestId); Queue(); }, CompanionUi.Danger));
            actions.Children.Add(CompanionUi.Btn(L10n.Get("Grant"), () => { vm.Grant(row.RequestId); Queue(); }, CompanionUi.Warning));
            card.Children.Add(actions);
            Host.Children.Add(new Border
            {
                Child = card, Padding = new Thickness(12), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                Background = PanelBrushes.Resolve("TileBrush"), BorderBrush = PanelBrushes.Resolve("TileBorderBrush")
            });
        }
    }
}
