/*
 * Shows the scene list card, in which each row can be played, selected or edited. At the More
 * control level the card also gets a toolbar to add, duplicate and delete scenes, and the theme
 * and template cards appear. Row, property and level changes all go through Schedule, which merges
 * them into a single Render per dispatcher turn. Render reads everything from ScenesPaneViewModel
 * and rebuilds the body. Edit requests raised by the view model open the scene editor in the tray.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Scenes;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Scenes;

/// <summary>
/// The Scenes panel: every scene with play and edit, the selected scene's add / duplicate / delete, and the
/// themes and templates new scenes are made from. Editing opens the scene's editor in the tray.
/// </summary>
public sealed class ScenesPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly ScenesPaneViewModel _vm;
    private readonly TemplateCards _templates;
    private readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(8) };
    /// <summary>
    /// Set while a render is queued and cleared when it runs, so a burst of events queues only one
    /// render.
    /// </summary>
    private bool _scheduled;

    public ScenesPane(ShellViewModel shell)
    {
        _shell = shell;
        _vm = new ScenesPaneViewModel(shell.Studio, SceneHub.Activation, CameraHub.Live);
        _vm.EditRequested += id => _shell.Tray.Present(TraySurface.SceneEditor(id));
        // TemplateCards is given Schedule as its callback, so its changes re-render through the
        // same merging.
        _templates = new TemplateCards(shell, Schedule);
        Content = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _vm.Rows.CollectionChanged += (_, _) => Schedule();
        _vm.PropertyChanged += (_, _) => Schedule();
        _shell.Level.Changed += Schedule;
        // Level.Changed is a shell-wide event, so it is detached on Unloaded, and the view model
        // is disposed at the same time.
        Unloaded += (_, _) => { _shell.Level.Changed -= Schedule; _vm.Dispose(); };
        Render();
    }

    /// <summary>Many changes arrive together; one render per dispatcher turn.</summary>
    private void Schedule()
    {
        // Without a dispatcher nothing is queued and the flag stays false, so a later call can
        // still schedule a render.
        if (_scheduled || DispatcherQueue is null) return;
        _scheduled = true;
        // The flag is cleared before Render runs, so a change raised during Render queues one more
        // pass.
        DispatcherQueue.TryEnqueue(() => { _scheduled = false; Render(); });
    }

    private void Render()
    {
        // The level is read once per render and passed down, so rows, toolbar and cards all agree
        // on it.
        bool more = _shell.Level.IsVisible(ControlLevel.More);
        var tint = PanelBrushes.Static("TintScenesBrush");
        var list = Kit.VStack(4);
        foreach (var row in _vm.Rows) list.Children.Add(Row(row, more));
        if (!string.IsNullOrEmpty(_vm.ActivationMessage))
            list.Children.Add(Kit.Caption(_vm.ActivationMessage));
        if (more) list.Children.Add(ToolBar());

        _body.Children.Clear();
        _body.Children.Add(PanelCards.Card(L10n.Get("Scenes"), _vm.Subtitle(more), _vm.Summary, list, expanded: true, tint: tint));
        if (more)
        {
            _body.Children.Add(_templates.ThemesCard(tint));
            _body.Children.Add(_templates.TemplatesCard(tint));
        }
    }

    private UIElement Row(SceneRowViewModel row, bool more)
    {
        var play = Kit.IconButton(row.PlayGlyph, row.PlayTooltip, () => _vm.Activate(row.Id));
        play.Opacity = row.PlayOpacity;
        var name = Kit.Label(row.Name, 12, bold: row.IsActive);
        var texts = Kit.HStack(6, Kit.Glyph(row.IconGlyph, 12), name);
        if (row.Badge is { } badge) texts.Children.Add(Kit.Mono(badge, 10));
        if (row.HasMuteBadge) texts.Children.Add(Kit.Glyph("\uE74F", 11));
        if (row.ShowsLockGlyph) texts.Children.Add(Kit.Glyph("\uE72E", 11));
        if (row.HasShortcut) texts.Children.Add(Kit.Mono(row.ShortcutText, 10));

        var grid = new Grid { ColumnSpacing = 6, Padding = new Thickness(4, 2, 4, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(play);
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        if (more)
        {
            var edit = Kit.IconButton("\uE70F", row.EditTooltip, () => _vm.Edit(row.Id));
            Grid.SetColumn(edit, 2);
            grid.Children.Add(edit);
        }
        if (row.IsSelected) grid.Background = Kit.Static("RaisedBrush");
        // The tile tooltip is built for the current level.
        ToolTipService.SetToolTip(grid, row.TileTooltip(more));
        grid.Tapped += (_, _) => _vm.Select(row.Id);
        // A single tap only selects the scene; a double tap selects it and opens its editor.
        grid.DoubleTapped += (_, _) => _vm.SelectAndEdit(row.Id);
        return grid;
    }

    // ToolBar: add · duplicate · delete the selected scene.
    private UIElement ToolBar()
    {
        // The new scene's id is passed to SelectAndEdit, so the new scene is selected and its
        // editor opens.
        var add = Kit.IconButton("\uE710", L10n.Get("New scene"), () => _vm.SelectAndEdit(_vm.AddScene().Id));
        var duplicate = Kit.IconButton("\uE8C8", L10n.Get("Duplicate scene"), () => _vm.DuplicateSelected());
        var delete = Kit.IconButton("\uE74D", L10n.Get("Delete scene"), () => _ = DeleteAsync());
        // Duplicate needs only a selection; delete follows its own rule, CanDeleteSelected.
        duplicate.IsEnabled = _vm.HasSelection;
        delete.IsEnabled = _vm.CanDeleteSelected;
        return Kit.HStack(6, add, duplicate, delete);
    }

    private async System.Threading.Tasks.Task DeleteAsync()
    {
        // Nothing happens without a selected scene or a XamlRoot. The scene's name is passed to
        // the dialog title.
        if (_vm.SelectedScene is not { } scene || XamlRoot is null) return;
        if (await Kit.Confirm(XamlRoot, L10n.Get("Delete %@?", scene.Name), L10n.Get("This cannot be undone."),
                L10n.Get("Delete"), L10n.Get("Cancel"), destructive: true))
            _vm.DeleteSelected();
    }
}
