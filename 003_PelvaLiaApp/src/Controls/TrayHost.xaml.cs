/*
 * TrayHost renders the tray's rail and open surface from a ShellViewModel that Initialize
 * supplies. Initialize subscribes to the view model, its tray and its control level, and each
 * relevant change runs Refresh. Refresh rebuilds every rail item, resizes the columns and builds
 * the surface content only when the current surface id differs from the one shown. Rail items call
 * back into Invoke, which toggles surfaces on the tray; the chevron, callout, unlock and
 * drag-handle handlers change the view model and then usually call Refresh directly. Initialize
 * must run before any handler fires, since the handlers dereference _vm without a check.
 */
using System.ComponentModel;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Platform;
using PelvaLia.App.Shell;
using PelvaLia.Core;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Controls;

/// <summary>
/// The tray: closed, it shows only the rail; open, it shows the chosen surface beside the rail.
/// Hosts exactly one surface at a time, replaced on switch; the drag handle resizes it.
/// </summary>
public sealed partial class TrayHost : UserControl
{
    /// <summary>
    /// Null until Initialize; Refresh returns early while it is null, but every other handler
    /// assumes it is set.
    /// </summary>
    private ShellViewModel? _vm;
    /// <summary>
    /// Id of the surface whose content sits in SurfaceContent, so Refresh can skip rebuilding it;
    /// null whenever the tray is closed.
    /// </summary>
    private string? _shownId;
    /// <summary>
    /// Pointer X at press, taken against the same element that the release handler measures
    /// against.
    /// </summary>
    private double _dragStartX;
    /// <summary>
    /// True between a press and a release or cancel on the drag handle; the exit handler reads it
    /// to keep the hover color during a drag.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// The running pulse animation; non-null only between UpdatePulse starting and stopping it.
    /// </summary>
    private Storyboard? _pulse;

    public TrayHost()
    {
        InitializeComponent();
    }

    public void Initialize(ShellViewModel vm)
    {
        _vm = vm;
        // Hands the scene and overlay slot containers to ShellSlots' static properties; a later
        // Initialize overwrites them.
        ShellSlots.SceneSlots = SceneSlots;
        ShellSlots.OverlaySlots = OverlaySlots;
        // Localized text is assigned here rather than declared in XAML.
        UnlockButton.Content = L10n.Get("Unlock");
        UnlockCancel.Content = L10n.Get("Cancel");
        UnlockText.Text = L10n.Get("This profile is locked to Basic controls. Enter the passcode to show more.");
        UnlockBox.PlaceholderText = L10n.Get("Passcode");

        // Tray and level changes refresh unconditionally, while view-model changes are filtered in
        // OnVmChanged; the final Refresh paints the initial state.
        vm.PropertyChanged += OnVmChanged;
        vm.Tray.PropertyChanged += (_, _) => Refresh();
        vm.Level.Changed += Refresh;
        Refresh();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these properties feed what Refresh draws; any other property change is ignored.
        if (e.PropertyName is nameof(ShellViewModel.TrayEffectiveWidth)
                           or nameof(ShellViewModel.GetReadyNeedsAttention)
                           or nameof(ShellViewModel.IsBigButtonMode)
                           or nameof(ShellViewModel.CalloutDismissed)
                           or nameof(ShellViewModel.EntitlementsVersion))
            Refresh();
    }

