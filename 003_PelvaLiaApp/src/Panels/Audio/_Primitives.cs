/*
 * Shared builders for the audio panels' text, icons, cards, pill buttons, slider rows and toggle
 * rows. Colours are resolved from application resources by key through B. MeterClock limits a
 * CompositionTarget.Rendering callback to a requested rate, and it is subscribed only while its
 * host element is loaded.
 */
using System;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Audio;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// Helpers shared by the audio panels.
/// </summary>
internal static class Kit
{
    public static readonly SolidColorBrush ZoneGreen = new(Windows.UI.Color.FromArgb(255, 0x34, 0xC7, 0x59));
    public static readonly SolidColorBrush ZoneYellow = new(Windows.UI.Color.FromArgb(255, 0xFF, 0xCC, 0x00));
    public static readonly SolidColorBrush ZoneRed = new(Windows.UI.Color.FromArgb(255, 0xFF, 0x3B, 0x30));

    /// <summary>
    /// A missing key, or a resource that is not a Brush, yields a fresh gray brush instead of an
    /// exception. A misspelled key therefore shows up as gray on screen.
    /// </summary>
    public static Brush B(string key)
        => Application.Current.Resources.TryGetValue(key, out var v) && v is Brush b ? b : new SolidColorBrush(Colors.Gray);

    /// <summary>Adds a child to a panel and hands the panel back, so children chain.</summary>
    public static T A<T>(this T panel, UIElement child) where T : Panel
    {
        panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Scales the resource's own alpha rather than replacing it, after clamping alpha to 0..1. For
    /// example, alpha 0.5 on a colour with A=255 gives Math.Round(127.5), which is 128. Any brush
    /// that is not a SolidColorBrush is returned untinted.
    /// </summary>
    public static Brush Tint(string key, double alpha)
    {
        if (B(key) is SolidColorBrush s)
        {
            return new SolidColorBrush(Windows.UI.Color.FromArgb(
                (byte)Math.Round(Math.Clamp(alpha, 0, 1) * s.Color.A), s.Color.R, s.Color.G, s.Color.B));
        }
        return B(key);
    }

    /// <summary>
    /// Every state other than Muted and Caution maps to the success brush.
    /// </summary>
    public static Brush Flow(RowFlowState s) => s switch
    {
        RowFlowState.Muted => B("LiveBrush"),
        RowFlowState.Caution => B("WarningBrush"),
        _ => B("SuccessBrush"),
    };

    /// <summary>
    /// Both fonts are read straight from the resource indexer on every access, without the
    /// gray-style fallback that B provides.
    /// </summary>
    public static FontFamily IconFont => (FontFamily)Application.Current.Resources["IconFont"];
    public static FontFamily MonoFont => (FontFamily)Application.Current.Resources["MonoFont"];

    /// <summary>
    /// When color is given, it takes precedence over the brush key.
    /// </summary>
    public static TextBlock Text(string text, double size = 12, bool bold = false, string brush = "InkBrush",
        double opacity = 1, bool wrap = false, string? color = null) => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            Foreground = B(color ?? brush),
            Opacity = opacity,
            TextWrapping = wrap ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap,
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

    /// <summary>
    /// Null or empty text sets no tooltip, so callers can pass an optional tooltip straight
    /// through.
    /// </summary>
    public static void Tip(DependencyObject d, string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            ToolTipService.SetToolTip(d, text);
        }
    }

    /// <summary>
    /// padX and padY override padding per axis. For example, padding 6 with padX 10 gives left and
    /// right 10, top and bottom 6.
    /// </summary>
    public static Border Card(UIElement child, string border = "TileBorderBrush", string background = "TileBrush",
        double padding = 10, double radius = 8, double? padX = null, double? padY = null) => new()
        {
            Child = child,
            Padding = new(padX ?? padding, padY ?? padding, padX ?? padding, padY ?? padding),
            CornerRadius = new(radius),
            Background = B(background),
            BorderBrush = B(border),
            BorderThickness = new(1),
        };

    /// <summary>A pill button used for percentage presets and the like.</summary>
    public static Button Pill(string text, Action click, string? tooltip = null, string? glyph = null)
    {
        var sp = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 5 };
        // The optional glyph is placed before the label in the horizontal stack.
        if (glyph != null)
        {
            sp.Children.Add(Icon(glyph, 11));
        }
        sp.Children.Add(Text(text, 11, bold: true));

