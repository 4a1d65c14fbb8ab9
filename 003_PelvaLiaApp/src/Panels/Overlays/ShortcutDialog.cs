/*
 * Shows a modal dialog that draws the view model's key rows as buttons and sends both button
 * clicks and real keystrokes to vm.Press. Whenever Press returns true, the dialog hides itself.
 * The dialog must be created before Build runs, because Build writes its Content and the click
 * handlers capture it. After the dialog closes, vm.Clear runs only if the Clear (primary) button
 * closed it and the view model does not report ShouldClose.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Overlays;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>
/// A mapped keyboard as a dialog :)
/// </summary>
internal static class ShortcutDialog
{
    /// <summary>Shows the editor and returns once it closes.</summary>
    public static async Task Show(XamlRoot root, ShortcutEditorViewModel vm)
    {
        ContentDialog dialog = null!;       // Assigned right after; the closures below use it later.

        void Build()
        {
            // The content is built once and not rebuilt after a press that leaves the dialog open.
            var stack = new StackPanel { Spacing = 3, MinWidth = 480 };
            stack.Children.Add(Kit.Caption(vm.Subtitle));

            // Each row keeps its own height and sits inset, so the keys read as a staircase.
            foreach ((IReadOnlyList<KeyCap> cells, int row) in vm.Rows.Select((cells, r) => (cells, r)))
            {
                // RowIndents is indexed by row position, so it needs at least as many entries as
                // vm.Rows has rows.
                var line = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 3,
                    Margin = new(ShortcutEditorViewModel.RowIndents[row], 0, 0, 0),
                };
                foreach (KeyCap cap in cells)
                {
                    // Keys in the Gone state are only dimmed, so they can still be clicked and
                    // still reach vm.Press.
                    Button button = new()
                    {
                        Width = cap.Width,
                        Height = 28,
                        Padding = new(0),
                        Content = Kit.Label(cap.Key, 11, bold: true),
                        Opacity = cap.State == KeyCapState.Gone ? 0.4 : 1,
                    };
                    if (cap.State == KeyCapState.Pressed)
                    {
                        // The style is looked up by key in the application resources, and the cast
                        // expects that resource to exist.
                        button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
                    }
                    if (cap.Tooltip != null)
                    {
                        ToolTipService.SetToolTip(button, cap.Tooltip);
                    }
                    button.Click += (_, _) =>
                    {
                        // Press returning false keeps the dialog open for another key.
                        if (vm.Press(cap.Key))
                        {
                            dialog.Hide();
                        }
                    };
                    line.Children.Add(button);
                }
                stack.Children.Add(line);
            }

            dialog.Content = stack;
        }

        dialog = new()
        {
            XamlRoot = root,
            Title = vm.Title,
            PrimaryButtonText = L10n.Get("Clear"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // This call has to come after the assignment above, since Build sets dialog.Content.
        Build();

        // A real keystroke presses the matching key too.
        dialog.KeyDown += (_, e) =>
        {
            // Keys with no mapping give null and are ignored, so the dialog's own keyboard
            // handling still gets them.
            string? key = ShortcutEditorViewModel.KeyFromVirtualKey((int)e.Key);
            if (key != null && vm.Press(key))
            {
                // Marking the event handled stops the same keystroke from being processed further
                // once it has been taken as the chosen key.
                e.Handled = true;
                dialog.Hide();
            }
        };

        // A Hide call makes ShowAsync return None, so a key chosen by click or keystroke never
        // triggers Clear.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && !vm.ShouldClose)
        {
            vm.Clear();
        }
    }
}
