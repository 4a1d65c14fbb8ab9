/*
 * Two helpers shared by the creator panels: a fixed 72×54 action tile that runs a callback when
 * clicked, and a formatter that turns a fraction into a whole percentage string.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Sports;

namespace PelvaLia.App.Panels.Creators;

/// Shared bits for the creator tools.
internal static class CreatorsUi
{
    /// An action tile with a glyph over its label, accent-styled when lit.
    public static Button Tile(string title, string glyph, bool lit, string tip, Action press)
    {
        var button = new Button
        {
            Content = Kit.VStack(2,
                SportsUi.Centered(Kit.Glyph(glyph, 16)),
                SportsUi.Centered(Kit.Label(title, 10))),
            Width = 72, Height = 54,
            Padding = new Thickness(2),
        };
        // An unlit tile keeps the default button style. A lit one takes the style stored in the
        // application resources under "AccentButtonStyle".
        if (lit)
            button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, tip);
        button.Click += (_, _) => press();
        return button;
    }

    /// <summary>
    /// 0.456 becomes "46%". Math.Round rounds halves to even, so 0.125 becomes "12%".
    /// </summary>
    public static string Percent(double v) => $"{Math.Round(v * 100):0}%";
}
