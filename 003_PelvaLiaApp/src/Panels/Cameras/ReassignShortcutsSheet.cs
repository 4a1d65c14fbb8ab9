/*
 * Shows a dialog that lists every shortcut row from the studio commands, with a number picker
 * beside each, and lets the operator move a number key onto a row. The local Build function fills
 * the shared list and footer. It runs once before the dialog opens and again after every
 * reassignment, so each row is re-read from the commands rather than patched in place.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// Moves the numbers that cut to a camera, recall a zone and bring a guest up.
/// One list names every cut-able thing — cameras, zones, guests — beside the
/// number it answers to.
/// </summary>
internal static class ReassignShortcutsSheet
{
    public static async Task ShowAsync(XamlRoot root, StudioCommands commands)
    {
        var list = new StackPanel { Spacing = 6 };
        var footer = new TextBlock { Opacity = 0.7 };

        void Build()
        {
            list.Children.Clear();
            var rows = commands.ShortcutRows();
            if (rows.Count == 0)
                list.Children.Add(new TextBlock { Text = L10n.Get("No cameras, zones or guests to number yet.") });

            foreach (var row in rows)
            {
                var line = new Grid { ColumnSpacing = 8 };
                line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                var name = new TextBlock { Text = row.Name.Length > 0 ? row.Name : L10n.Get("Unnamed"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.None };
                var kind = new TextBlock { Text = L10n.Get(row.Kind), Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
                var picker = new ComboBox { Width = 90 };
                picker.Items.Add("—");
                foreach (var key in ShortcutKey.All) picker.Items.Add(key.DisplayLabel);
                // Index 0 is the dash entry for a row with no key, and a key's Ordinal is used
                // directly as its index in this list. Setting the index before the handler is
                // attached keeps this setup from firing SelectionChanged.
                picker.SelectedIndex = row.Key?.Ordinal ?? 0;
                // Copied per row so each handler reassigns its own row's target.
                var target = row.Target;
                picker.SelectionChanged += (_, _) =>
                {
                    // Choosing the dash, or having no selection (-1), leaves the assignments
                    // unchanged.
                    if (picker.SelectedIndex <= 0) return;
                    var key = ShortcutKey.FromOrdinal(picker.SelectedIndex);
                    var current = commands.ShortcutAssignments();
                    // Picking the key this target already holds returns early, skipping a needless
                    // reassignment and rebuild.
                    if (current.TryGetValue(target, out var mine) && mine == key) return;
                    commands.ReassignShortcut(target, key);
                    // Rebuilding re-reads every row, so any other row whose key changed with this
                    // reassignment shows its new value and the footer count updates.
                    Build();
                };
                Grid.SetColumn(kind, 1);
                Grid.SetColumn(picker, 2);
                line.Children.Add(name); line.Children.Add(kind); line.Children.Add(picker);
                list.Children.Add(line);
            }
            // Counts only rows holding a key; for example, three cameras with one numbered gives
            // 1.
            var numbered = rows.Count(r => r.Key != null);
            footer.Text = L10n.Get("%lld numbered · 18 keys available", numbered);
        }

        var panel = new StackPanel { Spacing = 8, Width = 420 };
        panel.Children.Add(new TextBlock { Text = L10n.Get("These are the number keys that cut to a camera, recall a zone or bring a guest up. Ctrl and the same number mutes a camera. They are not the camera numbers shown on the tiles."), TextWrapping = TextWrapping.WrapWholeWords, Opacity = 0.8 });
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 300 });
        panel.Children.Add(footer);
        Build();

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L10n.Get("Reassign Shortcut Numbers"),
            Content = panel,
            CloseButtonText = L10n.Get("Done"),
            DefaultButton = ContentDialogButton.Close,
        };
        await dialog.ShowAsync();
    }
}
