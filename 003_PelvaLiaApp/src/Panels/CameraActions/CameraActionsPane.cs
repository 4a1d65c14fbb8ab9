/*
 * Shows the named movements for one camera as a scrolling list of cards, built entirely from a
 * CameraActionsViewModel. Build clears and recreates the whole list each time it runs: once at
 * construction, again whenever the view model raises Changed (queued onto the UI dispatcher) and
 * whenever the shell's control level changes. A movement editor can be opened from a row or a
 * pinned tile. PlaceEditor shows it in a fixed side column when the pane is wide enough, or over
 * the list when it is not, and re-runs on every resize. If the studio has no PTZ service, the pane
 * shows only a caption and wires nothing up.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Ptz;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.CameraActions;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.CameraActions;

/// <summary>
/// Camera Actions — named movements for one camera.
/// </summary>
public sealed class CameraActionsPane : UserControl
{
    /// <summary>
    /// At or above this width the editor gets its own column of EditorColumnWidth. For example, at
    /// 900 wide the list keeps 560 and the editor takes 340; at 800 the editor covers both columns
    /// instead.
    /// </summary>
    private const double EditorColumnThreshold = 820.0;
    private const double EditorColumnWidth = 340.0;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Stays null when the studio has no PTZ service; Build then returns at once.
    /// </summary>
    private readonly CameraActionsViewModel? _vm;
    private readonly PelvaLia.Core.ViewModels.Ptz.PtzCalibrationViewModel? _calibration;
    /// <summary>
    /// Non-null only while an editor is open; PlaceEditor reads it to decide whether column 1 has
    /// any width.
    /// </summary>
    private MovementEditorView? _editor;

    /// <summary>Whether the Alt key is held right now.</summary>
    private static bool AltHeld() =>
        InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>
    /// The stack that Build empties and refills; it sits inside the ScrollViewer in column 0.
    /// </summary>
    private readonly StackPanel _host = new() { Spacing = 8, Padding = new Thickness(8) };
    private readonly Grid _layout = new();
    private readonly ContentControl _editorHost = new();
    /// <summary>
    /// Last width reported by SizeChanged. It starts at 0, so an editor opened before the first
    /// resize is placed over the list.
    /// </summary>
    private double _width;

    public CameraActionsPane(ShellViewModel shell, Guid cameraId)
    {
        _shell = shell;
        var ptz = shell.Studio.Ptz;
        if (ptz is null)
        {
            // Early exit: none of the handlers, layout or refresh below are set up on this path.
            Content = PtzUi.Caption(CameraActionsViewModel.NoActionsNote, 11, 0.7);
            return;
        }
        _vm = new CameraActionsViewModel(shell.Studio, ptz!, cameraId);
        _calibration = PtzHub.Calibration(ptz!, cameraId, () => _vm.CameraReference);
        // Changed is forwarded through the control's DispatcherQueue, so Build runs on the UI
        // thread; if there is no queue, the rebuild is skipped.
        _vm.Changed += () => DispatcherQueue?.TryEnqueue(Build);
        // The request's argument is ignored; every unlock request opens the same settings command.
        _vm.ModuleUnlockRequested += _ => shell.Router.Execute("app.settings");
        shell.Level.Changed += Build;

        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Column 1 starts collapsed; only PlaceEditor gives it width.
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        _layout.Children.Add(new ScrollViewer
        {
            Content = _host,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        // Added after the ScrollViewer, so when the editor spans both columns it is drawn above
        // the list.
        Grid.SetColumn(_editorHost, 1);
        _layout.Children.Add(_editorHost);
        Content = _layout;
        // Each resize re-evaluates placement, so an open editor can move between the side column
        // and the overlay.
        SizeChanged += (_, e) =>
        {
            _width = e.NewSize.Width;
            PlaceEditor();
        };

        // The interval is passed as a getter, so the current setting value is read whenever
        // PtzUi.WhileLoaded calls it.
        PtzUi.WhileLoaded(this,
            () => shell.Studio.Settings.CameraStatusRefreshSeconds,
            () => _vm.Refresh());
        // Only the level subscription is removed here; Build is no longer called on level changes
        // after unload.
        Unloaded += (_, _) => shell.Level.Changed -= Build;
        Build();
    }

    // ---- Editor placement ----

    private void PlaceEditor()
    {
        if (_editor is null)
        {
            // With no editor, the side column collapses and the host is emptied.
            _layout.ColumnDefinitions[1].Width = new GridLength(0);
            _editorHost.Content = null;
            return;
        }
        _editorHost.Content = _editor;
        if (_width >= EditorColumnThreshold)
        {
            // Wide case: the editor sits alone in column 1 at the fixed width.
            _layout.ColumnDefinitions[1].Width = new GridLength(EditorColumnWidth);
            Grid.SetColumn(_editorHost, 1);
            Grid.SetColumnSpan(_editorHost, 1);
            return;
        }
        // Narrow case: the editor spans both columns over the list, and column 1 goes back to zero
        // width.
        Grid.SetColumn(_editorHost, 0);
        Grid.SetColumnSpan(_editorHost, 2);
        _layout.ColumnDefinitions[1].Width = new GridLength(0);
    }

    private void OpenEditor(CameraMovement movement)
    {
        // Any editor already open is replaced. The close callback clears the field, collapses the
        // placement and rebuilds the list.
        _editor = new MovementEditorView(_shell, _vm!.Editor(movement), () =>
        {
            _editor = null;
            PlaceEditor();
            Build();
        });
        PlaceEditor();
    }

    // ---- Builder ----

    private void Build()
    {
        if (_vm is null) return;
        // Every element is recreated on each call, so no handler or element from a previous build
        // is reused.
        _host.Children.Clear();
        // Basic level decides the value passed to each row; Full level gates the calibration
        // section below.
        var rowsVisible = _shell.Level.IsVisible(ControlLevel.Basic);
        var calibrationVisible = _shell.Level.IsVisible(ControlLevel.Full);
        // One accent brush, adjusted by Theme.Contrast for the current theme, tints the title and
        // every card in this build.
        var accent = new SolidColorBrush(Theme.Contrast.ForTheme(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xCC, 0x00)));

        // Header: title + camera reference.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(PtzUi.Text(CameraActionsViewModel.Title, 15, true, 1, accent));
        var reference = PtzUi.Text(_vm.CameraReference, 12, false, 0.55);
        Grid.SetColumn(reference, 1);
        header.Children.Add(reference);
        _host.Children.Add(header);

        // Tabs (filter pills).
        var tabs = new Overlays.WrapFlow();
        foreach (var pill in _vm.Pills)
        {
            var label = PtzUi.Row(4);
            // A busy pill gets an extra icon before its label.
            if (pill.IsBusy) label.Children.Add(PtzUi.Icon("\uEA3A", 10));
            label.Children.Add(PtzUi.Text(pill.Label, 11, true));
            var button = new Button { Content = label };
            button.Padding = new Thickness(8, 3, 8, 3);
            if (pill.IsPicked)
            {
                // The picked pill is highlighted only when the ActionBrush resource exists;
                // otherwise it keeps the default look.
                if (PtzUi.TryRes("ActionBrush") is Brush picked)
                {
                    button.Background = picked;
                    button.Foreground = PtzUi.TryRes("OnActionBrush");
                }
            }
            ToolTipService.SetToolTip(button, pill.Tooltip);
            button.Click += (_, _) => _vm.Pick(pill.Id);
            tabs.Children.Add(button);
        }
        // The tab strip appears only when there are at least two pills; a single pill is not
        // shown.
        if (tabs.Children.Count > 1) _host.Children.Add(tabs);

        // Only a PTZ camera gets the action surface.
        if (!_vm.IsPtz)
        {
            // A non-PTZ camera gets this card and nothing else; drive mode, banners, calibration
            // and rows are all skipped.
            var empty = PtzUi.Column(4, PtzUi.Text(_vm.NoActionsBody, 12, true), PtzUi.Caption(CameraActionsViewModel.NoActionsNote, 11, 0.7));
            _host.Children.Add(PtzUi.Card(CameraActionsViewModel.NoActionsTitle, CameraActionsViewModel.NoActionsSubtitle, null, empty, true, accent));
            return;
        }

        // Drive mode picker.
        if (_vm.ShowsDriveSwitch)
        {
            // The segmented control takes the drive modes, a display name for each, the current
            // mode, a setter and an enabled test. Every option uses the same CanCrop test, and the
            // whole control is dimmed to half opacity when it is false.
            var drive = PtzUi.Segmented(CameraActionsViewModel.DriveModes, m => PtzText.Get(MovementEnumInfo.DisplayName(m)), _vm.DriveMode,
                m => _vm.SetDriveMode(m), _ => _vm.CanCrop);
            drive.Opacity = _vm.CanCrop ? 1.0 : 0.5;
            ToolTipService.SetToolTip(drive, _vm.DriveTooltip);
            _host.Children.Add(PtzUi.Row(6, PtzUi.Icon("\uE7A8", 12), drive));
        }

        // Banner, then the running or armed strip.
        if (_vm.Banner is { } banner)
        {
            _host.Children.Add(Banner(
                PtzUi.Text(banner, 11, false, 1, PtzUi.TryRes("WarningBrush")),
                PtzUi.Pill(CameraActionsViewModel.DismissLabel, _vm.DismissBanner)));
        }
        // The running strip and the armed strip are exclusive; while a move runs, the armed state
        // is not shown.
        if (_vm.IsRunning)
        {
            // While a move runs, only its stop strip shows.
            _host.Children.Add(Banner(
                PtzUi.Row(6, PtzUi.Icon("\uE7C8", 12), PtzUi.Text(CameraActionsViewModel.RunningLabel, 12, true)),
                PtzUi.Pill(CameraActionsViewModel.StopLabel, _vm.StopRunning, glyph: "\uE71A")));
        }
        else if (_vm.ArmedText is { } armed)
        {
            var buttons = PtzUi.Row(6);
            // Fire is offered only when ShowsFire is true, while Disarm is always present in the
            // armed strip.
            if (_vm.ShowsFire) buttons.Children.Add(PtzUi.Pill(CameraActionsViewModel.FireLabel, async () => await _vm.FireAsync(), background: PtzUi.TryRes("SuccessBrush")));
            buttons.Children.Add(PtzUi.Pill(CameraActionsViewModel.DisarmLabel, _vm.Disarm));
            _host.Children.Add(Banner(PtzUi.Row(6, PtzUi.Icon("\uE945", 12), PtzUi.Text(armed, 12, true)), buttons));
        }

        // Calibration, when its control level is visible.
        if (calibrationVisible && _calibration is not null)
        {
            var progress = new CalibrationProgressView(_calibration);
            _host.Children.Add(progress);
            // One pill both starts and stops calibration. It stays enabled while running, even if
            // CanCalibrate is false, so Stop remains reachable.
            _host.Children.Add(PtzUi.Pill(_calibration.MenuLabel, async () =>
            {
                if (_calibration.IsRunning)
                    _calibration.Stop();
                else
                    await CalibrationUi.OfferAsync(_shell, _calibration, XamlRoot);
            }, _calibration.MenuTooltip, _calibration.CanCalibrate || _calibration.IsRunning, glyph: "\uE9D9"));
        }

        // Pinned tiles.
        if (_vm.Pinned.Count > 0)
        {
            var tiles = new Overlays.WrapFlow { HorizontalSpacing = 8, VerticalSpacing = 8 };
            foreach (var row in _vm.Pinned) tiles.Children.Add(PinnedButton(row));
            // The pinned card is shown only when at least one row is pinned, and it always starts
            // expanded.
            _host.Children.Add(PtzUi.Card(PtzText.Get("Pinned"), CameraActionsViewModel.PinnedSubtitle, _vm.PinnedSummary, tiles,
                expanded: true, tint: accent));
        }

        // Pack sections.
        foreach (var section in _vm.Sections)
        {
            var rows = PtzUi.Column(6);
            foreach (var row in section.Rows) rows.Children.Add(Row(row, more: rowsVisible));
            // Of the pack sections, only the Family pack starts expanded.
            _host.Children.Add(PtzUi.Card(section.Title, section.Subtitle, section.Summary, rows,
                expanded: section.Pack == MovementPack.Family, tint: accent));
        }
    }

    /// <summary>Two elements in a recessed strip, one on the left, the other on the right.</summary>
    private static UIElement Banner(UIElement left, UIElement right)
    {
        var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(8, 6, 8, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(left);
        // The cast requires the right element to be a FrameworkElement; any other UIElement throws
        // InvalidCastException here.
        Grid.SetColumn((FrameworkElement)right, 1);
        grid.Children.Add(right);
        return new Border
        {
            Child = grid, CornerRadius = new CornerRadius(6),
            Background = PtzUi.Res("RecessBrush"), BorderBrush = PtzUi.Res("SeparatorBrush"), BorderThickness = new Thickness(1),
        };
    }

    /// <summary>A pinned row is a round tile: tap to fire, right-click for its menu.</summary>
    private Microsoft.UI.Xaml.UIElement PinnedButton(ActionRow row)
    {
        var movement = row.Movement;
        var label = PtzUi.Text(CameraActionsViewModel.Abbreviation(movement.Name), 12, true);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        // A 46 by 46 border with corner radius 23 renders as a circle.
        var tile = new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(23), Child = label,
            Background = PtzUi.Res("ControlBrush"), BorderBrush = PtzUi.Res("SeparatorBrush"), BorderThickness = new Thickness(1),
        };
        // The tooltip lines are name, summary and the click timing, then the reason only when it
        // is non-empty, and finally the right-click hint.
        ToolTipService.SetToolTip(tile, $"{movement.Name}\n{movement.Summary}\n{PtzText.Get("Click: %@", PtzText.Get(MovementEnumInfo.DisplayName(MovementTiming.Now)))}" + (row.Reason.Length > 0 ? "\n" + row.Reason : "") + "\n" + PtzText.Get("Right-click: Unpin"));
        // A tap always runs with Now timing; holding Alt during the tap asks for the digital run.
        tile.Tapped += async (_, _) => await _vm!.RunAsync(row, MovementTiming.Now, digital: AltHeld());
        tile.ContextFlyout = RowMenu(row, pinnedMenu: true);
        tile.Opacity = row.Opacity;
        return tile;
    }

    /// <summary>The secondary actions a row can take, as one flyout.</summary>
    private MenuFlyout RowMenu(ActionRow row, bool pinnedMenu)
    {
        var menu = new MenuFlyout();
        // The label and the requested state both come from the row's current pin flag, so the item
        // always flips it.
        var toggle = new MenuFlyoutItem { Text = row.IsPinned ? PtzText.Get("Unpin") : PtzText.Get("Pin to Top") };
        toggle.Click += (_, _) => _vm!.SetPinned(row.Movement.Id, !row.IsPinned);
        menu.Items.Add(toggle);
        // Adjust is offered only for rows that allow adjustment, matching the gear button in Row.
        if (row.HasAdjust)
        {
            var adjust = new MenuFlyoutItem { Text = PtzText.Get("Adjust...") };
            adjust.Click += (_, _) => OpenEditor(row.Movement);
            menu.Items.Add(adjust);
        }
        return menu;
    }

    /// <summary>One full-width card for a movement.</summary>
    private UIElement Row(ActionRow row, bool more)
    {
        var movement = row.Movement;
        // The row's opacity applies to the whole card, including its pills.
        var grid = new Grid { RowSpacing = 4, Opacity = row.Opacity, Padding = new Thickness(0, 2, 0, 2) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Top strip: name + status on the left, actions on the right.
        var strip = new Grid { ColumnSpacing = 6 };
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock { Text = movement.Name, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.WrapWholeWords, MaxLines = 2 };
        strip.Children.Add(title);
        var trailing = PtzUi.Row(6);
        if (row.IsUnavailable || row.IsDegraded)
        {
            // When a row is both unavailable and degraded, the unavailable icon and error brush
            // win.
            var badge = PtzUi.Icon(row.IsUnavailable ? "\uE7BA" : "\uE783", 12);
            if (PtzUi.TryRes(row.IsUnavailable ? "StatusErrorBrush" : "WarningBrush") is Brush tint) badge.Foreground = tint;
            ToolTipService.SetToolTip(badge, row.Reason);
            trailing.Children.Add(badge);
        }
        trailing.Children.Add(PtzUi.Text(row.DurationText, 11, false, 0.6));
        if (row.HasAdjust)
        {
            var adjustButton = new Button { Content = PtzUi.Icon("\uE713", 11), Padding = new Thickness(4), MinWidth = 0 };
            ToolTipService.SetToolTip(adjustButton, PtzText.Get("Adjust this movement"));
            adjustButton.Click += (_, _) => OpenEditor(movement);
            trailing.Children.Add(adjustButton);
        }
        Grid.SetColumn(trailing, 1);
        strip.Children.Add(trailing);
        grid.Children.Add(strip);

        // One short line telling what the movement does.
        var summary = PtzUi.Caption(movement.Summary, 11, 0.6);
        Grid.SetRow(summary, 1);
        grid.Children.Add(summary);

        // Timing pills, or the reason plus a digital fallback pill.
        var timings = new Overlays.WrapFlow { HorizontalSpacing = 6 };
        // A row that can only run digitally shows its reason in the error brush and a single
        // digital pill instead of timing pills.
        if (row.OffersDigitalOnly)
        {
            var reason = PtzUi.Caption(row.Reason, 11, 1);
            if (PtzUi.TryRes("StatusErrorBrush") is Brush warn) reason.Foreground = warn;
            timings.Children.Add(reason);
            var digital = PtzUi.Pill(CameraActionsViewModel.DigitalPillLabel, async () => await _vm!.RunDigitallyAsync(row), CameraActionsViewModel.DigitalPillTooltip, glyph: "\uE7A8");
            timings.Children.Add(digital);
        }
        else
            foreach (var timing in row.Timings)
            {
                // Alt asks for a digital run only for push-pull movements that the view model says
                // can run digitally; otherwise Alt has no effect.
                var croppable = movement.IsPushPull && _vm!.CanRunDigitally(row);
                var pill = PtzUi.Pill(CameraActionsViewModel.TimingLabel(timing),
                    async () => await _vm!.RunAsync(row, timing, digital: AltHeld() && croppable),
                    CameraActionsViewModel.TimingTooltip(timing, croppable),
                    enabled: row.PillsEnabled && !_vm!.IsRunning,
                    background: timing switch
                    {
                        MovementTiming.OnCue => PtzUi.TryRes("ActionBrush"),
                        MovementTiming.Now => PtzUi.TryRes("SuccessBrush"),
                        _ => null,
                    });
                timings.Children.Add(pill);
            }
        Grid.SetRow(timings, 2);
        grid.Children.Add(timings);

        // Right-click for Pin and Adjust.
        grid.ContextFlyout = RowMenu(row, pinnedMenu: false);
        // Drag this row to schedule it.
        grid.CanDrag = true;
        // Dragging a row carries the text returned by SchedulePayload for this movement's id as
        // its drag data.
        grid.DragStarting += (_, e) => e.Data.SetText(_vm!.SchedulePayload(movement.Id));
        return grid;
    }
}
