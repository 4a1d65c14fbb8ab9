using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.AutoSwitcher;
using PelvaLia.App.Panels.Companion;
using PelvaLia.App.Panels.Ptz;
using PelvaLia.Core;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// One camera tile in the promoted strip — 16:9 preview with click-to-override,
/// a per-device name, corner chips (PTZ / health), the hover ADD button
/// and the stream-health strip. <see cref="Bind"/> refreshes one in place and
/// attaches its direct-feed preview surface (CK-9930 D-2): the native frame renders
/// into a SwapChainPanel, never through the app's WinUI visual tree.
/// </summary>
public sealed partial class CameraTileView : UserControl
{
    private CameraTileViewModel? _vm;
    private CameraStripViewModel? _strip;
    private ShellViewModel? _shell;
    private IPreviewSurface? _surface;
    private SwapChainPanel? _panel;
    private Guid _walkieFor;
    private UIElement? _walkie;
    private UIElement? _bubbles;
    private Guid _attachedId;
    private Microsoft.UI.Xaml.DispatcherTimer? _framePoll;
    /// <summary>The on-hover dial of 1-2 dishes over the preview's right edge — null until the
    /// smart dial resolves something to show (CK-3630 §2).</summary>
    private CameraSpeedDialView? _dial;
    private double _width = 150;

    public CameraTileView()
    {
        InitializeComponent();
        Picture.Tapped += OnPictureTapped;
        Picture.DoubleTapped += OnPictureDoubleTapped;
        Picture.RightTapped += OnPictureRightTapped;
        // The picture drags the camera's id, which the action schedule's drop reads as a cut.
        Picture.CanDrag = true;
        Picture.DragStarting += (_, e) => e.Data.SetText(CameraId.ToString());
        Pill.RightTapped += OnPillRightTapped;
        // The chip sits inside Picture, so an unhandled tap would bubble up and also run the
        // tile-click override.
        PtzChip.Tapped += (_, e) =>
        {
            e.Handled = true;                     // the chip owns its own click
            TogglePtzPad();
        };
        // Unloaded can arrive after the Loaded of a re-parent, so the tile only drops its surface
        // when it is really out of the tree. A tile being moved keeps its feed.
        Unloaded += (_, _) => { if (!IsLoaded) DetachPreview(); };
        // This re-attaches a tile that an earlier unload detached. The check on _surface keeps it
        // from building a second surface when Bind has already attached one.
        Loaded += (_, _) => { if (_vm is not null && _surface is null) AttachPreview(_vm); };
    }

    /// <summary>Releases the preview surface and its pooled native decoder right now.
    /// A visible tile simply re-attaches on its next bind.</summary>
    public void Release() => DetachPreview();

    /// <summary>
    /// This is Guid.Empty until the first Bind.
    /// </summary>
    public Guid CameraId => _vm?.Id ?? Guid.Empty;

    /// <summary>
    /// Order matters here. _width and Picture.Height must be set before AttachPreview sizes the
    /// swap chain and before UpdateSpeedDial checks whether the dial fits.
    /// </summary>
    public void Bind(CameraTileViewModel vm, CameraStripViewModel strip, ShellViewModel shell,
        double width, double previewScale)
    {
        _vm = vm;
        _strip = strip;
        _shell = shell;
        _width = width;

        Root.Width = width;
        // The picture is 16:9, rounded to whole units: a width of 150 gives 84.375, which becomes
        // 84.
        Picture.Height = System.Math.Round(width * 9.0 / 16.0);
        bool compact = CameraTileGeometry.IsCompact(width);

        // An assigned camera gets a 2-unit border in its group color. An unassigned one gets a
        // 1-unit translucent gray border.
        Frame.BorderBrush = vm.Group.IsAssigned()
            ? PanelBrushes.Hex(vm.GroupColorHex)
            : PanelBrushes.Hex("#8E8E93", 160);
        Frame.BorderThickness = new Thickness(vm.Group.IsAssigned() ? 2 : 1);
        // An empty tooltip is set to null, so no blank tooltip pops up.
        ToolTipService.SetToolTip(Picture, string.IsNullOrEmpty(vm.Tooltip) ? null : vm.Tooltip);

        // "Power Saver" (CK-3630 #6) #4: say plainly when a frozen preview is the throttle
        // saving power (force-off only) rather than the camera having stopped.
        PreviewPowerMode previewMode = _strip.PreviewThrottle;
        PreviewOffText.Text = L10n.Get("Preview OFF");
        PreviewOffText.Visibility = previewMode == PreviewPowerMode.Off ? Visibility.Visible : Visibility.Collapsed;
        PlaceholderIcon.Glyph = previewMode == PreviewPowerMode.Off ? "\uE7B3" : "\uE714";
        AttachPreview(vm);
        UpdateSpeedDial(vm);

        LowFpsWash.Visibility = vm.ShowsLowFpsWash ? Visibility.Visible : Visibility.Collapsed;

        // The position pill (camera number or scoreboard boxes during ⌘, hold).
        BindPill(vm, width);

        // The centered status pill — preview / on air / idle / frozen (CK-9010 Track 5).
        BindState(vm);

        GfxText.Text = vm.GfxText;
        GfxText.Visibility = vm.Source.IsGraphicContent && !compact ? Visibility.Visible : Visibility.Collapsed;

        // Corner chips (CK-9010 Track 4). At the narrowest
        // zoom every chip is transition chrome and sheds (CK-3630 #6 §1) — a chip
        // squeezed to one character of width reads as noise; absence is the true story.
        PtzChip.Visibility = vm.ShowsPtzChip && !compact ? Visibility.Visible : Visibility.Collapsed;
        PtzIcon.Glyph = vm.PtzGlyph;
        PtzText.Text = vm.PtzText;

        HealthChip.Visibility = vm.HasChip && !compact ? Visibility.Visible : Visibility.Collapsed;
        HealthText.Text = vm.ChipText;
        HealthDot.Fill = PanelBrushes.Hex(vm.ChipColorHex);
        ToolTipService.SetToolTip(HealthChip, string.IsNullOrEmpty(vm.ChipTooltip) ? null : vm.ChipTooltip);

        // Stream-health strip (CK-9130 Track 2). Shed at the narrowest zoom with the
        // rest of the chrome (CK-3630 #6 §1).
        HealthStrip.Visibility = vm.ShowsHealthStrip && !compact ? Visibility.Visible : Visibility.Collapsed;
        HealthStripText.Text = vm.HealthStripText;
        ToolTipService.SetToolTip(HealthStrip, vm.HealthStripText);

        // "+ ADD" button: visible whenever the strip shows health, the camera commands
        // are wired up and the camera is in a group.
        bool canAdd = vm.ShowsHealthStrip && CameraHub.Commands is not null && vm.Group.IsAssigned();
        AddButton.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
        AddButton.Content = L10n.Get("ADD");
        ToolTipService.SetToolTip(AddButton, L10n.Get("Add this camera to the current AutoSwitcher pool"));

        BindWalkie(vm, shell, compact, previewScale);

        Caption.Text = vm.Caption;
        Caption.FontSize = CameraPresentation.CaptionFontSize(previewScale);
        ToolTipService.SetToolTip(Caption, vm.CaptionTooltip);
    }

