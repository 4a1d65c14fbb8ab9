/*
 * Builds the editor pane for an auto switcher overlay: a scrolling stack with the shared overlay
 * header on top and a column of setting cards below it. The constructor picks a settings editor
 * scoped either to one scene placement or to the overlay itself, then Rebuild throws away every
 * card and recreates it from that editor's current state. Each control writes straight through the
 * editor. Controls whose change alters which rows should appear, or what a summary says, also call
 * Rebuild so the whole card list is derived again. Camera lists come from the live camera hub, and
 * display names come from the studio settings.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Audio;

namespace PelvaLia.App.Panels.AutoSwitcher;

/// The Auto Switcher overlay's editor.
public sealed class AutoSwitcherOverlayEditorPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly Overlay _overlay;
    /// <summary>
    /// Every card reads from and writes to this editor. It is chosen once in the constructor, so
    /// the pane stays scene-scoped or overlay-scoped for its whole lifetime.
    /// </summary>
    private readonly AutoSwitcherSettingsEditor _ed;
    /// <summary>
    /// Rebuild empties and refills only this panel; the header above it is built once and kept
    /// across rebuilds.
    /// </summary>
    private readonly StackPanel _cards = new() { Spacing = 10 };
    private readonly OverlayEditorViewModel _vm;

    public AutoSwitcherOverlayEditorPane(ShellViewModel shell, Overlay overlay, SceneOverlay? placement, StudioScene? scene)
    {
        _shell = shell;
        _overlay = overlay;
        // The view model feeds the header and the shared Position, Transition and Effects cards,
        // while _ed holds the switcher-specific settings.
        _vm = new OverlayEditorViewModel(shell, overlay, placement, scene);
        // The scene-scoped editor is used only when both a placement and a scene are given; if
        // either is null, edits go to the overlay-level settings.
        _ed = placement is not null && scene is not null
            ? AutoSwitcherSettingsEditor.ForScene(shell.Studio, overlay, placement)
            : AutoSwitcherSettingsEditor.For(shell.Studio, overlay);

        var stack = new StackPanel { Spacing = 12, Padding = new Thickness(14) };
        stack.Children.Add(Header());
        stack.Children.Add(_cards);
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Runs last because the cards read _ed and _vm, which must already be assigned.
        Rebuild();
    }

    // The shared overlay header.
    private UIElement Header() => OverlayEditorPane.NameStrip(_vm, () => XamlRoot, _ => Rebuild());

    /// <summary>
    /// Recreates all cards in a fixed order. Any state a control holds on its own, such as the
    /// current selection or slider position, is rebuilt from the editor, so the editor is the only
    /// lasting store.
    /// </summary>
    private void Rebuild()
    {
        _cards.Children.Clear();
        _cards.Children.Add(AutoKit.Card(L10n.Get("Position & Size"), L10n.Get("Where it sits on the canvas and how big it is"), "",
            PelvaLia.App.Panels.Overlays.EditorCards.Position(_vm)));
        _cards.Children.Add(PoolCard());
        _cards.Children.Add(AvailableCard());
        _cards.Children.Add(IntervalCard());
        _cards.Children.Add(SilenceCard());
        _cards.Children.Add(FallbackCard());
        _cards.Children.Add(GroupsCard());
        _cards.Children.Add(AutoKit.Card(L10n.Get("Transition"), L10n.Get("How it appears and disappears"), "", PelvaLia.App.Panels.Overlays.EditorCards.Transition(_vm)));
        _cards.Children.Add(AutoKit.Card(L10n.Get("Effects"), L10n.Get("Blend, flip, rotate and color"), "", PelvaLia.App.Panels.Overlays.EditorCards.Effects(_vm, _shell)));
    }

    /// <summary>
    /// All camera labels go through this call, so the pool, available and group lists show the same
    /// names and sort by them.
    /// </summary>
    private string NameOf(Guid id) => _shell.Studio.Settings.CameraDisplayName(id);

    private UIElement PoolCard()
    {
        var rows = new StackPanel { Spacing = 6 };
        // An empty pool still yields a card, showing only these two hint lines, because the loop
        // below then adds no rows.
        if (_ed.Pool.Count == 0)
        {
            rows.Children.Add(AutoKit.Text(L10n.Get("Pool is empty"), 12, bold: true, brush: "InkSecondaryBrush"));
            rows.Children.Add(AutoKit.Text(L10n.Get("Add cameras from Green Room"), 11, brush: "InkTertiaryBrush"));
        }
        // Loops over a copy of the pool, so the pool can change while the rows are being built.
        foreach (var id in _ed.Pool.ToList())
        {
            var g = new Grid { ColumnSpacing = 8 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(AutoKit.Text(NameOf(id), 12, bold: true));
            // Removing rebuilds the pane, which moves the camera from this card into the Available
            // Cameras card.
            var remove = AutoKit.Pill(L10n.Get("Remove"), () => { _ed.RemoveFromPool(id); Rebuild(); });
            Grid.SetColumn(remove, 1);
            g.Children.Add(remove);
            rows.Children.Add(AutoKit.Box(g, "SeparatorBrush", "RecessBrush", 8, 6));
        }
        return AutoKit.Card(L10n.Get("Pool"), L10n.Get("Cameras the switcher will cycle through"), _ed.PoolSummary, rows, glyph: "\uE714");
    }

    private UIElement AvailableCard()
    {
        var rows = new StackPanel { Spacing = 6 };
        var inPool = _ed.Pool.ToHashSet();
        // Lists live sources that are neither in the pool nor graphic content, sorted
        // case-insensitively by display name. For example, "alpha", "Beta" and "Gamma" keep that
        // order.
        var available = CameraHub.Live.Sources.Where(s => !inPool.Contains(s.Id) && !s.IsGraphicContent)
            .OrderBy(s => NameOf(s.Id), StringComparer.OrdinalIgnoreCase).ToList();
        if (available.Count == 0)
            rows.Children.Add(AutoKit.Text(L10n.Get("All cameras are in the Pool"), 12, brush: "InkSecondaryBrush"));
        foreach (var s in available)
        {
            var g = new Grid { ColumnSpacing = 8 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(AutoKit.Text(NameOf(s.Id), 12, bold: true));
            var id = s.Id;
            // Adding works like removing in reverse: the editor gains the id, and the rebuild
            // moves the row into the Pool card.
            var add = AutoKit.Pill(L10n.Get("Add"), () => { _ed.AddToPool(id); Rebuild(); });
            Grid.SetColumn(add, 1);
            g.Children.Add(add);
            rows.Children.Add(AutoKit.Box(g, "SeparatorBrush", "RecessBrush", 8, 6));
        }
        return AutoKit.Card(L10n.Get("Available Cameras"), L10n.Get("Cameras not yet in the Pool"), "", rows, true, "\uE7C8");
    }

    private UIElement IntervalCard()
    {
        var s = new StackPanel { Spacing = 8 };

        var interval = new ComboBox();
        foreach (var raw in AutoSwitcherSettingsEditor.IntervalRaws)
            interval.Items.Add(raw == "Manual" ? L10n.Get("Manual") : L10n.Get("%@ sec", raw));
        // Items were added in IntervalRaws order, so a position in that list is also an index in
        // the combo box.
        interval.SelectedIndex = AutoSwitcherSettingsEditor.IntervalPosition(_ed.Settings.IntervalRawValue);
        // An index of -1 means nothing is selected, so it is ignored rather than used to read past
        // the list.
        interval.SelectionChanged += (_, _) => { if (interval.SelectedIndex >= 0) _ed.SetIntervalRaw(AutoSwitcherSettingsEditor.IntervalRaws[interval.SelectedIndex]); };
        s.Children.Add(Labeled(L10n.Get("Switch Interval:"), interval));

        // Toggling random rebuilds the pane so the max interval and selection mode rows appear or
        // disappear.
        s.Children.Add(AutoKit.ToggleRow(L10n.Get("Random timing between switches"), _ed.Random, on => { _ed.Random = on; Rebuild(); }));

        if (_ed.Random)
        {
            var maxBox = new ComboBox();
            // Max interval choices are IntervalRaws without its first four entries, and indexes
            // here refer to this shorter array.
            var maxRaws = AutoSwitcherSettingsEditor.IntervalRaws.Skip(4).ToArray();
            foreach (var raw in maxRaws) maxBox.Items.Add(L10n.Get("%@ sec", raw));
            // If the stored max is not in the shortened list, IndexOf returns -1 and Math.Max
            // turns that into 0, so the first choice is shown.
            maxBox.SelectedIndex = Math.Max(0, Array.IndexOf(maxRaws, _ed.Settings.MaxIntervalRawValue));
            maxBox.SelectionChanged += (_, _) => { if (maxBox.SelectedIndex >= 0) _ed.SetMaxIntervalRaw(maxRaws[maxBox.SelectedIndex]); };
            s.Children.Add(Labeled(L10n.Get("Max Interval:"), maxBox));
            s.Children.Add(AutoKit.Text(L10n.Get("Duration = group % × max, with ±10% variance, floored at min interval"), 11, brush: "InkTertiaryBrush", wrap: true));

            var mode = new ComboBox();
            var modes = new[] { AutoSwitcherSelectionMode.InverseWeighting, AutoSwitcherSelectionMode.WeightedByPercentage, AutoSwitcherSelectionMode.EqualProbability };
            foreach (var m in modes) mode.Items.Add(L10n.Get(AutoSwitcherSelectionModeInfo.DisplayName(m)));
            // A stored mode that is not one of these three gives -1, which leaves the combo box
            // with no selection.
            mode.SelectedIndex = Array.IndexOf(modes, _ed.SelectionMode);
            var desc = AutoKit.Text(L10n.Get(AutoSwitcherSelectionModeInfo.Description(_ed.SelectionMode)), 11, brush: "InkTertiaryBrush", wrap: true);
            mode.SelectionChanged += (_, _) =>
            {
                // Only the description text is updated in place; nothing else depends on the mode,
                // so no rebuild is needed.
                if (mode.SelectedIndex >= 0) { _ed.SelectionMode = modes[mode.SelectedIndex]; desc.Text = L10n.Get(AutoSwitcherSelectionModeInfo.Description(_ed.SelectionMode)); }
            };
            s.Children.Add(Labeled(L10n.Get("Selection Mode:"), mode));
            s.Children.Add(desc);
        }
        return AutoKit.Card(L10n.Get("Switch Interval"), L10n.Get("How often the picture changes"), _ed.TimingSummary, s, glyph: "\uE916");
    }

    private UIElement SilenceCard()
    {
        var s = new StackPanel { Spacing = 8 };
        s.Children.Add(AutoKit.ToggleRow(L10n.Get("Switch on silence gaps"), _ed.GapOn, on => { _ed.SetGapAwareness(on); Rebuild(); }));
        // Gap durations go from 0.5 to 3.0 seconds in 0.5 steps and are shown with one decimal,
        // such as "1.5s".
        s.Children.Add(AutoKit.SliderRow(L10n.Get("Gap Duration:"), 0.5, 3.0, 0.5, _ed.GapDuration, v => $"{v:0.0}s", v => _ed.GapDuration = v));
        s.Children.Add(AutoKit.SliderRow(L10n.Get("Cooldown:"), 0, 30, 1, _ed.GapCooldown, v => $"{v:0}s", v => _ed.GapCooldown = v));
        // The threshold is stored as a fraction and shown as a percent: 0.06 shows as "6%".
        s.Children.Add(AutoKit.SliderRow(L10n.Get("Silence Threshold:"), 0.02, 0.30, 0.02, _ed.SilenceThreshold, v => $"{v * 100:0}%", v => _ed.SilenceThreshold = v));
        s.Children.Add(AutoKit.Text(L10n.Get("Switch camera when audio drops below threshold for the specified duration. Cooldown prevents rapid switching."), 11, brush: "InkTertiaryBrush", wrap: true));

        // Toggling waiting for a pause rebuilds the pane so its three follow-up rows appear only
        // while it is on.
        s.Children.Add(AutoKit.ToggleRow(L10n.Get("Wait for a pause to cut"), _ed.DeferEnabled, on => { _ed.DeferEnabled = on; Rebuild(); }));
        if (_ed.DeferEnabled)
        {
            s.Children.Add(AutoKit.ToggleRow(L10n.Get("Cut on sentence end when available"), _ed.DeferSentenceEnd, on => _ed.DeferSentenceEnd = on));
            s.Children.Add(AutoKit.SliderRow(L10n.Get("Pause Length:"), 1, 5, 1, _ed.DeferGap, v => $"{v:0}s", v => _ed.DeferGap = v));
            s.Children.Add(AutoKit.SliderRow(L10n.Get("Give Up After:"), 2, 30, 1, _ed.DeferMaxWait, v => $"{v:0}s", v => _ed.DeferMaxWait = v));
            s.Children.Add(AutoKit.Text(L10n.Get("When the countdown ends while someone is still talking, the cut is held until they pause — or until the give-up time, so a long monologue can't stall the rotation."), 11, brush: "InkTertiaryBrush", wrap: true));
        }
        return AutoKit.Card(L10n.Get("Silence Gaps"), L10n.Get("Cut when the room goes quiet"), "", s, true, "\uE8D6");
    }

    private UIElement FallbackCard()
    {
        var s = new StackPanel { Spacing = 8 };
        // The order of this array sets the combo positions that SelectedIndex is mapped back
        // through.
        var actions = new[] { AutoSwitcherNoGoodCameraAction.FreezeLastCamera, AutoSwitcherNoGoodCameraAction.ShowDefaultScreen, AutoSwitcherNoGoodCameraAction.Black, AutoSwitcherNoGoodCameraAction.FreezeWideShot };
        var combo = new ComboBox();
        foreach (var a in actions) combo.Items.Add(L10n.Get(AutoSwitcherNoGoodCameraActionInfo.DisplayName(a)));
        combo.SelectedIndex = Array.IndexOf(actions, _ed.FallbackAction);
        combo.SelectionChanged += (_, _) =>
        {
            // Writes and rebuilds only when the chosen action differs from the stored one, so
            // picking the current action again does nothing.
            if (combo.SelectedIndex >= 0 && actions[combo.SelectedIndex] != _ed.FallbackAction)
            { _ed.FallbackAction = actions[combo.SelectedIndex]; Rebuild(); }
        };
        s.Children.Add(Labeled(L10n.Get("Fallback:"), combo));
        s.Children.Add(AutoKit.Text(L10n.Get(AutoSwitcherNoGoodCameraActionInfo.Description(_ed.FallbackAction)), 11, brush: "InkTertiaryBrush", wrap: true));

        // The wide-shot picker and the default-screen line appear only for the freeze-wide-shot
        // fallback.
        if (_ed.FallbackAction == AutoSwitcherNoGoodCameraAction.FreezeWideShot)
        {
            var wide = new ComboBox();
            wide.Items.Add(L10n.Get("None — falls back to default screen"));
            var cams = CameraHub.Live.Sources.Where(c => !c.IsGraphicContent)
                .OrderBy(c => NameOf(c.Id), StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var c in cams) wide.Items.Add(NameOf(c.Id));
            // Position 0 is "None" and cameras are shifted by one. A wide shot that is the third
            // sorted camera (FindIndex 2) selects 3, while a null or missing id gives 0.
            wide.SelectedIndex = Math.Max(0, _ed.WideShot is { } w ? cams.FindIndex(c => c.Id == w) + 1 : 0);
            // This maps back by undoing the shift. Both 0 and -1 clear the wide shot, and the
            // rebuild refreshes the warning below.
            wide.SelectionChanged += (_, _) => { _ed.WideShot = wide.SelectedIndex > 0 ? cams[wide.SelectedIndex - 1].Id : null; Rebuild(); };
            s.Children.Add(Labeled(L10n.Get("Wide shot:"), wide));
            if (_ed.WideShotWarning)
                s.Children.Add(AutoKit.Text(L10n.Get("⚠\uFE0F No wide shot selected — fallback will show the default screen instead."), 11, brush: "WarningBrush", wrap: true));
            var media = _shell.Studio.Settings.DefaultScreenMediaPath;
            // Shows only the stem of the default screen media path returned by
            // SoundPadLibrary.StemOf, or a not-configured note when the path is null or empty.
            s.Children.Add(AutoKit.Text(string.IsNullOrEmpty(media)
                ? L10n.Get("Default Screen: not configured")
                : L10n.Get("Default Screen: %@", SoundPadLibrary.StemOf(media)), 11, brush: "InkSecondaryBrush"));
        }
        s.Children.Add(AutoKit.SliderRow(L10n.Get("Grace period:"), 1, 30, 1, _ed.Grace, v => $"{(int)v}s", v => _ed.Grace = v,
            caption: L10n.Get("Tolerate detection blips this long before falling back. Longer = more tolerance, slower visible response when the room truly empties.")));
        // Warmup goes from 0 to 15 seconds in half-second steps, and 0 is labelled "off" instead
        // of "0.0s".
        s.Children.Add(AutoKit.SliderRow(L10n.Get("Recovery warmup:"), 0, 15, 0.5, _ed.Warmup, v => v <= 0 ? L10n.Get("off") : $"{v:0.0}s", v => _ed.Warmup = v,
            caption: L10n.Get("After resuming from fallback, hold on the recovery camera at least this long. Prevents whipsawing when a speaker arrives, briefly disappears, and reappears at a different camera.")));
        return AutoKit.Card(L10n.Get("When No Camera Is Available"), L10n.Get("What to show instead"), "", s, true, "\uE7BA");
    }

    private UIElement GroupsCard()
    {
        var s = new StackPanel { Spacing = 8 };
        var sources = CameraHub.Live.Sources;
        // Adds one slider and one camera list for each assigned group, then a single total row
        // after the loop.
        foreach (var group in CameraGroupExtensions.Assigned)
        {
            var group1 = group;
            // Works out which group each live camera belongs to through the switcher settings,
            // which are given a callback that looks up the studio-wide group.
            var names = sources.Where(c => _ed.Settings.ResolveGroup(c.Id, () => _shell.Studio.Settings.GroupFor(c.Id)) == group1)
                .Select(c => NameOf(c.Id)).ToList();
            // Sliders run from 0 to 100 in steps of 5 and pass whole numbers to SetGroup. The
            // rebuild on commit refreshes the other groups' values and the total.
            var row = AutoKit.SliderRow(L10n.Get("Group %@", group.Letter()), 0, 100, 5, _ed.GroupValue(group),
                v => $"{(int)v}%", v => _ed.SetGroup(group, (int)v), labelWidth: 90, committed: Rebuild);
            // The Group C slider follows the others: it is still shown but ignores input.
            if (group == CameraGroup.GroupC) row.IsHitTestVisible = false;
            s.Children.Add(row);
            int n = names.Count;
            // One camera uses the singular text; any other count, including zero, uses the plural
            // pattern with the names joined by commas.
            s.Children.Add(AutoKit.Text(n == 1 ? L10n.Get("1 camera: %@", string.Join(", ", names)) : L10n.Get("%lld cameras: %@", n, string.Join(", ", names)),
                11, brush: "InkTertiaryBrush", wrap: true));
        }
        var summary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        summary.Children.Add(AutoKit.Text(L10n.Get("Total:"), 11, bold: true));
        // The total comes from the editor after all SetGroup calls, so it changes only when
        // Rebuild runs.
        summary.Children.Add(AutoKit.Text($"{_ed.TotalGroupPercentage}%", 11));
        s.Children.Add(summary);
        return AutoKit.Card(L10n.Get("Group Priorities"), L10n.Get("Adjust how often cameras from each group are selected (C auto-fills to 100%)"), "", s, true, "\uE9D2");
    }

    /// <summary>
    /// Puts a 12-point label to the left of a control in one horizontal row, as used by the
    /// interval, mode, fallback and wide-shot pickers.
    /// </summary>
    private static UIElement Labeled(string label, UIElement control) =>
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { AutoKit.Text(label, 12), control } };

}
