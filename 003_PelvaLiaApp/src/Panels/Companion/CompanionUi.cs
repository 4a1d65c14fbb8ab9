/*
 * Builds the small WinUI controls that the Companion panels are made from: text blocks, buttons,
 * toggles, two-column grids, setting rows, confirm and prompt dialogs, glyph lookups and
 * horizontal strips. Each builder returns a new control and hooks the caller's plain delegate into
 * that control's event, so callers never handle XAML events themselves. SettingRow is built from
 * Toggle, Text and Caption, and it writes every edit back through the row's own Get and Set
 * accessors. The brush properties use a themed resource when Resolve finds one and otherwise fall
 * back to a static brush. Both dialog helpers need a XamlRoot and do nothing without one.
 */
namespace PelvaLia.App.Panels.Companion;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// Small control builders shared by the Companion panels.
/// </summary>
internal static class CompanionUi
{
    /// <summary>
    /// Text is set to no wrapping and no trimming, so a long string runs past its slot instead of
    /// breaking or showing an ellipsis. The color argument is copied straight into Foreground,
    /// including when it is null.
    /// </summary>
    public static TextBlock Text(string text, double size = 12, bool bold = false, double opacity = 1, Brush? color = null) => new()
    {
        Text = text,
        FontSize = size,
        Opacity = opacity,
        TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.None,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = color,
        VerticalAlignment = VerticalAlignment.Center
    };

    public static TextBlock Caption(string text, double size = 11, double opacity = 0.7)
        => Panels.Cameras.PanelCards.Caption(text, size, opacity);

    /// <summary>
    /// These properties are expression-bodied, so every access looks the brush up again.
    /// </summary>
    public static Brush Success => Panels.Cameras.PanelBrushes.Resolve("SuccessBrush") ?? Panels.Cameras.PanelBrushes.Static("StatusLiveBrush");
    public static Brush Warning => Panels.Cameras.PanelBrushes.Resolve("WarningBrush") ?? Panels.Cameras.PanelBrushes.Static("StatusWarningBrush");
    /// <summary>
    /// Danger has no themed lookup and always returns the static error brush.
    /// </summary>
    public static Brush Danger => Panels.Cameras.PanelBrushes.Static("StatusErrorBrush");
    public static Brush Link => Panels.Cameras.PanelBrushes.Resolve("LinkBrush") ?? Panels.Cameras.PanelBrushes.Static("BrandBlueBrush");

