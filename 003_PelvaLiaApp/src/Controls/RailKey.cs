/*
 * Builds the small rail key buttons in code and arranges them. Build turns a RailKeyState into
 * background, border and bar colours, a border width and a bar opacity. It then stacks a bar or
 * dot, a label or icon, and an optional rotated side label inside a Button whose hover and pressed
 * brushes are overridden. Colours depend on the shell's UI style, which is read on each call, with
 * Apple used when no shell exists. Layout places the finished buttons in one centred column when
 * compact, otherwise in a two-column grid.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Shell;
using CoreUIStyle = PelvaLia.Core.Settings.UIStyle;

namespace PelvaLia.App.Controls;

/// <summary>
/// Build gives every state except Idle a bar or dot, and the three overlay states differ from the
/// others only in colours and opacity.
/// </summary>
public enum RailKeyState { Idle, Selected, Live, OverlayShowing, OverlayHidden, OverlayAbsent }

public static class RailKey
{
    /// <summary>
    /// Key sizes in device-independent pixels; Layout also sizes its two grid columns from
    /// ClosedWidth.
    /// </summary>
    public const double ClosedWidth = 58, ClosedHeight = 30, CompactWidth = 42, CompactHeight = 28, Spacing = 7;

    /// <summary>
    /// This is true while the shell's tray is open, and false when no shell exists.
    /// </summary>
    public static bool IsCompact => ShellSlots.Shell?.Tray.IsOpen ?? false;
    static CoreUIStyle Style => ShellSlots.Shell?.Studio.Settings.UiStyle ?? CoreUIStyle.Apple;

    static readonly Windows.UI.Color Yellow = Rgb(255, 214, 10), Blue = Rgb(10, 132, 255), Green = Rgb(48, 209, 88), Gray = Rgb(142, 142, 147);

    /// <summary>
    /// Reads the colour of a SolidColorBrush resource, and falls back to gray when the key is
    /// missing or holds another brush type.
    /// </summary>
    static Windows.UI.Color Res(string key)
        => Application.Current.Resources.TryGetValue(key, out var o) && o is SolidColorBrush b ? b.Color : Colors.Gray;
    /// <summary>
    /// Scales the existing alpha instead of replacing it: alpha 255 at .3 gives 76, while alpha 128
    /// at .3 gives 38.
    /// </summary>
    static Windows.UI.Color A(Windows.UI.Color c, double opacity) => Windows.UI.Color.FromArgb((byte)(c.A * opacity), c.R, c.G, c.B);
    static Windows.UI.Color Rgb(byte r, byte g, byte b, double opacity = 1) => Windows.UI.Color.FromArgb((byte)(255 * opacity), r, g, b);

    public static Button Build(RailKeyState state, string text, string glyph, string? sideText, bool hasShortcut, bool compact)
    {
        // Apple (listed as Glass) is the fallback style when no shell exists, so keys still render before the shell
        // is up.
        var tray = Style == CoreUIStyle.Tray;
        var ink = Res("InkBrush");
        // In Glass the fills are translucent ink. The compact and full sizes use slightly
        // different strengths, so the compact size is not just a scaled copy.
        var idleBg = Style == CoreUIStyle.Apple ? A(ink, compact ? .1 : .08) : Res("TileBrush");
        var idleBorder = Style == CoreUIStyle.Apple ? A(ink, compact ? .07 : .09) : Res("TileBrush");
        Windows.UI.Color bg, border, bar;
        double bw = 1, barOpacity = 1;
        switch (state)
        {
            case RailKeyState.Live:
                bg = tray ? Res("LiveBrush") : A(Green, compact ? .26 : .24); border = Yellow; bar = Yellow; bw = 2; break;
            case RailKeyState.Selected:
                bg = tray ? Res("HighlightBrush") : A(Blue, .22); border = Blue; bar = Blue; bw = tray ? 2 : 1.5; break;
            case RailKeyState.Idle:
                bg = idleBg; border = A(Gray, .3); bar = Rgb(61, 135, 250); bw = tray ? 1.5 : 1; break;
            case RailKeyState.OverlayShowing:
                bg = tray ? Res("HighlightBrush") : A(Green, compact ? .24 : .22); border = Green; bar = Green; bw = 2; break;
            case RailKeyState.OverlayHidden:
                bg = idleBg; border = A(Gray, .3); bar = Rgb(46, 199, 97); break;
            case RailKeyState.OverlayAbsent:
                bg = Style == CoreUIStyle.Apple ? A(ink, compact ? .06 : .055) : Res("TileBrush"); border = A(Gray, .2); bar = A(Gray, .5); barOpacity = compact ? .25 : .25; break;
            default:
                bg = idleBorder; border = A(Gray, .2); bar = Colors.Transparent; break;
        }
        // The `is ... or ...` pattern groups before &&, so Selected, Live and OverlayShowing keys
        // without a shortcut get their bar dimmed to .25 when compact or .35 at full size. Keys
        // with a shortcut keep the opacity set in the switch.
        if (state is RailKeyState.Selected or RailKeyState.Live or RailKeyState.OverlayShowing && !hasShortcut) barOpacity = compact ? .25 : .35;

        var panel = new Grid();
        // Idle keys get no marker. Other states get a 5-pixel dot in the top-right corner when
        // compact, or a 3-pixel left-edge bar otherwise. Both ignore hit tests so clicks reach the
        // button.
        if (state != RailKeyState.Idle)
        {
            if (compact)
                panel.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = new SolidColorBrush(bar), Opacity = barOpacity,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 4, 4, 0), IsHitTestVisible = false });
            else
                panel.Children.Add(new Border { Width = 3, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(bar),
                    Opacity = barOpacity, CornerRadius = new CornerRadius(2, 0, 0, 2), IsHitTestVisible = false });
        }
        var absent = state == RailKeyState.OverlayAbsent;
        // The pattern again groups before &&. In Tray style, Live uses OnActionBrush and Selected
        // or OverlayShowing use OnHighlightBrush; every other case prefers the ink colour.
        var onAction = tray && state == RailKeyState.Live ? Res("OnActionBrush")
            : tray && state is RailKeyState.Selected or RailKeyState.OverlayShowing ? Res("OnHighlightBrush") : ink;
        // Contrast.BestInk picks the label colour from onAction and from the result of
        // Contrast.Over on bg and the canvas colour.
        var content = PelvaLia.App.Theme.Contrast.BestInk(PelvaLia.App.Theme.Contrast.Over(bg, Res("CanvasBrush")), onAction);
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Idle keys and keys whose text is "+" always show the fixed icon glyph instead of their
        // text, tinted through Contrast.Readable starting from gray.
        if (state == RailKeyState.Idle || text == "+")
            stack.Children.Add(new FontIcon { Glyph = "\uE710", FontSize = 12,
                FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
                Foreground = new SolidColorBrush(PelvaLia.App.Theme.Contrast.Readable(Gray, [PelvaLia.App.Theme.Contrast.Over(bg, Res("CanvasBrush"))], 3)) });
        else if (!string.IsNullOrEmpty(text))
            stack.Children.Add(new TextBlock { Text = text, FontSize = compact ? 15 : 16, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = new SolidColorBrush(absent ? A(ink, .3) : content), VerticalAlignment = VerticalAlignment.Center });
        else if (!string.IsNullOrEmpty(glyph))
            stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 12,
                FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
                Foreground = new SolidColorBrush(absent ? A(ink, .2) : content) });
        // The side label is rotated -90 degrees inside a 10-pixel slot so it reads vertically
        // beside the main content.
        if (!string.IsNullOrEmpty(sideText))
            stack.Children.Add(new TextBlock { Text = sideText, FontSize = 9, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(A(ink, absent ? .2 : .8)), VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Windows.Foundation.Point(.5, .5), RenderTransform = new RotateTransform { Angle = -90 },
                Width = 10, TextAlignment = TextAlignment.Center });
        panel.Children.Add(stack);

        var cr = compact ? 4 : 7;
        var btn = new Button
        {
            Width = compact ? (sideText != null ? 46 : CompactWidth) : ClosedWidth,
            Height = compact ? CompactHeight : ClosedHeight,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(cr),
            Background = new SolidColorBrush(bg), BorderBrush = new SolidColorBrush(border), BorderThickness = new Thickness(bw),
            Content = panel
        };
        // These per-button overrides replace the theme's hover and pressed visuals: the fill moves
        // 6% and 12% toward ink, and the border keeps its state colour.
        btn.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Blend(bg, ink, .06));
        btn.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Blend(bg, ink, .12));
        btn.Resources["ButtonBorderBrushPointerOver"] = new SolidColorBrush(border);
        btn.Resources["ButtonBorderBrushPressed"] = new SolidColorBrush(border);
        return btn;
    }

    /// <summary>
    /// Moves each RGB channel from a toward over by t, and raises alpha to at least 255 * t. For a
    /// Glass idle fill of alpha 20 (opaque ink at .08), hover at .06 gives 15, so alpha stays 20;
    /// pressed at .12 gives 30, which makes the pressed fill stronger.
    /// </summary>
    static Windows.UI.Color Blend(Windows.UI.Color a, Windows.UI.Color over, double t)
        => Windows.UI.Color.FromArgb(Math.Max(a.A, (byte)(255 * t)), (byte)(a.R + (over.R - a.R) * t), (byte)(a.G + (over.G - a.G) * t), (byte)(a.B + (over.B - a.B) * t));

    public static Panel Layout(IReadOnlyList<Button> keys, bool compact)
    {
        if (compact)
        {
            // In compact mode the keys sit in one column with 6-pixel spacing, in the order given.
            var stack = new StackPanel { Spacing = 6, Padding = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var k in keys) stack.Children.Add(k);
            return stack;
        }
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 7, Padding = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ClosedWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ClosedWidth) });
        for (int i = 0; i < keys.Count; i++)
        {
            // A row is added at each even index, and key i goes to row i / 2, column i % 2. Five
            // keys therefore give three rows, with the fifth key alone in the left column.
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(keys[i], i / 2);
            Grid.SetColumn(keys[i], i % 2);
            grid.Children.Add(keys[i]);
        }
        return grid;
    }
}
