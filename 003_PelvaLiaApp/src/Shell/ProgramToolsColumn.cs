using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Companion;
using PelvaLia.Core.Creators;
using PelvaLia.Core.ViewModels.Streaming;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Platform;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Suite;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using GradientStop = Microsoft.UI.Xaml.Media.GradientStop;

namespace PelvaLia.App.Shell;

/// <summary>
/// The right end of the Program monitor's tool strip.
///
/// One lamp per thing the controller works with: the presenter, WordOnTop,
/// scripture on the air, Picture in Picture, and the drawing tools.
///
/// The ring is the only thing on a lamp that changes with its state: green
/// connected, red failed, white while the link is open, grey when nothing has
/// been tried.
/// </summary>
public sealed class ProgramToolsColumn : StackPanel
{
    private readonly AppHost _host;
    private readonly Lamp _presenter;
    private readonly Lamp _wordOnTop;
    private readonly Lamp _scripture;
    private readonly Lamp _pip;
    private readonly Lamp _inkColor;
    private readonly Lamp _inkWidth;
    private readonly Lamp _eye;
    private readonly Ellipse _inkDot;
    private readonly FontIcon _eyeIcon;
    /// Preference key: whether the Program monitor shows its overlays.
    /// It only affects this window, not the program itself.
    public const string ShowsMonitorOverlaysKey = "programMonitorShowsOverlays";
    private readonly Button _gauge;
    private readonly FontIcon _gaugeIcon;

