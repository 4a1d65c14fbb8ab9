/*
 * Builds a modal editor for a lower third from a LowerThirdSheetViewModel and waits until it
 * closes. Each field writes straight into the view model. Local refresh functions then rebuild
 * only the part of the dialog that depends on the changed value: the preview, the style gallery,
 * or the background section. The gallery and the form sit in two scrolling columns. vm.Save runs
 * only when the dialog closes through the primary button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.App.Controls;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Theme;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>
/// The lower-third editor — a ContentDialog with a split view: a style gallery
/// on the left, the editing fields with a live preview on the right.
/// </summary>
internal static class LowerThirdSheet
{
    public static async Task Show(XamlRoot root, LowerThirdSheetViewModel vm)
    {
        // The Save button's enabled state is read from CanSave once here. After that, only the
        // primary-text field updates it.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = vm.Header,
            PrimaryButtonText = L10n.Get("Save"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = vm.CanSave,
        };

        var preview = new Border
        {
            Height = 150,
            CornerRadius = new CornerRadius(8),
            Background = Kit.Hex("#4D4D4D"),
            BorderBrush = Kit.Hex("#808080", 77),
            BorderThickness = new Thickness(1),
        };

        // Replaces the preview's whole child on every call. Font sizes are scaled from
        // vm.FontSize: at 40 the name renders at 24 and the secondary line at 16. An empty name
        // shows the localized "Name" placeholder instead.
        void RefreshPreview()
        {
            var body = Kit.VStack(4);
            body.Padding = new Thickness(20, 8, 20, 20);
            body.VerticalAlignment = VerticalAlignment.Center;
            body.HorizontalAlignment = HorizontalAlignment.Left;
            body.Background = Kit.Hex(vm.BackgroundColor);
            body.Children.Add(new TextBlock
            {
                Text = vm.PrimaryText.Length > 0 ? vm.PrimaryText : L10n.Get("Name"),
                FontSize = vm.FontSize * 0.6, Foreground = Kit.Hex(vm.TextColor),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            });
            // The secondary line is left out entirely when its text is empty, so the name sits
            // alone in the preview.
            if (vm.SecondaryText.Length > 0)
                body.Children.Add(new TextBlock
                {
                    Text = vm.SecondaryText, FontSize = vm.FontSize * 0.4,
                    Foreground = Kit.Hex(vm.TextColor, 204), TextWrapping = TextWrapping.Wrap,
                });
            preview.Child = body;
        }

        // Style gallery.
        var styles = Kit.VStack(6);
        // Makes one row per LowerThirdStyle value and highlights the row equal to vm.Style.
        // Tapping a row sets the style, then redraws both the gallery, to move the highlight, and
        // the preview.
        void RefreshStyles()
        {
            styles.Children.Clear();
            foreach (var s in Enum.GetValues<LowerThirdStyle>())
            {
                var selected = s == vm.Style;
                var row = new Border
                {
                    Padding = new Thickness(8),
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(selected ? 2 : 1),
                    BorderBrush = selected
                        ? Kit.Static("BrandBlueBrush")
                        : Kit.Hex("#808080", 77),
                    Background = selected ? Kit.Hex("#0A84FF", 51) : null,
                    Child = Kit.Label(OverlayPresentation.StyleName(s)),
                };
                row.Tapped += (_, _) =>
                {
                    vm.Style = s;
                    RefreshStyles();
                    RefreshPreview();
                };
                styles.Children.Add(row);
            }
        }

        var form = Kit.VStack(12);
        form.Children.Add(Kit.Label(L10n.Get("Content"), 13, bold: true));
        // This is the only field that updates the Save button, because CanSave is re-evaluated
        // here after PrimaryText changes.
        form.Children.Add(Kit.Field(L10n.Get("Enter name..."), vm.PrimaryText,
            v => { vm.PrimaryText = v; dialog.IsPrimaryButtonEnabled = vm.CanSave; RefreshPreview(); }));
        form.Children.Add(Kit.Field(L10n.Get("Enter title or role..."), vm.SecondaryText,
            v => { vm.SecondaryText = v; RefreshPreview(); }));
        // The overlay name is stored without refreshing the preview, since RefreshPreview does not
        // use it.
        form.Children.Add(Kit.Field(L10n.Get("e.g., Pastor Smith"), vm.OverlayName,
            v => vm.OverlayName = v));

        form.Children.Add(Kit.Label(L10n.Get("Styling"), 13, bold: true));
        form.Children.Add(Kit.Row(L10n.Get("Font"), Kit.Combo(LowerThirdSheetViewModel.Fonts,
            vm.FontName, f => f, v => vm.FontName = v, 150)));
        // The label casts the value to int, so 36.7 is shown as "36pt".
        form.Children.Add(Kit.SliderRow(L10n.Get("Size"), 12, 84, 2, vm.FontSize,
            v => { vm.FontSize = v; RefreshPreview(); }, v => ((int)v) + "pt"));

        form.Children.Add(Kit.HStack(12,
            Kit.ColorField(L10n.Get("Background"), vm.BackgroundColor,
                v => { vm.BackgroundColor = v; RefreshPreview(); }),
            Kit.ColorField(L10n.Get("Text Color"), vm.TextColor,
                v => { vm.TextColor = v; RefreshPreview(); }),
            Kit.ColorField(L10n.Get("Accent"), vm.AccentColor, v => vm.AccentColor = v)));

        // Any value other than regular, bold or italic is labelled Bold Italic.
        form.Children.Add(Kit.Row(L10n.Get("Font Style"), Kit.Combo(LowerThirdSheetViewModel.FontStyles,
            vm.FontStyle, f => f switch
            {
                "regular" => L10n.Get("Regular"), "bold" => L10n.Get("Bold"),
                "italic" => L10n.Get("Italic"), _ => L10n.Get("Bold Italic"),
            }, v => vm.FontStyle = v, 150)));

        var bgHost = Kit.VStack(6);
        // Clears and rebuilds the background section. Picking a type calls this again, so the
        // image or video picker for the new type appears and the old one goes away.
        void RefreshBackground()
        {
            bgHost.Children.Clear();
            bgHost.Children.Add(Kit.Row(L10n.Get("Background Type"), Kit.Segmented(
                OverlayRaw.LowerThirdBackgroundStyles, vm.BackgroundStyle,
                b => b switch { "solidColor" => L10n.Get("Solid Color"), "image" => L10n.Get("Image"),
                                _ => L10n.Get("Video") },
                b => { vm.BackgroundStyle = b; RefreshBackground(); })));
            if (vm.ShowsImagePicker)
                bgHost.Children.Add(Kit.HStack(8,
                    Kit.TextButton(L10n.Get("Choose Image…"), async () =>
                    {
                        var p = await Kit.PickFile(Kit.ImageTypes);
                        // A null result, such as a cancelled picker, leaves the current path and
                        // the section unchanged.
                        if (p != null) { vm.ImagePath = p; RefreshBackground(); }
                    }),
                    Kit.Label(Kit.FileName(vm.ImagePath), 11)));
            if (vm.ShowsVideoPicker)
            {
                bgHost.Children.Add(Kit.HStack(8,
                    Kit.TextButton(L10n.Get("Choose Video…"), async () =>
                    {
                        var p = await Kit.PickFile(Kit.VideoTypes);
                        if (p != null) { vm.VideoPath = p; RefreshBackground(); }
                    }),
                    Kit.Label(Kit.FileName(vm.VideoPath), 11)));
                bgHost.Children.Add(Kit.Caption(vm.VideoNote, 10, 0.7));
            }
        }
        // Builds the section once before it is added, so it appears filled the first time the
        // dialog opens.
        RefreshBackground();
        form.Children.Add(bgHost);

        form.Children.Add(Kit.Row(L10n.Get("Auto Display:"), Kit.Segmented(
            LowerThirdSheetViewModel.AutoDisplayChoices, vm.AutoDisplayMinutes,
            m => m == 0 ? L10n.Get("Manual") : L10n.Get("Every %d min", m),
            m => vm.AutoDisplayMinutes = m)));

        form.Children.Add(Kit.Label(L10n.Get("Preview"), 13, bold: true));
        form.Children.Add(preview);
        // The first gallery and preview are built only after every field above exists and the
        // preview has been added to the form.
        RefreshStyles();
        RefreshPreview();

        // The gallery gets a fixed 220-pixel column and the form takes the remaining width. Each
        // column scrolls on its own once its content is taller than 520.
        var grid = new Grid { ColumnSpacing = 16, MinWidth = 640 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new ScrollViewer { Content = styles, MaxHeight = 520 });
        var right = new ScrollViewer { Content = form, MaxHeight = 520 };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        dialog.Content = grid;

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            vm.Save();
    }
}
