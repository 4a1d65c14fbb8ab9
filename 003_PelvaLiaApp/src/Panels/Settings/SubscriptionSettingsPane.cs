/*
 * Shows the subscription settings page: the plan, an optional renewal line and owned packs when a
 * subscription is active, or a no-subscription line otherwise. Below that come a Manage button
 * and, only when the view model allows it, a Refresh button. Like the feature-pack page, it
 * rebuilds the whole panel on every license change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Licensing;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Settings;

/// <summary>The Subscription settings route — migration notes §4.4.5.</summary>
public sealed class SubscriptionSettingsPane : UserControl
{
    private readonly SubscriptionSettingsViewModel _vm;
    private readonly LicenseService _license;
    private readonly StackPanel _body;
    /// <summary>
    /// Holds the message from the last refresh click and takes priority over the view model's
    /// RefreshMessage.
    /// </summary>
    private string? _message;

    public SubscriptionSettingsPane(Core.ViewModels.Shell.ShellViewModel shell)
    {
        _license = AppHost.Instance.License;
        _vm = new SubscriptionSettingsViewModel(_license);
        _body = Kit.VStack(12);
        _body.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(_body);

        Rebuild();

        var queue = DispatcherQueue;
        void OnChanged() => RecordingUi.Post(queue, Rebuild);
        _license.Changed += OnChanged;
        // The handler is removed on unload so the app-wide license service stops calling back into
        // this page.
        Unloaded += (_, _) => _license.Changed -= OnChanged;
    }

    private void Rebuild()
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Label(_vm.Title, 13, bold: true));
        _body.Children.Add(Kit.Divider());

        if (_vm.IsActive)
        {
            _body.Children.Add(Kit.Row(_vm.PlanLabel,
                Kit.Label(_vm.PlanName ?? string.Empty, 12), 90));
            // The renewal row is added only when the view model has a renewal value.
            if (_vm.RenewsOn is { } renews)
            {
                _body.Children.Add(Kit.Row(_vm.RenewsLabel, Kit.Label(renews, 12), 90));
            }
            _body.Children.Add(Kit.Caption(_vm.OwnedPacksLine));
        }
        else
        {
            _body.Children.Add(Kit.Label(_vm.NoSubscription, 12));
        }

        var buttons = Kit.HStack(8,
            Kit.TextButton(_vm.ManageButton, () => RecordingUi.OpenUrl(_vm.ManageUrl.ToString())));
        // When CanRefresh is false, only the Manage button appears.
        if (_vm.CanRefresh)
        {
            buttons.Children.Add(Kit.TextButton(_vm.RefreshButton, async () =>
            {
                _message = await _vm.RefreshAsync();
                Rebuild();
            }));
        }
        _body.Children.Add(buttons);

        // When both messages are null or empty, no caption is added.
        string? text = _message ?? _vm.RefreshMessage;
        if (!string.IsNullOrEmpty(text))
        {
            _body.Children.Add(Kit.Caption(text));
        }
    }
}
