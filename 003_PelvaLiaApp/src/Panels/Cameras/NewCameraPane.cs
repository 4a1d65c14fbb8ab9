/*
 * Shows the cameras that have just appeared as check boxes, then one check box per studio scene,
 * then Add and Not Now buttons that close the tray. Build recreates the whole body from the view
 * model each time, and every check box change calls it again, so all the shown states come from
 * the view model.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// Cameras that have just appeared: which of them to add, and to which scenes. Adding files them into the studio
/// and closes the surface; Not Now closes it and leaves them for later.
/// </summary>
public sealed class NewCameraPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly NewCameraDetectedViewModel _vm;
    private readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(12) };

    public NewCameraPane(ShellViewModel shell, IEnumerable<(Guid Device, string Name)> pending)
    {
        _shell = shell;
        _vm = new NewCameraDetectedViewModel(shell.Studio, pending);
        Content = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Build();
    }

    private void Build()
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Label(_vm.Title, 14, bold: true));
        foreach (var card in _vm.Cards)
        {
            var c = card;
            _body.Children.Add(Kit.Check(c.Name, c.IsChecked, on => { c.IsChecked = on; Build(); }));
        }

        _body.Children.Add(Kit.Divider());
        _body.Children.Add(Kit.Caption(L10n.Get("Add to these scenes")));
        foreach (var scene in _shell.Studio.Scenes)
        {
            var id = scene.Id;
            // The box's new value is ignored. ToggleScene flips the id, and the rebuild reads the
            // result back from SelectedSceneIds.
            _body.Children.Add(Kit.Check(scene.Name, _vm.SelectedSceneIds.Contains(id), _ => { _vm.ToggleScene(id); Build(); }));
        }

        // The tray closes only when AddSelected returns true; otherwise the pane stays open with
        // its selections.
        var add = Kit.TextButton(L10n.Get("Add"), () => { if (_vm.AddSelected()) _shell.Tray.Dismiss(); }, accent: true);
        // CanAdd is read only at build time, so it stays current only because every toggle
        // rebuilds.
        add.IsEnabled = _vm.CanAdd;
        _body.Children.Add(Kit.HStack(8, add, Kit.TextButton(L10n.Get("Not Now"), () => _shell.Tray.Dismiss())));
    }
}