    /// <summary>
    /// Parses "#RRGGBB" by fixed offsets, e.g. "#B0B6C2" gives r=0xB0, g=0xB6, b=0xC2; alpha comes
    /// only from the argument. A string shorter than seven characters or with non-hex digits
    /// throws.
    /// </summary>
    private static SolidColorBrush Brush(string hex, byte alpha = 0xFF)
    {
        byte r = System.Convert.ToByte(hex.Substring(1, 2), 16);
        byte g = System.Convert.ToByte(hex.Substring(3, 2), 16);
        byte b = System.Convert.ToByte(hex.Substring(5, 2), 16);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, r, g, b));
    }

    /// <summary>
    /// Panel tabs and the ministry, creators and sports ids compare against a freshly built
    /// surface, while cinematic and cameraActions match by kind alone, so they count as open for
    /// any camera. Unknown ids are never open.
    /// </summary>
    private bool IsOpen(RailTab tab) => tab.Panel is { } p
        ? _vm!.Tray.Current == TraySurface.Panel(p)
        : tab.Id switch
        {
            "ministry" => _vm!.Tray.Current == TraySurface.Ministry(),
            "creators" => _vm!.Tray.Current == TraySurface.Creators(),
            "sports" => _vm!.Tray.Current == TraySurface.Sports(),
            "cinematic" => _vm!.Tray.Current?.Kind == TraySurfaceKind.Cinematic,
            "cameraActions" => _vm!.Tray.Current?.Kind == TraySurfaceKind.CameraActions,
            _ => false,
        };

    /// <summary>
    /// Mirrors IsOpen: panel tabs go through TogglePanel, named ids toggle their surface, and an
    /// unknown id does nothing.
    /// </summary>
    private void Invoke(RailTab tab)
    {
        if (tab.Panel is { } p) { _vm!.TogglePanel(p); return; }
        switch (tab.Id)
        {
            case "ministry": _vm!.Tray.Toggle(TraySurface.Ministry()); break;
            case "creators": _vm!.Tray.Toggle(TraySurface.Creators()); break;
            case "sports": _vm!.Tray.Toggle(TraySurface.Sports()); break;
            case "cinematic":
            case "cameraActions":
                // Camera-scoped tiles open for the first camera.
                var camera = _vm!.Studio.Cameras.FirstOrDefault();
                // With no camera, a transient message is shown and the tray is left unchanged.
                if (camera is null)
                {
                    _vm.ShowTransient(tab.Id == "cinematic"
                        ? L10n.Get("Add a camera first — Cinematic effects run on a camera.")
                        : L10n.Get("Add a camera first — Camera Actions run on a camera."));
                    break;
                }
                _vm.Tray.Toggle(tab.Id == "cinematic"
                    ? TraySurface.Cinematic(camera.Id)
                    : TraySurface.CameraActions(camera.Id));
                break;
        }
    }

    /// <summary>The theme's ink color at the given opacity.</summary>
    private static Color InkAt(double opacity)
    {
        // Throws if the InkBrush resource is missing or not a SolidColorBrush. Alpha is scaled and
        // truncated, e.g. ink alpha 255 at 0.78 gives 198.9, stored as 198.
        var ink = ((SolidColorBrush)Application.Current.Resources["InkBrush"]).Color;
        return Windows.UI.Color.FromArgb((byte)(ink.A * opacity), ink.R, ink.G, ink.B);
    }

    /// <summary>
    /// Refresh passes the tray's open state as compact, so rail items shrink while a surface is
    /// shown. The wash is transparent unless this tab is open, then 0x2E alpha. Tap height is 50
    /// unless compact or big; icon size is the base times IconScale times 0.75, e.g. 19.5 when
    /// compact with a scale of 1.
    /// </summary>
    private RailItem ItemFor(RailTab tab, bool compact, bool big)
    {
        bool open = IsOpen(tab);
        var hue = Brush(tab.Tint);
        return new RailItem
        {
            Glyph = tab.Glyph,
            CaptionTop = L10n.Get(tab.CaptionTop),
            CaptionBottom = L10n.Get(tab.CaptionBottom),
            Tooltip = tab.TooltipHeadline + "\n" + L10n.Get(tab.Tooltip),
            TintBrush = hue,
            WashBrush = Brush(tab.Tint, open ? (byte)0x2E : (byte)0x00),
            TapHeight = (compact || big) ? RailTabs.TapHeight(compact, big, false, tab.Id == "broadcast") : 50,
            IconSize = (compact ? 26 : 29) * RailTabs.IconScale(compact, big) * (3.0 / 4.0),
            IsOpen = open,
            Compact = compact,
            Invoke = () => Invoke(tab),
            Icon = RailItem.IconFor(tab.Id),
            // The broadcast tab is outlined in its own tint.
            OutlineBrush = tab.Id == "broadcast" ? Brush(tab.Tint, 0xB0) : (Brush)Application.Current.Resources["TileBorderBrush"],
        };
    }

    private void Refresh()
    {
        if (_vm is null) return;
        bool open = _vm.Tray.IsOpen;
        bool big = _vm.IsBigButtonMode;

        Width = _vm.TrayEffectiveWidth;
        // Open, the rail narrows to 50 to make room for the surface; closed, it is 150 wide.
        RailColumn.Width = new GridLength(open ? 50 : 150);
        DragHandle.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Closed, the column drops to zero width so the rail owns the whole strip.
        HandleColumn.Width = new GridLength(open ? 4 : 0);

        // Visible tabs are split into three lists: scenes, overlays and everything else, so each
        // tab lands in exactly one list. RailItems are rebuilt on every Refresh.
        var tabs = RailTabs.Visible(_vm.Level, _vm.ModuleUnlocked).ToList();
        ScenesTab.ItemsSource = tabs.Where(t => t.Id == "scenes").Select(t => ItemFor(t, open, big)).ToList();
        OverlaysTab.ItemsSource = tabs.Where(t => t.Id == "overlays").Select(t => ItemFor(t, open, big)).ToList();
        OtherTabs.ItemsSource = tabs.Where(t => t.Id is not ("scenes" or "overlays")).Select(t => ItemFor(t, open, big)).ToList();
        // Settings is not one of the visible tabs and is built here by hand.
        bool settingsOpen = _vm.Tray.Current?.Kind == TraySurfaceKind.Settings;
        // A fixed neutral tint, independent of the page theme.
        SettingsTab.ItemsSource = new List<RailItem>
        {
            new()
            {
                Glyph = "\uE713",
                CaptionTop = L10n.Get("SETTINGS"),
                CaptionBottom = "",
                Tooltip = "Settings  Ctrl+,\n" + L10n.Get("App preferences and configuration"),
                TintBrush = Brush("#B0B6C2"),
                WashBrush = Brush("#B0B6C2", settingsOpen ? (byte)0x2E : (byte)0x00),
                TapHeight = (open || big) ? RailTabs.TapHeight(open, big, false, false) : 50,
                IconSize = (open ? 26 : 29) * RailTabs.IconScale(open, big) * (3.0 / 4.0),
                IsOpen = settingsOpen,
                Compact = open,
                Art = new GearIcon(
                    open ? new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x8E, 0x8E, 0x93))
                         : new SolidColorBrush(InkAt(0.78)),
                    open ? 26 : 32),
                Invoke = () => { if (settingsOpen) _vm.Tray.Dismiss(); else _vm.Router.Execute("app.settings"); },
            },
        };
        // Visibility must be set before UpdatePulse, which reads it.
        GetReadyAlert.Visibility = _vm.GetReadyNeedsAttention ? Visibility.Visible : Visibility.Collapsed;
        ToolTipService.SetToolTip(GetReadyAlert, L10n.Get("Get Ready has items that need attention"));
        UpdatePulse();

        // Closed, the surface is collapsed and its content released; switching surfaces
        // replaces only the slot's content.
        if (!open)
        {
            SurfaceArea.Visibility = Visibility.Collapsed;
            SurfaceContent.Content = null;
            // Clearing the id makes reopening the same surface build fresh content.
            _shownId = null;
            return;
        }
        SurfaceArea.Visibility = Visibility.Visible;
        var current = _vm.Tray.Current!;
        var registration = TrayPanelRegistry.Resolve(current);
        // Content is built only when the id changes, so refreshes for width or level changes keep
        // the existing surface instance and its state.
        if (_shownId != current.Id)
        {
            try { SurfaceContent.Content = registration.Factory(_vm); }
            catch (Exception ex)
            {
                // A failing factory is logged and replaced by a PlaceholderPane; _shownId is still
                // set, so the build is not retried until the id changes or the tray closes.
                _vm.Studio.Log.Error("Tray", $"Surface {current.Id} failed to build", ex);
                SurfaceContent.Content = new PlaceholderPane(current.Id, ex.Message);
            }
            _shownId = current.Id;
            // A pending unlock prompt is hidden whenever the surface changes.
            UnlockRow.Visibility = Visibility.Collapsed;
        }
        // A registration that owns its header hides the host header.
        bool show = registration.OwnsHeader;
        Header.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        TitleText.Text = TrayPanelRegistry.TitleFor(current, registration);
        BackText.Text = L10n.Get("Back");
        // The back button reads as Close when the tray has no back destination.
        ToolTipService.SetToolTip(BackButton, _vm.Tray.BackDestination is not null
            ? L10n.Get("Back") : L10n.Get("Close"));
        UpdateChevrons();
        UpdateCallout();
    }

    /// <summary>The Get-Ready alert pulses while visible, unless animations are turned off.</summary>
    private void UpdatePulse()
    {
        // Creates the storyboard once when pulsing starts and tears it down when it stops,
        // resetting opacity so the alert is not left dimmed. Opacity runs 0.45 to 1 and back
        // indefinitely.
        bool pulsing = GetReadyAlert.Visibility == Visibility.Visible && NativeMethods.AnimationsEnabled();
        if (pulsing && _pulse is null)
        {
            _pulse = new Storyboard();
            var anim = new DoubleAnimation
            {
                From = 0.45, To = 1.0,
                Duration = (Duration)Application.Current.Resources["MotionPulse"],
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTarget(anim, GetReadyAlert);
            Storyboard.SetTargetProperty(anim, "Opacity");
            _pulse.Children.Add(anim);
            _pulse.Begin();
        }
        else if (!pulsing && _pulse is not null)
        {
            _pulse.Stop();
            _pulse = null;
            GetReadyAlert.Opacity = 1;
        }
    }

    /// <summary>
    /// Any level other than Basic or More is named Full.
    /// </summary>
    private static string LevelName(ControlLevel l) => L10n.Get(l == ControlLevel.Basic ? "Basic" : l == ControlLevel.More ? "More" : "Full");

    private void UpdateChevrons()
    {
        double w = _vm!.TrayEffectiveWidth;
        // A null step means no further level or width in that direction, and the chevron is
        // hidden.
        var wider = _vm.Level.StepWider(w);
        var narrower = _vm.Level.StepNarrower(w);
        WiderButton.Visibility = wider is null ? Visibility.Collapsed : Visibility.Visible;
        NarrowerButton.Visibility = narrower is null ? Visibility.Collapsed : Visibility.Visible;
        // The chevrons step between control levels; the tooltips name the target level.
        ToolTipService.SetToolTip(WiderButton, (int)_vm.Level.Saved < (int)ControlLevel.Full
            ? L10n.Get("Show more controls (%@)", LevelName(_vm.Level.Saved + 1))
            : L10n.Get("Widen panel"));
        ToolTipService.SetToolTip(NarrowerButton, _vm.Level.Saved > ControlLevel.Basic
            ? L10n.Get("Show fewer controls (%@)", LevelName(_vm.Level.Saved - 1))
            : L10n.Get("Narrow panel"));
        ToolTipService.SetToolTip(CloseButton, L10n.Get("Close panel"));
    }

    private void UpdateCallout()
    {
        bool show = _vm!.Level.ShowCallout(_vm.CalloutDismissed);
        Callout.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        CalloutText.Text = L10n.Get("You're on Basic controls; the app manages the rest. Click ‹ above for more control.");
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
        => _vm!.Tray.GoBack();

    private void OnCloseClick(object sender, RoutedEventArgs e) => _vm!.Tray.Dismiss();

    private void OnGetReadyClick(object sender, RoutedEventArgs e)
        => _vm!.Tray.Present(TraySurface.GetReadyChecklist());

    private void OnWiderClick(object sender, RoutedEventArgs e)
    {
        // Using the chevron spends the callout's remaining uses.
        _vm!.Studio.Settings.ControlLevelCalloutUses = _vm.Studio.Settings.ControlLevelCalloutLimit;
        // Locked: show the unlock row with an empty, focused passcode box and don't step.
        if (_vm.Level.IsLocked)
        {
            UnlockRow.Visibility = Visibility.Visible;
            UnlockError.Visibility = Visibility.Collapsed;
            UnlockBox.Password = "";
            UnlockBox.Focus(FocusState.Programmatic);
            return;
        }
        _vm.StepWider();
        Refresh();
    }

    private void OnNarrowerClick(object sender, RoutedEventArgs e)
    {
        _vm!.StepNarrower();
        Refresh();
    }

    private void OnCalloutDismiss(object sender, RoutedEventArgs e)
    {
        _vm!.CalloutDismissed = true;
        // Dismissal counts as one use; the change is reported through SettingsChanged.
        _vm.Studio.Settings.ControlLevelCalloutUses++;
        _vm.Studio.SettingsChanged();
        UpdateCallout();
    }

    private void OnUnlockClick(object sender, RoutedEventArgs e)
    {
        // On a wrong passcode the row stays open with an error; on success the width is raised to
        // at least 630, e.g. 420 becomes 630.
        if (_vm!.Level.TryUnlock(UnlockBox.Password))
        {
            UnlockRow.Visibility = Visibility.Collapsed;
            // Once unlocked, the panel is at least 630 wide.
            if (_vm.TrayEffectiveWidth < 630) _vm.SetTrayWidth(630);
            Refresh();
        }
        else
        {
            UnlockError.Text = L10n.Get("That passcode isn't right.");
            UnlockError.Visibility = Visibility.Visible;
        }
    }

    private void OnUnlockCancel(object sender, RoutedEventArgs e) => UnlockRow.Visibility = Visibility.Collapsed;

    private void OnUnlockKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter reuses the click handler; KeyRoutedEventArgs is passed as its RoutedEventArgs.
        if (e.Key == Windows.System.VirtualKey.Enter) OnUnlockClick(sender, e);
    }

    // Clip the surface area to its own bounds.
    private void OnSurfaceSizeChanged(object sender, SizeChangedEventArgs e)
        => SurfaceArea.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };

    private void OnHandlePressed(object sender, PointerRoutedEventArgs e)
    {
        _dragging = true;
        _dragStartX = e.GetCurrentPoint(Parent as UIElement ?? this).Position.X;
        // Capturing keeps release events coming even when the pointer leaves the thin handle.
        DragHandle.CapturePointer(e.Pointer);
    }

    private void OnHandleReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        DragHandle.ReleasePointerCapture(e.Pointer);
        // Positive dx means a drag to the right, e.g. press at 300 and release at 180 gives -120;
        // the view model turns it into a width.
        double dx = e.GetCurrentPoint(Parent as UIElement ?? this).Position.X - _dragStartX;
        _vm!.TrayDragReleased(dx);
        Refresh();
    }

    /// <summary>
    /// A canceled drag clears the flag without calling TrayDragReleased, so the width stays
    /// unchanged.
    /// </summary>
    private void OnHandleCanceled(object sender, PointerRoutedEventArgs e) => _dragging = false;

    private void OnHandleEntered(object sender, PointerRoutedEventArgs e)
        => DragHandle.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x8C, 0x80, 0x80, 0x80));

    /// <summary>
    /// Leaving the handle mid-drag keeps the hover color; otherwise it returns to the fainter idle
    /// color.
    /// </summary>
    private void OnHandleExited(object sender, PointerRoutedEventArgs e)
        => DragHandle.Background = _dragging ? DragHandle.Background : new SolidColorBrush(Windows.UI.Color.FromArgb(0x38, 0x80, 0x80, 0x80));
}
