/*
 * Builds the PTZ tab for one camera as a UserControl whose only content is a StackPanel that Build
 * clears and refills from scratch. The constructor creates the pad and preset view models only
 * when the studio has a PTZ controller. Without one it shows a single caption, hooks no handlers,
 * and Build never adds anything. Build runs again when the control level changes and when the
 * width crosses the narrow threshold, and Columns reads the stored narrow flag to pick its grid
 * layout. Lens captions are updated in place through lensLabels instead of by a rebuild, and
 * Unloaded detaches the level handler and disposes the pad view model.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.CameraActions;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.CourtTracking;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz
{
    /// <summary>The PTZ tab for one camera: pad, crawl, lens, presets, motion and tracking controls,
    /// plus connection and brand panels at the advanced level.</summary>
    public sealed class PtzControlPanel : UserControl
    {
        private readonly ShellViewModel shell;
        /// <summary>
        /// Null only when no PTZ controller existed at construction; Build and its helpers rely on
        /// that guard, hence the null-forgiving uses below.
        /// </summary>
        private readonly PtzPadViewModel? vm;
        private readonly PtzPresetsViewModel? presets;
        private readonly Guid id;
        private readonly bool showConnection;
        /// <summary>
        /// Called each time a connection or brand view is built, not cached, so a changed saved
        /// name is picked up on the next rebuild.
        /// </summary>
        private readonly System.Func<string> sourceName;
        private readonly StackPanel root = new() { Spacing = 14, Padding = new Thickness(10) };
        /// <summary>
        /// Maps each lens button to its caption so RefreshLensLabels can retext them without a
        /// rebuild; Lens clears it on every build.
        /// </summary>
        private readonly Dictionary<LensConfirmation, TextBlock> lensLabels = [];
        private Grid? columns;
        /// <summary>
        /// Last width class seen; starts false, so the first Build lays out wide until a
        /// SizeChanged reports a narrow width.
        /// </summary>
        private bool narrow;

        public PtzControlPanel(ShellViewModel shell, Guid cameraId, bool showConnection = false, Func<string>? sourceName = null)
        {
            this.shell = shell;
            this.id = cameraId;
            this.showConnection = showConnection;
            // The default is a lambda, so the saved source names are read again on every call.
            this.sourceName = sourceName ?? (() => shell.Studio.Settings.SavedSourceNames.GetValueOrDefault(cameraId));
            Content = root;

            var controller = shell.Studio.Ptz;
            // Early return leaves vm and presets null and attaches no handlers, so this caption is
            // all the panel ever shows.
            if (controller is null)
            {
                root.Children.Add(PtzUi.Caption(PtzText.Get("PTZ Not Detected"), 11, 0.7));
                return;
            }

            vm = new PtzPadViewModel(shell.Studio, controller, cameraId);
            presets = new PtzPresetsViewModel(shell.Studio, controller, cameraId);
            // Subscribed here and removed in Unloaded; a level switch discards and rebuilds the
            // whole panel.
            shell.Level.Changed += Build;
            // Only a LensConfirming change is acted on, and it only retexts the lens buttons,
            // posted through the dispatcher queue; the null-conditional skips it when the control
            // has no queue.
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.LensConfirming)) DispatcherQueue?.TryEnqueue(RefreshLensLabels); };
            // Rebuilds only when the width crosses the narrow threshold in either direction;
            // resizing within the same class keeps the current tree.
            SizeChanged += (_, e) => { var n = TrayWidths.IsNarrowContent(e.NewSize.Width); if (n != narrow) { narrow = n; Build(); } };

            // Polls the view model while the control is loaded, at the interval from the camera
            // status refresh setting.
            PtzUi.WhileLoaded(this, () => shell.Studio.Settings.CameraStatusRefreshSeconds, () => vm.Refresh());
            // Stop motion and detach the level observer when leaving the tree (tab switch).
            Unloaded += (_, _) => { shell.Level.Changed -= Build; vm.Dispose(); };
            // First build runs with narrow still false.
            Build();
        }

        private void Build()
        {
            if (vm is null || presets is null) return;
            // Everything below is recreated, including the presets, motion and tracking views, so
            // none of their per-instance state survives a rebuild.
            root.Children.Clear();
            // Full level decides every advanced-only element below and which brand panels qualify.
            var advanced = shell.Level.IsVisible(ControlLevel.Full);

            if (vm.IsCapable)
            {
                if (vm.IsRestricted) root.Children.Add(Banner());
                // The drive selector needs both full level and the view model's ShowsPadDrive.
                if (advanced && vm.ShowsPadDrive) root.Children.Add(PadDrive());
                root.Children.Add(Columns(advanced));
                root.Children.Add(Crawl(advanced));
                if (advanced) root.Children.Add(PtzUi.SliderRow(PtzText.Get("Pan/Tilt Speed"), 0.01, 1.0, 0.01, vm.DefaultSpeed, () => vm.DefaultSpeedText, v => vm.DefaultSpeed = v));
                root.Children.Add(Lens());
                root.Children.Add(PtzUi.Divider());
                root.Children.Add(new PresetsView(presets, false, advanced));
                root.Children.Add(PtzUi.Divider());
                root.Children.Add(new CinematicMotionView(shell, id));
                root.Children.Add(PtzUi.Divider());
                root.Children.Add(new FollowThePlayView(shell, id));
                // Power user: per-camera PTZ connection settings live with the controls; Basic sees
                // none of it. Only where the caller passes the flag.
                if (showConnection && advanced) { root.Children.Add(PtzUi.Divider()); root.Children.Add(new PtzConnectionView(shell, id, sourceName)); }
            }
            else if (advanced)
            {
                // Nothing detected: the card explains itself, and the connection settings stay reachable
                // to get out of this state.
                var notDetected = PtzUi.Column(6, PtzUi.Icon("\uE8E5", 32), PtzUi.Text(PtzConnectionViewModel.NotDetectedTitle, 15, true), PtzUi.Caption(PtzConnectionViewModel.NotDetectedBody, 11, 0.7));
                notDetected.HorizontalAlignment = HorizontalAlignment.Center;
                root.Children.Add(notDetected);
                // Both branches add the connection view; the flag only adds a divider before it,
                // so the settings stay reachable at full level.
                if (showConnection)
                {
                    root.Children.Add(PtzUi.Divider());
                    root.Children.Add(new PtzConnectionView(shell, id, sourceName));
                }
                else root.Children.Add(new PtzConnectionView(shell, id, sourceName));
            }
            // Runs whether or not the camera is capable, so brand controls can appear beside the
            // not-detected card.
            if (advanced)
            {
                // OBSBOT controls, only for a camera whose model is known.
                if (shell.Studio.Ptz.ObsbotModelFor(id) is { } obsbotModel)
                {
                    root.Children.Add(PtzUi.Divider());
                    root.Children.Add(new BrandPanelView(shell, new ObsbotPanelViewModel(shell.Studio.Ptz, id, obsbotModel,
                        () => PtzHub.CourtTracking()?.IsTracking(id) == true)));
                }
                // Brand panels: every one at the advanced level; below it only those that don't require full level.
                if (BrandPanels.Create(shell, id, sourceName) is { } brand) { root.Children.Add(PtzUi.Divider()); root.Children.Add(new BrandPanelView(shell, brand)); }
            }
            else if (BrandPanels.Create(shell, id, sourceName) is { RequiresFullLevel: false } consumerBrand)
            {
                root.Children.Add(PtzUi.Divider());
                root.Children.Add(new BrandPanelView(shell, consumerBrand));
            }
        }

        // ── Network-restriction banner ────────────────────────────────────────────────────────
        private UIElement Banner()
        {
            var msg = PtzUi.Caption(PtzText.RestrictionBanner, 11, 1.0); msg.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
            var fix = new HyperlinkButton { Content = PtzText.AdjustSettings, Padding = new Thickness(4, 0, 4, 0) };
            fix.Click += (_, _) => shell.Tray.Present(TraySurface.Settings("autoSwitcher"));
            // The row holds only the icon; the title is added to it on the next line by casting
            // the column's first child, which must stay that row.
            var body = PtzUi.Column(4, PtzUi.Row(6, PtzUi.Icon("\uE72E", 12)), msg, fix);
            ((StackPanel)body.Children[0]).Children.Add(PtzUi.Text(PtzText.Get("PTZ controls disabled while live"), 11, true));
            return new Border { Child = body,
                Padding = new Thickness(8), CornerRadius = new CornerRadius(8),
                BorderBrush = PtzUi.TryRes("WarningBrush"), BorderThickness = new Thickness(1),
                Background = PtzUi.Res("RecessBrush") };
        }

        /// Choose whether the pad drives the motor or digitally.
        private UIElement PadDrive()
        {
            var seg = PtzUi.Row(8, PtzUi.Text(PtzText.Get("Pad drives"), 11, false, 0.7));
            // The digital option is only enabled while the camera can be driven digitally.
            var toggle = PtzUi.Segmented([false, true], d => PtzText.Get(d ? "Digital" : "Motor"), vm!.IsDigital, d => vm.SetDigital(d),
                d => !d || vm.CanDriveDigitally);
            ToolTipService.SetToolTip(toggle, vm.PadDriveTooltip);
            seg.Children.Add(toggle);
            return seg;
        }

        private UIElement Columns(bool full)
        {
            // Stored in the field; opacity is read from the view model once per build, not bound.
            columns = new Grid { ColumnSpacing = 24, RowSpacing = 10, Opacity = vm!.ColumnsOpacity };
            var joy = PtzUi.Column(4, PtzUi.Text(PtzText.Get("Pan / Tilt"), 10, false, 0.7), new JoystickView(vm));
            var zoom = PtzUi.Column(4, PtzUi.Text(PtzText.Get("Zoom"), 10, false, 0.7),
                PtzUi.Row(6, Hold("\uE8A3", 44, 44, PadDirection.ZoomIn), Hold("\uE71F", 44, 44, PadDirection.ZoomOut)));
            var focus = PtzUi.Column(4, PtzUi.Text(PtzText.Get("Focus"), 10, false, 0.7));
            var autoFocus = PtzUi.Pill(PtzText.Get("Auto"), vm.AutoFocus, PtzText.Get("Enable auto focus"));
            autoFocus.Width = 70;
            focus.Children.Add(autoFocus);
            // Near and far only at full level; both release through the same FocusRelease.
            if (full) focus.Children.Add(PtzUi.Row(6, PtzUi.HoldButton(PtzUi.Icon("\uE738", 12), 32, 32, () => vm.FocusPress(false), vm.FocusRelease, PtzText.Get("Focus near")), PtzUi.HoldButton(PtzUi.Icon("\uE710", 12), 32, 32, () => vm.FocusPress(true), vm.FocusRelease, PtzText.Get("Focus far"))));

            // Narrow gives two equal star columns and two auto rows, with the joystick spanning
            // row 0 and zoom and focus side by side in row 1. Wide puts all three in row 0 across
            // three auto columns.
            if (narrow)
            {
                // Narrow width: joystick row on top, zoom + focus wrap under it.
                columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The span of 2 matches the two star columns added above.
                columns.Children.Add(joy); Grid.SetColumnSpan(joy, 2);
                columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(zoom, 1); Grid.SetRow(focus, 1); Grid.SetColumn(focus, 1);
            }
            else
            {
                for (var i = 0; i < 3; i++) columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                columns.Children.Add(joy);
                Grid.SetColumn(zoom, 1);
                Grid.SetColumn(focus, 2);
            }
            columns.Children.Add(zoom);
            columns.Children.Add(focus);
            return columns;
        }

        /// <summary>Tap-and-hold zoom button.</summary>
        private UIElement Hold(string glyph, double w, double h, PadDirection d) =>
            PtzUi.HoldButton(PtzUi.Icon(glyph, 16), w, h, () => vm!.Press(d), () => vm!.Release(d), PtzPadViewModel.Tooltip(d));

        private UIElement Crawl(bool full)
        {
            var card = PtzUi.Column(6, PtzUi.Row(4, PtzUi.Icon("\uE916", 12), PtzUi.Text(PtzText.CrawlTitle, 12, true)));
            // The slider sets SpeedPosition from 0 to 1, but its caption shows PadSpeed to three
            // decimals, so the caption is the derived speed and not the raw position.
            if (full) card.Children.Add(PtzUi.SliderRow(PtzText.SpeedTitle, 0, 1, 0.001, vm!.SpeedPosition, () => $"{vm.PadSpeed:0.000}", v => vm.SpeedPosition = v, PtzText.SpeedTip));

            var row = PtzUi.Row(6);
            // Unlike the held zoom buttons, these are taps that start a crawl; it keeps running
            // until the Stop pill calls vm.Stop.
            foreach (var (dir, glyph) in new[] { (PadDirection.Left, "\uE76B"), (PadDirection.Up, "\uE70E"), (PadDirection.Down, "\uE70D"), (PadDirection.Right, "\uE76C"), (PadDirection.ZoomIn, "\uE8A3"), (PadDirection.ZoomOut, "\uE71F") })
            { var d = dir; row.Children.Add(PtzUi.TapButton(PtzUi.Icon(glyph, 12), 34, 30, () => vm!.StartCrawl(d), PtzPadViewModel.CrawlTooltip(d))); }
            row.Children.Add(PtzUi.Pill(PtzText.StopTitle, () => vm!.Stop(), PtzText.StopTip, true, PtzUi.TryRes("LiveBrush"), "\uE71A"));
            card.Children.Add(row);
            // Dims with the same build-time opacity as the pad columns.
            card.Opacity = vm!.ColumnsOpacity;
            return card;
        }

        private UIElement Lens()
        {
            // Labels from the previous build are dropped, so refreshes only reach the buttons now
            // shown.
            lensLabels.Clear();
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            LensButton(LensConfirmation.Focus, vm!.AutoFocus, row);
            LensButton(LensConfirmation.Exposure, vm!.AutoExposure, row);
            LensButton(LensConfirmation.WhiteBalance, vm!.AutoWhiteBalance, row);
            return new ScrollViewer { Content = row, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Auto };
        }

        /// Refresh the Focus/Exposure/WB button captions to their current state.
        private void RefreshLensLabels() { foreach (var (which, tb) in lensLabels) tb.Text = vm!.LensLabel(which); }

        /// <summary>
        /// Registers the caption under its key, and a repeated key replaces the earlier label.
        /// Clicking runs the passed auto-action, and the caption then changes through the
        /// LensConfirming refresh.
        /// </summary>
        private void LensButton(LensConfirmation which, Action act, StackPanel row)
        {
            var label = PtzUi.Text(vm!.LensLabel(which), 11, true);
            lensLabels[which] = label;
            var b = new Button { Content = label, Padding = new Thickness(8, 3, 8, 3), MinHeight = 22 };
            b.Click += (_, _) => act();
            ToolTipService.SetToolTip(b, PtzPadViewModel.LensTooltip(which));
            row.Children.Add(b);
        }
    }
}
