/*
 * Builds a card for one person of the session: a header and subline, then either the assigned
 * voice's adjustment lines, a message that no voices exist, or pills to pick a voice, followed by
 * buttons to edit, finish, take the voice off or swap it. Every action that changes the view model
 * goes through Refresh, which rebuilds the whole card from the view model and then reports through
 * the changed callback. The edit button opens VoiceAdjustmentEditor, a dialog that edits a local
 * copy of the voice's adjustments and hands the result to the view model only on Save or Delete.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Audio;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// A person of the session and the voice assigned to them.
/// </summary>
internal sealed class VoicePersonPanel : UserControl {
    /// <summary>
    /// Source of every displayed value and target of every edit; the card keeps no display state of
    /// its own.
    /// </summary>
    private readonly VoicePersonViewModel _vm;
    /// <summary>
    /// Called after each rebuild caused by an edit, so the owner can react to the change.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Handed straight to the Done pill; the panel never calls it itself.
    /// </summary>
    private readonly Action _done;

    public VoicePersonPanel(VoicePersonViewModel vm, Action changed, Action done) {
        _vm = vm; _changed = changed; _done = done;
        Build();
    }

    /// <summary>
    /// Creates a fresh tree and assigns it to Content at the end, so calling it again replaces the
    /// previous card entirely instead of updating it.
    /// </summary>
    private void Build() {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Kit.Text(_vm.Header, 12, true, "BrandPurpleBrush"));
        stack.Children.Add(Kit.Text(_vm.Subline, 11, false, "InkTertiaryBrush", 1, true));

        // Three exclusive cases: an assigned voice shows its adjustment lines, no voices at all
        // shows a message, and otherwise the available voices are offered as pills.
        if (_vm.IsAssigned) {
            // An assigned voice with no lines gets the no-change text in place of the list.
            if (_vm.Lines.Count == 0)
                stack.Children.Add(Kit.Text(_vm.NoChangeText, 11, false, "InkSecondaryBrush", 1, true));

            foreach (var line in _vm.Lines) {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                row.Children.Add(Kit.Text(line.Label, 12, true, "InkBrush"));
                row.Children.Add(Kit.Text(line.Amount, 12, true, "BrandPurpleBrush"));
                row.Children.Add(Kit.Text(line.Baseline, 11, false, "InkTertiaryBrush"));
                stack.Children.Add(row);
            }

            stack.Children.Add(new Border {
                Child = Kit.Text(_vm.FollowNote, 11, false, "InkTertiaryBrush", 1, true),
                Padding = new Thickness(8), CornerRadius = new CornerRadius(6),
                BorderBrush = Kit.B("SeparatorBrush"), BorderThickness = new Thickness(1),
            });
        } else if (_vm.Voices.Count == 0) {
            stack.Children.Add(Kit.Text(_vm.NoVoicesText, 11, false, "InkSecondaryBrush", 1, true));
        } else {
            stack.Children.Add(Kit.Text(_vm.PickLabel, 11, false, "InkSecondaryBrush"));
            var pick = new WrapPanelLike();
            foreach (var v in _vm.Voices) {
                // Copied to a local so each pill's handler assigns the voice it was created for.
                var name = v.Name;
                // Assign changes the view model and Refresh redraws the card, which then takes the
                // assigned branch.
                var b = Kit.Pill(name, () => { _vm.Assign(name); Refresh(); });
                b.Margin = new Thickness(0, 0, 6, 6);
                pick.Children.Add(b);
            }
            stack.Children.Add(pick);
        }

        // The task from EditAsync is discarded; the dialog runs on its own and the card is rebuilt
        // from inside it when needed.
        stack.Children.Add(Kit.Pill(_vm.SaveLabel, () => { _ = EditAsync(); }, _vm.SaveTooltip,
                                   _vm.IsAssigned ? "" : ""));

        var row2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row2.Children.Add(Kit.Pill(L10n.Get("Done"), _done));
        // Take-off and swap only apply once a voice is assigned, so they appear only in that case.
        if (_vm.IsAssigned) {
            row2.Children.Add(Kit.Pill(L10n.Get("Take them off"), () => { _vm.TakeOff(); Refresh(); }, _vm.TakeOffTooltip));

            // Change which voice this person is.
            var swap = new DropDownButton {
                Content = Kit.Text(L10n.Get("Swap"), 11, true, "InkBrush"),
                MaxWidth = 90,
            };
            var menu = new MenuFlyout();
            // Every voice is listed, including the one currently assigned.
            foreach (var v in _vm.Voices) {
                var name = v.Name;
                var item = new MenuFlyoutItem { Text = name };
                item.Click += (_, _) => { _vm.Assign(name); Refresh(); };
                menu.Items.Add(item);
            }
            swap.Flyout = menu;
            row2.Children.Add(swap);
        }
        stack.Children.Add(row2);

        Content = Kit.Card(stack, "BrandPurpleBrush", "PaneBrush");
    }

    /// <summary>
    /// Rebuilds before notifying, so the card already reflects the view model when the changed
    /// callback runs.
    /// </summary>
    private void Refresh() { Build(); _changed(); }

    private async Task EditAsync() {
        var root = XamlRoot;
        // Without a XamlRoot the panel is not in a visual tree and a ContentDialog cannot be
        // shown, so the edit is skipped.
        if (root == null) return;
        // Rebuilds only when the dialog saved or deleted; Cancel returns false and leaves the card
        // as it is.
        if (await VoiceAdjustmentEditor.ShowAsync(root, _vm.Voice, _vm)) Refresh();
    }
}

internal static class VoiceAdjustmentEditor {
    /// <summary>
    /// One voice's settings as a dialog: a name and a slider per adjustment.
    /// </summary>
    public static async Task<bool> ShowAsync(XamlRoot root, VoiceAdjustment? existing,
                                             VoicePersonViewModel vm) {
        // A new voice starts from a default VoiceAdjustment, so the box starts with that default's
        // name.
        var name = new TextBox { PlaceholderText = "Susie", Text = (existing ?? new VoiceAdjustment()).Name };
        // An existing voice keeps its name: the box is disabled and Save reuses existing.Name
        // whatever the text.
        name.IsEnabled = existing == null;

        var note = Kit.Text("", 10, false, "InkTertiaryBrush", 1, true);
        // Blank input shows NAME as the example; otherwise the text is uppercased, so typing alto
        // shows ALTO.
        void Note() => note.Text = L10n.Get(
            "A song asks for this with {VOICE:%@}. A camera zone of the same name brings it along automatically.",
            string.IsNullOrWhiteSpace(name.Text) ? "NAME" : name.Text.ToUpperInvariant());
        name.TextChanged += (_, _) => Note();
        // Called once so the note is filled before the first keystroke.
        Note();

        var body = new StackPanel { Spacing = 10, MinWidth = 340 };
        body.Children.Add(Kit.Text(L10n.Get("Name"), 11, true, "InkSecondaryBrush"));
        body.Children.Add(name);
        body.Children.Add(note);

        // Each slider replaces this record with a modified copy; nothing reaches the view model
        // unless Save is pressed, so Cancel discards all slider changes.
        var current = existing ?? new VoiceAdjustment();
        void Slider(string title, string low, string high, string tip,
                    double min, double max, double value, Action<double> set) {
            var row = new StackPanel { Spacing = 2 };
            // The format has positive, negative and zero sections, so 2.5 reads +2.5 dB, -1 reads
            // -1.0 dB and zero reads +0.0 dB; the invariant culture keeps a dot as the decimal
            // separator.
            var readout = Kit.Text(value.ToString("+0.0;-0.0;+0.0", CultureInfo.InvariantCulture) + " dB", 10, false, "InkTertiaryBrush");
            var head = new Microsoft.UI.Xaml.Controls.Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(Kit.Text(title, 11, true, "InkBrush"));
            readout.SetValue(Microsoft.UI.Xaml.Controls.Grid.ColumnProperty, 1);
            head.Children.Add(readout);
            // Minimum and Maximum come before Value in the initializer, so a negative starting
            // value is not clamped against the slider's default range; moves go in 0.5 steps.
            var s = new Slider { Minimum = min, Maximum = max, StepFrequency = 0.5, Value = value };
            // Each move writes the value back through set and refreshes the readout with the same
            // format.
            s.ValueChanged += (_, e) => { set(e.NewValue); readout.Text = e.NewValue.ToString("+0.0;-0.0;+0.0", CultureInfo.InvariantCulture) + " dB"; };
            var ends = new Microsoft.UI.Xaml.Controls.Grid();
            ends.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ends.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ends.Children.Add(Kit.Text(low, 10, false, "InkTertiaryBrush"));
            var hi = Kit.Text(high, 10, false, "InkTertiaryBrush");
            hi.SetValue(Microsoft.UI.Xaml.Controls.Grid.ColumnProperty, 1);
            ends.Children.Add(hi);
            row.Children.Add(head);
            row.Children.Add(s);
            row.Children.Add(ends);
            row.Children.Add(Kit.Text(tip, 10, false, "InkTertiaryBrush", 1, true));
            body.Children.Add(row);
        }

        // Brightness, depth and level span -6 to 6, while de-ess and evenness start at 0 because
        // their low end means the profile's own setting.
        Slider(L10n.Get("Brighter"), L10n.Get("Duller"), L10n.Get("Brighter"),
               L10n.Get("Lifts the presence shelf. For someone who stands back off the microphone."),
               -6, 6, current.Brightness, v => current = current with { Brightness = v });
        Slider(L10n.Get("Deeper"), L10n.Get("Thinner"), L10n.Get("Deeper"),
               L10n.Get("Moves the low-cut corner. For a voice that sounds thin on this system."),
               -6, 6, current.Depth, v => current = current with { Depth = v });
        Slider(L10n.Get("Level"), L10n.Get("Quieter"), L10n.Get("Louder"),
               L10n.Get("Input trim, before everything else."),
               -6, 6, current.Gain, v => current = current with { Gain = v });
        Slider(L10n.Get("De-ess"), L10n.Get("As profile"), L10n.Get("More"),
               L10n.Get("Extra sibilance control on top of the profile's own."),
               0, 6, current.SibilanceControl, v => current = current with { SibilanceControl = v });
        Slider(L10n.Get("Evenness"), L10n.Get("As profile"), L10n.Get("More"),
               L10n.Get("More compression, for someone who swings from a whisper to a shout."),
               0, 12, current.Evenness, v => current = current with { Evenness = v });

        var dialog = new ContentDialog {
            XamlRoot = root,
            Title = existing == null ? L10n.Get("New Voice") : existing.Name,
            Content = new ScrollViewer { Content = body, MaxHeight = 520 },
            PrimaryButtonText = L10n.Get("Save"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Delete is offered only for an existing voice, which is what makes existing! below hold.
        if (existing != null) dialog.SecondaryButtonText = L10n.Get("Delete");

        // Save is disabled while the name is blank; the next line sets the initial state because
        // TextChanged has not fired yet.
        name.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(name.Text);
        dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(name.Text);

        var result = await dialog.ShowAsync();

        if (result == ContentDialogResult.Primary) {
            // New names are trimmed, so '  Alto ' is saved as 'Alto'; Clamped is applied before
            // the view model sees the values.
            var final = current with { Name = existing == null ? name.Text.Trim() : existing.Name };
            vm.Save(final.Clamped());
            return true;
        }
        if (result == ContentDialogResult.Secondary) {
            vm.Delete(existing!.Name);
            return true;
        }
        // Cancel or closing the dialog returns false, so the caller does not rebuild.
        return false;
    }
}
