using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Media;

namespace PelvaLia.App.Panels.Sports;

/// <summary>Shared primitives for the sports pack so its render sheets stay
/// consistent with the built-in overlay editors.</summary>
internal static class SportsUi
{
    /// <summary>
    /// Returns the same element so the call can wrap a constructor inline.
    /// </summary>
    public static T Centered<T>(T e) where T : FrameworkElement
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        e.VerticalAlignment = VerticalAlignment.Center;
        return e;
    }

    /// <summary>A one-line action or toggle. <paramref name="glyph"/>, when set,
    /// leads the label — used where an icon carries more than the words do.</summary>
    public static Button Pill(string text, Action click, bool lit = false,
        string? tip = null, bool enabled = true, string? glyph = null)
    {
        // The glyph and the label share one horizontal row, 6 apart, glyph first.
        UIElement content = glyph is not null
            ? Kit.HStack(6, Kit.Glyph(glyph, 12), Kit.Label(text, 12, false))
            : Kit.Label(text, 12, false);

        var b = new Button
        {
            Content = content, Padding = new Thickness(12, 7, 12, 7),
            IsEnabled = enabled, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // The accent fill marks state, not position — every pill renders the
        // same size, which a margin trick cannot deliver.
        if (lit)
            b.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        // Only given tips attach a tooltip, so untipped pills show nothing on hover.
        if (tip is not null)
            ToolTipService.SetToolTip(b, tip);
        // The handler ignores sender and args, so one action can back several pills.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Items flow left-to-right and wrap onto new rows when they no
    /// longer fit.</summary>
    public static Overlays.WrapFlow Flow(params UIElement[] items)
    {
        var flow = new Overlays.WrapFlow
        {
            HorizontalSpacing = 6, VerticalSpacing = 6,
        };
        // Null entries are skipped, so callers can pass a conditional element as null instead of
        // building the array by hand.
        foreach (var item in items)
            if (item is not null)
                flow.Children.Add(item);
        return flow;
    }

    public static TextBlock Big(string text, double size = 26, string brush = "InkBrush")
    {
        var t = Kit.Label(text, size);
        t.Foreground = RecordingUi.Brush(brush);
        t.FontWeight = FontWeights.Bold;
        return t;
    }

    /// <summary>Two equal columns, so side-by-side editors share their width
    /// instead of one sitting alone in a narrow middle column.</summary>
    public static Grid TwoColumns(UIElement left, UIElement right)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Left stays in the default column 0; only the right child needs an explicit column.
        grid.Children.Add(left);
        Grid.SetColumn((FrameworkElement)right, 1);
        grid.Children.Add(right);
        return grid;
    }

    public static Border Tile(UIElement child, string? stroke = null) => new()
    {
        Child = child, Padding = new Thickness(10), CornerRadius = new CornerRadius(8),
        Background = RecordingUi.Brush("TileBrush"),
        BorderBrush = RecordingUi.Brush(stroke ?? "TileBorderBrush"), BorderThickness = new Thickness(1),
    };

    /// <summary>The page's status banner, with its actions at the right.</summary>
    public static Border Banner(string eyebrow, string headline, string accent,
        string? actionText = null, Action? action = null, UIElement? trailing = null,
        string tintBrush = "BrandGreenBrush")
    {
        // Invariant upper-casing keeps the eyebrow from changing with the user's culture.
        var copy = Kit.VStack(0, Kit.Label(eyebrow.ToUpperInvariant(), 10, true, 0.7),
            Kit.HStack(6, Kit.Label(headline, 20), ColoredLabel(accent, 20, tintBrush)));

        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The star column takes whatever the Auto action column leaves.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(copy);

        var actions = Kit.HStack(8);
        if (trailing is not null) actions.Children.Add(trailing);
        // The button appears only when both text and action are given; either alone adds nothing.
        if (actionText is not null && action is not null)
            actions.Children.Add(Kit.TextButton(actionText, action));
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        return new Border
        {
            Child = grid, Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(10), Background = RecordingUi.Brush("TileBrush"),
            Margin = new Thickness(8, 8, 8, 0),
        };
    }

    private static TextBlock ColoredLabel(string text, double size, string brush)
    {
        var t = Kit.Label(text, size);
        t.Foreground = RecordingUi.Brush(brush);
        return t;
    }

    /// <summary>A styled yes/no prompt — the same surface as every other
    /// confirmation, rather than a stock system message box.</summary>
    public static Task<bool> Ask(XamlRoot root, string title, string message, string confirm)
        => Kit.Confirm(root, title, message, confirm, L10n.Get("Cancel"), destructive: true);

    /// <summary>A one-field prompt, styled like the rest. Resolves to the typed
    /// value, or null when cancelled.</summary>
    public static async Task<string?> Prompt(XamlRoot root, string title,
        string placeholder, string initial, string confirm)
    {
        // A missing root resolves as null, the same as a cancel.
        if (root is null) return null;
        var box = new TextBox { PlaceholderText = placeholder, Text = initial, MinWidth = 260 };
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = title, Content = box,
            PrimaryButtonText = confirm, CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Close or Escape yield null; an emptied box on confirm yields "", not null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text : null;
    }

    /// <summary>
    /// The returned task is discarded, so this returns while the dialog is still open.
    /// </summary>
    public static void Message(XamlRoot root, string title, string message)
        => Kit.Confirm(root, title, message, L10n.Get("OK"), null, destructive: false);
}
