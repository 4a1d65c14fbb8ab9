/*
 * Builds a profile management panel in code, with a header naming the active profile, a
 * single-selection list of profiles, and a footer holding icon buttons plus Load and Save buttons.
 * All data comes from a ProfilesViewModel created over the shell's studio. The pane rebuilds the
 * whole list in Refresh whenever the studio reports changed profiles or a loaded profile, and it
 * queues that rebuild on the pane's dispatcher. Selection is tracked by the Guid stored in each
 * ListViewItem's Tag, and buttons registered as needing a selection are enabled only while one
 * exists. Name prompts, confirmations and file pickers go through ProfileDialogs, and short status
 * messages go through the shell.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Profiles;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Panels;

namespace PelvaLia.App.Panels.Profiles;

/// <summary>
/// Profile management panel.
/// </summary>
public sealed class ProfilesPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly ProfilesViewModel _vm;
    private readonly ListView _list;
    private readonly TextBlock _active;
    private readonly TextBlock _empty;
    private readonly Button _load;
    private readonly Button _save;
    /// <summary>
    /// Buttons that act on the selected profile. Icon adds the selection-dependent icon buttons,
    /// the constructor adds Load and Save, and UpdateButtons enables or disables all of them
    /// together.
    /// </summary>
    private readonly List<Button> _needsSelection = new();

    public ProfilesPane(ShellViewModel shell)
    {
        _shell = shell;
        _vm = new ProfilesViewModel(shell.Studio);
        _list = new ListView { SelectionMode = ListViewSelectionMode.Single };
        _active = new TextBlock { FontSize = 12, Opacity = 0.75, TextTrimming = TextTrimming.CharacterEllipsis };
        _empty = new TextBlock
        {
            Text = L10n.Get("No Profiles") + "\n" + L10n.Get("Create a profile to save your scenes, overlays, and settings"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Margin = new Thickness(12),
        };

        // Content-area management actions (below list)
        var manage = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The last argument of Icon marks whether a button needs a selection. Create and import
        // work without one, so they are never disabled.
        manage.Children.Add(Icon("\uE710", L10n.Get("Create new profile from current state"), NewFromCurrent, false));
        manage.Children.Add(Icon("\uE8B5", L10n.Get("Import profile"), Import, false));
        // Each handler reads Selected again at click time and does nothing when it is null. This
        // check is in addition to the button being disabled.
        manage.Children.Add(Icon("\uEDE1", L10n.Get("Export profile"), () => { if (Selected is { } x) Export(x); }, true));
        manage.Children.Add(Icon("\uE8C8", L10n.Get("Duplicate profile"), () => { if (Selected is { } x) Select(_vm.Duplicate(x)); }, true));
        manage.Children.Add(Icon("\uE74D", L10n.Get("Delete profile"), () => { if (Selected is { } x) Delete(x); }, true));

        _load = new Button { Content = L10n.Get("Load") };
        _load.Click += (_, _) => { if (Selected is { } x) Load(x); };
        _save = new Button { Content = L10n.Get("Save"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        _save.Click += (_, _) => { if (Selected is { } x) SaveTo(x); };
        // Load and Save are registered here directly because they are not built through Icon.
        _needsSelection.Add(_load);
        _needsSelection.Add(_save);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        actions.Children.Add(_load);
        actions.Children.Add(_save);

        // Management actions on the left, Load/Save on the right
        var footer = new Grid { Padding = new Thickness(8), ColumnSpacing = 6 };
        // The star column takes the leftover width, which pushes the auto-sized Load/Save column
        // to the right edge.
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(manage);
        Grid.SetColumn(actions, 1);
        footer.Children.Add(actions);

        var grid = new Grid { MinHeight = 350 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // Active indicator
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });         // Footer
        var activeBar = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            Child = _active,
        };
        grid.Children.Add(activeBar);
        Grid.SetRow(_list, 1);
        grid.Children.Add(_list);
        // The empty message shares row 1 with the list and is drawn on top of it. Refresh shows it
        // only when the list has no items.
        Grid.SetRow(_empty, 1);
        grid.Children.Add(_empty);
        Grid.SetRow(footer, 2);
        grid.Children.Add(footer);
        Content = grid;

        _list.SelectionChanged += (_, _) => UpdateButtons();
        _list.DoubleTapped += (_, _) => { if (Selected is { } x) Load(x); };

        // Studio events never touch the UI directly; they only queue Refresh on the dispatcher.
        // Removing the local function later works because delegates with the same method and
        // target compare equal.
        void OnChanged() => DispatcherQueue.TryEnqueue(Refresh);

        Loaded += (_, _) =>
        {
            // Handlers are attached on Loaded and detached on Unloaded, so the studio holds no
            // reference to the pane while it is off screen. Calling Refresh on each Loaded picks
            // up any changes made while the pane was unloaded.
            shell.Studio.Profiles.ProfilesChanged += OnChanged;
            shell.Studio.ProfileLoaded += OnLoaded;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            shell.Studio.Profiles.ProfilesChanged -= OnChanged;
            shell.Studio.ProfileLoaded -= OnLoaded;
        };
    }

    /// <summary>
    /// The argument is ignored, because a load only changes which row is active and the whole list
    /// is rebuilt anyway.
    /// </summary>
    private void OnLoaded(LoadedProfile _)
        => DispatcherQueue.TryEnqueue(Refresh);

    /// <summary>
    /// Returns null when nothing is selected or when the Tag is not a Guid.
    /// </summary>
    private Guid? Selected => (_list.SelectedItem as ListViewItem)?.Tag is Guid id ? id : null;

    private Button Icon(string glyph, string tip, Action click, bool needsSelection)
    {
        var b = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 14 },
            Padding = new Thickness(8, 4, 8, 4),
        };
        ToolTipService.SetToolTip(b, tip);
        // The tooltip text is also used as the automation name, since the button's only content is
        // a glyph.
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => click();
        if (needsSelection) _needsSelection.Add(b);
        return b;
    }

    private void Refresh()
    {
        // The selection must be captured before Items.Clear, because clearing the items drops it.
        var keep = Selected;
        _active.Text = _vm.ActiveName is { } n ? L10n.Get("Active: %@", n) : L10n.Get("Profiles");

        _list.Items.Clear();
        foreach (var row in _vm.Rows) _list.Items.Add(Item(row));

        _empty.Visibility = _list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Restores the previous selection, or falls back to the active profile when there was
        // none. For example, if A was selected and B is active, A is reselected. If A has since
        // been deleted, keep is still non-null, so Select clears the selection instead of choosing
        // B.
        Select(keep ?? _vm.ActiveId);
        // Called explicitly so the button state matches the rebuilt list.
        UpdateButtons();
    }

    private void Select(Guid? id)
    {
        // A null id leaves the current selection untouched rather than clearing it.
        if (id is null) return;
        // If no item carries this Guid, FirstOrDefault returns null and the selection is cleared.
        _list.SelectedItem = _list.Items.OfType<ListViewItem>()
            .FirstOrDefault(item => item.Tag is Guid g && g == id);
    }

    private void UpdateButtons()
    {
        var on = Selected is not null;
        foreach (var b in _needsSelection) b.IsEnabled = on;
    }

    // ------------------------------------------------------------------ Item

    private ListViewItem Item(ProfileRow row)
    {
        var name = new TextBlock
        {
            Text = row.Name,
            FontSize = 13,
            FontWeight = row.IsActive ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var detail = new TextBlock { Text = row.Detail, FontSize = 11, Opacity = 0.65 };

        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(name);
        text.Children.Add(detail);

        var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(0, 4, 0, 4) };
        // A fixed 18-pixel column reserves room for the active checkmark, so names line up whether
        // or not a row is active.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (row.IsActive)
        {
            var mark = new FontIcon { Glyph = "\uE73E", FontSize = 12, Foreground = (Brush)Application.Current.Resources["LinkBrush"] };
            ToolTipService.SetToolTip(mark, L10n.Get("Active"));
            grid.Children.Add(mark);
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var menu = new MenuFlyout();
        // Context menu actions capture the row's own id, so they act on the right-clicked row
        // whatever the current selection is.
        Add(menu, L10n.Get("Load"), () => Load(row.Id));
        Add(menu, L10n.Get("Save Current to This Profile"), () => SaveTo(row.Id));
        menu.Items.Add(new MenuFlyoutSeparator());
        Add(menu, L10n.Get("Duplicate"), () => Select(_vm.Duplicate(row.Id)));
        Add(menu, L10n.Get("Rename..."), () => Rename(row));
        Add(menu, L10n.Get("Export..."), () => Export(row.Id));
        menu.Items.Add(new MenuFlyoutSeparator());
        var del = Add(menu, L10n.Get("Delete"), () => Delete(row.Id));
        // Delete is greyed out when the view model refuses it; Delete checks CanDelete again
        // before asking the user.
        del.IsEnabled = _vm.CanDelete(row.Id);

        // The Guid stored in Tag is what Selected and Select read.
        var item = new ListViewItem { Content = grid, Tag = row.Id };
        item.ContextFlyout = menu;
        return item;
    }

    /// <summary>
    /// Returns the item so the caller can adjust it, as Item does for Delete.
    /// </summary>
    private static MenuFlyoutItem Add(MenuFlyout menu, string text, Action click)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => click();
        menu.Items.Add(item);
        return item;
    }

    // ------------------------------------------------------------- Actions

    private void Load(Guid id)
    {
        // A failed load shows nothing. After a successful one, the message names the new active
        // profile, or uses an empty name if there is none.
        if (!_vm.Load(id)) return;
        _shell.ShowTransient(L10n.Get("Loaded profile “%@”", _vm.ActiveName ?? ""));
    }

    private void SaveTo(Guid id)
    {
        // SaveTo returns a message or null, and only a message is shown.
        if (_vm.SaveTo(id) is { } msg)
            _shell.ShowTransient(msg);
    }

    private async void NewFromCurrent()
    {
        // AskName yields null on cancel, in which case no profile is created; otherwise the new
        // profile's id is selected.
        if (await ProfileDialogs.AskName(XamlRoot,
                L10n.Get("New Profile"), L10n.Get("Create a new profile from the current state"),
                _vm.DefaultNewName, L10n.Get("Create")) is { } name)
        {
            Select(_vm.CreateFromCurrent(name));
        }
    }

    private async void Rename(ProfileRow row)
    {
        // Passes no subtitle and prefills the field with the current name.
        if (await ProfileDialogs.AskName(XamlRoot,
                L10n.Get("Rename Profile"), null, row.Name, L10n.Get("Rename")) is { } name)
        {
            _vm.Rename(row.Id, name);
        }
    }

    private async void Delete(Guid id)
    {
        // This check is needed because the footer Delete button is enabled by any selection, not
        // by CanDelete.
        if (!_vm.CanDelete(id)) return;
        // The name is used only in the confirmation text, and is empty if the id is no longer in
        // Rows.
        var name = _vm.Rows.FirstOrDefault(r => r.Id == id)?.Name ?? "";
        if (await ProfileDialogs.Confirm(XamlRoot,
                L10n.Get("Delete Profile?"),
                L10n.Get("“%@” will be deleted. This cannot be undone.", name),
                L10n.Get("Delete")))
        {
            _vm.Delete(id);
        }
    }

    private async void Export(Guid id)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(_vm.SuggestedExportName(id)),
        };
        picker.FileTypeChoices.Add(L10n.Get("PelvaLia Profile"), new List<string> { ".snapprofile" });
        ProfileDialogs.InitializePicker(picker);
        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the picker.
        if (file is null) return;
        try
        {
            // Export errors are shown in a dialog with their message instead of escaping this
            // async void method.
            _vm.Export(id, file.Path);
        }
        catch (Exception ex)
        {
            await ProfileDialogs.Info(XamlRoot, L10n.Get("Export Failed"),
                L10n.Get("Failed to export profile: %@", ex.Message));
        }
    }

    private async void Import()
    {
        var file = await ProfileDialogs.PickProfileFile();
        if (file is null) return;
        try
        {
            // Import returns the new profile's id, which is then selected. Any failure is reported
            // in the dialog below.
            Select(_vm.Import(file));
        }
        catch (Exception ex)
        {
            await ProfileDialogs.Info(XamlRoot, L10n.Get("Import Failed"),
                L10n.Get("Failed to import profile: %@", ex.Message));
        }
    }
}
