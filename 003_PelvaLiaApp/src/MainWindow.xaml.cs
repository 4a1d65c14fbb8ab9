/*
 * The main studio window places itself from saved preferences, lays out the deck (program tools,
 * the collapsible schedule, cameras and guests sections, the audio column and a status ribbon) and
 * keeps it in step with the studio, the license and the shell view model. Events from those
 * sources are marshalled through DispatcherQueue.TryEnqueue before they touch any control.
 * Keyboard input reaches the shell command router through two paths: accelerators built from the
 * menu model and a preview key handler. Both paths stand down while the license gate is visible.
 * The _dialogOpen flag keeps this window's dialogs from overlapping. Closing is cancelled until
 * the user confirms, and then the window saves placement, stops timers, flushes settings and shuts
 * the host down before the application exits.
 */
using System.Collections.ObjectModel;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Platform;
using PelvaLia.App.Shell;
using PelvaLia.App.Theme;
using PelvaLia.Core.Licensing;
using PelvaLia.App.Views;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;
using Windows.Graphics;
using WinRT.Interop;

namespace PelvaLia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opened by the help.website, help.support and suite.support commands through OpenUrl.
    /// </summary>
    private const string SupportUrl = "https://studio-vendor.example/pelvalia/support/";
    /// <summary>
    /// Opened by the help.privacy command.
    /// </summary>
    private const string PrivacyUrl = "https://studio-vendor.example/privacy";

    /// <summary>
    /// Re-read from the host at each access rather than cached in a field.
    /// </summary>
    private ShellViewModel Vm => _host.Shell;

    private readonly AppHost _host;
    private readonly nint _hwnd;
    /// <summary>
    /// Receives the studio's notifications through _host.Notifier and is told about foreground and
    /// activation changes in OnActivated.
    /// </summary>
    private readonly AttentionService _attention;
    private readonly MenuBarBuilder _menus;
    /// <summary>
    /// Samples process memory for the title bar; stopped in ConfirmQuitAsync.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _memoryTimer;
    /// <summary>
    /// Triggers the periodic license re-check; stopped in ConfirmQuitAsync.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _licenseTimer;
    /// <summary>
    /// Stays null when the icon file is absent or creation throws, so every use goes through the
    /// null-conditional operator.
    /// </summary>
    private NotifyIcon? _icon;
    /// <summary>
    /// Assigned in the constructor before SetupRibbon first calls ApplyRibbon; the null-forgiving
    /// initializer only satisfies the nullable check.
    /// </summary>
    private StatusRibbonPlacement _ribbon = null!;
    // -- Arrangement ------------------------------------------------------------
    private LayoutOption? _appliedLayout;
    /// <summary>
    /// Starts at 0 while the applied scale is always clamped to at least 0.8, so the first
    /// ApplyLayout call can never match and always reflows.
    /// </summary>
    private double _appliedScale;
    /// <summary>
    /// CameraStrip's default content. RefreshCameras only fills it while it is still
    /// CameraStrip.Content, so a component that places its own content through
    /// ShellSlots.CameraStrip takes over the strip.
    /// </summary>
    private readonly Border _defaultStripHolder = new();
    /// <summary>
    /// Preference key for the memory sampling period in seconds; the constructor reads it with a
    /// default of 5 and a floor of 1.
    /// </summary>
    private const string MemoryRefreshSecondsKey = "shell.memoryRefreshSeconds";
    /// <summary>
    /// True while a menu rebuild is already queued, so bursts of change notifications cause one
    /// rebuild.
    /// </summary>
    private bool _menuDirty;
    /// <summary>
    /// Set once the user has confirmed quitting, so the next Closing event passes through instead
    /// of asking again.
    /// </summary>
    private bool _quitConfirmed;
    /// <summary>
    /// True while a ContentDialog from this window is showing. WinUI allows only one open
    /// ContentDialog per XamlRoot, so the callers return early instead of opening a second one.
    /// </summary>
    private bool _dialogOpen;
    /// <summary>
    /// Built the first time the license becomes unusable and kept for later locks.
    /// </summary>
    private LicenseView? _gateView;

    public MainWindow(AppHost host)
    {
        _host = host;
        // Every named element used below exists only after InitializeComponent.
        InitializeComponent();
        // The native handle is needed for DPI, the attention service, secondary window z-order,
        // the notification icon and BringToFront.
        _hwnd = WindowNative.GetWindowHandle(this);

        Title = L10n.Get("PelvaLia");
        TitleText.Text = L10n.Get("PelvaLia");

        // One bar, the window's color: title text on the left, controls on the right.
        ExtendsContentIntoTitleBar = true;
        // With content extended into the title bar, TitleBar becomes the drag region.
        SetTitleBar(TitleBar);
        // Transparent caption button backgrounds let the minimize, maximize and close buttons sit
        // on the window's own color in both active and inactive states.
        AppWindow.TitleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        // GetDpiForWindow reports 96 at 100% scaling, so 144 DPI gives a scale of 1.5.
        double dpiScale = NativeMethods.GetDpiForWindow(_hwnd) / 96.0;
        // RightInset is in physical pixels, and dividing by the scale converts it to the effective
        // pixels XAML uses. At 1.5, an inset of 207 pixels reserves a 138-wide column for the
        // caption buttons.
        InsetColumn.Width = new GridLength(AppWindow.TitleBar.RightInset / dpiScale);

        // Place the window before anything renders sized to it.
        ApplyPlacement(dpiScale);

        // Dark / light / white reaches the window now, and every later change reaches it through the
        // notification rather than by this window reading settings itself.
        ApplyAppearance();
        // The handler may run on another thread, so the reapply is queued onto the window's
        // dispatcher.
        Vm.AppearanceChanged += () => DispatcherQueue.TryEnqueue(ApplyAppearance);

        // Publishes the shell's Level service as static state before the slots are assigned and
        // menus are built.
        ControlLevelGate.Service = Vm.Level;
        AssignSlots();

        Tray.Initialize(Vm);
        ShellSlots.Shell = Vm;
        // Settings are read through a delegate, so each alert sees whatever settings object the
        // studio holds at that moment.
        _attention = new AttentionService(_hwnd, () => _host.Studio.Settings);
        // Capturing means recording or broadcasting, read at each alert.
        _attention.IsCapturing = () => _host.Studio.Recording?.IsRecording == true || _host.Studio.Broadcast?.IsBroadcasting == true;
        // Studio notifications are routed to the attention service from here on.
        _host.Notifier.Target = _attention;
        Activated += OnActivated;

        // The builder gets a getter and a setter for the language, so its language menu reads and
        // changes the host's current language directly.
        _menus = new MenuBarBuilder(Vm, Menu, () => _host.CurrentLanguage, _host.SetLanguage);
        // Router changes and secondary window changes both funnel into MarkMenuDirty, which
        // coalesces them into one queued rebuild.
        Vm.Router.Changed += MarkMenuDirty;
        Vm.PropertyChanged += OnShellChanged;
        RegisterCommands();
        RegisterAccelerators();
        // The first menu build happens after the commands and accelerators above are registered.
        _menus.Rebuild();

        // Must exist before SetupRibbon, whose ApplyRibbon call reads the floating state and
        // offsets.
        _ribbon = new StatusRibbonPlacement(_host.Preferences);
        BuildStatusStrings();
        SetupGlobe();
        SetupRibbon();
        SetupSections();
        // Secondary windows keep z-order to this one.
        SecondaryWindows.Attach(_hwnd, _host.Preferences.GetBool("keepMainWindowOnBottom", true));
        SecondaryWindows.Changed += MarkMenuDirty;

        // The new cameras appear in the window immediately, not at the next launch. Changes may be
        // raised off the UI thread; the window only changes on its own.
        _host.Studio.Cameras.CollectionChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(RefreshCameras);

        // Lets a component that supplies its own camera content report a different count for the
        // Cameras header.
        ShellSlots.CameraCountChanged += () => DispatcherQueue.TryEnqueue(RefreshCameras);

        // Any studio property change refreshes the ribbon, the layout and the guest count.
        // ApplyLayout returns early unless the layout option or font scale changed, so unrelated
        // properties cost little there.
        _host.Studio.PropertyChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(() => { RefreshRibbon(); ApplyLayout(); RefreshGuestsCount(); });

        // A changed alarm lands here.
        _host.Studio.OperatorAlarmsChanged += () =>
            DispatcherQueue.TryEnqueue(RefreshAlarm);

        // Initial paint of the state that the handlers above only update on later changes.
        RefreshCameras();
        RefreshRibbon();
        ApplyLayout();

        // Preview events on Root see keys before the focused control handles them, which lets
        // OnPreviewKeyDown decide whether a key is a command.
        Root.PreviewKeyDown += OnPreviewKeyDown;
        Root.PreviewKeyUp += OnPreviewKeyUp;
        // Window.SizeChanged reports effective pixels, the same unit ApplyPlacement stores into
        // WindowWidth.
        SizeChanged += (_, e) => Vm.WindowWidth = e.Size.Width;

        // Handling AppWindow.Closing lets OnClosing cancel the close and ask first.
        AppWindow.Closing += OnClosing;

        // License — gated before anything works.
        _host.License.Changed += () => DispatcherQueue.TryEnqueue(ApplyLicenseGate);
        // Applied at once so the gate covers the deck before any timer or status action can run.
        ApplyLicenseGate();

        // Memory in the title bar, updated at a timer rather than on every paint.
        _memoryTimer = Root.DispatcherQueue.CreateTimer();
        // How often the memory figure is sampled.
        _memoryTimer.Interval = TimeSpan.FromSeconds(
            Math.Max(1, _host.Preferences.GetDouble(MemoryRefreshSecondsKey, 5)));
        _memoryTimer.Tick += (_, _) => RefreshMemory();
        _memoryTimer.Start();
        RefreshMemory();

        // License check on the interval set in Settings → License → Plan.
        _licenseTimer = Root.DispatcherQueue.CreateTimer();
        // Read once at construction, so a changed plan interval applies to timers created after
        // it.
        _licenseTimer.Interval = LicensePlanSettings.Current(_host.Preferences).RecheckInterval;
        _licenseTimer.Tick += async (_, _) => await RefreshLicenseAsync();
        _licenseTimer.Start();
        // Both tasks are started without awaiting; each one catches and logs its own exceptions.
        _ = RefreshLicenseAsync();
        _ = RefreshTrialLengthAsync();

        // Notification area
        TryCreateNotifyIcon();

        // Ready last.
        ShellSlots.Root = Root;
        // Raised only after Root is published and every slot, handler and timer above is in place.
        ShellSlots.RaiseReady();
    }

    /// <summary>
    /// Converts a WinRT rectangle into the Core placement type.
    /// </summary>
    private static FrameRect Rect(RectInt32 r) => new(r.X, r.Y, r.Width, r.Height);

    /// <summary>
    /// Restores the last saved frame clamped against every display's work area, or centres a
    /// default size on the primary display, then applies minimum size and the maximized state.
    /// </summary>
    private void ApplyPlacement(double scale)
    {
        IPreferences p = _host.Preferences;
        FrameRect primary = Rect(DisplayArea.Primary.WorkArea);
        IReadOnlyList<DisplayArea> all = DisplayArea.FindAll();
        var areas = new List<FrameRect>(all.Count);
        for (int i = 0; i < all.Count; i++) areas.Add(Rect(all[i].WorkArea));

        // First launch has nothing to restore.
        bool saved = p.GetString("mainWindow.width") is not null;
        // The default 1400×800 is in effective pixels and is scaled to physical ones, so at 1.5
        // the first window is 2100×1200 centred on the primary work area.
        FrameRect frame = !saved
            ? WindowPlacement.Centered(primary, (int)(1400 * scale), (int)(800 * scale))
            : WindowPlacement.Restore(p, primary, areas);
        AppWindow.MoveAndResize(new RectInt32(frame.X, frame.Y, frame.Width, frame.Height));

        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            // The minimum size of 1000×680 is scaled the same way, giving 1500×1020 physical
            // pixels at 1.5.
            op.PreferredMinimumWidth  = (int)(1000 * scale);
            op.PreferredMinimumHeight = (int)(680 * scale);
            // Maximizing after MoveAndResize leaves the restored rectangle in place for when the
            // user unmaximizes.
            if (WindowPlacement.WasMaximized(p)) op.Maximize();
        }

        // The frame is in physical pixels, so dividing by the scale gives the effective width the
        // view model works in.
        Vm.WindowWidth = frame.Width / scale;
    }

    /// <summary>
    /// Only an overlapped presenter in the restored or maximized state is saved; minimized and
    /// full-screen windows leave the stored placement as it was.
    /// </summary>
    private void SavePlacement()
    {
        // Maximized is stored beside the rect, not instead of it, so unmaximizing has something to
        // restore rather than a full-screen window.
        if (AppWindow.Presenter is OverlappedPresenter op && op.State == OverlappedPresenterState.Restored)
        {
            PointInt32 p = AppWindow.Position;
            SizeInt32 s = AppWindow.Size;
            WindowPlacement.Save(_host.Preferences, new FrameRect(p.X, p.Y, s.Width, s.Height), maximized: false);
        }
        else if (AppWindow.Presenter is OverlappedPresenter maximized && maximized.State == OverlappedPresenterState.Maximized)
        {
            WindowPlacement.SaveMaximized(_host.Preferences);
        }
    }

    private void ApplyAppearance()
    {
        // Both values come from the studio settings on each call, so the latest choice wins.
        var s = _host.Studio.Settings;
        ThemeApplier.Apply(s.UiStyle, s.ThemeAppearance);
        // The theme computed by ThemeApplier is applied to Root so every element below it follows.
        Root.RequestedTheme = ThemeApplier.ElementTheme;
    }

    // -- Arrangement ------------------------------------------------------------

    private void AssignSlots()
    {
        // Publishes the named containers through ShellSlots so other components can fill them.
        ShellSlots.ScriptureStrip  = ScriptureStrip;
        ShellSlots.ProgramTools    = ProgramTools;
        ShellSlots.VideoTransport  = VideoTransport;
        ShellSlots.BasicFixIt      = BasicFixIt;
        ShellSlots.ActionSchedule  = ActionSchedule;
        ShellSlots.CameraStrip     = CameraStrip;
        ShellSlots.Guests          = Guests;
        ShellSlots.AudioColumn     = AudioColumn;

        // A strip with no content takes no room.
        foreach (ContentControl strip in new[] { ScriptureStrip, VideoTransport, BasicFixIt })
        {
            // The callback runs only when Content changes, not at registration, so it governs
            // visibility from the first later assignment on.
            strip.RegisterPropertyChangedCallback(ContentControl.ContentProperty, (_, _) =>
                strip.Visibility = strip.Content is null ? Visibility.Collapsed : Visibility.Visible);
        }

        CameraStrip.Content = _defaultStripHolder;
        // AudioColumn starts with an invisible empty TextBlock until another component replaces
        // it.
        AudioColumn.Content = new TextBlock { Text = "", Opacity = 0 };
    }

    /// <summary>
    /// Sets the localized labels and tooltips, and moves the zones toggle into a ProgramToolsColumn
    /// while it is still ProgramTools' direct content.
    /// </summary>
    private void BuildStatusStrings()
    {
        ZonesLabel.Text = L10n.Get("Zones");
        ToolTipService.SetToolTip(ZonesToggle, L10n.Get("Show stage zone overlay on Program Output"));
        ZonesToggle.IsChecked = _host.Studio.Settings.ShowStageZoneOverlay;
        AudioLabel.Text = L10n.Get("Audio");
        // Content is cleared first because a UIElement can have only one parent: ZonesToggle must
        // leave ProgramTools before the new column can host it.
        if (ReferenceEquals(ProgramTools.Content, ZonesToggle))
        {
            ProgramTools.Content = null;
            ProgramTools.Content = new ProgramToolsColumn(_host, ZonesToggle);
        }
        ScheduleTitle.Text = L10n.Get("Action Schedule");
        CamerasTitle.Text = L10n.Get("Cameras");
        GuestsTitle.Text = L10n.Get("Guests");
        RefreshGuestsCount();
        VersionText.Text = Vm.VersionText;
        BuildText.Text = Vm.BuildText;
        ProgramMonitor.EmptyMessage = L10n.Get("Click play to activate a scene");
        ToolTipService.SetToolTip(Ribbon, L10n.Get("What the studio is doing. Drag to move it; right-click to dock it back."));
    }

    // -- Collapsible sections --
    private string SectionKey(string tag) => "shell.section." + tag;
    /// <summary>
    /// With no stored choice, only the cameras section is open, so a fresh install shows Cameras
    /// expanded and Schedule and Guests collapsed.
    /// </summary>
    private bool SectionOpen(string tag) => _host.Preferences.GetBool(SectionKey(tag), tag == "cameras");

    private void SetupSections() => ApplySections();

    /// <summary>
    /// Reads all three stored states and sets each section's chevron and body visibility to match.
    /// </summary>
    private void ApplySections()
    {
        bool schedule = SectionOpen("schedule");
        bool cameras  = SectionOpen("cameras");
        bool guests   = SectionOpen("guests");
        ScheduleChevron.Glyph = schedule ? "\uE70D" : "\uE76C";   // ChevronDown / ChevronRight
        CamerasChevron.Glyph  = cameras  ? "\uE70D" : "\uE76C";
        GuestsChevron.Glyph   = guests   ? "\uE70D" : "\uE76C";
        ActionSchedule.Visibility = schedule ? Visibility.Visible : Visibility.Collapsed;
        CameraStrip.Visibility    = cameras  ? Visibility.Visible : Visibility.Collapsed;
        Guests.Visibility         = guests   ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSectionClick(object sender, RoutedEventArgs e)
    {
        // The section is identified by the sender's string Tag; a sender without one is ignored.
        if (sender is not FrameworkElement { Tag: string tag }) return;
        // Stores the inverse of the current state, so the preference stays the single source that
        // ApplySections reads.
        _host.Preferences.SetBool(SectionKey(tag), !SectionOpen(tag));
        ApplySections();
    }

    private void OnZonesClick(object sender, RoutedEventArgs e)
    {
        // Writes the toggle into the studio settings and then announces the change through
        // SettingsChanged.
        _host.Studio.Settings.ShowStageZoneOverlay = ZonesToggle.IsChecked == true;
        _host.Studio.SettingsChanged();
    }

    // -- Guests header count (connected cameras) --
    private void RefreshGuestsCount()
    {
        // Before the guest service exists, the header shows "(0)".
        var guests = _host.Studio.GuestsIfCreated;
        if (guests is null) { GuestsCount.Text = "(0)"; return; }
        // Subscribes only when the service instance differs from the last one hooked, so one
        // service never gets a second handler.
        if (!ReferenceEquals(_guestsHooked, guests))
        {
            _guestsHooked = guests;
            // Subscribed once per service, so switching rooms can repoint it.
            guests.Changed += () => DispatcherQueue.TryEnqueue(RefreshGuestsCount);
        }
        // Counts connected guests only, so 3 connected out of 5 listed shows "(3)".
        GuestsCount.Text = $"({guests.Directory.Guests.Count(g => g.IsConnected)})";
    }
    /// <summary>
    /// The guest service instance that RefreshGuestsCount last subscribed to.
    /// </summary>
    private Core.Guests.RemoteGuestService? _guestsHooked;

    private void RefreshCameras()
    {
        ObservableCollection<CameraEntry> cameras = _host.Studio.Cameras;
        // A count supplied through ShellSlots wins over the collection's; with none supplied and 4
        // cameras, the header shows "(4)".
        CamerasCount.Text = $"({ShellSlots.CameraCount ?? cameras.Count})";

        if (!ReferenceEquals(CameraStrip.Content, _defaultStripHolder)) return;   // a host has taken it

        // An empty collection shows a single "No Sources" line instead of tiles.
        if (cameras.Count == 0)
        {
            _defaultStripHolder.Child = new TextBlock
            {
                Text = L10n.Get("No Sources"),
                Margin = new Thickness(8),
                Foreground = (Brush)Application.Current.Resources["InkSecondaryBrush"],
                TextWrapping = TextWrapping.NoWrap,
            };
            return;
        }

        // The whole strip is rebuilt on each call: one themed tile per camera with its display
        // name along the bottom edge.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (CameraEntry camera in cameras)
        {
            var tile = new Grid
            {
                Width = (double)Application.Current.Resources["CameraTileWidth"],
                Height = (double)Application.Current.Resources["CameraTileHeight"],
                Background = (Brush)Application.Current.Resources["RecessBrush"],
                CornerRadius = (CornerRadius)Application.Current.Resources["TileRadius"],
            };
            tile.Children.Add(new TextBlock
            {
                Text = camera.DisplayName,
                Style = (Style)Application.Current.Resources["ShellMono"],
                Margin = new Thickness(8),
                VerticalAlignment = VerticalAlignment.Bottom,
                Foreground = (Brush)Application.Current.Resources["InkBrush"],
            });
            panel.Children.Add(tile);
        }
        // The row scrolls horizontally only, so a long camera list never grows the strip's height.
        _defaultStripHolder.Child = new ScrollViewer
        {
            Content = panel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
        };
    }

    private void RefreshRibbon()
    {
        // Forced visible on every refresh, and the alarm is re-evaluated along with the scene and
        // capture text.
        Ribbon.Visibility = Visibility.Visible;
        RefreshAlarm();
        StudioScene? scene = _host.Studio.ActiveScene;
        // A null or empty scene name falls back to "Nothing on air".
        OnAirText.Text = scene?.Name is { Length: > 0 } n ? n : L10n.Get("Nothing on air");
        // The dot's brush depends only on whether a scene is active, not on its name.
        OnAirDot.Fill = (Brush)Application.Current.Resources[scene is null ? "InkTertiaryBrush" : "StatusLiveBrush"];
        TransientText.Text = Vm.TransientMessage;
        CaptureText.Text = Vm.CaptureStateText;
    }

    // -- Alarm ----------------------------------------------------------------

    private Border? _alarm;
    private TextBlock? _alarmIcon;
    private TextBlock? _alarmText;
    private TextBlock? _alarmAction;
    private DropDownButton? _alarmUseInstead;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _alarmPulse;
    private bool _alarmPulseHigh;

    /// Silence outranks a disconnected camera; with neither, the alarm is hidden.
    private void RefreshAlarm()
    {
        var studio = _host.Studio;
        bool silent = studio.AudioSilentTooLong;
        string? warning = studio.DisconnectedDeviceWarning;
        // With neither condition present, the alarm is hidden and its pulse stopped; it is not
        // built just to be hidden.
        if (!silent && warning is null)
        {
            if (_alarm is not null) _alarm.Visibility = Visibility.Collapsed;
            _alarmPulse?.Stop();
            return;
        }

        // Built on first need and reused afterward.
        EnsureAlarm();
        _alarm!.Visibility = Visibility.Visible;
        if (silent)
        {
            _alarmIcon!.Text = "\uE74F";
            _alarmText!.Text = L10n.Get("NO AUDIO — nothing is reaching the recording or the stream");
            _alarmAction!.Text = L10n.Get("Open the Audio Mixer");
            ToolTipService.SetToolTip(_alarm, L10n.Get("Nothing has reached the recording or the stream for several seconds. It can be a muted mix, a fader at the bottom, a dead desk feed or a stopped audio engine — the Audio Mixer says which. Click to open it. How long the studio waits before saying this is in Settings › Audio."));

            // The fallback menu is rebuilt on every refresh, so it lists the studio's current
            // candidates.
            IReadOnlyList<(Guid, string)> candidates = studio.AudioFallbackCandidates();
            var menu = new MenuFlyout();
            foreach ((Guid id, string name) in candidates)
            {
                var item = new MenuFlyoutItem { Text = name };
                item.Click += (_, _) =>
                {
                    studio.UseAudioInstead(id);
                    // Silence is re-evaluated right after the switch, so the alarm can clear
                    // without waiting for the next check.
                    studio.EvaluateAudioSilence();
                };
                menu.Items.Add(item);
            }
            _alarmUseInstead!.Flyout = menu;
            // The button is hidden when the studio has no candidates to offer.
            _alarmUseInstead.Visibility = candidates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The Tag records which alarm is showing; PaintAlarm and the Tapped handler read it.
            _alarm.Tag = "noAudio";
            _alarm.BorderBrush = (Brush)Application.Current.Resources["StatusErrorBrush"];
            // Only silence pulses; the disconnect branch below stops the timer.
            _alarmPulse!.Start();
            PaintAlarm();
            return;
        }

        _alarmIcon!.Text = "\uE7BA";
        // The studio's warning text is shown as given.
        _alarmText!.Text = warning;
        _alarmAction!.Text = L10n.Get("Dismiss");
        ToolTipService.SetToolTip(_alarm, L10n.Get("A camera in use just disconnected. Reconnecting it clears this automatically; click to dismiss it instead."));
        _alarmUseInstead!.Visibility = Visibility.Collapsed;
        _alarm.Tag = "disconnect";
        _alarm.BorderBrush = (Brush)Application.Current.Resources["StatusWarningBrush"];
        _alarmPulse!.Stop();
        PaintAlarm();
    }

    /// Silence pulses between two strengths of red; a disconnect is a steady amber.
    private void PaintAlarm()
    {
        // Called by the pulse timer as well, so it does nothing before the alarm exists.
        if (_alarm is null) return;
        bool silence = Equals(_alarm.Tag, "noAudio");
        Windows.UI.Color c = silence
            ? Windows.UI.Color.FromArgb(0xFF, 0xD7, 0x26, 0x26)    // StatusErrorBrush
            : Windows.UI.Color.FromArgb(0xFF, 0xF5, 0x8A, 0x07);   // StatusWarningBrush
        // Silence alternates between two alpha values on each pulse tick, while a disconnect keeps
        // a single fixed alpha.
        c.A = (byte)(silence ? (_alarmPulseHigh ? 0xD9 : 0x8C) : 0xC8);
        _alarm.Background = new SolidColorBrush(c);
    }

    private void EnsureAlarm()
    {
        // Builds the alarm once; later calls return at once.
        if (_alarm is not null) return;

        var onAccent = new SolidColorBrush(Colors.White);
        _alarmIcon = new TextBlock { FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons"), FontSize = 12, Foreground = onAccent, VerticalAlignment = VerticalAlignment.Center };
        _alarmText = new TextBlock { FontSize = 11.5, FontWeight = Microsoft.UI.Text.FontWeights.Black, Foreground = onAccent, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _alarmAction = new TextBlock { FontSize = 10.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = onAccent, VerticalAlignment = VerticalAlignment.Center };
        _alarmUseInstead = new DropDownButton
        {
            Content = L10n.Get("Use Instead"),
            FontSize = 10.5,
            Padding = new Thickness(6, 0, 6, 0),
            MinHeight = 20,
            Foreground = onAccent,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x32, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(_alarmUseInstead, L10n.Get("Switch the program sound to another source that is already carrying audio — mainly a camera's own microphone — and unmute it immediately. No further step is needed."));

        // Four columns: the icon, the text taking the remaining width and trimmed with an
        // ellipsis, the Use Instead button and the action label.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_alarmText, 1);
        Grid.SetColumn(_alarmUseInstead, 2);
        Grid.SetColumn(_alarmAction, 3);
        grid.Children.Add(_alarmIcon); grid.Children.Add(_alarmText); grid.Children.Add(_alarmUseInstead); grid.Children.Add(_alarmAction);

        _alarm = new Border
        {
            Height = 26,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.5),
            Child = grid,
        };
        // It is a Border with a tap handler, not a Button, so the surface gets the name here.
        AutomationProperties.SetName(_alarm, L10n.Get("Alarm"));
        // The handler reads the Tag at tap time, so one handler serves both alarm kinds.
        _alarm.Tapped += (_, e) =>
        {
            // Taps that land inside the Use Instead button are left to it, so opening its flyout
            // does not also trigger the alarm's own action.
            if (e.OriginalSource is DependencyObject src && IsInside(src, _alarmUseInstead)) return;
            // No audio opens the Audio Mixer; a disconnect warning is dismissed by clearing it in
            // the studio.
            if (Equals(_alarm.Tag, "noAudio")) Vm.Tray.Present(TraySurface.AudioMixer());
            else _host.Studio.SetDisconnectedDeviceWarning(null);
        };

        _alarmPulse = Root.DispatcherQueue.CreateTimer();
        // Each tick flips between the two strengths, so one full high-low cycle takes 1.1 seconds.
        _alarmPulse.Interval = TimeSpan.FromSeconds(0.55);
        _alarmPulse.Tick += (_, _) =>
        {
            _alarmPulseHigh = !_alarmPulseHigh;
            PaintAlarm();
        };

        // The alarm joins RibbonSlot beside whatever is already there.
        RibbonSlot.Children.Add(_alarm);
    }

    /// <summary>
    /// Walks visual parents upward from d and reports whether container is reached, counting d
    /// itself.
    /// </summary>
    private static bool IsInside(DependencyObject d, DependencyObject container)
    {
        for (var c = d; c != null; c = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(c))
            if (ReferenceEquals(c, container)) return true;
        return false;
    }

    private void RefreshMemory()
    {
        // One sample drives the text and the color band, so the two always agree.
        double mb = TitleStatus.PrivateMegabytes();
        MemoryText.Text = TitleStatus.Memory(mb);
        // The warning and error bands get their status brushes; every other band uses the preview
        // brush.
        MemoryText.Foreground = TitleStatus.Band(mb) switch
        {
            MemoryBand.Warning => (Brush)Application.Current.Resources["StatusWarningBrush"],
            MemoryBand.Error   => (Brush)Application.Current.Resources["StatusErrorBrush"],
            _                  => (Brush)Application.Current.Resources["StatusPreviewBrush"],
        };
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the switch runs inside the queued callback.
    /// </summary>
    private void OnShellChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(ShellViewModel.TransientMessage):
                    ProgramMonitor.ShowToast(Vm.TransientMessage);
                    RefreshRibbon();
                    break;
                case nameof(ShellViewModel.CaptureStateText):
                case nameof(ShellViewModel.OnAirText):
                    RefreshRibbon();
                    break;
                case nameof(ShellViewModel.IsPaletteOpen):
                    SetPalette(Vm.IsPaletteOpen);
                    break;
                case nameof(ShellViewModel.GetReadyNeedsAttention):
                    // Only the change to true alerts; a change back to false does nothing here.
                    if (Vm.GetReadyNeedsAttention) _attention.GetReadyNeedsAttention();
                    break;
            }
        });
    }

    // -- Globe ----------------------------------------------------------------

    private void SetupGlobe()
    {
        // The tooltip names the current language and is updated whenever the globe menu changes
        // it.
        ToolTipService.SetToolTip(GlobeButton, MenuBarBuilder.LanguageTooltip(_host.CurrentLanguage));
        AutomationProperties.SetName(GlobeButton, L10n.Get("Language"));   // it is a glyph; its tooltip names the current language
        // The flyout starts empty and is refilled on each click with the current language passed
        // in, so it reflects changes made elsewhere, such as through the menu bar.
        GlobeButton.Flyout = new MenuFlyout();
        GlobeButton.Click += (_, _) =>
        {
            if (GlobeButton.Flyout is not MenuFlyout flyout) return;
            flyout.Items.Clear();
            MenuBarBuilder.FillLanguages(flyout.Items, "language.globe", _host.CurrentLanguage, code =>
            {
                _host.SetLanguage(code);
                ToolTipService.SetToolTip(GlobeButton, MenuBarBuilder.LanguageTooltip(code));
            });
        };
    }

    // -- Ribbon: draggable so it can never cover the Cameras label ------------

    private void SetupRibbon()
    {
        // Only translation is enabled, so touch and mouse drags move the ribbon without rotation
        // or scaling.
        Ribbon.ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.TranslateX
                                | Microsoft.UI.Xaml.Input.ManipulationModes.TranslateY;
        Ribbon.ManipulationDelta += (_, e) =>
        {
            // Drag deltas accumulate in the placement object, which owns the offset and the
            // floating state.
            _ribbon.Drag(e.Delta.Translation.X, e.Delta.Translation.Y);
            ApplyRibbon();
        };
        var menu = new MenuFlyout();
        var dock = new MenuFlyoutItem { Text = L10n.Get("Dock Above Cameras") };
        // Docking from the context menu returns the ribbon to its slot in the row.
        dock.Click += (_, _) => { _ribbon.Dock(); ApplyRibbon(); };
        menu.Items.Add(dock);
        Ribbon.ContextFlyout = menu;

        // The floating position depends on where CameraFrame sits, so it is recomputed whenever
        // the content area resizes.
        ContentArea.SizeChanged += (_, _) => ApplyRibbon();
        ApplyRibbon();
    }

    /// Floating, the ribbon lives on a canvas laid over the deck, above its own top-right
    /// corner, within the Cameras row. Docked, it goes back into the slot.
    private void ApplyRibbon()
    {
        // Docked: the ribbon moves back into the slot only if it is not already there, and a NaN
        // width restores automatic sizing.
        if (!_ribbon.IsFloating)
        {
            if (!RibbonSlot.Children.Contains(Ribbon))
            {
                RibbonFloat.Children.Remove(Ribbon);
                Ribbon.Width = double.NaN;
                RibbonSlot.Children.Add(Ribbon);
            }
            return;
        }

        if (!RibbonFloat.Children.Contains(Ribbon))
        {
            // The width is read before the ribbon leaves the row: after it leaves, the row is
            // the size of what would be over it and there is nothing to take the width from.
            double rowWidth = RibbonSlot.ActualWidth > 0 ? RibbonSlot.ActualWidth : CameraFrame.ActualWidth - 12;
            RibbonSlot.Children.Remove(Ribbon);
            // The floating width never drops below 120.
            Ribbon.Width = Math.Max(120, rowWidth);
            RibbonFloat.Children.Add(Ribbon);
        }

        // CameraFrame's top-left corner in ContentArea coordinates. With the frame at (300, 500)
        // and a drag offset of (−40, −30), the ribbon lands at left 266 and top 476.
        Windows.Foundation.Point p = CameraFrame.TransformToVisual(ContentArea).TransformPoint(new Windows.Foundation.Point(0, 0));
        Canvas.SetLeft(Ribbon, p.X + 6 + _ribbon.X);
        Canvas.SetTop(Ribbon, p.Y + 6 + _ribbon.Y);
    }

    private void ApplyLayout()
    {
        LayoutOption layoutOption = _host.Studio.Settings.LayoutOption;
        // The stored font scale is clamped to the range 0.8 to 1.4, so a stored 1.6 is applied as
        // 1.4.
        double scale = Math.Clamp(_host.Preferences.GetDouble("uiFontScale", 1), 0.8, 1.4);
        // Both the layout option and the scale must match the last applied pair for the reflow to
        // be skipped.
        if (layoutOption == _appliedLayout && scale == _appliedScale) return;   // nothing to reflow
        _appliedLayout = layoutOption;
        _appliedScale = scale;

        // The side, row and width decisions come from Core; this method only maps the plan onto
        // the grids.
        ShellLayoutPlan plan = ShellLayoutModel.Plan(layoutOption, scale);

        bool left = plan.TraySide == Side.Left;
        // The tray's column sizes to its content and the deck column takes the rest, swapped when
        // the tray sits on the left.
        ContentArea.ColumnDefinitions[0].Width = left ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        ContentArea.ColumnDefinitions[1].Width = left ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        Grid.SetColumn(LeftColumn, left ? 1 : 0);
        Grid.SetColumn(Tray, left ? 0 : 1);
        Tray.HorizontalAlignment = left ? Microsoft.UI.Xaml.HorizontalAlignment.Left : Microsoft.UI.Xaml.HorizontalAlignment.Right;

        bool audioLeft = plan.AudioSide == Side.Left;
        BottomRow.ColumnDefinitions[0].Width = audioLeft ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        BottomRow.ColumnDefinitions[1].Width = audioLeft ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;

        // The ownRow layout overrides the side-based column widths set just above; the audio box
        // spans both columns with the plan's meter width, aligned right.
        if (plan.AudioInOwnRow)
        {
            // Audio gets a row of its own, above the cameras.
            BottomRow.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            BottomRow.ColumnDefinitions[1].Width = GridLength.Auto;
            BottomRow.RowSpacing = 10;
            Grid.SetRow(AudioBox, 0);
            Grid.SetRowSpan(AudioBox, 1);
            Grid.SetColumn(AudioBox, 0);
            Grid.SetColumnSpan(AudioBox, 2);
            Grid.SetRow(CameraFrame, 1);
            Grid.SetRowSpan(CameraFrame, 1);
            Grid.SetColumn(CameraFrame, 0);
            Grid.SetColumnSpan(CameraFrame, 2);
            AudioBox.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right;
            AudioBox.Width = plan.AudioMeterWidth;
            AudioBox.MinHeight = plan.ControlsRowHeight;
        }
        else
        {
            // Side by side, audio and cameras each span both rows of their own column, and row
            // spacing is removed.
            BottomRow.RowSpacing = 0;
            Grid.SetRow(AudioBox, 0);
            Grid.SetRowSpan(AudioBox, 2);
            Grid.SetColumn(AudioBox, audioLeft ? 0 : 1);
            Grid.SetColumnSpan(AudioBox, 1);
            Grid.SetRow(CameraFrame, 0);
            Grid.SetRowSpan(CameraFrame, 2);
            Grid.SetColumn(CameraFrame, audioLeft ? 1 : 0);
            Grid.SetColumnSpan(CameraFrame, 1);
            AudioBox.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
            AudioBox.Width = plan.AudioMeterWidth;
            AudioBox.MinHeight = 0;
        }

        // The font scale and the ribbon are applied last, because the reflow above can move
        // CameraFrame, which the floating ribbon positions from.
        ApplyFontScale(scale);
        ApplyRibbon();
    }

    private void StepFont(int direction)
    {
        string key = "uiFontScale";
        // Core steps the stored scale up or down; ApplyLayout then clamps and applies it.
        _host.Preferences.SetDouble(key, ShellLayoutModel.SteppedFontScale(_host.Preferences.GetDouble(key, 1), direction));
        ApplyLayout();
    }

    private void ApplyFontScale(double scale)
    {
        // Publishes the scale as an app resource, then resizes the listed text blocks from their
        // base sizes, so a 15-point title at 1.2 becomes 18.
        Application.Current.Resources["FontScale"] = scale;
        foreach ((TextBlock block, double baseSize) in new[] {
            (OnAirText, 12d), (TransientText, 12d), (CaptureText, 12d),
            (ScheduleTitle, 15d), (CamerasTitle, 15d), (GuestsTitle, 15d), (AudioLabel, 11d),
        })
            block.FontSize = baseSize * scale;
    }

    // -- Menus ----------------------------------------------------------------

    private void MarkMenuDirty()
    {
        // A second request while one is queued is dropped; the flag clears inside the queued
        // callback just before the rebuild runs.
        if (_menuDirty) return;
        _menuDirty = true;
        DispatcherQueue.TryEnqueue(() => { _menuDirty = false; _menus.Rebuild(); });
    }

    /// <summary>
    /// Only a TextBox counts; a null root or any other focused element gives null.
    /// </summary>
    private static TextBox? FocusedText(XamlRoot? root)
        => root is not null ? FocusManager.GetFocusedElement(root) as TextBox : null;

    // -- UI-thread heartbeat (diagnostics) ------------------------------------

    private readonly System.Diagnostics.Stopwatch _uiClock = System.Diagnostics.Stopwatch.StartNew();
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _uiHeartbeat;

    /// <summary>
    /// A 250 ms repeating timer measures how late each tick arrives and logs a warning when the UI
    /// thread was blocked.
    /// </summary>
    private void StartUiHeartbeat()
    {
        _uiHeartbeat = DispatcherQueue.CreateTimer();
        _uiHeartbeat.Interval = TimeSpan.FromMilliseconds(250);
        _uiHeartbeat.IsRepeating = true;
        _uiLastTickMs = _uiClock.ElapsedMilliseconds;
        _uiHeartbeat.Tick += (_, _) =>
        {
            long now = _uiClock.ElapsedMilliseconds;
            // Lateness is the elapsed time less the expected 250 ms; a tick arriving 1100 ms after
            // the last gives 850 and is logged, while 900 ms gives 650 and is not.
            long late = now - _uiLastTickMs - 250;
            _uiLastTickMs = now;
            if (late > 750) _host.Log.Write(LogLevel.Warn, "UI", $"UI thread stalled {late} ms");
        };
        _uiHeartbeat.Start();
    }
    /// <summary>
    /// Clock reading at the previous heartbeat tick, in milliseconds.
    /// </summary>
    private long _uiLastTickMs;

    /// <summary>
    /// One-shot diagnostic timer, created only when the dump environment variable names a path.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _menuDump;

    private void RegisterCommands()
    {
        ShellCommandRouter r = Vm.Router;

        // Diagnostic: dump the commands that have no handler, and the dynamic menu entries.
        if (Environment.GetEnvironmentVariable("PELVALIA_DUMP_MENU") is string dumpPath && dumpPath.Length > 0)
        {
            _menuDump = DispatcherQueue.CreateTimer();
            _menuDump.Interval = TimeSpan.FromSeconds(15);
            // Fires once, 15 seconds after start, writing the commands without a handler followed
            // by one "dynamic" line per dynamic menu entry.
            _menuDump.IsRepeating = false;
            _menuDump.Tick += (_, _) =>
            {
                IEnumerable<string> dynamic = MenuModel.Flatten()
                    .Where(e => e.Kind == MenuKind.Dynamic)
                    .Select(e => "dynamic " + e.Id);
                // An I/O failure while writing the dump is ignored.
                try { File.WriteAllLines(dumpPath, r.Unimplemented().Concat(dynamic)); } catch (IOException) { }
            };
            _menuDump.Start();
        }
        // The heartbeat starts here, during command registration in the constructor.
        StartUiHeartbeat();
        // The File menu.
        AppMenuCommands.Register(_host);
        Panels.Producers.ProducerWindows.Register(_host);
        r.Register("app.exit", () => Close());
        r.Register("window.openMain", BringToFront);
        // The final predicate reports whether the presenter is currently full screen.
        r.Register("view.fullScreen", ToggleFullScreen, null, () => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen);
        r.Register("window.keepOnBottom", () =>
        {
            SecondaryWindows.KeepOnBottom = !SecondaryWindows.KeepOnBottom;
            _host.Preferences.SetBool("keepMainWindowOnBottom", SecondaryWindows.KeepOnBottom);
            // The router is invalidated so the changed state shows in the menus.
            Vm.Router.Invalidate();
        }, null, () => SecondaryWindows.KeepOnBottom);
        r.Register("view.display.fontIncrease", () => StepFont(+1));
        r.Register("view.display.fontDecrease", () => StepFont(-1));

        // The dialog task is not awaited; ShowLicenseDialogAsync itself returns early when another
        // dialog is open.
        r.Register("help.enterLicense", () => ShowLicenseDialogAsync());
        r.Register("help.website", () => OpenUrl(SupportUrl));
        r.Register("help.support", () => OpenUrl(SupportUrl));
        r.Register("suite.support", () => OpenUrl(SupportUrl));
        r.Register("help.privacy", () => OpenUrl(PrivacyUrl));

        // -- Edit (acts on whichever text field has keyboard focus). ----------
        void wire(string id, Action<TextBox> act)
            => r.Register(id,
                () => { if (FocusedText(Root.XamlRoot) is { } t) act(t); },
                () => FocusedText(Root.XamlRoot) is not null);
        wire("edit.cut",       t => t.CutSelectionToClipboard());
        wire("edit.copy",      t => t.CopySelectionToClipboard());
        wire("edit.paste",     t => t.PasteFromClipboard());
        wire("edit.selectAll", t => t.SelectAll());
        wire("edit.undo",      t => t.Undo());
        wire("edit.redo",      t => t.Redo());
    }

    /// <summary>
    /// Fire-and-forget: the launch result is not awaited.
    /// </summary>
    private static void OpenUrl(string url) => _ = Windows.System.Launcher.LaunchUriAsync(new Uri(url));

    private void ToggleFullScreen()
    {
        // Switches between full screen and overlapped and invalidates the router so the
        // full-screen state in the menus updates.
        AppWindow.SetPresenter(AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen
            ? AppWindowPresenterKind.Overlapped : AppWindowPresenterKind.FullScreen);
        Vm.Router.Invalidate();
    }

    private void RegisterAccelerators()
    {
        // Each chord is registered once, and the first command listed with it wins.
        var registered = new HashSet<WinShortcut>();
        foreach ((string cid, WinShortcut shortcut) in MenuModel.Shortcuts())
        {
            if (!registered.Add(shortcut)) continue;            // one accelerator per chord
            var mods = Windows.System.VirtualKeyModifiers.None;
            if (shortcut.Ctrl) mods |= Windows.System.VirtualKeyModifiers.Control;
            if (shortcut.Alt) mods |= Windows.System.VirtualKeyModifiers.Menu;
            if (shortcut.Shift) mods |= Windows.System.VirtualKeyModifiers.Shift;
            var acc = new Microsoft.UI.Xaml.Input.KeyboardAccelerator
            {
                Key = (Windows.System.VirtualKey)shortcut.VirtualKey, Modifiers = mods,
            };
            string commandId = cid;
            WinShortcut chord = shortcut;
            acc.Invoked += (_, args) =>
            {
                // While the license gate is visible, no accelerator runs.
                if (LicenseGate.Visibility == Visibility.Visible) return;
                // Ctrl+Alt is AltGr on many keyboard layouts: while a text or password field has
                // focus, the chord is typing, not a command.
                if (chord.Ctrl && chord.Alt && (FocusManager.GetFocusedElement(Root.XamlRoot) is TextBox
                                                || FocusManager.GetFocusedElement(Root.XamlRoot) is PasswordBox))
                    return;
                // Handled is true only when the router actually executed the command.
                args.Handled = Vm.Router.Execute(commandId);
            };
            Root.KeyboardAccelerators.Add(acc);
        }
    }

    /// <summary>
    /// Reads the live key state for the current thread instead of relying on the routed event's
    /// arguments.
    /// </summary>
    private static bool IsDown(Windows.System.VirtualKey k)
        => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(k)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // The Control key is tracked before the early returns, so IsCommandKeyHeld stays accurate
        // even while the palette, gate or a dialog is up.
        if (e.Key == Windows.System.VirtualKey.Control) Vm.IsCommandKeyHeld = true;
        // The palette, the license gate and an open dialog each take all key handling away from
        // the command dispatch.
        if (Vm.IsPaletteOpen || LicenseGate.Visibility == Visibility.Visible || _dialogOpen) return;
        // While a text field has focus, leave every key to it — the arrow keys, E, and the rest
        // would otherwise drive the application even while being typed.
        bool editing = Root.XamlRoot is not null
            && FocusManager.GetFocusedElement(Root.XamlRoot) is TextBox or PasswordBox or RichEditBox or AutoSuggestBox or ComboBox { IsEditable: true };
        bool ctrl = IsDown(Windows.System.VirtualKey.Control);
        bool alt = IsDown(Windows.System.VirtualKey.Menu);
        // Ctrl+Alt while editing is AltGr typing, as with the accelerators, so it never becomes a
        // command.
        if (editing && ctrl && alt) return;

        // The rule and the combining are one in Core; this is only the translation into that
        // model and the dispatch afterward.
        string? id = KeyDispatch.Resolve(
            (int)e.Key, ctrl, alt, IsDown(Windows.System.VirtualKey.Shift), editing);
        if (id is null) return;
        // The key is marked handled only when a command actually ran, so unresolved or refused
        // keys continue to the focused control.
        if (Vm.Router.Execute(id)) e.Handled = true;
    }

    private void OnPreviewKeyUp(object sender, KeyRoutedEventArgs e)
    {
        // Releasing Control clears the flag; OnActivated also clears it when the window loses
        // focus.
        if (e.Key == Windows.System.VirtualKey.Control) Vm.IsCommandKeyHeld = false;
    }

    // -- Command palette ------------------------------------------------------

    private IReadOnlyList<PaletteResult> _results = Array.Empty<PaletteResult>();

    /// <summary>
    /// Opening resets the query, lists results for an empty query and moves focus to the search
    /// box; closing only hides the layer.
    /// </summary>
    private void SetPalette(bool open)
    {
        PaletteLayer.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (!open) return;
        PaletteBox.PlaceholderText = L10n.Get("Command Palette — also searches Settings");
        PaletteBox.Text = "";
        FillPalette("");
        PaletteBox.Focus(FocusState.Programmatic);
    }

    private void FillPalette(string query)
    {
        // The results are kept in _results so the Enter key can index them by the list's selected
        // position.
        _results = Vm.SearchPalette(query);
        PaletteList.Items.Clear();
        foreach (PaletteResult result in _results)
        {
            var row = new StackPanel { Padding = new Thickness(4), Tag = result };
            row.Children.Add(new TextBlock { Text = result.Title, Style = (Style)Application.Current.Resources["ShellLabel"], FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            row.Children.Add(new TextBlock { Text = result.Subtitle, Style = (Style)Application.Current.Resources["ShellLabel"], FontSize = 12, Opacity = 0.7 });
            PaletteList.Items.Add(row);
        }
        // The first result is selected so Enter has something to activate right away.
        if (PaletteList.Items.Count > 0) PaletteList.SelectedIndex = 0;
    }

    private void OnPaletteTextChanged(object sender, TextChangedEventArgs e)
        => FillPalette(PaletteBox.Text);

    private void OnPaletteKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Escape:
                Vm.IsPaletteOpen = false; e.Handled = true; break;
            case Windows.System.VirtualKey.Down:
                // Down and Up move the selection without wrapping and are always marked handled,
                // so the box's caret does not move instead.
                if (PaletteList.SelectedIndex < PaletteList.Items.Count - 1) PaletteList.SelectedIndex++;
                e.Handled = true; break;
            case Windows.System.VirtualKey.Up:
                if (PaletteList.SelectedIndex > 0) PaletteList.SelectedIndex--;
                e.Handled = true; break;
            case Windows.System.VirtualKey.Enter:
                // Enter with no selection or an out-of-range index does nothing.
                if (PaletteList.SelectedIndex >= 0 && PaletteList.SelectedIndex < _results.Count)
                    Vm.Activate(_results[PaletteList.SelectedIndex]);
                e.Handled = true; break;
        }
    }

    private void OnPaletteItemClick(object sender, ItemClickEventArgs e)
    {
        // Each row carries its result in its Tag, set when FillPalette builds it.
        if (e.ClickedItem is FrameworkElement { Tag: PaletteResult result })
            Vm.Activate(result);
    }

    private void OnPaletteBackdropTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => Vm.IsPaletteOpen = false;
    /// <summary>
    /// Taps on the palette are marked handled so they stop bubbling and do not close it.
    /// </summary>
    private void OnPaletteTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => e.Handled = true;

    // -- License gate ---------------------------------------------------------

    private void ApplyLicenseGate()
    {
        // The gate is shown exactly when the license is not usable.
        bool locked = !_host.License.IsUsable;
        LicenseGate.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        // The license view is created on the first lock and reused for later ones.
        if (locked && _gateView == null)
        {
            _gateView = new LicenseView(_host.License);
            LicenseHost.Content = _gateView;
        }
        // The router is invalidated so command states reflect the lock or unlock.
        Vm.Router.Invalidate();
    }

    private async Task RefreshTrialLengthAsync()
    {
        try
        {
            // The fetch runs on a pool thread, and any failure is logged rather than thrown.
            await Task.Run(() => _host.License.RefreshTrialLengthAsync());
        }
        catch (Exception ex)
        {
            _host.Log.Warn("License", "Trial length fetch failed", ex);
        }
    }

    /// Re-check with the server on the interval chosen in Settings → License → Plan.
    private async Task RefreshLicenseAsync()
    {
        // Failures are logged, so a failed check never escapes the timer handler or the discarded
        // initial task.
        try { await _host.License.RefreshIfDueAsync(); }
        catch (Exception ex) { _host.Log.Warn("License", "Refresh failed", ex); }
    }

    private async Task ShowLicenseDialogAsync()
    {
        // No dialog opens when one is already showing or when the root has no XamlRoot yet.
        if (_dialogOpen || Root.XamlRoot is null) return;
        _dialogOpen = true;
        try
        {
            // Declared before assignment so the onChanged callback can refer to the dialog and
            // hide it once the license changes.
            ContentDialog? dialog = null;
            dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = L10n.Get("PelvaLia License"),
                CloseButtonText = L10n.Get("Close"),
                Content = new LicenseView(_host.License, onChanged: () => dialog?.Hide()),
            };
            await dialog.ShowAsync();
        }
        finally { _dialogOpen = false; }
    }

    // -- Window ---------------------------------------------------------------

    public void BringToFront()
    {
        // Restore brings the window back from minimized before it is made the foreground window.
        NativeMethods.ShowWindow(_hwnd, NativeMethods.SW_RESTORE);
        NativeMethods.SetForegroundWindow(_hwnd);
    }

    private void OnActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs e)
    {
        // Any state other than Deactivated counts as active.
        bool active = e.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated;
        _attention.IsForeground = active;
        if (active)
            _attention.Activated();
        else
            Vm.IsCommandKeyHeld = false;
    }

    private void TryCreateNotifyIcon()
    {
        try
        {
            // Without the icon file, no notification icon is created and nothing is logged.
            string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "PelvaLia.ico");
            if (!File.Exists(iconPath)) return;
            // Status actions are queued onto the UI thread before they run.
            _icon = new NotifyIcon(_hwnd, iconPath, () => StudioStatusInputs.Read(_host.Studio),
                id => DispatcherQueue.TryEnqueue(() => _ = RunStatusActionAsync(id)));
            // The icon refreshes on router changes, studio property changes and camera collection
            // changes.
            Vm.Router.Changed += () => _icon?.Refresh();
            _host.Studio.PropertyChanged += (_, _) => DispatcherQueue.TryEnqueue(() => _icon?.Refresh());
            _host.Studio.Cameras.CollectionChanged += (_, _) => DispatcherQueue.TryEnqueue(() => _icon?.Refresh());
        }
        catch (Exception ex)
        {
            // A failure leaves the window without a notification icon; the error is logged.
            _host.Log.Warn("Shell", "Notification-area icon failed", ex);
        }
    }

    /// <summary>
    /// Maps notification-icon action ids to router commands: "cut.2" becomes "live.cameras.cut.2",
    /// both mute and unmute map to the one mute command, and any unknown id gives null.
    /// </summary>
    private static string? CommandForStatusAction(string id) => id switch
    {
        "broadcast.start" => "live.broadcast.start",
        "broadcast.stop" => "live.broadcast.stop",
        "record.start" => "live.record.start",
        "record.stop" => "live.record.stop",
        "audio.unmute" or "audio.mute" => "live.audio.mute",
        "defaultScreen" => "live.cameras.defaultScreen",
        _ when id.StartsWith("cut.", StringComparison.Ordinal) => "live.cameras.cut." + id[4..],
        _ => null,
    };

    private async Task RunStatusActionAsync(string id)
    {
        // "open" only brings the window forward and never reaches the router.
        if (id == "open") { BringToFront(); return; }
        string? command = CommandForStatusAction(id);
        if (command == null) return;
        // The confirmation message is used as the dialog title. A decline, or another dialog
        // already being open, cancels the action.
        string? message = MenuBarStatus.ConfirmationMessage(id);
        if (message != null && !await ConfirmAsync(message, "")) return;
        Vm.Router.Execute(command);
    }

    private async Task<bool> ConfirmAsync(string title, string message, string? primary = null)
    {
        // Returns false without asking when a dialog is already open or no XamlRoot exists, so
        // callers treat that as a decline.
        if (_dialogOpen || Root.XamlRoot is null) return false;
        _dialogOpen = true;
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = title,
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords },
                PrimaryButtonText = primary ?? L10n.Get("OK"),
                CloseButtonText = L10n.Get("Cancel"),
                DefaultButton = ContentDialogButton.Close,
            };
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally { _dialogOpen = false; }
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_quitConfirmed) return;
        // Cancelled on every close until the user has confirmed quitting.
        args.Cancel = true;                    // ask first — the window never quits silently
        _ = ConfirmQuitAsync();
    }

    private async Task ConfirmQuitAsync()
    {
        // A declined or blocked confirmation leaves the window open.
        if (!await ConfirmAsync(L10n.Get("Quit PelvaLia?"), "", L10n.Get("Quit"))) return;
        // Set first so the close raised during shutdown passes OnClosing.
        _quitConfirmed = true;
        // Placement is saved while the window still has its final position and state.
        SavePlacement();
        _icon?.Dispose();
        _memoryTimer.Stop();
        _licenseTimer.Stop();
        // A failed flush is logged but does not stop the shutdown.
        try { _host.Studio.FlushSportsSettings(); _host.Studio.SettingsStore.Flush(); }
        catch (Exception ex) { _host.Log.Warn("Shell", "Settings flush failed", ex); }
        // The host shuts down before the view model is disposed and the application exits.
        await _host.ShutdownAsync();
        Vm.Dispose();
        Application.Current.Exit();
    }
}