    public static Button Btn(string text, System.Action click, Brush? background = null, bool enabled = true, string? tooltip = null, string? glyph = null)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The glyph icon, when one is given, is added before the label in the same horizontal
        // stack.
        if (glyph != null) inner.Children.Add(Panels.Cameras.PanelCards.Icon(glyph, 12));
        inner.Children.Add(new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.None });
        var b = new Button { Content = inner, IsEnabled = enabled, Padding = new Thickness(10, 4, 10, 4) };
        // Only a custom background also forces a white foreground. Without a background, the
        // button keeps its default colors.
        if (background != null)
        {
            b.Background = background;
            b.Foreground = Panels.Cameras.PanelBrushes.Hex("#FFFFFF");
        }
        if (tooltip != null) ToolTipService.SetToolTip(b, tooltip);
        // The sender and event arguments are ignored, and `click` runs on every click.
        b.Click += (_, _) => click();
        return b;
    }

    public static ToggleSwitch Toggle(string header, bool isOn, System.Action<bool> toggled, string? tooltip = null, bool enabled = true)
    {
        var t = new ToggleSwitch { Header = header, IsOn = isOn, IsEnabled = enabled };
        if (tooltip != null) ToolTipService.SetToolTip(t, tooltip);
        // The handler reads t.IsOn through the closure, so `toggled` receives the state after the
        // switch has flipped.
        t.Toggled += (_, _) => toggled(t.IsOn);
        return t;
    }

    /// <summary>Two columns: a content-sized left and a star-sized right.</summary>
    public static UIElement TwoColumn(UIElement left, UIElement right, GridLength? leftWidth = null)
    {
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = leftWidth ?? GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(left);
        // `right` must be a FrameworkElement, because this cast throws for any other UIElement.
        Grid.SetColumn((FrameworkElement)right, 1);
        g.Children.Add(right);
        // The right element is aligned right inside the star column, so it sits against the grid's
        // right edge rather than stretching.
        if (right is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Right;
        return g;
    }

    /// <summary>Renders one declarative row as a toggle or a labelled slider.</summary>
    public static UIElement SettingRow(CompanionSettingRow row, System.Action? changed = null)
    {
        var stack = new StackPanel { Spacing = 2 };
        // Only Toggle rows become switches. Every other kind is drawn as a slider with a title and
        // a value readout.
        if (row.Kind == CompanionSettingKind.Toggle)
        {
            stack.Children.Add(Toggle(row.Title, row.IsOn, on =>
            {
                // On is stored as 1 and off as 0 through row.Set, and `changed` fires on each
                // flip.
                row.Set(on ? 1 : 0);
                changed?.Invoke();
            }, enabled: row.Enabled));
        }
        else
        {
            // The grid has three columns: an auto-sized title, a star-sized slider and an
            // auto-sized value readout.
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var value = Text(row.Text, 12, opacity: 0.8);
            value.FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["MonoFont"];
            // Object initializers assign in order, so Minimum and Maximum are set before Value.
            // For example, with a range of 0–500 and Get() returning 300, the value is not clamped
            // against the slider's default maximum.
            var slider = new Slider { Minimum = row.Min, Maximum = row.Max, StepFrequency = row.Step, Value = row.Get(), IsEnabled = row.Enabled, MinWidth = 120 };
            // Every value change, including each step of a drag, writes through row.Set and then
            // refreshes the readout from row.Text. The readout therefore shows the row's own
            // formatting of the stored value.
            slider.ValueChanged += (_, e) =>
            {
                row.Set(e.NewValue);
                value.Text = row.Text;
            };
            // `changed` is raised when the slider loses pointer capture, such as at the end of a
            // drag, rather than on every ValueChanged.
            slider.PointerCaptureLost += (_, _) => changed?.Invoke();
            grid.Children.Add(Text(row.Title, 12));
            Grid.SetColumn(slider, 1);
            grid.Children.Add(slider);
            Grid.SetColumn(value, 2);
            grid.Children.Add(value);
            stack.Children.Add(grid);
        }
        // The caption line is added only when the row has non-empty caption text.
        if (!string.IsNullOrEmpty(row.Caption)) stack.Children.Add(Caption(row.Caption));
        return stack;
    }

    /// <summary>Shows a confirm dialog and runs `action` on Accept.</summary>
    public static async System.Threading.Tasks.Task Confirm(XamlRoot? root, string title, string message, string confirm, string cancel, System.Action action)
    {
        // With no XamlRoot, no dialog is shown and `action` never runs.
        if (root == null) return;
        var dlg = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords, MaxWidth = 420 },
            PrimaryButtonText = confirm,
            CloseButtonText = cancel,
            DefaultButton = ContentDialogButton.Close
        };
        var result = await dlg.ShowAsync();
        // `action` runs only for the primary result. Closing or cancelling the dialog does
        // nothing.
        if (result == ContentDialogResult.Primary) action();
    }

    /// <summary>Shows a one-line text prompt and runs `accept` on Accept.</summary>
    public static async System.Threading.Tasks.Task Prompt(XamlRoot? root, string title, string message, string placeholder, string initial, string ok, string cancel, System.Action<string> accept, string? extraText = null, System.Action? extra = null)
    {
        // As in Confirm, a null root means no dialog appears and neither callback runs.
        if (root == null) return;
        var box = new TextBox { PlaceholderText = placeholder, Text = initial, MinWidth = 260 };
        var panel = new StackPanel { Spacing = 8 };
        if (!string.IsNullOrEmpty(message)) panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords, MaxWidth = 420 });
        panel.Children.Add(box);
        var dlg = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = panel,
            PrimaryButtonText = ok,
            CloseButtonText = cancel,
            DefaultButton = ContentDialogButton.Primary
        };
        // The secondary button appears only when extraText is supplied. If `extra` is null,
        // choosing it does nothing.
        if (extraText != null) dlg.SecondaryButtonText = extraText;
        var result = await dlg.ShowAsync();
        // The box text is read after the dialog closes and is passed on unchanged, which may be an
        // empty or whitespace-only string.
        if (result == ContentDialogResult.Primary) accept(box.Text);
        else if (result == ContentDialogResult.Secondary) extra?.Invoke();
    }

    /// <summary>
    /// Maps an SF Symbol name onto a closest Segoe Fluent glyph.
    /// </summary>
    public static string Glyph(string sfSymbol) => sfSymbol switch
    {
        "video.fill" or "video" => "\uE714",
        "camera.fill" => "\uE722",
        "play.rectangle.fill" or "play.fill" => "\uE768",
        "pause.fill" => "\uE769",
        "stop.fill" => "\uE71A",
        "forward.end.fill" or "forward.fill" => "\uE893",
        "backward.end.fill" or "backward.fill" => "\uE892",
        "record.circle" => "\uE7C8",
        "mic.fill" => "\uE720",
        "speaker.wave.2.fill" or "speaker.wave.3.fill" => "\uE767",
        "speaker.slash.fill" => "\uE74F",
        "hand.raised" or "hand.raised.fill" => "\uE7C9",
        "megaphone.fill" => "\uE720",
        "books.vertical.fill" or "book.fill" => "\uE82D",
        "eye.fill" => "\uE7B3",
        "eye.slash.fill" => "\uED1A",
        "star.fill" => "\uE734",
        "heart.fill" => "\uEB51",
        "bolt.fill" => "\uE945",
        "person.fill" or "person.crop.rectangle" => "\uE77B",
        "person.2.fill" => "\uE716",
        "clock.fill" or "timer" => "\uE916",
        "bell.fill" => "\uEA8F",
        "flag.fill" => "\uE7C1",
        "gearshape.fill" => "\uE713",
        "lock.fill" => "\uE72E",
        "lock.open.fill" => "\uE785",
        "iphone" or "iphone.radiowaves.left.and.right" => "\uE8EA",
        "crown.fill" => "\uE734",
        "dot.radiowaves.left.and.right" or "antenna.radiowaves.left.and.right" => "\uE702",
        "square.3.layers.3d" or "rectangle.on.rectangle" => "\uE81E",
        "viewfinder" or "scope" => "\uE799",
        "arrow.triangle.2.circlepath" => "\uE895",
        "photo.fill" => "\uEB9F",
        "music.note" or "waveform" => "\uE8D6",
        _ => "\uE739"
    };

    /// <summary>A left-to-right strip of elements on a single line.</summary>
    public static Panel Wrap(params UIElement[] children)
    {
        // The strip is a horizontal StackPanel with 6-pixel spacing, and its children stay on one
        // line without wrapping.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// The scroller pans horizontally only, since vertical scrolling is disabled. It suits wide
    /// strips such as those built by Wrap.
    /// </summary>
    public static ScrollViewer HorizontalScroll(UIElement content) => new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        HorizontalScrollMode = ScrollMode.Auto,
        Content = content
    };
}