        var b = new Button
        {
            Content = sp,
            Padding = new(9, 3, 9, 3),
            CornerRadius = new(13),
            Style = (Style)Application.Current.Resources["ChipButton"],
        };
        // The Click event's sender and args are discarded; callers receive only a plain Action.
        b.Click += (_, _) => click();
        Tip(b, tooltip);
        return b;
    }

    /// <summary>A label + slider row.</summary>
    public static Grid SliderRow(string label, double min, double max, double step, double value,
        Func<double, string> readout, Action<double> changed, string? tooltip = null, double labelWidth = 120)
    {
        // Three columns: a fixed-width label, a star-sized slider that takes the remaining width,
        // and a 70-wide readout.
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new() { Width = new(labelWidth) });
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = new(70) });

        var l = Text(label, 12);
        l.VerticalAlignment = VerticalAlignment.Center;

        // The readout is filled from the starting value so it is correct before the first drag.
        var read = Text(readout(value), 11, bold: true);
        read.FontFamily = MonoFont;
        read.VerticalAlignment = VerticalAlignment.Center;
        read.HorizontalAlignment = HorizontalAlignment.Right;

        // Value is set in the initializer before ValueChanged is attached, so changed is not
        // called for the initial value.
        var s = new Slider { Minimum = min, Maximum = max, StepFrequency = step, Value = value, VerticalAlignment = VerticalAlignment.Center };
        // On each change the readout text is updated first, then the caller's changed callback
        // runs with the same new value.
        s.ValueChanged += (_, e) => { read.Text = readout(e.NewValue); changed(e.NewValue); };

        Grid.SetColumn(s, 1);
        Grid.SetColumn(read, 2);
        // The label has no Grid.SetColumn call, so it stays in column 0 by default.
        g.Children.Add(l);
        g.Children.Add(s);
        g.Children.Add(read);
        Tip(g, tooltip);
        return g;
    }

    public static Grid ToggleRow(string label, bool value, Action<bool> changed, string? detail = null, string? tooltip = null)
    {
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(Text(label, 12));
        if (!string.IsNullOrEmpty(detail))
        {
            text.Children.Add(Text(detail!, 11, brush: "InkTertiaryBrush", wrap: true));
        }

        // Empty On and Off content and a zero MinWidth keep the switch down to the bare toggle in
        // the Auto column.
        var t = new ToggleSwitch { IsOn = value, OnContent = "", OffContent = "", MinWidth = 0 };
        t.Toggled += (_, _) => changed(t.IsOn);

        Grid.SetColumn(t, 1);
        g.Children.Add(text);
        g.Children.Add(t);
        Tip(g, tooltip);
        return g;
    }

    /// <summary>
    /// The current meter sample rate, derived from the configured frame rate.
    /// </summary>
    public static double MeterFps(Core.State.Studio studio) => studio.Settings.StreamFrameRate.Fps();
}

/// <summary>
/// Drives per-frame UI animation from <see cref="CompositionTarget.Rendering"/>,
/// rate-limited to <paramref name="fps"/> and paused while the view is unloaded.
/// </summary>
internal static class MeterClock
{
    /// <summary>
    /// Each call captures its own stopwatch and last-tick time, so every host element is throttled
    /// independently.
    /// </summary>
    public static void Attach(FrameworkElement host, Func<double> fps, Action tick)
    {
        var watch = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        void OnRendering(object? s, object e)
        {
            var now = watch.Elapsed;
            // fps is clamped to at least 1, so a zero or negative rate gives one tick per second
            // instead of dividing by zero. For example, at 30 fps the interval is about 0.033 s,
            // so a 60 Hz render loop ticks on roughly every second frame.
            if ((now - last).TotalSeconds < 1.0 / Math.Max(1, fps()))
            {
                return;
            }
            // last is set to the actual frame time, not to last plus the interval, so late frames
            // push later ticks back rather than being made up.
            last = now;
            tick();
        }

        // The handler is added on Loaded and removed on Unloaded using the same local function, so
        // the removal matches the subscription and an unloaded view receives no ticks.
        host.Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
        host.Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }
}
