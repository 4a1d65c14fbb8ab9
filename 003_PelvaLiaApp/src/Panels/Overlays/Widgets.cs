/*
 * Builds the WinUI controls for a stack of property cards and lays out groups of them. The static
 * factories create labels, buttons, toggles, combos, sliders, colour wells, dialogs and file
 * pickers, and wire each control's event straight to a caller-supplied callback, so the caller
 * keeps the state and the control only reports changes. Colours travel as hex strings through
 * ParseHex and ToHex. Fonts and button styles are read from Application.Current.Resources when
 * each control is created. WrapFlow places its children left to right and starts a new row when
 * the width runs out, using the same wrapping rule in its measure and arrange passes.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>Shared styling + control factories for the Properties card stack.</summary>
internal static class Kit
{
    /// <summary>
    /// The resource found under key is cast to Brush, so the key must name a brush resource or the
    /// cast throws.
    /// </summary>
    public static Brush Static(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// When alpha is given it replaces the parsed alpha. For example, Hex("#808080", 40) gives mid
    /// grey at 40/255 opacity.
    /// </summary>
    public static SolidColorBrush Hex(string hex, byte? alpha = null)
    {
        var c = ParseHex(hex);
        return new SolidColorBrush(alpha is byte a ? Windows.UI.Color.FromArgb(a, c.R, c.G, c.B) : c);
    }

    /// <summary>Foreground ink that keeps a colour legible at the current theme.</summary>
    public static SolidColorBrush Ink(string hex) => new(Theme.Contrast.ForTheme(Hex(hex).Color));

    /// <summary>
    /// Accepts RRGGBB or RRGGBBAA, with or without a leading '#', and alpha comes last. Null, any
    /// other length, or a non-hex digit (its FormatException is caught) gives opaque white. For
    /// example, "#FF000080" parses to R=255, G=0, B=0, A=128.
    /// </summary>
    public static Windows.UI.Color ParseHex(string hex)
    {
        string h = (hex ?? "").Trim().TrimStart('#');
        try
        {
            if (h.Length == 6)
                return Windows.UI.Color.FromArgb(255, Convert.ToByte(h[..2], 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
            if (h.Length == 8)
                return Windows.UI.Color.FromArgb(Convert.ToByte(h.Substring(6, 2), 16), Convert.ToByte(h[..2], 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
        }
        catch (FormatException) { }
        return Windows.UI.Color.FromArgb(255, 255, 255, 255);
    }

    /// <summary>
    /// Alpha is written last, in the same order ParseHex reads, so an eight-digit string
    /// round-trips.
    /// </summary>
    public static string ToHex(Windows.UI.Color c, bool withAlpha) =>
        withAlpha ? $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}" : $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    public static FontIcon Glyph(string glyph, double size = 14, Brush foreground = null) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
        Foreground = foreground
    };

    /// <summary>
    /// A MaxLines of 0 puts no limit on lines. Because text neither wraps nor trims, long text runs
    /// past its bounds.
    /// </summary>
    public static TextBlock Label(string text, double size = 12, bool bold = false, double opacity = 1, int maxLines = 0) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Opacity = opacity,
        MaxLines = maxLines,
        TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.None,
        VerticalAlignment = VerticalAlignment.Center
    };

    public static TextBlock Caption(string text, double size = 11, double opacity = 0.7) => new()
    {
        Text = text,
        FontSize = size,
        Opacity = opacity,
        TextWrapping = TextWrapping.WrapWholeWords
    };

    public static TextBlock Mono(string text, double size = 11, double opacity = 0.8) => new()
    {
        Text = text,
        FontSize = size,
        Opacity = opacity,
        FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
        TextWrapping = TextWrapping.NoWrap
    };

    /// <summary>
    /// Spacing comes before the params array, so callers that pass children must give spacing
    /// positionally.
    /// </summary>
    public static StackPanel VStack(double spacing = 8, params UIElement[] children)
    {
        var s = new StackPanel { Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    public static StackPanel HStack(double spacing = 8, params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    /// <summary>Label on the left, control on the right.</summary>
    public static Grid Row(string label, UIElement control, double labelWidth = 0)
    {
        var g = new Grid { ColumnSpacing = 8 };
        // A labelWidth of zero or less gives an Auto column sized to the label.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = labelWidth > 0 ? new GridLength(labelWidth) : GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lbl = Label(label, 11, opacity: 0.8);
        g.Children.Add(lbl);
        // Grid.SetColumn takes a FrameworkElement, so a control that is not one makes this cast
        // throw. The label stays in the default column 0.
        Grid.SetColumn((FrameworkElement)control, 1);
        g.Children.Add(control);
        return g;
    }

    public static Button TextButton(string text, Action click, bool accent = false, string tip = null)
    {
        var b = new Button { Content = Label(text), Padding = new Thickness(10, 4, 10, 4) };
        if (accent) b.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        if (tip != null) ToolTipService.SetToolTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    public static Button IconButton(string glyph, string tip, Action click, double size = 12)
    {
        var b = new Button { Content = Glyph(glyph, size), Padding = new Thickness(6, 4, 6, 4), MinWidth = 28, MinHeight = 28 };
        ToolTipService.SetToolTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    public static ToggleSwitch Toggle(string text, bool value, Action<bool> changed, string tip = null)
    {
        // The same label serves as both the on and off content, so the text does not change when
        // the switch flips.
        var t = new ToggleSwitch { IsOn = value, OnContent = Label(text), OffContent = Label(text), MinWidth = 0 };
        if (tip != null) ToolTipService.SetToolTip(t, tip);
        t.Toggled += (_, _) => changed(t.IsOn);
        return t;
    }

    public static CheckBox Check(string text, bool value, Action<bool> changed)
    {
        var c = new CheckBox { Content = Label(text), IsChecked = value };
        // IsChecked is nullable, and comparing it with true turns the indeterminate state into
        // false.
        c.Click += (_, _) => changed(c.IsChecked == true);
        return c;
    }

    public static ComboBox Combo<T>(IReadOnlyList<T> items, T selected, Func<T, string> name, Action<T> changed, double width = 0)
    {
        var box = new ComboBox { MinWidth = width };
        foreach (var item in items) box.Items.Add(new ComboBoxItem { Content = Label(name(item)), Tag = item });
        // FindIndex returns -1 when selected is not in the list, and Math.Max turns that into 0,
        // the first item. The handler is attached after this line, so the initial selection is not
        // reported.
        box.SelectedIndex = Math.Max(0, items.ToList().FindIndex(i => EqualityComparer<T>.Default.Equals(i, selected)));
        box.SelectionChanged += (_, _) =>
        {
            // Each item is stored in Tag, so the callback receives the original value rather than
            // its display name.
            if (box.SelectedItem is ComboBoxItem cbi && cbi.Tag is T t) changed(t);
        };
        return box;
    }

    /// <summary>A small segmented control (mutually exclusive toggle group) built from buttons.</summary>
    public static StackPanel Segmented<T>(IReadOnlyList<T> items, T selected, Func<T, string> name, Action<T> changed)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Every click rebuilds all the buttons, so the accent style moves to the clicked item.
        // Clicking the item that is already selected still calls changed.
        void Rebuild(T current)
        {
            panel.Children.Clear();
            foreach (var item in items)
            {
                bool on = EqualityComparer<T>.Default.Equals(item, current);
                var b = new Button
                {
                    Content = Label(name(item), 11),
                    Padding = new Thickness(10, 3, 10, 3)
                };
                if (on) b.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
                T captured = item;
                // The callback runs before the rebuild, so it sees the new value while the old
                // buttons are still in the panel.
                b.Click += (_, _) => { changed(captured); Rebuild(captured); };
                panel.Children.Add(b);
            }
        }
        // The first build only sets the highlight and does not call changed.
        Rebuild(selected);
        return panel;
    }

    public static TextBox Field(string placeholder, string value, Action<string> changed, double width = 0, bool multiline = false)
    {
        var t = new TextBox
        {
            PlaceholderText = placeholder,
            Text = value ?? "",
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinWidth = width
        };
        if (multiline) t.MinHeight = 72;
        // Fires on every edit, passing the full current text each time.
        t.TextChanged += (_, _) => changed(t.Text);
        return t;
    }

    /// <summary>A labelled slider that live-reads its value.</summary>
    public static Grid SliderRow(string label, double min, double max, double step, double value, Action<double> changed, Func<double, string> format = null)
    {
        // The value is clamped into [min, max], so the readout and the slider thumb agree from the
        // start.
        var s = new Slider { Minimum = min, Maximum = max, StepFrequency = step, Value = Math.Clamp(value, min, max), MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The default format drops trailing zeros: 0.5 shows as "0.5", 3 as "3", and 1.2345 as
        // "1.23". It uses the current culture.
        format ??= v => v.ToString("0.##");
        var readout = Mono(format(s.Value));
        readout.MinWidth = 44;
        readout.TextAlignment = TextAlignment.Right;
        readout.VerticalAlignment = VerticalAlignment.Center;
        // The handler is attached after Value is set, so only later moves update the readout, then
        // call changed.
        s.ValueChanged += (_, args) =>
        {
            readout.Text = format(args.NewValue);
            changed(args.NewValue);
        };

        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(Label(label, 11, opacity: 0.8));
        Grid.SetColumn(s, 1);
        g.Children.Add(s);
        Grid.SetColumn(readout, 2);
        g.Children.Add(readout);
        return g;
    }

    /// <summary>A labelled colour well (opens the colour panel).</summary>
    public static StackPanel ColorField(string label, string hex, Action<string> changed, bool withAlpha = false)
    {
        // A null or whitespace hex falls back to white so the well always has a colour to show.
        var well = Controls.MacColorPanel.Well(
            string.IsNullOrWhiteSpace(hex) ? "#FFFFFF" : hex,
            changed,
            alpha: withAlpha);
        var row = HStack();
        if (!string.IsNullOrEmpty(label)) row.Children.Add(Label(label, 11, opacity: 0.8));
        row.Children.Add(well);
        return row;
    }

    /// <summary>
    /// Draws a one-pixel rule in semi-transparent grey that reads on both light and dark
    /// backgrounds.
    /// </summary>
    public static Border Divider() => new()
    {
        Height = 1,
        Background = Hex("#808080", 40),
        Margin = new Thickness(0, 4, 0, 4)
    };

    /// <summary>A yes/no content dialog.</summary>
    public static async Task<bool> Confirm(XamlRoot root, string title, string message, string confirm, string cancel, bool destructive = false)
    {
        // A ContentDialog needs a XamlRoot to show, so without one the method answers "no" at
        // once.
        if (root == null) return false;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords, MaxWidth = 420 },
            PrimaryButtonText = confirm,
            CloseButtonText = cancel ?? "",
            DefaultButton = ContentDialogButton.Close
        };
        if (destructive) dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"];
        // Only the primary button gives true. Closing or dismissing the dialog gives false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Each extension keeps its leading dot, the form PickFile passes to the picker's type filter.
    /// </summary>
    public static readonly string[] ImageTypes = { ".png", ".jpg", ".jpeg", ".heic", ".gif", ".tiff", ".tif", ".bmp" };
    public static readonly string[] VideoTypes = { ".mp4", ".mov", ".m4v", ".wmv", ".mkv" };
    public static readonly string[] AudioTypes = { ".mp3", ".m4a", ".wav", ".aac", ".flac" };

    /// <summary>Opens the native picker and resolves to a chosen path (or null).</summary>
    public static async Task<string> PickFile(params string[] extensions)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // A desktop WinUI picker must be tied to a window handle. When App.Main is null that step
        // is skipped.
        if (App.Main is { } window)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        foreach (var ext in extensions) picker.FileTypeFilter.Add(ext);
        // With no extensions, "*" is added so the picker still has a filter.
        if (extensions.Length == 0) picker.FileTypeFilter.Add("*");
        var file = await picker.PickSingleFileAsync();
        // A cancelled pick returns a null file, so the method returns null.
        return file?.Path;
    }

    /// <summary>
    /// Null or empty paths give an empty string.
    /// </summary>
    public static string FileName(string path) => string.IsNullOrEmpty(path) ? "" : System.IO.Path.GetFileName(path);
}

/// <summary>
/// A flow panel — measures each child at its desired size and wraps it onto the next line when
/// the available width runs out. Keeps a row of segmented options within the card rather than
/// racing the window edge.
/// </summary>
internal sealed class WrapFlow : Panel
{
    public double HorizontalSpacing { get; set; } = 8;
    public double VerticalSpacing { get; set; } = 6;

    /// <summary>
    /// Each child is measured with the available width and unbounded height. A child moves to a new
    /// row only when it is not first on its row, so one too wide for the panel still sits alone on
    /// its own row. For example, with width 100, spacing 8 and three children 40 wide, the first
    /// two fit (x reaches 96), the third wraps, and used ends at 88.
    /// </summary>
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        double x = 0, y = 0, rowHeight = 0, used = 0;
        foreach (UIElement child in Children)
        {
            child.Measure(new Windows.Foundation.Size(availableSize.Width, double.PositiveInfinity));
            var d = child.DesiredSize;
            if (x > 0 && x + d.Width > availableSize.Width)
            {
                y += rowHeight + VerticalSpacing;
                x = 0;
                rowHeight = 0;
            }
            x += d.Width + HorizontalSpacing;
            rowHeight = Math.Max(rowHeight, d.Height);
            // Subtracting the spacing leaves out the gap added after the row's last child.
            used = Math.Max(used, x - HorizontalSpacing);
        }
        // With infinite width the panel asks for the widest row. Otherwise it is capped at the
        // width it was offered.
        return new Windows.Foundation.Size(
            double.IsInfinity(availableSize.Width) ? used : Math.Min(used, availableSize.Width),
            y + rowHeight);
    }

    /// <summary>
    /// Repeats the measure loop's wrap test against finalSize.Width, so rows break where measuring
    /// predicted only when the arranged width equals the measured one.
    /// </summary>
    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        double x = 0, y = 0, rowHeight = 0;
        foreach (UIElement child in Children)
        {
            var d = child.DesiredSize;
            if (x > 0 && x + d.Width > finalSize.Width)
            {
                y += rowHeight + VerticalSpacing;
                x = 0;
                rowHeight = 0;
            }
            child.Arrange(new Windows.Foundation.Rect(x, y, d.Width, d.Height));
            x += d.Width + HorizontalSpacing;
            rowHeight = Math.Max(rowHeight, d.Height);
        }
        // The returned width is the full width given, not the widest row.
        return new Windows.Foundation.Size(finalSize.Width, y + rowHeight);
    }
}
