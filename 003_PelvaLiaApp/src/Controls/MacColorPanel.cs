using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Kit = PelvaLia.App.Panels.Overlays.Kit;

namespace PelvaLia.App.Controls;

/// <summary>The shared colour panel: a well showing the current colour that opens a colour picker beside it.</summary>
public static class MacColorPanel
{
    /// <summary>A swatch button; each pick repaints it and hands on the colour as hex (#RRGGBB, or #RRGGBBAA with
    /// <paramref name="alpha"/>).</summary>
    public static Button Well(string hex, Action<string> changed, bool alpha = false)
    {
        var color = Kit.ParseHex(hex);
        var swatch = new Border
        {
            Width = 28,
            Height = 18,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1),
            BorderBrush = Kit.Hex("#808080", 120),
            Background = new SolidColorBrush(color),
        };
        var picker = new ColorPicker
        {
            Color = color,
            IsAlphaEnabled = alpha,
            IsMoreButtonVisible = false,
            IsColorSliderVisible = true,
            IsHexInputVisible = true,
        };
        picker.ColorChanged += (_, e) =>
        {
            swatch.Background = new SolidColorBrush(e.NewColor);
            changed(Kit.ToHex(e.NewColor, alpha));
        };
        var well = new Button
        {
            Content = swatch,
            Padding = new Thickness(3),
            Flyout = new Flyout { Content = picker },
        };
        AutomationPropertiesName(well, hex);
        return well;
    }

    private static void AutomationPropertiesName(Button well, string hex)
        => Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(well, hex);
}
