namespace PelvaLia.App.Panels.Ptz;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using PelvaLia.App.Platform;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.Ptz;
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.System;

using static PelvaLia.Core.ViewModels.Ptz.PtzText;

/// <summary>
/// At most one PTZ pad flyout is open at a time, anchored to the element that opened it.
/// </summary>
public static class PtzPadPopover
{
    static Flyout? _open;
    static Guid _openFor;

    /// <summary>
    /// Opening the pad for the camera whose pad is already open closes it; opening it for
    /// another camera replaces the open pad.
    /// </summary>
    public static void Toggle(FrameworkElement anchor, Core.ViewModels.Shell.ShellViewModel shell,
        Guid cameraId, FlyoutPlacementMode placement = FlyoutPlacementMode.Top)
    {
        // A second toggle for the camera whose pad is open just closes it and opens nothing.
        if (_open is { IsOpen: true } && _openFor == cameraId) { _open.Hide(); return; }
        // Any pad open for a different camera is hidden first, so at most one flyout is ever open.
        _open?.Hide();
        var flyout = new Flyout
        {
            Placement = placement,
            Content = new PtzPadView(shell, cameraId),
            AreOpenCloseAnimationsEnabled = NativeMethodsGate.Animations,
        };
        // The old flyout's Closed event can fire after _open already points to its replacement, so
        // only the flyout still recorded may clear it.
        flyout.Closed += (_, _) => { if (ReferenceEquals(_open, flyout)) _open = null; };
        // Recorded before ShowAt so that IsOpenFor and the next Toggle see the new pad straight
        // away.
        _open = flyout; _openFor = cameraId;
        flyout.ShowAt(anchor);
    }

    /// <summary>Whether a live PTZ pad is currently open for <paramref name="cameraId"/>.</summary>
    public static bool IsOpenFor(Guid cameraId)
        => _open is { IsOpen: true } && _openFor == cameraId;

    /// <summary>
    /// Read on every Toggle, so a change to the system animation setting applies from the next pad
    /// opened.
    /// </summary>
    static class NativeMethodsGate { public static bool Animations => PelvaLia.App.Platform.NativeMethods.AnimationsEnabled(); }
}

/// <summary>
/// The PTZ pad for one camera: drive mode and speed (Advanced only), the direction and
/// zoom cluster, crawl jogs, Stop, camera actions, presets and a lock overlay shown while
/// movement is restricted.
/// </summary>
public sealed class PtzPadView : UserControl
{
    readonly Core.ViewModels.Shell.ShellViewModel _shell;
    readonly Guid _id;
    readonly Core.ViewModels.Ptz.PtzPadViewModel? _vm;
    readonly Core.ViewModels.Ptz.PtzPresetsViewModel? _presets;
    readonly StackPanel _stack = new() { Spacing = 4, Padding = new Thickness(9, 5, 9, 5) };
    readonly Button? _stop;
    readonly HashSet<VirtualKey> _keys = new();

