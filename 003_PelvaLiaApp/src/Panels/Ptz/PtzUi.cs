/*
 * Static factories build WinUI controls in code and hand each one back with its events already
 * wired to callbacks from the caller. Brushes and fonts come from application resources by key.
 * Each control keeps its own state in lambda closures, such as a hold flag, a readout or a timer,
 * so calls to these factories share no state with one another. The dialog helpers show nothing
 * without a XamlRoot. The polling helper starts a timer on Loaded and stops it on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelvaLia.Core.Localization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>
/// Small building blocks shared by the PTZ panels:
/// summary-strip cards, slider rows, segmented buttons, pills.
/// </summary>
internal static class PtzUi
{
    /// <summary>
    /// Strict lookup that casts straight to Brush; TryRes below returns null instead when the key
    /// is absent or the value is not a Brush, so callers can fall back.
    /// </summary>
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    public static Brush? TryRes(string key) =>
        Application.Current.Resources.TryGetValue(key, out var value) ? value as Brush : null;

    public static FontFamily IconFont => (FontFamily)Application.Current.Resources["IconFont"];

    public static TextBlock Text(string text, double size = 12, bool bold = false, double opacity = 1,
        Brush? foreground = null)
    {
        // No wrapping and no trimming, so the text is laid out on one line at its full length.
        var t = new TextBlock { Text = text, FontSize = size, Opacity = opacity, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.None };
        if (bold) t.FontWeight = FontWeights.SemiBold;
        if (foreground != null) t.Foreground = foreground;
        return t;
    }

    public static TextBlock Caption(string text, double size = 11, double opacity = 0.7) =>
        new() { Text = text, FontSize = size, Opacity = opacity, TextWrapping = TextWrapping.WrapWholeWords };

    public static FontIcon Icon(string glyph, double size = 14) =>
        new() { Glyph = glyph, FontSize = size, FontFamily = IconFont };

    /// <summary>
    /// Because spacing comes before the params array, callers must pass spacing to supply children;
    /// Row(4) with no children gives an empty panel to fill later, as Pill does.
    /// </summary>
    public static StackPanel Row(double spacing = 8, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    public static StackPanel Column(double spacing = 6, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>Collapsible card — title, subtitle and a one-line summary.</summary>
    public static Expander Card(string title, string? subtitle, string? summary, UIElement content,
        bool expanded = true, Brush? tint = null)
    {
        var header = new StackPanel { Spacing = 1 };
        // The tint colours only the title; the summary sits beside it in the same row, and the
        // subtitle goes on its own line below.
        var titleRow = Row(8, Text(title, 14, bold: true, foreground: tint));
        if (!string.IsNullOrEmpty(summary))
            titleRow.Children.Add(Text(summary, 11, opacity: 0.7));
        header.Children.Add(titleRow);
        if (!string.IsNullOrEmpty(subtitle))
            header.Children.Add(Caption(subtitle, 11, 0.65));

        return new Expander
        {
            Header = header,
            Content = content,
            IsExpanded = expanded,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
    }

    public static Border Divider() =>
        new() { Height = 1, Background = Res("SeparatorBrush"), Margin = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>Label — slider — value readout.</summary>
    public static Grid SliderRow(string label, double min, double max, double step, double value,
        Func<string> valueText, Action<double> changed, string? tooltip = null)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelBlock = Text(label, 10, opacity: 0.7);
        // The value is clamped so an out-of-range start cannot be set (Math.Clamp throws if min
        // exceeds max); it is set before the handler is attached, so building the row never calls
        // changed.
        var slider = new Slider { Minimum = min, Maximum = max, StepFrequency = step, Value = Math.Clamp(value, min, max), MinWidth = 80, VerticalAlignment = VerticalAlignment.Center };
        // valueText takes no argument, so it must read whatever state changed updates; it is
        // called once here and again after every change.
        var valueBlock = Text(valueText(), 10);
        valueBlock.FontFamily = (FontFamily)Application.Current.Resources["MonoFont"];
        valueBlock.MinWidth = 34;
        valueBlock.TextAlignment = TextAlignment.Right;

        slider.ValueChanged += (_, e) =>
        {
            // changed runs before the readout is recomputed, so valueText sees the new value; e.g.
            // dragging to 3.5 stores 3.5 and then shows its text.
            changed(e.NewValue);
            valueBlock.Text = valueText();
        };

        // The label keeps the default column 0, the stretching slider goes to column 1 and the
        // readout to column 2.
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(valueBlock, 2);
        grid.Children.Add(labelBlock);
        grid.Children.Add(slider);
        grid.Children.Add(valueBlock);
        if (tooltip != null)
            ToolTipService.SetToolTip(grid, tooltip);
        return grid;
    }

    /// <summary>On/off switch without on/off labels.</summary>
    public static ToggleSwitch Switch(bool on, Action<bool> toggled, string? tooltip = null)
    {
        // Empty On/Off content hides the state labels, and MinWidth 0 lets the switch shrink to
        // its track.
        var sw = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0 };
        // The handler reads IsOn when the event fires, so toggled receives the new state.
        sw.Toggled += (_, _) => toggled(sw.IsOn);
        if (tooltip != null)
            ToolTipService.SetToolTip(sw, tooltip);
        return sw;
    }

    /// <summary>Small action pill.</summary>
    public static Button Pill(string text, Action click, string? tooltip = null, bool enabled = true,
        Brush? background = null, string? glyph = null)
    {
        var content = Row(4);
        if (glyph != null) content.Children.Add(Icon(glyph, 11));
        content.Children.Add(Text(text, 11, bold: true));

        var button = new Button { Content = content, Padding = new Thickness(8, 3, 8, 3), IsEnabled = enabled, MinHeight = 22 };
        if (background != null)
            button.Background = background;
        button.Click += (_, _) => click();
        if (tooltip != null)
            ToolTipService.SetToolTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Direction pad button: presses on pointer-down and releases on pointer-up,
    /// lost capture or unload — a press/release handshake for move start/stop.
    /// </summary>
    public static Border HoldButton(UIElement content, double width, double height,
        Action press, Action release, string? tooltip = null, double radius = 5)
    {
        var rest = Res("ControlBrush");
        // If ActionBrush is missing, the pressed look equals the resting one, but press and
        // release still fire.
        var down = TryRes("ActionBrush") ?? rest;

        var border = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(radius),
            Background = rest,
            Child = content,
            BorderBrush = Res("SeparatorBrush"),
            BorderThickness = new Thickness(1),
        };
        if (content is FrameworkElement element)
        {
            element.HorizontalAlignment = HorizontalAlignment.Center;
            element.VerticalAlignment = VerticalAlignment.Center;
        }

        // Per-button flag shared by the handlers below; it makes press and release strictly
        // alternate.
        var held = false;
        void release_(bool notify)
        {
            // Returning when not held makes release idempotent: pointer-up, capture loss and
            // unload can all arrive for one hold, yet release runs once.
            if (!held) return;
            held = false;
            border.Background = rest;
            if (notify) release();
        }

        border.PointerPressed += (_, e) =>
        {
            // Press starts only if no hold is active and pointer capture succeeds, so a second
            // finger or a failed capture does nothing.
            if (held || !border.CapturePointer(e.Pointer)) return;
            held = true;
            border.Background = down;
            press();
            e.Handled = true;
        };
        border.PointerReleased += (_, e) =>
        {
            // Releasing capture may raise PointerCaptureLost, which releases first; the call below
            // then finds held false and does nothing.
            border.ReleasePointerCapture(e.Pointer);
            release_(notify: true);
            e.Handled = true;
        };
        border.PointerCaptureLost += (_, _) => release_(notify: true);
        // Unloading while held still releases, so a move started by press is not left running
        // after the button leaves the tree.
        border.Unloaded += (_, _) => release_(notify: true);

        if (tooltip != null)
            ToolTipService.SetToolTip(border, tooltip);
        return border;
    }

    /// <summary>Plain tap button.</summary>
    public static Border TapButton(UIElement content, double width, double height, Action tap,
        string? tooltip = null, double radius = 5)
    {
        var border = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(radius),
            Background = Res("ControlBrush"),
            Child = content,
            BorderBrush = Res("SeparatorBrush"),
            BorderThickness = new Thickness(1),
        };
        if (content is FrameworkElement element)
        {
            element.HorizontalAlignment = HorizontalAlignment.Center;
            element.VerticalAlignment = VerticalAlignment.Center;
        }

        // Tapped fires only for a completed tap, not on pointer-down, and marking it handled keeps
        // parents from reacting.
        border.Tapped += (_, e) => { tap(); e.Handled = true; };
        if (tooltip != null)
            ToolTipService.SetToolTip(border, tooltip);
        return border;
    }

    /// <summary>Row of toggle buttons, one per option.</summary>
    public static StackPanel Segmented<T>(System.Collections.Generic.IReadOnlyList<T> options,
        Func<T, string> label, T selected, Action<T> choose, Func<T, bool>? enabled = null)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var option in options)
        {
            var o = option;
            // The checked states here are only the initial ones; clicking passes the option to
            // choose and leaves sibling buttons as they are.
            var button = new ToggleButton
            {
                IsChecked = EqualityComparer<T>.Default.Equals(o, selected),
                Content = Text(label(o), 11, bold: true),
                Padding = new Thickness(8, 3, 8, 3),
                IsEnabled = enabled?.Invoke(o) ?? true,
            };
            // Each button's closure captures its own option, so a click reports the option that
            // button was built for.
            button.Click += (_, _) => choose(o);
            panel.Children.Add(button);
        }
        return panel;
    }

    /// <summary>Combo box for enum values, with an optional leading entry for an unknown value.</summary>
    public static ComboBox Choice<T>(System.Collections.Generic.IReadOnlyList<T> options,
        Func<T, string> label, T? selected, Action<T> choose, string? unknown = null) where T : struct
    {
        var box = new ComboBox { MinWidth = 120 };
        if (unknown != null)
            box.Items.Add(unknown);
        foreach (var option in options)
            box.Items.Add(label(option));

        // The index is offset by one when an unknown entry leads; e.g. options [A,B,C] with B
        // selected gives 1+1=2. A null selection gives 0 (unknown) or -1 (no selection), and an
        // unmatched value gives -1+1=0.
        var index = selected is { } v ? options.ToList().FindIndex(x => EqualityComparer<T>.Default.Equals(x, v)) + (unknown != null ? 1 : 0) : (unknown != null ? 0 : -1);
        // Set before SelectionChanged is subscribed, so the initial selection does not call
        // choose.
        box.SelectedIndex = index;

        box.SelectionChanged += (_, _) =>
        {
            // Removing the offset maps the unknown entry to -1, which the range check rejects, so
            // picking it never calls choose.
            var i = box.SelectedIndex - (unknown != null ? 1 : 0);
            if (i >= 0 && i < options.Count)
                choose(options[i]);
        };
        return box;
    }

    public static async Task<bool> ConfirmAsync(XamlRoot? root, string title, string message,
        string confirm, bool destructive = true)
    {
        // Without a root no dialog can be shown, and the answer counts as not confirmed.
        if (root == null) return false;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords, MaxWidth = 420 },
            PrimaryButtonText = confirm,
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // True only when the primary (confirm) button is chosen; closing or cancelling gives
        // false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    public static async Task InfoAsync(XamlRoot? root, string title, string message)
    {
        // With no root the message is skipped silently.
        if (root == null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords, MaxWidth = 420 },
            CloseButtonText = L10n.Get("OK"),
        };
        await dialog.ShowAsync();
    }

    /// <summary>Lightweight dispatcher poll that runs only while the element is loaded.</summary>
    public static void WhileLoaded(FrameworkElement element, Func<double> intervalSeconds, Action refresh)
    {
        // Shared between the two handlers, so Unloaded can stop the timer that Loaded created.
        DispatcherTimerHandle? timer = null;
        element.Loaded += (_, _) =>
        {
            // An element can be loaded again after unloading, or without an unload in between, so
            // any old timer is stopped before a new one is made, leaving at most one running.
            timer?.Stop();
            // The interval is read on each load and floored at 0.1 seconds, so 0 or a negative
            // value gives 0.1 s; refresh runs on the element's dispatcher queue.
            timer = new DispatcherTimerHandle(element.DispatcherQueue, TimeSpan.FromSeconds(Math.Max(0.1, intervalSeconds())), refresh);
        };
        element.Unloaded += (_, _) =>
        {
            timer?.Stop();
            timer = null;
        };
    }

    /// <summary>
    /// Creates and starts a timer on construction; its only control afterwards is Stop.
    /// </summary>
    private sealed class DispatcherTimerHandle
    {
        private readonly DispatcherQueueTimer _timer;

        public DispatcherTimerHandle(DispatcherQueue queue, TimeSpan interval, Action tick)
        {
            // The timer belongs to the given queue, so Tick and the tick action run on that
            // queue's thread.
            _timer = queue.CreateTimer();
            _timer.Interval = interval;
            _timer.Tick += (_, _) => tick();
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
