/*
 * Shows a right-aligned round dial button above a canvas of hidden action buttons that fan out
 * around it when the dial is opened. SetActions rebuilds the buttons and the control's width from
 * the action list. Open moves each button to its offset from CameraSpeedDial.FanOffsets, either
 * directly or through a storyboard, and then Restart arms a one-shot auto-close timer. Close stops
 * that timer and any running animation, then puts every button back at the dial, invisible and not
 * clickable. The _open flag decides whether LayoutFan places buttons at their fan offsets or at
 * zero.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using PelvaLia.App.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Shell;


namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// The per-row action menu. Collapsed, it's a dial at the row's trailing edge. Open, the
/// row's actions fan out along an arc from the dial, optionally animated, and close again
/// after the configured auto-close delay.
/// </summary>
internal sealed class CameraSpeedDialView : Grid
{
    public const double ButtonSize = 26;
    public const double Spacing = 6;
    public const double DialSize = 28;

    private readonly AppSettings _settings;
    private readonly Action<CameraTileAction> _run;
    private readonly Button _dial;
    /// <summary>
    /// One-shot timer that Restart replaces on each open; it stays null while auto-close is off or
    /// the control has no DispatcherQueue.
    /// </summary>
    private DispatcherQueueTimer? _autoClose;
    /// <summary>
    /// The running open animation, kept so Close can stop it before resetting values; null when the
    /// open was not animated.
    /// </summary>
    private Storyboard? _opening;
    private bool _open;
    /// <summary>
    /// While hit testing is off, the transparent buttons cannot catch clicks meant for the row
    /// underneath; Open and Close switch it.
    /// </summary>
    private readonly Canvas _fan = new() { IsHitTestVisible = false };
    /// <summary>
    /// Index i holds the button for _actions[i], so LayoutFan and Open can use the same i to index
    /// FanOffsets.
    /// </summary>
    private readonly List<(Button, TranslateTransform)> _buttons = []; // position order
    private IReadOnlyList<CameraTileAction> _actions = [];

    public CameraSpeedDialView(AppSettings settings, Action<CameraTileAction> run)
    {
        _settings = settings;
        _run = run;

        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Stretch;

        _dial = new Button
        {
            Width = DialSize, Height = DialSize, Padding = new Thickness(0), CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Background = PanelBrushes.Hex("#000000", 0x99),
            Content = PanelCards.Icon("\uE712", 13),
        };
        ((FontIcon)_dial.Content).Foreground = PanelBrushes.Hex("#FFFFFF");
        _dial.Click += (_, _) => Toggle();
        // Children added later draw on top, so the dial covers any fanned button that overlaps it.
        Children.Add(_fan);
        Children.Add(_dial);
        // Close stops the auto-close timer before it checks _open, so unloading cancels a pending
        // timer even when the fan is closed.
        Unloaded += (_, _) => Close(animated: false);
    }

    /// <summary>
    /// Populates the fan with one button per action. Hidden when there is nothing to do.
    /// </summary>
    public void SetActions(IReadOnlyList<CameraTileAction> actions)
    {
        // SequenceEqual compares item by item, so an identical list keeps the current buttons and
        // an open fan stays open.
        if (actions.SequenceEqual(_actions)) return;   // a host relayout's no-op re-run
        // Resetting _open first means LayoutFan places the new buttons at zero offset.
        Close(animated: false);
        _actions = actions;
        _fan.Children.Clear();
        _buttons.Clear();
        // +6: the fan reads OUTSIDE the dial on its leftward arc, not across it.
        Width = CameraSpeedDial.Radius(actions.Count, ButtonSize, Spacing) + ButtonSize + 14 + 6;
        for (var i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            var transform = new TranslateTransform();
            var button = new Button
            {
                Width = ButtonSize, Height = ButtonSize, Padding = new Thickness(0),
                CornerRadius = new CornerRadius(13),
                Opacity = 0, IsHitTestVisible = false,
                Background = PanelBrushes.Hex("#000000", 0xCC),
                Content = PanelCards.Icon(CameraSpeedDial.Glyph(action), 12),
                RenderTransform = transform,
            };
            ((FontIcon)button.Content).Foreground = PanelBrushes.Hex("#FFFFFF");
            ToolTipService.SetToolTip(button, CameraSpeedDial.Title(action));
            // The fan closes before the action runs.
            button.Click += (_, _) => { Close(animated: true); _run(action); };
            _fan.Children.Add(button);
            _buttons.Add((button, transform));
        }
        Visibility = actions.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        LayoutFan();
    }

    private void LayoutFan()
    {
        IReadOnlyList<(double Dx, double Dy)> offsets = CameraSpeedDial.FanOffsets(_actions.Count,
            ButtonSize, Spacing);
        // The anchor sits 3 units left of the dial's centre, which is 14 from the right edge
        // because the dial is 28 wide and right-aligned.
        var ax = Width - 14 - 3;
        // Before layout, ActualHeight is 0, so cy becomes 28 / 2 = 14, the dial's own centre.
        var cy = Math.Max(DialSize, ActualHeight) / 2;
        for (var i = 0; i < _buttons.Count; i++)
        {
            // Every button is placed at the same canvas point, and only the translate offsets
            // spread them into the fan.
            Canvas.SetLeft(_buttons[i].Item1, ax - ButtonSize / 2);
            Canvas.SetTop(_buttons[i].Item1, cy - ButtonSize / 2);
            _buttons[i].Item2.X = _open ? offsets[i].Dx : 0;
            _buttons[i].Item2.Y = _open ? offsets[i].Dy : 0;
        }
    }

    /// <summary>
    /// The dial element, for anchoring to the dial rather than the row.
    /// </summary>
    public Button Anchor => _dial;

    private void Toggle()
    {
        if (_open) Close(animated: true); else Open();
    }

    private void Open()
    {
        _open = true;
        // Removing the handler before adding it keeps a single subscription however often the fan
        // opens.
        SizeChanged -= OnFanSized;
        SizeChanged += OnFanSized;
        IReadOnlyList<(double Dx, double Dy)> offsets = CameraSpeedDial.FanOffsets(_actions.Count,
            ButtonSize, Spacing);
        // A negative setting becomes zero, and a zero duration turns off the animation.
        var duration = TimeSpan.FromSeconds(Math.Max(0, _settings.CameraSpeedDialOpenSeconds));
        var animate = NativeMethods.AnimationsEnabled() && duration > TimeSpan.Zero;
        var board = new Storyboard();
        for (var i = 0; i < _buttons.Count; i++)
        {
            var (button, transform) = _buttons[i];
            button.IsHitTestVisible = true;
            if (!animate)
            {
                transform.X = offsets[i].Dx;
                transform.Y = offsets[i].Dy;
                button.Opacity = 1;
            }
            else
            {
                AddAnimation(board, transform, "X", offsets[i].Dx, duration);
                AddAnimation(board, transform, "Y", offsets[i].Dy, duration);
                // The animations set only To, so each one starts from the closed values: zero
                // offset and zero opacity.
                AddAnimation(board, button, "Opacity", 1, duration);
            }
        }
        if (animate)
        {
            _opening = board;
            board.Begin();
        }
        _fan.IsHitTestVisible = true;
        // Every open starts the auto-close countdown again.
        Restart();
    }

    private void OnFanSized(object sender, SizeChangedEventArgs e)
    {
        // Re-seat the fan's buttons whenever the dial's size changes.
        LayoutFan();
    }

    private static void AddAnimation(Storyboard board, DependencyObject target, string property, double to, TimeSpan duration)
    {
        var animation = new DoubleAnimation
        {
            To = to,
            Duration = new Duration(duration),
            EnableDependentAnimation = true,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        board.Children.Add(animation);
    }

    private void Restart()
    {
        _autoClose?.Stop();
        // <= 0 = never auto-close.
        var seconds = _settings.CameraSpeedDialAutoCloseSeconds;
        // A setting of zero or less, or a missing DispatcherQueue, leaves the fan open until it is
        // closed by hand.
        if (seconds <= 0 || DispatcherQueue is not { } queue) return;
        _autoClose = queue.CreateTimer();
        _autoClose.Interval = TimeSpan.FromSeconds(seconds);
        _autoClose.IsRepeating = false;
        // IsRepeating is false, so the tick fires once and closes the fan with animation.
        _autoClose.Tick += (_, _) => Close(animated: true);
        _autoClose.Start();
    }

    private void Close(bool animated)
    {
        _autoClose?.Stop();
        if (!_open) return;
        _open = false;
        // The storyboard is stopped first, so it can no longer drive the values that the loop
        // below resets.
        _opening?.Stop();
        _opening = null;
        _fan.IsHitTestVisible = false;
        foreach (var (button, transform) in _buttons)
        {
            button.IsHitTestVisible = false;
            button.Opacity = 0;
            transform.X = 0;
            transform.Y = 0;
        }
    }
}
