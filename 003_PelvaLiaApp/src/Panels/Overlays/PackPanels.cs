using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.ViewModels.Overlays;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>Pack surface: a sticky category strip pinned above a scrolling masonry of
/// span-sized cards — no dead space, full width like every other panel.</summary>
internal sealed class PackPane : UserControl
{
    private readonly Grid _root = new();
    private readonly ContentControl _strip = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly MasonryPanel _cards = new() { Margin = new Thickness(8) };

    public PackPane()
    {
        // An Auto row keeps the strip fixed at its natural height above the scrolling area.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(_strip);
        // Horizontal scrolling is disabled so the panel is measured at a finite width.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _cards
        };
        Grid.SetRow(scroll, 1);
        _root.Children.Add(scroll);
        Content = _root;
    }

    /// <summary>
    /// Returns null when the strip content is not a UIElement.
    /// </summary>
    public UIElement Strip { get => _strip.Content as UIElement; set => _strip.Content = value; }

    public void AddCard(UIElement card, int span = 1) => _cards.Add(card, span);
    public void Clear() => _cards.ClearCards();
}

internal static class PackCards
{
    /// <summary>The standard collapsible pack card: glyph + title + subtitle header and
    /// the pack's content as the body.</summary>
    public static Expander Card(PackCardInfo info, UIElement content, bool expanded = true, Brush tint = null)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // A solid tint is replaced by its contrast-adjusted color for the theme. Any other brush,
        // including null, passes through unchanged.
        header.Children.Add(Kit.Glyph(info.Glyph, 13, tint is SolidColorBrush c
            ? new SolidColorBrush(Theme.Contrast.ForTheme(c.Color))
            : tint));
        header.Children.Add(Kit.Label(info.Title, 14, bold: true));
        var labels = new StackPanel { Spacing = 1 };
        labels.Children.Add(header);
        labels.Children.Add(Kit.Caption(info.Subtitle, 11, 0.65));

        // Tag carries the pack id so the card can be matched back to its pack.
        return new Expander
        {
            Header = labels,
            Content = content,
            IsExpanded = expanded,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Tag = info.Id,
            // No Margin: MasonryPanel already gaps cards by 10dp.
        };
    }
}
