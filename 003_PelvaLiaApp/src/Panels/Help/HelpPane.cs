/*
 * Builds the Help window: a sidebar with a search box above a topic list, and a scrolling pane
 * that shows the selected topic or a welcome page. Every user action (typing, Enter, Escape,
 * picking a row, clicking a quick link) updates HelpViewModel first, then calls FillList and
 * ShowDetail, in that order, to rebuild both sides from the view model's state. FillList swaps the
 * sidebar body between an empty-results message, the bare list, or the list under a results
 * header. ShowDetail builds one card per topic section and can jump to the section the view model
 * names. Text blocks in section cards get the current search tokens highlighted.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.Help;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Help;
using static PelvaLia.App.Panels.Overlays.Kit;

namespace PelvaLia.App.Panels.Help;

public sealed class HelpPane : UserControl
{
    private readonly HelpViewModel _vm;
    private readonly TextBox _search;
    private readonly ListView _list;
    /// <summary>
    /// Holds whatever the sidebar currently shows below the search box: the empty-results panel,
    /// the bare list, or a grid wrapping the list under a header.
    /// </summary>
    private readonly ContentControl _sidebarBody;
    private readonly ScrollViewer _detail;
    /// <summary>
    /// True only while FillList replaces the list items and sets the selection, so SelectionChanged
    /// fired by those changes is ignored.
    /// </summary>
    private bool _filling;

    public HelpPane(string topic)
    {
        _search = new TextBox { PlaceholderText = L10n.Get("Search Help") };
        _list = new ListView { SelectionMode = ListViewSelectionMode.Single };
        _sidebarBody = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                            VerticalContentAlignment = VerticalAlignment.Stretch };
        _detail = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                     VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _vm = new HelpViewModel(topic);

        // A fixed 250-pixel sidebar column and a star column that takes the remaining width for
        // the detail pane.
        var root = new Grid { ColumnSpacing = 0, MinHeight = 420 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var sidebar = new Grid { RowSpacing = 6, Padding = new Thickness(8),
                                 BorderThickness = new Thickness(0, 0, 1, 0),
                                 BorderBrush = Hex("#808080", 50) };
        sidebar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sidebar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        sidebar.Children.Add(_search);
        Grid.SetRow(_sidebarBody, 1);
        sidebar.Children.Add(_sidebarBody);
        root.Children.Add(sidebar);

        Grid.SetColumn(_detail, 1);
        root.Children.Add(_detail);
        Content = root;

        // Each keystroke pushes the query into the view model, then rebuilds the list and the
        // detail pane from the new results.
        _search.TextChanged += (_, _) => { _vm.Query = _search.Text; FillList(); ShowDetail(); };
        _search.KeyDown += (_, e) =>
        {
            // Enter commits the search through Submit before refreshing. Escape only acts when
            // there is text to clear, and clearing it raises TextChanged, which does the refresh.
            if (e.Key == Windows.System.VirtualKey.Enter) { _vm.Submit(); FillList(); ShowDetail(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Escape && _search.Text.Length > 0) { _search.Text = ""; e.Handled = true; }
        };
        _list.SelectionChanged += (_, _) =>
        {
            // Skips changes made by FillList and any selection that is not one of the rows built
            // there, such as a cleared selection with a null SelectedItem.
            if (_filling || _list.SelectedItem is not ListViewItem { Tag: HelpTopic topic }) return;
            _vm.Selected = topic;
            ShowDetail();
        };

        FillList();
        ShowDetail();
    }

    private void FillList()
    {
        // In the no-results case the list is not rebuilt; the sidebar shows an icon, the view
        // model's message and a fixed hint instead.
        if (_vm.ShowsNoResults)
        {
            var empty = new StackPanel { Spacing = 10, Padding = new Thickness(8, 30, 8, 8),
                                         HorizontalAlignment = HorizontalAlignment.Center };
            empty.Children.Add(new FontIcon { Glyph = "\uE721", FontSize = 28, Opacity = 0.5 });
            empty.Children.Add(new TextBlock { Text = _vm.NoResultsText, TextWrapping = TextWrapping.WrapWholeWords,
                                               TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold });
            empty.Children.Add(new TextBlock { Text = HelpViewModel.NoResultsHint, TextWrapping = TextWrapping.WrapWholeWords,
                                               TextAlignment = TextAlignment.Center, FontSize = 12, Opacity = 0.7 });
            _sidebarBody.Content = empty;
            return;
        }

        // Clearing the items and assigning SelectedItem both raise SelectionChanged; the flag
        // keeps those events from writing back into the view model and rebuilding the detail pane
        // mid-fill.
        _filling = true;
        _list.Items.Clear();
        ListViewItem? active = null;
        foreach (var r in _vm.Results)
        {
            var item = new ListViewItem { Tag = r.Topic, Content = Row(r), Padding = new Thickness(6, 4, 6, 4) };
            // Remembers the row for the already-selected topic. If that topic is not among the
            // results, active stays null and the list ends with no selection.
            if (r.Topic == _vm.Selected) active = item;
            _list.Items.Add(item);
        }
        _list.SelectedItem = active;
        _filling = false;

        if (_vm.IsSearching)
        {
            var panel = new Grid { RowSpacing = 4 };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            panel.Children.Add(new TextBlock { Text = _vm.ResultsHeader, FontSize = 11, Opacity = 0.6,
                                               Margin = new Thickness(4, 0, 0, 0) });
            Grid.SetRow(_list, 1);
            // Detach runs before every re-parenting because the list may still sit inside the
            // wrapper or content set on an earlier call. A XAML element can have only one parent.
            Shell.UiTree.Detach(_list);
            panel.Children.Add(_list);
            _sidebarBody.Content = panel;
        }
        else
        {
            Shell.UiTree.Detach(_list);
            _sidebarBody.Content = _list;
        }

        // Scrolls the sidebar so the selected row is visible after the list has been rebuilt or
        // re-parented.
        active?.StartBringIntoView();
    }

    /// <summary>
    /// Builds one sidebar row: the topic icon in a 20-pixel column and the trimmed title. During a
    /// search it also shows a two-line snippet when Subtitle returns one, and a match count only
    /// when more than one section matched.
    /// </summary>
    private UIElement Row(HelpSearchResult r)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new FontIcon { Glyph = HelpGlyphs.For(r.Topic.Icon), FontSize = 14,
                                         Foreground = Ink("#0A84FF"), VerticalAlignment = VerticalAlignment.Top,
                                         Margin = new Thickness(0, 2, 0, 0) });
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = HelpText.Get(r.Topic.Title), FontSize = 13,
                                           TextTrimming = TextTrimming.CharacterEllipsis });
        if (_vm.IsSearching)
        {
            if (HelpViewModel.Subtitle(r) is { } snippet)
                stack.Children.Add(new TextBlock { Text = snippet, FontSize = 11, Opacity = 0.65,
                                                   TextWrapping = TextWrapping.WrapWholeWords, MaxLines = 2,
                                                   TextTrimming = TextTrimming.CharacterEllipsis });
            if (r.MatchingSectionCount > 1)
                stack.Children.Add(new TextBlock { Text = HelpViewModel.MatchesText(r), FontSize = 10, Opacity = 0.5 });
        }
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        return grid;
    }

    private void ShowDetail()
    {
        var topic = _vm.Selected;
        // With no selected topic the detail pane falls back to the welcome page.
        if (topic is null) { _detail.Content = Welcome(); return; }

        var body = new StackPanel { Spacing = 18, Padding = new Thickness(20, 16, 20, 24) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        header.Children.Add(new FontIcon { Glyph = HelpGlyphs.For(topic.Icon), FontSize = 30, Foreground = Ink("#0A84FF") });
        header.Children.Add(new TextBlock { Text = HelpText.Get(topic.Title), FontSize = 24, FontWeight = FontWeights.Bold,
                                            TextWrapping = TextWrapping.WrapWholeWords, VerticalAlignment = VerticalAlignment.Center });
        body.Children.Add(header);

        // anchors is parallel to topic.Sections, so a section index from the view model maps
        // straight to its card.
        var anchors = new List<FrameworkElement>();
        foreach (var section in topic.Sections)
        {
            var anchor = Section(section);
            anchors.Add(anchor);
            body.Children.Add(anchor);
        }
        _detail.Content = body;

        // Only an index from 1 up to Count - 1 selects a target. Index 0, null or out-of-range
        // values scroll to the top, where the first section already is. Example: three sections
        // and ScrollSection 2 target the third card.
        var target = _vm.ScrollSection is { } index && index > 0 && index < anchors.Count
            ? anchors[index] : null;
        // The scroll waits for Loaded because the card's position inside body is not known until
        // layout has run.
        body.Loaded += (_, _) =>
        {
            // A fresh topic jumps to the top without animation. A section jump animates to the
            // card's top minus 8 pixels, clamped at 0, so a card at y = 5 scrolls to 0.
            if (target is null) { _detail.ChangeView(null, 0, null, disableAnimation: true); return; }
            var y = target.TransformToVisual(body).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            _detail.ChangeView(null, Math.Max(0, y - 8), null, disableAnimation: false);
        };
    }

    /// <summary>
    /// Renders one section as a bordered card. It holds an optional heading, then paragraphs, then
    /// optional boxes for tips, keyboard shortcuts and links, each added only when that collection
    /// is non-empty.
    /// </summary>
    private FrameworkElement Section(HelpSection section)
    {
        var card = new StackPanel { Spacing = 10 };
        if (section.Heading is { } heading)
            card.Children.Add(Text(HelpText.Get(heading), 16, bold: true));
        // An empty paragraph string becomes an 8-pixel spacer instead of a text block.
        foreach (var paragraph in section.Paragraphs)
            card.Children.Add(paragraph.Length == 0
                ? new Border { Height = 8 }
                : Text(HelpText.Get(paragraph), 13, select: true));
        if (section.Tips.Count > 0)
        {
            var tips = new StackPanel { Spacing = 8 };
            foreach (var tip in section.Tips)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new FontIcon { Glyph = "\uEA80", FontSize = 13,
                                                Foreground = Ink("#FFD60A"), VerticalAlignment = VerticalAlignment.Top,
                                                Margin = new Thickness(0, 2, 0, 0) });
                var text = Text(HelpText.Get(tip), 13, select: true);
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                tips.Children.Add(row);
            }
            card.Children.Add(new Border { Child = tips, Padding = new Thickness(12), CornerRadius = new CornerRadius(8),
                                           Background = Hex("#FFD60A", 26) });
        }
        if (section.Shortcuts.Count > 0)
        {
            var keys = new StackPanel { Spacing = 6 };
            foreach (var shortcut in section.Shortcuts)
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The key column is a fixed 150 pixels wide, so the actions line up. The key text
                // is monospaced and selectable, while the action text is not.
                row.Children.Add(new Border
                {
                    Child = new TextBlock { Text = HelpText.Key(shortcut.Key), FontFamily = new FontFamily("Consolas"),
                                            FontSize = 12, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap },
                    Padding = new Thickness(6, 2, 6, 2), CornerRadius = new CornerRadius(4),
                    Background = Hex("#808080", 40), HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                });
                var action = Text(HelpText.Get(shortcut.Action), 13, select: false);
                Grid.SetColumn(action, 1);
                row.Children.Add(action);
                keys.Children.Add(row);
            }
            card.Children.Add(new Border { Child = keys, Padding = new Thickness(12), CornerRadius = new CornerRadius(8),
                                           Background = Hex("#808080", 20) });
        }
        if (section.Links.Count > 0)
        {
            var links = new StackPanel { Spacing = 4 };
            foreach (var link in section.Links)
            {
                var button = new HyperlinkButton { Content = HStack(8, new FontIcon { Glyph = "\uE8A7", FontSize = 12 },
                                                                    new TextBlock { Text = HelpText.Get(link.Title) }),
                                                   Padding = new Thickness(4, 2, 4, 2) };
                // The URL is copied into a local that the click handler captures, and
                // RecordingUi.OpenUrl is called with it when the link is clicked.
                var url = link.Url;
                button.Click += (_, _) => Recording.RecordingUi.OpenUrl(url);
                links.Children.Add(button);
            }
            card.Children.Add(links);
        }
        return new Border { Child = card, Padding = new Thickness(18), CornerRadius = new CornerRadius(10),
                            Background = Hex("#808080", 18), BorderBrush = Hex("#808080", 40), BorderThickness = new Thickness(1) };
    }

    /// <summary>
    /// Creates a wrapped text block and highlights, ignoring case under the current culture, every
    /// occurrence of each view-model highlight token. It returns the plain block when there are no
    /// tokens or no matches.
    /// </summary>
    private TextBlock Text(string text, double size, bool bold = false, bool select = false)
    {
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.WrapWholeWords,
                                IsTextSelectionEnabled = select,
                                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        var tokens = _vm.HighlightTokens;
        if (tokens.Count == 0) return t;
        var highlighter = new TextHighlighter
        {
            Background = Hex("#FFD60A", 110),
        };
        foreach (var token in tokens)
        {
            var index = 0;
            // Each search resumes just past the previous match, so matches of one token never
            // overlap. Example: token "record" in "Record a recording" gives ranges at 0 and 9,
            // each 6 long. Ranges from different tokens may overlap.
            while ((index = text.IndexOf(token, index, StringComparison.CurrentCultureIgnoreCase)) >= 0)
            {
                highlighter.Ranges.Add(new TextRange { StartIndex = index, Length = token.Length });
                index += token.Length;
            }
        }
        // The highlighter is attached only when at least one range was found.
        if (highlighter.Ranges.Count > 0) t.TextHighlighters.Add(highlighter);
        return t;
    }

    /// <summary>The landing page shown when no topic is selected.</summary>
    private UIElement Welcome()
    {
        var panel = new StackPanel { Spacing = 20, Padding = new Thickness(40),
                                     HorizontalAlignment = HorizontalAlignment.Center,
                                     VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new FontIcon { Glyph = "\uE897", FontSize = 56, Foreground = Ink("#0A84FF") });
        panel.Children.Add(new TextBlock { Text = L10n.Get("PelvaLia Help"), FontSize = 24, FontWeight = FontWeights.Bold,
                                           HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = L10n.Get("Select a topic from the sidebar to learn more about PelvaLia's features."),
                                           TextWrapping = TextWrapping.WrapWholeWords, TextAlignment = TextAlignment.Center,
                                           Opacity = 0.7, MaxWidth = 360 });
        panel.Children.Add(Divider());
        // Quick-link icons cycle through these three colours by index modulo 3, so a fourth link
        // reuses the first colour.
        string[] colors = ["#FFD60A", "#BF5AF2", "#FF9F0A"];
        var i = 0;
        foreach (var (icon, topicId) in HelpViewModel.QuickLinks)
        {
            var button = new HyperlinkButton
            {
                Content = HStack(12,
                    new FontIcon { Glyph = HelpGlyphs.For(icon), FontSize = 18,
                                   Foreground = Ink(colors[i++ % colors.Length]) },
                    new TextBlock { Text = L10n.Get(topicId), FontSize = 15 }),
            };
            var name = topicId;
            // The search box is cleared before Navigate so the sidebar is not left filtered by a
            // query unrelated to the chosen topic. The list and detail are then rebuilt for the
            // topic Navigate selects.
            button.Click += (_, _) => { _search.Text = ""; _vm.Navigate(name); FillList(); ShowDetail(); };
            panel.Children.Add(button);
        }
        return panel;
    }
}
