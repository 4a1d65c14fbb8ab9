/*
 * Runs a push-to-talk button for one camera through a WalkieButtonViewModel that is created when
 * the control loads. Pressing captures the pointer and starts a one-shot hold timer. Release,
 * cancel or capture loss all end the press once, and the release result may open the walkie
 * messages tray. Refresh redraws size, colour, icon and tooltip from the view model's state. A
 * repeating flash timer toggles the idle face colour while messages are unread. A change feed,
 * subscribed on Loaded and removed on Unloaded, marshals updates onto the UI thread.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Companion;

/// <summary>The round walkie-talkie button on a camera: press and hold, release sends. Warning colour
/// while waiting, success while playing; unread messages show a dot and flash the idle face.</summary>
public sealed class WalkieTalkieButton : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly Guid _cameraId;
    private readonly double _scale;
    private readonly DispatcherQueueTimer _hold;
    private readonly DispatcherQueueTimer _flash;
    private readonly Border _face = new();
    private readonly FontIcon _icon = PanelCards.Icon("\uE7C9", 14);
    private readonly Microsoft.UI.Xaml.Shapes.Ellipse _unread = new()
    {
        Width = 8, Height = 8, HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed
    };
    private WalkieButtonViewModel? _vm;
    private CompanionChangeFeed? _feed;
    private bool _flashOn, _pressed;

    public WalkieTalkieButton(ShellViewModel shell, Guid cameraId, double scale = 1.0)
    {
        _shell = shell;
        _cameraId = cameraId;
        _scale = scale;
        // GetForCurrentThread needs a thread with a dispatcher queue, so the button must be
        // constructed on the UI thread.
        _hold = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _hold.IsRepeating = false;
        // The hold timer is one-shot. When it fires, the view model is told the hold elapsed and
        // the face is redrawn.
        _hold.Tick += (_, _) => { _hold.Stop(); _vm?.HoldElapsed(); Refresh(); };
        _flash = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _flash.IsRepeating = true;
        // Each flash tick flips the phase, and ApplyUnread paints it.
        _flash.Tick += (_, _) => { _flashOn = !_flashOn; ApplyUnread(); };
        _unread.Fill = CompanionUi.Link;
        // The face sits under the centred icon, and the unread dot sits at the top right.
        var grid = new Grid();
        grid.Children.Add(_face);
        _icon.HorizontalAlignment = HorizontalAlignment.Center;
        _icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(_icon);
        grid.Children.Add(_unread);
        Content = grid;
        PointerPressed += OnDown;
        PointerReleased += OnUp;
        // Cancel and capture loss end the press just like a release does.
        PointerCanceled += (_, _) => End();
        PointerCaptureLost += (_, _) => End();
        // A new view model and feed subscription are created on each load and removed on unload.
        Loaded += (_, _) => { Attach(); Refresh(); };
        Unloaded += (_, _) => Detach();
    }

    private void Attach()
    {
        var host = _shell.Studio.Companion;
        if (host is null) return;
        _vm = new WalkieButtonViewModel(host.Walkie, host.Manager, _cameraId,
            () => CompanionHub.WalkieHoldSeconds(_shell), () => CompanionHub.WalkieFlashSeconds(_shell));
        _feed = CompanionHub.Feed(_shell);
        if (_feed is not null) _feed.Changed += OnChanged;
    }

    private void Detach()
    {
        _hold.Stop();
        _flash.Stop();
        if (_feed is not null) _feed.Changed -= OnChanged;
        _feed = null;
        // The view model is released on unload even if no press is in progress.
        _vm?.Release();
    }

    /// <summary>
    /// Refresh is queued on the control's DispatcherQueue, so it runs on the UI thread whatever
    /// thread raised Changed.
    /// </summary>
    private void OnChanged() => DispatcherQueue.TryEnqueue(Refresh);

    private void OnDown(object sender, PointerRoutedEventArgs e)
    {
        // Presses are ignored until Attach has created a view model that reports itself available.
        if (_vm is not { IsAvailable: true } vm) return;
        // Capturing the pointer keeps release and capture-loss events coming to this control even
        // after the pointer leaves it.
        CapturePointer(e.Pointer);
        _pressed = true;
        vm.Press();
        // The hold length is read on each press, so a changed setting applies to the next press.
        _hold.Interval = TimeSpan.FromSeconds(vm.HoldSeconds);
        _hold.Start();
        e.Handled = true;
    }

    private void OnUp(object sender, PointerRoutedEventArgs e)
    {
        ReleasePointerCapture(e.Pointer);
        End();
    }

    /// <summary>
    /// Releasing capture in OnUp also raises PointerCaptureLost, so End can run twice. The _pressed
    /// check lets only the first call release.
    /// </summary>
    private void End()
    {
        // The hold timer is stopped first, so no hold tick arrives after the press ends.
        _hold.Stop();
        if (_vm is null || !_pressed) return;
        _pressed = false;
        if (_vm.Release() == WalkieReleaseResult.OpenMessages)
        {
            _vm.MarkRead();   // a sent message also reads everything already unread
            _shell.Tray.Present(TraySurface.WalkieMessages());
        }
        Refresh();
    }

    private void Refresh()
    {
        if (_vm is not { } vm) return;
        // The diameter depends on scale and on whether the button is transmitting. Halving it for
        // the corner radius makes the face a circle; for example, 40 gives a radius of 20.
        var d = WalkieButtonViewModel.Diameter(_scale, vm.State == WalkieState.Transmitting);
        _face.Width = d;
        _face.Height = d;
        _face.CornerRadius = new CornerRadius(d / 2);
        _face.Background = vm.State switch
        {
            WalkieState.Transmitting => CompanionUi.Warning,
            WalkieState.Receiving => CompanionUi.Success,
            _ => PanelBrushes.Resolve("RaisedBrush")
        };
        _icon.Glyph = CompanionUi.Glyph(vm.Symbol);
        ToolTipService.SetToolTip(this, vm.Tooltip);
        if (vm.HasUnread)
        {
            _flash.Interval = TimeSpan.FromSeconds(vm.FlashSeconds);
            // Only start the flash timer when it is stopped, so refreshes do not restart the flash
            // phase.
            if (!_flash.IsRunning) _flash.Start();
        }
        else
        {
            _flash.Stop();
            // The phase is reset so the next unread period starts from the plain face.
            _flashOn = false;
        }
        // This runs last so the flash tint can override the idle background set above.
        ApplyUnread();
    }

    private void ApplyUnread()
    {
        _unread.Visibility = _vm?.HasUnread == true ? Visibility.Visible : Visibility.Collapsed;
        // only an idle face takes the unread flash tint
        if (_vm?.HasUnread == true && _vm.State == WalkieState.Idle)
            _face.Background = _flashOn ? CompanionUi.Warning : PanelBrushes.Resolve("RaisedBrush");
    }
}
