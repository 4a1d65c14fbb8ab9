/*
 * Draws a status overlay on the program monitor's HUD layer, created once the shell is ready. A
 * timer, studio property changes, level changes and resizes all lead to Refresh. Refresh builds a
 * ProgramMonitorStatus snapshot, turns it into a string key, and redraws only when that key
 * changes. Each redraw rebuilds the info column, the zone polygons with their centred badges, and
 * the audio warning from scratch. The zone menus edit, rename or clear a zone, then reset the
 * cached key so the change shows at once.
 */
namespace PelvaLia.App.Controls;

using PelvaLia.App.Shell;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.App.Panels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Streaming;
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

/// <summary>
/// On-canvas status info for the Program Monitor, drawn from the <see cref="ProgramMonitorStatus"/>
/// model: the fallback badge, the camera-source name and Switcher override, and — only once a
/// switcher is selected — the countdown/PAUSED line with its speech-pause suffix and the "Next"
/// line; plus the zone outlines and an audio warning that opens the Audio Mixer.
/// Hidden when Highlights are unlocked and the <c>programMonitorShowsOverlays</c> preference is off.
/// </summary>
internal sealed class ProgramMonitorStatusLayer
{
    /// <summary>
    /// Runs when the module loads and defers the real work until the shell is ready.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() =>
        ShellSlots.WhenReady(shell =>
        {
            // If no monitor host is current when the callback runs, no layer is created at all.
            if (ProgramMonitorHost.Current is { } monitor)
            {
                new ProgramMonitorStatusLayer(shell, monitor);
            }
        });

    /// <summary>
    /// A dark ink for the badge icon and text, so they stay readable on the bright badge fills.
    /// </summary>
    private static readonly Windows.UI.Color BadgeInk = Windows.UI.Color.FromArgb(255, 28, 28, 30);

