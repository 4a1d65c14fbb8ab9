/*
 * Builds a diagnostics pane that charts the studio's sampled readings and lists a health line for
 * each camera, and registers that pane as a tray surface when the module loads. The constructor
 * wraps the studio's metrics sampler and preferences in a view model, and makes two refreshable
 * sections from the chart and camera builder methods. While the pane is loaded, each sample posts
 * a refresh of both sections to the dispatcher queue captured at construction. The window, pause
 * and background controls write through the view model. The window and pause controls also refresh
 * the charts at once instead of waiting for the next sample.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.App.Shell;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Diagnostics;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Diagnostics;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Diagnostics;

/// <summary>
/// Health Charts: the studio's own readings (bandwidth, frames, loudness, processor, memory,
/// dropped frames, disk) drawn from <see cref="MetricsChartsViewModel"/>, and each pool camera's
/// health light from <see cref="Studio.CameraHealth"/>. Redrawn after every sample.
/// </summary>
public sealed class MetricsChartsPane : UserControl
{
    /// <summary>
    /// The plot box in layout units; Plot maps every reading into this 360 by 70 area.
    /// </summary>
    private const double PlotWidth = 360;
    private const double PlotHeight = 70;

    private readonly Studio _studio;
    private readonly MetricsSampler _sampler;
    private readonly MetricsChartsViewModel _vm;
    private readonly RecordingUi.Section _charts;
    private readonly RecordingUi.Section _cameras;

    public MetricsChartsPane(ShellViewModel shell)
    {
        _studio = shell.Studio;
        _sampler = _studio.Metrics;
        _vm = new MetricsChartsViewModel(_sampler, _studio.Preferences);
        _charts = new RecordingUi.Section(BuildCharts);
        _cameras = new RecordingUi.Section(BuildCameras);

        var stack = Kit.VStack(14,
            Kit.Row(L10n.Get("Show the last"),
                Kit.Segmented(MetricsChartsViewModel.WindowChoices, _vm.WindowSeconds, MetricsChartsViewModel.WindowLabel,
                    s => { _vm.WindowSeconds = s; _charts.Refresh(); })),
            Kit.Toggle(L10n.Get("Keep taking readings while this is closed"), _vm.CollectWhileClosed,
                on => _vm.CollectWhileClosed = on),
            _charts,
            RecordingUi.Group(L10n.Get("Camera health"), _cameras));
        stack.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(stack);

        // The sampler runs only while something watches it; opening the charts starts it, and
        // closing them stops it unless the user keeps readings going in the background.
        var queue = DispatcherQueue;
        // The handler is kept in one local so Unloaded removes the same delegate instance that
        // Loaded added; a second lambda would compare unequal and stay subscribed.
        Action onSampled = () => RecordingUi.Post(queue, () => { _charts.Refresh(); _cameras.Refresh(); });
        Loaded += (_, _) =>
        {
            _sampler.Sampled += onSampled;
            _sampler.Start();
        };
        Unloaded += (_, _) =>
        {
            _sampler.Sampled -= onSampled;
            // Stopping is left to the sampler, which keeps running when background collection is
            // on.
            _sampler.StopUnlessCollectingInBackground();
        };
    }

    private UIElement BuildCharts()
    {
        // Checked before the waiting state, so a pane with every chart paused explains the pause
        // rather than showing the waiting text.
        if (_vm.AllPaused)
            return Kit.Caption(L10n.Get("Every chart is paused, so there is nothing to show. Resume a chart to start its readings again."));
        if (_vm.IsWaiting) return Kit.Caption(_vm.WaitingText);

        var root = Kit.VStack(14);
        foreach (var chart in _vm.Charts()) root.Children.Add(Chart(chart));
        return root;
    }

    /// <summary>One chart: title with the current and worst readings, the pause button, the line,
    /// and the explanation underneath.</summary>
    private UIElement Chart(MetricsChartData chart)
    {
        var tint = Kit.Hex(chart.Spec.Tint);
        var head = Kit.HStack(8,
            new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = tint, VerticalAlignment = VerticalAlignment.Center },
            Kit.Label(chart.Title, 12, bold: true));
        if (chart.NowText is { Length: > 0 } now) head.Children.Add(Kit.Label(now, 12));
        if (chart.WorstText is { Length: > 0 } worst) head.Children.Add(Kit.Caption(worst, 11, 0.6));
        var series = chart.Spec.Series;
        head.Children.Add(Kit.IconButton(chart.IsPaused ? RecordingUi.PlayGlyph : RecordingUi.PauseGlyph,
            MetricsChartsViewModel.PauseHelp(chart.IsPaused),
            () => { _vm.TogglePause(series); _charts.Refresh(); }, 10));

        // Paused wins over missing data, so a paused chart with no readings still says Paused.
        UIElement body = chart.IsPaused ? Kit.Caption(L10n.Get("Paused"))
            : !chart.HasData ? Kit.Caption(L10n.Get("No readings yet."))
            : Plot(chart, tint);
        var explanation = Kit.Caption(chart.Explanation, 10, 0.6);
        return Kit.VStack(4, head, body, explanation);
    }

    /// <summary>The drawn points spread evenly across the plot, scaled to the chart's range and
    /// clamped inside it.</summary>
    private static UIElement Plot(MetricsChartData chart, Brush tint)
    {
        var plot = new Canvas { Width = PlotWidth, Height = PlotHeight, Background = RecordingUi.Brush("TileBrush") };
        var line = new Polyline { Stroke = tint, StrokeThickness = 1.5 };
        var (lo, hi) = chart.Range;
        // The floor keeps the division finite when the range is flat. With a range of (50, 50), a
        // reading of 50 divides to 0 and is drawn at the bottom edge.
        var span = Math.Max(1e-9, hi - lo);
        var points = chart.Drawn;
        for (var i = 0; i < points.Count; i++)
        {
            // With one point it sits at x = 0. Otherwise the points are spread over the width, so
            // five points land at 0, 90, 180, 270 and 360.
            var x = points.Count == 1 ? 0 : i * PlotWidth / (points.Count - 1);
            // Canvas y grows downward, so the fraction is subtracted from the height. For range
            // (0, 100), a reading of 25 gives y = 52.5, and 150 clamps to 1, giving y = 0 at the
            // top.
            var y = PlotHeight - Math.Clamp((points[i] - lo) / span, 0, 1) * PlotHeight;
            line.Points.Add(new Windows.Foundation.Point(x, y));
        }
        plot.Children.Add(line);
        // The scale shows the range ends rounded to whole numbers, and the unit follows the upper
        // bound only.
        var scale = Kit.HStack(8,
            Kit.Caption(Math.Round(lo).ToString(), 10, 0.5),
            Kit.Caption("–", 10, 0.5),
            Kit.Caption(Math.Round(hi).ToString() + " " + chart.Spec.Unit, 10, 0.5));
        return Kit.VStack(2, plot, scale);
    }

    /// <summary>Each pool camera's light, current and lowest frame rate, and seconds without
    /// frames over the monitor's window.</summary>
    private UIElement BuildCameras()
    {
        var summaries = _studio.CameraHealth.Summaries;
        // An empty summary set shows a caption instead of an empty stack.
        if (summaries.Count == 0) return Kit.Caption(L10n.Get("No camera readings yet."));

        var root = Kit.VStack(4);
        foreach (var (id, s) in summaries)
        {
            // Green maps to success and Amber to warning; any other level falls through to the
            // live brush.
            var brush = s.Level switch
            {
                HealthLevel.Green => "SuccessBrush",
                HealthLevel.Amber => "WarningBrush",
                _ => "LiveBrush",
            };
            root.Children.Add(Kit.HStack(8,
                RecordingUi.Colored(L10n.Get(s.Label), brush, 11, wrap: false),
                Kit.Label(_studio.Settings.CameraDisplayName(id), 11, bold: true),
                Kit.Caption(L10n.Get("%@ fps now, %@ lowest, %lld s without frames",
                    s.CurrentFps.ToString("0.#"), s.MinFps.ToString("0.#"), (long)s.DropoutSeconds), 11)));
        }
        return root;
    }
}

/// <summary>Registers the Health Charts tray surface that File › Health Charts opens.</summary>
internal static class Registration
{
    /// <summary>
    /// A module initializer runs once when the module loads, so the surface is registered without
    /// any explicit call from the app.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() =>
        TrayPanelRegistry.Register(TraySurfaceKind.MetricsCharts, shell => new MetricsChartsPane(shell), "Health Charts...");
}
