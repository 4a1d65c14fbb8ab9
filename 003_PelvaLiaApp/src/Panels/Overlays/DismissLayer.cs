/*
 * Places one round dismiss button over each overlay that the view model's Items() returns, on a
 * canvas added as a child of the monitor HUD. Button positions come from each item's fractional X
 * and Y scaled by the canvas's current size. Canvas resizes, changes to the active scene and
 * changes to the overlay collection all call Schedule. Schedule merges calls that arrive before
 * the dispatcher runs into one Render, which rebuilds every button from scratch.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Theme;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>
/// The program monitor's overlay-dismiss buttons — one red button per overlay,
/// placed on a canvas that spans the whole monitor HUD.
///
/// The HUD is made hit-testable so the buttons can be clicked; the canvas cancels
/// the HUD's padding so item positions map onto the full frame.
/// </summary>
internal sealed class DismissLayer
{
    private readonly ProgramDismissViewModel _vm;
    private readonly Grid _hud;
    private readonly Canvas _canvas = new();
    /// <summary>
    /// True while a render is queued on the dispatcher but has not run yet, so several triggers in
    /// one turn produce a single Render.
    /// </summary>
    private bool _scheduled;

    public DismissLayer(ShellViewModel shell, Grid hud)
    {
        _vm = new ProgramDismissViewModel(shell.Studio);
        _hud = hud;
        _hud.IsHitTestVisible = true;
        _canvas.Margin = new Thickness(
            -_hud.Padding.Left, -_hud.Padding.Top, -_hud.Padding.Right, -_hud.Padding.Bottom);
        _canvas.HorizontalAlignment = HorizontalAlignment.Stretch;
        _canvas.VerticalAlignment = VerticalAlignment.Stretch;
        _hud.Children.Add(_canvas);

        // Positions depend on ActualWidth and ActualHeight, so any size change must re-place every
        // button.
        _canvas.SizeChanged += (_, _) => Schedule();
        shell.Studio.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PelvaLia.Core.State.Studio.ActiveSceneId)) Schedule();
        };
        shell.Studio.Overlays.CollectionChanged += (_, _) => Schedule();

        Schedule();
    }

    public void Schedule()
    {
        if (_scheduled) return;
        _scheduled = true;
        _hud.DispatcherQueue.TryEnqueue(() =>
        {
            // The flag is cleared before Render, so a Schedule call made during or after this pass
            // queues a new render instead of being ignored.
            _scheduled = false;
            Render();
        });
    }

    private void Render()
    {
        // Old buttons are discarded along with their Click handlers, so no button keeps a stale
        // placement id.
        _canvas.Children.Clear();
        foreach (var item in _vm.Items())
        {
            var button = new Button
            {
                Width = 18, Height = 18,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(9),
                Background = Kit.Hex("#FF3B30", 217),
                BorderBrush = Kit.Hex("#FFFFFF", 230),
                BorderThickness = new Thickness(1),
                Content = Kit.Glyph("\uE711", 9, Kit.Hex("#FFFFFF")),
            };
            ToolTipService.SetToolTip(button, item.Help);
            // Copied into a local so each Click handler keeps its own item's id.
            var id = item.PlacementId;
            // Re-rendering right after Dismiss removes the clicked button once Items() no longer
            // returns it.
            button.Click += (_, _) => { _vm.Dismiss(id); Schedule(); };

            // Subtracting half the 18-pixel width centres the button on the point: with X = 0.5 on
            // a 1000-wide canvas, Left is 491 and the centre falls at 500.
            Canvas.SetLeft(button, item.X * _canvas.ActualWidth - 9);
            Canvas.SetTop(button, item.Y * _canvas.ActualHeight - 9);
            _canvas.Children.Add(button);
        }
    }
}
