/*
 * Shows a modal dialog for choosing a streaming platform and naming a new destination, and returns
 * the pair only when the primary button is pressed. The local variables platform and name are
 * shared by closures: platform buttons write platform and redraw the info panel, and the text
 * field writes name. The picker is built group by group into a two-column grid, the info panel is
 * drawn once before display, and the dialog's result decides whether the tuple or null is
 * returned.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Streaming;

namespace PelvaLia.App.Panels.Streaming;

/// <summary>
/// Add destination. Popular/church/other platform picker, a destination name
/// field and the chosen platform's setup info. Returns (platform, name) on OK.
/// </summary>
internal static class AddDestinationSheet
{
    /// <summary>Shows the dialog; null when cancelled.</summary>
    public static async Task<(StreamingPlatform Platform, string Name)?> ShowAsync(XamlRoot? root)
    {
        // Without a XamlRoot the dialog has nowhere to appear, so the call returns null, exactly
        // as a cancel would.
        if (root is null) return null;

        // YouTube is the starting choice, so pressing Add without clicking any platform still
        // yields YouTube.
        var platform = StreamingPlatform.YouTube;
        var name = "";

        _ = new RecordingUi.Section(() => null!);

        var infoHost = new ContentControl();
        // Each call builds a new panel for the current platform and swaps it into infoHost, so a
        // button click simply calls this again.
        void RenderInfo()
        {
            var info = Kit.VStack(4,
                Kit.Label(StreamingPlatforms.Raw(platform), 12, bold: true));
            // The one-click login line appears only for platforms that report OAuth support.
            if (StreamingPlatforms.SupportsOAuth(platform))
                info.Children.Add(Kit.Caption(L10n.Get("Supports easy one-click login"), 11, 0.8));
            info.Children.Add(Kit.Caption(DestinationViewModel.SetupInstructionsFor(platform), 10, 0.7));
            infoHost.Content = new Border
            {
                Child = info,
                Padding = new Microsoft.UI.Xaml.Thickness(10),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                Background = RecordingUi.Brush("TileBrush"),
            };
        }

        var picks = Kit.VStack(8);
        void AddGroup(string title, params (StreamingPlatform Id, string Label)[] items)
        {
            // Group titles are upper-cased with invariant culture so the result does not depend on
            // the current locale.
            picks.Children.Add(Kit.Caption(title.ToUpperInvariant(), 10, 0.6));
            var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (var i = 0; i < items.Length; i++)
            {
                var (id, label) = items[i];
                var b = new Button
                {
                    Content = Kit.HStack(8,
                        Kit.Glyph(DestinationViewModel.PlatformGlyph(id), 14, Kit.Hex(DestinationViewModel.PlatformColorHex(id))),
                        Kit.Label(label, 11)),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                var captured = id;
                // The handler overwrites the shared platform and redraws the info; buttons keep no
                // selected state of their own.
                b.Click += (_, _) => { platform = captured; RenderInfo(); };
                // Buttons fill two per row, and a row is added when an index first reaches it: for
                // the church group, index 2 (Resi) goes to row 1, column 0.
                if (i / 2 >= grid.RowDefinitions.Count)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(b, i / 2);
                Grid.SetColumn(b, i % 2);
                grid.Children.Add(b);
            }
            picks.Children.Add(grid);
        }

        AddGroup(L10n.Get("Popular Platforms"),
            (StreamingPlatform.YouTube, L10n.Get("YouTube Live")),
            (StreamingPlatform.Facebook, L10n.Get("Facebook Live")),
            (StreamingPlatform.Twitch, "Twitch"),
            (StreamingPlatform.Vimeo, "Vimeo"));
        AddGroup(L10n.Get("Church Platforms"),
            (StreamingPlatform.Subsplash, "Subsplash"),
            (StreamingPlatform.BoxCast, "BoxCast"),
            (StreamingPlatform.Resi, L10n.Get("Resi (Church Streaming TV)")));
        AddGroup(L10n.Get("Other"),
            (StreamingPlatform.Custom, L10n.Get("Custom RTMP")),
            (StreamingPlatform.Srt, L10n.Get("Custom SRT")),
            (StreamingPlatform.Whip, L10n.Get("Custom WHIP")));

        // Drawn once up front so the panel already describes the default platform when the dialog
        // opens.
        RenderInfo();

        // Every edit writes the field's text into name, so an untouched field leaves name as an
        // empty string.
        var nameBox = Kit.Field(L10n.Get("e.g., Main YouTube Channel"), "", v => name = v);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L10n.Get("Add Streaming Destination"),
            PrimaryButtonText = L10n.Get("Add Destination"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            MinWidth = 480,
            Content = new ScrollViewer
            {
                MaxHeight = 460,
                Content = Kit.VStack(10,
                    picks,
                    Kit.Caption(L10n.Get("Destination Name"), 11, 0.7),
                    nameBox,
                    infoHost),
            },
        };

        var result = await dialog.ShowAsync();
        // Close or Cancel gives null; on Add the name is returned unvalidated and may be empty.
        return result == ContentDialogResult.Primary ? (platform, name) : null;
    }
}
