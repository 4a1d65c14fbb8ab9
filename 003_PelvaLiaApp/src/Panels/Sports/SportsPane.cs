/*
 * Builds the sports panel as a PackPane of cards chosen by SportsPaneViewModel and keeps it
 * current. The constructor builds once, then listens for control-level and shell property changes
 * and starts a PaneClock whose Tick either rebuilds or refreshes in place. Rebuild stores a
 * signature string in _builtFor, clears _live and the pane, sets the banner strip and adds a
 * CardFrame for every card that Frame, or EventFrame for golf, field and tournament ids, can
 * build. Cards that need periodic updates register a refresh callback in _live, which Tick calls
 * while the signature is unchanged. Pickers and buttons change the view model and then force a
 * rebuild so the pane updates at once.
 */
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Audio;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Audio;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Sports;
using K = PelvaLia.App.Panels.Overlays.Kit;

namespace PelvaLia.App.Panels.Sports;

/// <summary>The sports broadcast panel: a banner with the sport and event-shape pickers, then cards for the
/// scoreboard, ticker, replays, game flow, booth, multiview, sound pads, players and the golf, field and
/// tournament event cards. Which cards show comes from <see cref="SportsPaneViewModel"/>.</summary>
public sealed class SportsPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly SportsPaneViewModel _vm;
    /// <summary>
    /// Ticker state lives in its own view model, shared by the ticker card and that card's summary.
    /// </summary>
    private readonly SportsTickerViewModel _ticker;
    /// <summary>
    /// The pane holds the strip and the cards and is cleared on every rebuild.
    /// </summary>
    private readonly PackPane _pane = new();
    /// <summary>
    /// Refresh callbacks for the cards currently shown. The list is cleared on every rebuild, so
    /// callbacks of discarded cards stop running.
    /// </summary>
    private readonly List<(string Id, Action Refresh)> _live = [];
    /// <summary>
    /// Signature of the last build. A signature always contains "/" separators, so it never equals
    /// this initial empty string and the first Rebuild goes ahead.
    /// </summary>
    private string _builtFor = "";
    /// <summary>Banner contents and preparing flag shown by the current strip.</summary>
    private object? _bannerShown;

    public SportsPane(ShellViewModel shell)
    {
        _shell = shell;
        // The level is passed as a function, so the view model reads the effective level at each
        // call rather than the value at construction.
        _vm = new(shell.Studio, () => shell.Level.Effective, shell.ModuleUnlocked);
        _ticker = new(shell.Studio, shell.ModuleUnlocked);

        Content = _pane;
        // Builds before any handler is attached, so the pane has content as soon as it is loaded.
        Rebuild();

        var queue = DispatcherQueue;
        // Posts through the queue captured above and forces the rebuild, so it happens even when
        // the signature matches the last build.
        Action onLevelChanged = () => RecordingUi.Post(queue, () => Rebuild(force: true));
        shell.Level.Changed += onLevelChanged;
        shell.PropertyChanged += OnShellChanged;
        // The handlers are kept in a local and a method group so the same delegates can be removed
        // here, detaching this pane from the longer-lived shell.
        Unloaded += (_, _) =>
        {
            shell.Level.Changed -= onLevelChanged;
            shell.PropertyChanged -= OnShellChanged;
        };
        // The interval is read through a function, so a change to PaneRefreshSeconds in the replay
        // settings reaches the clock.
        _ = new PaneClock(this, () => shell.Studio.SportsReplaySettings.PaneRefreshSeconds, Tick);
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties matter. The rebuild is not forced, so a width change rebuilds
        // only when it moves into another width band, and an entitlements change rebuilds only if
        // the card list or another signature part changes.
        switch (e.PropertyName)
        {
            case nameof(ShellViewModel.EntitlementsVersion):
            case nameof(ShellViewModel.TrayEffectiveWidth):
                RecordingUi.Post(DispatcherQueue, () => Rebuild());
                break;
        }
    }

    /// <summary>
    /// Falls back to the main window's root when this control has none; ConfirmNewGame passes it to
    /// the confirmation dialog.
    /// </summary>
    private XamlRoot? Root => XamlRoot ?? (App.Main as Window)?.Content?.XamlRoot;

    /// <summary>Card ids + control level + sport + shape + width band: when any of these change, the next
    /// tick rebuilds the cards; otherwise the tick refreshes the live cards in place.</summary>
    private string Signature() =>
        string.Join("|", _vm.Cards.Select(c => c.Id)) + "/" + _shell.Level.Effective + "/" +
        _vm.Sport + "/" + _vm.Shape + "/" +
        (_shell.TrayEffectiveWidth >= 930 ? "W" : _shell.TrayEffectiveWidth >= 630 ? "M" : "N");

    private void Tick()
    {
        // The signature gets the width band from TrayEffectiveWidth: 930 or more gives W, 630 to
        // 929 gives M and less gives N. For example, going from 700 to 640 keeps M and only
        // refreshes, while 620 gives N and rebuilds.
        if (Signature() != _builtFor)
        {
            Rebuild();
            return;
        }

        // Same layout as the last build, so the live cards update their own contents without being
        // recreated.
        foreach (var (_, refresh) in _live) refresh();
        // The banner tuple and the preparing flag are compared by value. The strip is replaced
        // only when one of them changes, so the header and its pickers are not recreated on every
        // tick.
        if (!Equals(_bannerShown, (_vm.Banner, _vm.Replay.IsPreparing)))
        {
            _bannerShown = (_vm.Banner, _vm.Replay.IsPreparing);
            _pane.Strip = _vm.ShowsShapeStrip ? K.VStack(0, Header(), ShapeStrip()) : Header();
        }
    }

    /// <summary>
    /// Used by the gear, the ticker and multiview cards; opens the sports section of the settings
    /// tray.
    /// </summary>
    private void OpenSettings() => _shell.Tray.Present(TraySurface.Settings("sports"));

    /// <summary>Rebuilds the banner and the cards; a no-op while the signature is unchanged unless
    /// <paramref name="force"/> is set.</summary>
    private void Rebuild(bool force = false)
    {
        var signature = Signature();
        // A forced call skips this check. Non-forced calls from Tick and OnShellChanged return
        // here when nothing in the signature moved.
        if (!force && signature == _builtFor) return;
        _builtFor = signature;
        // Cleared before the pane, so no refresh runs against cards that are being removed.
        _live.Clear();
        _pane.Clear();

        // Records what the new strip shows, so the next Tick does not build it again.
        _bannerShown = (_vm.Banner, _vm.Replay.IsPreparing);
        _pane.Strip = _vm.ShowsShapeStrip ? K.VStack(0, Header(), ShapeStrip()) : Header();

        var prefs = _shell.Studio.Preferences;
        // Cards are added in the view model's order. A null frame (an unknown id, or sound pads
        // without a player) adds no card.
        foreach (var card in _vm.Cards)
        {
            var frame = Frame(card, prefs);
            if (frame is not null) _pane.AddCard(frame, 1);
        }
    }

    /// <summary>The banner with the sport picker, a preparing indicator, New Game and the settings gear.
    /// Tapping it replays the end on a streaming scoreboard, otherwise it toggles the banner graphic.</summary>
    private UIElement Header()
    {
        // The banner is a triple; the same tuple is compared in Tick to decide when the strip must
        // be rebuilt.
        var (title, detail, state) = _vm.Banner;
        var tools = K.HStack(8);
        if (_vm.ShowsSportPicker)
        {
            // Picking a sport changes the cards, so the pane is rebuilt at once instead of waiting
            // for the next tick.
            var sport = K.Combo(_vm.Sports, _vm.Sport, SportKindInfo.DisplayName, s => { _vm.PickSport(s); Rebuild(force: true); });
            tools.Children.Add(sport);
        }
        // The ring appears and disappears through Tick, which rebuilds the strip when IsPreparing
        // flips.
        if (_vm.Replay.IsPreparing) tools.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18 });
        if (_vm.ShowsNewGame)
        {
            // The button runs the confirmation flow; the game is wiped only after the user agrees.
            var newGame = K.TextButton(_vm.NewGameButton, () => ConfirmNewGame(), tip: _vm.NewGameHelp);
            tools.Children.Add(newGame);
        }
        if (_vm.ShowsGear) tools.Children.Add(K.IconButton("\uE713", L10n.Get("Sports Settings"), OpenSettings, 12));
        // On a head-to-head event a tap starts the end replay without awaiting it, and does
        // nothing while a frame is being held. On other shapes it toggles the banner graphic and
        // forces a rebuild to show the result.
        var tap = _vm.Shape == SportEventShape.HeadToHead
            ? (Action)(() => { if (!_vm.Replay.IsHoldingFrame) _ = _vm.Replay.ReplayEndAsync(); })
            : () => { _vm.ToggleBannerGraphic(); Rebuild(force: true); };
        var banner = SportsUi.Banner(_vm.BannerEyebrow, title, detail, state, tap, tools, "BrandGreenBrush");
        // The replay tooltip is added only when the tap actually replays, and only when the banner
        // has a state.
        if (_vm.Shape == SportEventShape.HeadToHead && state is not null)
            ToolTipService.SetToolTip(banner, L10n.Get("Replay End: the latest saved replay from a few seconds before its End · ⌃⌥Y"));
        return banner;
    }

    /// <summary>The event-shape menu: the chosen shape uses the accent style, each shape carries its help as a
    /// tooltip, and the shape caption follows when there is one.</summary>
    private UIElement ShapeStrip()
    {
        var row = K.HStack(8);
        var choices = K.HStack(2);
        foreach (var shape in _vm.Shapes)
        {
            // Each button's handler picks the shape of its own button.
            var captured = shape;
            // Shapes the view model does not allow still show, but as disabled buttons.
            var item = new Button { Content = K.Label(SportEventInfo.DisplayName(shape), 12), Padding = new Thickness(10, 4, 10, 4), IsEnabled = _vm.ShapeAllowed(shape) };
            // Only the currently chosen shape gets the accent style.
            if (shape == _vm.Shape) item.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            ToolTipService.SetToolTip(item, _vm.ShapeHelp(shape));
            item.Click += (_, _) => { _vm.PickShape(captured); Rebuild(force: true); };
            choices.Children.Add(item);
        }
        row.Children.Add(choices);
        var caption = _vm.ShapeCaption;
        // No caption label is added when the view model has none.
        if (caption is not null) row.Children.Add(K.Label(caption, 11.5, opacity: 0.7));
        return new Border { Child = row, Padding = new Thickness(12, 6, 12, 6) };
    }

    /// <summary>Asks before wiping the stored game (the banner’s New Game), then rebuilds the cards. Does
    /// nothing when declined.</summary>
    private async Task ConfirmNewGame()
    {
        // Declining, or closing the dialog without confirming, returns here with the game and the
        // cards unchanged.
        if (!await SportsUi.Ask(Root, _vm.NewGameAlertTitle, _vm.NewGameAlertMessage, _vm.NewGameButton)) return;
        _vm.NewGame();
        // A new game can change what the cards show, so the rebuild is forced.
        Rebuild(force: true);
    }
    private CardFrame? Frame(SportsCard card, IPreferences prefs)
    {
        // Registers a card's refresh with the tick; it is passed to EventFrame so event cards are
        // registered the same way.
        void Live(string id, Action refresh) => _live.Add((id, refresh));
        switch (card.Id)
        {
            case "sports.roles":
            {
                var roles = new RolesCard(_vm);
                Live(card.Id, roles.Refresh);
                // The summary is passed as a function, so the frame reads the current value when
                // it needs it rather than the value at build time.
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE77B", roles, () => _vm.RolesSummary, "BrandGreenBrush");
            }
            case "sports.scoreboard":
            {
                var score = new ScoreboardCard(_shell, _vm.Scoreboard);
                Live(card.Id, score.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE7C8", score, () => _vm.Scoreboard.Summary, "BrandGreenBrush");
            }
            case "sports.ticker":
            {
                var ticker = new TickerCard(_ticker, OpenSettings);
                Live(card.Id, ticker.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE8D4", ticker, () => _ticker.Summary, "BrandGreenBrush");
            }
            case "sports.replay":
            {
                var replay = new ReplayCard(_shell, _vm.Replay);
                Live(card.Id, replay.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE7A7", replay, () => _vm.Replay.Summary, "BrandGreenBrush");
            }
            case "sports.review":
            {
                // The review view model is created afresh on each rebuild and is owned by this
                // card.
                var rvm = new SportsReviewViewModel(_shell.Studio);
                var peek = new ReviewCard(_shell, rvm);
                Live(card.Id, peek.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "", peek, () => rvm.Summary, "BrandGreenBrush");
            }
            case "sports.flow":
            {
                var flow = new GameFlowCard(_shell, _vm.Flow);
                Live(card.Id, flow.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE8A1", flow, () => _vm.Flow.Summary, "BrandGreenBrush");
            }
            case "sports.saved":
            {
                var saved = new SavedReplaysCard(_shell, _vm.Replay);
                Live(card.Id, saved.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE81C", saved, () => _vm.Replay.SavedSummary, "BrandGreenBrush");
            }
            case "sports.hold":
            {
                var hold = new HoldFrameCard(_vm.Replay);
                Live(card.Id, hold.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE7B3", hold, () => _vm.Replay.HoldSummary, "BrandGreenBrush");
            }
            case "sports.booth":
            {
                var booth = new BoothCard(_vm);
                Live(card.Id, booth.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE720", booth, () => _vm.BoothSummary, "BrandGreenBrush");
            }
            case "sports.multistrip":
            {
                var multi = new MultiViewCard(_vm, OpenSettings);
                Live(card.Id, multi.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uF0E2", multi, () => _vm.MultiSummary, "BrandGreenBrush");
            }
            case "sports.pads":
            {
                // Without a studio sound-pad player no card is shown. The pads card is not added
                // to _live, so Tick never refreshes it.
                if (_shell.Studio.SoundPads is not ISoundPadPlayer player) return null;
                // This view model supplies only the frame's summary; the view gets the studio and
                // player directly.
                var pads = new SoundPadsViewModel(_shell.Studio, player);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE767",
                    new SoundPadsView(_shell.Studio, player), () => pads.Summary, "BrandGreenBrush");
            }
            case "sports.players":
            {
                var players = new PlayersCard(_vm);
                Live(card.Id, players.Refresh);
                return new(prefs, card.Id, card.Title, card.Subtitle, "\uE77B", players, () => _vm.PlayerSummary, "BrandGreenBrush");
            }
            default:
                // Every other id goes to the event cards, which return null when they do not know
                // it.
                return EventFrame(card, prefs, "BrandGreenBrush", Live);
        }
    }

    /// <summary>Card for the selected event's shape, or <see langword="null"/> for an unknown card id.</summary>
    private CardFrame? EventFrame(SportsCard card, IPreferences prefs, string tint, Action<string, Action> live)
    {
        // Registers the card's refresh and builds its frame with no glyph. An empty subtitle falls
        // back to the card's own subtitle.
        CardFrame With(EventCard content, string title, string subtitle, Func<string> summary, UIElement? accessory = null)
        {
            live(card.Id, content.Refresh);
            return new(prefs, card.Id, title, subtitle.Length == 0 ? card.Subtitle : subtitle, "", content, summary, tint, accessory);
        }
        var studio = _shell.Studio;
        switch (card.Id)
        {
            case "sports.golf.leaderboard":
            {
                var c = new GolfLeaderboardCard(studio);
                return With(c, c.Title, c.Subtitle, () => c.Summary);
            }
            case "sports.golf.featured":
            {
                var c = new GolfFeaturedGroupCard(studio);
                // This card's summary may be null, so it is shown as an empty string.
                return With(c, card.Title, c.Subtitle, () => c.Summary ?? "");
            }
            case "sports.golf.groups":
            {
                var c = new GolfGroupsCard(studio);
                return With(c, card.Title, "", () => c.Summary);
            }
            case "sports.golf.oncamera":
            {
                var c = new GolfOnCameraCard(studio);
                return With(c, card.Title, "", () => c.Summary);
            }
            case "sports.golf.graphics":
            {
                var c = new GolfGraphicsCard(studio);
                return With(c, card.Title, "", () => c.Summary);
            }
            case "sports.golf.field":
            {
                var c = new GolfFieldCard(studio);
                return With(c, card.Title, "", () => c.Summary);
            }
            case "sports.field.heat":
            {
                var c = new FieldHeatCard(studio);
                // The summary is read once here as the subtitle. When it is empty at build time,
                // the card's own subtitle is shown until the next rebuild.
                return With(c, c.Title, c.Summary, () => c.Summary);
            }
            case "sports.field.lanes":
            {
                var c = new FieldLanesCard(studio);
                // The lanes card is the only event card given an accessory, its type toggle.
                return With(c, card.Title, "", () => c.Summary, c.TypeToggle());
            }
            case "sports.field.sheet":
            {
                var c = new FieldHeatSheetCard(studio);
                return With(c, card.Title, "", () => c.Summary);
            }
            case "sports.field.standings":
            {
                var c = new FieldStandingsCard(studio);
                return With(c, card.Title, "", () => c.Summary);
            }
            case "sports.field.graphics":
            {
                var c = new FieldGraphicsCard(studio);
                return With(c, card.Title, "", () => c.Summary);
            }
            case "sports.tour.bout":
            {
                var c = new TournamentLiveBoutCard(studio);
                return With(c, c.Title, c.Subtitle, () => c.Summary);
            }
            case "sports.tour.overview":
            {
                var c = new TournamentOverviewCard(studio);
                return With(c, card.Title, c.Subtitle, () => c.Summary);
            }
            case "sports.tour.divisions":
            {
                var c = new TournamentDivisionsCard(studio);
                return With(c, c.Title, c.Subtitle, () => c.Summary ?? "");
            }
            case "sports.tour.strips":
            {
                // Opens the same sports settings section as OpenSettings.
                var c = new TournamentStripsCard(studio, () => _shell.Tray.Present(TraySurface.Settings("sports")));
                return With(c, c.Title, c.Subtitle, () => c.Summary);
            }
            case "sports.tour.roster":
            {
                var c = new TournamentRosterCard(studio);
                // The subtitle is localized text built with the competitor noun of the sport in
                // the scoreboard settings.
                return With(c, card.Title, L10n.Get("Every %@, seed, club and where they are now", SportEventInfo.CompetitorNoun(studio.SportsScoreboardSettings.Sport)), () => c.Summary);
            }
            case "sports.tour.pools":
            {
                var c = new TournamentPoolsCard(studio);
                return With(c, card.Title, "", () => c.Summary);
            }
            case "sports.tour.bracket":
            {
                var c = new TournamentBracketCard(studio);
                return With(c, c.Title, c.Subtitle, () => c.Summary);
            }
            case "sports.tour.teams":
            {
                var c = new TournamentTeamScoresCard(studio);
                return With(c, card.Title, "", () => c.Summary ?? "");
            }
            case "sports.tour.import":
            {
                var c = new TournamentImportCard(studio);
                return With(c, card.Title, c.Subtitle, () => c.Summary);
            }
            case "sports.tour.graphics":
            {
                var c = new TournamentGraphicsCard(studio);
                return With(c, card.Title, "", () => c.Summary);
            }
            default:
                // An unknown id yields no frame, so Rebuild adds nothing for it.
                return null;
        }
    }
}
