using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.App.Theme;

namespace PelvaLia.App.Panels.Overlays;

// One small visual for an overlay wherever one is listed — the sidebar rows and the shared-layouts
// picker — so the same overlay looks the same in both places.
//
// A custom text shows its own band and a picture shows the picture itself. Everything else defers
// to the same kind badge the "add overlay" menu uses, with a short caption where one helps.
internal static class OverlayThumb
{
    /// <summary>
    /// Look runs for every type, including the text band and picture that return early, so its tile
    /// colour is the background behind those too.
    /// </summary>
    public static FrameworkElement Build(Overlay o, double width, double height)
    {
        var tile = new Grid
        {
            Width = width,
            Height = height,
            Background = Kit.Hex("#000000"),
            CornerRadius = new CornerRadius(6)
        };

        var (bg, fg, caption) = Look(o);

        // A tinted tile's foreground and label are translucent — they'd sink into a dark theme.
        // Re-derive both against the theme surface, as the preview's own caption plate does.
        if (bg is SolidColorBrush tile0 && fg is SolidColorBrush ink0
            && Contrast.Surfaces.Length > 1)
        {
            var over = Contrast.Over(tile0.Color, Contrast.Surfaces[1]);
            bg = new SolidColorBrush(over);
            // The badge colour is kept while it holds at least a 3:1 ratio against the composited
            // tile; below that, InkOn picks a replacement ink.
            fg = new SolidColorBrush(
                Contrast.Ratio(ink0.Color, over) >= 3 ? ink0.Color : Contrast.InkOn(over));
        }
        tile.Background = bg;

        // These kinds show the thing itself, not a badge for it.
        switch (o.Type)
        {
            case OverlayType.LowerThird:
                // A band across the bottom — the same chyron the overlay puts on the output, with
                // the same look it will have there.
                var band = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Padding = new Thickness(4, 3, 4, 3),
                    Background = Kit.Hex(o.BackgroundColor ?? "#0000FFCC")
                };
                // Falls back to the name only when the primary text is null; an empty primary text
                // still shows as an empty line.
                band.Children.Add(Kit.Label(o.PrimaryText ?? o.Name, 10, bold: true));
                // A second line only when there is secondary text, so a one-line chyron keeps its
                // band short.
                if (!string.IsNullOrEmpty(o.SecondaryText))
                {
                    band.Children.Add(Kit.Label(o.SecondaryText, 10, bold: false, opacity: 0.8));
                }
                tile.Children.Add(band);
                return tile;

            case OverlayType.Image:
            case OverlayType.NetworkLogo:
                // A missing path or a file that no longer exists falls through to the badge
                // instead of an empty tile.
                if (!string.IsNullOrEmpty(o.ImagePath) && File.Exists(o.ImagePath))
                {
                    // Decoded at twice the tile width with a floor of 64: a 48-wide tile decodes
                    // at 96 pixels, a 20-wide one at 64.
                    tile.Children.Add(new Image
                    {
                        Stretch = Stretch.UniformToFill,
                        Source = new BitmapImage(new Uri(o.ImagePath))
                        {
                            DecodePixelWidth = (int)Math.Max(64, width * 2) // decoded small — a thumbnail needs nothing more
                        }
                    });
                    return tile;
                }
                break;
        }

        // The same badge everywhere an overlay is named with one: the glyph above, the caption below.
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        // The glyph is 30% of the tile height, held between 12 and 20: a 50-high tile gets 15, a
        // 30-high one 12, an 80-high one 20.
        stack.Children.Add(Kit.Glyph(
            OverlayPresentation.Icon(o.Type), Math.Clamp(height * 0.3, 12, 20), fg));
        // An empty caption leaves the glyph alone, centred.
        if (caption.Length > 0)
        {
            stack.Children.Add(Kit.Label(caption, 10, bold: true));
        }
        tile.Children.Add(stack);
        return tile;
    }

    /// <summary>A type's tile colour, its badge colour, and the caption under its badge.</summary>
    private static (Brush Bg, Brush Fg, string Caption) Look(Overlay o)
    {
        // Image has its own arm here because a picture whose file is missing still lands on this
        // badge.
        return o.Type switch
        {
            OverlayType.Scripture => (Kit.Hex("#5856D6", 77), Kit.Hex("#5856D6"), o.ScriptureReference ?? "Scripture"),
            OverlayType.Image => (Kit.Hex("#808080", 77), Kit.Hex("#FFFFFF"), ""),
            OverlayType.AutoSwitcher => (Kit.Hex("#0A84FF", 77), Kit.Hex("#0A84FF"), ""),
            OverlayType.NdiGraphics => (Kit.Hex("#32ADE6", 77), Kit.Hex("#32ADE6"), "NDI"),
            OverlayType.WindowCapture => (Kit.Hex("#0A84FF", 77), Kit.Hex("#0A84FF"), ""),
            OverlayType.DynamicMedia => (Kit.Hex("#30B0C7", 77), Kit.Hex("#30B0C7"), ""),
            OverlayType.LowerThird => (Kit.Hex("#000000", 204), Kit.Hex("#FFFFFF", 179), ""),
            OverlayType.LiveCaptions => (Kit.Hex("#30D158", 64), Kit.Hex("#30D158"), "Captions"),
            OverlayType.Ticker => (Kit.Hex("#000000", 140), Kit.Hex("#FFFFFF", 204), ""),
            OverlayType.Countdown => (Kit.Hex("#FF9F0A", 56), Kit.Hex("#FF9F0A"), ClockCaption(o)),
            OverlayType.Video => (Kit.Hex("#0A84FF", 77), Kit.Hex("#FFFFFF", 204), ""),
            _ => (Kit.Hex("#808080", 77), Kit.Hex("#FFFFFF"), "")
        };
    }

    // A clock carries its mode in its settings, not its type — so the caption tells a timer from a
    // clock from a countdown under the same badge.
    private static string ClockCaption(Overlay o) => o.CountdownSettings?.Mode switch
    {
        "clock" => "Clock",
        "timer" => "Timer",
        _ => "Countdown"
    };
}
