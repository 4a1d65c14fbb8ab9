/*
 * Builds one collapsible row of camera previews entirely in code: a header with a title button
 * that toggles expansion, a size slider with a marker tick, a line-count button and an options
 * menu, above a horizontally scrolling set of preview lines. Changes to the row view model and to
 * the shell control level feed UpdateHeader and Relayout. UpdateHeader writes control values under
 * the _updating guard so the slider handler ignores them. Relayout asks the view model for a tile
 * size and line grouping, then reuses CameraTileView instances keyed by tile id and releases the
 * ones no longer shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// One operator-camera row: clickable title (expand/collapse), source count, lines selector,
/// size slider and an options menu. Expanded it lays the source previews out as lines;
/// collapsed it releases the previews.
/// </summary>
public sealed class CameraRowView : UserControl
{
    private readonly CameraRowViewModel _row;
    private readonly CameraStripViewModel _strip;
    private readonly ShellViewModel _shell;

    private readonly FontIcon _chevron;
    private readonly TextBlock _count;
    private readonly Slider _slider;
    private readonly Grid _sliderHost;
    private readonly Rectangle _tick;
    private readonly Button _linesButton;
    private readonly TextBlock _linesText;
    private readonly Button _options;
    private readonly StackPanel _linesHost;
    private readonly ScrollViewer _scroller;
    private readonly TextBlock _empty;
    /// <summary>
    /// Tile views kept across relayouts and keyed by tile id, so a preview still on screen is
    /// rebound rather than recreated; every entry is released before it is removed.
    /// </summary>
    private readonly Dictionary<Guid, CameraTileView> _tiles = new();
    /// <summary>
    /// True only while UpdateHeader is writing control values, so the slider's ValueChanged handler
    /// does not write them back into the view model.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Signature of the last built layout, made of the tile size and the ordered ids on each line;
    /// null forces the next Relayout to rebuild the visual tree.
    /// </summary>
    private string? _layoutKey;
    /// <summary>
    /// Width left for auto layout after padding is subtracted; it stays at 600 until
    /// SetAvailableWidth reports a real width.
    /// </summary>
    private double _available = 600;

    /// <summary>
    /// Builds every control, subscribes to row and level changes, then fills the header and lays
    /// out once so the row is correct before it is first shown.
    /// </summary>
    public CameraRowView(CameraRowViewModel row, CameraStripViewModel strip, ShellViewModel shell)
    {
        _row = row;
        _strip = strip;
        _shell = shell;

        // Title row: chevron + title + source count.
        _chevron = new FontIcon
        {
            FontSize = 13,
            FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
            Width = 18,
        };
        _count = new TextBlock
        {
            FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
            FontSize = 12, Opacity = 0.55,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                _chevron,
                new TextBlock
                {
                    Text = row.Title,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                },
                _count,
            },
        };
        var title = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6),
            Style = (Style)Application.Current.Resources["ChipButton"],
            Content = titleRow,
        };
        title.Padding = new Thickness(10, 6, 10, 6);
        // The click only calls ToggleExpanded; the chevron and previews change only when
        // OnRowChanged sees IsExpanded reported.
        title.Click += (_, _) => _row.ToggleExpanded();

        // Size control: a slider, with a tick at the speed-dial-fit width.
        _slider = new Slider
        {
            Width = row.Row == OperatorCameraRow.Fixed ? 175 : 125,
            Minimum = row.SizeMinimum,
            Maximum = row.SizeMaximum,
            StepFrequency = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Ignores values written by UpdateHeader and any change while the row is auto-sized. Size
        // is not among the properties OnRowChanged reacts to, so a user drag stores the size and
        // calls Relayout directly.
        _slider.ValueChanged += (_, e) =>
        {
            if (_updating || _row.IsAuto) return;
            _row.Size = e.NewValue;
            Relayout();
        };
        // The tick marks the speed-dial fit width on the slider; it is not hit-testable, so drags
        // over it still reach the slider.
        _tick = new Rectangle
        {
            Width = 2, Height = 10,
            Fill = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["InkSecondaryBrush"],
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // Both children share one grid cell, so the tick lies over the slider and PlaceTick
        // positions it by its left margin.
        _sliderHost = new Grid { VerticalAlignment = VerticalAlignment.Center, Children = { _slider, _tick } };

        // Lines selector: a click cycles the line count.
        _linesText = new TextBlock
        {
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        _linesButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                Children = { PanelCards.Icon("\uE8A0", 11), _linesText },
            },
            Padding = new Thickness(6, 2, 6, 2),
            MinWidth = 38,
            Height = 24,
        };
        // The view reacts only when the view model reports a change to Lines, Tiles or IsExpanded.
        _linesButton.Click += (_, _) => _row.CycleLines();

        // Options menu: preview throttle, sorting and keyboard shortcuts.
        _options = new Button { Content = PanelCards.Icon("\uE946", 14), Width = 28, Height = 24, Padding = new Thickness(0) };
        ToolTipService.SetToolTip(_options, L10n.Get("Camera preview options"));
        // The menu is rebuilt on every click, so its check marks and the items shown for the
        // current control level are always current.
        _options.Click += (_, _) => BuildOptions().ShowAt(_options);

        // The title takes the star column and fills the spare width; the slider, lines button and
        // options button take only their own size.
        var row2 = new Grid { ColumnSpacing = 6 };
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row2.Children.Add(title);
        Grid.SetColumn(_sliderHost, 1);
        row2.Children.Add(_sliderHost);
        Grid.SetColumn(_linesButton, 2);
        row2.Children.Add(_linesButton);
        Grid.SetColumn(_options, 3);
        row2.Children.Add(_options);

        _linesHost = new StackPanel { Spacing = 8, Padding = new Thickness(8, 0, 8, 0) };
        // Lines scroll sideways with the bar hidden; vertical scrolling is off, so the row's
        // height follows its lines.
        _scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _linesHost,
        };

        _empty = new TextBlock
        {
            Text = row.EmptyText,
            FontSize = 12, Opacity = 0.65,
            Margin = new Thickness(10, 0, 0, 0),
            Visibility = Visibility.Collapsed,
        };

        Content = new StackPanel
        {
            Spacing = 6,
            Children = { row2, _scroller, _empty },
        };

        _row.PropertyChanged += OnRowChanged;
        _shell.Level.Changed += UpdateHeader;
        // Both handlers are removed on Unloaded, so the row view model and the shell level stop
        // holding this control after it leaves the tree.
        Unloaded += (_, _) =>
        {
            _row.PropertyChanged -= OnRowChanged;
            _shell.Level.Changed -= UpdateHeader;
        };
        UpdateHeader();
        Relayout();
    }

    public CameraRowViewModel Row => _row;

    /// <summary>
    /// Subtracts 16 for the lines host's padding of 8 on each side, so a width of 816 becomes 800.
    /// Changes under half a pixel are ignored. The width is always stored, but only an auto-sized
    /// row relays out at once.
    /// </summary>
    public void SetAvailableWidth(double width)
    {
        var available = Math.Max(0, width - 16); // the lines host's own padding
        if (Math.Abs(available - _available) < 0.5) return;
        _available = available;
        if (_row.IsAuto) Relayout();
    }

    /// <summary>
    /// Only the tile set, the line count or the expansion state refresh the header and layout;
    /// other property changes are ignored here.
    /// </summary>
    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CameraRowViewModel.Tiles)
            or nameof(CameraRowViewModel.Lines) or nameof(CameraRowViewModel.IsExpanded))
        {
            UpdateHeader();
            Relayout();
        }
    }

    private void UpdateHeader()
    {
        _updating = true;
        _chevron.Glyph = _row.IsExpanded ? "\uE70D" : "\uE76C"; // ChevronDown / ChevronRight
        _count.Text = _row.CountText;
        // The lines button also needs the More control level, while the slider and the options
        // button depend only on ShowsControls.
        var operatorLevel = _shell.Level.IsVisible(ControlLevel.More);
        _sliderHost.Visibility = _row.ShowsControls ? Visibility.Visible : Visibility.Collapsed;
        PlaceTick();
        _slider.Value = Math.Clamp(_row.Size, _row.SizeMinimum, _row.SizeMaximum);
        _slider.Opacity = _row.SizeOpacity;
        // In auto mode the slider still shows the current size but cannot be dragged.
        _slider.IsHitTestVisible = !_row.IsAuto;
        ToolTipService.SetToolTip(_slider, _row.SizeTooltip);
        _linesButton.Visibility = (_row.ShowsControls && operatorLevel) ? Visibility.Visible : Visibility.Collapsed;
        _linesText.Text = _row.LinesLabel;
        ToolTipService.SetToolTip(_linesButton, _row.LinesTooltip);
        _options.Visibility = _row.ShowsControls ? Visibility.Visible : Visibility.Collapsed;
        _updating = false;
    }

    /// <summary>
    /// Maps the speed-dial fit width onto the slider track. The tick is hidden when the range is
    /// zero, which would divide by zero below, or when the fit width lies outside the range.
    /// </summary>
    private void PlaceTick()
    {
        var speedDial = Core.ViewModels.Cameras.CameraTileGeometry.SpeedDialFitWidth(_shell.Studio.Settings.PreviewWidthScale);
        var range = _row.SizeMaximum - _row.SizeMinimum;
        var visible = range > 0 && speedDial >= _row.SizeMinimum && speedDial <= _row.SizeMaximum;
        _tick.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        const double pad = 10;
        // Treats 10 px at each end as outside the track and centres the 2 px tick; with minimum
        // 50, maximum 250, fit width 150 and slider width 175, x = 10 + 0.5 × 155 − 1 = 86.5.
        var x = pad + (speedDial - _row.SizeMinimum) / range * (_slider.Width - 2 * pad) - _tick.Width / 2;
        _tick.Margin = new Thickness(x, 0, 0, 0);
        _tick.Opacity = _row.SizeOpacity;
    }

    /// <summary>
    /// Releasing every tile and clearing the key makes the next Relayout build fresh views instead
    /// of taking the fast rebind path.
    /// </summary>
    public void ReleaseTiles()
    {
        foreach (var tile in _tiles.Values) tile.Release();
        _tiles.Clear();
        _layoutKey = null;
    }

    public void Relayout()
    {
        // The scroller shows only when the row is expanded and has tiles; the empty text shows
        // when it is expanded and IsEmptyPtz holds.
        _scroller.Visibility = _row.IsExpanded && _row.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = _row.IsExpanded && _row.IsEmptyPtz ? Visibility.Visible : Visibility.Collapsed;

        // A collapsed or empty row uses a tile size of 0 and no lines, so it falls through to the
        // release path below.
        var (tile, lines) = _row.IsExpanded && _row.Count > 0
            ? _row.Layout(_available)
            : (0.0, new List<List<CameraTileViewModel>>());
        // Scale ratio passed to each tile, based on 150 and clamped to 0.5–2.5: a tile of 225
        // gives 1.5 and a tile of 40 gives 0.5.
        var ratio = Math.Clamp(tile / 150.0, 0.5, 2.5);
        // The key holds the tile size to one decimal and the ids, with commas inside a line and
        // semicolons between lines, so any size change, reorder or move between lines forces a
        // rebuild.
        var key = $"{tile:F1}|{string.Join(";", lines.Select(l => string.Join(",", l.Select(t => t.Id))))}";

        // Fast path: with the same layout and every tile view still cached, only the data and
        // sizes are rebound and the visual tree is left alone.
        if (key == _layoutKey && lines.Count > 0 && lines.SelectMany(l => l).All(t => _tiles.ContainsKey(t.Id)))
        {
            foreach (var t in lines.SelectMany(l => l))
                _tiles[t.Id].Bind(t, _strip, _shell, t.Source.IsMonitorOnly ? tile * 0.5 : tile, ratio);
            return;
        }
        _layoutKey = key;

        // Each tile view is detached from its old line panel before the panels are dropped,
        // because an element can have only one parent and is added again below.
        foreach (var host in _linesHost.Children.OfType<Panel>()) host.Children.Clear();
        _linesHost.Children.Clear();
        if (!_row.IsExpanded || _row.Count == 0)
        {
            foreach (var t in _tiles.Values) t.Release();
            _tiles.Clear();
            return;
        }

        var keep = new HashSet<Guid>();
        foreach (var rows in lines)
        {
            var lineHost = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var t in rows)
            {
                // An existing view for the id is reused and a new one is created only for ids not
                // seen before; keep records which ids are still shown.
                if (!_tiles.TryGetValue(t.Id, out var tileView)) _tiles[t.Id] = tileView = new CameraTileView();
                keep.Add(t.Id);
                tileView.Bind(t, _strip, _shell, t.Source.IsMonitorOnly ? tile * 0.5 : tile, ratio);
                lineHost.Children.Add(tileView);
            }
            _linesHost.Children.Add(lineHost);
        }
        // ToList takes a copy of the keys, because removing from the dictionary while enumerating
        // it would throw.
        foreach (var id in _tiles.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            _tiles[id].Release();
            _tiles.Remove(id);
        }
    }

    /// <summary>
    /// At the Full control level the menu adds throttle modes, row sorting and camera renumbering;
    /// every level gets the disabled keyboard shortcut list.
    /// </summary>
    private MenuFlyout BuildOptions()
    {
        var menu = new MenuFlyout();
        if (_shell.Level.IsVisible(ControlLevel.Full))
        {
            menu.Items.Add(new MenuFlyoutItem { Text = L10n.Get("Preview Throttle"), IsEnabled = false });
            foreach (var (mode, label) in CameraStripViewModel.ThrottleItems)
            {
                var m = mode;
                var item = new ToggleMenuFlyoutItem { Text = label, IsChecked = _strip.PreviewThrottle == m };
                // Storing the throttle mode is followed by a strip Rebuild so the new mode takes
                // effect.
                item.Click += (_, _) => { _strip.SetPreviewThrottle(m); _strip.Rebuild(); };
                menu.Items.Add(item);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            var sort = new ToggleMenuFlyoutItem { Text = L10n.Get("Sort This Row by Group"), IsChecked = _row.IsSorted };
            sort.Click += (_, _) => _strip.ToggleRowSorted(_row.Row);
            menu.Items.Add(sort);
            var reassign = new MenuFlyoutItem { Text = L10n.Get("Reassign Camera Numbers…") };
            reassign.Click += (_, _) => _shell.Router.Execute("live.cameras.reassign");
            menu.Items.Add(reassign);
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        // The heading and the help lines below are added disabled, so they read as text and cannot
        // be clicked.
        menu.Items.Add(new MenuFlyoutItem { Text = L10n.Get("Keyboard Shortcuts"), IsEnabled = false });
        foreach (var help in new[]
        {
            $"1–9  {L10n.Get("Cut to the camera, zone or guest with that number")}",
            $"⇧1–⇧9  {L10n.Get("Numbers past 9, shown as ⇧1–⇧9 on the preview")}",
            L10n.Get("Press a camera's number again to release it"),
            $"Ctrl+1–9  {L10n.Get("Mute or unmute the camera with that number (⇧⌘ past 9)")}",
            $"Alt+1–9  {L10n.Get("Capture a still from the camera with that group number")}",
            $"Hold Ctrl  {L10n.Get("Show camera names on the previews")}",
            $"N  {L10n.Get("Put another camera on deck")}",
        })
            menu.Items.Add(new MenuFlyoutItem { Text = help, IsEnabled = false });
        return menu;
    }
}
