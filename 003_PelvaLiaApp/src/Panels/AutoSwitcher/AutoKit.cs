/*
 * Builds the styled WinUI elements that the Auto Switcher panel composes: text, icons, bordered
 * boxes, pill buttons, slider and toggle rows, and expandable section cards. Colors come from
 * named application resources through B, which substitutes gray when a key is missing, or from
 * "#RRGGBB" strings through Hex. The row and button builders take callbacks and wire them to
 * control events, so callers supply behavior and get back a finished element. Card, InkOn and Ink
 * derive a readable foreground from a fill color through Contrast.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Theme;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.App.Panels.AutoSwitcher;

/// <summary>App-side styling and control helpers for the Auto Switcher panel.</summary>
internal static class AutoKit
{
    /// <summary>
    /// Looks the key up in the application resources and returns it only if it is a Brush; a
    /// missing key or a non-brush resource yields a plain gray brush instead of throwing.
    /// </summary>
    public static Brush B(string key) =>
        Application.Current.Resources.TryGetValue(key, out object? r) && r is Brush b
            ? b : new SolidColorBrush(Microsoft.UI.Colors.Gray);

    /// <summary>
    /// Expects at least six hex digits after any leading '#', always opaque; for example "#1A2B3C"
    /// gives red 26, green 43, blue 60, and characters after the sixth digit are ignored.
    /// </summary>
    public static SolidColorBrush Hex(string hex)
    {
        string h = hex.TrimStart('#');
        // Each pair is parsed in base 16, so a non-hex character or a string shorter than six
        // digits throws rather than falling back the way B does.
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, Convert.ToByte(h[..2], 16), Convert.ToByte(h[2..4], 16), Convert.ToByte(h[4..6], 16)));
    }

    /// <summary>Ink that reads on a picked color of any luminance (for readout text lying on a swatch fill).</summary>
    public static SolidColorBrush Ink(string hex) => new(Contrast.InkOn(Hex(hex).Color));

    /// <summary>
    /// Both fonts are read straight from the resources by key with a cast, with no gray-style
    /// fallback like B.
    /// </summary>
    public static FontFamily IconFont => (FontFamily)Application.Current.Resources["IconFont"];
    public static FontFamily MonoFont => (FontFamily)Application.Current.Resources["MonoFont"];

    /// <summary>
    /// brush and color are both resource keys resolved through B; a non-null color wins over brush,
    /// and bold maps to SemiBold rather than Bold.
    /// </summary>
    public static TextBlock Text(string text, double size = 12, bool bold = false, string brush = "InkBrush", double opacity = 1, bool wrap = false, string? color = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
        Foreground = B(color ?? brush),
        Opacity = opacity,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = TextTrimming.None,
    };

    public static TextBlock Icon(string glyph, double size = 12, string brush = "InkBrush") => new()
    {
        Text = glyph,
        FontFamily = IconFont,
        FontSize = size,
        Foreground = B(brush),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Sets a tooltip when the text is non-empty.</summary>
    public static void Tip(DependencyObject d, string? text)
    {
        // A null or empty text leaves any existing tooltip untouched instead of clearing it.
        if (!string.IsNullOrEmpty(text))
            ToolTipService.SetToolTip(d, text);
    }

    public static Border Box(UIElement child, string stroke = "TileBorderBrush", string fill = "TileBrush",
        double padding = 10, double radius = 8) => new()
    {
        Child = child,
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(radius),
        Background = B(fill),
        BorderBrush = B(stroke),
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// The optional glyph goes before the label as an 11-pt icon, and the label is always semibold
    /// at 11 pt.
    /// </summary>
    public static Button Pill(string text, Action click, string? tooltip = null, string? glyph = null, bool enabled = true)
    {
        StackPanel content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (glyph != null) content.Children.Add(Icon(glyph, 11));
        content.Children.Add(Text(text, 11, true));
        var b = new Button
        {
            Content = content,
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(14),
            Style = (Style)Application.Current.Resources["ChipButton"],
            IsEnabled = enabled,
        };
        // The event adapter drops sender and arguments, so click takes no parameters.
        b.Click += (_, _) => click();
        Tip(b, tooltip);
        return b;
    }

    /// <summary>Labeled numeric slider row with a live readout.</summary>
    public static Grid SliderRow(string label, double min, double max, double step, double value,
        Func<double, string> readout, Action<double> changed, string? caption = null, double labelWidth = 120,
        Action? committed = null)
    {
        // Three columns: the label at a fixed labelWidth, the slider taking the remaining width,
        // and a 64-px right-aligned readout; the second row holds only the optional caption.
        Grid g = new Grid { ColumnSpacing = 8, RowSpacing = 2 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var l = Text(label);
        l.VerticalAlignment = VerticalAlignment.Center;
        // The readout is formatted from the starting value so it shows correctly before any drag.
        var read = Text(readout(value), 11, true);
        read.FontFamily = MonoFont;
        read.VerticalAlignment = VerticalAlignment.Center;
        read.HorizontalAlignment = HorizontalAlignment.Right;

        // Value is set in the initializer, before ValueChanged is subscribed below, so building
        // the row does not call changed.
        var slider = new Microsoft.UI.Xaml.Controls.Slider
        {
            Minimum = min,
            Maximum = max,
            StepFrequency = step,
            Value = value,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Runs on every value change, including each drag step, so changed should stay cheap;
        // committed covers the once-per-release case.
        slider.ValueChanged += (_, e) => { read.Text = readout(e.NewValue); changed(e.NewValue); };
        // Fires once per gesture (on release, not per drag tick), for expensive applies.
        if (committed != null)
            slider.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => committed()), true);

        Grid.SetColumn(slider, 1);
        Grid.SetColumn(read, 2);
        g.Children.Add(l);
        g.Children.Add(slider);
        g.Children.Add(read);

        if (!string.IsNullOrEmpty(caption))
        {
            // The caption spans all three columns in the second row, so it can run under the
            // slider and readout.
            var cap = Text(caption!, 11, false, "InkTertiaryBrush", 1, wrap: true);
            Grid.SetRow(cap, 1);
            Grid.SetColumnSpan(cap, 3);
            g.Children.Add(cap);
        }
        return g;
    }

    public static StackPanel ToggleRow(string label, bool value, Action<bool> changed, string? detail = null)
    {
        StackPanel s = new StackPanel { Spacing = 2 };
        // The label is used as both on and off content, so the text beside the switch stays the
        // same in either state.
        var t = new ToggleSwitch { IsOn = value, Header = null, OnContent = label, OffContent = label };
        // Reads IsOn from the captured switch, so changed receives the new state after the toggle.
        t.Toggled += (_, _) => changed(t.IsOn);
        s.Children.Add(t);
        if (!string.IsNullOrEmpty(detail))
            s.Children.Add(Text(detail!, 11, wrap: true, brush: "InkTertiaryBrush"));
        return s;
    }

    /// <summary>Section card: glyph/title header over a caption and the content.</summary>
    public static Expander Card(string title, string subtitle, string? summary, UIElement content, bool expanded = true, string glyph = "", Brush? tint = null)
    {
        // Header is the title plus an optional summary beside it, with the subtitle below.
        StackPanel header = new StackPanel { Spacing = 1 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Microsoft.UI.Xaml.Controls.TextBlock iconGlyph = Icon(glyph, 13);
        // A solid tint is passed through Contrast.ForTheme before use; any other brush type is
        // used as-is, and with no tint the icon keeps the default ink brush.
        if (tint != null) iconGlyph.Foreground = tint is SolidColorBrush t ? new SolidColorBrush(Contrast.ForTheme(t.Color)) : tint;
        // The icon element is added even when glyph is empty, so the title keeps its position.
        titleRow.Children.Add(iconGlyph);
        titleRow.Children.Add(Text(title, 14, true));
        if (!string.IsNullOrEmpty(summary))
            titleRow.Children.Add(Text(summary!, 11, brush: "InkSecondaryBrush"));
        header.Children.Add(titleRow);

        // The subtitle line is always added, even when subtitle is empty.
        header.Children.Add(Text(subtitle, 11, wrap: true, brush: "InkTertiaryBrush"));

        var card = new Expander
        {
            Header = header,
            Content = content,
            IsExpanded = expanded,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = B("TileBrush"),
            BorderBrush = B("TileBorderBrush"),
            CornerRadius = new CornerRadius(10),
        };
        return card;
    }

    /// <summary>Legible ink for a brush painted with a block's paint color (black on light fills, white on dark).</summary>
    public static Brush InkOn(Brush fill) => fill is SolidColorBrush s
        ? new SolidColorBrush(Contrast.InkOn(s.Color)) : B("InkBrush");

    /// <summary>A swatch fill brush for a camera group, from the group's presentation color.</summary>
    public static Brush GroupBrush(CameraGroup g) => Hex(CameraPresentation.GroupColorHex(g));
}