    private void BindWalkie(CameraTileViewModel vm, ShellViewModel shell, bool compact, double scale)
    {
        // The walkie corner belongs to Companion cameras that can speak back; everything
        // else sheds it (and the corner reads as plain chrome to the preview).
        bool wanted = vm.Source.IsCompanion && !compact && shell.Studio.Companion?.Walkie is not null;
        // Compact tiles, non-Companion sources and a studio without walkie support all shed the
        // controls.
        if (!wanted)
        {
            if (_walkie is not null)
            {
                Chrome.Children.Remove(_walkie);
                Picture.Children.Remove(_bubbles);
                _walkie = _bubbles = null;
            }
            return;
        }
        // The same camera being rebound keeps its existing button and bubbles instead of
        // rebuilding them.
        if (_walkie is not null && _walkieFor == vm.Id) return;   // still this link's tile (rebind on promote)
        // A different camera's walkie controls are removed before the new ones are added, so a
        // tile never shows two.
        if (_walkie is not null)
        {
            Chrome.Children.Remove(_walkie);
            Picture.Children.Remove(_bubbles);
        }

        var button = new WalkieTalkieButton(shell, vm.Id, scale)
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetRow(button, 1);           // the health-chip row, on the right
        Grid.SetColumn(button, 2);
        Chrome.Children.Add(button);

        var bubbles = new WalkieBubbleStack(shell, vm.Id)
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(6, 0, 6, 28),
        };
        Picture.Children.Add(bubbles);

