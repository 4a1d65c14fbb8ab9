/*
 * Builds the cameras pane in code from CamerasPaneViewModel state, clearing and recreating every
 * child of one StackPanel on each rebuild. Notifications from the view model's three collections,
 * its properties and the shell's control level all go to Build. Build queues at most one
 * dispatcher callback, which calls Rebuild only when the string from Key differs from the one
 * recorded at the last rebuild. Rebuild puts cards together from helpers for the missing banner,
 * enrollment row, feed rows and screen sources. Click handlers call view model methods, and some
 * of them also call Rebuild directly. The screen sources view model is created lazily and shared
 * by Key and the screen card.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Cameras
{
    /// <summary>
    /// Native cameras pane (backed by <see cref="CamerasPaneViewModel"/>):
    /// a banner listing missing cameras to keep or remove, a card of live feeds,
    /// a card of cameras that can be added together with the Open Camera Enrollment setting,
    /// and, at the More level, a card of screen sources.
    /// </summary>
    public sealed class CamerasPane : UserControl
    {
        private readonly CamerasPaneViewModel _vm;
        private readonly ShellViewModel _shell;
        private readonly StackPanel _host;
        /// <summary>
        /// True while a rebuild callback sits in the dispatcher queue; Build returns early then, so
        /// a burst of notifications yields one callback.
        /// </summary>
        private bool _pending;
        /// <summary>
        /// Key string captured at the start of the last Rebuild. It is null before the first
        /// rebuild, and Key never returns null because string.Join returns a string, so the first
        /// queued callback always rebuilds.
        /// </summary>
        private string _builtKey;
        /// <summary>
        /// Created on first use by Key or ScreenSourcesCard, both only reached at the More level
        /// with an active scene; it stays null until then and is reused afterwards.
        /// </summary>
        private ScreenSourcesViewModel _screens;

        public CamerasPane(ShellViewModel shell)
        {
            _shell = shell;
            _vm = new CamerasPaneViewModel(shell.Studio, CameraHub.Live, CameraHub.Commands);
            // The hub's stale snapshot is copied only when one exists, so otherwise the view model
            // keeps its own value; Refresh runs after it so the first state already reflects it.
            var staleSnapshot = CameraHub.StaleSnapshot;
            if (staleSnapshot != null)
                _vm.StaleSnapshot = staleSnapshot;
            _vm.Refresh();

            _host = new StackPanel { Spacing = 8, Padding = new Thickness(8) };
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _host
            };

            // Every trigger below funnels into Build rather than rebuilding inline, so several
            // changes raised together cost one rebuild.
            _vm.LiveFeeds.CollectionChanged += (_, _) => Build();
            _vm.Available.CollectionChanged += (_, _) => Build();
            _vm.Missing.CollectionChanged += (_, _) => Build();
            _vm.PropertyChanged += (_, _) => Build();
            _shell.Level.Changed += Build;
            // Detaching the level handler matters because the shell's event holds a delegate to
            // this pane and would keep it reachable after unload; the view model is disposed at
            // the same point.
            Unloaded += (_, _) => { _shell.Level.Changed -= Build; _vm.Dispose(); };
            // The first build also goes through the queue, so the initial content appears on a
            // later dispatcher turn, not during construction.
            Build();
        }

        /// <summary>
        /// Coalesce rebuild triggers: several notifications in a row queue a single rebuild, and the view
        /// is rebuilt only when the displayed content changed.
        /// </summary>
        private void Build()
        {
            if (_pending)
                return;
            _pending = true;
            DispatcherQueue.TryEnqueue(() =>
            {
                // The flag is cleared before comparing keys, so a notification raised while
                // Rebuild runs queues a fresh pass instead of being dropped. Example: three
                // CollectionChanged events and a PropertyChanged in one turn give one callback,
                // one Key call and at most one Rebuild.
                _pending = false;
                if (Key() != _builtKey)
                    Rebuild();
            });
        }

        /// <summary>
        /// Everything the built view depends on.
        /// </summary>
        private string Key()
        {
            // The key joins, with newlines, every value the built view reads, so an equal key
            // means the current children still match the state.
            bool more = _shell.Level.IsVisible(ControlLevel.More);
            var parts = new List<string>
            {
                more.ToString(), _vm.HasActiveScene.ToString(), _vm.MissingExpanded.ToString(),
                _vm.OpenCameraEnrollment.ToString(), _vm.LiveFeedsSummary, _vm.LiveFeedsEmptyText,
                _vm.AddCamerasSummary, _vm.MissingTitle, _vm.MissingSubtitle
            };
            // The L, A and M prefixes keep entries of the three collections apart, so an item that
            // moves from Available to LiveFeeds changes the key even if its string form is
            // unchanged.
            parts.AddRange(_vm.LiveFeeds.Select(f => "L" + f));
            parts.AddRange(_vm.Available.Select(f => "A" + f));
            parts.AddRange(_vm.Missing.Select(m => "M" + m));
            // Screen entries count only under the same condition that shows the screen card, so
            // screen changes at other levels or without a scene never cause a rebuild.
            if (more && _vm.HasActiveScene)
            {
                var screens = _screens ??= new ScreenSourcesViewModel(_shell.Studio);
                parts.AddRange(screens.Added.Select(r => "S" + r));
                parts.Add(screens.HiddenCount.ToString());
            }
            return string.Join("\n", parts);
        }

        private void Rebuild()
        {
            // The key is recorded before any child is built. Click handlers that call Rebuild
            // directly therefore also update it, and the queued Build that follows their
            // notifications finds nothing new and skips.
            _builtKey = Key();
            _host.Children.Clear();
            bool more = _shell.Level.IsVisible(ControlLevel.More);
            var tint = PanelBrushes.Static("TintCamerasBrush");

            // With an active scene, the missing banner and the enrollment row sit in the Live
            // Feeds card. Without one, they move to the Add Cameras card below, so each shows in
            // only one card.
            if (_vm.HasActiveScene)
            {
                var scene = new StackPanel { Spacing = 6 };
                if (_vm.HasMissing)
                    scene.Children.Add(MissingBanner());
                scene.Children.Add(EnrollmentRow(more));
                // The empty text replaces the row list only when there are no live feeds; the loop
                // below then adds nothing.
                if (_vm.LiveFeeds.Count == 0)
                    scene.Children.Add(PanelCards.Caption(_vm.LiveFeedsEmptyText));
                foreach (var f in _vm.LiveFeeds)
                    scene.Children.Add(FeedRow(f, live: true));
                _host.Children.Add(PanelCards.Card(
                    L10n.Get("Live Feeds"), L10n.Get("Sources sending pictures now"), _vm.LiveFeedsSummary,
                    scene, expanded: true, tint, null));
            }

            var add = new StackPanel { Spacing = 6 };
            // Available cameras are listed only while a scene is active; otherwise the card holds
            // the banner, an explanatory caption and the enrollment row.
            if (_vm.HasActiveScene)
            {
                foreach (var f in _vm.Available)
                    add.Children.Add(FeedRow(f, live: false));
                if (_vm.Available.Count == 0)
                    add.Children.Add(PanelCards.Caption(L10n.Get("No cameras available")));
            }
            else
            {
                if (_vm.HasMissing)
                    add.Children.Add(MissingBanner());
                add.Children.Add(PanelCards.Caption(L10n.Get("Cameras appear here once a scene is on the program.")));
                add.Children.Add(EnrollmentRow(more));
            }
            _host.Children.Add(PanelCards.Card(
                L10n.Get("Add Cameras"), L10n.Get("Phones, webcams and capture devices that are not live yet"),
                _vm.AddCamerasSummary, add, expanded: true, tint, null));

            // Same condition as in Key, so the card appears exactly when its rows feed into the
            // key.
            if (more && _vm.HasActiveScene)
                _host.Children.Add(ScreenSourcesCard(tint));
        }

        private UIElement ScreenSourcesCard(Brush tint)
        {
            var screens = _screens ??= new ScreenSourcesViewModel(_shell.Studio);
            var rows = new StackPanel { Spacing = 6 };
            foreach (var r in screens.Added)
            {
                // Each added screen is wrapped in a FeedRowViewModel so FeedRow can draw it like a
                // camera, with the unassigned group and its capture state.
                var row = new FeedRowViewModel(r.Id, r.Name, r.KindText, CameraGroup.Unassigned, 0, r.IsCapturing);
                var el = FeedRow(row, r.IsCapturing);
                // row menu: start/stop capture, hide source
                if (el is FrameworkElement fe)
                    fe.ContextFlyout = ScreenRowMenu(screens, r);
                rows.Children.Add(el);
            }
            // The grey pill counting hidden screens appears only when at least one screen is
            // hidden.
            if (screens.HiddenCount > 0)
            {
                rows.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = PanelBrushes.Hex("#8E8E93", 64),
                    Child = new TextBlock { Text = L10n.Get("%lld hidden", screens.HiddenCount), FontSize = 10, TextWrapping = TextWrapping.Wrap }
                });
            }

            var add = new Button { Content = PanelCards.Icon("\uE710", 12), Width = 28, Height = 24, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
            ToolTipService.SetToolTip(add, screens.AddTooltip);
            // A new picker is built on every click, so it refreshes and lists the screens present
            // at that moment.
            add.Click += (_, _) => ScreenPicker(screens).ShowAt(add);
            return PanelCards.Card(
                L10n.Get("Screen Sources"), L10n.Get("Displays captured as sources"), screens.Summary,
                rows, expanded: false, tint, add);
        }

        private MenuFlyout ScreenRowMenu(ScreenSourcesViewModel screens, ScreenSourceRow row)
        {
            var flyout = new MenuFlyout();
            var start = new MenuFlyoutItem
            {
                Text = row.IsCapturing
                    ? L10n.Get("Stop Capture")
                    : L10n.Get("Start Capture")
            };
            // row.IsCapturing is read at click time on the row captured when the menu was built,
            // and it decides between Stop and Start. Rebuild then runs directly so the new state
            // shows at once.
            start.Click += (_, _) => { if (row.IsCapturing) screens.Stop(row.Id); else screens.Start(row.Id); Rebuild(); };
            flyout.Items.Add(start);
            var exclude = new MenuFlyoutItem { Text = L10n.Get("Hide Source") };
            // Hiding removes the screen from the rows and raises the hidden count on the next
            // build, which Rebuild performs straight away.
            exclude.Click += (_, _) => { screens.Hide(row.Id); Rebuild(); };
            flyout.Items.Add(exclude);
            return flyout;
        }

        /// <summary>
        /// Display picker: every screen with its kind and badge; choosing one adds it.
        /// </summary>
        private Flyout ScreenPicker(ScreenSourcesViewModel screens)
        {
            // Refresh runs before All is read, so the list reflects the current displays each time
            // the picker opens.
            screens.Refresh();
            var flyout = new Flyout();
            var panel = new StackPanel { Spacing = 4, Width = 320 };
            panel.Children.Add(new TextBlock { Text = L10n.Get("Displays"), FontSize = 11, FontWeight = FontWeights.SemiBold, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            var all = screens.All;
            if (all.Count == 0)
                panel.Children.Add(PanelCards.Caption(L10n.Get("No sources found")));
            foreach (var r in all)
            {
                var row = r;
                var grid = new Grid { ColumnSpacing = 8 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(new TextBlock { Text = r.Name, FontSize = 12, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis });
                var kind = new TextBlock { Text = r.KindText, FontSize = 10, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(kind, 1);
                grid.Children.Add(kind);
                // A badge is added only for non-empty badge text, grey when the screen is hidden
                // and green otherwise; BadgeText is dereferenced here, so it must not be null.
                if (r.BadgeText.Length > 0)
                {
                    var badge = new Border
                    {
                        CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 1),
                        Background = PanelBrushes.Hex(r.IsHidden ? "#8E8E93" : "#30D158", 64),
                        Child = new TextBlock { Text = r.BadgeText, FontSize = 10, TextWrapping = TextWrapping.Wrap }
                    };
                    Grid.SetColumn(badge, 2);
                    grid.Children.Add(badge);
                }
                var button = new Button { Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 6, 8, 6) };
                // Choosing a screen adds it, closes the picker and rebuilds so the new row shows
                // in the card.
                button.Click += (_, _) => { screens.Add(row.Id); flyout.Hide(); Rebuild(); };
                panel.Children.Add(button);
            }
            flyout.Content = panel;
            return flyout;
        }

        /// <summary>
        /// The Open Camera Enrollment row; its caption and switch show at the More level.
        /// </summary>
        private UIElement EnrollmentRow(bool more)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var labels = new StackPanel();
            labels.Children.Add(new TextBlock { Text = L10n.Get("Open Camera Enrollment"), FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // The caption and the switch appear only at the More level; at other levels the row
            // shows just the title, and the setting cannot be changed here.
            if (more)
                labels.Children.Add(PanelCards.Caption(L10n.Get("New phones join as cameras without approving each one"), 10, 0.7));
            row.Children.Add(labels);
            if (more)
            {
                var sw = new ToggleSwitch { IsOn = _vm.OpenCameraEnrollment, OnContent = "", OffContent = "", MinWidth = 0 };
                ToolTipService.SetToolTip(sw, L10n.Get("Open Camera Enrollment: let new phones join as cameras without approving each one"));
                // The switch writes straight to the view model. Because OpenCameraEnrollment is
                // part of Key, the resulting notification rebuilds the pane through Build.
                sw.Toggled += (_, _) => _vm.OpenCameraEnrollment = sw.IsOn;
                Grid.SetColumn(sw, 1);
                row.Children.Add(sw);
            }
            return row;
        }

        private UIElement FeedRow(FeedRowViewModel f, bool live)
        {
            var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 6, 8, 6) };
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Grouped feeds get an opaque badge in the group's color; ungrouped ones get a
            // half-transparent grey badge with an icon instead of text.
            var badge = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), MinWidth = 36, Background = f.HasGroupBadge ? PanelBrushes.Hex(f.GroupColorHex, 255) : PanelBrushes.Hex("#8E8E93", 128) };
            // the group's color carries the badge — black digits, icon fallback
            badge.Child = f.HasGroupBadge
                ? new TextBlock { Text = f.GroupBadge, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = PanelBrushes.Hex("#000000", 255), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap }
                : PanelCards.Icon("\uE714", 11);
            grid.Children.Add(badge);
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new TextBlock { Text = f.Title, FontSize = 12, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis });
            texts.Children.Add(PanelCards.Caption(f.Subtitle, 10, 0.6));
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            var dot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
            // A filled green dot marks a capturing source; a grey outline marks one that is idle.
            if (f.IsCapturing)
                dot.Fill = PanelBrushes.Hex("#30D158", 255);
            else
            {
                dot.Stroke = PanelBrushes.Hex("#8E8E93", 255);
                dot.StrokeThickness = 1;
            }
            Grid.SetColumn(dot, 2);
            grid.Children.Add(dot);
            button.Content = grid;
            // Every row, including screen rows built by ScreenSourcesCard, opens the camera
            // settings surface in the tray for its id.
            button.Click += (_, _) => _shell.Tray.Present(TraySurface.CameraSettings(f.Id));
            return button;
        }

        /// <summary>
        /// Missing-camera banner: summary, expand control, Keep All/Remove All and Keep/Remove per camera.
        /// </summary>
        private UIElement MissingBanner()
        {
            var warn = PanelBrushes.Static("StatusWarningBrush");
            var panel = new StackPanel { Spacing = 6 };
            var toggle = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 6, 8, 6) };
            var head = new Grid { ColumnSpacing = 8 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var mark = PanelCards.Icon("\uE7BA", 14);
            mark.Foreground = warn;
            head.Children.Add(mark);
            var headText = new StackPanel();
            headText.Children.Add(new TextBlock { Text = _vm.MissingTitle, FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            headText.Children.Add(PanelCards.Caption(_vm.MissingSubtitle, 10, 0.7));
            Grid.SetColumn(headText, 1);
            head.Children.Add(headText);
            // The chevron glyph follows MissingExpanded, which the toggle below flips.
            var chevron = PanelCards.Icon(_vm.MissingExpanded ? "\uE70D" : "\uE76C", 12);
            Grid.SetColumn(chevron, 2);
            head.Children.Add(chevron);
            toggle.Content = head;
            // Expansion is flipped and the pane rebuilt directly. MissingExpanded is part of Key,
            // so a later queued Build finds the key already current and does nothing.
            toggle.Click += (_, _) => { _vm.MissingExpanded = !_vm.MissingExpanded; Rebuild(); };
            panel.Children.Add(toggle);
            // Bulk buttons and per-camera entries appear only while expanded; collapsed, the
            // banner shows only its summary header.
            if (_vm.MissingExpanded)
            {
                var bulk = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var keepAll = new Button { Content = L10n.Get("Keep All") };
                // Keep All and Remove All only call the view model; any change to the pane arrives
                // through its notifications and Build, not through a direct Rebuild.
                keepAll.Click += (_, _) => _vm.KeepAll();
                var removeAll = new Button { Content = L10n.Get("Remove All") };
                removeAll.Click += (_, _) => _vm.RemoveAll();
                bulk.Children.Add(keepAll);
                bulk.Children.Add(removeAll);
                panel.Children.Add(bulk);
                foreach (var m in _vm.Missing)
                    panel.Children.Add(MissingEntry(m));
            }
            return new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(4), BorderThickness = new Thickness(1),
                BorderBrush = warn,
                Child = panel
            };
        }

        /// <summary>
        /// One missing camera entry: glyph, title, subtitle and detail, Keep/Remove by id.
        /// </summary>
        private UIElement MissingEntry(MissingCameraRowViewModel m)
        {
            var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(4, 2, 4, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(PanelCards.Icon("\uE8D5", 14));
            var texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = m.Title, FontSize = 12, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis });
            // The subtitle line is skipped when null or empty, while the detail line is always
            // added.
            if (!string.IsNullOrEmpty(m.Subtitle))
                texts.Children.Add(PanelCards.Caption(m.Subtitle, 10, 0.6));
            texts.Children.Add(PanelCards.Caption(m.Detail, 10, 0.6));
            Grid.SetColumn(texts, 1);
            row.Children.Add(texts);
            var keep = new Button { Content = L10n.Get("Keep") };
            // Keep and Remove act by the camera's id, and like the bulk buttons they do not
            // rebuild the pane themselves.
            keep.Click += (_, _) => _vm.Keep(m.Id);
            Grid.SetColumn(keep, 2);
            row.Children.Add(keep);
            // The Remove button takes the app's accent button style from the application
            // resources, setting it apart from Keep.
            var remove = new Button { Content = L10n.Get("Remove"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            remove.Click += (_, _) => _vm.Remove(m.Id);
            Grid.SetColumn(remove, 3);
            row.Children.Add(remove);
            return row;
        }
    }
}
