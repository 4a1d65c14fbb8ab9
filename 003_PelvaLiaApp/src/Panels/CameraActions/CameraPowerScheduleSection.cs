/*
 * Builds a WinUI panel that edits a weekly camera power schedule: wake and sleep cues, the options
 * to wake before and sleep after a broadcast, and the list of remembered cameras. Build throws
 * away and recreates the whole control tree from the view model each time it runs. The panel
 * subscribes to the schedule's Changed event only while it is loaded, and queues a rebuild on each
 * change. Separately, a module initializer asks the shell to start the schedule, so it runs even
 * if this panel is never created.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Ptz;
using PelvaLia.App.Shell;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.CameraActions;

public sealed class CameraPowerScheduleSection : UserControl
{
    private readonly CameraPowerScheduleViewModel _vm;

    /// <summary>
    /// Runs when the module loads and hands the start call to WhenReady instead of calling it
    /// directly, because no shell exists yet at that point.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        ShellSlots.WhenReady(shell => shell.Studio.StartCameraPowerSchedule());
    }

    private readonly StackPanel _root = new() { Spacing = 6 };

    public CameraPowerScheduleSection(ShellViewModel shell)
    {
        _vm = new CameraPowerScheduleViewModel(shell.Studio.CameraPower);
        Content = _root;
        // Subscribing here rather than in the constructor means the panel subscribes again if it
        // is re-added. Unloaded removes the handler, so a detached panel stops rebuilding.
        Loaded += (_, _) => { _vm.Schedule.Changed += OnChanged; _vm.Schedule.RememberVisibleObsbots(); };
        Unloaded += (_, _) => _vm.Schedule.Changed -= OnChanged;
        Build();
    }

    /// <summary>
    /// Every call clears all children, so focus and half-typed text are lost on each rebuild.
    /// Handlers capture the objects that existed when the tree was built.
    /// </summary>
    private void Build()
    {
        _root.Children.Clear();
        var s = _vm.Schedule;

        var header = PtzUi.Row(6,
            PtzUi.Icon(_vm.Expanded ? "" : "", 11),
            PtzUi.Text(CameraPowerScheduleViewModel.Title, 12, bold: true));
        if (_vm.NextText.Length > 0) header.Children.Add(PtzUi.Text(_vm.NextText, 11, opacity: 0.7));
        var toggle = new Button { Content = header, Background = null, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
        // Expanded lives only on the view model, so the click rebuilds directly. When collapsed,
        // only this header button is shown.
        toggle.Click += (_, _) => { _vm.Expanded = !_vm.Expanded; Build(); };
        _root.Children.Add(toggle);
        if (!_vm.Expanded) return;

        var wake = new CheckBox { Content = CameraPowerScheduleViewModel.WakeBeforeLabel, IsChecked = s.WakesBeforeBroadcast };
        wake.Click += (_, _) => s.SetWakesBeforeBroadcast(wake.IsChecked == true);
        var minus = PtzUi.Pill("−", () => _vm.StepLead(-1));
        var plus = PtzUi.Pill("+", () => _vm.StepLead(1));
        (minus.IsEnabled, plus.IsEnabled) = (s.WakesBeforeBroadcast, s.WakesBeforeBroadcast);
        _root.Children.Add(PtzUi.Row(8, wake, minus, PtzUi.Text(_vm.LeadLabel, 12), plus));
        if (_vm.BroadcastWakeText is { } warning)
            _root.Children.Add(PtzUi.Caption(warning, 11));

        var sleep = new CheckBox { Content = CameraPowerScheduleViewModel.SleepAfterLabel, IsChecked = s.SleepsAfterBroadcast };
        sleep.Click += (_, _) => s.SetSleepsAfterBroadcast(sleep.IsChecked == true);
        _root.Children.Add(sleep);

        foreach (var rule in s.Rules)
            _root.Children.Add(Row(rule));

        _root.Children.Add(PtzUi.Row(8,
            PtzUi.Pill(PtzText.Get("Add Wake"), () => s.Add(wakes: true), enabled: true, glyph: ""),
            PtzUi.Pill(PtzText.Get("Add Sleep"), () => s.Add(wakes: false), enabled: true, glyph: "")));

        if (s.Cameras.Count == 0)
            _root.Children.Add(PtzUi.Caption(CameraPowerScheduleViewModel.NoCamerasText, 11));
        else
        {
            _root.Children.Add(PtzUi.Caption(PtzText.Get("Remembered OBSBOTs"), 11));
            foreach (var camera in s.Cameras)
                _root.Children.Add(PtzUi.Row(6,
                    PtzUi.Text(CameraPowerScheduleViewModel.CameraLine(camera), 11),
                    PtzUi.Pill("✕", () => s.Forget(camera.Id), tooltip: PtzText.Get("Forget this camera"))));
        }

        if (s.LastResult is { } result) _root.Children.Add(PtzUi.Caption(result, 11));
        _root.Children.Add(PtzUi.Caption(CameraPowerScheduleViewModel.Footnote, 11));
    }

    /// <summary>
    /// Each edit passes Update a copy of the rule as it was when this row was built, with one
    /// property changed.
    /// </summary>
    private UIElement Row(CameraPowerRule rule)
    {
        var s = _vm.Schedule;
        var on = new CheckBox { IsChecked = rule.IsEnabled, MinWidth = 0 };
        ToolTipService.SetToolTip(on, PtzText.Get("Turn this cue on or off"));
        on.Click += (_, _) => s.Update(rule with { IsEnabled = on.IsChecked == true });
        var type = PtzUi.Segmented(new[] { true, false }, w => PtzText.Get(w ? "Wake" : "Sleep"),
            rule.Wakes, w => s.Update(rule with { Wakes = w }));
        var day = new ComboBox
        {
            ItemsSource = CameraPowerScheduleViewModel.Weekdays.Select(CameraPowerScheduleViewModel.WeekdayName).ToList(),
            SelectedIndex = rule.Weekday - 1,
        };
        // SelectedIndex can be -1 when nothing is selected; that case is ignored.
        day.SelectionChanged += (_, _) =>
        { if (day.SelectedIndex >= 0) s.Update(rule with { Weekday = day.SelectedIndex + 1 }); };
        var time = new TextBox { Text = CameraPowerScheduleViewModel.TimeText(rule.MinuteOfDay), Width = 90 };
        // Valid text updates the rule. Unparsable text is reset to the stored time, and no update
        // is made.
        time.LostFocus += (_, _) =>
        {
            if (CameraPowerScheduleViewModel.ParseTime(time.Text) is { } minutes)
                s.Update(rule with { MinuteOfDay = minutes });
            else
                time.Text = CameraPowerScheduleViewModel.TimeText(rule.MinuteOfDay);
        };
        var choices = _vm.CameraChoices(rule).ToList();
        var camera = new ComboBox
        {
            ItemsSource = choices.Select(_vm.CameraChoiceName).ToList(),
            MinWidth = 120,
            SelectedIndex = Math.Max(0, choices.IndexOf(rule.CameraIds?.FirstOrDefault())),
        };
        camera.SelectionChanged += (_, _) =>
        {
            if (camera.SelectedIndex < 0) return;
            var id = choices[camera.SelectedIndex];
            // A null choice clears CameraIds; a known id becomes a one-element collection.
            s.Update(rule with { CameraIds = id is { } known ? [known] : null });
        };
        var runNow = PtzUi.Pill(PtzText.Get("Run Now"), () => s.RunNow(rule),
            tooltip: CameraPowerScheduleViewModel.RunNowHelp(rule));
        var remove = PtzUi.Pill("", () => s.Remove(rule.Id), tooltip: PtzText.Get("Delete this cue"));
        var row = PtzUi.Row(8, on, type, day, time, camera, runNow, remove);
        row.Opacity = rule.IsEnabled ? 1 : 0.6;
        return row;
    }

    /// <summary>
    /// Build is queued on the control's dispatcher rather than run inline. If DispatcherQueue is
    /// null, the change is dropped.
    /// </summary>
    private void OnChanged() => DispatcherQueue?.TryEnqueue(Build);
}
