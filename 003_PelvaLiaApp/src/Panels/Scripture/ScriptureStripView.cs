/*
 * Shows a strip for the scripture feature, driven by a ScriptureStripViewModel that the control
 * creates and disposes. Every change the view model reports queues a full rebuild of the strip's
 * grid. The grid is laid out in one row when wide or two rows when narrow, with a close button, a
 * title badge, a text preview, a cluster of listen, mode, hold and state controls, and optionally
 * a row of recent call-outs. A one-shot dispatcher timer asks the view model to refresh at the
 * time it gives for the next hold update, and the timer is rearmed after each rebuild.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Scripture;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Panels.Overlays;
using GlyphIcon = PelvaLia.App.Panels.Overlays.Kit;
using M = PelvaLia.Core.Localization.L10n;

namespace PelvaLia.App.Panels.Scripture;

/// <summary>Floating scripture strip over the canvas.</summary>
public sealed class ScriptureStripView : UserControl
{
    private readonly ScriptureStripViewModel _vm;
    private readonly DispatcherQueueTimer _holdTimer;
    /// <summary>
    /// This is set from the width in SizeChanged, and true selects the two-row layout.
    /// </summary>
    private bool _stacked;
    private readonly Border _frame = new()
    {
        Padding = new Thickness(10, 4, 10, 4),
        CornerRadius = new CornerRadius(7),
        BorderThickness = new Thickness(1),
        BorderBrush = GlyphIcon.Hex("#808080", 60),
        Background = GlyphIcon.Hex("#808080", 26),
        MinHeight = 28,
    };
    private readonly Grid _row = new() { ColumnSpacing = 8 };

    public ScriptureStripView(ShellViewModel shell, ScriptureService service)
    {
        _vm = new ScriptureStripViewModel(shell, service);
        // GetForCurrentThread needs the constructor to run on a UI thread. The timer fires once
        // per Start and calls Refresh.
        _holdTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _holdTimer.IsRepeating = false;
        _holdTimer.Tick += (_, _) => _vm.Refresh();
        _frame.Child = _row;
        Content = _frame;
        // Render is queued on the control's dispatcher instead of being called directly, so it
        // runs on the UI thread whichever thread raises Changed.
        _vm.Changed += () => DispatcherQueue.TryEnqueue(Render);
        // The layout is rebuilt only when the width crosses 640: going from 700 to 600 switches to
        // stacked and re-renders, while going from 600 to 500 does nothing.
        SizeChanged += (_, e) => { var stacked = e.NewSize.Width < 640; if (stacked != _stacked) { _stacked = stacked; Render(); } };
        Unloaded += (_, _) => { _holdTimer.Stop(); _vm.Dispose(); };
        Render();
    }

    private void Render()
    {
        // When inactive, the strip collapses and the timer stops, and the old children are left as
        // they are.
        Visibility = _vm.IsActive ? Visibility.Visible : Visibility.Collapsed;
        if (!_vm.IsActive) { _holdTimer.Stop(); return; }
        // Rows, columns and children are cleared on each call, since every call builds the grid
        // content afresh.
        _row.Children.Clear();
        _row.ColumnDefinitions.Clear();
        _row.RowDefinitions.Clear();
        var badge = GlyphIcon.HStack(6, GlyphIcon.Glyph("\uE736", 12), GlyphIcon.Label(_vm.Title, 12, bold: true));
        var preview = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new TextBlock { Text = _vm.Preview, FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.NoWrap },
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The preview text doesn't wrap and may be cut off, so a tooltip repeats it, but only when
        // there is text.
        if (_vm.Preview.Length > 0) ToolTipService.SetToolTip(preview, _vm.Preview);
        var cluster = Cluster();
        var close = CloseButton();
        // In the narrow layout, the close button and badge share the first row, the cluster spans
        // both columns of the second row, and the preview is left out. Without a close button, the
        // badge takes column 0 and the star column stays empty.
        if (_stacked)
        {
            _row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var next = 0;
            if (close != null) { _row.Children.Add(close); next = 1; }
            Grid.SetColumn(badge, next);
            _row.Children.Add(badge);
            Grid.SetRow(cluster, 1);
            Grid.SetColumnSpan(cluster, 2);
            _row.Children.Add(cluster);
        }
        else
        {
            // In the wide layout, each element gets its own column, added in step with the
            // children. The preview's star column takes whatever width the close button, badge and
            // cluster leave.
            var col = 0;
            if (close != null)
            {
                _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                _row.Children.Add(close);
                col++;
            }
            _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(badge, col++);
            _row.Children.Add(badge);
            _row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(preview, col++);
            _row.Children.Add(preview);
            _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(cluster, col);
            _row.Children.Add(cluster);
        }
        _frame.Child = null;
        // _row may still sit inside the VStack built by the last render, and an element can have
        // only one parent. It is therefore detached from whichever panel holds it before being
        // placed again.
        if (_row.Parent is Panel previousStack) previousStack.Children.Remove(_row);
        _frame.Child = _vm.ShowsRecentCallouts ? GlyphIcon.VStack(4, _row, RecentRow()) : _row;
        ArmHoldTimer();
    }

    private UIElement RecentRow()
    {
        var panel = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 4 };
        panel.Children.Add(GlyphIcon.Label(_vm.RecentCalloutsLabel, 11, bold: true));
        foreach (var announcement in _vm.RecentCallouts)
        {
            var a = announcement;
            // Each chip is prominent when the view model reports that call-out as the one showing,
            // and clicking it displays that announcement.
            var chip = Chip(_vm.CalloutLabel(a), "\uE736", _vm.IsActiveShowing(a), M.Get("Display %@ now", a.Reference), () => _vm.DisplayRecent(a));
            panel.Children.Add(chip);
        }
        return panel;
    }

    private UIElement? CloseButton()
    {
        string? help = _vm.State switch
        {
            StripState.IntegratedCallout => _vm.DisableCalloutsHelp,
            StripState.Waiting => _vm.TurnOffHelp,
            _ => null,
        };
        // A close button exists only in the IntegratedCallout and Waiting states; in other states nothing is
        // returned, and no column is made for it.
        if (help == null) return null;
        var button = new Button
        {
            Content = GlyphIcon.Glyph("\uE711", 8, GlyphIcon.Hex("#FFFFFF")),
            Width = 16,
            Height = 16,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Background = GlyphIcon.Hex("#FF3B30"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(button, help);
        button.Click += (_, _) =>
        {
            // In Waiting the click turns off auto display; in IntegratedCallout it disables call-outs. This
            // matches the tooltip picked above.
            if (_vm.State == StripState.Waiting) _vm.TurnOffAutoDisplay();
            else _vm.DisableCallouts();
        };
        return button;
    }

    /// <summary>Cluster in fixed order: listen ▸ mode ▸ [hold] ▸ state chips.</summary>
    private FrameworkElement Cluster()
    {
        var panel = new WrapFlow { HorizontalSpacing = 8, VerticalSpacing = 4 };
        panel.Children.Add(ListenPill());
        panel.Children.Add(ModePill());
        if (_vm.HoldText is { } hold) panel.Children.Add(HoldPill(hold));
        // Only Recognized, IntegratedCallout and Displaying add chips, and other states leave the
        // cluster with just its pills. The call-out toggle is prominent while no call-out is
        // showing.
        switch (_vm.State)
        {
            case StripState.Recognized:
                panel.Children.Add(Chip(_vm.DisplayLabel, "\uE768", prominent: true, tip: _vm.DisplayHelp, click: _vm.Display));
                panel.Children.Add(Chip("", "\uE711", prominent: false, tip: _vm.DismissHelp, click: _vm.Dismiss));
                break;
            case StripState.IntegratedCallout:
                panel.Children.Add(Chip("", _vm.IsCalloutShowing ? "\uED1A" : "\uE7B3", prominent: !_vm.IsCalloutShowing,
                    tip: _vm.CalloutToggleHelp, click: _vm.ToggleCallout));
                break;
            case StripState.Displaying:
                panel.Children.Add(Chip("", "\uE711", prominent: false, tip: _vm.DismissHelp, click: _vm.Dismiss));
                break;
        }
        return panel;
    }

    private static Button Chip(string text, string glyph, bool prominent, string tip, Action click)
    {
        // Prominent chips get a near-white glyph and the brand background. Empty text gives an
        // icon-only chip, and an empty tip adds no tooltip.
        var stack = GlyphIcon.HStack(4, GlyphIcon.Glyph(glyph, 10, prominent ? GlyphIcon.Hex("#FFFFFF", 235) : null));
        if (text.Length > 0) stack.Children.Add(GlyphIcon.Label(text, 11, bold: true));
        var button = new Button
        {
            Content = stack,
            Height = 20,
            Padding = new Thickness(9, 0, 9, 0),
            CornerRadius = new CornerRadius(10),
            MinHeight = 20,
        };
        if (prominent)
        {
            button.Background = GlyphIcon.Static("BrandPurpleBrush");
            button.Foreground = GlyphIcon.Hex("#FFFFFF", 235);
        }
        if (tip.Length > 0) ToolTipService.SetToolTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    // ===== pills ===============================================================

    private UIElement ListenPill()
    {
        var sw = new ToggleSwitch
        {
            IsOn = _vm.ListenForAnyVerse,
            OnContent = GlyphIcon.Label(_vm.ListenLabel, 11),
            OffContent = GlyphIcon.Label(_vm.ListenLabel, 11),
            MinWidth = 0,
        };
        ToolTipService.SetToolTip(sw, _vm.ListenHelp);
        // The view model is written only when its value differs from the switch, so a toggle that
        // already matches it sets nothing.
        sw.Toggled += (_, _) => { if (sw.IsOn != _vm.ListenForAnyVerse) _vm.ListenForAnyVerse = sw.IsOn; };
        return sw;
    }

    private UIElement ModePill()
    {
        var container = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        // The modes appear in this fixed order. The current mode is bold on the brand background,
        // and every button calls SetMode with its own mode.
        foreach (var mode in new[] { StripMode.ManualDisplay, StripMode.DisplayImmediately, StripMode.WaitForRecital })
        {
            var selected = _vm.Mode == mode;
            var button = new Button
            {
                Content = GlyphIcon.Label(ScriptureStripViewModel.ModeLabel(mode), 11, bold: selected),
                Height = 22,
                MinHeight = 22,
                Padding = new Thickness(8, 0, 8, 0),
            };
            if (selected)
            {
                button.Background = GlyphIcon.Static("BrandPurpleBrush");
                button.Foreground = GlyphIcon.Hex("#FFFFFF");
            }
            ToolTipService.SetToolTip(button, ScriptureStripViewModel.ModeHelp(mode));
            button.Click += (_, _) => _vm.SetMode(mode);
            container.Children.Add(button);
        }
        return container;
    }

    private UIElement HoldPill(string text) =>
        Chip(text, _vm.IsHeld ? "\uE769" : "\uE768", prominent: _vm.IsHeld, tip: _vm.HoldHelp ?? "", click: _vm.ToggleHold);

    private void ArmHoldTimer()
    {
        // Stopping first leaves at most one pending tick per render.
        _holdTimer.Stop();
        if (_vm.NextHoldRefreshSeconds is { } seconds)
        {
            // The delay is floored at 50 ms, so a value of 0 or below fires after 0.05 s. With no
            // value, the timer stays stopped.
            _holdTimer.Interval = TimeSpan.FromSeconds(Math.Max(0.05, seconds));
            _holdTimer.Start();
        }
    }
}
