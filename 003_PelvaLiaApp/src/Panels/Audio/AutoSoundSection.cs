/*
 * Builds the on-screen panel for an automatic sound controller and rebuilds the whole panel from
 * the controller's current state each time something changes. When the controller is disabled it
 * shows a short intro card with one button. When it is enabled it shows a foldable card: a header
 * bar, the settings, the action buttons and one area that depends on the session phase (progress,
 * a status line, a failure message or a change log). Controller change events are posted to this
 * control's UI thread before the rebuild runs. Settings controls write straight back into
 * controller properties. Log rows call the two navigation callbacks the host passes in.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PelvaLia.App.Shell;
using PelvaLia.Core;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels;
using PelvaLia.Core.ViewModels.Audio;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// The one control for a non-technical person: "voice or music?" plus
/// "how hard should I work?"
/// </summary>
/// <remarks>
/// This is a user control on purpose.
///
/// As a <see cref="UserControl"/> it owns a real WinUI lifetime. It subscribes
/// to the controller when it is loaded and leaves when it is unloaded, and it
/// rebuilds itself whenever the controller reports a change.
/// </remarks>
internal sealed class AutoSoundSection : UserControl
{
    private readonly AutoBroadcastSoundController _controller;
    private readonly EffectChainViewModel _chain;
    /// <summary>
    /// Called with the effect from a log row whose action is ShowEffect.
    /// </summary>
    private readonly Action<ChainEffect> _showEffect;
    /// <summary>
    /// Called from a log row whose action is GoToGain; the Log method only offers that button when
    /// this is not null.
    /// </summary>
    private readonly Action _goToGain;
    /// <summary>
    /// The only child of the control; Build empties it and fills it again each time.
    /// </summary>
    private readonly StackPanel _root = new() { Spacing = 8 };

    /// <summary>
    /// Kept static so that the fold state survives this control being
    /// created again.
    /// </summary>
    private static bool _expanded = true;

    public AutoSoundSection(
        AutoBroadcastSoundController controller,
        EffectChainViewModel chain,
        Action<ChainEffect> showEffect,
        Action goToGain)
    {
        _controller = controller;
        _chain = chain;
        _showEffect = showEffect;
        _goToGain = goToGain;
        Content = _root;

        // Subscribing only while loaded ties the controller's reference to this control to its
        // time on screen. The Build here catches any change that happened while the control was
        // unloaded.
        Loaded += (_, _) =>
        {
            controller.Changed += OnChanged;
            Build();
        };
        // Removing the handler stops the controller from keeping this instance alive through its
        // event and from rebuilding a detached control.
        Unloaded += (_, _) => controller.Changed -= OnChanged;
        // Builds once right away so the control has content before it is first loaded.
        Build();
    }

    /// <summary>
    /// The Changed event may be raised off the UI thread, so Build is posted to this control's
    /// dispatcher queue. If there is no queue, the change is dropped.
    /// </summary>
    private void OnChanged() => DispatcherQueue?.TryEnqueue(Build);

    private void Build()
    {
        var c = _controller;
        // Every element is created again, so no child control keeps state across rebuilds; lasting
        // state lives in the controller or in the static fold flag.
        _root.Children.Clear();

        if (!c.Enabled)
        {
            var intro = new StackPanel { Spacing = 8 };
            intro.Children.Add(Kit.Text(L10n.Get("Set it for me"), 15, true, "InkBrush"));
            intro.Children.Add(Kit.Text(c.IntroText, 11, false, "InkSecondaryBrush", 1, true));
            // Forces the fold open before enabling, so the next rebuild shows the settings even if
            // the user had folded the card earlier.
            intro.Children.Add(Kit.Pill(L10n.Get("Set It for Me"), () => { _expanded = true; c.SetItForMe(); }, c.SetItForMeTooltip, ""));
            _root.Children.Add(Kit.Card(intro));
            return;
        }

        // The columns hold the chevron, the title, the summary (which takes the leftover width)
        // and Turn Off pinned at the right.
        var bar = new Grid { ColumnSpacing = 10 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var chevron = new Button
        {
            Content = Kit.Icon(_expanded ? "\uE70D" : "\uE76C", 10, "InkBrush"),
            Background = null,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
        };
        // Folding is local to the view: it flips the shared flag and rebuilds directly, without
        // going through the controller.
        chevron.Click += (_, _) => { _expanded = !_expanded; Build(); };

        var title = Kit.Text(L10n.Get("Set it for me"), 15, true, "InkBrush");
        var summary = Kit.Text(c.StatusSummary, 12, false, "InkTertiaryBrush");
        Grid.SetColumn(title, 1);
        Grid.SetColumn(summary, 2);

        var turnOff = Kit.Pill(L10n.Get("Turn Off"), c.TurnOff, c.TurnOffTooltip);
        Grid.SetColumn(turnOff, 3);

        // The chevron gets no column setting, so it stays in column 0.
        bar.Children.Add(chevron);
        bar.Children.Add(title);
        bar.Children.Add(summary);
        bar.Children.Add(turnOff);

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(bar);
        if (_expanded)
        {
            // When folded, only the header bar is shown.
            stack.Children.Add(Content_(c));
        }

        _root.Children.Add(Kit.Card(stack));
    }

    private UIElement Content_(AutoBroadcastSoundController c)
    {
        var column = new StackPanel { Spacing = 10 };
        column.Children.Add(Kit.Card(Settings(c), "SeparatorBrush", "PaneBrush", 10, 8));
        column.Children.Add(Buttons(c));

        // A phase not listed here adds nothing below the buttons.
        switch (c.Session.Phase)
        {
            case AutoSoundPhase.Listening listening:
            {
                var total = c.AnalysisSeconds;
                var progress = new ProgressBar { Minimum = 0, Maximum = total };
                // Progress counts elapsed time and is clamped to the bar's range. Example: total
                // 30 and 12.4 left gives 17.6; if more than 30 were left, the bar would show 0.
                progress.Value = Math.Clamp(total - listening.SecondsRemaining, 0, total);
                progress.Foreground = Kit.B("LinkBrush");
                column.Children.Add(progress);
                column.Children.Add(Kit.Text(
                    L10n.Get("Listening — %llds left. Let it hear a quiet part and a loud one.", (int)Math.Ceiling(listening.SecondsRemaining)),
                    11, false, "InkSecondaryBrush", 1, true));
                break;
            }
            case AutoSoundPhase.Analysing:
                column.Children.Add(Kit.Text(L10n.Get("Working out what it needs…"), 11, false, "InkSecondaryBrush"));
                break;
            case AutoSoundPhase.Failed failed:
                column.Children.Add(Kit.Text(failed.Message, 11, false, "WarningBrush", 1, true));
                break;
            case AutoSoundPhase.Finished:
                column.Children.Add(Log(c));
                break;
        }

        return column;
    }

    // ------------------------------------------------------------ settings

    private UIElement Settings(AutoBroadcastSoundController c)
    {
        var grid = new StackPanel { Spacing = 10 };

        var type = new ComboBox { MinWidth = 160 };
        // The items are added in ContentTypes order, so the selected index maps straight back to a
        // content type.
        foreach (var t in AutoBroadcastSoundController.ContentTypes)
        {
            type.Items.Add(AudioContentTypeInfo.DisplayName(t));
        }
        // The index is set before the handler is attached, so the first selection does not write
        // back. A type missing from the list gives -1, which leaves nothing selected.
        type.SelectedIndex = Array.IndexOf(AutoBroadcastSoundController.ContentTypes.ToArray(), c.ContentType);
        type.SelectionChanged += (_, _) =>
        {
            // Skips the -1 that a cleared selection reports, and any write that would not change
            // the value.
            if (type.SelectedIndex >= 0 && AutoBroadcastSoundController.ContentTypes[type.SelectedIndex] != c.ContentType)
            {
                c.ContentType = AutoBroadcastSoundController.ContentTypes[type.SelectedIndex];
            }
        };
        Kit.Tip(type, L10n.Get("What this microphone is mostly picking up. A spoken voice needs different treatment from a choir or a full band — speech wants clarity and a tight gate, music wants to be left alone. Pick the closest one and everything PelvaLia decides afterwards is shaped by it."));
        grid.Children.Add(Row(L10n.Get("What it's listening to"), type, c.ContentTypeDetail));

        // The slider runs from 0 to 1 in 0.05 steps. Its starting value is set before the handler
        // is attached.
        var slider = new Slider { Minimum = 0, Maximum = 1, StepFrequency = 0.05, Value = c.Character, MinWidth = 220, MaxWidth = 260 };
        // The tolerance stops write-backs when the new value matches the controller to within
        // rounding. For example, 0.5 against 0.5 does nothing, while 0.55 is written.
        slider.ValueChanged += (_, e) => { if (Math.Abs(e.NewValue - c.Character) > 1e-9) c.Character = e.NewValue; };
        Kit.Tip(slider, L10n.Get("How hard PelvaLia is allowed to work. Natural leaves the sound close to what came in — quiet parts stay quiet, loud parts stay loud, and it sounds like the room. Controlled evens everything out so a whisper and a shout arrive at a similar level, which is easier to follow on a phone speaker at home but can sound processed. Most services sit somewhere in the middle."));

        var char_ = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
        var ends = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        ends.Children.Add(Kit.Text(L10n.Get("Natural"), 11, false, "InkSecondaryBrush"));
        ends.Children.Add(slider);
        ends.Children.Add(Kit.Text(L10n.Get("Controlled"), 11, false, "InkSecondaryBrush"));
        char_.Children.Add(ends);
        char_.Children.Add(Kit.Text(c.CharacterName, 11, true, "LinkBrush"));
        grid.Children.Add(Row(L10n.Get("How much to change"), char_,
            L10n.Get("Natural keeps the sound close to what came in. Controlled evens out loud and soft parts, which is easier to follow on a phone.")));

        // This array sets both the item order and the index-to-mode mapping; a current mode not in
        // it leaves the box with nothing selected.
        var modes = new[] { AdaptiveAudioMode.Off, AdaptiveAudioMode.Conservative, AdaptiveAudioMode.Normal, AdaptiveAudioMode.Strong };
        var mode = new ComboBox { MinWidth = 120 };
        foreach (var m in modes)
        {
            mode.Items.Add(AutoBroadcastSoundController.ModeName(m));
        }
        mode.SelectedIndex = Array.IndexOf(modes, c.Mode);
        mode.SelectionChanged += (_, _) =>
        {
            if (mode.SelectedIndex >= 0 && modes[mode.SelectedIndex] != c.Mode)
            {
                c.Mode = modes[mode.SelectedIndex];
            }
        };
        Kit.Tip(mode, L10n.Get("ActiveAdjust keeps nudging the levels while the service runs. Off leaves everything where Analyze Audio set it. Gentle, Standard and Strong set how far it may move."));
        grid.Children.Add(Row("ActiveAdjust", mode, c.ModeDetail));

        return grid;
    }

    /// <summary>
    /// Lays out a label and its control on one line, with a wrapping detail text on a second line
    /// across both columns.
    /// </summary>
    private static UIElement Row(string label, UIElement control, string detail)
    {
        var g = new Grid { ColumnSpacing = 10, RowSpacing = 2 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var l = Kit.Text(label, 12, true, "InkBrush");
        l.VerticalAlignment = VerticalAlignment.Center;
        // The control has to be a FrameworkElement, or this cast throws.
        Grid.SetColumn((FrameworkElement)control, 1);
        var d = Kit.Text(detail, 11, false, "InkTertiaryBrush", 1, true);
        Grid.SetRow(d, 1);
        Grid.SetColumnSpan(d, 2);

        g.Children.Add(l);
        g.Children.Add(control);
        g.Children.Add(d);
        return g;
    }

    // ------------------------------------------------------------ buttons

    private UIElement Buttons(AutoBroadcastSoundController c)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var session = c.Session;

        // While a session is running, Stop is the only button, so Analyze cannot be started twice.
        if (session.IsRunning)
        {
            row.Children.Add(Kit.Pill(L10n.Get("Stop"), c.Stop, L10n.Get("Stop listening and leave the sound exactly as it is."), ""));
            return row;
        }

        row.Children.Add(Kit.Pill(L10n.Get("Analyze Audio"), c.Analyze, c.AnalyzeTooltip, ""));

        // After a finished analysis, the user can either apply the result to the current chain
        // target or, once it has been applied, compare or revert.
        if (session.Phase is AutoSoundPhase.Finished)
        {
            if (!session.DidApply)
            {
                row.Children.Add(Kit.Pill(L10n.Get("Use Settings"), () => c.UseSettings(_chain.Target),
                    L10n.Get("Puts what it found into The chain below, where you can see every setting and change it."), ""));
            }
            else
            {
                row.Children.Add(Kit.Pill(L10n.Get("Compare Original"), c.CompareOriginal,
                    L10n.Get("Drops back to the settings you had, for a few seconds.")));
                row.Children.Add(Kit.Pill(L10n.Get("Revert"), c.Revert, L10n.Get("Puts back exactly the settings you had before.")));
            }
        }
        return row;
    }

    // ------------------------------------------------------------ log

    private UIElement Log(AutoBroadcastSoundController c)
    {
        var column = new StackPanel { Spacing = 8 };
        // The heading says "changed" once the result has been applied and "will change" before
        // that.
        column.Children.Add(Kit.Text(L10n.Get(c.Session.DidApply ? "What it heard, and what it changed" : "What it heard, and what it will change"), 13, true, "InkBrush"));

        var grid = new Grid { ColumnSpacing = 18, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Each change line becomes one auto-height grid row, with name, value and outcome in
        // columns 0, 1 and 2.
        var rows = c.ChangeLines(_chain.Target);
        for (var i = 0; i < rows.Count; i++)
        {
            var line = rows[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var name = Kit.Text(line.Name, 12, true, "InkBrush");
            // The value colour follows severity: High, Moderate, or neutral for everything
            // else.
            var value = Kit.Text(
                line.Value,
                12,
                true,
                line.Severity switch { Severity.High => "LiveBrush", Severity.Moderate => "WarningBrush", _ => "InkSecondaryBrush" });

            var outcome = new StackPanel { Spacing = 4 };
            outcome.Children.Add(Kit.Text(line.Outcome, 11, false, "InkSecondaryBrush", 1, true));
            // This matches only when the action is ShowEffect and carries a non-null effect. A
            // ShowEffect line without an effect falls to the next test, does not match GoToGain,
            // and gets no button.
            if (line.Action is { Kind: ChangeActionKind.ShowEffect, Effect: { } effect })
            {
                // The effect's title is used in both the button label and its tooltip.
                var title = EffectChainViewModel.Info(effect).Title;
                outcome.Children.Add(Kit.Pill(
                    L10n.Get("Show %@", title),
                    () => _showEffect(effect),
                    L10n.Get("Opens %@ in The chain below, where you can see and change it.", title)));
            }
            else if (line.Action.Kind == ChangeActionKind.GoToGain && _goToGain is { } gain)
            {
                outcome.Children.Add(Kit.Pill(
                    L10n.Get("Go to Gain"),
                    gain,
                    L10n.Get("Opens this input's settings with the Gain slider picked out.")));
            }

            // The name keeps the default column 0, so only its row is set.
            Grid.SetRow(name, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            Grid.SetRow(outcome, i);
            Grid.SetColumn(outcome, 2);
            grid.Children.Add(name);
            grid.Children.Add(value);
            grid.Children.Add(outcome);
        }
        column.Children.Add(grid);
        return column;
    }
}
