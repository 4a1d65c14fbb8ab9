/*
 * Builds one camera's detail page from a CameraDetailViewModel. The page has a top section of
 * editable settings and live status, followed by the camera's Look and movement sections, which
 * are created once in the constructor and never rebuilt. Every PropertyChanged from the view model
 * queues a full Build on the UI dispatcher. Build clears and recreates the top section, so each
 * control reads its state fresh from the view model and writes its changes straight back to it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// One camera's page: its name, group and number, the program override, whether the auto-switcher may always pick
/// it, and its live status. Rebuilt whenever the view model changes.
/// </summary>
public sealed class CameraDetailPane : UserControl
{
    /// <summary>
    /// The shell supplies the studio for the view models and the tray that the back button
    /// presents.
    /// </summary>
    private readonly ShellViewModel _shell;
    private readonly CameraDetailViewModel _vm;
    /// <summary>
    /// Build clears only this panel. The Look and movement sections sit beside it in the scroll
    /// content and keep their state across rebuilds.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 10, Padding = new Thickness(12) };

    public CameraDetailPane(ShellViewModel shell, Guid cameraId)
    {
        _shell = shell;
        _vm = new CameraDetailViewModel(shell.Studio, CameraHub.Live, CameraHub.Commands, cameraId);
        // The camera's movement (pan, tilt, zoom, presets) sits under the page, built once.
        var movement = new PelvaLia.App.Panels.Ptz.CameraMovementTab(shell, cameraId) { Margin = new Thickness(12, 0, 12, 12) };
        // The camera's Look (color, exposure, image adjustments), saved to the camera's settings entry.
        var picture = new CameraPictureViewModel(shell.Studio, cameraId, shell.ModuleUnlocked);
        // When the module is locked, the section shows only the locked caption in place of the
        // effects editor. The check runs once here, so unlocking later does not change this
        // section.
        var look = Kit.VStack(8, Kit.Label(CameraPictureViewModel.LookTitle, 13, bold: true), Kit.Caption(CameraPictureViewModel.LookSubtitle),
            picture.IsUnlocked ? VisualEffectsPanel.Build(picture.Effects, picture.Edit, shell) : Kit.Caption(CameraPictureViewModel.LockedText));
        look.Margin = new Thickness(12, 0, 12, 12);
        Content = new ScrollViewer { Content = new StackPanel { Children = { _body, look, movement } }, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Build is queued on the dispatcher rather than run in the handler. While DispatcherQueue
        // is null, the null-conditional call skips the rebuild.
        _vm.PropertyChanged += (_, _) => DispatcherQueue?.TryEnqueue(Build);
        Build();
    }

    private void Build()
    {
        _body.Children.Clear();
        var back = Kit.TextButton(_vm.BackText, () => _shell.Tray.Present(TraySurface.Panel(PanelType.Cameras)), tip: _vm.BackTooltip);
        _body.Children.Add(Kit.HStack(8, back, Kit.Label(_vm.Reference, 15, bold: true)));
        _body.Children.Add(Kit.Caption(_vm.Subtitle));

        // Name: typed into the draft, saved on Return or when the box loses focus.
        var name = new TextBox { PlaceholderText = _vm.NamePlaceholder, Text = _vm.NameDraft };
        ToolTipService.SetToolTip(name, CameraDetailViewModel.NameTooltip);
        // Each keystroke updates only the draft. The name is saved by CommitName, from Return or
        // from losing focus, so both paths may run for the same edit.
        name.TextChanged += (_, _) => _vm.NameDraft = name.Text;
        name.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) _vm.CommitName(); };
        name.LostFocus += (_, _) => _vm.CommitName();
        _body.Children.Add(Kit.Row(L10n.Get("Name"), name, 80));

        var groups = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (var g in _vm.Groups)
        {
            // Copied into a local so each button's lambda keeps its own group.
            var choice = g.Group;
            groups.Children.Add(Kit.TextButton(g.Label, () => _vm.ChooseGroup(choice), accent: g.IsSelected));
        }
        _body.Children.Add(Kit.Row(L10n.Get("Group"), groups, 80));

        var numbers = new WrapFlow { HorizontalSpacing = 4, VerticalSpacing = 4 };
        foreach (var n in _vm.Numbers)
        {
            int number = n.Number;
            var b = Kit.TextButton(number.ToString(), () => _vm.ChooseNumber(number), accent: n.IsSelected);
            // A disabled number stays listed but cannot be clicked.
            b.IsEnabled = !n.IsDisabled;
            numbers.Children.Add(b);
        }
        _body.Children.Add(Kit.Row(L10n.Get("Number"), numbers, 80));

        _body.Children.Add(Kit.Divider());
        _body.Children.Add(Kit.TextButton(_vm.OverrideButtonText, _vm.ToggleOverride, accent: _vm.IsOverride));
        _body.Children.Add(Kit.Toggle(L10n.Get("Always available"), _vm.AlwaysAvailable, on => _vm.AlwaysAvailable = on,
            CameraDetailViewModel.AlwaysAvailableTooltip));
        _body.Children.Add(Kit.Toggle(L10n.Get("Eligible when its zone is empty"), _vm.EligibleWhenZoneEmpty,
            on => _vm.EligibleWhenZoneEmpty = on, CameraDetailViewModel.EligibleWhenZoneEmptyTooltip));
        _body.Children.Add(Kit.Toggle(L10n.Get("Graphic content"), _vm.IsGraphicContent, on => _vm.IsGraphicContent = on));

        _body.Children.Add(Kit.Divider());
        _body.Children.Add(Kit.HStack(12,
            Kit.Label(_vm.StatusText, 12, bold: true),
            Kit.Mono(_vm.FpsText + " fps", 11),
            Kit.Mono(_vm.FormatText, 11)));
        // The reason line is added only when the health reason is a non-empty string; null and
        // empty both leave it out.
        if (_vm.HealthReason is { Length: > 0 } reason) _body.Children.Add(Kit.Caption(reason));
    }
}
