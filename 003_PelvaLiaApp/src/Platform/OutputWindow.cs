/*
 * Shows one video output in its own window: the composited program picture, a multiview, or a
 * single camera preview, chosen once in the constructor from the content kind. Program output
 * draws through a swap-chain presenter that is created when the panel first loads and resized with
 * it; camera output attaches a preview surface whenever its panel gets a size. The caller then
 * picks a full-screen placement on a given screen or a floating window, and only the floating one
 * is subclassed to keep 16:9 and, for cameras, shows name and frame-rate labels. Escape, Close()
 * and the window's own Closed event all end in OnClosed, which tears down timer, subclass,
 * presenter, multiview and camera surface once.
 */
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Streaming;
using System;
using System.Runtime.InteropServices;
using WinRT.Interop;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Compositing;
using PelvaLia.Media.Compositor;
using PelvaLia.Media.Platform;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.App.Shell;

namespace PelvaLia.App.Platform;
/// <summary>
/// A separate window showing the program mix, the multiview or one camera,
/// either full screen on an external screen or as a floating window.
/// </summary>
internal sealed class OutputWindow : IOutputWindow
{
    /// <summary>
    /// Win32 sizing message and the edge codes it passes in wParam; codes not listed here (left,
    /// right, bottom corners) take the width-driven branch in OnMessage.
    /// </summary>
    private const uint WmSizing = 0x0214; // 532
    private const int WmszTop = 3;
    private const int WmszTopLeft = 4;
    private const int WmszTopRight = 5;
    private const int WmszBottom = 6;
    private const double FloatingAspect = 16.0 / 9.0;
    /// <summary>
    /// Native subclassing lets OnMessage see sizing messages before the default window procedure
    /// does.
    /// </summary>
    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(
        nint hWnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(
        nint hWnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out Rect rect);

    private readonly MediaServices _media;
    /// <summary>
    /// _panel is only placed in the tree for program output; the other kinds use _multiview or
    /// _cameraPanel instead.
    /// </summary>
    private readonly Window _window = new();
    private readonly SwapChainPanel _panel = new();
    /// <summary>
    /// Stays empty unless the graphics device fails, and is added after the video so it draws on
    /// top.
    /// </summary>
    private readonly TextBlock _message = new()
    {
        Foreground = new SolidColorBrush(Colors.White),
        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
        VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        TextWrapping = TextWrapping.NoWrap,
    };

    private readonly ILog _log;
    /// <summary>
    /// Null until OnPanelLoaded succeeds, and set back to null in OnClosed before disposing.
    /// </summary>
    private SwapChainPresenter _presenter;
    private SubclassProc _subclass;     // kept alive while subclassed
    /// <summary>
    /// Guards Close and OnClosed so teardown and the Closed event happen at most once.
    /// </summary>
    private bool _closed;

    private MultiviewView _multiview;
    /// <summary>
    /// Created lazily on the first non-empty camera panel size, then reattached on every later
    /// resize.
    /// </summary>
    private IPreviewSurface _cameraSurface;
    private SwapChainPanel _cameraPanel;
    private readonly Studio _studio;
    private readonly string _cameraName = "";
    /// <summary>
    /// Non-null only for camera content; it decides whether labels are built and refreshed.
    /// </summary>
    private Guid? _cameraId;
    private StackPanel _labels;
    private TextBlock _labelName;
    private TextBlock _labelFps;
    private Button _labelsPill;
    private TextBlock _labelsPillText;
    private DispatcherQueueTimer _labelTimer;
    private bool _labelsShown = true;
    public OutputWindow(MediaServices media, Studio studio, string title, ILog log, OutputContent content)
    {
        _media = media;
        _log = log;
        _studio = studio;
        _window.Title = title;

        Grid root = new() { Background = new SolidColorBrush(Colors.Black) };
        // A camera request without an id falls through to default and gets the program panel, but
        // no presenter, since that is wired only for the Program kind.
        switch (content.Kind)
        {
            case OutputContentKind.Multiview:
                _multiview = new MultiviewView(studio, id => media.Previews?.Create(id));
                root.Children.Add(_multiview);
                break;
            case OutputContentKind.Camera when content.CameraId is { } id:
                _cameraPanel = new SwapChainPanel
                {
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
                };
                _cameraPanel.SizeChanged += (_, e) =>
                {
                    // Layout can report a zero size before the window is shown; attaching then
                    // would ask for an empty surface.
                    if (e.NewSize.Width < 1 || e.NewSize.Height < 1) return;
                    _cameraSurface ??= media.Previews?.Create(id);
                    double scale = _cameraPanel.XamlRoot?.RasterizationScale ?? 1.0;
                    // Converts layout units to pixels, e.g. 800x450 at scale 1.5 gives a 1200x675
                    // surface.
                    _cameraSurface?.Attach(_cameraPanel, (int)(e.NewSize.Width * scale),
                        (int)(e.NewSize.Height * scale));
                };
                root.Children.Add(_cameraPanel);
                _cameraId = id;
                _cameraName = content.Name;
                break;
            default:
                root.Children.Add(_panel);
                break;
        }
        root.Children.Add(_message);
        // Labels are added after the message so they sit above both video and message.
        if (_cameraId != null) BuildLabels(root);
        KeyboardAccelerator escape = new() { Key = global::Windows.System.VirtualKey.Escape };
        escape.Invoked += (_, e) =>
        {
            // Marking it handled keeps Escape from reaching other handlers after the window starts
            // closing.
            e.Handled = true;
            Close();
        };
        root.KeyboardAccelerators.Add(escape);
        _window.Content = root;
        if (content.Kind == OutputContentKind.Program)
        {
            _panel.Loaded += OnPanelLoaded;
            _panel.SizeChanged += (_, _) => Resize();
        }
        _window.Closed += OnClosed;
    }

    public event Action Closed;

    public void ShowFullScreen(ExternalScreenInfo screen)
    {
        AppWindow window = _window.AppWindow;
        // Position and size come straight from the screen info before switching to the full-screen
        // presenter.
        window.MoveAndResize(new RectInt32(screen.X, screen.Y, screen.Width, screen.Height));
        window.SetPresenter(AppWindowPresenterKind.FullScreen);
        _window.Activate();
    }

    public void ShowFloating()
    {
        AppWindow window = _window.AppWindow;
        double scale = 1.0;
        var handle = WindowNative.GetWindowHandle(_window);
        uint dpi = NativeMethods.GetDpiForWindow(handle);
        // GetDpiForWindow returns 0 on failure, so scale stays 1.0; at 144 dpi the scale is 1.5
        // and the window becomes 1440x810.
        if (dpi > 0) scale = dpi / 96.0;
        window.Resize(new SizeInt32((int)(960 * scale), (int)(540 * scale)));
        // The delegate is stored in a field so it is not collected while native code holds it, and
        // so the same instance can be passed to RemoveWindowSubclass.
        _subclass = OnMessage;
        SetWindowSubclass(handle, _subclass, 1, 0);
        SecondaryWindows.Register(_window, () => _window.Title);
        // Labels and their refresh timer run only in floating mode; a full-screen camera window
        // shows bare video.
        if (_cameraId != null) StartLabels();
        _window.Activate();
    }

    // The camera name and frame rate drawn over the video, with a pill that hides them.
    private void BuildLabels(Grid root)
    {
        SolidColorBrush white = new(Colors.White);
        FontFamily mono = (FontFamily)global::Microsoft.UI.Xaml.Application.Current.Resources["MonoFont"];
        _labelName = new TextBlock
        {
            Text = _cameraName,
            FontSize = 28,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            FontFamily = mono,
            Foreground = white,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.None,
        };
        _labelFps = new TextBlock
        {
            FontSize = 18,
            FontFamily = mono,
            Foreground = white,
            Opacity = 0.8,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.None,
        };
        _labels = new StackPanel
        {
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            Margin = new Thickness(16),
            IsHitTestVisible = false,
        };
        _labels.Children.Add(_labelName);
        _labels.Children.Add(_labelFps);
        root.Children.Add(_labels);

        _labelsPillText = new TextBlock
        {
            FontSize = 12,
            Foreground = white,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.None,
        };
        _labelsPill = new Button
        {
            Content = _labelsPillText,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            Margin = new Thickness(12),
            Padding = new Thickness(10, 4, 10, 4),
        };
        // Toggling only flips the flag; UpdateLabels applies it to visibility and to the pill
        // text.
        _labelsPill.Click += (_, _) =>
        {
            _labelsShown = !_labelsShown;
            UpdateLabels();
        };
        root.Children.Add(_labelsPill);
    }

    private void StartLabels()
    {
        // BuildLabels ran only for camera content, so without it there is nothing to show.
        if (_labels == null || _labelsPill == null) return;
        _labelsPill.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        UpdateLabels();
        _labelTimer = _window.DispatcherQueue.CreateTimer();
        // The setting is clamped so a value of 0 or below still gives a 0.1 second tick instead of
        // a zero or negative interval.
        _labelTimer.Interval = TimeSpan.FromSeconds(
            Math.Max(0.1, _studio.Settings.CameraStatusRefreshSeconds));
        _labelTimer.Tick += (_, _) => UpdateLabels();
        _labelTimer.Start();
    }

    private void UpdateLabels()
    {
        if (_labels == null || _labelsPillText == null || _labelFps == null || _cameraId is not { } id)
            return;
        _labels.Visibility = _labelsShown
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        _labelsPillText.Text = _labelsShown ? L10n.Get("Hide Labels") : L10n.Get("Show Labels");
        // The rate is rounded to a whole number for display, e.g. 29.97 shows as 30.
        _labelFps.Text = L10n.Get("%lld fps", (long)Math.Round(_studio.SourceFps(id)));
    }
    private void OnPanelLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the panel re-enters the tree; this keeps one presenter and
        // one compositor sink.
        if (_presenter != null) return;
        try
        {
            ProgramCompositor compositor = _media.Compositor
                ?? throw new InvalidOperationException("The graphics device is not available.");
            SwapChainPresenter presenter = new(compositor);
            (int width, int height) = PixelSize();
            presenter.Attach(_panel, width, height);
            // Failure handling is queued onto the panel's dispatcher because it updates the
            // message TextBlock.
            presenter.Failed += ex =>
                _panel.DispatcherQueue.TryEnqueue(() =>
                {
                    _message.Text = L10n.Get("Preview unavailable: the graphics device stopped");
                    _log.Warn("Outputs", "An output window lost its graphics device", ex);
                });
            // The presenter is stored only after it is attached and registered, so a throw before
            // this leaves _presenter null and a later Loaded retries.
            compositor.AddSink(presenter, ProgramTarget.Landscape, SinkRole.Program);
            _presenter = presenter;
        }
        catch (Exception ex)
        {
            _message.Text = L10n.Get("Preview unavailable: no graphics device");
            _log.Warn("Outputs", "An output window has no graphics device", ex);
        }
    }

