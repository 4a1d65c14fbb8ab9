/*
 * Describes one rail entry as init-only data plus computed properties that a XAML template can
 * bind to directly. The Compact flag switches captions, margins, padding, alignment and outline
 * between a narrow icon-only card and a wider captioned card. Art, then Icon, then Glyph decides
 * which visual shows, because each visibility property checks the ones ranked above it. Icons load
 * once per id through a static cache, and clicks are forwarded to the Invoke delegate.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace PelvaLia.App.Controls;

/// <summary>One entry in the colour rail: either a tool (the colour is its functional tint) or a
/// setting (the colour is its current value).</summary>
public sealed class RailItem
{
    public required string Glyph { get; init; }
    public required string CaptionTop { get; init; }
    public required string CaptionBottom { get; init; }
    public required string Tooltip { get; init; }
    public required Microsoft.UI.Xaml.Media.SolidColorBrush TintBrush { get; init; }
    public required Microsoft.UI.Xaml.Media.SolidColorBrush WashBrush { get; init; }
    public required double TapHeight { get; init; }
    public required double IconSize { get; init; }
    public required bool IsOpen { get; init; }
    public required bool Compact { get; init; }
    public required Action Invoke { get; init; }

    /// <summary>
    /// Trim removes the space left when either caption is empty, so "Fill" and "" gives "Fill".
    /// </summary>
    public string AccessibleName => $"{CaptionTop} {CaptionBottom}".Trim();
    public Visibility CaptionsVisibility => Compact ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The open bar appears only on the full-size card, so compact cards hide it even when IsOpen
    /// is set.
    /// </summary>
    public Visibility BarVisibility => IsOpen && !Compact ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DotVisibility => Visibility.Collapsed;
    public double ImageSize => Compact ? 34 : 32;

    // custom art outranks the icon and the glyph
    public UIElement? Art { get; init; }

    public Visibility ArtVisibility => Art is null ? Visibility.Collapsed : Visibility.Visible;
    public Microsoft.UI.Xaml.Thickness CardMargin => Compact ? new Microsoft.UI.Xaml.Thickness(2, 1, 2, 1) : new Microsoft.UI.Xaml.Thickness(6, 2, 6, 2);
    public Microsoft.UI.Xaml.Thickness ArtPadding => Compact ? default : new Microsoft.UI.Xaml.Thickness(6, 0, 4, 0);
    public Microsoft.UI.Xaml.HorizontalAlignment ArtAlignment => Compact ? Microsoft.UI.Xaml.HorizontalAlignment.Center : Microsoft.UI.Xaml.HorizontalAlignment.Left;

    static readonly Dictionary<string, ImageSource?> Icons = new();
    public ImageSource? Icon { get; init; }
    public Visibility ImageVisibility => Icon is not null && Art is null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility GlyphVisibility => Icon is null && Art is null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Looks up Assets/Rail/&lt;id&gt;.png under the app base directory and caches the result per
    /// id. A missing file caches null, so later calls for that id return null without checking the
    /// disk again. The dictionary is static and shared by all items.
    /// </summary>
    public static ImageSource? IconFor(string id)
        => Icons.TryGetValue(id, out var cached) ? cached
            : Icons[id] = System.IO.File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "Rail", id + ".png"))
                ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Rail", id + ".png")))
                : null;

    /// <summary>
    /// This default is read from application resources when each item is created, so
    /// Application.Current must already hold TileBorderBrush by then.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush OutlineBrush { get; init; } =
        (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TileBorderBrush"];
    public Microsoft.UI.Xaml.Media.Brush CardOutline => Compact
        ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent)
        : OutlineBrush;

    public void OnClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => Invoke();
}
