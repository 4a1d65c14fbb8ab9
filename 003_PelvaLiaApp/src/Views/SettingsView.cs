/*
 * Builds a settings screen in code, with a search box and a list of pane rows on the left and a
 * content area on the right. The right side shows either the selected pane or the search results.
 * Selecting a sidebar row runs Show, which uses a module-registered body or a built-in one and
 * wraps it in a titled, scrolling page. Typing a query rebuilds the content as result buttons and
 * dims rows that don't match. Opening a result selects its pane, then searches the visual tree on
 * the dispatcher to scroll to its label and briefly highlight it. _landOn and _skipNextEmpty
 * coordinate the handlers so that clearing the query during a landing does not overwrite the
 * landed pane.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Shell;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Views;

/// <summary>
/// The Settings panes: a generated sidebar from the pane model, min-level hiding,
/// and a search palette with grouped results that land on their control.
/// </summary>
public sealed class SettingsView : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly ListView _sidebar = new() { SelectionMode = ListViewSelectionMode.Single, Width = 190 };
    private readonly ContentControl _body = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly TextBox _search = new() { PlaceholderText = L10n.Get("Search Settings"), Margin = new Thickness(6, 6, 6, 4) };
    /// <summary>
    /// Indexed in step with _sidebar.Items: both are filled in the same loop, and the handlers use
    /// SelectedIndex to index this list. It is assigned only in the constructor, so the rows
    /// reflect the level at construction.
    /// </summary>
    private List<SettingsPane> _panes = [];
    /// <summary>
    /// Non-null only while Open changes the selection, so the selection handler shows the pane
    /// instead of treating the change as a user click that should clear the query.
    /// </summary>
    private string? _landOn;
    /// <summary>
    /// Set by Open just before it clears the query, so the empty-query OnSearch call that follows
    /// returns without reshowing the pane; that call resets it.
    /// </summary>
    private bool _skipNextEmpty;

    public SettingsView(ShellViewModel shell)
    {
        _shell = shell;

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Sidebar: search box + generated rows — on the toolbox surface (sidebars are chrome).
        var side = new Grid { Width = 190 };
        side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        side.Children.Add(_search);
        Grid.SetRow(_sidebar, 1);
        side.Children.Add(_sidebar);
        root.Children.Add(side);

        _search.TextChanged += (_, _) => OnSearch();
        _search.KeyDown += (_, e) =>
        {
            // Clearing the text goes through TextChanged, so OnSearch's empty path restores the
            // rows and the pane. Enter recomputes the results from the current text and opens the
            // first entry.
            if (e.Key == Windows.System.VirtualKey.Escape) { _search.Text = ""; return; }
            if (e.Key == Windows.System.VirtualKey.Enter && SearchResults().Entries is { Count: > 0 } r)
                Open(r[0]);
        };

        Grid.SetColumn(_body, 1);
        root.Children.Add(_body);
        Content = root;

        // The panes shown at the current level, sorted by localized title for display.
        _panes = [.. SettingsPanes.SortedByTitle(SettingsPanes.Shown(shell.Level.Effective, false), t => L10n.Get(t))];
        foreach (var p in _panes)
            _sidebar.Items.Add(Row(p));

        // Land on .general — or the surface the pane was opened from (settings.{tab}).
        string wanted = TabFromSurface(shell.Tray.Current?.Id);
        // FindIndex gives -1 when the wanted pane is not shown at this level, and Math.Max turns
        // that into 0, the first row in sorted order.
        int first = Math.Max(0, _panes.FindIndex(p => p.Id == wanted));
        _sidebar.SelectionChanged += (_, _) =>
        {
            if (_sidebar.SelectedIndex < 0) return;
            // A pane row clears the search; a landing from a search result clears it itself.
            if (_landOn == null && _search.Text.Length > 0) { _search.Text = ""; return; }
            Show(_panes[_sidebar.SelectedIndex]);
        };
        // Set after the handler is attached, so the initial pane is shown through that handler.
        _sidebar.SelectedIndex = first;
    }

    /// <summary>
    /// Example: "settings.display" gives "display". Null, "settings.default", or an id without the
    /// prefix gives "general".
    /// </summary>
    private static string TabFromSurface(string? id) =>
        id is not null && id.StartsWith("settings.", StringComparison.Ordinal) && id != "settings.default"
            ? id["settings.".Length..] : "general";

    private static UIElement Row(SettingsPane p) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        Padding = new Thickness(0, 6, 0, 6),
        Children =
        {
            new FontIcon { Glyph = p.Glyph, FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["IconFont"], FontSize = 16 },
            new TextBlock { Text = L10n.Get(p.Title), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    private void Show(SettingsPane p)
    {
        // The module-registered body, when one owns this pane; the panes
        // inside today's assembly otherwise.
        UIElement? registered = SettingsPaneRegistry.Create(p.Id, _shell);
        // A registered body takes precedence even for "general" and "license"; panes with no
        // registered or built-in body get the placeholder.
        UIElement body = registered ?? (p.Id switch
        {
            "general" => General(),
            "license" => new LicenseView(AppHost.Instance.License, null),
            _ => Placeholder(p),
        });

        var page = new StackPanel { Padding = new Thickness(16, 8, 16, 8), Spacing = 10 };
        page.Children.Add(new TextBlock { Text = L10n.Get(p.Title), FontSize = 20, FontWeight = FontWeights.SemiBold,
                                   TextWrapping = TextWrapping.Wrap });
        page.Children.Add(new TextBlock { Text = L10n.Get(p.Subtitle), Opacity = 0.7, TextWrapping = TextWrapping.WrapWholeWords });
        page.Children.Add(body);

        // Replacing the whole content also discards any results page that was showing.
        _body.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // ---- search (SettingsSearchIndex) ------------------------------------

    private SettingsSearchResult SearchResults() =>
        SettingsSearchIndex.Search(_search.Text, _shell.Level.Effective);

    private void OnSearch()
    {
        // The emptiness test uses the trimmed text, so whitespace alone counts as cleared; the
        // search itself receives the untrimmed text.
        string query = _search.Text.Trim();
        if (query.Length == 0)
        {
            // The query is GONE (Escape, or selecting a sidebar pane cleared it) — restore the
            // pane. (A landing clears the query itself and shows its own pane.)
            if (_skipNextEmpty) { _skipNextEmpty = false; return; }
            foreach (var row in _sidebar.Items.OfType<UIElement>()) row.Opacity = 1;
            if (_sidebar.SelectedIndex >= 0) Show(_panes[_sidebar.SelectedIndex]);
            return;
        }

        var results = SearchResults();

        // Sidebar results: matching panes stay bright, the rest dim.
        var matchingPanes = results.Entries.Select(e => e.PaneId).ToHashSet();
        // Bounded by both counts. A row stays at full opacity if any result entry belongs to its
        // pane, otherwise it drops to 0.4.
        for (int i = 0; i < _panes.Count && i < _sidebar.Items.Count; i++)
            if (_sidebar.Items[i] is UIElement row) row.Opacity = matchingPanes.Contains(_panes[i].Id) ? 1 : 0.4;

        // Content: grouped rows, each landing on its control.
        var page = new StackPanel { Padding = new Thickness(16, 8, 16, 8), Spacing = 4 };
        if (results.SpellingNotice is { } notice)
            page.Children.Add(new TextBlock { Text = notice, Opacity = 0.7, FontStyle = Windows.UI.Text.FontStyle.Italic });

        if (results.Entries.Count == 0)
            page.Children.Add(new TextBlock
            {
                Text = L10n.Get("No settings match “%@”.", query),
                Opacity = 0.7, TextWrapping = TextWrapping.WrapWholeWords,
            });

        // At most 80 result buttons are built; Enter in the search box still opens entry 0.
        foreach (var e in results.Entries.Take(80))
        {
            var stack = new StackPanel { Spacing = 1 };
            stack.Children.Add(new TextBlock { Text = L10n.Get(e.Label), FontWeight = FontWeights.SemiBold,
                                               TextWrapping = TextWrapping.WrapWholeWords });
            stack.Children.Add(new TextBlock { Text = e.Location, FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            if (e.Blurb.Length > 0)
                stack.Children.Add(new TextBlock { Text = L10n.Get(e.Blurb), FontSize = 11, Opacity = 0.6,
                                                   TextWrapping = TextWrapping.WrapWholeWords });
            var row = new Button { Content = stack, HorizontalAlignment = HorizontalAlignment.Stretch,
                                   HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6, 10, 6) };
            row.Click += (_, _) => Open(e);
            page.Children.Add(row);
        }

        _body.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void Open(SettingsSearchEntry entry)
    {
        // Land on the control: switch to its pane, then scroll the labeled control into view and
        // flash it. Targets are the App's resource labels.
        int i = _panes.FindIndex(p => p.Id == entry.PaneId);
        // An entry whose pane is not in the sidebar (not shown at this level) opens nothing.
        if (i < 0) return;

        _landOn = entry.Target;
        string? group = entry.Group.Length > 0 ? L10n.Get(entry.Group) : null;
        // The skip flag is raised only when text is actually cleared, pairing it with that one
        // empty-query OnSearch call that consumes it.
        if (_search.Text.Length > 0) { _skipNextEmpty = true; _search.Text = ""; }
        foreach (var row in _sidebar.Items.OfType<UIElement>()) row.Opacity = 1;
        // If the pane is already selected, setting SelectedIndex would not change the selection,
        // so Show is called directly to replace the results page.
        if (_sidebar.SelectedIndex == i) Show(_panes[i]);
        else _sidebar.SelectedIndex = i;

        // The pane builds after the row's SelectionChanged lands — give it a beat before
        // hunting the labeled control.
        string target = _landOn!;
        _landOn = null;
        int tries = 0;
        // Pick runs at low priority, after the new page has had a chance to be built. It tries at
        // most four times in total and then gives up silently.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, Pick);

        void Pick()
        {
            if (_body.Content is not FrameworkElement page) return;
            // The hunt falls back to the section's group label — landing at the group beats
            // landing nowhere at all.
            var hit = Find(page, target) ?? (group is null ? null : Find(page, group));
            if (hit is null)
            {
                if (++tries < 4) DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, Pick);
                return;
            }
            // A ratio of 0.1 places the label near the top of the viewport rather than centered.
            hit.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.1, AnimationDesired = true });
            // The original brush is saved, and a one-shot two-second timer restores it after the
            // accent flash.
            var before = hit.Foreground;
            hit.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
            var t = DispatcherQueue.CreateTimer();
            t.Interval = TimeSpan.FromSeconds(2);
            t.IsRepeating = false;
            t.Tick += (_, _) => hit.Foreground = before;
            t.Start();
        }
    }

    /// <summary>
    /// Breadth-first walk of the visual tree; the first match found is the shallowest. Text is
    /// compared trimmed and case-insensitively, and null means no match.
    /// </summary>
    private static TextBlock? Find(DependencyObject root, string text)
    {
        var q = new Queue<DependencyObject>();
        q.Enqueue(root);
        while (q.Count > 0)
        {
            var o = q.Dequeue();
            if (o is TextBlock tb && string.Equals(tb.Text.Trim(), text, StringComparison.OrdinalIgnoreCase)) return tb;
            int n = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(o);
            for (int j = 0; j < n; j++) q.Enqueue(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(o, j));
        }
        return null;
    }

    private static UIElement Placeholder(SettingsPane p) => new TextBlock
    {
        Text = $"This pane arrives with its module ({p.OwnerSpec}).",
        Opacity = 0.7, TextWrapping = TextWrapping.WrapWholeWords,
    };

    /// <summary>
    /// Each control changes settings through the shell rather than writing them: appearance and
    /// pause use router commands, the theme uses SetStyle, and the level uses TrySet. Every initial
    /// value is set before its handler is attached, so building the pane runs no commands.
    /// </summary>
    private UIElement General()
    {
        var c = _shell.Studio.Settings;
        var root = new StackPanel { Spacing = 14 };

        // Appearance — the working Dark/Day/Automatic commands.
        var appearance = new RadioButtons { Header = L10n.Get("Appearance") };
        appearance.Items.Add(L10n.Get("Dark"));
        appearance.Items.Add(L10n.Get("Day"));
        appearance.Items.Add(L10n.Get("Automatic"));
        // Any value other than Dark or Day selects Automatic.
        appearance.SelectedIndex = c.ThemeAppearance switch
        {
            ThemeAppearance.Dark => 0, ThemeAppearance.Day => 1, _ => 2,
        };
        appearance.SelectionChanged += (_, _) =>
        {
            string cmd = appearance.SelectedIndex switch { 0 => "view.appearance.dark", 1 => "view.appearance.day", _ => "view.appearance.automatic" };
            _shell.Router.Execute(cmd);
        };
        root.Children.Add(appearance);

        // Look — a dropdown of themes; the first entry of each family names the family.
        var look = new ComboBox { Header = L10n.Get("Theme"), MinWidth = 260 };
        string? lastFamily = null;
        foreach (var (style, title, family) in ThemePalettes.Looks)
        {
            var item = new ComboBoxItem
            {
                Content = family == lastFamily ? L10n.Get(title) : L10n.Get(title) + "    · " + L10n.Get(family),
                Tag = style,
            };
            lastFamily = family;
            look.Items.Add(item);
            // If no look matches the current style, the box starts with nothing selected.
            if (style == c.UiStyle) look.SelectedItem = item;
        }
        look.SelectionChanged += (_, _) =>
        {
            // The comparison with the current style stops a selection of the active look from
            // reapplying it.
            if (look.SelectedItem is ComboBoxItem { Tag: UIStyle style } && style != _shell.Studio.Settings.UiStyle)
                _shell.SetStyle(style);
        };
        root.Children.Add(look);

        // Controls — the three Tools & Tabs levels, applied the same way.
        var levels = new RadioButtons { Header = L10n.Get("Controls") };
        levels.Items.Add(L10n.Get("Basic"));
        levels.Items.Add(L10n.Get("More"));
        levels.Items.Add(L10n.Get("Full"));
        // The index and ControlLevel are cast directly to each other, so the item order is the
        // enum's numeric order.
        levels.SelectedIndex = (int)_shell.Level.Saved;
        levels.SelectionChanged += (_, _) =>
        {
            // This guard also stops re-entry: reverting the selection below raises
            // SelectionChanged again with the saved value, which returns here.
            if (levels.SelectedIndex < 0 || levels.SelectedIndex == (int)_shell.Level.Saved) return;
            if (!_shell.Level.TrySet((ControlLevel)levels.SelectedIndex))
                levels.SelectedIndex = (int)_shell.Level.Saved;   // a Full→lower switch asked, and was cancelled
        };
        root.Children.Add(levels);

        // Pause When Inactive — persisted.
        var pause = new ToggleSwitch { Header = L10n.Get("Pause When Inactive"), IsOn = c.PauseWhenInactive,
            OnContent = "", OffContent = "" };
        // The handler ignores IsOn and only issues the command.
        pause.Toggled += (_, _) => _shell.Router.Execute("view.workspace.pauseWhenInactive");
        root.Children.Add(pause);

        return root;
    }

}