    public ProgramToolsColumn(AppHost host, Microsoft.UI.Xaml.UIElement zonesKey)
    {
        _host = host;
        Spacing = 6;
        HorizontalAlignment = HorizontalAlignment.Stretch;

        // Under the group above it, which is on its own line.
        Children.Add(zonesKey);

        // Kept as a field so Refresh can repaint the chosen colour inside the lamp.
        _inkDot = new Ellipse { Width = 12, Height = 12 };
        _eyeIcon = new FontIcon { FontSize = 12, Foreground = new SolidColorBrush(Colors.White) };

        // Above the lamps, on its own, because it is a property of the whole control room rather than of anything on it.
        _gaugeIcon = new FontIcon
        {
            Glyph = "\uEC4A", // Gauge (Segoe Fluent "gauge"): reads as the meter's own face.
            FontSize = 17,
        };
        // IconFont must be defined in the application resources, because every icon lamp casts it.
        _gaugeIcon.FontFamily = (FontFamily)Application.Current.Resources["IconFont"];
        _gauge = new Button
        {
            Content = _gaugeIcon,
            Padding = new Thickness(0),
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 8, 8, 10)),
            BorderBrush = new SolidColorBrush(Colors.Black),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
        };
        var gaugeMenu = new MenuFlyout();
        // The menu lists the modes in this order.
        foreach (PreviewPowerMode m in new[]
        {
            PreviewPowerMode.Off, PreviewPowerMode.Low,
            PreviewPowerMode.Med, PreviewPowerMode.High,
        })
        {
            var item = new MenuFlyoutItem
            {
                Text = $"{L10n.Get(PreviewPowerModes.DisplayName(m))}"
                     + $"  ·  {PreviewPowerModes.FrameRate(m)} fps",
            };
            // foreach gives each iteration its own m, so each item sets its own mode.
            item.Click += (_, _) =>
            {
                _host.Studio.Settings.PreviewPowerMode = m;
                // Settings are changed in place, then announced, then the gauge colour and tooltip
                // are redrawn.
                _host.Studio.SettingsChanged();
                Refresh();
            };
            gaugeMenu.Items.Add(item);
        }
        _gauge.Flyout = gaugeMenu;
        Children.Add(_gauge);

        // Each with its own mark, falling back to a glyph or a letter when the
        // image is missing.
        UIElement presenterMark = LampImage("lampSnapPresenter.png")
            ?? new FontIcon { Glyph = "\uEC4F", FontSize = 13, Foreground = new SolidColorBrush(Colors.White) };
        _presenter = new Lamp(presenterMark);
        _presenter.Click += (_, _) => TogglePresenter();
        UIElement wotMark = LampImage("lampWordOnTop.png")
            ?? new TextBlock { Text = "W", FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White) };
        _wordOnTop = new Lamp(wotMark);
        _wordOnTop.Click += (_, _) => ToggleWordOnTop();
        _scripture = new Lamp(new FontIcon { Glyph = "\uE736", FontSize = 14, Foreground = new SolidColorBrush(Colors.White),
            FontFamily = (FontFamily)Application.Current.Resources["IconFont"] });
        // No Refresh after the command. The lamp catches up with the new setting on the next poll
        // tick.
        _scripture.Click += (_, _) => _host.Shell.Router.Execute("palette.ToggleScriptureAutoDetect");
        _pip = new Lamp(new FontIcon { Glyph = "\uE8A7", FontSize = 13, Foreground = new SolidColorBrush(Colors.White),
            FontFamily = (FontFamily)Application.Current.Resources["IconFont"] });
        _pip.Click += (_, _) => TogglePictureInPicture();

        // The colour and width lamps have no Click handler. The button opens their flyout on
        // click.
        _inkColor = new Lamp(_inkDot) { Flyout = ColorFlyout() };
        _inkWidth = new Lamp(new FontIcon
        {
            Glyph = "\uEDFB", FontSize = 12, Foreground = new SolidColorBrush(Colors.White),
            FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
        })
        { Flyout = WidthFlyout() };
        _eyeIcon.FontFamily = (FontFamily)Application.Current.Resources["IconFont"];
        _eye = new Lamp(_eyeIcon);
        _eye.Click += (_, _) =>
        {
            // An unset key counts as "showing", so the first click stores false and hides the
            // overlays.
            IPreferences p = _host.Studio.Preferences;
            p.SetBool(ShowsMonitorOverlaysKey,
                !p.GetBool(ShowsMonitorOverlaysKey, fallback: true));
            Refresh();
        };
        // PiP first: it acts on this monitor. The drawing tools come last.
        Children.Add(_pip);
        Children.Add(_presenter);
        Children.Add(_wordOnTop);
        Children.Add(_scripture);

        Children.Add(_inkColor);
        Children.Add(_inkWidth);
        Children.Add(_eye);

        // Hub state (presenter, WordOnTop, floating outputs) is read by polling once a second, not
        // observed. A change made elsewhere appears here within about a second.
        _poll.Tick += (_, _) => Refresh();
        // Refresh runs before the timer starts, so the first paint does not wait a full tick. The
        // timer stops on Unloaded so a removed strip does not keep refreshing.
        Loaded += (_, _) => { Refresh(); _poll.Start(); };
        Unloaded += (_, _) => _poll.Stop();
        _host.Shell.Level.Changed += Refresh;
    }

    /// <summary>
    /// The logo in the strip. Null where the image is missing, so the
    /// glyph or the letter behind it still shows rather than an empty square.
    /// </summary>
    private static UIElement? LampImage(string file)
    {
        // Images are looked up under Assets/Rail beside the executable. A missing file gives null,
        // so the glyph fallback is used.
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Rail", file);
        return File.Exists(path)
            ? new Image { Source = new BitmapImage(new Uri(path)), Width = 22, Height = 22 }
            : null;
    }

    private void Refresh()
    {
        // Runs every second, on level changes and after each click. Every lamp is recomputed from
        // current state rather than toggled, so repeated calls leave the strip unchanged.
        AppSettings settings = _host.Studio.Settings;

        PreviewPowerMode gaugeMode = settings.PreviewPowerMode;
        // The default arm covers High and any mode not listed, which all show red.
        _gaugeIcon.Foreground = new SolidColorBrush(gaugeMode switch
            {
                PreviewPowerMode.Off       => Windows.UI.Color.FromArgb(255, 48, 209, 88),
                PreviewPowerMode.Low       => Windows.UI.Color.FromArgb(255, 255, 214, 10),
                PreviewPowerMode.Med       => Windows.UI.Color.FromArgb(255, 255, 159, 10),
                _                          => Windows.UI.Color.FromArgb(255, 255, 69, 58),
            });
        ToolTipService.SetToolTip(_gauge,
            L10n.Get("Program Output FPS — %@", L10n.Get(PreviewPowerModes.DisplayName(gaugeMode))));
        // The gauge shows only at More level. Level.Changed triggers Refresh, so it appears and
        // hides with the level.
        _gauge.Visibility = _host.Shell.Level.IsVisible(ControlLevel.More)
            ? Visibility.Visible : Visibility.Collapsed;

        SnapPresenterBridgeState bridge = SnapPresenterHub.State;
        // Connected takes priority over Enabled. An enabled bridge that has not connected yet
        // shows red, including while it is still retrying.
        _presenter.Set(
            bridge.IsConnected ? LinkState.Connected : bridge.Enabled ? LinkState.Failed : LinkState.NotTried,
            bridge.IsConnected
                ? L10n.Get("SNAPPRESENTER — connected to %@. Song slides can trigger scenes, lower thirds and PTZ presets. Click to disconnect.", bridge.ConnectedAppName)
                : bridge.Enabled
                    ? L10n.Get("SNAPPRESENTER — trying to connect, but it isn't answering. Is SnapPresenter open on this PC? Click to stop trying.")
                    : L10n.Get("SNAPPRESENTER — not connected. When it is, the song slides running next door can trigger scenes, lower thirds and camera presets here. Click to switch the bridge on."));

        StudioConnectClient? cast = CompanionHub.StudioConnect;
        // A socket that is open but not yet identified shows as LinkOpen (white ring, no glow).
        // ConnectAttempted without a connection shows as Failed, so a search still under way is
        // already red.
        LinkState castLink = cast is null ? LinkState.NotTried
            : cast.IsConnected ? (cast.IsIdentified ? LinkState.Connected : LinkState.LinkOpen)
            : cast.ConnectAttempted ? LinkState.Failed
            : LinkState.NotTried;
        // Set still runs while the lamp is hidden, so the tooltip is current when a client
        // appears.
        _wordOnTop.Visibility = cast is null ? Visibility.Collapsed : Visibility.Visible;
        _wordOnTop.Set(castLink, castLink switch
        {
            LinkState.Connected => L10n.Get("WORDONTOP — connected. Scripture announced there appears on your program output. Click to disconnect."),
            LinkState.LinkOpen => L10n.Get("WORDONTOP — the network link is open, waiting for the app to identify itself. Click to disconnect."),
            LinkState.Failed => L10n.Get("WORDONTOP — tried to connect, but no WordOnTop answered on this network. Click to stop."),
            _ => L10n.Get("WORDONTOP — not connected. When it is, a scripture announced in WordOnTop appears on your program output by itself. Click to look for it on this network and connect."),
        }, false);

        // Shown when either the ministry or the presenter module is unlocked.
        bool scriptureAllowed = _host.Shell.ModuleUnlocked("ministry")
            || _host.Shell.ModuleUnlocked("snapPresenter");
        _scripture.Visibility = scriptureAllowed ? Visibility.Visible : Visibility.Collapsed;
        // On uses Connected, giving a green ring and glow. Off uses NotTried, giving a grey ring
        // and no glow.
        var autoDetect = settings.ScriptureAutoDetectEnabled;
        _scripture.Set(
            autoDetect ? LinkState.Connected : LinkState.NotTried,
            autoDetect
                ? L10n.Get("SCRIPTURE AUTO-DISPLAY — on. References the speaker reads are recognized and offered in the scripture strip above the program output. Click to turn it off.")
                : L10n.Get("SCRIPTURE AUTO-DISPLAY — off. Click to turn it on, so references the speaker reads are recognized and offered in the scripture strip above the program output."),
            autoDetect);

        // The lifted comparison makes pipOn false when External is null, so a missing output host
        // reads as "off" rather than throwing.
        var pipOn = OutputsHub.External?.FloatingCount > 0;
        _pip.Visibility = OutputsHub.External is null ? Visibility.Collapsed : Visibility.Visible;
        _pip.Set(pipOn ? LinkState.Connected : LinkState.NotTried,
            pipOn ? L10n.Get("Close the floating Program window") : L10n.Get("Open Program in a floating window"), pipOn);

        // Drawing. One gate for the row: without editing rights the whole row
        // is withdrawn.
        Boolean editing = _host.Studio.ProgramHighlightsUnlocked;
        // When editing is off, the block below is skipped and the hidden lamps keep stale values.
        // The next Refresh with editing on repaints them.
        foreach (Lamp l in new[] { _inkColor, _inkWidth, _eye })
        {
            l.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        }
        if (editing)
        {
            OverlayColor c = _host.Studio.Highlights.InkColor;
            _inkDot.Fill = new SolidColorBrush(ToColor(c));
            _inkColor.Set(LinkState.NotTried, L10n.Get("Drawing color — drag across the Program monitor away from text to draw on air."));
            _inkWidth.Set(LinkState.NotTried, L10n.Get("Drawing thickness — drag across the Program monitor away from text to draw on air."));
            // The fallback must match the one the eye click uses. Otherwise, on a fresh profile,
            // the icon and the first toggle would disagree.
            var showing = _host.Studio.Preferences.GetBool(ShowsMonitorOverlaysKey, fallback: true);
            _eyeIcon.Glyph = showing ? "\uE7B3" : "\uED1A"; // lit Eye, and the eye struck clean through
            // Dimmer when the overlays are hidden, so the off state reads at a glance.
            _eyeIcon.Opacity = showing ? 0.85 : 0.5;
            _eye.Set(LinkState.NotTried, showing
                ? L10n.Get("Hide the overlays on the Program monitor. Only this window changes; the program does not.")
                : L10n.Get("Show the overlays on the Program monitor."));
        }
    }

    private sealed class Lamp : Button
    {
        /// <summary>
        /// On or off for tools that live on the program picture. A ring and a
        /// light behind the glass: the ring reads clean at range, and the light
        /// of an on lamp reads as inside rather than around it.
        /// </summary>
        private readonly Ellipse _ring;
        private readonly Ellipse _glow;

        public Lamp(UIElement logo)
        {
            _ring = new Ellipse { StrokeThickness = 2.5, Width = 28, Height = 28 };

            // The lit bulb behind the glass. Sits under the logo, so it only
            // shows where the logo is transparent.
            _glow = new Ellipse { Width = 28, Height = 28, Opacity = 0.45 };

            // The face the ring and the light sit over: a light pool in
            // near-black, so the lit ring and the glow read as separate signals.
            var face = new Ellipse
            {
                Width = 28,
                Height = 28,
                Fill = new RadialGradientBrush
                {
                    Center = new Windows.Foundation.Point(0.5, 0.4),
                    GradientOrigin = new Windows.Foundation.Point(0.5, 0.4),
                    RadiusX = 0.55,
                    RadiusY = 0.55,
                    GradientStops =
                    {
                        new GradientStop { Color = Windows.UI.Color.FromArgb(255, 28, 28, 32), Offset = 0 },
                        new GradientStop { Color = Colors.Black, Offset = 1 },
                    },
                },
            };

            // Because this is glass, a sheen down the upper half.
            var bezel = new Ellipse
            {
                Width = 12,
                Height = 7,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
                IsHitTestVisible = false,
                Fill = new LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0, 0),
                    EndPoint = new Windows.Foundation.Point(0, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Windows.UI.Color.FromArgb(140, 255, 255, 255), Offset = 0 },
                        new GradientStop { Color = Windows.UI.Color.FromArgb(0, 255, 255, 255), Offset = 1 },
                    },
                },
            };

            // Only a FrameworkElement can be centred. Other elements keep their own alignment.
            if (logo is FrameworkElement f)
            {
                f.HorizontalAlignment = HorizontalAlignment.Center;
                f.VerticalAlignment = VerticalAlignment.Center;
            }
            // Child order is paint order: the face at the bottom, then the glow, the logo, the
            // ring, and the bezel sheen on top.
            Content = new Grid
            {
                Width = 28,
                Height = 28,
                Children = { face, _glow, logo, _ring, bezel },
            };
            Padding = new Thickness(0);
            Background = new SolidColorBrush(Colors.Transparent);
            BorderThickness = new Thickness(0);
            HorizontalAlignment = HorizontalAlignment.Center;
        }

        /// <summary>
        /// Mirrors the presenter panel's status dot: green connected, red when
        /// the link has failed, white while the link is open, default when
        /// nothing has been tried.
        /// </summary>
        public void Set(LinkState state, String tip, Boolean fill = false)
        {
            Windows.UI.Color ring = state switch
            {
                LinkState.Connected => Windows.UI.Color.FromArgb(255, 48, 209, 88),
                LinkState.Failed => Windows.UI.Color.FromArgb(255, 255, 69, 58),
                LinkState.LinkOpen => Colors.White,
                _ => Windows.UI.Color.FromArgb(178, 142, 142, 147), // secondaryLabel at 70%, over the near-black face
            };
            _ring.Stroke = new SolidColorBrush(ring);
            // The glow lights for Connected and Failed even when fill is false. Because WordOnTop
            // passes false, its LinkOpen state gets a ring only. Scripture and PiP pass fill equal
            // to Connected, so for them the glow and the green ring always agree.
            _glow.Fill = fill || state == LinkState.Failed || state == LinkState.Connected
                ? new SolidColorBrush(ring) : null;
            ToolTipService.SetToolTip(this, tip);
        }
    }

    private enum LinkState
    {
        NotTried = 0,
        Failed = 1,
        LinkOpen = 2,
        Connected = 3,
    }

    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };

    private static Windows.UI.Color ToColor(OverlayColor c)
    {
        // Each channel is clamped to 0–1, then scaled and rounded. For example, 0.23 × 255 = 58.65
        // → 59, 0.58 × 255 = 147.9 → 148, and 1.2 clamps to 255.
        Byte B(Double v) => (Byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
        return Windows.UI.Color.FromArgb(B(c.A), B(c.R), B(c.G), B(c.B));
    }

    /// <summary>
    /// Turning the output window into a floating picture-in-picture, and back.
    /// </summary>
    private void TogglePictureInPicture()
    {
        ExternalOutputs? external = OutputsHub.External;
        // The lamp is already collapsed in this case, so a click here does nothing.
        if (external is null)
        {
            return;
        }
        if (external.FloatingCount > 0)
        {
            external.CloseFloating();
        }
        else
        {
            external.OpenFloating();
        }
        Refresh();
    }

    /// <summary>
    /// A small palette of tested drawing colors rather than a full ARGB editor.
    ///
    /// Nine fixed swatches because these need to be recognizably alive on
    /// both light and dark programs; a freeform picker would let anyone select
    /// white against a white lower-third and lose the signal.
    /// </summary>
    private Flyout ColorFlyout()
    {
        var grid = new Grid { RowSpacing = 8, ColumnSpacing = 8 };
        // Three columns and three rows hold exactly the nine swatches.
        for (var c = 0; c < 3; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
        }
        var flyout = new Flyout();
        for (var i = 0; i < Swatches.Length; i++)
        {
            // Copied to a local so each button's handler keeps its own colour.
            var swatch = Swatches[i];
            var b = new Button
            {
                Width = 26,
                Height = 26,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(ToColor(swatch)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(150, 128, 128, 128)),
                BorderThickness = new Thickness(1),
            };
            b.Click += (_, _) =>
            {
                _host.Studio.Highlights.InkColor = swatch;
                // The flyout closes on a pick. The handler can refer to it because it was created
                // before the loop.
                flyout.Hide();
                Refresh();
            };
            // Row-major placement: swatch 4 (green) goes to row 1, column 1; swatch 8 (black) goes
            // to row 2, column 2.
            Grid.SetRow(b, i / 3);
            Grid.SetColumn(b, i % 3);
            grid.Children.Add(b);
        }
        flyout.Content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = L10n.Get("Drawing Color"), FontWeight = FontWeights.SemiBold },
                grid,
            },
        };
        return flyout;
    }

    private static readonly OverlayColor[] Swatches =
    {
        ProgramHighlights.Yellow,
        new OverlayColor(1, 0.23, 0.19), // red
        new OverlayColor(1, 0.58, 0.00), // orange
        new OverlayColor(0.20, 0.84, 0.29), // green
        new OverlayColor(0.20, 0.78, 1.00), // cyan
        new OverlayColor(0.04, 0.52, 1.00), // blue
        new OverlayColor(0.69, 0.32, 0.87), // violet
        new OverlayColor(1, 1, 1), // white
        new OverlayColor(0, 0, 0), // black
    };

    /// <summary>
    /// Line thickness for drawing on the program picture.
    /// </summary>
    private Flyout WidthFlyout()
    {
        ProgramHighlights h = _host.Studio.Highlights;
        // 0.002 to 0.030 in steps of 0.001 gives 29 positions.
        var slider = new Slider
        {
            Minimum = 0.002,
            Maximum = 0.030,
            StepFrequency = 0.001,
            Width = 180,
            Value = h.InkWidth,
        };
        // Each slider step writes straight to InkWidth while dragging.
        slider.ValueChanged += (_, e) => h.InkWidth = e.NewValue;
        var flyout = new Flyout
        {
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = L10n.Get("Line Thickness"), FontWeight = FontWeights.SemiBold },
                    slider,
                },
            },
        };
        // Shows the settings value, which may have moved since the last time.
        flyout.Opening += (_, _) => slider.Value = h.InkWidth;
        return flyout;
    }

    /// <summary>
    /// Switches the presenter bridge on or off, remembers the choice and
    /// restarts the bridge.
    /// </summary>
    private void TogglePresenter()
    {
        SnapPresenterBridgeState state = SnapPresenterHub.State;
        // The new value is stored in the state and the preference before Restart, so the restarted
        // bridge sees it. If Restart is unset, only the flag and the preference change.
        state.Enabled = !state.Enabled;
        _host.Studio.Preferences.SetBool("snapPresenterBridgeEnabled", state.Enabled);
        SnapPresenterHub.Restart?.Invoke();
        Refresh();
    }

    /// <summary>
    /// Click to look for WordOnTop on this network, or to stop looking for it.
    /// Connects to the first instance already discovered; otherwise asks for a
    /// connection and says that it is looking.
    /// </summary>
    private void ToggleWordOnTop()
    {
        StudioConnectClient? client = CompanionHub.StudioConnect;
        if (client is null)
        {
            return;
        }
        // Checked before the discovered list, so a click during a pending or failed attempt stops
        // it instead of starting a second connection. This is what the "Click to stop" tooltip
        // promises.
        if (client.IsConnected || client.ConnectAttempted)
        {
            client.Disconnect();
        }
        else if (client.DiscoveredInstances.Count > 0)
        {
            // With several instances on the network, the first one listed is used and no choice is
            // offered.
            client.Connect(client.DiscoveredInstances[0]);
        }
        else
        {
            client.RequestConnection();
            _host.Shell.ShowTransient(L10n.Get("Looking for WordOnTop on this network…"));
        }
        Refresh();
    }
}
