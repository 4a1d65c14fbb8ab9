/*
 * Shows the Camera Switcher pane: a banner with optional AI Director and next-camera pills above
 * one DeckView per camera group, or an empty-state box when the view-model has no decks. A
 * repeating dispatcher timer polls the view-model, samples the shared health monitor and refreshes
 * each deck while the pane is loaded. A change in the shell's control level triggers a full
 * Rebuild, which rebuilds the view-model and then replaces every child element. The pane owns the
 * _decks list that Poll walks, and Rebuild clears it along with the visual tree.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.AutoSwitcher;

/// <summary>
/// The Camera Switcher's pane: a banner with its actions over one deck per camera group, polled on a
/// timer and rebuilt when the control level changes.
/// </summary>
public sealed class AutoSwitcherPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly AutoSwitcherPaneViewModel _vm;
    private readonly StackPanel _root = new() { Spacing = 10, Padding = new Thickness(12) };
    /// <summary>
    /// Holds exactly the decks currently in _root, so Poll refreshes only visible decks.
    /// </summary>
    private readonly List<DeckView> _decks = [];
    private readonly DispatcherQueueTimer _poll;

    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSwitcherPane"/> class, wiring the shell live controllers
    /// and control level, and rebuilding when the control level changes.
    /// </summary>
    /// <param name="shell">The shell view-model whose studio, control level, and router the pane drives.</param>
    public AutoSwitcherPane(ShellViewModel shell)
    {
        _shell = shell;
        // The hub hooks are read once here, so a hook assigned later is not seen by the
        // view-model; the level is passed as a lambda so each call reads the current Effective
        // value.
        _vm = new AutoSwitcherPaneViewModel(
            shell.Studio, Cameras.CameraHub.Live, () => shell.Level.Effective,
            null,
            AutoSwitcherHub.Health,
            AutoSwitcherHub.ControlSessionActive,
            AutoSwitcherHub.Bpm);
        Content = new ScrollViewer { Content = _root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        _poll = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _poll.IsRepeating = true;
        // The configured interval is clamped to at least 50 ms; for example, a PanePollSeconds of
        // 0 becomes 0.05 s rather than a zero-interval timer.
        _poll.Interval = TimeSpan.FromSeconds(Math.Max(0.05, shell.Studio.AutoSwitcher.Timings.PanePollSeconds));
        _poll.Tick += (_, _) => Poll();
        // Loaded can fire again each time the pane is reattached, so content is rebuilt and
        // polling restarts on every reattach.
        Loaded += (_, _) => { Rebuild(); _poll.Start(); };
        Unloaded += (_, _) => _poll.Stop();
        // The level subscription lives only between Loaded and Unloaded, so a detached pane stops
        // rebuilding on level changes.
        Loaded += (_, _) => shell.Level.Changed += OnLevelChanged;
        Unloaded += (_, _) => shell.Level.Changed -= OnLevelChanged;
        // Builds content immediately so the pane is populated before it is first loaded.
        Rebuild();
    }

    /// <summary>
    /// Enqueues Rebuild on the pane's dispatcher queue so the tree is rebuilt on the UI thread,
    /// whichever thread raises Changed; with no queue, nothing happens.
    /// </summary>
    private void OnLevelChanged() => DispatcherQueue?.TryEnqueue(Rebuild);

    private void Poll()
    {
        // A tick that arrives after the pane has left the tree stops the timer instead of touching
        // detached controls.
        if (!IsLoaded) { _poll.Stop(); return; }
        // The view-model is polled and health is sampled before the decks refresh, so each deck
        // reads this tick's state.
        _vm.Poll();
        AutoSwitcherHub.Health?.Sample(_shell.Studio.Clock.Monotonic.TotalSeconds);
        foreach (DeckView deck in _decks) deck.Refresh();
    }

    private void Rebuild()
    {
        // The view-model is rebuilt first so IsEmpty, Decks and the banner text match the current
        // control level.
        _vm.Rebuild();
        // Old decks are dropped before new ones are built, so Poll never refreshes a deck that is
        // no longer shown.
        _decks.Clear();
        _root.Children.Clear();

        _root.Children.Add(Banner());

        if (_vm.IsEmpty)
        {
            StackPanel empty = new StackPanel {
                Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(12, 28, 12, 28),
            };
            empty.Children.Add(AutoKit.Icon("\uE7F7", 40, brush: "InkTertiaryBrush"));
            empty.Children.Add(AutoKit.Text(_vm.EmptyTitle, 13, true));
            empty.Children.Add(AutoKit.Text(_vm.EmptyText, 11, wrap: true, brush: "InkSecondaryBrush"));
            _root.Children.Add(AutoKit.Box(empty));
            // In the empty state only the banner and this box are shown, and _decks stays empty,
            // so Poll refreshes nothing.
            return;
        }

        foreach (AutoSwitcherDeckViewModel deckModel in _vm.Decks)
        {
            DeckView deck = new DeckView(_shell, deckModel);
            _decks.Add(deck);
            _root.Children.Add(deck);
        }
    }

    private UIElement Banner()
    {
        // The headline column takes the spare width and the action pills take their natural width
        // on the right.
        Grid grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Spacing = 1 };
        left.Children.Add(AutoKit.Text(_vm.BannerEyebrow, 10, true, "InkTertiaryBrush"));
        var headline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        headline.Children.Add(AutoKit.Text(_vm.BannerHeadline, 20, true));
        headline.Children.Add(AutoKit.Text(_vm.BannerAccent, 20, true, "BrandTealBrush"));
        left.Children.Add(headline);
        grid.Children.Add(left);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (_vm.ShowsAiDirectorButton)
        {
            // A pill, not a switch: this jumps to the AI Director settings.
            actions.Children.Add(AutoKit.Pill(_vm.AiDirectorLabel, () =>
            {
                // The hub hook runs only if the host assigned it; the router command runs either
                // way.
                AutoSwitcherHub.OpenAiDirector?.Invoke();
                _shell.Router.Execute("live.autoSwitcher.aiDirector");
            }, tooltip: _vm.AiDirectorTooltip, glyph: null, enabled: true));
        }
        if (_vm.ShowsNextCam)
        {
            actions.Children.Add(AutoKit.Pill(_vm.NextCamLabel, () =>
            {
                _vm.SkipToNext();
                // Reflect the pick immediately instead of waiting for the next poll tick.
                Poll();
            }, tooltip: _vm.NextCamTooltip, glyph: "\uE893", enabled: true));
        }
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        return grid;
    }
}
