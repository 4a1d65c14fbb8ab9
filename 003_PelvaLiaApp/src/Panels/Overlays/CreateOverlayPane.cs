/*
 * Builds the create sheet in code: a title, a scrollable list of type rows, a name box and
 * Cancel/Create buttons, all backed by a CreateOverlayViewModel made from the shell. Text typed in
 * the box is copied into the view model's Name. Create is called from three places: the Enter key,
 * the Create button, and a double-tap on an enabled row. When the view model reports a
 * SelectedType change, the pane resets the name placeholder to the suggested name and rebuilds
 * every row, so the check mark and highlight follow the selection.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;
using Windows.UI;
using PelvaLia.Core.Localization;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>The Create-overlay sheet: the type catalogue with locked types
/// greyed, plus a name field. Locked types are shown disabled rather than
/// hidden so missing modules are discoverable.</summary>
public sealed class CreateOverlayPane : UserControl
{
    private static string L10n(string key) => PelvaLia.Core.Localization.L10n.Get(key);

    private readonly CreateOverlayViewModel _vm;
    private readonly StackPanel _types;
    private readonly TextBox _name;

    public CreateOverlayPane(ShellViewModel shell)
    {
        _vm = new CreateOverlayViewModel(shell, null);
        _types = new StackPanel { Spacing = 6 };
        _name = new TextBox { PlaceholderText = _vm.NamePlaceholder, FontSize = 14 };
        // Name is copied on every keystroke, so it is already current when Enter or the button
        // calls Create.
        _name.TextChanged += (_, _) => _vm.Name = _name.Text;
        _name.KeyDown += (_, e) =>
        {
            // Marking the event handled keeps the Enter press from being processed further after
            // Create runs.
            if (e.Key == Windows.System.VirtualKey.Enter) { _vm.Create(); e.Handled = true; }
        };
        var create = Kit.TextButton(L10n("Create"), () => _vm.Create(), accent: true);
        create.HorizontalAlignment = HorizontalAlignment.Stretch;
        var cancel = Kit.TextButton(L10n("Cancel"), _vm.Cancel);
        // Cancel sits on the left (dismissive), Create on the right.
        var actions = new Grid { ColumnSpacing = 8 };
        // Column 0 is auto-sized to fit Cancel, and column 1 is a star column, so the stretched
        // Create button fills the remaining width.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.Children.Add(cancel);
        Grid.SetColumn(create, 1);
        actions.Children.Add(create);

        var title = Kit.Label(_vm.Title, 20, bold: true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var typeLabel = Kit.Label(_vm.TypeSectionLabel, 10, true, 0.6);
        // The rows map to the RowDefinitions below: 0 is the title, 1 the type label, 2 the scroll
        // list, 3 the name section and 4 the actions. Only row 2 is a star row, so the list
        // absorbs any spare height.
        Grid.SetRow(typeLabel, 1);
        var scroll = new ScrollViewer { Content = _types, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 2);
        var nameSection = Kit.VStack(6, Kit.Label(_vm.NameSectionLabel, 10, true, 0.6), _name);
        Grid.SetRow(nameSection, 3);
        Grid.SetRow(actions, 4);

        Content = new Grid
        {
            Padding = new Thickness(16),
            RowSpacing = 14,
            RowDefinitions =
            {
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Auto },
                new() { Height = new GridLength(1, GridUnitType.Star) },
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Auto },
            },
            Children =
            {
                title,
                typeLabel,
                scroll,
                nameSection,
                actions,
            }
        };
        // The handler is attached before the first build below, and that explicit call fills the
        // list because no change event has fired yet.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CreateOverlayViewModel.SelectedType))
            {
                _name.PlaceholderText = _vm.SuggestedName;
                BuildTypes();
            }
        };
        _name.PlaceholderText = _vm.SuggestedName;
        BuildTypes();
    }

    private void BuildTypes()
    {
        // Each change of selection rebuilds the whole list from scratch. Clearing first prevents
        // duplicate rows, and the old borders are dropped together with their handlers.
        _types.Children.Clear();
        foreach (var row in _vm.Types)
        {
            var selected = row.Type == _vm.SelectedType;
            var content = Kit.VStack(2,
                Kit.Label(row.Name, 14, bold: true),
                new TextBlock { Text = row.Description, FontSize = 11, Opacity = 0.7,
                    TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
            var grid = new Grid { ColumnSpacing = 10 };
            // The fixed 26-pixel glyph column keeps the titles aligned across rows. The auto third
            // column stays empty unless the row is selected.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(Kit.Glyph(row.Glyph, 16));
            Grid.SetColumn(content, 1);
            grid.Children.Add(content);
            if (selected)
            {
                var check = Kit.Glyph("\uE73E", 14);
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);
            }

            // A selected row gets a thicker tinted border and a tinted background. An unselected
            // row has a grey border and a null background.
            var border = new Border
            {
                Child = grid,
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(selected ? 1.5 : 1),
                BorderBrush = selected ? Kit.Static("TintOverlaysBrush") : Kit.Hex("#808080", 50),
                Background = selected ? Kit.Hex("#2EC761", 46) : null,
                Opacity = row.IsEnabled ? 1 : 0.45,
            };
            // The tooltip is set whether or not the row is enabled.
            if (row.DisabledHelp != null) ToolTipService.SetToolTip(border, row.DisabledHelp);
            // Disabled rows get no tap handlers, so they can be seen but never selected.
            if (row.IsEnabled)
            {
                // A double-tap selects the row as well as creating the overlay.
                border.Tapped += (_, _) => _vm.SelectedType = row.Type;
                border.DoubleTapped += (_, _) =>
                {
                    // The selection is set first, so it holds this row's type when Create runs.
                    _vm.SelectedType = row.Type;
                    _vm.Create();
                };
            }
            _types.Children.Add(border);
        }
    }
}
