using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Kit = PelvaLia.App.Panels.Overlays.Kit;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>The collapsible cards, captions and icons the camera, scene and companion panes are built from.</summary>
internal static class PanelCards
{
    /// <summary>
    /// A collapsible card: the title (in the tint) with a one-line status beside it, the subtitle under it and an
    /// optional trailing control at the right of the header.
    /// </summary>
    public static Expander Card(string title, string? subtitle = null, string? status = null, UIElement? body = null,
        bool expanded = false, Brush? tint = null, UIElement? trailing = null)
    {
        var titleRow = Kit.HStack(8, Kit.Label(title, 14, bold: true));
        if (tint is not null) ((TextBlock)titleRow.Children[0]).Foreground = tint;
        // A null or empty status or subtitle adds no element.
        if (!string.IsNullOrEmpty(status))
            titleRow.Children.Add(Kit.Caption(status, 11, 0.7));
        var text = Kit.VStack(1, titleRow);
        if (!string.IsNullOrEmpty(subtitle))
            text.Children.Add(Caption(subtitle, 11, 0.65));

        var header = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(text);
        if (trailing is not null)
        {
            Grid.SetColumn((FrameworkElement)trailing, 1);
            header.Children.Add(trailing);
        }

        return new Expander
        {
            Header = header,
            Content = body,
            IsExpanded = expanded,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
    }

    /// <summary>A card that is always open, its title in the accent the settings sections use.</summary>
    public static Expander Card(string title, UIElement content, Brush? goldIcon = null)
        => Card(title, body: content, expanded: true, tint: goldIcon);

    public static TextBlock Caption(string text, double size = 11, double opacity = 0.7) => Kit.Caption(text, size, opacity);

    /// <summary>A glyph from the icon font.</summary>
    public static FontIcon Icon(string glyph, double size = 14) => Kit.Glyph(glyph, size);
}

/// <summary>Brushes by theme key or by hex, for the same panes.</summary>
internal static class PanelBrushes
{
    /// <summary>A theme brush that must exist.</summary>
    public static Brush Static(string key) => Kit.Static(key);

    /// <summary>A theme brush, or null when the key is not defined.</summary>
    public static Brush? Resolve(string key)
        => Application.Current.Resources.TryGetValue(key, out var value) ? value as Brush : null;

    /// <summary>A non-null alpha replaces the hex string's own.</summary>
    public static SolidColorBrush Hex(string hex, byte? alpha = null) => Kit.Hex(hex, alpha);

    /// <summary>A colour kept legible at the current theme.</summary>
    public static SolidColorBrush Ink(string hex) => Kit.Ink(hex);
}