    /// <summary>
    /// Each side is at least 1 pixel so the presenter never gets a zero dimension from an
    /// unmeasured panel.
    /// </summary>
    private (int Width, int Height) PixelSize()
    {
        double scale = _panel.XamlRoot?.RasterizationScale ?? 1.0;
        return ((int)Math.Max(1, Math.Round(_panel.ActualWidth * scale)),
                (int)Math.Max(1, Math.Round(_panel.ActualHeight * scale)));
    }

    private void Resize()
    {
        (int width, int height) = PixelSize();
        _presenter?.Resize(width, height);
    }

    // Keeps the floating output at 16:9 whatever corner or edge is dragged.
    private nint OnMessage(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint data)
    {
        // Every other message goes through untouched to the next handler in the subclass chain.
        if (msg != WmSizing) return DefSubclassProc(hWnd, msg, wParam, lParam);
        GetWindowRect(hWnd, out Rect window);
        GetClientRect(hWnd, out Rect client);
        // Window size minus client size, so the border does not throw the ratio off.
        int borderWidth = window.Right - window.Left - (client.Right - client.Left);
        // Example: a 976x579 window with a 960x540 client gives borders of 16 and 39.
        int borderHeight = window.Bottom - window.Top - (client.Bottom - client.Top);
        // lParam points to the proposed window rectangle, which is read, adjusted and written back
        // in place.
        Rect rect = Marshal.PtrToStructure<Rect>(lParam);
        int dragged = (int)wParam;
        int frameWidth = rect.Right - rect.Left - borderWidth;
        int frameHeight = rect.Bottom - rect.Top - borderHeight;
        // Top or bottom edge drags keep the height and set the width; e.g. frame height 540 gives
        // right = left + 960 + border.
        if (dragged is WmszTop or WmszBottom)
        {
            rect.Right = rect.Left + (int)Math.Round(frameHeight * FloatingAspect) + borderWidth;
        }
        else
        {
            // All other drags keep the width; frame width 960 gives round(540) plus the 39 border,
            // so 579 total height.
            int newFrameHeight = (int)Math.Round(frameWidth / FloatingAspect) + borderHeight;
            // Top corners move the top edge so the bottom stays anchored; every other case moves
            // the bottom.
            if (dragged is WmszTopLeft or WmszTopRight)
                rect.Top = rect.Bottom - newFrameHeight;
            else
                rect.Bottom = rect.Top + newFrameHeight;
        }
        Marshal.StructureToPtr(rect, lParam, false);
        // Returning TRUE tells Windows the rectangle was changed.
        return 1;
    }
    /// <summary>
    /// Safe to call repeatedly; once closed it does nothing.
    /// </summary>
    public void Close()
    {
        if (_closed) return;
        try
        {
            _window.Close();
        }
        catch (Exception ex)
        {
            _log.Warn("Outputs", "An output window did not close cleanly", ex);
            // If Close throws, the Closed event may never arrive, so teardown is run directly.
            OnClosed(null, null);
        }
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        if (_closed) return;
        _closed = true;
        _labelTimer?.Stop();
        // Only floating windows installed a subclass, so a full-screen window skips removal.
        SubclassProc subclass = _subclass;
        if (subclass != null)
        {
            RemoveWindowSubclass(WindowNative.GetWindowHandle(_window), subclass, 1);
        }
        SwapChainPresenter presenter = _presenter;
        if (presenter != null)
        {
            _presenter = null;
            presenter.Dispose();
        }
        _multiview?.Dispose();
        SwapChainPanel panel = _cameraPanel;
        // Detaching needs the panel the surface was attached to, and the surface is null if the
        // panel never got a size.
        if (panel != null) _cameraSurface?.Detach(panel);
        // Raised last, after all resources are released.
        Closed?.Invoke();
    }

    /// <summary>
    /// Matches the Win32 RECT layout used by GetWindowRect, GetClientRect and the WM_SIZING
    /// rectangle.
    /// </summary>
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint data);
}
