/*
 * Builds a collapsible card around caller-supplied content, restoring its open state from
 * preferences under a key derived from the id and saving it on every expand or collapse. The
 * header grid puts the title block in a stretching column, the collapsed-state summary text next,
 * and an optional accessory last. Refresh recomputes the summary, so callers whose summary data
 * changes must call it themselves.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Platform;
using Grid = Microsoft.UI.Xaml.Controls.Grid;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// A disclosable section that remembers whether it was left open and shows a
/// short summary in its header while collapsed.
/// </summary>
internal sealed class CardFrame : UserControl
{
    private readonly Func<string>? _summaryOf;
    private readonly TextBlock _summary = Kit.Mono("", 10, 0.7);

    public CardFrame(IPreferences prefs, string id, string title, string subtitle,
        string glyph, UIElement content, Func<string>? summary = null,
        string tint = "BrandGreenBrush", UIElement? accessory = null)
    {
        _summaryOf = summary;

        var caption = Kit.HStack(8, Kit.Glyph(glyph, 13, RecordingUi.Brush(tint)), Kit.Label(title, 14, true));
        var stack = Kit.VStack(1, caption, Kit.Caption(subtitle, 11));

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(stack);
        _summary.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_summary, 1);
        header.Children.Add(_summary);

        if (accessory is not null)
        {
            Grid.SetColumn((FrameworkElement)accessory, 2);
            header.Children.Add(accessory);
        }

        // Each id gets its own preference key, so cards sharing an id share open state; the
        // default of true makes a never-saved card start open.
        var key = "packCard.open." + id;
        var expander = new Expander
        {
            Header = header, Content = content, IsExpanded = prefs.GetBool(key, true),
            Tag = id, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        expander.Expanding += (_, _) => { prefs.SetBool(key, true); Refresh(); };
        expander.Collapsed += (_, _) => { prefs.SetBool(key, false); Refresh(); };

        Content = expander;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // Runs once here so a card restored collapsed shows its summary immediately.
        Refresh();
    }

    public string Id => (string)((Expander)Content).Tag;

    /// <summary>
    /// Expanded cards show an empty summary; collapsed ones show the callback's text, or empty when
    /// no callback was given or it returns null.
    /// </summary>
    public void Refresh() => _summary.Text = ((Expander)Content).IsExpanded ? "" : _summaryOf?.Invoke() ?? "";
}
