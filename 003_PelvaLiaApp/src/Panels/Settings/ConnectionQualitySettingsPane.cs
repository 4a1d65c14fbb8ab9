/*
 * Shows live connection health for connected Companions as a verdict banner and, in the full view,
 * live tiles, round-trip and rate charts, a per-camera table and a glossary, followed by
 * suggestions at every level. The constructor builds a view model that pulls snapshots from the
 * hub's delegate and the level from the shell, then draws once. Each redraw throws away the whole
 * body and rebuilds it from the view model. While the pane is loaded, a dispatcher timer refreshes
 * the view model and redraws; loading and unloading also tell the hub whether the pane is visible.
 */
namespace PelvaLia.App.Panels.Settings;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Panels.Overlays;
using Panels.Recording;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Kit = Panels.Overlays.Kit;

/// <summary>
/// What is happening to the connected Companions right now. Refreshed on a timer while it is open
/// so the numbers and the charts move with the connections rather than going stale.
/// </summary>
public sealed class ConnectionQualitySettingsPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly ConnectionQualityViewModel _vm;
    /// <summary>
    /// Created only in the Loaded handler, so it stays null until the pane first appears.
    /// </summary>
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// The one container that Rebuild empties and refills; the scroll wrapper set as Content holds
    /// onto it across redraws.
    /// </summary>
    private readonly StackPanel _body = Kit.VStack(16);

    // A fixed run of colours so each Companion keeps the same hue across the lines and the legend.
    private static readonly string[] Palette =
    {
        "#2A78D6", "#EB6834", "#1BAF7A", "#EDA100", "#E87BA4", "#008300", "#6250D6", "#E34948",
    };

    public ConnectionQualitySettingsPane(ShellViewModel shell)
    {
        _shell = shell;
        // The latest reading comes from the hub and the level from the shell, so the panel keeps no
        // second copy of these numbers.
        _vm = new(() => ConnectionQualityHub.Snapshot?.Invoke() ?? new(), () => shell.Level.Effective);
        _body.Padding = new(16);
        Content = RecordingUi.Scroll(_body);
        // Drawing once here gives the pane content before Loaded fires and before the first timer
        // tick.
        Rebuild();

        Loaded += (_, _) =>
        {
            // Let the hub know the panel is on screen, then refresh at the sampling rate.
            ConnectionQualityHub.Visible?.Invoke(true);
            // Each Loaded creates a fresh timer, so a pane that is unloaded and loaded again gets
            // a new one rather than restarting the stopped one.
            _timer = DispatcherQueue.CreateTimer();
            // The interval has a floor of a quarter second: a SampleSeconds of 0.1 or 0 gives 0.25
            // s, while 2 gives 2 s.
            _timer.Interval = TimeSpan.FromSeconds(Math.Max(0.25, _vm.Snapshot.SampleSeconds));
            // Refresh comes before Rebuild so the redraw reads the new snapshot rather than the
            // previous one.
            _timer.Tick += (_, _) => { _vm.Refresh(); Rebuild(); };
            _timer.Start();
        };
        Unloaded += (_, _) =>
        {
            // The null-conditional covers an Unloaded that arrives before any Loaded has created
            // the timer.
            _timer?.Stop();
            // Nobody is reading once the panel is gone.
            ConnectionQualityHub.Visible?.Invoke(false);
        };
    }

    /// <summary>
    /// Sections are added in a fixed top-to-bottom order, and only the banner and the suggestions
    /// appear when the view model is not in its full mode.
    /// </summary>
    private void Rebuild()
    {
        // Clearing first matters because every tick calls this method, and without it each section
        // would be appended again below the old copy.
        _body.Children.Clear();
        _body.Children.Add(Banner());
        if (_vm.IsFull)
        {
            _body.Children.Add(RecordingUi.Group(L10n.Get("Right now"), Tiles()));
            _body.Children.Add(RecordingUi.Group(L10n.Get("Round trip to each camera"), RoundTripChart()));
            // The slot arguments 0 and 1 pick the first two palette colours, so the drop and stall
            // lines stay distinguishable.
            _body.Children.Add(RecordingUi.Group(L10n.Get("Drops and stalls per minute"),
                RateChart(L10n.Get("Companion lost"), _vm.DropRates, 0),
                RateChart(L10n.Get("Stalled, off air"), _vm.StallRates, 1)));
            _body.Children.Add(RecordingUi.Group(L10n.Get("Cameras"), CameraTable()));
            _body.Children.Add(RecordingUi.Group(L10n.Get("What these numbers mean"), Glossary()));
        }

        // What to do about it; shown at every level.
        _body.Children.Add(RecordingUi.Group(L10n.Get("What you can do"), Suggestions()));

        // The footer only goes with the full view.
        if (_vm.IsFull) _body.Children.Add(Kit.Caption(_vm.Footer, 11, 0.6));
    }

    // ---- Banner -------------------------------------------------------------------------------

    private UIElement Banner()
    {
        // The same brush colours both the glyph and the title so the banner reads as one status.
        var tone = Kit.Ink(ConnectionQualityViewModel.StatusColorHex(_vm.Verdict));
        // Any grade not matched below falls through to the discard arm and gets the meter glyph.
        var glyph = _vm.Verdict switch
        {
            ConnectionGrade.Good => "\uE73E",   // Checkmark
            ConnectionGrade.Fair => "\uE946",  // Info
            ConnectionGrade.Poor => "\uE7BA",      // Warning
            ConnectionGrade.Critical => "\uE711",    // Cancel
            _ => "\uE897",                         // meter
        };
        var title = Kit.Label(_vm.VerdictLabel, 20, bold: true);
        title.Foreground = tone;
        return Kit.HStack(12, Kit.Glyph(glyph, 30, tone), Kit.VStack(2, title, Kit.Caption(_vm.Headline, 13, 0.9)));
    }

    // ---- Live tiles ---------------------------------------------------------------------------

    private UIElement Tiles()
    {
        var grid = Kit.VStack(8);
        // Each row the view model returns becomes one centred horizontal line of tiles.
        foreach (var row in _vm.TileRows(5))
        {
            var line = Kit.HStack(8);
            line.HorizontalAlignment = HorizontalAlignment.Center;
            foreach (var tile in row)
            {
                var value = Kit.Label(tile.Value, 16, bold: true);
                // Only tiles that carry a grade are tinted; the others keep the default
                // foreground.
                if (tile.Grade is { } key) value.Foreground = Kit.Ink(ConnectionQualityViewModel.StatusColorHex(key));
                var card = Kit.VStack(2, Kit.Caption(tile.Title, 10, 0.7), value);
                // Empty detail strings are skipped so a tile never shows a blank caption line.
                foreach (var detail in tile.Lines.Where(l => l.Length > 0)) card.Children.Add(Kit.Caption(detail, 10, 0.7));
                var border = new Border
                {
                    Child = card,
                    Padding = new(10),
                    MinWidth = 120,
                    CornerRadius = new(8),
                    Background = RecordingUi.Brush("TileBrush"),
                };
                ToolTipService.SetToolTip(border, tile.Help);
                line.Children.Add(border);
            }
            grid.Children.Add(line);
        }
        return grid;
    }

    // ---- Charts -------------------------------------------------------------------------------

    private UIElement RoundTripChart()
    {
        // Line draws nothing for a series with fewer than two points, so the chart is replaced by
        // a caption when no series has enough points to draw.
        if (_vm.Snapshot.RoundTrips.Count == 0 || _vm.Snapshot.RoundTrips.All(x => x.Points.Count < 2))
            return Kit.Caption(_vm.RoundTripEmpty, 11, 0.7);

        var plot = new Canvas { Width = 360, Height = 120 };
        var legend = Kit.VStack(2);
        // One maximum across all series puts every line on the same vertical scale, and the floor
        // of 1 keeps small values from stretching, e.g. peaks of 0.2 and 0.5 still scale against
        // 1.
        var max = Math.Max(1, _vm.Snapshot.RoundTrips.SelectMany(x => x.Points).Select(p => p.Value).DefaultIfEmpty(1).Max());
        for (var i = 0; i < _vm.Snapshot.RoundTrips.Count; i++)
        {
            var series = _vm.Snapshot.RoundTrips[i];
            // The modulo wraps the palette, so a ninth series (i = 8) reuses the first colour.
            var color = Kit.Hex(Palette[i % Palette.Length]);
            // Each series is stretched horizontally between its own first and last times, not a
            // shared time axis.
            plot.Children.Add(Line(series.Points.Select(p => (p.Time, p.Value)).ToList(), color, plot.Width, plot.Height, max));
            legend.Children.Add(Kit.HStack(6,
                new Border { Width = 10, Height = 3, Background = color, VerticalAlignment = VerticalAlignment.Center },
                Kit.Caption(series.Name, 10, 0.7)));
        }
        // The caption above the plot names the unit of the vertical scale.
        return Kit.VStack(4, Kit.Caption(L10n.Get("milliseconds"), 10, 0.6), plot, legend);
    }

    private UIElement RateChart(string title, IReadOnlyList<(double seconds, double value)> points, int slot)
    {
        var plot = new Canvas { Width = 360, Height = 60 };
        // Each rate chart scales against its own maximum, with the same floor of 1 as the
        // round-trip chart.
        var max = Math.Max(1, points.Select(p => p.value).DefaultIfEmpty(1).Max());
        plot.Children.Add(Line(points.Select(p => (p.seconds, p.value)).ToList(), Kit.Hex(Palette[slot]), plot.Width, plot.Height, max));
        return Kit.VStack(2, Kit.Label(title, 11, bold: true), plot);
    }

    /// <summary>
    /// One polyline fitted to the width of the plot, scaled against <paramref name="max"/> and
    /// clamped at the top of the plot.
    /// </summary>
    private static Polyline Line(IReadOnlyList<(double seconds, double value)> points, Brush color, double width, double height, double max)
    {
        var line = new Polyline { Stroke = color, StrokeThickness = 1.5 };
        // With fewer than two points there is no segment to draw, so an empty polyline is
        // returned.
        if (points.Count < 2) return line;
        var start = points[0].seconds;
        // The tiny floor avoids dividing by zero when the first and last samples share a time.
        var span = Math.Max(1e-6, points[^1].seconds - start);
        foreach (var (seconds, value) in points)
            line.Points.Add(new((seconds - start) / span * width, height - Math.Min(1, value / max) * height));
        return line;
    }

    // ---- Per-camera table ---------------------------------------------------------------------

    private UIElement CameraTable()
    {
        if (_vm.Snapshot.Cameras.Count == 0) return Kit.Caption(_vm.NoCameras, 11, 0.7);

        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 4 };
        // Ten headers, the last one empty for the column that holds the settings button.
        var headers = new[] { L10n.Get("Camera"), L10n.Get("Status"), L10n.Get("FPS"), L10n.Get("Round trip"), L10n.Get("Jitter"), L10n.Get("Reconnects"), L10n.Get("Stalls"), L10n.Get("Drops"), L10n.Get("Battery"), "" };
        for (var c = 0; c < headers.Length; c++)
        {
            // One auto-sized column per header; each camera row below supplies ten cells to match.
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var header = Kit.Caption(headers[c], 10, 0.6);
            header.TextWrapping = TextWrapping.NoWrap;
            Grid.SetColumn(header, c);
            grid.Children.Add(header);
        }
        // Row 0 holds the headers, so camera rows start at index 1.
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var row = 1;
        foreach (var cam in _vm.Snapshot.Cameras)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var grade = ConnectionQualityGrader.CameraStatus(cam.Offline, cam.Stalled, cam.AnyDropOrStall, cam.Median);
            // Times are scaled by 1000 for milliseconds, e.g. a jitter of 0.0423 shows as 42 ms; a
            // missing value shows a dash, and the round-trip cell needs both Best and Slowest.
            UIElement[] cells =
            {
                Kit.Label(cam.Name, 11, bold: true),
                Kit.Label(ConnectionQualityViewModel.CameraStatusLabel(cam), 11),
                Kit.Mono(cam.Fps is { } f ? $"{f:0}" : "—", 11, 0.8),
                Kit.Mono(cam.Best is { } b && cam.Slowest is { } s ? $"{b * 1000:0} / {s * 1000:0} ms" : "—", 11, 0.8),
                Kit.Mono(cam.Jitter is { } j ? $"{j * 1000:0} ms" : "—", 11, 0.8),
                Kit.Mono($"{cam.Reconnects}", 11, 0.8),
                Kit.Mono($"{cam.Stalls}", 11, 0.8),
                Kit.Mono($"{cam.Drops}", 11, 0.8),
                Kit.Mono(cam.Battery is { } p ? $"{p}%" : "—", 11, 0.8),
                Kit.TextButton(L10n.Get("Camera settings"), () => _shell.Tray.Present(TraySurface.CompanionCameraSettings(cam.Id.ToString("D").ToUpperInvariant()))),
            };
            for (var c = 0; c < cells.Length; c++)
            {
                // The cells are typed as UIElement, so each is cast to FrameworkElement for the
                // row and column setters.
                Grid.SetRow((FrameworkElement)cells[c], row);
                Grid.SetColumn((FrameworkElement)cells[c], c);
                grid.Children.Add(cells[c]);
            }
            row++;
        }
        // Only horizontal scrolling is enabled, letting the wide table slide sideways while
        // vertical scrolling is left to the page's own scroller.
        return new ScrollViewer
        {
            Content = grid,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
        };
    }

    // ---- Glossary -----------------------------------------------------------------------------

    private UIElement Glossary()
    {
        var stack = Kit.VStack(10);
        // Each glossary entry becomes a bold term over a caption with its meaning.
        foreach (var (term, meaning) in ConnectionQualityViewModel.Glossary)
            stack.Children.Add(Kit.VStack(2, Kit.Label(term, 12, bold: true), Kit.Caption(meaning, 11, 0.8)));
        return stack;
    }

    // ---- What you can do about it ------------------------------------------------------------

    private UIElement Suggestions()
    {
        var stack = Kit.VStack(8);
        // A non-null empty message replaces the whole list, so no suggestion cards are drawn in
        // that case.
        if (_vm.SuggestionsEmpty is { } empty)
        {
            // Nothing to suggest yet; say why.
            stack.Children.Add(Kit.Caption(empty, 11, 0.7));
            return stack;
        }
        foreach (var sug in _vm.Suggestions)
        {
            // The battery fix gets one button per named camera carrying that camera's DeviceId,
            // any other fix except None gets a single button that passes null, and a battery fix
            // naming no cameras falls to that single button.
            var card = Kit.VStack(4, Kit.HStack(6, Kit.Glyph("\uEA80", 13), Kit.Label(sug.Title, 12, bold: true)),
                Kit.Caption(sug.Detail, 11, 0.85));

            // A fix that names the cameras it helps gets a button per camera, since the setting it
            // opens belongs to that camera.
            if (sug.Fix is ConnectionFix.CompanionBattery && sug.Cameras is { Count: > 0 } named)
                foreach (var cam in named)
                    card.Children.Add(Kit.TextButton(ConnectionQualityViewModel.FixLabel(ConnectionFix.CompanionBattery, cam.Name),
                        () => ConnectionQualityHub.OpenFix?.Invoke(ConnectionFix.CompanionBattery, cam.DeviceId)));
            else if (sug.Fix is not ConnectionFix.None)
                card.Children.Add(Kit.TextButton(ConnectionQualityViewModel.FixLabel(sug.Fix), () => ConnectionQualityHub.OpenFix?.Invoke(sug.Fix, null)));

            // Cards use the same rounded TileBrush border as the live tiles.
            stack.Children.Add(new Border { Child = card, Padding = new(10), CornerRadius = new(8), Background = RecordingUi.Brush("TileBrush") });
        }
        return stack;
    }
}
