/*
 * Builds and redraws a Get Ready checklist pane entirely in code, as a view over a checklist view
 * model obtained from GetReadyHub. The constructor lays out a fixed header above a scrolling stack
 * of rows. Refresh asks the view model to recompute, copies its attention flag to the shell, and
 * rebuilds every row. While the pane is loaded, Refresh runs on each GetReadyHub.Changed event, on
 * a one-second timer, and after each click. Non-special steps render as clickable rows that expand
 * into a step-specific drawer, while special optional steps show inline action buttons and never
 * expand.
 */
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Media;
using PelvaLia.Core.ViewModels.GetReady;
using PelvaLia.Core.ViewModels.Shell;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PelvaLia.App.Panels.GetReady;

/// <summary>The Get Ready checklist. A view over
/// <see cref="GetReadyChecklistViewModel"/> — readiness computed in the VM, rendered here.</summary>
public sealed class GetReadyPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly GetReadyChecklistViewModel _vm;
    /// <summary>
    /// Container for the step rows; Refresh clears and refills it each time, so nothing added here
    /// outlives the next refresh.
    /// </summary>
    private readonly StackPanel _rows = new() { Spacing = 4, Padding = new Thickness(10, 8, 14, 10) };
    /// <summary>
    /// Header subtitle, kept as a field so Refresh can update its text without rebuilding the
    /// header.
    /// </summary>
    private readonly TextBlock _headerText = new() { FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.WrapWholeWords };
    /// <summary>
    /// Polling timer: each tick re-runs Refresh, so the checklist trails state changes by at most
    /// about a second even if no GetReadyHub.Changed event is raised.
    /// </summary>
    private readonly DispatcherTimer _live = new() { Interval = TimeSpan.FromSeconds(1) };

    public GetReadyPane(ShellViewModel shell)
    {
        _shell = shell;
        // The view model comes from GetReadyHub keyed by the shell rather than being constructed
        // here; all readiness logic and expansion state live there.
        _vm = GetReadyHub.ViewModel(shell);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 sizes to the header and row 1 takes the remaining height, so only the step list
        // scrolls.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(Header());
        // Horizontal scrolling is disabled so rows are measured at the pane width and their text
        // wraps or trims instead of overflowing.
        var scroller = new ScrollViewer { Content = _rows, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroller, 1);
        root.Children.Add(scroller);
        Content = root;
        // The tick handler is attached once here; Loaded and Unloaded only start and stop the
        // timer.
        _live.Tick += (_, _) => Refresh();
        // GetReadyHub.Changed is a static event, and a static event's handler list keeps the pane
        // alive, so it is subscribed on Loaded and removed on Unloaded; the immediate Refresh
        // fills the rows without waiting for the first tick.
        Loaded += (_, _) => { GetReadyHub.Changed += Refresh; Refresh(); _live.Start(); };
        Unloaded += (_, _) => { GetReadyHub.Changed -= Refresh; _live.Stop(); };
    }

    private UIElement Header()
    {
        // Three columns: a fixed icon tile, the title block stretching in the middle, and the
        // dismiss button on the right.
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(12, 10, 12, 10), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Kit.Hex("#808080", 40) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tile = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Background = Kit.Hex("#0A84FF"),
            Child = new FontIcon { Glyph = "\uE9D5", FontSize = 15, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) } };
        grid.Children.Add(tile);
        // _headerText is placed under the title here; its text is filled in later by Refresh.
        var titles = Kit.VStack(2, new TextBlock { Text = L10n.Get("Get Ready"), FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.Bold }, _headerText);
        Grid.SetColumn(titles, 1);
        grid.Children.Add(titles);
        // Dismiss closes the pane through the shell tray rather than changing any checklist state.
        var dismiss = Kit.IconButton("\uE711", L10n.Get("Dismiss for this session"), () => _shell.Tray.Dismiss());
        // Top alignment keeps the button beside the title when the subtitle wraps to several
        // lines.
        dismiss.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(dismiss, 2);
        grid.Children.Add(dismiss);
        return grid;
    }

    private void Refresh()
    {
        // Recompute must run first, because NeedsAttention, HeaderText and Steps are read from the
        // view model right after it.
        _vm.Recompute();
        _shell.GetReadyNeedsAttention = _vm.NeedsAttention;
        _headerText.Text = _vm.HeaderText;
        // Rows are thrown away and rebuilt on every refresh, so per-row state such as which step
        // is open has to live in the view model (_vm.Expanded), not in the controls.
        _rows.Children.Clear();
        foreach (var step in _vm.Steps) _rows.Children.Add(Row(step));
    }

    // MARK: - Rows

    private static string DotColor(GetReadyStep s) => s.Status switch
    { GetReadyStepStatus.Complete => "#30D158", GetReadyStepStatus.Warning => "#FFD60A", GetReadyStepStatus.ManuallySkipped => "#8E8E93", _ => "#FF453A" };

    /// <summary>
    /// Priority order: special optional steps are always grey, then any alert forces orange, then
    /// status decides. For a status not named in the switch, required steps get orange and optional
    /// ones grey, while DotColor gives red to that same status.
    /// </summary>
    private string PillColor(GetReadyStep s)
    {
        if (_vm.IsSpecialOptional(s.Id)) return "#8E8E93";
        if (s.AlertText != null) return "#FF9F0A";
        return s.Status switch { GetReadyStepStatus.Complete => "#30D158", GetReadyStepStatus.Warning => "#FFD60A", GetReadyStepStatus.ManuallySkipped => "#8E8E93", _ => s.IsRequired ? "#FF9F0A" : "#8E8E93" };
    }

    private UIElement Row(GetReadyStep step)
    {
        var special = _vm.IsSpecialOptional(step.Id);
        // Special optional steps never count as open, even if _vm.Expanded happens to hold their
        // id.
        var open = !special && _vm.Expanded == step.Id;
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 8, 10, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Status dot in column 0, which is the default when Grid.SetColumn is not called.
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 9, Height = 9, Fill = Kit.Hex(DotColor(step)), VerticalAlignment = VerticalAlignment.Center });
        var icon = new FontIcon { Glyph = Glyph(step.Id), FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 1);
        grid.Children.Add(icon);
        var text = Kit.VStack(0, new TextBlock { Text = GetReadyChecklist.Title(step.Id), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.WrapWholeWords });
        if (step.Subtitle.Length > 0) text.Children.Add(new TextBlock { Text = step.Subtitle, FontSize = 11, Opacity = 0.65, TextTrimming = TextTrimming.CharacterEllipsis });
        // The subtitle line is trimmed with an ellipsis, so the tooltip repeats the title and the
        // full subtitle on two lines.
        ToolTipService.SetToolTip(text, step.Subtitle.Length == 0 ? GetReadyChecklist.Title(step.Id) : GetReadyChecklist.Title(step.Id) + "\n" + step.Subtitle);
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Inline actions appear only on special rows and are placed before the pill.
        if (special) foreach (var a in InlineActions(step.Id)) right.Children.Add(a);
        var pill = GetReadyChecklist.Pill(step, _vm.Inputs);
        var color = PillColor(step);
        // One colour does double duty: solid for the pill text and at alpha 40 for its background.
        right.Children.Add(new Border { Child = new TextBlock { Text = pill, FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Kit.Ink(color) }, Padding = new Thickness(7, 1, 7, 2), CornerRadius = new CornerRadius(8), Background = Kit.Hex(color, 40) });
        // The chevron shows the open state and is shown only on rows that can expand.
        if (!special) right.Children.Add(new FontIcon { Glyph = open ? "\uE70D" : "\uE76C", FontSize = 10, Opacity = 0.6 });
        Grid.SetColumn(right, 3);
        grid.Children.Add(right);

        UIElement top = grid;
        // Non-special rows are wrapped in a transparent, borderless, stretched button, so a click
        // anywhere on the row toggles the drawer; special rows stay a plain grid, which leaves
        // their inline action buttons outside any clickable row.
        if (!special)
        {
            var tap = new Button { Content = grid, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
            // The expansion change goes into the view model first, and the rebuild in Refresh then
            // draws the drawer.
            tap.Click += (_, _) => { _vm.Toggle(step.Id); Refresh(); };
            top = tap;
        }

        var stack = new StackPanel();
        stack.Children.Add(top);
        // The alert strip is shown under the row whether or not the row is open.
        if (step.AlertText is { } alert)
        {
            var al = new Grid { ColumnSpacing = 8, Padding = new Thickness(12, 0, 12, 8) };
            al.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            al.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            al.Children.Add(new FontIcon { Glyph = "\uE7BA", FontSize = 12, Foreground = Kit.Ink("#FF9F0A"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
            var t = new TextBlock { Text = alert, FontSize = 11, TextWrapping = TextWrapping.WrapWholeWords };
            Grid.SetColumn(t, 1);
            al.Children.Add(t);
            stack.Children.Add(al);
        }
        // The drawer and its one-pixel divider are added only for the open row.
        if (open)
        {
            stack.Children.Add(new Border { Height = 1, Background = Kit.Hex("#808080", 30) });
            stack.Children.Add(Drawer(step));
        }

        // Border styling gives the alert priority over the open state: an open row with an alert
        // is drawn orange, not green.
        var warn = step.AlertText != null;
        return new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(warn ? 1.5 : 1),
            BorderBrush = warn ? Kit.Hex("#FF9F0A", 190) : open ? Kit.Hex("#30D158", 115) : Kit.Hex("#808080", 40),
            Background = warn ? Kit.Hex("#FF9F0A", 46) : open ? Kit.Hex("#30D158", 36) : Kit.Hex("#808080", 14),
        };
    }

    // MARK: - Special rows

    private IEnumerable<UIElement> InlineActions(GetReadyStepId id)
    {
        // ScriptureAutoDisplay gets a single Start action. Every other special step gets the record and
        // broadcast pair.
        if (id == GetReadyStepId.ScriptureAutoDisplay)
            yield return Small(L10n.Get("Start"), "\uE736", () => { _vm.ToggleScriptureAutoDisplay(); Refresh(); }, L10n.Get("Start Scripture Auto Display"));
        else
        {
            // The record button's glyph follows Inputs.IsRecording, and its label and tooltip come
            // from _vm.RecordTitle.
            yield return Small(_vm.RecordTitle, _vm.Inputs.IsRecording ? "\uE71A" : "\uE7C8", () => { _vm.ToggleRecording(); Refresh(); }, _vm.RecordTitle);
            // This async lambda becomes an async void Action, so the click returns at once and
            // Refresh runs only after ToggleBroadcastAsync finishes.
            yield return Small(_vm.BroadcastTitle, "\uEC05", async () => { await _vm.ToggleBroadcastAsync(); Refresh(); }, _vm.BroadcastTitle);
        }
    }

    /// <summary>
    /// Compact icon-and-label button; the tooltip is set separately because the caller may pass the
    /// same text as the label.
    /// </summary>
    private static Button Small(string text, string glyph, Action click, string tip)
    {
        var b = new Button { Content = Kit.HStack(5, new FontIcon { Glyph = glyph, FontSize = 11 }, new TextBlock { Text = text, FontSize = 11 }), Padding = new Thickness(8, 3, 8, 3) };
        ToolTipService.SetToolTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    // MARK: - Drawer

    private UIElement Drawer(GetReadyStep step)
    {
        // Common drawer parts: an optional description first, then controls chosen by step id,
        // then an optional skip link. Step ids not handled in the switch get only the description
        // and the skip link.
        var v = new StackPanel { Spacing = 8, Padding = new Thickness(12, 10, 12, 10) };
        var desc = GetReadyChecklist.Description(step.Id);
        if (desc.Length > 0) v.Children.Add(new TextBlock { Text = desc, FontSize = 11, Opacity = 0.75, TextWrapping = TextWrapping.WrapWholeWords });

        switch (step.Id)
        {
            case GetReadyStepId.AudioSource:
                v.Children.Add(Kit.TextButton(L10n.Get("Open the Audio Mixer"), () => _shell.Tray.Present(TraySurface.AudioMixer()), true));
                break;
            case GetReadyStepId.Cameras:
                // With no live cameras the notice is shown, and the loop below adds nothing.
                if (_vm.Inputs.LiveCameras.Count == 0)
                    v.Children.Add(new TextBlock { Text = L10n.Get("No live cameras detected. Connect an NDI source or pair an iPhone via Companion Camera."), FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.WrapWholeWords });
                // One line per camera: a green check glyph if it has a preview, otherwise a grey
                // glyph.
                foreach (var (name, hasPreview) in _vm.Inputs.LiveCameras)
                    v.Children.Add(Kit.HStack(6, new FontIcon { Glyph = hasPreview ? "\uE73E" : "\uE711", FontSize = 11, Foreground = Kit.Ink(hasPreview ? "#30D158" : "#8E8E93") }, new TextBlock { Text = name, FontSize = 12 }));
                v.Children.Add(Kit.TextButton(L10n.Get("Open Cameras Panel for full setup…"), () => _shell.Tray.Present(TraySurface.Panel(PanelType.Cameras))));
                break;
            case GetReadyStepId.DefaultScreen:
                // Only the file name of the stored path is shown. The picker is limited to
                // MediaItem.AddableExtensions, and a cancelled pick (null) leaves the setting and
                // the view unchanged.
                v.Children.Add(Location(L10n.Get("Default Screen"), _vm.Inputs.DefaultScreenMedia is { } m ? Path.GetFileName(m) : L10n.Get("Not set"), L10n.Get("Pick File…"),
                    async () => { var p = await Kit.PickFile(MediaItem.AddableExtensions.ToArray()); if (p != null) { _vm.SetDefaultScreenMedia(p); Refresh(); } }));
                break;
            case GetReadyStepId.OverlayMedia:
                // The step shows either the single all-clear line or one line per missing item
                // followed by a button that opens the Overlays panel.
                if (_vm.MissingOverlayLines.Count == 0)
                    v.Children.Add(Kit.HStack(6, new FontIcon { Glyph = "\uE73E", FontSize = 12, Foreground = Kit.Ink("#30D158") }, new TextBlock { Text = L10n.Get("All overlay assets and links are accessible"), FontSize = 12 }));
                foreach (var line in _vm.MissingOverlayLines)
                    v.Children.Add(new TextBlock { Text = line, FontSize = 12, TextWrapping = TextWrapping.WrapWholeWords });
                if (_vm.MissingOverlayLines.Count > 0)
                    v.Children.Add(Kit.TextButton(L10n.Get("Overlays"), () => _shell.Tray.Present(TraySurface.Panel(PanelType.Overlays))));
                break;
            case GetReadyStepId.RecordingLocation:
                // Both folder rows use the same picker but store to different settings: recordings
                // here, stills in the row below.
                v.Children.Add(Location(L10n.Get("Recordings"), _vm.RecordingFolderText, L10n.Get("Choose…"),
                    async () => { var p = await RecordingUi.PickFolder(L10n.Get("Select Folder")); if (p != null) { _vm.SetRecordingFolder(p); Refresh(); } }));
                v.Children.Add(Location(L10n.Get("Media"), _vm.StillsFolderText, L10n.Get("Choose…"),
                    async () => { var p = await RecordingUi.PickFolder(L10n.Get("Select Folder")); if (p != null) { _vm.SetStillsFolder(p); Refresh(); } }));
                break;
            case GetReadyStepId.StreamingSetup:
                v.Children.Add(new TextBlock { Text = _vm.DestinationsText, FontSize = 12 });
                v.Children.Add(Kit.TextButton(L10n.Get("Open Broadcast Settings…"), () => _shell.Tray.Present(TraySurface.Settings("streaming"))));
                break;
            case GetReadyStepId.AutoSwitcher:
                // Three cases: no active scene gives a notice, AutoSwitcher already in the scene
                // gives its running text, and otherwise a button adds it and then refreshes.
                if (_vm.Inputs.ActiveSceneName == null)
                    v.Children.Add(new TextBlock { Text = L10n.Get("No active scene."), FontSize = 12, Opacity = 0.7 });
                else if (_vm.Inputs.AutoSwitcherInActiveScene)
                    v.Children.Add(new TextBlock { Text = _vm.RunningOnText, FontSize = 12 });
                else
                    v.Children.Add(Kit.TextButton(_vm.AddAutoSwitcherTitle, () => { _vm.AddAutoSwitcherToActiveScene(); Refresh(); }, true));
                // The settings link is added in all three AutoSwitcher cases.
                v.Children.Add(Kit.TextButton(L10n.Get("Fix in AutoSwitcher Settings…"), () => _shell.Tray.Present(TraySurface.Settings("autoSwitcher"))));
                break;
            case GetReadyStepId.ScriptureAutoDisplay:
                v.Children.Add(Kit.TextButton(_vm.ScriptureActionTitle, () => { _vm.ToggleScriptureAutoDisplay(); Refresh(); }, true));
                break;
        }

        // The skip link appears only for steps GetReadyChecklist allows to be skipped; its glyph
        // reflects whether the step is currently ManuallySkipped, and a click toggles that and
        // redraws.
        if (GetReadyChecklist.CanManuallySkip(step.Id))
        {
            var skip = new HyperlinkButton
            {
                Content = Kit.HStack(6,
                    new FontIcon { Glyph = step.Status == GetReadyStepStatus.ManuallySkipped ? "\uE73E" : "\uEA3A", FontSize = 11 },
                    new TextBlock { Text = GetReadyChecklistViewModel.SkipTitle(step), FontSize = 11 }),
                Padding = new Thickness(2),
            };
            skip.Click += (_, _) => { _vm.ToggleSkip(step.Id); Refresh(); };
            v.Children.Add(skip);
        }
        return v;
    }

    /// <summary>
    /// One labelled setting row: a title, the current value trimmed with an ellipsis, and a button
    /// that runs the pick action.
    /// </summary>
    private static UIElement Location(string title, string value, string action, Action pick)
    {
        var g = new Grid { ColumnSpacing = 8 };
        // The fixed 90-wide title column lines up the values when a drawer stacks two locations,
        // as RecordingLocation does.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        var t = new TextBlock { Text = value, FontSize = 12, Opacity = 0.75, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(t, 1);
        g.Children.Add(t);
        var b = Kit.TextButton(action, pick);
        Grid.SetColumn(b, 2);
        g.Children.Add(b);
        return g;
    }

    /// <summary>
    /// Each known step id maps to its own icon, and any id not listed falls back to a default
    /// glyph.
    /// </summary>
    private static string Glyph(GetReadyStepId id) => id switch
    {
        GetReadyStepId.AudioSource => "\uE9D9", GetReadyStepId.Cameras => "\uE714", GetReadyStepId.DefaultScreen => "\uE91B",
        GetReadyStepId.OverlayMedia => "\uE7BA", GetReadyStepId.RecordingLocation => "\uE8B7", GetReadyStepId.StreamingSetup => "\uEC05",
        GetReadyStepId.AutoSwitcher => "\uE8AB", GetReadyStepId.ScriptureAutoDisplay => "\uE736", _ => "\uE768"
    };
}