    private readonly ShellViewModel _shell;
    private readonly ProgramMonitorHost _monitor;
    /// <summary>
    /// Info column in the top-left corner; hit testing is off so taps pass through to the zones
    /// beneath.
    /// </summary>
    private readonly StackPanel _info = new()
    {
        Spacing = 4,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Canvas for the zone polygons and badges, sized to the whole layer through the margin set in
    /// the constructor.
    /// </summary>
    private readonly Canvas _zones = new();
    /// <summary>
    /// Audio warning pill at the bottom centre; it stays collapsed until Refresh finds a warning.
    /// </summary>
    private readonly Border _audio = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 2),
        Padding = new Thickness(14, 8, 14, 8),
        CornerRadius = new CornerRadius(6),
        Visibility = Visibility.Collapsed,
        BorderThickness = new Thickness(1),
    };
    private readonly TextBlock _audioText = new()
    {
        Foreground = new SolidColorBrush(Colors.White),
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.WrapWholeWords,
        MaxWidth = 520,
    };

    /// <summary>
    /// Gives a periodic Refresh, so countdown and fallback text move on even when no
    /// property-change event fires.
    /// </summary>
    private readonly DispatcherTimer _timer = new();

    /// <summary>
    /// Last rendered key. A real key always contains '|' separators, so the empty value never
    /// matches and forces the next Refresh to draw.
    /// </summary>
    private string _lastKey = "";

    private ProgramMonitorStatusLayer(ShellViewModel shell, ProgramMonitorHost monitor)
    {
        _shell = shell;
        _monitor = monitor;
        var hud = monitor.HudLayer;
        // The hud must take hits so that zone polygons and the audio pill get taps and
        // right-clicks; the info column opts out on its own.
        hud.IsHitTestVisible = true;
        // Pull the zone layer out by the hud's padding so zone points cover the whole layer.
        _zones.Margin = new Thickness(-hud.Padding.Left, -hud.Padding.Top, -hud.Padding.Right, -hud.Padding.Bottom);
        // Inserted at index 0 so zones draw behind the hud's existing children and behind the info
        // and audio added after it.
        hud.Children.Insert(0, _zones);
        hud.Children.Add(_info);

        var amber = Windows.UI.Color.FromArgb(255, 230, 138, 0);
        // The same amber at alpha 235 for the fill and at full opacity for the border.
        _audio.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(235, amber.R, amber.G, amber.B));
        _audio.BorderBrush = new SolidColorBrush(amber);
        var audioRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        audioRow.Children.Add(new FontIcon { Glyph = "\uE7BA", FontSize = 13, Foreground = new SolidColorBrush(Colors.White) });
        audioRow.Children.Add(_audioText);
        _audio.Child = audioRow;
        ToolTipService.SetToolTip(_audio, L10n.Get("Open the Audio Mixer"));
        _audio.Tapped += (_, _) => shell.Tray.Present(TraySurface.AudioMixer());
        hud.Children.Add(_audio);

        // The external outputs' context menu items, right-clickable on the program view itself.
        var menu = new MenuFlyout();
        // The items are rebuilt each time the menu opens, so they follow the current external
        // outputs and effective level rather than the state at construction.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            MenuBarBuilder.AddDynamic(menu.Items, ProgramMonitorStatus.ContextMenu(
                OutputsHub.External, shell.Level.Effective));
            // With no dynamic items, a disabled placeholder item keeps the flyout from opening
            // empty.
            if (menu.Items.Count == 0)
            {
                menu.Items.Add(new MenuFlyoutItem { Text = OutputsViewModel.ExternalNone, IsEnabled = false });
            }
        };
        monitor.ContextFlyout = menu;

        // The setting is clamped to 0.1–2 s, so 5 gives 2 s and 0 gives 0.1 s. It is read once
        // here, so later changes to the setting keep the old interval.
        _timer.Interval = TimeSpan.FromSeconds(Math.Clamp(shell.Studio.Settings.FallbackBadgeRefreshSeconds, 0.1, 2));
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();

        // Refresh touches XAML elements, so it is queued on the monitor's dispatcher queue rather
        // than run in the event handler.
        _shell.Studio.PropertyChanged += (_, _) =>
            monitor.DispatcherQueue.TryEnqueue(Refresh);
        _shell.Level.Changed += () =>
            monitor.DispatcherQueue.TryEnqueue(Refresh);
        // The key holds no layer size, so it must be cleared here for positions and text scale to
        // follow the new size.
        monitor.SizeChanged += (_, _) => { _lastKey = ""; Refresh(); }; // zone + info metrics track the layer size

        Refresh();
    }

    private void Refresh()
    {
        ProgramMonitorStatus status;
        try
        {
            // The third argument is passed as null.
            status = ProgramMonitorStatus.Build(_shell.Studio, _shell.Level.Effective, null);
        }
        catch (InvalidOperationException)
        {
            // On this exception the redraw is skipped and the previous render stays on screen; the
            // next tick or event tries again.
            return;
        }
        // Hidden only when highlights are unlocked and the preference is explicitly off; a missing
        // preference reads as true.
        var hidden = _shell.Studio.ProgramHighlightsUnlocked
            && !_shell.Studio.Preferences.GetBool("programMonitorShowsOverlays", true);
        // Adding the hidden flag means that toggling visibility alone also forces a redraw.
        var key = Key(status) + "|" + hidden;
        if (key == _lastKey)
        {
            return;
        }
        _lastKey = key;
        RenderInfo(status);
        RenderZones(status);
        _audioText.Text = status.AudioWarning ?? "";
        // The pill shows only when there is a warning and the layer is not hidden.
        _audio.Visibility = status.AudioWarning is null || hidden ? Visibility.Collapsed : Visibility.Visible;
        _info.Visibility = _zones.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Each field is turned into a string, and the fields are joined with '|'; a null field adds
    /// nothing between its separators. Zones become id:status:name:points entries joined with ';',
    /// so any change to a zone's points, name or status changes the key.
    /// </summary>
    private static string Key(ProgramMonitorStatus s)
        => new object?[]
        {
            s.NameLine, s.OverrideLayerName, s.ShowsCameraNames, s.HasAutoSwitcher,
            s.AutoSwitcherPaused, s.Countdown, s.SpeechPauseSuffix, s.NextName, s.Fallback,
            s.AudioWarning,
            string.Join(";", s.Zones.Select(z => $"{z.ZoneId}:{z.Status}:{z.Name}:{string.Join(",", z.Points)}")),
        }.Select(x => x?.ToString()).Aggregate((a, b) => a + "|" + b);

    /// <summary>
    /// The width is divided by 1280 and clamped to 0.45–1. For example, 640 px gives 0.5, 400 px
    /// gives 0.3125 raised to 0.45, and 1920 px gives 1.
    /// </summary>
    private double Scale => Math.Clamp(_monitor.HudLayer.ActualWidth / 1280d, 0.45, 1);

    private void RenderInfo(ProgramMonitorStatus s)
    {
        // The column is emptied first because every render rebuilds all of its lines.
        _info.Children.Clear();
        var scale = Scale;
        // The current scene runs on its revert/fallback path.
        if (s.Fallback.Kind != FallbackBadgeKind.None)
        {
            // Any kind other than Fallback or Grace gets the green badge.
            var (badge, icon) = s.Fallback.Kind switch
            {
                FallbackBadgeKind.Fallback => (Windows.UI.Color.FromArgb(217, 242, 194, 0), "\uE7BA"),
                FallbackBadgeKind.Grace => (Windows.UI.Color.FromArgb(217, 242, 140, 0), "\uE916"),
                _ => (Windows.UI.Color.FromArgb(217, 46, 184, 79), "\uE73E"),
            };
            var badgeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            badgeRow.Children.Add(new FontIcon { Glyph = icon, FontSize = 11, Foreground = new SolidColorBrush(BadgeInk) });
            badgeRow.Children.Add(new TextBlock
            {
                Text = s.Fallback.Text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(BadgeInk),
            });
            // The badge fills use alpha 217, so the video shows faintly through them.
            _info.Children.Add(new Border
            {
                Background = new SolidColorBrush(badge),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 5, 10, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = badgeRow,
            });
        }
        if (s.ShowsCameraNames) // name, then the Switcher override
        {
            if (s.NameLine is { } camera)
            {
                // 35 pt at full scale; at scale 0.5 this becomes 17.5 pt.
                _info.Children.Add(Shadowed(camera, 35 * scale, Colors.White, mono: true, bold: true));
            }
            if (s.OverrideLayerName is { } overrideLayer)
            {
                _info.Children.Add(Shadowed(overrideLayer, 22 * scale, Colors.Red, bold: true));
            }
        }
        if (s.HasAutoSwitcher) // countdown + "Next:"
        {
            var countdown = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // While paused, PAUSED replaces both the countdown and the speech-pause suffix.
            if (s.AutoSwitcherPaused)
            {
                countdown.Children.Add(Shadowed(L10n.Get("PAUSED"), 18 * scale, Colors.Orange, bold: true));
            }
            else
            {
                countdown.Children.Add(Shadowed(s.CountdownText, 28 * scale, Colors.Yellow, mono: true, bold: true));
                if (s.SpeechPauseSuffix is { } speaking)
                {
                    countdown.Children.Add(Shadowed(speaking, 18 * scale, Colors.Yellow));
                }
            }
            _info.Children.Add(countdown);
            // The Next line shows whether or not the switcher is paused.
            _info.Children.Add(Shadowed(s.NextText, 18 * scale, Windows.UI.Color.FromArgb(255, 200, 200, 200)));
        }
    }

    /// <summary>
    /// Two TextBlocks with the same text are stacked in one Grid. The first is a dark copy shifted
    /// 1 px right and down, and the coloured copy is drawn on top of it, which gives a drop shadow.
    /// </summary>
    private static UIElement Shadowed(string text, double size, Windows.UI.Color color, bool mono = false, bool bold = false)
    {
        TextBlock Make(Windows.UI.Color c, double d) => new()
        {
            Text = text,
            FontSize = size,
            Foreground = new SolidColorBrush(c),
            TextWrapping = TextWrapping.NoWrap,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Medium,
            FontFamily = mono ? new FontFamily("Cascadia Mono, Consolas") : FontFamily.XamlAutoFontFamily,
            RenderTransform = new TranslateTransform { X = d, Y = d },
        };
        // Child order matters: the later child is drawn on top, so the shadow has to come first.
        return new Grid
        {
            Children = { Make(Windows.UI.Color.FromArgb(220, 0, 0, 0), 1), Make(color, 0) },
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// The default arm covers Empty and any other status value.
    /// </summary>
    private static Windows.UI.Color ZoneColor(ZoneOverlayStatus s) => s switch
    {
        ZoneOverlayStatus.Face => Windows.UI.Color.FromArgb(255, 142, 91, 245),
        ZoneOverlayStatus.Person => Windows.UI.Color.FromArgb(255, 52, 199, 89),
        ZoneOverlayStatus.Motion => Windows.UI.Color.FromArgb(255, 255, 214, 10),
        _ => Windows.UI.Color.FromArgb(255, 255, 149, 0), // Empty
    };

    // A polygon per zone (layer-relative points scaled by the layer size) plus its status badge,
    // each polygon carrying the zone's context menu.
    private void RenderZones(ProgramMonitorStatus s)
    {
        // Cleared before the size check, so a layer with no size or no zones ends up with an empty
        // canvas.
        _zones.Children.Clear();
        var width = _monitor.HudLayer.ActualWidth;
        var height = _monitor.HudLayer.ActualHeight;
        // Before the first layout ActualWidth is 0 and nothing is drawn; the SizeChanged handler
        // draws later.
        if (width <= 0 || height <= 0 || s.Zones.Count == 0)
        {
            return;
        }
        foreach (var z in s.Zones)
        {
            var color = ZoneColor(z.Status);
            var poly = new Microsoft.UI.Xaml.Shapes.Polygon
            {
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(0.15 * 255), color.R, color.G, color.B)),
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 10.0 / 3, 2 },
            };
            foreach (var point in z.Points)
            {
                // Points are fractions of the layer, clamped to the zone's LayerRect and then
                // multiplied by the size. For example, x 0.5 on a 1000 px layer gives 500.
                poly.Points.Add(new Windows.Foundation.Point(
                    Math.Clamp(point.X, z.LayerRect.MinX, z.LayerRect.MaxX) * width,
                    Math.Clamp(point.Y, z.LayerRect.MinY, z.LayerRect.MaxY) * height));
            }
            poly.ContextFlyout = ZoneMenu(z);
            _zones.Children.Add(poly);
            // The badge centre is the midpoint of the bounding box of the raw, unclamped points.
            var (cx, cy) = (
                (z.Points.Min(p => p.X) + z.Points.Max(p => p.X)) / 2,
                (z.Points.Min(p => p.Y) + z.Points.Max(p => p.Y)) / 2);
            var badge = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(140, 0, 0, 0)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4, 2, 4, 2),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = z.StatusLabel,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(color),
                },
            };
            // Measuring with unlimited space gives DesiredSize before layout, so the badge can be
            // centred: left = cx × width − width/2.
            badge.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(badge, cx * width - badge.DesiredSize.Width / 2);
            Canvas.SetTop(badge, cy * height - badge.DesiredSize.Height / 2);
            _zones.Children.Add(badge);
        }
    }

    // Edit / Rename / Clear for a zone.
    private MenuFlyout ZoneMenu(ProgramZoneOverlay z)
    {
        var edit = new MenuFlyoutItem { Text = L10n.Get("Edit Zone") };
        // Opens the zone sheet for this zone's source and zone id, hosted on the monitor's
        // XamlRoot.
        edit.Click += (_, _) => StageZoneSheet.Show(_shell, z.SourceId, _monitor.XamlRoot, z.ZoneId, true);
        var rename = new MenuFlyoutItem { Text = L10n.Get("Rename Zone") };
        rename.Click += async (_, _) => await RenameAsync();
        var clear = new MenuFlyoutItem { Text = L10n.Get("Clear Zone"), Foreground = new SolidColorBrush(Colors.IndianRed) };
        clear.Click += (_, _) =>
        {
            new StageZoneEditor(_shell.Studio).Clear(z.SourceId, z.ZoneId);
            // Resetting the key redraws right after the clear, without waiting for the timer.
            _lastKey = "";
            Refresh();
        };
        var menu = new MenuFlyout();
        menu.Items.Add(edit);
        menu.Items.Add(rename);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(clear);
        return menu;

        async System.Threading.Tasks.Task RenameAsync()
        {
            var editor = new StageZoneEditor(_shell.Studio);
            // The box is prefilled with the current name, or with the editor's suggested next name
            // when the zone has none.
            var box = new TextBox { Text = z.Name ?? editor.NextZoneName(z.SourceId), Width = 280 };
            var dialog = new ContentDialog
            {
                XamlRoot = _monitor.XamlRoot,
                Title = L10n.Get("Rename Zone"),
                Content = box,
                PrimaryButtonText = L10n.Get("Save"),
                CloseButtonText = L10n.Get("Cancel"),
                DefaultButton = ContentDialogButton.Primary,
            };
            // Only Save applies the rename; Cancel or closing the dialog leaves the zone
            // unchanged.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                editor.Rename(z.SourceId, z.ZoneId, box.Text);
                // The key is reset so the new name appears in the zone key and on screen at once.
                _lastKey = "";
                Refresh();
            }
        }
    }
}
