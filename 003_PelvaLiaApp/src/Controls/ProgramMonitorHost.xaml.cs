/*
 * Shows the Program monitor preview: an inner picture is sized to the largest rectangle of the
 * monitor's aspect ratio that fits the area, and that size times the display scale gives the swap
 * chain's pixel size. When loaded, it builds a presenter from the compositor, attaches it to the
 * panel and adds it as the Program sink. It then subscribes to size, display-scale and studio
 * changes. Each studio change queues RefreshState, which picks the view kind, enables or hides the
 * frames and sets the empty-state message. Unloading drops these subscriptions and disposes the
 * presenter.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Media.Compositor;
using System;
using Windows.Foundation;

namespace PelvaLia.App.Controls;

/// <summary>The Program monitor's drawing surface. Owns the SwapChainPanel, its current PixelSize (fitted to the monitor aspect) and the transient toast; the presenter is attached and registered as the Program sink in OnLoaded and detached in OnUnloaded.</summary>
public sealed partial class ProgramMonitorHost : UserControl, IProgramMonitorSurface
{
    public static ProgramMonitorHost? Current { get; private set; }

    public ProgramMonitorHost() { InitializeComponent(); Current = this; Loaded += OnLoaded; Unloaded += OnUnloaded; }

    public SwapChainPanel SwapChainPanel => Panel;
    public Grid HudLayer => Hud;
    public double RasterizationScale => XamlRoot?.RasterizationScale ?? 1;
    /// <summary>
    /// Rounds the DIP size times scale and clamps to at least 1, so before the first Fit (size 0)
    /// it yields (1, 1); at 640 DIP and scale 1.5 the width is 960.
    /// </summary>
    public (int, int) PixelSize => (Math.Max(1, (int)Math.Round(_w * RasterizationScale)), Math.Max(1, (int)Math.Round(_h * RasterizationScale)));

    public event Action<int, int>? PixelSizeChanged;
    /// <summary>
    /// A zero or negative ratio falls back to 16:9, and the picture is refitted at once to the
    /// area's current size.
    /// </summary>
    public double AspectRatio { get => _aspect; set { _aspect = value > 0 ? value : 16.0 / 9.0; _presenter?.AspectRatio = _aspect; Fit(Area.ActualWidth, Area.ActualHeight); } }
    public string EmptyMessage { get => EmptyText.Text; set => EmptyText.Text = value ?? ""; }

    public void ShowToast(string text)
    {
        ToastText.Text = text;
        // Empty text collapses the toast rather than showing an empty box.
        ToastBox.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ToastBox.Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ToastBackgroundBrush"];
    }

    private double _w, _h, _aspect = 16.0 / 9.0;
    private SwapChainPresenter? _presenter; private string? _gpuProblem;

    public ProgramViewKind ViewKind { get; private set; } = ProgramViewKind.NoTransmission;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Returns when no host exists, or when a presenter already exists because Loaded was
        // raised again without Unloaded in between.
        if (_presenter is not null || AppHost.Instance is not { } host) return;    // idempotent re-Loaded
        try
        {
            ProgramCompositor compositor = host.Media.Compositor;
            // Throwing here routes a missing compositor into the catch block below, which sets the
            // no-device message.
            if (compositor == null) throw new InvalidOperationException("The graphics device is not available.");
            var presenter = new SwapChainPresenter(compositor);
            (int initialPixelWidth, int initialPixelHeight) = PixelSize;
            presenter.Attach(Panel, initialPixelWidth, initialPixelHeight);
            // The failure handler runs its UI work through the dispatcher queue and then replaces
            // the view with the graphics-stopped message.
            presenter.Failed += ex => DispatcherQueue.TryEnqueue(() =>
            {
                _gpuProblem = L10n.Get("Preview unavailable: the graphics device stopped", Array.Empty<object>());
                host.Log.Warn("Shell", "Program monitor presenter failed", ex);
                RefreshState();
            });
            // Registers the presenter as the compositor's Program sink.
            compositor.AddSink(presenter, ProgramTarget.Landscape, SinkRole.Program);
            // The field is set only after Attach and AddSink succeed, so if either throws it stays
            // null and a later Loaded tries again.
            _presenter = presenter;
            _gpuProblem = null;
            presenter.AspectRatio = _aspect;
            // These subscriptions are made only on success, matching OnUnloaded, which removes the
            // size handlers only when a presenter exists.
            PixelSizeChanged += OnPixelSize;
            XamlRoot!.Changed += OnXamlRootChanged;
            host.Studio.PropertyChanged += OnStudioChanged;
            host.Studio.Scenes.CollectionChanged += OnScenesChanged;
        }
        catch (Exception ex)
        {
            _gpuProblem = L10n.Get("Preview unavailable: no graphics device", Array.Empty<object>());
            host.Log.Warn("Shell", "Program monitor has no graphics device", ex);
        }
        RefreshState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (AppHost.Instance is { } host) { host.Studio.PropertyChanged -= OnStudioChanged; host.Studio.Scenes.CollectionChanged -= OnScenesChanged; }
        // Clearing the field before Detach and Dispose keeps OnPixelSize and RefreshState from
        // reaching the presenter while it is torn down.
        if (_presenter is { } presenter) { PixelSizeChanged -= OnPixelSize; if (XamlRoot is { } root) root.Changed -= OnXamlRootChanged; _presenter = null; presenter.Detach(Panel); presenter.Dispose(); }
    }

    private void OnPixelSize(int w, int h) => _presenter?.Resize(w, h);
    private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)     // DPI change raises no SwapChainPanel.SizeChanged — recompute here
    {
        (int pixelWidth, int pixelHeight) = PixelSize;
        _presenter?.Resize(pixelWidth, pixelHeight);
    }
    /// <summary>
    /// Posts the refresh through the dispatcher queue instead of running it inside the event.
    /// </summary>
    private void OnStudioChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => DispatcherQueue.TryEnqueue(RefreshState);
    private void OnScenesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => DispatcherQueue.TryEnqueue(RefreshState);

    public void RefreshState()
    {
        if (AppHost.Instance is not { } host) return;
        Studio studio = host.Studio;
        PreviewPowerMode power = studio.Settings.PreviewPowerMode;
    
        ViewKind = ProgramViewStates.Resolve(new ProgramViewInputs(power, DefaultScreenShowing: studio.Fallback.Phase == FallbackPhase.DefaultScreen,
                                                                   DefaultScreenHasMedia: studio.Settings.DefaultScreenMediaType != Core.Settings.DefaultScreenMediaType.None,
                                                                   HasActiveScene: studio.ActiveScene != null, SceneCount: studio.Scenes.Count));
        // Frames are shown only when the view kind allows them, no graphics problem was recorded
        // and a presenter is attached.
        var show = ProgramViewStates.ShowsFrames(ViewKind) && _gpuProblem == null && _presenter != null;
        if (_presenter is { } presenter) { presenter.FrameRate = PreviewPowerModes.FrameRate(power); presenter.Enabled = show; }
        Panel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // A graphics-device message takes precedence over the view-kind message.
        EmptyMessage = _gpuProblem ?? ProgramViewStates.Message(ViewKind);
    }

    #region AspectRatio

    private void OnAreaSizeChanged(object sender, SizeChangedEventArgs e) => Fit(e.NewSize.Width, e.NewSize.Height);
    // Contain the monitor's aspect in the available rect.
    private void Fit(double availableWidth, double availableHeight)
    {
        // A zero or negative size happens before layout and would give a degenerate picture size.
        if (availableWidth <= 0 || availableHeight <= 0) return;
        // With a 1000×500 area and a 16:9 ratio, width is min(1000, 888.9) = 888.9 and height is
        // 500.
        double width = Math.Min(availableWidth, availableHeight * _aspect), height = width / _aspect;
        // Changes below half a DIP in both dimensions are ignored, so no resize is raised for
        // them.
        if (Math.Abs(_w - width) < 0.5 && Math.Abs(_h - height) < 0.5) return;
        _w = width; _h = height;
        Picture.Width = width; Picture.Height = height;
        (int pixelWidth, int pixelHeight) = PixelSize;
        PixelSizeChanged?.Invoke(pixelWidth, pixelHeight);
    }
    #endregion
}
