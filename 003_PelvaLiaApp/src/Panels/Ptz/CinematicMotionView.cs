/*
 * Shows the cinematic-motion and monitoring-guide controls for one camera, and rebuilds the whole
 * control tree from its two view models whenever anything changes. Three triggers call Build: the
 * motion view model's Changed event (queued on the dispatcher), a timed poll while the pane is
 * loaded, and the shell's Simple/Advanced level changing. Build clears the root panel and adds the
 * header. A locked pack then shows only an unlock prompt, and a disabled motion shows only the
 * monitoring guides. Otherwise it adds the preset pair, settings, run controls, saved motions and
 * an optional live preview, then the guides. Only the live-preview switch state is kept by the
 * view itself across rebuilds.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

public sealed class CinematicMotionView : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly CinematicMotionViewModel _vm;
    private readonly MonitorAidsViewModel _aids;
    /// <summary>
    /// The sole content of the control; every Build clears and refills it, so any control created
    /// by an earlier build is discarded on the next one.
    /// </summary>
    private readonly StackPanel _root = new() { Spacing = 8 };
    /// <summary>
    /// Remembers the live-preview switch so the preview survives rebuilds.
    /// </summary>
    private bool _livePreview;

    public CinematicMotionView(ShellViewModel shell, Guid cameraId)
    {
        _shell = shell;
        var ptz = shell.Studio.Ptz;
        // Both view models are created for the same camera id and live as long as this view.
        _vm = new CinematicMotionViewModel(shell.Studio, ptz, cameraId);
        _aids = new MonitorAidsViewModel(shell.Studio, cameraId);
        Content = _root;

        // Build is queued on the control's dispatcher rather than called inline; the
        // null-conditional skips the rebuild when the control has no DispatcherQueue.
        _vm.Changed += () => DispatcherQueue?.TryEnqueue(Build);

        // Motion progress is polled while the pane is loaded.
        PtzUi.WhileLoaded(this, () => shell.Studio.Settings.CameraStatusRefreshSeconds, () =>
        {
            // Idle ticks do nothing; while a motion runs, each tick rebuilds so progress, status
            // and remaining time stay current.
            if (_vm.IsRunning) Build();
        });
        // Simple/Advanced governs the nested settings.
        shell.Level.Changed += Build;
        // Removes the handler on unload so the shell's level changes stop rebuilding this view.
        Unloaded += (_, _) => shell.Level.Changed -= Build;

        Build();
    }

    private void Build()
    {
        _root.Children.Clear();
        // True when the current level shows Full controls; it decides which Advanced-only parts
        // are added below.
        var adv = _shell.Level.IsVisible(ControlLevel.Full);

        var title = PtzUi.Row(6, PtzUi.Icon("\uE8B2", 13), PtzUi.Text(PtzText.Get("Cinematic Motion"), 13, true));
        // The warning dot appears only while a motion is both running and enabled, and only if the
        // brush resource resolves.
        if (_vm.IsRunning && _vm.Enabled && PtzUi.TryRes("WarningBrush") is { } warning)
        {
            title.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = warning, VerticalAlignment = VerticalAlignment.Center });
        }
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(title);
        var toggle = PtzUi.Switch(_vm.Enabled, on => _vm.Enabled = on);
        Grid.SetColumn(toggle, 1);
        header.Children.Add(toggle);
        _root.Children.Add(header);

        // The lock check comes first, so a locked pack shows only the unlock prompt even when the
        // motion is enabled, and the return skips the monitoring guides too.
        if (_vm.IsLocked)
        {
            _root.Children.Add(PtzUi.Caption(PtzText.Get("Cinematic Motion is part of the Movie Pack."), 11, 0.7));
            _root.Children.Add(PtzUi.Pill(PtzText.Get("Unlock the Movie Pack"), () => _shell.Router.Execute("app.settings"), null, true, null, "\uE72E"));
            return;
        }
        else if (!_vm.Enabled)
        {
            // A disabled motion shows just the header and the monitoring guides.
            BuildMonitoring();
            return;
        }
        else if (!_vm.HasPresets)
        {
            // Without presets only this hint appears; the saved list and preview are skipped and
            // Build falls through to the monitoring guides.
            _root.Children.Add(PtzUi.Row(6, PtzUi.Icon("\uE7BA", 12), PtzUi.Caption(PtzText.Get("Add presets above to configure motion."), 11)));
        }
        else
        {
            // The two chosen presets: Start → End.
            var pair = new Grid { ColumnSpacing = 6 };
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pair.Children.Add(PresetCard(true));
            var arrow = PtzUi.Icon(_vm.ArrowBothWays ? "\uE8AB" : "\uE72A", 12);
            arrow.HorizontalAlignment = HorizontalAlignment.Center;
            arrow.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(arrow, 1);
            pair.Children.Add(arrow);
            var end = PresetCard(false);
            Grid.SetColumn(end, 2);
            pair.Children.Add(end);
            _root.Children.Add(pair);

            // Duration, completion and ease settings appear only once an end preset is set.
            if (_vm.HasEnd)
            {
                // Level of detail: the duration and the hints show in Advanced only.
                if (adv)
                {
                    // Duration slider runs from 1 to 120 in whole steps; its hint text is shared
                    // by the class.
                    _root.Children.Add(PtzUi.SliderRow(PtzText.Get("Duration"), 1, 120, 1, _vm.Duration, () => _vm.DurationText, v => _vm.Duration = v, CinematicMotionViewModel.DurationHint));
                    _root.Children.Add(PtzUi.Caption(_vm.DurationCaption, 10, 0.65));
                }

                _root.Children.Add(PtzUi.Text(PtzText.Get("When Finished"), 10, false, 0.7));
                // Choosing a completion triggers an explicit rebuild right after the setter, so
                // the view reflects the new choice at once.
                _root.Children.Add(PtzUi.Segmented(CinematicMotionViewModel.Completions, CinematicMotionViewModel.CompletionLabel, _vm.Completion, c => { _vm.Completion = c; Build(); }));

                // Ease runs from 0 to 15 in half steps; the hint goes to the slider at every
                // level, but the caption below only shows in Advanced.
                _root.Children.Add(PtzUi.SliderRow(PtzText.Get("Ease"), 0, 15, 0.5, _vm.Ease, () => _vm.EaseText, v => _vm.Ease = v, _vm.EaseHint));
                if (adv)
                {
                    _root.Children.Add(PtzUi.Caption(_vm.EaseHint, 10, 0.65));
                }
            }

            // Running shows progress and Stop; otherwise a chosen start preset shows Play, enabled
            // only when CanPlay holds; with neither, PlayHint is shown instead.
            if (_vm.IsRunning)
            {
                var run = PtzUi.Column(4, PtzUi.Row(8, PtzUi.Text(_vm.StatusText, 12, true), PtzUi.Text(_vm.RemainingText, 11, false, 0.8)));
                // Progress is a fraction from 0 to 1, so a value of 0.25 fills a quarter of the
                // bar.
                run.Children.Add(new ProgressBar { Minimum = 0, Maximum = 1, Value = _vm.Progress, Height = 6, Foreground = PtzUi.TryRes("WarningBrush") });
                run.Children.Add(PtzUi.Pill(PtzText.Get("Stop Motion"), _vm.Stop, PtzText.Get("Stop cinematic motion"), true, null, "\uE71A"));
                _root.Children.Add(run);
            }
            else if (_vm.StartPreset != null)
            {
                _root.Children.Add(PtzUi.Pill(PtzText.Get("Play Motion"), _vm.Play, PtzText.Get("Start cinematic motion"), _vm.CanPlay, PtzUi.TryRes("WarningBrush"), "\uE768"));
            }
            else
            {
                _root.Children.Add(PtzUi.Caption(_vm.PlayHint, 11, 0.7));
            }

            BuildSaved(adv);
            if (adv) BuildLivePreview();
        }

        BuildMonitoring();
    }

    /// <summary>
    /// Monitoring guides, shown below the motion settings.
    /// </summary>
    private void BuildMonitoring()
    {
        _root.Children.Add(PtzUi.Divider());

        // Flipping the monitoring switch rebuilds so the guide options appear or disappear with
        // it.
        var head = PtzUi.Row(8, PtzUi.Text(L10n.Get("Monitoring"), 13, true), PtzUi.Switch(_aids.IsOn, v => { _aids.IsOn = v; Build(); }, L10n.Get("Show the guides on this camera's tiles and, while it is on program, the program preview.")));
        _root.Children.Add(head);
        _root.Children.Add(PtzUi.Caption(L10n.Get("Guides for you only"), 10, 0.65));

        if (!_aids.IsOn) return;

        Check(L10n.Get("Action safe (93%)"), _aids.ActionSafe, v => _aids.ActionSafe = v);
        Check(L10n.Get("Title safe (90%)"), _aids.TitleSafe, v => _aids.TitleSafe = v);
        Check(L10n.Get("Center cross"), _aids.CenterCross, v => _aids.CenterCross = v);
        Check("2.39", _aids.Frame239, v => _aids.Frame239 = v);
        Check("1.85", _aids.Frame185, v => _aids.Frame185 = v);
        Check("4:3", _aids.Frame43, v => _aids.Frame43 = v);
        // Only the zebra switch rebuilds, since the threshold slider below depends on it; the
        // other guide switches only set their value.
        Check(L10n.Get("Zebras"), _aids.Zebras, v => { _aids.Zebras = v; Build(); });
        if (_aids.Zebras)
        {
            // Threshold runs from 50 to 100, shown rounded to a whole percent, so 87.6 reads as
            // "88%".
            _root.Children.Add(PtzUi.SliderRow(L10n.Get("Threshold"), 50, 100, 1, _aids.ZebraThreshold, () => $"{_aids.ZebraThreshold:0}%", v => _aids.ZebraThreshold = v));
        }
        Check(L10n.Get("False color (replaces zebras)"), _aids.FalseColor, v => _aids.FalseColor = v);
        Check(L10n.Get("Focus peaking"), _aids.FocusPeaking, v => _aids.FocusPeaking = v);
    }

    /// <summary>
    /// A switch followed by its label — the monitoring overlay toggles.
    /// </summary>
    private void Check(string label, bool value, Action<bool> set)
    {
        _root.Children.Add(PtzUi.Row(8, PtzUi.Switch(value, set), PtzUi.Text(label, 11)));
    }

    /// <summary>A preset chooser card — the preset name, picked from a flyout.</summary>
    private FrameworkElement PresetCard(bool isStart)
    {
        // One method builds both cards; isStart picks the start or end preset, its label, and the
        // brush resource looked up for the accent.
        var selected = isStart ? _vm.StartPreset : _vm.EndPreset;
        var label = isStart ? _vm.StartLabel : _vm.EndLabel;
        var accent = PtzUi.TryRes(isStart ? "LinkBrush" : "BrandPurpleBrush");

        var card = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(6), BorderBrush = accent };
        // The label takes the accent colour only when a preset is selected; with none, a null
        // colour is passed.
        card.Content = PtzUi.Row(4, PtzUi.Icon(isStart ? "\uE768" : "\uE71A", 12), PtzUi.Text(label, 11, true, 1, selected == null ? null : accent));

        var flyout = new MenuFlyout();
        var none = new MenuFlyoutItem { Text = PtzText.Get("— None —") };
        // "None" clears only the id for this card's side.
        none.Click += (_, _) => { if (isStart) _vm.StartPresetId = null; else _vm.EndPresetId = null; };
        flyout.Items.Add(none);
        flyout.Items.Add(new MenuFlyoutSeparator());
        foreach (var p in _vm.Presets)
        {
            var preset = p;
            var item = new MenuFlyoutItem { Text = p.Name };
            // Each item sets its own preset's id on the start or end side.
            item.Click += (_, _) => { if (isStart) _vm.StartPresetId = preset.Id; else _vm.EndPresetId = preset.Id; };
            flyout.Items.Add(item);
        }
        card.Flyout = flyout;
        return card;
    }

    /// <summary>Name it, save it, and list the saved motions.</summary>
    private void BuildSaved(bool full)
    {
        _root.Children.Add(PtzUi.Divider());
        var name = new TextBox { PlaceholderText = PtzText.Get("Motion name"), Text = _vm.MotionName, MinWidth = 120 };
        // The view model's name is updated on every keystroke, not only when editing ends.
        name.TextChanged += (_, _) => _vm.MotionName = name.Text;

        var save = PtzUi.Pill(_vm.SaveLabel, () => _vm.Save(), _vm.SaveTooltip, _vm.CanSave, PtzUi.TryRes("WarningBrush"));
        var row = PtzUi.Row(6, name, save);
        // "New" appears only while an existing motion is being edited; it calls New and then
        // rebuilds.
        if (_vm.EditingId != null)
        {
            row.Children.Add(PtzUi.Pill(PtzText.Get("New"), () => { _vm.New(); Build(); }, CinematicMotionViewModel.NewTooltip));
        }
        _root.Children.Add(row);

        var kept = _vm.SavedMotions;
        // With no saved motions the section ends after the name and save row.
        if (kept.Count == 0) return;

        _root.Children.Add(PtzUi.Text(PtzText.Get("Saved Motions"), 12, true));
        foreach (var m in kept)
        {
            var motion = m;
            var chip = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            var label = PtzUi.Row(6, PtzUi.Icon("\uE8B2", 12), PtzUi.Text(m.Name, 12, true), PtzUi.Text(CinematicMotionViewModel.CompletionShort(m.Motion.CompletionBehavior), 10, false, 0.7));
            // The tooltip fills the %@ placeholder with the localized raw value of the motion's
            // completion behavior.
            ToolTipService.SetToolTip(label, PtzText.Get("When it finishes: %@", PtzText.Get(CinematicCompletionInfo.RawValue(m.Motion.CompletionBehavior))));
            chip.Content = label;
            // The motion currently being edited is marked with the warning brush border.
            if (_vm.EditingId == m.Id && PtzUi.TryRes("WarningBrush") is { } accent) chip.BorderBrush = accent;
            chip.Click += (_, _) => _vm.Load(motion.Id, true);

            var menu = new MenuFlyout();
            // The AutoSwitcher toggle is only offered at the Full level; Edit and Delete are
            // always in the context menu.
            if (full)
            {
                var eligible = new ToggleMenuFlyoutItem { Text = PtzText.Get("In AutoSwitcher"), IsChecked = CinematicMotionViewModel.IsEligible(m), IsEnabled = !_vm.IsLocked };
                eligible.Click += (_, _) => _vm.SetAutoSwitcherEligible(motion.Id, eligible.IsChecked);
                menu.Items.Add(eligible);
            }
            var edit = new MenuFlyoutItem { Text = PtzText.Get("Edit") };
            edit.Click += (_, _) => _vm.Edit(motion.Id);
            var delete = new MenuFlyoutItem { Text = PtzText.Get("Delete") };
            delete.Click += (_, _) => _vm.Delete(motion.Id);
            menu.Items.Add(edit);
            menu.Items.Add(delete);
            chip.ContextFlyout = menu;

            _root.Children.Add(chip);
        }
    }

    /// <summary>
    /// A switchable live preview of the camera's source.
    /// </summary>
    private void BuildLivePreview()
    {
        _root.Children.Add(PtzUi.Divider());
        // The preview area has a fixed height of 160 and is shown or hidden with the switch.
        var holder = new Border { Height = 160, CornerRadius = new CornerRadius(6), Background = PtzUi.Res("RecessBrush") };
        // The switch keeps its last state, so any rebuild, including the timed one during a
        // running motion, shows the preview again while it is on.
        var toggle = PtzUi.Switch(_livePreview, on =>
        {
            _livePreview = on;
            holder.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // The preview comes from the hub's LivePreview delegate; if the delegate is unset or
            // returns null, a "No signal" text is used instead.
            holder.Child = on
                ? PtzHub.LivePreview?.Invoke(_vm.SourceId) ?? PtzUi.Text(PtzText.Get("No signal"), 12, false, 0.6)
                : null;
        });
        // The holder starts in step with the switch.
        holder.Visibility = _livePreview ? Visibility.Visible : Visibility.Collapsed;
        if (_livePreview) holder.Child = PtzHub.LivePreview?.Invoke(_vm.SourceId) ?? PtzUi.Text(PtzText.Get("No signal"), 12, false, 0.6);
        _root.Children.Add(PtzUi.Row(8, PtzUi.Text(PtzText.Get("Live Preview"), 11, true), toggle));
        _root.Children.Add(holder);
    }
}