    public PtzPadView(Core.ViewModels.Shell.ShellViewModel shell, Guid cameraId)
    {
        _shell = shell; _id = cameraId;
        var controller = shell.Studio.Ptz;
        if (controller is null)
        {
            // Without a PTZ controller the pad is only a caption. No key, refresh or unload
            // handlers are wired, so the null fields are never used.
            Content = PtzUi.Caption(Get("PTZ Not Detected"), size: 11); _vm = null; _presets = null; _stop = null; return;
        }
        _vm = new Core.ViewModels.Ptz.PtzPadViewModel(shell.Studio, controller, cameraId);
        _presets = new Core.ViewModels.Ptz.PtzPresetsViewModel(shell.Studio, controller, cameraId);

        bool advanced = shell.Level.IsVisible(Core.Settings.ControlLevel.Full);

        // The Motor/Digital choice appears only at Advanced level and only when the view model
        // offers it.
        if (advanced && _vm.ShowsPadDrive) _stack.Children.Add(PadDrive());

        // Pan/tilt speed slider, Advanced only.
        if (advanced) _stack.Children.Add(PtzUi.SliderRow(SpeedTitle, 0, 1, 0.001, _vm.SpeedPosition,
            () => $"{_vm.PadSpeed:0.000}", v => _vm.SpeedPosition = v, SpeedTip));

        _stack.Children.Add(Cluster());
        _stack.Children.Add(Crawl());

        _stop = PtzUi.Pill(StopTitle, () => _vm.Stop(), StopTip, _vm.StopEnabled,
            PtzUi.TryRes("LiveBrush"), "\uE71A");
        _stop.HorizontalAlignment = HorizontalAlignment.Stretch;
        _stack.Children.Add(_stop);

        if (_vm.HasControls)
        {
            // Opens the camera's own actions pane.
            var actions = PtzUi.Pill(CameraActionsTitle, () => _shell.Tray.Present(Core.ViewModels.Shell.TraySurface.CameraActions(_id)),
                CameraActionsTip, true, null, "\uE714");
            actions.HorizontalAlignment = HorizontalAlignment.Stretch;
            _stack.Children.Add(actions);
        }

        _stack.Children.Add(new PresetsView(_presets, true, false));
        var overlay = Lock();
        // The overlay is added after the stack so it draws on top. It is never hit-testable
        // itself; the stack's hit testing is switched off instead.
        var g = new Grid(); g.Children.Add(_stack); g.Children.Add(overlay);
        Content = g;

        Action refresh = () =>
        {
            _vm.Refresh();
            // Stop's enabled state and the restriction lock are polled at the camera status refresh interval.
            _stop.IsEnabled = _vm.StopEnabled;
            _stack.Opacity = _vm.PadOpacity;
            _stack.IsHitTestVisible = !_vm.IsRestricted;
            overlay.Visibility = _vm.IsRestricted ? Visibility.Visible : Visibility.Collapsed;
        };
        // Keeps polling only while the pad is loaded, at an interval read from the settings.
        PtzUi.WhileLoaded(this, () => shell.Studio.Settings.CameraStatusRefreshSeconds, refresh);
        // Runs once now so the initial enabled, opacity and lock state don't wait a full interval.
        refresh();

        IsTabStop = true;                       // focusable so arrow keys reach the pad
        KeyDown += OnKeyDown; KeyUp += OnKeyUp;
        // Takes focus on load so the arrow keys work without clicking the pad first.
        Loaded += (_, _) => Focus(FocusState.Programmatic);
        // The held keys are copied before looping because Release removes them from the set.
        Unloaded += (_, _) =>
        {
            // Release any arrow key still held so no motion outlives the pad.
            foreach (var k in new List<VirtualKey>(_keys)) Release(k);
            // Disposed only after the releases, so they still reach a live view model.
            _vm.Dispose();
        };
    }

    UIElement PadDrive()
    {
        var row = PtzUi.Row(8, PtzUi.Text(Get("Pad drives"), size: 10, opacity: 0.7));
        // false is Motor and true is Digital. Motor is always selectable; Digital only when the
        // camera can drive digitally.
        var seg = PtzUi.Segmented(new[] { false, true },
            digital => Get(digital ? "Digital" : "Motor"), _vm!.IsDigital,
            digital => _vm.SetDigital(digital), digital => !digital || _vm.CanDriveDigitally);
        ToolTipService.SetToolTip(seg, _vm.PadDriveTooltip);
        row.Children.Add(seg);
        return row;
    }

