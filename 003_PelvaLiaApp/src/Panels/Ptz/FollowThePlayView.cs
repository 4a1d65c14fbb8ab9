/*
 * Builds the follow panel for one camera around a FollowThePlayViewModel. A switch sets Following,
 * and the sliders and the tilt switch write their values straight into the view-model. The live
 * section shows state, FPS, the override label and a court overlay. Sync pulls fresh values
 * through Refresh and is called at construction, after each toggle, and by PtzUi.WhileLoaded,
 * which gets the camera status refresh setting. DrawOverlay rebuilds the canvas on every Sync, so
 * no shapes carry over between refreshes.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.Ptz.CourtTracking;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>
/// The Follow the Play tab. A switch turns following on or off; while following it shows the
/// state, the effective FPS, the manual override indicator, and a small court overlay with the
/// final crop over the detections.
/// </summary>
public sealed class FollowThePlayView : UserControl
{
    /// <summary>
    /// Overlay width in pixels. Normalized court coordinates are multiplied by this and by
    /// OverlayHeight, so a rect with X = 0.5 starts at 160 px.
    /// </summary>
    private const double Overlay = 320;
    private const double OverlayHeight = 120;

    /// <summary>Builds the tab for one camera.</summary>
    public FollowThePlayView(ShellViewModel shell, Guid cameraId)
    {
        _vm = new FollowThePlayViewModel(shell.Studio, PtzHub.CourtTracking, cameraId);
        Content = _root;

        _root.Children.Add(PtzUi.Text(FollowThePlayViewModel.Title, 11, true, .8));

        var refusal = PtzUi.Text("", 10, false, 1, PtzUi.TryRes("LiveBrush"));
        refusal.TextWrapping = TextWrapping.Wrap;
        var toggle = PtzUi.Switch(_vm.Following, on =>
        {
            _vm.Following = on;
            // StartRefusal is read after Following is set, so a refused start shows its reason; a
            // null value clears the text.
            refusal.Text = _vm.StartRefusal ?? "";
            // Re-syncing here shows or collapses the live section at once instead of waiting for
            // the next timed refresh.
            Sync();
        });
        _root.Children.Add(PtzUi.Row(8,
            PtzUi.Text(FollowThePlayViewModel.Title, 10, false, .7),
            toggle));
        _root.Children.Add(refusal);

        _state = PtzUi.Text("", 10, true);
        _fps = PtzUi.Text("", 10);
        _override = PtzUi.Text(FollowThePlayViewModel.ManualOverrideLabel, 10, true, 1, PtzUi.TryRes("WarningBrush"));
        _live.Children.Add(PtzUi.Row(10, _state, _fps, _override));

        _overlay.Width = Overlay;
        // The court overlay: the raw detections and the final crop.
        _live.Children.Add(new Border
        {
            Child = _overlay,
            Width = Overlay,
            Height = OverlayHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = PtzUi.Res("RecessBrush"),
            CornerRadius = new CornerRadius(4),
        });
        _root.Children.Add(_live);

        _root.Children.Add(PtzUi.SliderRow(PtzText.Get("Framing"), 0.15, 0.9, 0.01, _vm.Framing,
            () => _vm.FramingText, v => _vm.Framing = v));
        _root.Children.Add(PtzUi.SliderRow(PtzText.Get("Max zoom"), 1, 12, 0.5, _vm.MaxZoom,
            () => _vm.MaxZoomText, v => _vm.MaxZoom = v));
        _root.Children.Add(PtzUi.SliderRow(PtzText.Get("Responsiveness"), 0.1, 1, 0.05, _vm.Responsiveness,
            () => _vm.ResponsivenessText, v => _vm.Responsiveness = v));
        _root.Children.Add(PtzUi.Row(8,
            PtzUi.Text(PtzText.Get("Follow tilt"), 10, false, .7),
            PtzUi.Switch(_vm.FollowTilt, on => _vm.FollowTilt = on)));
        _root.Children.Add(PtzUi.SliderRow(PtzText.Get("Ball memory"), .5, 10, .5, _vm.BallMemory,
            () => _vm.BallMemoryText, v => _vm.BallMemory = v));
        _root.Children.Add(PtzUi.SliderRow(PtzText.Get("Manual override"), 1, 30, 1, _vm.ManualOverrideSeconds,
            () => _vm.ManualOverrideSecondsText, v => _vm.ManualOverrideSeconds = v));

        PtzUi.WhileLoaded(this, () => shell.Studio.Settings.CameraStatusRefreshSeconds, Sync);
        Sync();
    }

    /// <summary>Mirrors the worker and the court into the controls.</summary>
    private void Sync()
    {
        _vm.Refresh();
        _live.Visibility = _vm.IsFollowing ? Visibility.Visible : Visibility.Collapsed;
        // When not following, the texts and overlay keep their last values, since the section is
        // hidden anyway.
        if (!_vm.IsFollowing)
        {
            return;
        }
        _state.Text = _vm.StateText;
        _fps.Text = _vm.FpsText;
        _override.Visibility = _vm.IsPaused ? Visibility.Visible : Visibility.Collapsed;
        DrawOverlay();
    }

    /// <summary>The court overlay, scaled into the preview.</summary>
    private void DrawOverlay()
    {
        // Clearing first stops boxes from piling up over repeated refreshes.
        _overlay.Children.Clear();
        if (_vm.Crop is { } crop)
        {
            // The crop is added before the detections, so detection boxes are drawn on top of its
            // dashed 4-on, 3-off outline.
            _overlay.Children.Add(Box(crop, Overlay, OverlayHeight, 0, PtzUi.Res("InkBrush"), 0.5,
                new DoubleCollection { 4, 3 }));
        }
        foreach (var detection in _vm.Detections)
        {
            // A negative inset enlarges the box: a ball rect 0.02 wide becomes 0.02 × 320 + 6 =
            // 12.4 px, offset 3 px left and up, so a tiny ball stays visible.
            if (detection.Kind == CourtDetectionKind.Ball)
            {
                // The ball is the thing to watch.
                _overlay.Children.Add(Box(detection.Rect, Overlay, OverlayHeight, -3,
                    PtzUi.TryRes("WarningBrush") ?? PtzUi.Res("InkBrush"), 2, null));
            }
            else
            {
                _overlay.Children.Add(Box(detection.Rect, Overlay, OverlayHeight, 0,
                    PtzUi.TryRes("SuccessBrush") ?? PtzUi.Res("InkBrush"), 1, null));
            }
        }
    }

    /// <summary>A rectangle scaled out of normalized court coordinates.</summary>
    private static Microsoft.UI.Xaml.Shapes.Rectangle Box(CourtRect r, double w, double h, double inset,
        Brush stroke, double thickness, DoubleCollection? dash)
    {
        // The width and height are clamped to at least 1 px. A 0.002-wide rect gives 0.64 px and
        // is drawn at 1, and a positive inset larger than half the size cannot make it negative.
        var box = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = Math.Max(1, r.Width * w - inset * 2),
            Height = Math.Max(1, r.Height * h - inset * 2),
            Stroke = stroke,
            StrokeThickness = thickness,
        };
        if (dash is not null)
        {
            box.StrokeDashArray = dash;
        }
        // The left edge moves by the inset so the box stays centered on the rect; with X = 0.5 and
        // inset -3 it lands at 157.
        Canvas.SetLeft(box, r.X * w + inset);
        Canvas.SetTop(box, r.Y * h + inset);
        return box;
    }

    private readonly StackPanel _root = new() { Spacing = 6 };
    private readonly StackPanel _live = new() { Spacing = 4 };
    /// <summary>
    /// Only the canvas height is set here; its width is set to Overlay in the constructor.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Canvas _overlay = new() { Height = OverlayHeight };
    private readonly TextBlock _state;
    private readonly TextBlock _fps;
    private readonly TextBlock _override;
    private readonly FollowThePlayViewModel _vm;
}
