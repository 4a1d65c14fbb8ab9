/*
 * Builds the Auto-Switch deck: one collapsible card per entry that the deck view-model lists, each
 * filled by a private builder chosen by a short name taken from the card id. Rebuild throws away
 * every card and builds again from view-model state. It runs after the column width moves by more
 * than a pixel and after most edits. Refresh only swaps the contents of the live cards (On Air,
 * Reviews and the Insights cards), which sit in ContentControl hosts kept in _live. Every control
 * writes straight to the deck's view-models, then calls Rebuild or Refresh so the drawn state
 * follows.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.AutoSwitcher;

/// <summary>The Auto-Switch deck. It sizes its cards to its column width and
/// rebuilds cheaply; every control drives the view-model it runs.</summary>
internal sealed class DeckView : UserControl
{
    /// <summary>
    /// Supplies the control level that gates the extra rows, the module check for Concert Mode and
    /// the command router for ending a session.
    /// </summary>
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Source of the card list, the settings editor and the On Air, Reviews and Insights
    /// view-models the builders read.
    /// </summary>
    private readonly AutoSwitcherDeckViewModel _deck;
    /// <summary>
    /// The whole visible deck. Rebuild empties and refills its children.
    /// </summary>
    private readonly StackPanel _cards = new() { Spacing = 10 };
    /// <summary>
    /// Hosts for the live cards, keyed by short name. They are created by Live and cleared on each
    /// Rebuild, so Refresh only ever reaches cards from the latest build.
    /// </summary>
    private readonly Dictionary<string, ContentControl> _live = new();
    /// <summary>
    /// Last laid-out width. Several builders use it to pick narrow sizes or column counts, and 330
    /// is the width they assume before the first layout.
    /// </summary>
    private double _width = 330;

    public DeckView(ShellViewModel shell, AutoSwitcherDeckViewModel deck)
    {
        _shell = shell; _deck = deck;
        Content = _cards;
        // Rebuilds only when the width moves by more than 1 pixel. Sub-pixel jitter during layout
        // would otherwise rebuild the deck over and over.
        SizeChanged += (_, e) =>
        {
            if (Math.Abs(e.NewSize.Width - _width) > 1)
            {
                _width = e.NewSize.Width;
                Rebuild();
            }
        };
        Rebuild();
    }

    /// <summary>
    /// Gates the More-level rows in Timing, Zone and Gap.
    /// </summary>
    private ControlLevel Level => _shell.Level.Effective;

    /// <summary>Rebuilds every card from current state, e.g. when the column
    /// width changed.</summary>
    public void Rebuild()
    {
        // _live is cleared first so hosts from the old build, which are about to leave the tree,
        // are never reused.
        _live.Clear();
        _cards.Children.Clear();
        foreach (var info in _deck.Cards())
        {
            // Drops the first 13 characters, the length of "autoswitcher.", without checking them.
            // Every id must be at least that long, or the range throws.
            var name = info.Id["autoswitcher.".Length..];
            // Strips the deck's optional suffix. For example, id "autoswitcher.timingX" with
            // suffix "X" becomes "timing".
            if (_deck.IdSuffix.Length > 0 && name.EndsWith(_deck.IdSuffix)) name = name[..^_deck.IdSuffix.Length];
            var (content, summary) = Build(name);
            // Names that Build does not know give null content, and their cards are left out of
            // the deck.
            if (content is null) continue;
            _cards.Children.Add(AutoKit.Card(info.Title, info.Subtitle, summary, content,
                info.ExpandedByDefault, info.Icon, AutoKit.B("BrandTealBrush")));
        }
    }

    /// <summary>Redraws the live cards' content without rebuilding the whole deck.</summary>
    public void Refresh()
    {
        // Walks a copy of the keys because Live may write into _live. Build's summary is ignored
        // here, so card header summaries only change on a full Rebuild.
        foreach (var name in new List<string>(_live.Keys))
            Build(name);
    }

    /// <summary>
    /// Maps a short card name to its content and header summary. The live names go through Live so
    /// that Refresh can later replace their content in place. The Style card builds a second
    /// DirectorStyleViewModel over the same editor just for its summary.
    /// </summary>
    private (UIElement? content, string summary) Build(string name) => name switch
    {
        "onAir" => Live(name, OnAir(), _deck.OnAir.Summary),
        "director" => (Director(), ""),
        "style" => (StyleCard(), new DirectorStyleViewModel(_deck.Editor).Summary),
        "timing" => (Timing(), _deck.Editor.TimingSummary),
        "reviews" => Live(name, Reviews(), _deck.Reviews.Summary),
        "groupMix" => (GroupMix(), _deck.Editor.GroupMixSummary),
        "zone" => (Zone(), _deck.Editor.ZoneSummary),
        "gap" => (Gap(), _deck.Editor.GapSummary),
        "thoughts" => Live(name, Thoughts(), ""),
        "history" => Live(name, History(), _deck.Insights.HistorySummary),
        "metrics" => Live(name, Metrics(), _deck.Insights.MetricsSummary(_deck.Pool())),
        "zoneRead" => Live(name, ZoneRead(), _deck.Insights.ZoneReadSummary),
        _ => (null, ""),
    };

    /// <summary>
    /// Reuses the host for this name if one exists, otherwise creates it and records it. Either way
    /// the new content is put in the same host, so the card around it stays in place.
    /// </summary>
    private (UIElement, string) Live(string name, UIElement content, string summary)
    {
        if (!_live.TryGetValue(name, out var host))
            _live[name] = host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        host.Content = content;
        return (host, summary);
    }

    // ---- On Air --------------------------------------------------------------

    private UIElement OnAir()
    {
        var vm = _deck.OnAir;
        // narrow switches the header spacing, the ring diameter and the ring's text size (15
        // instead of 18).
        var narrow = AutoSwitcherCards.IsNarrow(_width);
        var root = new StackPanel { Spacing = 10 };

        // Two columns: the status lines take the remaining width, and the progress ring keeps its
        // own size on the right.
        var header = new Grid { ColumnSpacing = narrow ? 6 : 10 };
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var status = new StackPanel { Spacing = 6 };
        status.Children.Add(Status("SuccessBrush", vm.ActiveLabel, vm.ActiveName));
        status.Children.Add(Status("BrandTealBrush", vm.OnDeckLabel, vm.OnDeckName));
        header.Children.Add(status);
        var ring = new RingView(OnAirViewModel.Diameter(narrow), 4, AutoKit.B("BrandTealBrush"), AutoKit.B("SeparatorBrush"), narrow ? 15 : 18);
        ring.Set(vm.RingProgress, vm.RingText);
        Grid.SetColumn(ring, 1);
        header.Children.Add(ring);
        root.Children.Add(header);

        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each pill calls the view-model and then Refresh, so the On Air card and the other live
        // cards redraw with the new state. The pause glyph is chosen from Paused.
        controls.Children.Add(AutoKit.Pill(vm.PauseLabel, () => { vm.TogglePause(); Refresh(); }, vm.PauseTooltip,
            vm.Paused ? "\uE768" : "\uE769", vm.Ready));
        controls.Children.Add(AutoKit.Pill(vm.NextCamLabel, () => { vm.SkipToNext(); Refresh(); }, vm.NextCamTooltip,
            "\uE893", vm.Ready));
        root.Children.Add(controls);

        // The timeline block is drawn in the order previous, now, on deck, then the next-cut box.
        if (vm.ShowsTimeline)
        {
            root.Children.Add(new Border { Height = 1, Background = AutoKit.B("SeparatorBrush") });
            root.Children.Add(TimelineRow(vm.Previous, "WarningBrush"));
            root.Children.Add(TimelineRow(vm.Now, "SuccessBrush"));
            root.Children.Add(TimelineRow(vm.OnDeck, "BrandTealBrush"));
            root.Children.Add(NextCut(vm.NextCut));
        }
        return root;
    }

    /// <summary>
    /// A small square chip in the given brush, a label, and the name in monospace.
    /// </summary>
    private static UIElement Status(string chip, string label, string name)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(2),
            Background = AutoKit.B(chip), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(AutoKit.Text(label, 11, bold: true, color: "InkSecondaryBrush"));
        var n = AutoKit.Text(name, 14, bold: true, color: "InkBrush");
        n.FontFamily = AutoKit.MonoFont;
        row.Children.Add(n);
        return row;
    }

    /// <summary>
    /// A boxed timeline entry. The label is tinted with the caller's brush, and the timing is in
    /// monospace next to it, then the camera name and a wrapping reason.
    /// </summary>
    private UIElement TimelineRow(TimelineRow r, string color)
    {
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var left = new StackPanel { Spacing = 2 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(AutoKit.Text(r.Label, 11, bold: true, color: color));
        var t = AutoKit.Text(r.Timing, 10, color: "InkSecondaryBrush");
        t.FontFamily = AutoKit.MonoFont;
        head.Children.Add(t);
        left.Children.Add(head);
        left.Children.Add(AutoKit.Text(r.CameraName, 13, bold: true));
        left.Children.Add(AutoKit.Text(r.Reason, 11, color: "InkSecondaryBrush", wrap: true));
        g.Children.Add(left);
        return AutoKit.Box(g, "SeparatorBrush", "RecessBrush", 8, 7);
    }

    /// <summary>
    /// The next-cut box has a fixed 46-pixel ring on the right. The "in" text is added only when
    /// the view-model gives one.
    /// </summary>
    private UIElement NextCut(NextCutBox n)
    {
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var left = new StackPanel { Spacing = 2 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(AutoKit.Text(n.Title, 11, bold: true, color: "BrandPurpleBrush"));
        if (n.InText is not null) head.Children.Add(AutoKit.Text(n.InText, 11, color: "InkSecondaryBrush"));
        left.Children.Add(head);
        left.Children.Add(AutoKit.Text(n.Reason, 11, color: "InkSecondaryBrush", wrap: true));
        g.Children.Add(left);
        var ring = new RingView(46, 3, AutoKit.B("BrandPurpleBrush"), AutoKit.B("SeparatorBrush"), 12);
        ring.Set(n.RingProgress, n.RingText);
        Grid.SetColumn(ring, 1);
        g.Children.Add(ring);
        return AutoKit.Box(g, "BrandPurpleBrush", "RecessBrush", 10, 8);
    }

    // ---- Director's Call -----------------------------------------------------

    private UIElement Director()
    {
        var stack = new StackPanel { Spacing = 6 };
        // The instruction row is shown only when the hub's send hook is set.
        var send = AutoSwitcherHub.DirectorSend;
        if (send is not null)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var box = new TextBox { PlaceholderText = L10n.Get("Instruct the director — e.g. “stay wide during worship”"), AcceptsReturn = false };
            var reply = AutoKit.Text("", 11, color: "InkSecondaryBrush", wrap: true);
            // The pill is made with an empty action. Sending is wired to its Click event below so
            // the same Go handles both the button and Enter.
            var go = AutoKit.Pill(L10n.Get("Send"), () => { }, L10n.Get("Send this instruction to the director"), "\uE724");
            // Ignores blank input. It disables Send while awaiting the reply so the same text
            // cannot be sent twice. A null reply clears the reply line, and the box is emptied
            // after the answer arrives.
            async void Go()
            {
                var text = box.Text.Trim();
                if (text.Length == 0) return;
                go.IsEnabled = false;
                reply.Text = await send(text) ?? "";
                box.Text = "";
                go.IsEnabled = true;
            }
            go.Click += (_, _) => Go();
            box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) Go(); };
            row.Children.Add(box);
            Grid.SetColumn(go, 1);
            row.Children.Add(go);
            stack.Children.Add(row);
            stack.Children.Add(reply);
        }
        // Shows End only when the hub hook exists and returns true. A missing hook counts as no
        // session.
        if (AutoSwitcherHub.ControlSessionActive?.Invoke() == true)
            stack.Children.Add(AutoKit.Pill(L10n.Get("End"), () => _shell.Router.Execute("live.autoSwitcher.endAiSession")));
        return stack;
    }

    // ---- Style ---------------------------------------------------------------

    private UIElement StyleCard()
    {
        // A fresh view-model over the shared editor. Apply on it changes the editor, so the
        // Rebuild after a click shows the new selection and summary.
        var vm = new DirectorStyleViewModel(_deck.Editor);
        var stack = new StackPanel { Spacing = 10 };

        var note = new StackPanel { Spacing = 2 };
        note.Children.Add(AutoKit.Text(vm.Name, 15, bold: true));
        note.Children.Add(AutoKit.Text(vm.Subtitle, 11, color: "InkSecondaryBrush", wrap: true));
        stack.Children.Add(AutoKit.Box(note, "SeparatorBrush", "RecessBrush", 10, 8));

        if (vm.Current is not null)
        {
            // Highlights are laid out row by row. For example, with 2 columns, five highlights
            // land in rows 0, 0, 1, 1, 2, and a row definition is added at each index divisible by
            // the column count.
            var columns = DirectorStyleViewModel.HighlightColumns(_width);
            var grid = new Grid { ColumnSpacing = 10, RowSpacing = 2 };
            for (var c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            for (var i = 0; i < vm.Highlights.Count; i++)
            {
                if (i % columns == 0) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
                var h = AutoKit.Text("• " + vm.Highlights[i], 11, wrap: true);
                Grid.SetRow(h, i / columns); Grid.SetColumn(h, i % columns);
                grid.Children.Add(h);
            }
            stack.Children.Add(grid);
            stack.Children.Add(AutoKit.Text(vm.GroupMixPreset, 11, color: "InkSecondaryBrush"));
        }

        stack.Children.Add(new Border { Height = 1, Background = AutoKit.B("SeparatorBrush") });
        foreach (var group in vm.Categories())
        {
            stack.Children.Add(AutoKit.Text(group.Heading, 10, bold: true, color: "InkTertiaryBrush"));
            var wrap = new Audio.WrapPanelLike();
            foreach (var chip in group.Chips)
            {
                // A selected chip gets bold text and the control and link brushes. The others use
                // the field and separator brushes.
                var b = new Button
                {
                    Content = AutoKit.Text(chip.Name, 12, bold: chip.Selected, color: "InkBrush"),
                    Padding = new Thickness(10, 5, 10, 5),
                    CornerRadius = new CornerRadius(14),
                    Margin = new Thickness(0, 0, 6, 6),
                    Background = AutoKit.B(chip.Selected ? "ControlBrush" : "FieldBrush"),
                    BorderBrush = AutoKit.B(chip.Selected ? "LinkBrush" : "SeparatorBrush"),
                    BorderThickness = new Thickness(1),
                };
                AutoKit.Tip(b, chip.Tooltip);
                // Captures this chip's style in a local so each button applies its own style.
                var style = chip.Style;
                b.Click += (_, _) => { vm.Apply(style); Rebuild(); };
                wrap.Children.Add(b);
            }
            stack.Children.Add(wrap);
        }
        return stack;
    }

    // ---- Timing --------------------------------------------------------------

    private UIElement Timing()
    {
        var e = _deck.Editor;
        var stack = new StackPanel { Spacing = 10 };

        var modeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var mode = new ComboBox();
        mode.Items.Add(L10n.Get("Fixed")); mode.Items.Add(L10n.Get("Range"));
        // The index is set before the handler is attached, so setting it starts no change.
        mode.SelectedIndex = e.Mode == TimingMode.Range ? 1 : 0;
        mode.SelectionChanged += (_, _) =>
        {
            var m = mode.SelectedIndex == 1 ? TimingMode.Range : TimingMode.Fixed;
            // Acts only when the mode really changed. The Rebuild then swaps between the single
            // slider and the Min/Max pair.
            if (m != e.Mode) { e.SetTimingMode(m); Rebuild(); }
        };
        modeRow.Children.Add(mode);
        if (e.Style is not null)
            modeRow.Children.Add(AutoKit.Pill(L10n.Get("Reset"), () => { e.ResetTiming(); Rebuild(); },
                L10n.Get("Reset Timing to the %@ preset's defaults", e.Settings.DirectorStyle ?? "")));
        stack.Children.Add(modeRow);

        if (e.Mode == TimingMode.Range)
        {
            // Positions 0 to 9 are shown through IntervalLabel. The titles hold the label from
            // build time, so committed: Rebuild refreshes them after a drag. SetRange gets true
            // from the Min slider and false from the Max slider.
            stack.Children.Add(AutoKit.SliderRow(L10n.Get("Min %@", AutoSwitcherSettingsEditor.IntervalLabel(e.MinPosition)), 0, 9, 1, e.MinPosition,
                v => AutoSwitcherSettingsEditor.IntervalLabel((int)v), v => e.SetRange((int)v, e.MaxPosition, true), committed: Rebuild));
            stack.Children.Add(AutoKit.SliderRow(L10n.Get("Max %@", AutoSwitcherSettingsEditor.IntervalLabel(e.MaxPosition)), 0, 9, 1, e.MaxPosition,
                v => AutoSwitcherSettingsEditor.IntervalLabel((int)v), v => e.SetRange(e.MinPosition, (int)v, false), committed: Rebuild));
        }
        else
            stack.Children.Add(AutoKit.SliderRow(L10n.Get("Cut every"), 0, 9, 1, e.MinPosition,
                v => AutoSwitcherSettingsEditor.IntervalLabel((int)v), v => e.SetFixedInterval((int)v), committed: Rebuild));

        if (e.ShowsDwellRow(Level))
        {
            // Dwell goes from 0 to 15 in steps of 0.25. A value of 0 or below reads "off", and for
            // example 2.5 reads "2.5s".
            stack.Children.Add(AutoKit.SliderRow(L10n.Get("Dwell"), 0, 15, 0.25, e.Dwell,
                v => v <= 0 ? L10n.Get("off") : $"{v:0.0}s", v => e.Dwell = v));
            stack.Children.Add(AutoKit.SliderRow(L10n.Get("Cool Down"), 1, 10, 1, e.CoolDown,
                v => $"{(int)v}s", v => e.CoolDown = v));
        }

        // Concert Mode — only for the ministry module and only when this deck carries it.
        if (e.Concert is { } cm && _shell.ModuleUnlocked("ministry"))
            stack.Children.Add(new Expander
            {
                Header = AutoKit.Text(L10n.Get("Concert Mode"), 12, bold: true),
                Content = ConcertModeSection.Build(cm),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            });
        // The Concert Mode expander is added only when the editor has a concert object and the
        // ministry module is unlocked.
        return stack;
    }

    // ---- Reviews -------------------------------------------------------------

    private UIElement Reviews()
    {
        var stack = new StackPanel { Spacing = 6 };
        var rows = _deck.Reviews.Rows();
        // An empty list shows the view-model's empty text in place of rows.
        if (rows.Count == 0) stack.Children.Add(AutoKit.Text(_deck.Reviews.EmptyText, 12, color: "InkSecondaryBrush"));
        foreach (var r in rows)
        {
            // Three columns per row: a group-coloured dot, the text block, and the badge and
            // explain button.
            var card = new Grid { ColumnSpacing = 8 };
            card.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            card.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            card.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = AutoKit.GroupBrush(r.Group), VerticalAlignment = VerticalAlignment.Center });

            var text = new StackPanel { Spacing = 1 };
            text.Children.Add(AutoKit.Text(r.Name, 13, bold: true));
            text.Children.Add(AutoKit.Text(r.TypeLine, 11, color: "InkSecondaryBrush"));
            // The reason line is left out when empty. It is in warning colour only for rows that
            // are not eligible.
            if (r.Reason.Length > 0)
                text.Children.Add(AutoKit.Text(r.Reason, 11, color: r.State == Core.ViewModels.AutoSwitcher.ReviewState.NotEligible ? "WarningBrush" : "InkSecondaryBrush", wrap: true));
            Action<System.Guid, bool>? setStatic = AutoSwitcherHub.SetStaticSceneOverride;
            // The static-scene pill needs the hub hook and a row that can be prompted or is
            // already overridden. A click sets the override to the opposite of its current state,
            // then refreshes the live cards.
            if (setStatic is not null && (r.StaticPromptable || r.StaticOverridden))
                text.Children.Add(AutoKit.Pill(r.StaticPillText, () => { setStatic(r.Id, !r.StaticOverridden); Refresh(); }, r.StaticPillTooltip));
            Grid.SetColumn(text, 1);
            card.Children.Add(text);

            var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Top };
            // On air and on deck share a colour; any state not listed falls back to the tertiary ink.
            var badgeColor = r.State switch
            {
                Core.ViewModels.AutoSwitcher.ReviewState.OnAir or Core.ViewModels.AutoSwitcher.ReviewState.OnDeck => "LiveBrush",
                Core.ViewModels.AutoSwitcher.ReviewState.Eligible => "ActionBrush",
                Core.ViewModels.AutoSwitcher.ReviewState.SelectedNoFrames => "WarningBrush",
                Core.ViewModels.AutoSwitcher.ReviewState.NotEligible => "WarningBrush",
                _ => "InkTertiaryBrush",
            };
            var badge = AutoKit.Text(r.Badge, 10, bold: true);
            // The badge box uses one brush for both border and fill. InkOn picks a text colour
            // that reads against that fill.
            badge.Foreground = AutoKit.InkOn(AutoKit.B(badgeColor));
            right.Children.Add(AutoKit.Box(badge, badgeColor, badgeColor, 4, 8));
            if (r.CanExplain)
            {
                var ex = new Button { Content = AutoKit.Icon("\uE9CE", 12), Padding = new Thickness(4), Background = null, BorderThickness = new Thickness(0) };
                AutoKit.Tip(ex, r.ExplainTooltip);
                var row = r;
                ex.Click += async (_, _) =>
                {
                    // XamlRoot ties the dialog to this control's window. WinUI 3 needs it set
                    // before ShowAsync.
                    var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = L10n.Get("What's Wrong"),
                        Content = AutoKit.Text(CameraReviewsViewModel.Explanation(row.Name, row.Reason), 12, wrap: true),
                        CloseButtonText = L10n.Get("OK") };
                    await dialog.ShowAsync();
                };
                right.Children.Add(ex);
            }
            Grid.SetColumn(right, 2);
            card.Children.Add(right);

            stack.Children.Add(AutoKit.Box(card, "SeparatorBrush", "RecessBrush", 8, 7));
        }
        return stack;
    }

    // ---- Group Mix / Zone / Gap ----------------------------------------------

    private UIElement GroupMix()
    {
        var e = _deck.Editor;
        var stack = new StackPanel { Spacing = 8 };
        var bar = new Grid { Height = 14, ColumnSpacing = 1 };
        // The segment width passed in is the column less 40, but never below 100. For example, 330
        // gives 290 and 120 gives 100. Each segment becomes a star column weighted by its Value.
        var segments = e.GroupBar(Math.Max(100, _width - 40));
        foreach (var segment in segments)
        {
            bar.ColumnDefinitions.Add(new() { Width = new GridLength(segment.Value, GridUnitType.Star) });
            // A segment with no group is painted with the Unassigned brush.
            var fill = AutoKit.GroupBrush(segment.Group ?? CameraGroup.Unassigned);
            UIElement? inner = null;
            if (segment.Label is not null)
            {
                var t = AutoKit.Text(segment.Label, 9, bold: true, color: "InkBrush");
                t.Foreground = AutoKit.InkOn(fill);
                inner = t;
            }
            var cell = new Border { Background = fill, Child = inner };
            Grid.SetColumn(cell, bar.ColumnDefinitions.Count - 1);
            bar.Children.Add(cell);
        }
        // With no segments the bar is one recess-coloured strip, so it keeps its height.
        if (segments.Count == 0)
            bar.Children.Add(new Border { Background = AutoKit.B("RecessBrush") });
        stack.Children.Add(bar);

        var names = e.RoleLabels();
        // Labels are matched to CameraGroupExtensions.Assigned by position, so that sequence must
        // not yield more than four groups.
        var labels = new[] { names.Item1, names.Item2, names.Item3, names.Item4 };
        var idx = 0;
        foreach (var group in CameraGroupExtensions.Assigned)
        {
            var name = labels[idx++];
            var byInGroup = group == CameraGroup.GroupC;
            // Sliders go from 0 to 100 in steps of 5. committed: Rebuild redraws the bar and the
            // derived Group C value after each change.
            var row = AutoKit.SliderRow(group.Letter() + " · " + name, 0, 100, 5, e.GroupValue(group),
                v => $"{(int)v}%", v => e.SetGroup(group, (int)v), labelWidth: 120, committed: Rebuild);
            // The Group C slider follows the others: it still shows its value but ignores input.
            if (byInGroup) row.IsHitTestVisible = false;
            stack.Children.Add(row);
        }

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        footer.Children.Add(AutoKit.Text(L10n.Get("C fills the rest automatically"), 11, color: "InkTertiaryBrush"));
        if (e.Style is not null)
            footer.Children.Add(AutoKit.Pill(L10n.Get("Reset"), () => { e.ResetGroupMix(); Rebuild(); }));
        stack.Children.Add(footer);
        return stack;
    }

    private UIElement Zone()
    {
        var e = _deck.Editor;
        var stack = new StackPanel { Spacing = 8 };
        // Both on and off text are the same label. Only the tooltip changes, and it is set at
        // build time, so the toggle rebuilds.
        var toggle = new ToggleSwitch { IsOn = e.ZoneOn, OnContent = L10n.Get("Zone Awareness"), OffContent = L10n.Get("Zone Awareness") };
        AutoKit.Tip(toggle, L10n.Get(e.ZoneOn ? "Turn Zone Awareness off" : "Turn Zone Awareness on"));
        toggle.Toggled += (_, _) => { e.SetZoneAwareness(toggle.IsOn); Rebuild(); };
        stack.Children.Add(toggle);

        // Coverage is shown only when the hub hook exists and returns a value. ZoneCoverageOk
        // picks the icon and whether it is green or amber.
        if (AutoSwitcherHub.ZoneCoverage?.Invoke() is { } coverage)
        {
            var (ready, face) = coverage;
            var cov = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var ok = e.ZoneCoverageOk(ready, face);
            cov.Children.Add(AutoKit.Icon(ok ? "\uE73E" : "\uE7BA", 12, ok ? "SuccessBrush" : "WarningBrush"));
            cov.Children.Add(AutoKit.Text(e.ZoneCoverage(ready, face), 11, color: "InkSecondaryBrush"));
            stack.Children.Add(cov);
        }
        // Reset appears only when the zone mix differs from the preset and a style is set.
        if (e.ZoneMixDiffersFromPreset && e.Style is not null)
            stack.Children.Add(AutoKit.Pill(L10n.Get("Reset"), () => { e.ResetZoneMix(); Rebuild(); }));

        // The per-zone mix is shown only at More level and above.
        if (Level >= ControlLevel.More)
        {
            var panel = new StackPanel { Spacing = 6 };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            header.Children.Add(AutoKit.Text(L10n.Get("Zone Mix"), 12, bold: true));
            header.Children.Add(AutoKit.Text($"{e.ZoneTotal}%", 11, color: "InkSecondaryBrush"));
            panel.Children.Add(header);
            var labels = new[] { L10n.Get("FACE"), L10n.Get("PERSON"), L10n.Get("MOTION"), L10n.Get("NO ZONE") };
            for (var i = 0; i < 4; i++)
            {
                // Copies i, because a for-loop variable is shared by all closures. Without the
                // copy every slider would write index 4.
                var idx = i;
                panel.Children.Add(AutoKit.SliderRow(labels[i], 0, 100, 5, e.ZoneValue(i),
                    v => $"{(int)v}%", v => e.SetZoneMix(idx, (int)v), labelWidth: 90, committed: Rebuild));
            }
            stack.Children.Add(AutoKit.Box(panel, "SeparatorBrush", "RecessBrush", 10, 8));
        }
        return stack;
    }

    private UIElement Gap()
    {
        var e = _deck.Editor;
        var stack = new StackPanel { Spacing = 8 };
        var toggle = new ToggleSwitch { IsOn = e.GapOn, OnContent = L10n.Get("Gap Awareness"), OffContent = L10n.Get("Gap Awareness") };
        // Toggling rebuilds so the card reflects the new state.
        toggle.Toggled += (_, _) => { e.SetGapAwareness(toggle.IsOn); Rebuild(); };
        stack.Children.Add(toggle);
        stack.Children.Add(AutoKit.SliderRow(L10n.Get("Gap Cooldown"), 0, 30, 1, e.GapCooldown,
            v => $"{(int)v}s", v => e.GapCooldown = v, labelWidth: 130));
        // Changing deferral rebuilds the card, because the pause sub-settings below appear or
        // disappear with it.
        stack.Children.Add(AutoKit.ToggleRow(L10n.Get("Wait for a Pause to Cut"), e.DeferEnabled,
            on => { e.DeferEnabled = on; Rebuild(); }, e.DeferExplanation));
        // The pause sub-settings need More level and deferral turned on.
        if (Level >= ControlLevel.More && e.DeferEnabled)
        {
            stack.Children.Add(AutoKit.ToggleRow(L10n.Get("Cut on Sentence End"), e.DeferSentenceEnd,
                on => e.DeferSentenceEnd = on,
                L10n.Get("Uses the speech recognizer to cut the instant a sentence finishes. Needs Live Captions or Scripture Auto-Display running.")));
            // Pause Length runs from 1 to 5 seconds and Give Up After from 2 to 30. Neither
            // rebuilds, since no other row depends on them.
            stack.Children.Add(AutoKit.SliderRow(L10n.Get("Pause Length"), 1, 5, 1, e.DeferGap,
                v => $"{(int)v}s", v => e.DeferGap = v, labelWidth: 130));
            stack.Children.Add(AutoKit.SliderRow(L10n.Get("Give Up After"), 2, 30, 1, e.DeferMaxWait,
                v => $"{(int)v}s", v => e.DeferMaxWait = v, labelWidth: 130));
        }
        return stack;
    }

    // ---- Insights ------------------------------------------------------------

    private UIElement Thoughts()
    {
        var stack = new StackPanel { Spacing = 6 };
        var rows = _deck.Insights.Thoughts();
        // An empty list shows the Insights view-model's empty text.
        if (rows.Count == 0)
            stack.Children.Add(AutoKit.Text(_deck.Insights.ThoughtsEmpty, 12, color: "InkSecondaryBrush"));
        foreach (var t in rows)
        {
            var g = new Grid { ColumnSpacing = 8 };
            // A fixed 22-pixel icon column keeps all the thought texts lined up.
            g.ColumnDefinitions.Add(new() { Width = new GridLength(22) });
            g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(AutoKit.Icon(t.Icon, 13, "BrandTealBrush"));
            var text = AutoKit.Text(t.Text, 11, wrap: true);
            Grid.SetColumn(text, 1);
            g.Children.Add(text);
            stack.Children.Add(g);
        }
        return stack;
    }

    private UIElement History()
    {
        var stack = new StackPanel { Spacing = 6 };
        var rows = _deck.Insights.History();
        if (rows.Count == 0)
            stack.Children.Add(AutoKit.Text(L10n.Get("No decisions yet"), 12, color: "InkSecondaryBrush"));
        foreach (var r in rows)
        {
            var entry = new StackPanel { Spacing = 1 };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var time = AutoKit.Text(r.Time, 10, color: "InkSecondaryBrush"); time.FontFamily = AutoKit.MonoFont;
            head.Children.Add(time);
            // Fallback decisions are drawn in warning colour.
            head.Children.Add(AutoKit.Text(r.FromTo, 12, bold: true, color: r.IsFallback ? "WarningBrush" : "InkBrush"));
            entry.Children.Add(head);
            entry.Children.Add(AutoKit.Text(r.Reason, 11, color: "InkSecondaryBrush", wrap: true));
            stack.Children.Add(entry);
        }
        return stack;
    }

    private UIElement Metrics()
    {
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        var tiles = _deck.Insights.Metrics(_deck.Pool());
        // One column per 130 pixels of width, at least one. For example, 330 gives 2, 400 gives 3
        // and 100 gives 1. Tiles then fill row by row.
        var columns = Math.Max(1, (int)(_width / 130));
        for (var c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < tiles.Count; i++)
        {
            if (i % columns == 0) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var cell = AutoKit.Box(new StackPanel { Spacing = 2, Children =
            {
                AutoKit.Text(tiles[i].Title, 10, color: "InkTertiaryBrush"),
                AutoKit.Text(tiles[i].Value, 15, bold: true),
            } }, "SeparatorBrush", "RecessBrush", 8, 7);
            Grid.SetRow(cell, i / columns); Grid.SetColumn(cell, i % columns);
            grid.Children.Add(cell);
        }
        return grid;
    }

    private UIElement ZoneRead()
    {
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 4 };
        var headers = new[] { "", L10n.Get("Face"), L10n.Get("Person"), L10n.Get("Motion"), L10n.Get("Empty") };
        for (var c = 0; c < headers.Length; c++)
        {
            // The first column, for the window name, stretches. The four percentage columns size
            // to their content.
            grid.ColumnDefinitions.Add(new() { Width = c == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            var cell = AutoKit.Text(headers[c], 10, bold: true, color: "InkTertiaryBrush");
            Grid.SetColumn(cell, c);
            grid.Children.Add(cell);
        }
        // Row 0 holds the headers, so data row r is placed in grid row r + 1.
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var rows = _deck.Insights.ZoneRead();
        for (var r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var values = new[] { rows[r].Window, $"{rows[r].Face}%", $"{rows[r].Person}%", $"{rows[r].Motion}%", $"{rows[r].Empty}%" };
            for (var c = 0; c < values.Length; c++)
            {
                // Only the window name in column 0 is bold.
                var cell = AutoKit.Text(values[c], 11, bold: c == 0);
                Grid.SetRow(cell, r + 1); Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        return grid;
    }
}