    UIElement Cluster()
    {
        // Left, up/down and right, then a separator and the zoom pair.
        var row = PtzUi.Row(6);
        row.Children.Add(Dir(PadDirection.Left, "\uE76B"));                                    // ◀
        var ud = PtzUi.Column(4, Dir(PadDirection.Up, "\uE70E"), Dir(PadDirection.Down, "\uE70D"));
        row.Children.Add(ud);
        row.Children.Add(Dir(PadDirection.Right, "\uE76C"));                                   // ▶
        // a 1px vertical separator, then the zoom cluster on the visual flow's right
        row.Children.Add(new Border
        {
            Width = 1, Height = 30, Background = PtzUi.Res("SeparatorBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0),
        });
        // Zoom Out sits above Zoom In.
        row.Children.Add(PtzUi.Column(4, Dir(PadDirection.ZoomOut, "\uE8A3"), Dir(PadDirection.ZoomIn, "\uE71F")));
        return row;
    }

    UIElement Dir(PadDirection d, string glyph)
    {
        // Bold glyph on a 33px hold-to-move tile; the arrow keys use the same Press/Release.
        var icon = PtzUi.Icon(glyph, 15);
        icon.FontWeight = FontWeights.Bold;
        return PtzUi.HoldButton(icon, 33, 33, () => _vm!.Press(d), () => _vm!.Release(d),
            PtzPadViewModel.Tooltip(d));
    }

    UIElement Crawl()
    {
        // Crawl row: a label, then small tap-to-jog buttons for each direction.
        var label = PtzUi.Column(2);
        var head = PtzUi.Row(4, PtzUi.Icon("\uE916", 10), PtzUi.Text(CrawlTitle, 10, true, 1));
        label.Children.Add(head);
        var cluster = PtzUi.Row(3);
        (PadDirection dir, string glyph)[] parts =
            [(PadDirection.Left, "\uE76B"), (PadDirection.Up, "\uE70E"), (PadDirection.Down, "\uE70D"),
             (PadDirection.Right, "\uE76C"), (PadDirection.ZoomOut, "\uE8A3"), (PadDirection.ZoomIn, "\uE71F")];
        foreach (var (dir, glyph) in parts)
        {
            cluster.Children.Add(PtzUi.TapButton(PtzUi.Icon(glyph, 11), 25, 24, () => _vm!.StartCrawl(dir),
                PtzPadViewModel.CrawlTooltip(dir)));
            // The separator after Right divides pan/tilt from zoom, as in the hold cluster.
            if (dir == PadDirection.Right)
                cluster.Children.Add(new Border { Width = 1, Height = 18, Background = PtzUi.Res("SeparatorBrush"), Margin = new Thickness(3, 0, 3, 0) });
        }
        label.Children.Add(cluster);
        return label;
    }

    UIElement Lock()
    {
        var panel = PtzUi.Column(4, PtzUi.Icon("\uE72E" /* Lock */, 22), PtzUi.Text(LockedTitle, 13, true, 1), PtzUi.Text(LockedHint, 11, true, 0.95));
        panel.HorizontalAlignment = HorizontalAlignment.Center; panel.VerticalAlignment = VerticalAlignment.Center;
        // The lock glyph, always the first child, is tinted only when the warning brush resource
        // exists.
        if (panel.Children[0] is FontIcon restrictedGlyph && PtzUi.TryRes("WarningBrush") is { } warning)
            restrictedGlyph.Foreground = warning;
        // Opaque backdrop with a warning-coloured edge, hidden until movement is restricted.
        return new Border
        {
            Child = panel, Background = PtzUi.Res("RecessBrush"), Opacity = 0.9,
            CornerRadius = new CornerRadius(6), BorderBrush = PtzUi.TryRes("WarningBrush"),
            BorderThickness = new Thickness(1.5),
            IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        };
    }

    /// <summary>
    /// Only the four arrows map to directions; zoom has no key.
    /// </summary>
    static PadDirection? ArrowDirection(VirtualKey key) => key switch
    {
        VirtualKey.Left => PadDirection.Left, VirtualKey.Right => PadDirection.Right,
        VirtualKey.Up => PadDirection.Up, VirtualKey.Down => PadDirection.Down,
        _ => null,
    };

    /// <summary>Arrow keys act as hold-to-move keys while the pad has focus. Each physical
    /// key presses once; key auto-repeat is ignored, and held keys are released when the
    /// pad unloads.</summary>
    void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Other keys stay unhandled so they keep routing normally.
        if (ArrowDirection(e.Key) is not { } d) return;
        e.Handled = true;
        // HashSet.Add is false on auto-repeat, so a held key presses exactly once.
        if (_keys.Add(e.Key)) _vm!.Press(d);
    }

    void OnKeyUp(object sender, KeyRoutedEventArgs e)
    {
        if (ArrowDirection(e.Key) is null) return;
        e.Handled = true;
        Release(e.Key);
    }

    /// <summary>
    /// A key-up with no recorded key-down does nothing, for example a key already held when the pad
    /// took focus.
    /// </summary>
    void Release(VirtualKey key) { if (_keys.Remove(key) && ArrowDirection(key) is { } d) _vm!.Release(d); }
}
