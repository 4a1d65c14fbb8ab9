using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;
using Windows.System;
using PelvaLia.App.Controls;

namespace PelvaLia.App.Panels.Overlays;

/// One-line lower third: type a name, hit Enter, chyron is on screen.
public sealed class QuickLowerThirdPane : UserControl
{
    private readonly QuickLowerThirdViewModel _vm;
    private readonly TextBox _line1;
    private readonly Button _show;

    public QuickLowerThirdPane(ShellViewModel shell)
    {
        _vm = new QuickLowerThirdViewModel(shell);

        _line1 = new() { PlaceholderText = _vm.Line1Placeholder, FontSize = 16, Text = _vm.Line1 };
        _line1.TextChanged += (_, _) => { _vm.Line1 = _line1.Text; Update(); };
        // Enter shows the lower third from the keyboard. Setting Handled stops the key from
        // reaching parent handlers.
        _line1.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { _vm.Show(); e.Handled = true; } };

        var line2 = Kit.Field(_vm.Line2Placeholder, _vm.Line2, v => _vm.Line2 = v);
        line2.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { _vm.Show(); e.Handled = true; } };

        var header = Kit.HStack(8, Kit.Glyph("\uE8D2", 16, Kit.Static("BrandPurpleBrush")),
            Kit.Label(_vm.Title, 15, true, 1));

        var style = Kit.Row(L10n.Get("Style"),
            Kit.Combo(_vm.Styles, _vm.Style, OverlayPresentation.StyleName, s => _vm.Style = s, 180));
        var scene = Kit.Row(L10n.Get("Show in scene"),
            Kit.Combo(_vm.Scenes, _vm.Scenes.FirstOrDefault(s => s.Id == _vm.SceneId),
                s => s.Name, s => _vm.SceneId = s.Id, 220));
        var transition = Kit.Row(L10n.Get("Transition"),
            Kit.Combo(_vm.Transitions, _vm.Transition, OverlayPresentation.TransitionName,
                t => _vm.Transition = t, 180));

        _show = Kit.TextButton(L10n.Get("Show Lower Third"), () => _vm.Show(), true);
        // The first column is a star-width spacer, so Cancel and Show sit at the right edge with
        // Show last.
        var actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var cancel = Kit.TextButton(L10n.Get("Cancel"), _vm.Cancel);
        Grid.SetColumn(cancel, 1);
        Grid.SetColumn(_show, 2);
        actions.Children.Add(cancel);
        actions.Children.Add(_show);

        var stack = Kit.VStack(12, header,
            Kit.Label(L10n.Get("Line 1"), 11, opacity: 0.7), _line1,
            Kit.Label(L10n.Get("Line 2 (optional)"), 11, opacity: 0.7), line2,
            Kit.Mono(_vm.Hint, 10, 0.6),
            style, scene, transition, actions);

        Content = new ScrollViewer { Padding = new(20), Content = stack };
        // This waits for Loaded because focus can only move to an element in the live tree.
        // SelectAll lets new typing replace any preset text.
        Loaded += (_, _) => { _line1.Focus(FocusState.Programmatic); _line1.SelectAll(); };
        // Sets the initial Show state, since TextChanged has not fired for the preset text.
        Update();
    }

    private void Update() => _show.IsEnabled = _vm.CanShow;
}
