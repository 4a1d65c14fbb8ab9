/*
 * Lists previously used cameras that are missing and lets the operator keep or remove them one at
 * a time or all at once, and reset the saved names of offline cameras. The constructor creates and
 * refreshes the view model, and any change to its Missing collection queues a full Build on the
 * dispatcher. Removing all and resetting names go through ConfirmAsync, which runs the action only
 * after the dialog is confirmed. The view model is disposed when the control unloads.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// The review of previously used cameras that are no longer sending pictures: each with why it counts as stale,
/// kept or removed one at a time or all together, and the saved names of offline cameras reset.
/// </summary>
public sealed class StalePoolPane : UserControl
{
    private readonly CamerasPaneViewModel _vm;
    private readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(12) };

    public StalePoolPane(ShellViewModel shell)
    {
        _vm = new CamerasPaneViewModel(shell.Studio, CameraHub.Live, CameraHub.Commands);
        // The snapshot is assigned before the first refresh, as the cameras pane does.
        if (CameraHub.StaleSnapshot is { } snapshot) _vm.StaleSnapshot = snapshot;
        // Refresh runs after the snapshot is set, so the first list already reflects it.
        _vm.Refresh();
        Content = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _vm.Missing.CollectionChanged += (_, _) => DispatcherQueue?.TryEnqueue(Build);
        Unloaded += (_, _) => _vm.Dispose();
        Build();
    }

    private void Build()
    {
        _body.Children.Clear();
        // CanRemoveStale chooses between the empty caption and the list with its bulk buttons.
        if (!_vm.CanRemoveStale)
        {
            _body.Children.Add(Kit.Caption(L10n.Get("No previously used cameras are missing.")));
        }
        else
        {
            _body.Children.Add(Kit.Label(_vm.MissingTitle, 13, bold: true));
            _body.Children.Add(Kit.HStack(8,
                Kit.TextButton(L10n.Get("Keep All"), _vm.KeepAll),
                Kit.TextButton(L10n.Get("Remove All"), () => _ = ConfirmAsync(_vm.RemoveStaleTitle, _vm.RemoveStaleMessage, L10n.Get("Remove"), _vm.RemoveAll), accent: true)));
            foreach (var m in _vm.Missing)
                _body.Children.Add(Entry(m));
        }
        _body.Children.Add(Kit.Divider());
        // The button label reuses the dialog title with any trailing question marks trimmed. The
        // full title still heads the confirmation dialog.
        _body.Children.Add(Kit.TextButton(CamerasPaneViewModel.ResetStaleNamesTitle.TrimEnd('?'),
            () => _ = ConfirmAsync(CamerasPaneViewModel.ResetStaleNamesTitle, CamerasPaneViewModel.ResetStaleNamesMessage,
                L10n.Get("Reset"), () => _vm.ResetStaleNames())));
    }

    private UIElement Entry(MissingCameraRowViewModel m)
    {
        var texts = Kit.VStack(0, Kit.Label(m.Title, 12, bold: true));
        // The subtitle line is skipped when null or empty; the detail line is always shown.
        if (!string.IsNullOrEmpty(m.Subtitle)) texts.Children.Add(Kit.Caption(m.Subtitle, 10, 0.6));
        texts.Children.Add(Kit.Caption(m.Detail, 10, 0.6));
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(texts);
        // Keep and Remove act on this row's id directly, with no confirmation, unlike the bulk
        // Remove All.
        var buttons = Kit.HStack(6, Kit.TextButton(L10n.Get("Keep"), () => _vm.Keep(m.Id)),
            Kit.TextButton(L10n.Get("Remove"), () => _vm.Remove(m.Id), accent: true));
        Grid.SetColumn(buttons, 1);
        row.Children.Add(buttons);
        return row;
    }

    private async System.Threading.Tasks.Task ConfirmAsync(string title, string message, string confirm, Action confirmed)
    {
        // Without a XamlRoot the dialog cannot be shown, so the action is dropped rather than run
        // unconfirmed.
        if (XamlRoot is null) return;
        if (await Kit.Confirm(XamlRoot, title, message, confirm, L10n.Get("Cancel"), destructive: true))
            confirmed();
    }
}
