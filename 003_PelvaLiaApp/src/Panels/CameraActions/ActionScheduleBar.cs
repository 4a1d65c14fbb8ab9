/*
 * Draws a collapsible schedule strip from an ActionScheduleViewModel built over the studio. Build
 * clears the whole strip and draws it again when the schedule changes, when the header is toggled,
 * and after each toolbox action. Text tokens dropped on the bar are scheduled at the current clock
 * time plus the view model's drop lead. Tokens dropped on the timeline are scheduled at the time
 * under the pointer. The timeline and the power section are created once and reused across
 * rebuilds.
 */
namespace PelvaLia.App.Panels.CameraActions;

using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;

using PelvaLia.Core;
using PelvaLia.Core.ActionSchedule;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.CameraActions;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.App.Panels.Ptz;

/// <summary>
/// The schedule strip (<see cref="PelvaLia.Core.ViewModels.CameraActions.ActionScheduleViewModel"/>).
/// It collapses to a single summary row until opened.
/// </summary>
public sealed class ActionScheduleBar : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly ActionScheduleViewModel _vm;

    /// <summary>
    /// Content of the control; Build empties it and fills it again each time.
    /// </summary>
    private readonly StackPanel _root = new() { Spacing = 6, Padding = new Thickness(8, 4, 8, 4) };

    /// <summary>
    /// Taken from the clock the first time the strip is drawn expanded, then kept, so the
    /// timeline's starting time stays the same across rebuilds.
    /// </summary>
    private DateTime? _origin;
    /// <summary>
    /// Created lazily and reused, so its drag handlers are attached only once.
    /// </summary>
    private ActionScheduleTimeline? _timeline;
    private CameraPowerScheduleSection? _power;

    public ActionScheduleBar(ShellViewModel shell)
    {
        _shell = shell;
        _vm = new ActionScheduleViewModel(shell.Studio);
        Content = _root;
        AllowDrop = true;
        // Accepting Copy for every drag lets Drop fire; the payload is checked there.
        DragOver += (_, e) => e.AcceptedOperation = DataPackageOperation.Copy;
        Drop += async (_, e) =>
        {
            if (!e.DataView.Contains(StandardDataFormats.Text))
            {
                return;
            }

            string token = await e.DataView.GetTextAsync();
            // For example, with a 10-second lead, a token dropped at 12:00:00 UTC is scheduled for
            // 12:00:10.
            _vm.Drop(token, shell.Studio.Clock.UtcNow.AddSeconds(DefaultLeadSeconds));
        };
        PtzUi.WhileLoaded(this, () => shell.Studio.Settings.CameraStatusRefreshSeconds, Build);
        // Changed may be raised off the UI thread, so Build is queued on the control's dispatcher;
        // nothing is queued while DispatcherQueue is null.
        shell.Studio.Schedule.Changed += () => DispatcherQueue?.TryEnqueue(Build);
        Build();
    }

    /// <summary>The lead a fresh drop gets
    /// (<see cref="ActionScheduleViewModel.DropLeadSeconds"/>).</summary>
    private double DefaultLeadSeconds => _vm.DropLeadSeconds;

    private void Build()
    {
        // Header and toolbox are built fresh each time; only the timeline and power section
        // instances survive.
        _root.Children.Clear();

        var chevron = PtzUi.Icon(_vm.Expanded ? "\uE70D" : "\uE76C", 11);
        StackPanel head = PtzUi.Row(6, chevron, PtzUi.Text(ActionScheduleViewModel.Title, 12, bold: true));
        if (_vm.CollapsedCount.Length > 0)
        {
            head.Children.Add(PtzUi.Text(_vm.CollapsedCount, 11, false, 0.7));
        }

        var headBtn = new Button { Content = head, Background = null, BorderThickness = new(0), Padding = new(0) };
        // Nothing else redraws when Expanded changes, so the toggle rebuilds at once.
        headBtn.Click += (_, _) => { _vm.Expanded = !_vm.Expanded; Build(); };
        _root.Children.Add(headBtn);

        // The warning row is added before the collapsed early return, so it shows even while the
        // strip is closed.
        if (_vm.Warning is { } w)
        {
            _root.Children.Add(PtzUi.Row(8,
                PtzUi.Icon("\uEA8F", 12),
                PtzUi.Text(w.Title, 12, bold: true),
                PtzUi.Text(ActionScheduleViewModel.FormatCountdown(w.SecondsLeft), 12, bold: true),
                PtzUi.Pill(PtzText.Get("Cancel"), () => _vm.CancelWarning(w))));
        }

        if (!_vm.Expanded)
        {
            return;
        }// collapsed to its summary row — nothing else draws

        // One line of tools. A strip too narrow to show it all scrolls sideways as one.
        var toolbox = PtzUi.Row(8);

        // Clicking schedules the same token a drag would carry, at now plus the drop lead.
        var resume = PtzUi.Pill(ActionScheduleViewModel.ResumeChipLabel, () =>
            _vm.Drop("autoswitcher|resume", _shell.Studio.Clock.UtcNow.AddSeconds(DefaultLeadSeconds)),
            glyph: "\uE768");
        resume.CanDrag = true;
        // Dragging the chip onto the timeline places the resume at the pointer's time instead.
        resume.DragStarting += (_, e) => e.Data.SetText("autoswitcher|resume");
        toolbox.Children.Add(resume);

        toolbox.Children.Add(PtzUi.Segmented(new[] { false, true },
            g => PtzText.Get(g ? "After Go Live" : "Clock"),
            _vm.AnchorsToGoLive,
            g => { _vm.AnchorsToGoLive = g; Build(); }));

        toolbox.Children.Add(PtzUi.Row(2,
            PtzUi.Pill("−", () => { _vm.Magnify(false, -1); Build(); }),
            PtzUi.Pill("+", () => { _vm.Magnify(false, 1); Build(); })));

        toolbox.Children.Add(PtzUi.Pill(PtzText.Get("Clear"), async () =>
        {
            // The confirmation is only asked for when items exist; the button is also disabled
            // when Count is zero.
            if (_vm.Count > 0
                && await PtzUi.ConfirmAsync(XamlRoot, _vm.ClearHeading,
                    ActionScheduleViewModel.ClearMessage,
                    ActionScheduleViewModel.ClearConfirm, destructive: true))
            {
                _vm.ClearAll();
            }
        }, PtzText.Get("Clear every scheduled item"), _vm.Count > 0, glyph: "\uE74D"));

        _root.Children.Add(new ScrollViewer
        {
            Content = toolbox,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
        });

        if (_vm.Count == 0)
        {
            _root.Children.Add(PtzUi.Caption(ActionScheduleViewModel.EmptyText));
        }

        // The assignment inside the coalesce runs only on the first expanded Build.
        var origin = _origin ?? (_origin = _shell.Studio.Clock.UtcNow).Value;
        if (_timeline is null)
        {
            _timeline = new ActionScheduleTimeline(_vm, origin, floating: false, RowMenu);
            _timeline.AllowDrop = true;
            _timeline.DragOver += (_, e) =>
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
                // Marking the event handled keeps it from bubbling to the bar's own handler, which
                // would otherwise accept it as well.
                e.Handled = true;
            };
            _timeline.Drop += async (_, e) =>
            {
                if (!e.DataView.Contains(StandardDataFormats.Text))
                {
                    return;
                }

                // Handled is set before the await, so the bar's Drop handler does not also
                // schedule the token at now plus the lead.
                e.Handled = true;
                string token = await e.DataView.GetTextAsync();
                // TimeAt turns the pointer position on the timeline into a schedule time.
                _vm.Drop(token, _timeline.TimeAt(e.GetPosition(_timeline)));
            };
        }

        _root.Children.Add(_timeline);
        // Redrawn against the current time on every rebuild.
        _timeline.Draw(_shell.Studio.Clock.UtcNow);

        // The power schedule runs at the bottom of the same tool.
        _root.Children.Add(_power ??= new CameraPowerScheduleSection(_shell));
    }

    // Every knob on one row of the ruler.
    private MenuFlyout RowMenu(ScheduleRow r)
    {
        var menu = new MenuFlyout();

        // Only rows that allow it get the pause toggle.
        if (r.CanPauseAutoSwitcher)
        {
            var pause = new ToggleMenuFlyoutItem
            {
                Text = PtzText.Get("Pause AutoSwitcher"),
                IsChecked = r.PausesAutoSwitcher,
            };
            // The toggle has already flipped by the time Click runs, so IsChecked holds the new
            // state.
            pause.Click += (_, _) => _vm.SetPausesAutoSwitcher(r.Item.Id, pause.IsChecked);
            menu.Items.Add(pause);
        }

        if (r.CanResetLength)
        {
            var reset = new MenuFlyoutItem { Text = PtzText.Get("Reset Length") };
            reset.Click += (_, _) => _vm.ResetLength(r.Item.Id);
            menu.Items.Add(reset);
        }

        // Remove is always added, so the menu is never empty.
        var remove = new MenuFlyoutItem { Text = PtzText.Get("Remove from Schedule") };
        remove.Click += (_, _) => _vm.Remove(r.Item.Id);
        menu.Items.Add(remove);

        return menu;
    }
}
