/*
 * Shows a round push-to-talk button and times its press, hold and release against one stopwatch,
 * passing elapsed seconds to a WalkieButtonViewModel. A press starts a one-shot timer set to the
 * hold time from studio settings. The timer's tick and the release both consult the view model,
 * and Refresh copies its size, colours, glyph, unread dot and tooltip onto the controls. When
 * Release returns true, a flyout lists the messages.
 */
using System;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Audio;
using static PelvaLia.App.Panels.Audio.Kit;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// View for the walkie push-to-talk button: drives a <see cref="WalkieButtonViewModel"/>
/// and shows the unread-message flyout.
/// </summary>
public sealed class WalkieButtonView : UserControl
{
    private readonly WalkieButtonViewModel _vm;
    private readonly Func<double> _holdSeconds;
    private readonly Border _circle = new();
    private readonly TextBlock _glyph = Kit.Icon("\uE7C9", 16);
    private readonly Ellipse _dot = new() { Fill = Kit.B("LinkBrush"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Started at construction; every time passed to the view model is seconds since then, so
    /// Press, Tick and Release share one monotonic base.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly string _cameraName;

    /// <param name="cameraName">Name shown in the messages flyout heading.</param>
    public WalkieButtonView(Studio studio, Guid camera, string cameraName, IWalkieCommands walkie,
        Func<double>? chromeScale = null)
    {
        // A lambda rather than a stored number, so a changed setting is seen on the next read; the
        // view model gets the same lambda.
        _holdSeconds = () => studio.Settings.AudioWalkieHoldSeconds;
        _vm = new WalkieButtonViewModel(camera, walkie, _holdSeconds, chromeScale);
        _cameraName = cameraName;
        var root = new Grid();
        _circle.Child = _glyph;
        _glyph.HorizontalAlignment = HorizontalAlignment.Center;
        root.Children.Add(_circle);
        root.Children.Add(_dot);
        Content = root;

        // Comes from the current thread's dispatcher queue, so the view must be built on a thread
        // that has one, and ticks run there.
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => { if (_vm.Tick(_clock.Elapsed.TotalSeconds)) Refresh(); };

        PointerPressed += (_, e) =>
        {
            // Capture keeps the release event coming here even if the pointer leaves the button
            // before letting go.
            this.CapturePointer(e.Pointer);
            _vm.Press(_clock.Elapsed.TotalSeconds);
            // Re-read on each press so a changed hold time applies to the next hold.
            _timer.Interval = TimeSpan.FromSeconds(Math.Max(0.001, _holdSeconds()));
            // The interval set above is at least 0.001 s, so a hold time of 0 or below still gives
            // a 1 ms timer.
            _timer.Start();
            e.Handled = true;
        };
        PointerReleased += (_, e) =>
        {
            this.ReleasePointerCapture(e.Pointer);
            // Stopping first means a release before the hold time ends never lets the timer tick
            // afterwards.
            _timer.Stop();
            // Release's result decides whether the flyout opens; Refresh runs first so the button
            // shows its new state.
            bool open = _vm.Release(_clock.Elapsed.TotalSeconds);
            Refresh();
            if (open) ShowMessages();
            e.Handled = true;
        };
        Refresh();
    }

    public void Refresh()
    {
        _circle.Width = _circle.Height = _vm.Size;
        _circle.CornerRadius = new CornerRadius(_vm.Size / 2);
        _glyph.FontSize = _vm.IconSize;
        _glyph.Text = _vm.Glyph;
        _circle.BorderThickness = new Thickness(1.5);
        switch (_vm.Visual)
        {
            case WalkieVisual.Transmitting:
                _circle.Background = Kit.B("WarningBrush"); _circle.BorderBrush = Kit.B("WarningBrush"); _glyph.Foreground = Kit.B("OnActionBrush"); break;
            case WalkieVisual.Receiving:
                _circle.Background = Kit.B("SuccessBrush"); _circle.BorderBrush = Kit.B("SuccessBrush"); _glyph.Foreground = Kit.B("InkBrush"); break;
            default:
                _circle.Background = Kit.B("RecessBrush"); _circle.BorderBrush = Kit.B("InkSecondaryBrush"); _glyph.Foreground = Kit.B("InkBrush"); break;
        }
        _dot.Width = _dot.Height = _vm.UnreadDotSize;
        _dot.Visibility = _vm.HasUnread ? Visibility.Visible : Visibility.Collapsed;
        Kit.Tip(this, _vm.Tooltip);
    }

    private void ShowMessages()
    {
        // A new flyout is built on every call, so it lists the messages as they are at that
        // moment.
        var stack = new StackPanel { Spacing = 6, Width = 280 };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Text(_vm.MessagesHeader(_cameraName), 12, true));
        var flyout = new Flyout();
        // The handler uses the flyout declared just above, clearing through the view model and
        // then closing it.
        var clear = Pill(L10n.Get("Clear"), () => { _vm.Clear(); flyout.Hide(); });
        Grid.SetColumn(clear, 1);
        header.Children.Add(clear);
        stack.Children.Add(header);

        var messages = _vm.Messages;
        // An empty list shows the view model's empty text instead; the loop below then adds
        // nothing.
        if (messages.Count == 0) stack.Children.Add(Text(_vm.EmptyText, 12, false, "InkTertiaryBrush"));
        foreach (var message in messages)
        {
            var item = new StackPanel { Spacing = 1 };
            var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Outgoing and incoming messages take the warning and success brushes, the same ones
            // the button uses while transmitting and receiving.
            meta.Children.Add(Kit.Icon(message.Outgoing ? "\uE74A" : "\uE74B", 12,
                message.Outgoing ? "WarningBrush" : "SuccessBrush"));
            meta.Children.Add(Text(message.Sender, 11, true));
            meta.Children.Add(Text(message.Time.ToShortTimeString(), 10, false, "InkTertiaryBrush"));
            item.Children.Add(meta);
            item.Children.Add(Text(message.Text, 11, false, "InkSecondaryBrush", 1, true));
            stack.Children.Add(item);
        }

        flyout.Content = new ScrollViewer { Content = stack, MaxHeight = 250 };
        flyout.ShowAt(this);
    }
}