        _walkie = button; _bubbles = bubbles; _walkieFor = vm.Id;
    }

    /// <summary>The position pill: camera number top-left, the on-air name trailing it
    /// while ⌘ is held (CK-9010 Track 4).</summary>
    private void BindPill(CameraTileViewModel vm, double width)
    {
        Pill.Visibility = vm.ShowsPill ? Visibility.Visible : Visibility.Collapsed;
        // The diameter only varies between 20 and 21.6. At width 150 it is 24 × 1 × 0.9 = 21.6.
        // Wider tiles are capped by Min(1, …), and at width 100 the result is 14.4, raised to 20.
        // Text is half the diameter.
        double diameter = System.Math.Max(20, 24 * System.Math.Min(1, width / 150.0) * 0.9);
        Pill.Height = diameter;
        Pill.MinWidth = diameter;
        Pill.CornerRadius = new CornerRadius(diameter / 2);
        Pill.Background = PanelBrushes.Hex(vm.GroupColorHex);
        PillNumber.Text = vm.PillText;
        PillNumber.FontSize = diameter * 0.5;
        PillName.Text = vm.PillNameText;
        PillName.FontSize = diameter * 0.5;
        PillName.Visibility = vm.CommandHeld && vm.PillNameText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ToolTipService.SetToolTip(Pill, CameraPresentation.PillTooltip(
            vm.Reference, vm.Group.IsAssigned() ? vm.Group.Letter() + vm.Number : null, vm.ShortcutLabel, ShortcutKey.All.Count));
    }

    /// <summary>The centered per-camera status pill — PREVIEW / ON AIR / IDLE / FROZEN
    /// (CK-9010 Track 5), colored per its spec.</summary>
    private void BindState(CameraTileViewModel vm)
    {
        StatePill.Visibility = vm.HasState ? Visibility.Visible : Visibility.Collapsed;
        // With no state, the pill's text and colors are left as they were; it is collapsed anyway.
        if (!vm.HasState) return;

        StateText.Text = vm.StateText;
        StateCountdown.Text = vm.CountdownText;
        StateCountdown.Visibility = vm.CountdownText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        StateMuteIcon.Visibility = vm.State.Kind == TileStateKind.Muted ? Visibility.Visible : Visibility.Collapsed;
        StateDot.Visibility = vm.State.Kind is TileStateKind.Live or TileStateKind.Override
            ? Visibility.Visible : Visibility.Collapsed;

        switch (vm.State.Kind)
        {
            case TileStateKind.Muted:
                StatePill.Background = PanelBrushes.Hex("#8C1A1A", 140);
                StatePill.BorderBrush = PanelBrushes.Static("StatusLiveBrush");
                break;
            case TileStateKind.Live:
                StatePill.Background = PanelBrushes.Hex("#000000", 217);
                StatePill.BorderBrush = PanelBrushes.Hex("#30D158");
                StateDot.Fill = PanelBrushes.Hex("#30D158");
                break;
            case TileStateKind.OnDeck:
                StatePill.Background = PanelBrushes.Hex("#000000", 217);
                StatePill.BorderBrush = PanelBrushes.Static("StatusLiveBrush");
                break;
            // StateDot's fill is set here for Idle as well, but the dot only shows for Override.
            default: // Override / Normal
                StatePill.Background = PanelBrushes.Hex("#000000", 217);
                StatePill.BorderBrush = PanelBrushes.Static("StatusWarningBrush");
                StateDot.Fill = PanelBrushes.Static("StatusWarningBrush");
                break;
        }

        ToolTipService.SetToolTip(StatePill, string.IsNullOrEmpty(vm.StateTooltip) ? null : vm.StateTooltip);
    }

    /// <summary>
    /// Attaches the camera's direct preview surface (CK-9930 D-2) — the native feed's
    /// frame renders into a SwapChainPanel, bypassing the app's WinUI visual tree
    /// entirely. When there's no surface (Off throttle, no factory, or no native feed)
    /// the poster is the honest state: the "Preview OFF" text / dashed placeholder.
    /// </summary>
    private void AttachPreview(CameraTileViewModel vm)
    {
        // The swap chain is sized in physical pixels. A 150-wide tile (84 high) at scale 1.5 gives
        // 225 x 126. Before the tile has a XamlRoot, the scale is taken as 1.0. The casts
        // truncate.
        double scale = XamlRoot?.RasterizationScale ?? 1.0;
        int w = (int)(_width * scale);
        int h = (int)(Picture.Height * scale);

        // Under Off the surface is always dropped, even for the same camera, so no decoder
        // stays open while the preview is off.
        if (_strip?.PreviewThrottle == PreviewPowerMode.Off)
        {
            DetachPreview();
            Placeholder.Visibility = Visibility.Visible;
            return;
        }

        // Same camera and a live surface: this only re-attaches at the new size and keeps the feed
        // rather than creating another decoder.
        if (_surface is not null && _panel is not null && _attachedId == vm.Id)
        {
            _surface.Attach(_panel, w, h);   // size change / visibility wake — same feed
            Placeholder.Visibility = _surface.HasFrame ? Visibility.Collapsed : Visibility.Visible;
            return;
        }
        // A different camera always tears down the old panel and surface first, so a tile never
        // holds two surfaces.
        DetachPreview();
        IPreviewSurface? surface = CameraHub.Previews?.Create(vm.Id);
        // A null surface comes either from no preview factory or from the factory returning none.
        // Both leave the placeholder up and start no poll.
        if (surface is null)
        {
            Placeholder.Visibility = Visibility.Visible;     // dashed "preview offline" state
            return;
        }
        _surface = surface;
        _attachedId = vm.Id;
        _panel = new SwapChainPanel();
        PreviewHost.Children.Add(_panel);
        surface.Attach(_panel, w, h);
        Placeholder.Visibility = surface.HasFrame ? Visibility.Collapsed : Visibility.Visible;
        // The poll starts only for a new surface. A re-attach of the same feed relies on the poll
        // that is already running.
        StartFramePoll();   // the very first frame swaps poster → live, latently
    }

    /// <summary>While attached, poll HasFrame until the first frame lands — presentation
    /// state can't ride bindings here (the surface is a plain .NET object).
    /// The poll stops itself once the surface is gone.</summary>
    private void StartFramePoll()
    {
        // Only one timer exists per tile, so repeated attaches do not stack polls.
        if (_framePoll is not null) return;
        _framePoll = new Microsoft.UI.Xaml.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(400) };
        _framePoll.Tick += (_, _) =>
        {
            var surface = _surface;
            if (surface is null)
            {
                _framePoll?.Stop();
                _framePoll = null;
                return;
            }
            var want = surface.HasFrame ? Visibility.Collapsed : Visibility.Visible;
            // Visibility is only written when it changes, so the steady 400 ms tick causes no
            // layout work.
            if (Placeholder.Visibility != want) Placeholder.Visibility = want;
        };
        _framePoll.Start();
    }

    private void DetachPreview()
    {
        _framePoll?.Stop();
        _framePoll = null;
        // Detach runs only with both halves present. The panel is still removed from PreviewHost
        // when it exists on its own.
        if (_surface is not null && _panel is not null) _surface.Detach(_panel);
        if (_panel is not null) PreviewHost.Children.Remove(_panel);
        _surface = null;
        _panel = null;
    }

    // --- Interactions ---

    private void OnPictureTapped(object sender, TappedRoutedEventArgs e)
    {
        // Nothing happens before the first Bind. Once bound, the tap is marked handled.
        if (_vm is null || _strip is null) return;
        e.Handled = true;
        // ctrl-click toggles the PTZ pad; the chip carries the pad too. With Click to
        // Override off, single clicks are inert — right-click/double-click stay.
        if (_vm.ShowsPtzChip &&
            InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
        {
            TogglePtzPad();
            return;
        }
        // The tile click is handed on first. The intro sheet then opens for that same click if the
        // intro is still pending.
        _strip.TileClicked(_vm.Id);
        // With the Click to Override intro pending, this click shows its sheet
        // (CK-9930 §4) so it can be read before anyone answers.
        if (_strip.IntroSheetSourceId is not null)
        {
            _ = ShowIntroSheetAsync();
        }
    }

    private void OnPictureDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (_vm is null || _shell is null) return;
        e.Handled = true;
        _shell.Tray.Present(TraySurface.CameraSettings(_vm.Id));
    }

    // MARK: - On-hover speed dial (CK-3630 §2)

    /// <summary>Resolves this tile's speed-dial dishes against its live state and hangs the
    /// dial when it fits; the smart picker can change what shows, so this runs on every bind.</summary>
    private void UpdateSpeedDial(CameraTileViewModel vm)
    {
        var settings = _shell!.Studio.Settings;
        var source = vm.Source;
        var context = new SpeedDialContext(
            IsNdi: source.Type == CameraSourceType.Ndi,
            HasPtzOrVirtualPtz: source.IsPtzCapable || source.IsVirtualPtz,
            PositionedZones: PositionedZones(vm.Id),
            HasFrame: source.HasFrame,
            IsGraphicContent: source.IsGraphicContent,
            IsBoardReaderCamera: CameraHub.IsBoardReaderCamera?.Invoke(vm.Id) ?? false,
            IsCompanion: source.IsCompanion,
            HasReceiver: source.HasFrame);
        var actions = CameraSpeedDial.Resolve(settings, context);

        // The dial is taken down when the feature is off, when the level is below Full, when the
        // picture is too short for this many dishes, or when nothing resolved.
        if (!settings.CameraSpeedDialEnabled
            || !_shell.Level.IsVisible(ControlLevel.Full)
            || !CameraSpeedDial.FitsHeight(Picture.Height, actions.Count, CameraSpeedDialView.ButtonSize, CameraSpeedDialView.Spacing)
            || actions.Count == 0)
        {
            if (_dial is not null)
            {
                Chrome.Children.Remove(_dial);
                _dial = null;
            }
            return;
        }

        // The dial is created once and reused. Later binds only swap its actions.
        if (_dial is null)
        {
            _dial = new CameraSpeedDialView(settings, RunAction);
            Grid.SetRow(_dial, 0);
            // It spans all three chrome rows in the right column, so it runs the full height of
            // the preview's right edge.
            Grid.SetRowSpan(_dial, 3);
            Grid.SetColumn(_dial, 2);
            Chrome.Children.Add(_dial);
        }
        _dial.SetActions(actions);
    }

    /// <summary>How many positioned stage zones the tile's source has — the dishes' other input (§2).</summary>
    private static int PositionedZones(Guid id)
    {
        // This is zero when no stage-zone provider is set. Only zones whose CameraId matches this
        // tile are counted.
        var zones = AutoSwitcherHub.StageZones?.Invoke() ?? [];
        return zones.Count(z => z.CameraId == id);
    }

    /// <summary>Runs one dial gesture — the same behaviors the overflow menu used to carry.</summary>
    private void RunAction(CameraTileAction action)
    {
        if (_vm is null || _shell is null || _strip is null) return;
        var settings = _shell.Studio.Settings;
        var id = _vm.Id;
        // Use is recorded and saved before the action runs, so it counts even when the action
        // itself does nothing.
        CameraSpeedDial.RecordUse(settings, action);
        _shell.Studio.SettingsChanged();

        switch (action)
        {
            case CameraTileAction.OnAir:
                _strip.ToggleOverride(id);
                break;
            case CameraTileAction.CameraActions:
                _shell.Tray.Present(TraySurface.CameraActions(id));
                break;
            case CameraTileAction.Capture:
                CameraHub.CaptureStill?.Invoke(id);
                break;
            case CameraTileAction.Mute:
                _shell.Studio.SetSourceMuted(id, !_shell.Studio.IsSourceMuted(id));
                break;
            case CameraTileAction.PtzPad:
                // Without a dial, the PTZ pad anchors to the PTZ chip.
                FrameworkElement anchor = (FrameworkElement)_dial?.Anchor ?? PtzChip;
                PtzPadPopover.Toggle(anchor, _shell, id, FlyoutPlacementMode.Top);
                break;
            case CameraTileAction.CameraSettings:
                _shell.Tray.Present(TraySurface.CameraSettings(id));
                break;
            case CameraTileAction.NextZone:
                MoveToNextZone(id);
                break;
            case CameraTileAction.StageZone:
                StageZoneSheet.Show(_shell, id, XamlRoot, null, true);
                break;
            case CameraTileAction.GraphicContent:
                _strip.SetGraphicContent(id, !_vm.Source.IsGraphicContent);
                break;
            case CameraTileAction.PortraitMode:
                // A per-source 9:16 overlay on otherwise hard-cropped feeds (CK-3630 #3).
                settings.SourcePortraitMode[id] = !settings.SourcePortraitMode.GetValueOrDefault(id);
                _shell.Studio.SettingsChanged();
                break;
            case CameraTileAction.LowBandwidth:
                // Per-source LOW / car mode: this device's pacing band substitutes the
                // global one the FPS slider owns (CK-9010 §3.5.1, CK-3630 #5).
                settings.SourceLowBandwidth[id] = !settings.SourceLowBandwidth.GetValueOrDefault(id);
                _shell.Studio.SettingsChanged();
                break;
            case CameraTileAction.AlwaysAvailable:
                // Ride Preview power saving at full cadence while OFF AIR (CK-3630 #6 §4).
                settings.AlwaysAvailableSources[id] = !settings.AlwaysAvailableSources.GetValueOrDefault(id);
                _shell.Studio.SettingsChanged();
                break;
            case CameraTileAction.ScoreboardBoxes:
                CameraHub.OpenScoreboardBoxes?.Invoke(id);
                break;
        }
    }

    /// <summary>Switches this tile's staged zone to the next one (CK-3921 #2.3 #7) —
    /// walks the zones in order after the active one, wrapping.</summary>
    private static void MoveToNextZone(Guid camera)
    {
        var zones = (AutoSwitcherHub.StageZones?.Invoke() ?? [])
            .Where(z => z.CameraId == camera).ToList();
        // A camera with fewer than two zones has nowhere to step to.
        if (zones.Count < 2) return;
        int current = zones.FindIndex(z => z.IsActive);
        // FindIndex returns -1 when no zone is active, so the walk starts at the first zone. With
        // 3 zones and the third active, (2 + 1) % 3 = 0 wraps back to the first.
        var next = zones[(current + 1) % zones.Count];
        AutoSwitcherHub.RecallStageZone?.Invoke(camera, next.ZoneId);
    }

    private void OnPictureRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (_vm is null) return;
        e.Handled = true;
        BuildMenu().ShowAt(Picture, new FlyoutShowOptions { Position = e.GetPosition(Picture) });
    }

    private void TogglePtzPad()
    {
        if (_vm is not null && _shell is not null)
        {
            PtzPadPopover.Toggle(PtzChip, _shell, _vm.Id, FlyoutPlacementMode.Top);
        }
    }

    /// <summary>Right-click the ⌘N pill → move the camera to another position (CK-3921 #2.4).</summary>
    private void OnPillRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The pill sits inside Picture; marking the event handled keeps the tile's context menu
        // from opening as well.
        e.Handled = true;
        _shell?.Router.Execute("live.cameras.reassign");
    }

    // --- ADD button ---

    /// <summary>Adds this camera to the current AutoSwitcher pool.</summary>
    private void OnAddToPool(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        CameraHub.Commands?.AddToAutoSwitcherPool(_vm.Id);
    }

    private async Task ShowIntroSheetAsync()
    {
        // This is checked again because the intro may have been answered between the click and
        // this call.
        if (_strip?.IntroSheetSourceId is null || XamlRoot is null) return;
        var toggle = new ToggleSwitch
        {
            Header = L10n.Get("Enable Click to Override"),
            OnContent = L10n.Get("Single-clicking a camera preview puts it On Air"),
            OffContent = L10n.Get("Single-clicking a camera preview puts it On Air"),
            IsOn = true,
        };
        var stack = new StackPanel { Spacing = 10, Width = 380 };
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Get(
                "Turn this on to send a camera to Program Output by clicking its preview tile. It triggers the same override as the keyboard shortcut you already have — pressing 1-9 puts the camera in that position On Air, and clicking the preview will do the same thing."),
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Get(
                "You can change this any time from the Cameras menu or the camera's right-click menu. Right-click and double-click on a preview keep working the way they do today."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.7,
        });
        stack.Children.Add(toggle);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Click to Override"),
            Content = stack,
            PrimaryButtonText = L10n.Get("OK"),
            DefaultButton = ContentDialogButton.Primary,
        };
        await dialog.ShowAsync();
        _strip.ConfirmIntroSheet(toggle.IsOn);
    }

    // --- Context menu (Option B, spec §3.7, Exhibit D) ---

    private MenuFlyout BuildMenu()
    {
        // This is only reached from the right-tap handler, which returns early while _vm is null.
        var vm = _vm!;
        bool editable = _shell is not null && _shell.Level.IsVisible(ControlLevel.Full);

        var menu = new MenuFlyout();

        // Top: On Air toggle — the old hover eye.
        var onAir = new ToggleMenuFlyoutItem
        {
            Text = vm.OnAirMenuText,
            IsChecked = _strip!.IsOverride(vm.Id),
        };
        onAir.Click += (_, _) => _strip.ToggleOverride(vm.Id);
        menu.Items.Add(onAir);
        // Below Full level the menu holds only the on-air toggle.
        if (!editable) return menu;

        // Full level (CK-9010 Track 3). Options live in the one shell tray window.
        menu.Items.Add(new MenuFlyoutSeparator());
        var tray = new MenuFlyoutItem { Text = L10n.Get("Camera Settings") };
        tray.Click += (_, _) => _shell?.Tray.Present(TraySurface.CameraSettings(vm.Id));
        menu.Items.Add(tray);
        var rename = new MenuFlyoutItem { Text = L10n.Get("Rename Device…") };
        rename.Click += async (_, _) => await RenameAsync();
        menu.Items.Add(rename);
        var actions = new MenuFlyoutItem { Text = L10n.Get("Camera Actions…") };
        actions.Click += (_, _) =>
        {
            _shell?.Tray.Present(TraySurface.CameraActions(vm.Id));
        };
        menu.Items.Add(actions);
        if (vm.ShowsPtzChip)
        {
            var pad = new MenuFlyoutItem { Text = L10n.Get("PTZ Controls…") };
            pad.Click += (_, _) =>
            {
                _shell?.Tray.Present(TraySurface.CameraActions(vm.Id));
            };
            menu.Items.Add(pad);
        }
        AddCalibrationItem(menu, vm);
        AddZoneItems(menu, vm);
        AddSpeedDialPins(menu, vm);
        AddAutoFrameItems(menu, vm);

        menu.Items.Add(new MenuFlyoutSeparator());
        var groupMenu = new MenuFlyoutSubItem { Text = L10n.Get("Camera Group") };
        foreach (var g in CameraGroupExtensions.Assigned)
        {
            var groupItem = new MenuFlyoutSubItem { Text = (vm.Group == g ? "✓ " : "") + CameraPresentation.GroupName(g) };
            // Numbers in use are disabled. This camera's id is passed, and its current number
            // shows checked.
            var used = _strip.UsedNumbers(g, vm.Id);
            for (int n = 1; n <= 9; n++)
            {
                // The loop variable n is one variable shared by every pass of a for loop, so each
                // click handler captures its own copy. Without it, every item would assign the
                // value n holds after the loop ends.
                int number = n;
                var item = new ToggleMenuFlyoutItem
                {
                    Text = L10n.Get("Camera %@%lld", g.Letter(), n),
                    IsChecked = vm.Group == g && vm.Number == n,
                    IsEnabled = !used.Contains(n),
                };
                item.Click += (_, _) => _strip.AssignGroup(vm.Id, g, number);
                groupItem.Items.Add(item);
            }
            groupMenu.Items.Add(groupItem);
        }
        menu.Items.Add(groupMenu);

        var gfx = new ToggleMenuFlyoutItem { Text = L10n.Get("Graphic Content"), IsChecked = vm.Source.IsGraphicContent };
        // A ToggleMenuFlyoutItem flips IsChecked before Click is raised, so IsChecked already
        // holds the new value here. The same holds for the other toggle items in this menu.
        gfx.Click += (_, _) => _strip.SetGraphicContent(vm.Id, gfx.IsChecked);
        menu.Items.Add(gfx);

        menu.Items.Add(new MenuFlyoutSeparator());
        var unassign = new MenuFlyoutItem { Text = L10n.Get("Unassign Camera"), IsEnabled = vm.Group.IsAssigned() };
        unassign.Click += (_, _) => _strip.Unassign(vm.Id);
        menu.Items.Add(unassign);
        var remove = new MenuFlyoutItem { Text = L10n.Get("Remove Camera") };
        remove.Click += async (_, _) => await RemoveAsync();
        menu.Items.Add(remove);

        // _shell is non-null here because editable required it.
        if (vm.Source.IsCompanion && _shell.Studio.Companion is { Manager: { } companions })
        {
            var disconnect = new MenuFlyoutItem { Text = L10n.Get("Disconnect") };
            disconnect.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["StatusErrorBrush"];
            disconnect.Click += async (_, _) =>
                await DisconnectCompanionAsync(new CompanionDisconnect(
                    companions, vm.Id, vm.Source.DeviceName is { Length: > 0 } d ? d : vm.Caption));
            menu.Items.Add(disconnect);
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        var click = new ToggleMenuFlyoutItem
        {
            Text = L10n.Get("Click to Override (All Cameras)"),
            IsChecked = _strip.ClickToOverrideEnabled,
        };
        click.Click += (_, _) => _strip.ClickToOverrideEnabled = click.IsChecked;
        menu.Items.Add(click);

        return menu;
    }

    /// <summary>A PTZ device gets a context-menu calibrate item (the "Zoom calibration"
    /// lifecycle). Level-2 controls only.</summary>
    private void AddCalibrationItem(MenuFlyout menu, CameraTileViewModel vm)
    {
        // This needs More level and a PTZ service; otherwise no item is added.
        if (_shell is not { } shell || !shell.Level.IsVisible(ControlLevel.More) ||
            shell.Studio.Ptz is not { } ptz) return;
        var calibration = PtzHub.Calibration(ptz, vm.Id, () => vm.Caption);
        var item = new MenuFlyoutItem
        {
            Text = calibration.MenuLabel,
            IsEnabled = calibration.CanCalibrate || calibration.IsRunning,
        };
        ToolTipService.SetToolTip(item, calibration.MenuTooltip);
        item.Click += async (_, _) =>
        {
            if (calibration.IsRunning) calibration.Stop();
            else await CalibrationUi.OfferAsync(shell, calibration, XamlRoot);
        };
        menu.Items.Add(item);
    }

    /// <summary>Stage-zone items (CK-3921 features #2.1–#2.3): add, edit, clear, and one
    /// recall item per positioned zone.</summary>
    private void AddZoneItems(MenuFlyout menu, CameraTileViewModel vm)
    {
        var editor = new StageZoneEditor(_shell!.Studio);
        var zones = editor.Zones(vm.Id);
        var root = XamlRoot;

        menu.Items.Add(new MenuFlyoutSeparator());
        // "Add" appears only once a zone exists; the first zone comes from the Draw item.
        if (zones.Count > 0 && editor.CanAdd(vm.Id))
        {
            var addZone = new MenuFlyoutItem { Text = L10n.Get("Add Stage Zone") };
            addZone.Click += (_, _) => StageZoneSheet.Show(_shell!, vm.Id, root, null, false);
            menu.Items.Add(addZone);
        }
        var drawZone = new MenuFlyoutItem { Text = zones.Count > 0 ? L10n.Get("Edit Stage Zone") : L10n.Get("Draw Stage Zone") };
        drawZone.Click += (_, _) => StageZoneSheet.Show(_shell!, vm.Id, root, null, true);
        menu.Items.Add(drawZone);
        if (zones.Count > 0)
        {
            var clear = new MenuFlyoutItem { Text = L10n.Get("Clear Stage Zone") };
            clear.Click += (_, _) =>
            {
                // Clear the scene you're looking at (CK-3921 #2.5 #11): when the active
                // scene has a zone for this camera, only that zone goes; otherwise the
                // first zone in the group does.
                var scene = _shell!.Studio.Settings;
                // The active zone is used only if it belongs to this camera's list. Otherwise the
                // first listed zone is cleared.
                Guid? id = scene.ActiveStageZoneIdsBySource.TryGetValue(vm.Id, out var active) &&
                           zones.Any(z => z.Id == active)
                    ? active
                    : zones[0].Id;
                editor.Clear(vm.Id, id);
            };
            menu.Items.Add(clear);
        }
        if (zones.Count >= 2)
        {
            var clearAll = new MenuFlyoutItem { Text = L10n.Get("Clear All Zones") };
            clearAll.Click += (_, _) => editor.Clear(vm.Id);
            menu.Items.Add(clearAll);
        }

        // Manual staging: one item per POSITIONED zone — a positionless zone has no preset, so
        // no recall (CK-3936). A PTZ-capable source only — a PTZ Source Preset travels a command
        // channel (CK-3921 feature #2).
        if (!vm.Source.IsPtzCapable) return;
        var positioned = zones.Where(z => z.PresetSlot is not null).ToList();
        if (positioned.Count == 0)
        {
            // This disabled item tells the user why no recall items are listed.
            menu.Items.Add(new MenuFlyoutItem { Text = L10n.Get("No Stage Zones"), IsEnabled = false });
            return;
        }
        foreach (var zone in positioned)
        {
            var recall = new MenuFlyoutItem { Text = L10n.Get("Recall: %@", zone.Name ?? zone.DisplayName) };
            recall.Click += (_, _) => AutoSwitcherHub.RecallStageZone?.Invoke(vm.Id, zone.Id);
            menu.Items.Add(recall);
        }
        // Step the pack around without a visit to the panel or the badge (CK-3921 #2.3 #7).
        if (positioned.Count >= 2)
        {
            var next = new MenuFlyoutItem { Text = L10n.Get("Move to Next Zone") };
            next.Click += (_, _) => MoveToZone(vm.Id, positioned, +1);
            var prev = new MenuFlyoutItem { Text = L10n.Get("Move to Previous Zone") };
            prev.Click += (_, _) => MoveToZone(vm.Id, positioned, -1);
            menu.Items.Add(next);
            menu.Items.Add(prev);
        }
    }

    /// <summary>Recalls the previous/next positioned zone for a camera, wrapping around
    /// (CK-3921 #2 rider). Starting from where this camera is at program, or zone one
    /// if it hasn't moved yet.</summary>
    private void MoveToZone(Guid camera,
        System.Collections.Generic.IReadOnlyList<PtzPositionedStageZone> zones, int step)
    {
        var current = _shell!.Studio.Settings.ActiveStageZoneIdsBySource.TryGetValue(camera, out var active)
            ? active
            : (Guid?)null;
        int index = zones.ToList().FindIndex(z => z.Id == current);
        // C# % keeps the sign of the left operand. With 3 zones, stepping -1 from index 0 gives
        // -1, and the next line turns that into 2. A camera with no active zone counts as index 0,
        // so Next lands on the second zone and Previous on the last.
        index = ((index < 0 ? 0 : index) + step) % zones.Count;
        if (index < 0) index += zones.Count;
        AutoSwitcherHub.RecallStageZone?.Invoke(camera, zones[index].Id);
    }

    /// <summary>Nested "Speed Dial" submenu: the gestures that can be pinned to the dial
    /// (CK-3630 §2), in the dial's default order.</summary>
    private void AddSpeedDialPins(MenuFlyout menu, CameraTileViewModel vm)
    {
        var settings = _shell!.Studio.Settings;
        var source = vm.Source;
        var context = new SpeedDialContext(
            source.Type == CameraSourceType.Ndi,
            source.IsPtzCapable || source.IsVirtualPtz,
            PositionedZones: 0, source.HasFrame,
            source.IsGraphicContent,
            CameraHub.IsBoardReaderCamera?.Invoke(vm.Id) ?? false,
            source.IsCompanion, HasReceiver: true);   // pinning, not placing — offered whether or not a receiver runs

        var submenu = new MenuFlyoutSubItem
        {
            Text = L10n.Get("Speed Dial"),
        };
        foreach (var action in CameraSpeedDial.DefaultOrder.Where(a =>
            CameraSpeedDial.IsAvailable(a, context with { PositionedZones = 2 })))
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = CameraSpeedDial.Title(action),
                IsChecked = settings.PinnedCameraTileActionIds.Contains(CameraSpeedDial.Raw(action)),
            };
            item.Click += (_, _) =>
            {
                CameraSpeedDial.SetPinned(settings, action, item.IsChecked);
                _shell.Studio.SettingsChanged();
            };
            submenu.Items.Add(item);
        }
        menu.Items.Add(submenu);
    }

    private void AddAutoFrameItems(MenuFlyout menu, CameraTileViewModel vm)
    {
        var studio = _shell?.Studio;
        if (studio is null) return;
        bool enabled = studio.IsAutoFrameEnabled(vm.Id);
        var toggle = new ToggleMenuFlyoutItem { Text = L10n.Get("Auto-Frame Camera"), IsChecked = enabled };
        toggle.Click += (_, _) => studio.SetAutoFrameEnabled(vm.Id, toggle.IsChecked);
        menu.Items.Add(toggle);
        // The follow-subject choices are listed only while auto-framing is on. The menu is rebuilt
        // on every right-click, so it matches the current state.
        if (!enabled) return;
        var follow = new MenuFlyoutSubItem { Text = L10n.Get("Auto-Frame Follows") };
        var current = studio.AutoFrameSubjectFor(vm.Id);
        foreach (var subject in new[] { AutoFrameSubject.People, AutoFrameSubject.TwoPeople, AutoFrameSubject.CatsAndDogs })
        {
            var choice = new ToggleMenuFlyoutItem
            {
                Text = L10n.Get(AutoFrameSubjectInfo.DisplayName(subject)),
                IsChecked = subject == current,
            };
            choice.Click += (_, _) => studio.SetAutoFrameSubject(vm.Id, subject);
            follow.Items.Add(choice);
        }
        menu.Items.Add(follow);
    }

    private async Task RenameAsync()
    {
        if (_vm is null || _strip is null || XamlRoot is null) return;
        var box = new TextBox { PlaceholderText = CameraPresentation.ShortNdiName(_vm.Source.SourceName) };
        // A device with no name of its own opens with an empty box. The placeholder then shows the
        // short source name.
        box.Text = _vm.Source.DeviceName ?? "";
        box.MinWidth = 280;
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Get("The name shown for this device on its camera tiles. It calls itself “%@”. Leave blank to use that.", _vm.Source.SourceName),
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(box);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Rename Device"),
            Content = stack,
            PrimaryButtonText = L10n.Get("Save"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Only Save writes the name, and an empty string is passed through as typed. Cancel and
        // Escape change nothing.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            _strip.SetDeviceName(_vm.Id, box.Text);
        }
    }

    /// <summary>Companion disconnect confirm: say what's kept and offer the two outcomes —
    /// keep the name for a reconnect, or forget the device.</summary>
    private async Task DisconnectCompanionAsync(CompanionDisconnect disconnect)
    {
        if (disconnect.NeedsChoice && XamlRoot is not null)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = disconnect.Title,
                Content = new TextBlock { Text = disconnect.Message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
                PrimaryButtonText = CompanionDisconnect.KeepLabel,
                SecondaryButtonText = CompanionDisconnect.ForgetLabel,
                CloseButtonText = L10n.Get("Cancel"),    // no unkeyed literal reaches the UI
                DefaultButton = ContentDialogButton.Primary,
            };
            var answer = await dialog.ShowAsync();
            // None means Cancel or Escape, and the device is left connected. Secondary means
            // forget; Primary keeps the name for a reconnect.
            if (answer == ContentDialogResult.None) return;
            disconnect.Run(answer == ContentDialogResult.Secondary);
        }
        else
        {
            // When no choice is needed, or there is no XamlRoot to host a dialog, the keep outcome
            // runs directly.
            disconnect.Run(false);
        }
    }

    private async Task RemoveAsync()
    {
        if (_vm is null || _strip is null || XamlRoot is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Remove Camera?"),
            Content = new TextBlock
            {
                Text = L10n.Get("Should PelvaLia automatically reconnect this camera if it appears again, or ask you first?"),
                TextWrapping = TextWrapping.Wrap,
                Width = 320,
            },
            PrimaryButtonText = L10n.Get("Auto-Reconnect"),
            SecondaryButtonText = L10n.Get("Don't Reconnect"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await dialog.ShowAsync();
        // Primary removes the camera with auto-reconnect, Secondary removes it without. The close
        // button removes nothing.
        if (result == ContentDialogResult.Primary) _strip.RemoveCamera(_vm.Id, autoReconnect: true);
        else if (result == ContentDialogResult.Secondary) _strip.RemoveCamera(_vm.Id, autoReconnect: false);
    }
}
