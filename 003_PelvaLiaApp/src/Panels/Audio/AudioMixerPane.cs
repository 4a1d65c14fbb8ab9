/*
 * Builds and keeps current a WinUI view of the audio mixer drawn as a route map. Rebuild asks
 * AudioMixerViewModel to recompute, then discards and re-creates every row card, FX node, voice
 * node, the final-mix section, its destination legs and the sections below. Each of these is
 * registered with one shared RoutingWireLayer that draws the connecting wires. Most clicks change
 * the view model and then call Rebuild, so the tree is regenerated rather than patched. Between
 * rebuilds, MeterClock calls Tick, which pulls fresh levels and states from the view model and
 * pushes them into the meters, wires, banner and loudness text without rebuilding anything. A few
 * controls live for the pane's whole life and are detached and re-parented on each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Audio;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.App.Shell;
using UiRect = Microsoft.UI.Xaml.Shapes.Rectangle;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// The mixer drawn as a route map: each input row with its FX and voice nodes,
/// the final mix below them, and the mix's destinations beside it, joined by
/// wires that show whether signal is flowing, held back or stopped.
/// </summary>
public sealed class AudioMixerPane : UserControl
{
    /// <summary>
    /// Supplies the studio, the control level that gates Full-only nodes, and the tray that the
    /// Done button dismisses.
    /// </summary>
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Created once in the constructor. Rebuild and Tick both start by calling into it, so rows,
    /// the open node key and the mix and destination states are read from it rather than cached
    /// here.
    /// </summary>
    private readonly AudioMixerViewModel _vm;
    /// <summary>
    /// Holds at most one card. UpdateBanner clears and refills it only when the air-check object
    /// changes.
    /// </summary>
    private readonly StackPanel _banner = new();
    /// <summary>
    /// Cleared and refilled by every Rebuild with the diagram card followed by the Extras sections.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 14 };
    /// <summary>
    /// One layer reused across rebuilds. Rebuild resets it, and then RowView, MixSection and the
    /// destination loop register their elements with it again.
    /// </summary>
    private readonly RoutingWireLayer _wires = new();
    /// <summary>
    /// Keyed by row.Key and filled by RowView. Tick walks this map and looks up the matching row in
    /// _rowByKey, skipping any meter whose key has no row. A duplicate key leaves only the last
    /// meter and row registered.
    /// </summary>
    private readonly Dictionary<string, MeterBar> _rowMeters = new();
    private readonly Dictionary<string, AudioRowViewModel> _rowByKey = new();
    /// <summary>
    /// Persists across rebuilds, so MixSection must detach it from the previous level bar before
    /// adding it to the new one.
    /// </summary>
    private readonly MeterBar _mixMeter = new(false) { Height = 12 };
    /// <summary>
    /// Shows "--.-" until the first Tick writes the view model's LufsText.
    /// </summary>
    private readonly TextBlock _lufs = Kit.Text("--.-", 13, true, "InkBrush");
    private readonly TextBlock _verdict = Kit.Text("", 11, false, "InkSecondaryBrush");
    /// <summary>
    /// One slot per destination leg, which also caps how many destinations are drawn at three. Each
    /// leg's wire reads its slot through a delegate, so overwriting a slot in Tick recolours that
    /// wire without a rebuild.
    /// </summary>
    private readonly RowFlowState[] _legStates = new RowFlowState[3];
    /// <summary>
    /// The AirCheck object last drawn. Rebuild sets it to null, so the Tick at the end of every
    /// rebuild redraws the banner once.
    /// </summary>
    private AirCheckState? _shownBanner;
    /// <summary>
    /// Cache of the text last shown as "lufs|verdict". Because the cached value starts empty and
    /// the joined text always contains "|", the first Tick always writes both labels.
    /// </summary>
    private string _shownLoudness = "";
    /// <summary>
    /// Exists only when AudioHub.AppCapture is present, and is handed only to the input panel of an
    /// AppAudio row.
    /// </summary>
    private readonly AppAudioPickerViewModel? _picker;

    public AudioMixerPane(ShellViewModel shell)
    {
        _shell = shell;
        // With no app capture, _picker stays null and an AppAudio row's input panel is opened
        // without a picker.
        var capture = AudioHub.AppCapture;
        _picker = capture is not null
            ? new AppAudioPickerViewModel(shell.Studio, capture, AudioHub.AppAudioSink)
            : null;
        // The control level is passed as a delegate, so the view model reads the current effective
        // level each time instead of a value fixed at construction.
        _vm = new AudioMixerViewModel(
            shell.Studio, CameraHub.Live, () => shell.Level.Effective,
            AudioHub.AppCapture, AudioHub.VideoOverlayLevel);

        // Top-to-bottom order is title bar, banner, then the rebuilt body, all inside a vertically
        // scrolling viewer.
        var root = new StackPanel { Spacing = 10, Padding = new(14) };
        root.Children.Add(TitleBar());
        root.Children.Add(_banner);
        root.Children.Add(_body);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Runs once here so the pane has content before it loads. Because Rebuild ends with Tick,
        // the meters and banner are also filled before the first clock tick.
        Rebuild();
        // Both sources outlive the pane, so the Unloaded handler below removes the same two
        // handlers.
        shell.Level.Changed += OnLevelChanged;
        shell.Studio.Cameras.CollectionChanged += OnCamerasChanged;
        Unloaded += (_, _) =>
        {
            shell.Level.Changed -= OnLevelChanged;
            shell.Studio.Cameras.CollectionChanged -= OnCamerasChanged;
        };
        // MeterClock drives Tick, taking its rate from Kit.MeterFps for the studio through a
        // delegate.
        MeterClock.Attach(this, () => Kit.MeterFps(shell.Studio), Tick);
    }

    /// <summary>
    /// The change may arrive off the UI thread, so the rebuild is queued on the dispatcher. The
    /// IsLoaded check drops it if the pane has left the tree by the time it runs. If
    /// DispatcherQueue is null, nothing is queued.
    /// </summary>
    private void OnLevelChanged() => DispatcherQueue?.TryEnqueue(() => { if (IsLoaded) Rebuild(); });
    private void OnCamerasChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => DispatcherQueue?.TryEnqueue(() => { if (IsLoaded) Rebuild(); });

    /// <summary>
    /// Built once, in the constructor, and not by Rebuild, so the device chip shows the device name
    /// as it was when the pane was created. The four columns are title, device chip, a star spacer,
    /// and the Done button.
    /// </summary>
    private UIElement TitleBar()
    {
        var g = new Grid { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var title = Kit.Text(L10n.Get("Audio Mixer"), 15, true, "InkBrush");
        title.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(title);

        // An empty DeviceName leaves column 1 empty, and the Auto width collapses it.
        if (_vm.DeviceName.Length > 0)
        {
            var warm = Kit.Card(Kit.Text(_vm.DeviceName, 10, true, "SuccessBrush"),
                "SuccessBrush", "FieldBrush", 5, padX: 9);
            warm.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(warm, 1);
            g.Children.Add(warm);
        }

        var done = new Button { Content = Kit.Icon("\uE73E", 20, "SuccessBrush"), Background = null, BorderThickness = new(0), Padding = new(4) };
        Kit.Tip(done, L10n.Get("Done"));
        // Closes the tray that hosts the pane; it does not change any mixer state.
        done.Click += (_, _) => _shell.Tray.Dismiss();
        Grid.SetColumn(done, 3);
        g.Children.Add(done);
        return g;
    }

    private void Rebuild()
    {
        // Must come first: everything below reads Rows, OpenNodeKey, Condensed and the mix state
        // that this call recomputes.
        _vm.Rebuild();
        // Both lookups are refilled by RowView for the new rows, so Tick never updates a meter
        // that is no longer on screen.
        _rowMeters.Clear();
        _rowByKey.Clear();
        _body.Children.Clear();
        _shownBanner = null;
        // Wires are drawn with absolute positions over a grid that has just
        // been thrown away, so keeping them would leave them pointing at
        // nothing until the first Tick notices. Cleaning them up here means
        // there is no frame where they are stale.
        _wires.Reset();

        // Rows are stacked in view-model order under the headings, and any open panel is inserted
        // directly beneath its own row.
        var map = new StackPanel { Spacing = 18 };
        map.Children.Add(Headings());
        bool first = true;
        foreach (var row in _vm.Rows)
        {
            map.Children.Add(RowView(row));
            // The condense pill appears once, just after the first row, and only when the view
            // model asks for it. Its negative margins pull it up against that row and the next.
            if (first && _vm.ShowsMinimizeBar)
            {
                var min = Kit.Pill(_vm.MinimizeText, () => { _vm.ToggleCondensed(); Rebuild(); },
                    _vm.MinimizeTooltip, _vm.Condensed ? "\uE70E" : "\uE70D");
                min.Margin = new(0, -9, 0, -14);
                map.Children.Add(min);
            }
            first = false;
            // Levels live in one place now: the row cards hold the gauges,
            // so opening a chain no longer carries its own copy.
            if (_vm.OpenNodeKey == "input:" + row.Key)
                map.Children.Add(new InputPanelView(_vm, row, Rebuild,
                    row.Kind == AudioRowKind.AppAudio ? _picker : null));
            else if (_vm.OpenNodeKey == "person:" + row.Key)
                map.Children.Add(new VoicePersonPanel(new VoicePersonViewModel(_shell.Studio, row), Rebuild,
                    () => { _vm.ToggleNode("person:" + row.Key); Rebuild(); }));
            else if (_vm.OpenNodeKey == "fx:" + row.Key)
            {
                // A row kind with no chain gets no FX panel even if the open key names its FX
                // node.
                var chain = ChainFor(row);
                if (chain is not null) map.Children.Add(Kit.Card(new FxPanelView(chain, Rebuild, () => OpenGain(row)),
                    "SeparatorBrush", "PaneBrush", 16, 12));
            }
        }
        var mix = MixSection();
        // The top margin comes from the row count, leaving a lane where the wires from every row
        // can approach the mix card.
        mix.Margin = new Thickness(0, RoutingWireLayer.MixApproachLane(_vm.Rows.Count), 0, 0);
        map.Children.Add(mix);

        var diagram = new Grid();
        // An element can have only one parent, and _wires is still a child of the previous diagram
        // grid until it is detached. Adding it before the map places the wires beneath the cards.
        UiTree.Detach(_wires);
        diagram.Children.Add(_wires);
        diagram.Children.Add(map);
        _body.Children.Add(Kit.Card(diagram, "SeparatorBrush", "CanvasBrush", 12, 12));
        _body.Children.Add(Extras());
        // Fills the newly created meters, wires, banner and loudness text straight away, instead
        // of leaving them blank until the next clock tick.
        Tick();
    }

    // ----- The route map ---------------------------------------------------

    private const double FxColumn = 46;

    /// <summary>
    /// Width of the voice-adjustment column, shared by the headings and every row through
    /// ColumnGrid.
    /// </summary>
    private const double PersonColumn = 116;

    /// <summary>
    /// Spare right-hand column; the VOICE ADJUSTMENT heading spans into it.
    /// </summary>
    private const double GutterColumn = 34;

    /// <summary>
    /// Headings and every row use this same grid (star input, FxColumn, PersonColumn,
    /// GutterColumn), so the input cards, FX nodes and voice nodes line up in columns.
    /// </summary>
    private static Grid ColumnGrid()
    {
        var g = new Grid { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(FxColumn) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(PersonColumn) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(GutterColumn) });
        return g;
    }

    /// <summary>
    /// The FX and voice headings use the same Full-level gate that RowView uses for the FX node, so
    /// a heading never appears over an empty column. The negative bottom margin pulls the first row
    /// closer.
    /// </summary>
    private UIElement Headings()
    {
        var g = ColumnGrid();
        g.Margin = new(0, 0, 0, -8);
        Col("INPUT", 0, HorizontalAlignment.Left);
        if (_shell.Level.IsVisible(ControlLevel.Full)) Col("FX", 1, HorizontalAlignment.Center);
        if (_shell.Level.IsVisible(ControlLevel.Full)) Col("VOICE ADJUSTMENT", 2, HorizontalAlignment.Left, span: 2);
        return g;
        // Local function that captures g and adds one letter-spaced, localised heading to the
        // given column.
        void Col(string text, int col, HorizontalAlignment align, int span = 1)
        {
            var l = Kit.Text(L10n.Get(text), 10, true, "InkTertiaryBrush");
            l.CharacterSpacing = 120;
            l.HorizontalAlignment = align;
            Grid.SetColumn(l, col);
            if (span > 1) Grid.SetColumnSpan(l, span);
            g.Children.Add(l);
        }
    }

    /// <summary>
    /// Replaces whatever node is open with this row's input panel. A null row, as MixDetail can
    /// pass when there is no HardwareInput row, changes nothing and skips the rebuild.
    /// </summary>
    private void OpenGain(AudioRowViewModel? row)
    {
        if (row is null) return;
        _vm.OpenNodeKey = "input:" + row.Key;
        Rebuild();
    }

    /// <summary>
    /// The effect chain behind a row, or null for a row kind that has none.
    /// </summary>
    private EffectChainViewModel? ChainFor(AudioRowViewModel row)
        => row.Kind switch
        {
            AudioRowKind.HardwareInput => EffectChainViewModel.ForMainInput(_shell.Studio, () => _shell.Level.Effective),
            // Parsed back out of the key rather than carried in a second
            // field on the row: the key already is the id.
            AudioRowKind.NamedInput when Guid.TryParse(row.Key, out var micId)
                => EffectChainViewModel.ForNamedInput(_shell.Studio, micId, () => _shell.Level.Effective),
            AudioRowKind.NdiCamera or AudioRowKind.CompanionCamera or AudioRowKind.LocalCamera
                when row.SourceId is { } camId
                => EffectChainViewModel.ForCamera(_shell.Studio, camId, row.Name, () => _shell.Level.Effective),
            _ => null,
        };

    private UIElement RowView(AudioRowViewModel row)
    {
        // Registers the row so Tick can find its Level, Peak and State by key.
        _rowByKey[row.Key] = row;
        // AppAudio rows are never condensed. Other rows condense when the pane is condensed and
        // the row is not primary, or when the row itself condenses while muted. For example, a
        // non-primary camera row is 28 tall while Condensed is on, and 56 tall once it is off,
        // unless CondensesWhenMuted holds.
        bool condensed = row.Kind != AudioRowKind.AppAudio
            && ((_vm.Condensed && !row.IsPrimary) || row.CondensesWhenMuted);
        bool dimmed = _vm.IsDimmed(row);
        var g = ColumnGrid();
        g.Opacity = dimmed ? 0.5 : 1;
        var chain = ChainFor(row);
        // The FX node needs both a chain and Full level. The voice node is only drawn where the FX
        // node is.
        bool hasFx = chain is not null && _shell.Level.IsVisible(ControlLevel.Full);
        bool hasPerson = hasFx && _shell.Level.IsVisible(ControlLevel.Full);
        // The card, FX node, voice node and dashed placeholder all use this height, so a row's
        // nodes share one centre line for the wires.
        int h = condensed ? 28 : 56;

        Button? muteBtn = null;
        // Rows that cannot mute get no button, and their layouts simply leave that slot empty.
        if (row.CanMute)
        {
            muteBtn = new Button
            {
                Padding = new(9, 0, 9, 0), Height = condensed ? 20 : 26,
                CornerRadius = new(13),
                VerticalAlignment = VerticalAlignment.Center,
                Background = row.IsMuted ? Kit.B("LiveBrush") : Kit.B("PaneBrush"),
                BorderBrush = Kit.B(row.IsMuted ? "LiveBrush" : "SeparatorBrush"),
                BorderThickness = new(1),
            };
            var lit = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            lit.Children.Add(Kit.Icon(row.IsMuted ? "\uE74F" : "\uE767", condensed ? 10 : 11,
                row.IsMuted ? "OnActionBrush" : "InkTertiaryBrush"));
            lit.Children.Add(Kit.Text(row.MuteWord, condensed ? 9.5 : 10, true,
                row.IsMuted ? "OnActionBrush" : "InkTertiaryBrush"));
            muteBtn.Content = lit;
            Kit.Tip(muteBtn, row.MuteTooltip);
            // Toggling rebuilds the whole pane, because the mute state changes the row's colours,
            // border, condensed form and wire state.
            muteBtn.Click += (_, _) => { _vm.ToggleRowMute(row); Rebuild(); };
        }

        // Muted takes precedence over primary.
        var accent = row.IsMuted ? "LiveBrush" : row.IsPrimary ? "SuccessBrush" : "InkSecondaryBrush";
        // Smaller in condensed rows. The same instance is placed in the layout and in _rowMeters,
        // so Tick updates what is on screen.
        var meter = new MeterBar(false) { Height = condensed ? 8 : 12 };
        _rowMeters[row.Key] = meter;

        UIElement content;
        // Condensed form is one line of icon, name, a 64-wide meter and the mute button.
        if (condensed)
        {
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            line.Children.Add(Kit.Icon(row.Icon, 10, accent));
            var label = Kit.Text(row.Name, 11.5, true, "InkBrush");
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1);
            line.Children.Add(label);
            var right = new Grid { VerticalAlignment = VerticalAlignment.Center };
            right.ColumnDefinitions.Add(new() { Width = new GridLength(64) });
            right.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            right.Children.Add(meter);
            Grid.SetColumn(right, 2);
            line.Children.Add(right);
            if (muteBtn is not null) { Grid.SetColumn(muteBtn, 3); line.Children.Add(muteBtn); }
            content = line;
        }
        else
        {
            // Full form stacks a header (icon, name, mute), the subtitle, and a meter spanning
            // three fifths of the width.
            var info = new StackPanel { Spacing = 4 };
            var head = new Grid { ColumnSpacing = 6 };
            head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            head.Children.Add(Kit.Icon(row.Icon, 10, accent));
            var label = Kit.Text(row.Name, 12, true, "InkBrush");
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1);
            head.Children.Add(label);
            if (muteBtn is not null) { Grid.SetColumn(muteBtn, 2); head.Children.Add(muteBtn); }
            info.Children.Add(head);
            info.Children.Add(Kit.Text(row.Subtitle, 10, false, "InkTertiaryBrush"));
            var levelBar = new Grid();
            levelBar.ColumnDefinitions.Add(new() { Width = new GridLength(3, GridUnitType.Star) });
            levelBar.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
            levelBar.Children.Add(meter);
            info.Children.Add(levelBar);
            content = info;
        }

        // The whole card is a button. Condensed cards have a fixed height; full cards grow with
        // content (NaN height) but never below h.
        var card = new Button { Content = content };
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        card.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        card.VerticalContentAlignment = VerticalAlignment.Center;
        card.Padding = condensed ? new(9, 0, 4, 0) : new(9, 7, 9, 7);
        card.Height = condensed ? h : double.NaN;
        card.MinHeight = condensed ? 0 : h;
        card.Background = row.IsMuted ? Kit.Tint("LiveBrush", 0.12) : Kit.B("TileBrush");
        card.CornerRadius = new(10);
        // Border priority: muted red first, then success green while this row's input panel is
        // open, otherwise the normal tile border.
        card.BorderBrush = Kit.B(row.IsMuted ? "LiveBrush"
            : _vm.OpenNodeKey == "input:" + row.Key ? "SuccessBrush" : "TileBorderBrush");
        card.BorderThickness = new(row.IsMuted || row.IsPrimary ? 1.5 : 1);
        Kit.Tip(card, row.NodeTooltip);
        // OpenInputPanel reports whether anything changed, and the pane rebuilds only then.
        card.Click += (_, _) => { if (_vm.OpenInputPanel(row)) Rebuild(); };
        g.Children.Add(card);

        Button? fxNode = null;
        if (hasFx)
        {
            // Active lights the node. Bypassed gets a warning border, and in the full form an OFF
            // line as well; the condensed form has no room for it.
            var state = chain!.NodeState;
            bool lit = state == FxNodeState.Active;
            fxNode = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Height = h, Padding = new(0), CornerRadius = new(10),
                Background = Kit.B(lit ? "BrandTealBrush" : "FieldBrush"),
                BorderBrush = Kit.B(state == FxNodeState.Bypassed ? "WarningBrush" : lit ? "BrandTealBrush" : "SeparatorBrush"),
                BorderThickness = new(1),
            };
            var ink = lit ? "PaneBrush" : "InkSecondaryBrush";
            var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (condensed)
            {
                // One line: the condensed node is only 28dp tall, so the
                // count and the word sit side by side instead of stacked.
                box.Orientation = Orientation.Horizontal;
                box.Spacing = 3;
                // The count is the chain's ConfiguredCount, drawn in pane ink on a lit node.
                box.Children.Add(Kit.Text(chain.ConfiguredCount.ToString(), 12, true, lit ? "PaneBrush" : "InkBrush"));
                var condensedWord = Kit.Text("FX", 9, true, ink);
                condensedWord.VerticalAlignment = VerticalAlignment.Center;
                box.Children.Add(condensedWord);
            }
            else
            {
                var count = Kit.Text(chain.ConfiguredCount.ToString(), 14, true, lit ? "PaneBrush" : "InkBrush");
                count.HorizontalAlignment = HorizontalAlignment.Center;
                var word = Kit.Text("FX", 10, true, ink);
                word.HorizontalAlignment = HorizontalAlignment.Center;
                box.Children.Add(count);
                box.Children.Add(word);
                if (state == FxNodeState.Bypassed)
                    box.Children.Add(Kit.Text(L10n.Get("OFF"), 8, true, "WarningBrush"));
            }
            fxNode.Content = box;
            Kit.Tip(fxNode, chain.FxNodeTooltip);
            // Clicking toggles this row's FX panel: opening it replaces any other open node, and a
            // second click closes it.
            fxNode.Click += (_, _) => { _vm.ToggleNode("fx:" + row.Key); Rebuild(); };
            Grid.SetColumn(fxNode, 1);
            g.Children.Add(fxNode);
        }

        Button? personNode = null;
        if (hasPerson)
        {
            // Built only to read the node's title, detail and assignment. Rebuild creates a
            // separate instance when this row's voice panel is open.
            var person = new VoicePersonViewModel(_shell.Studio, row);
            bool assigned = person.IsAssigned;
            bool open = _vm.OpenNodeKey == "person:" + row.Key;
            var box = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1,
            };
            if (condensed)
            {
                box.Orientation = Orientation.Horizontal;
                box.Spacing = 6;
                box.Children.Add(Kit.Text(person.NodeCondensedTitle, 11, true, "InkBrush"));
                if (assigned) box.Children.Add(Kit.Text(person.NodeCondensedDetail, 10, true, "BrandPurpleBrush"));
            }
            else
            {
                var topLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                if (assigned) topLine.Children.Add(Kit.Icon("\uE77B", 10, open ? "PaneBrush" : "InkBrush"));
                topLine.Children.Add(Kit.Text(person.NodeTitle, 11.5, true,
                    open && assigned ? "PaneBrush" : "InkBrush"));
                box.Children.Add(topLine);
                if (assigned)
                    box.Children.Add(Kit.Text(person.NodeDetail, 10.5, true,
                        open ? "PaneBrush" : "BrandPurpleBrush"));
            }

            // Assigned nodes are purple: solid while open, tinted otherwise. Unassigned nodes have
            // a fully transparent background and no border.
            personNode = new Button
            {
                Content = box,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Height = h,
                Padding = new(9, 0, 6, 0), CornerRadius = new(10),
                Background = assigned
                    ? (open ? Kit.B("BrandPurpleBrush") : Kit.Tint("BrandPurpleBrush", 0.12))
                    : Kit.Tint("SeparatorBrush", 0.0),
                BorderBrush = assigned ? Kit.B("BrandPurpleBrush") : Kit.Tint("SeparatorBrush", 0.0),
                BorderThickness = new(assigned ? 1 : 0),
            };
            Kit.Tip(personNode, person.NodeTooltip);
            personNode.Click += (_, _) => { _vm.ToggleNode("person:" + row.Key); Rebuild(); };
            Grid.SetColumn(personNode, 2);
            // An unassigned node is marked by a dashed outline drawn behind the transparent
            // button. It ignores hit testing, so clicks still reach the button.
            if (!assigned)
            {
                var placeholder = new UiRect
                {
                    Height = h, VerticalAlignment = VerticalAlignment.Center,
                    RadiusX = 10, RadiusY = 10,
                    Stroke = Kit.B("SeparatorBrush"), StrokeThickness = 1,
                    StrokeDashArray = new() { 3, 3 },
                    IsHitTestVisible = false,
                };
                Grid.SetColumn(placeholder, 2);
                g.Children.Add(placeholder);
            }
            g.Children.Add(personNode);
        }

        // Hands the wire layer the row grid and its nodes. State is read through a delegate, so
        // each Refresh sees the current row.State; dimmed was captured at build time and stays
        // fixed until the next rebuild.
        _wires.AddRow(g, card, fxNode, personNode, () => row.State, () => dimmed);
        return g;
    }

    private FrameworkElement MixSection()
    {
        var diagram = new StackPanel { Spacing = 10 };
        bool hasFx = _shell.Level.IsVisible(ControlLevel.Full);
        var g = new Grid();
        // Five columns: the mix card, an 18 gap, the FX node (zero width below Full level), a 26
        // gap, and the destinations.
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(hasFx ? FxColumn : 0) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(26) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // Bare button: this is only a disclosure, so a plain chevron reads
        // as one instead of nested pressable boxes.
        var col = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Only Muted turns the card red; other mix states keep the normal border.
        bool clipped = _vm.MixState == RowFlowState.Muted;
        // The mix panel is open when OpenNodeKey is exactly "mix".
        bool flagOpen = _vm.OpenNodeKey == "mix";
        var chipRow = new Grid { ColumnSpacing = 8 };
        chipRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        chipRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        chipRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        chipRow.Children.Add(Kit.Icon("\uE9E9", 12, clipped ? "LiveBrush" : "LinkBrush"));
        var chipLabel = Kit.Text(L10n.Get("Final Mix"), 12.5, true, "InkBrush");
        Grid.SetColumn(chipLabel, 1);
        chipRow.Children.Add(chipLabel);
        var chipCaret = Kit.Icon(flagOpen ? "\uE70E" : "\uE70D", 10, "InkSecondaryBrush");
        Grid.SetColumn(chipCaret, 2);
        chipRow.Children.Add(chipCaret);
        var chip = new Button { Content = chipRow, Background = null, BorderThickness = new(0), Padding = new(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        Kit.Tip(chip, L10n.Get("How loud the finished mix is going out, both faders, and whether it is also written as its own audio file. Click to open it."));
        chip.Click += (_, _) => { _vm.ToggleNode("mix"); Rebuild(); };
        col.Children.Add(chip);
        var levelBar = new Grid();
        levelBar.ColumnDefinitions.Add(new() { Width = new GridLength(3, GridUnitType.Star) });
        levelBar.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
        // The shared mix meter is still parented in the previous level bar until it is detached.
        UiTree.Detach(_mixMeter);
        levelBar.Children.Add(_mixMeter);
        col.Children.Add(levelBar);
        // Offered only while the engine is not running. If the studio has no AudioEngine, the call
        // does nothing but the pane still rebuilds.
        if (!_vm.EngineRunning)
            col.Children.Add(Kit.Pill(L10n.Get("Engine stopped — restart"), () =>
            { _vm.Studio.AudioEngine?.Start(); Rebuild(); }, glyph: "\uE72C"));
        // Border priority: muted red, then link blue while the panel is open, otherwise the tile
        // border.
        var mixCard = Kit.Card(col, clipped ? "LiveBrush" : flagOpen ? "LinkBrush" : "TileBorderBrush",
            clipped ? "FieldBrush" : "TileBrush", padX: 10, padY: 10);
        // Same floor as the row cards beside it, so the wires ending on it
        // land on the same centers as those rows.
        mixCard.MinHeight = 56;
        mixCard.VerticalAlignment = VerticalAlignment.Center;
        mixCard.Padding = new(12, 8, 12, 8);
        if (clipped) mixCard.Background = Kit.Tint("LiveBrush", 0.12);
        g.Children.Add(mixCard);

        Button? fxNode = null;
        if (hasFx)
        {
            // Unlike the row nodes, the mix FX node keeps a teal border unless it is bypassed, and
            // in that state shows OFF on a filled warning badge.
            var fxChain = EffectChainViewModel.ForMainMix(_shell.Studio, () => _shell.Level.Effective);
            var state = fxChain.NodeState;
            bool lit = state == FxNodeState.Active;
            fxNode = new Button
            {
                Width = FxColumn, Height = 56, Padding = new(0), CornerRadius = new(10),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Kit.B(lit ? "BrandTealBrush" : "FieldBrush"),
                BorderBrush = Kit.B(state == FxNodeState.Bypassed ? "WarningBrush" : "BrandTealBrush"),
                BorderThickness = new(1.5),
            };
            var ink = lit ? "PaneBrush" : "InkSecondaryBrush";
            var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var count = Kit.Text(fxChain.ConfiguredCount.ToString(), 14, true, lit ? "PaneBrush" : "InkBrush");
            count.HorizontalAlignment = HorizontalAlignment.Center;
            var word = Kit.Text("FX", 10, true, ink);
            word.HorizontalAlignment = HorizontalAlignment.Center;
            box.Children.Add(count);
            box.Children.Add(word);
            if (state == FxNodeState.Bypassed)
                box.Children.Add(new Border
                {
                    Background = Kit.B("WarningBrush"), CornerRadius = new(5),
                    Padding = new(4, 0, 4, 0),
                    Child = Kit.Text(L10n.Get("OFF"), 8, true, "PaneBrush"),
                });
            fxNode.Content = box;
            Kit.Tip(fxNode, fxChain.FxNodeTooltip);
            // Opens the same "mix" panel as the chip. That panel holds the mix's FX chain under
            // the same Full gate that shows this node.
            fxNode.Click += (_, _) => { _vm.ToggleNode("mix"); Rebuild(); };
            Grid.SetColumn(fxNode, 2);
            g.Children.Add(fxNode);
        }

        // Registers the mix card and its FX node with the wire layer, reading MixState live
        // through a delegate.
        _wires.SetMix(g, mixCard, fxNode, () => _vm.MixState);

        var destinations = new StackPanel { Spacing = 11, VerticalAlignment = VerticalAlignment.Center };
        var nodes = _vm.Destinations();
        // Fills _legStates before the legs are registered, so every wire has a state from the
        // start.
        UpdateLegStates(nodes);
        // At most three destinations are drawn. The index is copied into a local so each leg's
        // delegate reads its own slot, not the loop's final value.
        for (int i = 0; i < nodes.Count && i < _legStates.Length; i++)
        {
            var node = DestinationNode(nodes[i]);
            destinations.Children.Add(node);
            int index = i;
            _wires.AddLeg(node, () => _legStates[index]);
        }
        Grid.SetColumn(destinations, 4);
        g.Children.Add(destinations);
        diagram.Children.Add(g);
        // The detail panel sits under the mix row, only while the "mix" node is open.
        if (flagOpen) diagram.Children.Add(MixDetail());
        return diagram;
    }

    /// <summary>
    /// ThisPc destinations keep their own state; every other leg follows the first destination's
    /// state, the spine. For states [Muted, Normal, Caution] with only the third a ThisPc, the
    /// legs become Muted, Muted, Caution.
    /// </summary>
    private void UpdateLegStates(IReadOnlyList<DestinationNode> nodes)
    {
        // The slots are overwritten in place, which is how the delegates handed to AddLeg see new
        // states. Slots at or beyond nodes.Count are left unchanged.
        var spine = nodes.Count > 0 ? nodes[0].State : RowFlowState.Normal;
        for (int i = 0; i < nodes.Count && i < _legStates.Length; i++)
            _legStates[i] = nodes[i].Kind == DestinationKind.ThisPc ? nodes[i].State : spine;
    }

    private Button DestinationNode(DestinationNode d)
    {
        // Caution maps to warning and Muted to live red. Every other state, Normal included, maps
        // to success.
        var accent = d.State switch
        {
            RowFlowState.Caution => "WarningBrush",
            RowFlowState.Muted => "LiveBrush",
            _ => "SuccessBrush",
        };
        // Recording and Stream have fixed glyphs. Any other kind switches glyph on Struck.
        var glyph = d.Kind switch
        {
            DestinationKind.Recording => "\uE7C8",
            DestinationKind.Stream => "\uE93E",
            _ => d.Struck ? "\uE74F" : "\uE767",
        };
        var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        // Struck overrides the state colour with live red. The icon is faded to 0.6 only when
        // dimmed and not struck.
        var icon = Kit.Icon(glyph, 11, d.Struck ? "LiveBrush" : accent);
        icon.Opacity = d.Dimmed && !d.Struck ? 0.6 : 1;
        box.Children.Add(icon);
        var words = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        var name = Kit.Text(d.Title, 9, true, "InkBrush");
        name.FontWeight = FontWeights.Black;
        name.CharacterSpacing = 80;
        words.Children.Add(name);
        words.Children.Add(Kit.Text(d.Detail, 9, false,
            d.Struck ? "LiveBrush" : d.Dimmed ? "InkSecondaryBrush" : accent));
        box.Children.Add(words);

        // The strike is drawn over the whole row, not appended as a word —
        // saying 'stopped' is not the same as showing the route breaking.
        var layers = new Grid();
        // A line from (0,1) to (1,0) stretched to fill the grid runs from bottom-left to top-right
        // across the node. Adding it before the text box keeps the words on top of it.
        if (d.Struck)
            layers.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = 0, Y1 = 1, X2 = 1, Y2 = 0, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                Stroke = Kit.B("InkTertiaryBrush"), StrokeThickness = 1.5,
                Opacity = 0.75, StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                Margin = new(-2, 1, -2, 1),
            });
        layers.Children.Add(box);

        var button = new Button { Content = layers };
        button.MinWidth = 104;
        button.Height = 32;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Padding = new(10, 0, 10, 0);
        button.CornerRadius = new(16);
        // Struck nodes get a red tint and a thicker red border. Otherwise the border is the accent
        // at 0.6 opacity, or 0.30 when dimmed.
        button.Background = d.Struck ? Kit.Tint("LiveBrush", 0.10) : Kit.B("TileBrush");
        button.BorderBrush = d.Struck ? Kit.B("LiveBrush") : Kit.Tint(accent, d.Dimmed ? 0.30 : 0.6);
        button.BorderThickness = new(d.Struck ? 1.5 : 1);
        Kit.Tip(button, d.Tooltip);
        // The kind is copied out so the click handler does not keep the whole destination record.
        var kind = d.Kind;
        button.Click += (_, _) => { _vm.ClickDestination(kind); Rebuild(); };
        return button;
    }

    private UIElement MixDetail()
    {
        var col = new StackPanel { Spacing = 9 };
        col.Children.Add(Kit.Text(L10n.Get("FINAL MIX"), 10, true, "LinkBrush"));

        var lufsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // _lufs and _verdict live for the pane's whole life, so they leave the previous row first.
        UiTree.Detach(_lufs);
        UiTree.Detach(_verdict);
        lufsRow.Children.Add(_lufs);
        lufsRow.Children.Add(Kit.Text("LUFS", 10, false, "InkTertiaryBrush"));
        lufsRow.Children.Add(_verdict);
        // The target is cast to int, which truncates toward zero; a target of -14.7 is shown as
        // -14.
        Kit.Tip(lufsRow, L10n.Get(
            "Integrated loudness for this service, gated to BS.1770. Target %lld LUFS.", (int)_shell.Studio.Settings.LoudnessTargetLUFS));
        col.Children.Add(lufsRow);

        // Offered only when the view model asks. Clicking raises the input through the view model
        // and rebuilds, so the pill disappears once the advice no longer applies.
        if (_vm.ShowRaiseInputAdvice)
            col.Children.Add(Kit.Pill(L10n.Get("Raise input +%lld dB", 6),
                () => { _vm.RaiseInput(); Rebuild(); },
                L10n.Get("Raises the main input's gain — the Gain slider in MAIN INPUT — by %lld dB, up to a maximum of %lld dB. The LUFS figure is measured over the whole service, so it will take a little while to catch up.", 6, 12)));

        // Range -60 to +12 dB in 0.5 steps, labelled by ProgramMuteModel.FaderText. When the fader
        // is not enabled, only its opacity changes.
        var programDb = Kit.SliderRow(L10n.Get("PROGRAM"), -60, 12, 0.5,
            _vm.ProgramFaderDb, v => PelvaLia.Core.Audio.ProgramMuteModel.FaderText((float)v),
            v => _vm.SetProgramFaderDb((float)v),
            L10n.Get("What the recording, the stream and the captions get — everything above, blended. 0.0 dB is unity, and above that it adds level to the finished mix, up to +12 dB. Use it when the blend lands quieter than the input meter suggests it should. It is added before the mix limiter, so keep an eye on the MAIN MIX meter: what it adds it can also clip."),
            72);
        programDb.Opacity = _vm.ProgramFaderEnabled ? 1 : 0.4;
        col.Children.Add(programDb);

        var monitorDb = Kit.SliderRow(L10n.Get("THIS PC"), -60, 0, 0.5,
            _vm.MonitorFaderDb,
            v => v <= -59.99 ? "−∞ dB" : MeterDisplay.CompactReadout(v, "dB"),
            v => _vm.SetMonitorFaderDb((float)v),
            L10n.Get("What this Mac plays out loud. Raising it takes the mute off. The recording, the stream and the captions are not affected by it, and neither is the Mac's own volume or any other app."),
            72);
        monitorDb.Opacity = _vm.MonitorMuted ? 0.4 : 1;
        col.Children.Add(monitorDb);

        if (_shell.Level.IsVisible(ControlLevel.Full))
        {
            var outRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            outRow.Children.Add(Kit.Text(L10n.Get("Plays Out Of"), 12, false, "InkBrush"));
            // Index 0 is System Default, so each device sits one place later. For example, the
            // second device is index 2. A selected output missing from the list gives IndexOf -1,
            // plus 1, which is 0: System Default.
            var device = new ComboBox { MaxWidth = 210 };
            device.Items.Add(L10n.Get("System Default"));
            foreach (var d in _vm.OutputDevices) device.Items.Add(d);
            device.SelectedIndex = _vm.SelectedOutput is { } sel
                ? _vm.OutputDevices.ToList().IndexOf(sel) + 1 : 0;
            // Subscribed after SelectedIndex is set, so the initial selection does not call
            // SelectOutput. Index -1, meaning nothing is selected, is ignored.
            device.SelectionChanged += (_, _) =>
            {
                if (device.SelectedIndex >= 0)
                    _vm.SelectOutput(device.SelectedIndex == 0 ? null : _vm.OutputDevices[device.SelectedIndex - 1]);
            };
            Kit.Tip(device, L10n.Get("Which physical output THIS MAC plays through — a specific USB interface or a headphone jack, independent of the whole Mac's own Sound setting. Choosing one here only ever changes what this fader plays out loud; the recording and the stream are never affected."));
            outRow.Children.Add(device);
            // Shown beside the combo when the view model reports the chosen device as missing.
            if (_vm.SelectedOutputMissing)
            {
                var gone = Kit.Icon("\uE7BA", 12, "WarningBrush");
                Kit.Tip(gone, L10n.Get("The chosen output device is not connected right now. Audio is playing through the system default until it reappears."));
                outRow.Children.Add(gone);
            }
            col.Children.Add(outRow);
        }
        // Warning card shown when the view model's ShowMonitorSafety is set.
        if (_vm.ShowMonitorSafety)
        {
            var safety = Kit.Text(L10n.Get("PelvaLia muted the speakers at launch — this Mac's own microphone is the live input, and they would feed back"),
                11, false, "WarningBrush", wrap: true);
            Kit.Tip(safety, L10n.Get("The recording, the stream and the captions were never affected — only what this Mac plays out loud."));
            col.Children.Add(Kit.Card(safety, "WarningBrush", "FieldBrush", 10, 8));
        }

        if (_shell.Level.IsVisible(ControlLevel.Full))
        {
            // This toggle rebuilds so the format rows appear or disappear. The format combo and
            // the effects toggle below write straight to the view model without rebuilding.
            col.Children.Add(Kit.ToggleRow(L10n.Get("Also save this mix as its own audio file"),
                _vm.SeparateAudioEnabled, on => { _vm.SeparateAudioEnabled = on; Rebuild(); }));
            if (_vm.SeparateAudioEnabled)
            {
                var fmt = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                fmt.Children.Add(Kit.Text(L10n.Get("Format"), 12, false, "InkBrush"));
                var combo = new ComboBox { Width = 96 };
                // The item order matches this array. A current format not in the array gives -1,
                // which is clamped to 0, so AAC is shown.
                var formats = new[] { SeparateAudioFormat.Aac, SeparateAudioFormat.AppleLossless, SeparateAudioFormat.Wav };
                foreach (var f in formats) combo.Items.Add(f switch
                {
                    SeparateAudioFormat.Aac => "AAC", SeparateAudioFormat.AppleLossless => "ALAC", _ => "WAV",
                });
                combo.SelectedIndex = Math.Max(0, Array.IndexOf(formats, _vm.SeparateAudioFormat));
                combo.SelectionChanged += (_, _) =>
                { if (combo.SelectedIndex >= 0) _vm.SeparateAudioFormat = formats[combo.SelectedIndex]; };
                fmt.Children.Add(combo);
                col.Children.Add(fmt);
                col.Children.Add(Kit.ToggleRow(L10n.Get("With the chain applied"),
                    _vm.SeparateAudioIncludeEffects, on => _vm.SeparateAudioIncludeEffects = on));
                col.Children.Add(Kit.Text(L10n.Get("Written next to the recording when one is running."),
                    11, false, "InkTertiaryBrush"));
            }

            // A fresh main-mix chain view model, built on each rebuild of the open panel.
            var chain = EffectChainViewModel.ForMainMix(_shell.Studio, () => _shell.Level.Effective);
            // The chain's gain link opens the main mic's input panel; with no HardwareInput row,
            // OpenGain gets null and does nothing.
            col.Children.Add(new FxPanelView(chain, Rebuild, () => OpenGain(_vm.Rows.FirstOrDefault(r => r.Kind == AudioRowKind.HardwareInput))));
        }

        // Same key as the chip, so this closes the panel.
        col.Children.Add(Kit.Pill(L10n.Get("Done"), () => { _vm.ToggleNode("mix"); Rebuild(); }));
        return Kit.Card(col, "LinkBrush", "PaneBrush", 12, 12);
    }

    // ----- Below the map ---------------------------------------------------

    private UIElement Extras()
    {
        // Both sections appear only at Full level, with new view models each rebuild.
        var all = new StackPanel { Spacing = 10 };

        if (_shell.Level.IsVisible(ControlLevel.Full))
        {
            var vm = new StreamSyncViewModel(_shell.Studio, AudioHub.StreamHold);
            all.Children.Add(StreamSyncSection.Build(vm));
        }

        if (_shell.Level.IsVisible(ControlLevel.Full))
            all.Children.Add(AdvancedAudioSection.Build(new AudioAdvancedViewModel(_shell.Studio)));
        return all;
    }

    // ----- Live values -----------------------------------------------------

    private void Tick()
    {
        // Must run first so each row's Level, Peak and State, and the mix values, are fresh before
        // they are copied into the meters.
        _vm.Tick();
        foreach (var (key, meter) in _rowMeters)
        {
            if (_rowByKey.TryGetValue(key, out var row))
                meter.Set(row.Level, row.Peak, row.State == RowFlowState.Muted);
        }
        _mixMeter.Set(_vm.MixLevel, _vm.MixPeak, _vm.MixState == RowFlowState.Muted);

        UpdateBanner();

        // Overwrites the slots that the leg delegates read, so the Refresh just after it draws the
        // legs with this tick's states.
        UpdateLegStates(_vm.Destinations());
        _wires.Refresh();

        // The two texts are joined with "|" so one string comparison detects a change in either.
        // Labels and colour are written only when it differs.
        var shownLoudness = _vm.LufsText + "|" + _vm.VerdictText;
        if (shownLoudness != _shownLoudness)
        {
            _shownLoudness = shownLoudness;
            _lufs.Text = _vm.LufsText;
            _verdict.Text = _vm.VerdictText;
            // A non-finite integrated loudness, such as NaN or infinity, shows in tertiary ink.
            // Otherwise the colour is warning when off target and success when on.
            _lufs.Foreground = Kit.B(
                !double.IsFinite(_vm.Loudness.Integrated) ? "InkTertiaryBrush"
                : _vm.LoudnessOffTarget ? "WarningBrush" : "SuccessBrush");
        }
    }

    /// <summary>
    /// The page says what is wrong, once. The rows below still say <i>that</i>
    /// a channel has stopped — this is the part they cannot show, which is
    /// where the fix lives.
    /// </summary>
    private void UpdateBanner()
    {
        // Called from every Tick, so its early return is what keeps the banner from being rebuilt
        // each frame.
        var air = _vm.AirCheck;
        // The exact same object for an unchanged verdict: redrawing the
        // banner every Tick would be a tree rebuild each frame, for nothing.
        if (ReferenceEquals(air, _shownBanner))
            return;
        _shownBanner = air;

        _banner.Children.Clear();
        // Silent maps to live red and Low to warning; every other state maps to success, with a
        // matching glyph.
        var accent = air.State switch { AudioOutputState.Silent => "LiveBrush", AudioOutputState.Low => "WarningBrush", _ => "SuccessBrush" };
        var glyph = air.State switch { AudioOutputState.Silent => "\uE783", AudioOutputState.Low => "\uE7BA", _ => "\uE73E" };
        var g = new Grid { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.Children.Add(Kit.Icon(glyph, 17, accent));
        var words = new StackPanel { Spacing = 1 };
        // The title is set slightly smaller when the state is OnAir than for a warning.
        words.Children.Add(Kit.Text(air.Title, air.State == AudioOutputState.OnAir ? 11.5 : 12.5, true, "InkBrush", wrap: true));
        words.Children.Add(Kit.Text(air.Detail, 10, false, "InkSecondaryBrush", wrap: true));
        Grid.SetColumn(words, 1);
        g.Children.Add(words);
        // A fix pill is offered only when the verdict carries an action. It runs the air check
        // through the view model and then rebuilds.
        if (air.Action != AirCheckAction.None)
        {
            var fix = Kit.Pill(air.ActionLabel, () => { _vm.RunAirCheck(); Rebuild(); }, air.ActionTooltip);
            Grid.SetColumn(fix, 2);
            g.Children.Add(fix);
        }
        var card = Kit.Card(g, accent, "FieldBrush", padX: 12, padY: 10);
        // The background is overridden with a 0.22 tint of the accent, so the whole card carries
        // the verdict colour.
        card.Background = Kit.Tint(accent, 0.22);
        card.BorderThickness = new(1.5);
        _banner.Children.Add(card);
    }
}
