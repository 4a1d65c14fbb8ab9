/*
 * Backs the Sports pane. It keeps the studio, a control-level source and a module-unlock check,
 * and builds the scoreboard, replay and game-flow child view models from them. Header labels,
 * sport and shape choices, banner text and the ordered card list are all derived from these on
 * each read. The event shape picks most texts and which group of cards appears, while the control
 * level and unlocked modules gate single cards. Actions such as NewGame, PickSport, PickShape and
 * ToggleBannerGraphic pass the work on to the studio or its sports events object.
 */
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>
/// What the Sports pane shows. Everything specific to a sport lives in its own child
/// view model.
/// </summary>
public sealed partial class SportsPaneViewModel
{
    private readonly Studio _studio;
    private readonly Func<ControlLevel> _level;
    private readonly Func<string, bool> _unlocked;

    public SportsPaneViewModel(Studio studio,
        Func<ControlLevel>? level = null,
        Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        // With no level source the pane acts as if at Full.
        _level = level ?? (() => ControlLevel.Full);
        // Without an explicit check, unlock questions go through the pack catalog's resolver over
        // the studio's own module check. The replay and flow children get this same function, so
        // they agree with the pane.
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
        // Children receive the level source itself rather than a value read once here.
        Scoreboard = new SportsScoreboardViewModel(studio, _level);
        Replay = new SportsReplayViewModel(studio, _level, _unlocked);
        Flow = new SportsGameFlowViewModel(studio, _level, _unlocked);
    }

    /// <summary>Monitoring card: the scoreboard.</summary>
    public SportsScoreboardViewModel Scoreboard { get; }

    /// <summary>Monitoring cards: saved replays and play review.</summary>
    public SportsReplayViewModel Replay { get; }

    /// <summary>Monitoring card: the breaks between plays.</summary>
    public SportsGameFlowViewModel Flow { get; }

    /// <summary>
    /// Each access calls the level source again and compares by the enum's order, so a level change
    /// is seen on the next read.
    /// </summary>
    private bool More => _level() >= ControlLevel.More;
    private bool Full => _level() >= ControlLevel.Full;

    /// <summary>
    /// Shape falls back to head-to-head while the scoreboard module is locked, so every
    /// shape-driven text and the card list take the head-to-head branch then.
    /// </summary>
    public bool HasScoreboard => _unlocked("sportsScoreboard");
    public bool HasReplayModule => _unlocked("sportsReplay");

    /// <summary>The sport being followed.</summary>
    public SportKind Sport => _studio.SportsScoreboardSettings.Sport;

    /// <summary>The shape of the event being followed.</summary>
    public SportEventShape Shape => HasScoreboard ? _studio.SportsEvents.Shape : SportEventShape.HeadToHead;
    public string Title => L10n.Get("Sports");

    // ---- Header ------------------------------------------------------------------

    /// <summary>The button that starts this event again needs the scoreboard and More.</summary>
    public bool ShowsNewGame => HasScoreboard && More;

    public bool ShowsGear => More;

    /// <summary>
    /// Hole-by-hole field sports get "Event" wording and other field sports "Meet". Head-to-head
    /// and any other shape say "New Game".
    /// </summary>
    public string NewGameButton => Shape switch
    {
        SportEventShape.Field => SportEventInfo.IsHoleByHole(Sport) ? L10n.Get("New Event") : L10n.Get("New Meet"),
        SportEventShape.Tournament => L10n.Get("New Tournament"),
        _ => L10n.Get("New Game"),
    };

    /// <summary>
    /// Only the non-head-to-head help embeds NewGameButton, so its wording follows the button's.
    /// </summary>
    public string NewGameHelp => Shape == SportEventShape.HeadToHead
        ? L10n.Get("New Game: clear the scores, period, clock and queued replay")
        : L10n.Get("%@: clear this event's results and start again", NewGameButton);

    public string NewGameAlertTitle => Shape switch
    {
        SportEventShape.Field => SportEventInfo.IsHoleByHole(Sport) ? L10n.Get("Start a new event?") : L10n.Get("Start a new meet?"),
        SportEventShape.Tournament => L10n.Get("Start a new tournament?"),
        _ => L10n.Get("Start a new game?"),
    };

    public string NewGameAlertMessage => Shape == SportEventShape.HeadToHead
        ? L10n.Get("Both scores, the period, the clock, players' points and any queued replay go back to the start.")
        : L10n.Get("Every result, heat, roster and bracket in this event is cleared. The sample event or an import starts it again.");

    public void NewGame()
    {
        // Head-to-head resets through the studio's new-game path, while field and tournament
        // shapes clear the whole event through the sports events object.
        if (Shape == SportEventShape.HeadToHead) _studio.SportsNewGame();
        else _studio.SportsEvents.NewEvent();
    }

    // ---- Sport and shape ---------------------------------------------------------

    public bool ShowsSportPicker => HasScoreboard && Full;
    public IReadOnlyList<SportKind> Sports => SportDefinition.AllSports;

    public void PickSport(SportKind sport)
    {
        // Picking the sport already in use does nothing, so the current event is left alone.
        if (sport == Sport) return;
        _studio.SportsEvents.SetSport(sport);
    }

    public bool ShowsShapeStrip => ShowsSportPicker;

    /// <summary>
    /// The strip offers all three shapes in this fixed order. ShapeAllowed decides per sport
    /// whether each can be picked.
    /// </summary>
    public IReadOnlyList<SportEventShape> Shapes => [SportEventShape.HeadToHead, SportEventShape.Field, SportEventShape.Tournament];

    public bool ShapeAllowed(SportEventShape shape) => SportEventInfo.EventShapes(Sport).Contains(shape);

    /// <summary>
    /// For a shape the sport doesn't run, the help names the sport and the lower-cased shape
    /// instead of just the shape.
    /// </summary>
    public string ShapeHelp(SportEventShape shape) => ShapeAllowed(shape)
        ? SportEventInfo.DisplayName(shape)
        : L10n.Get("%@ is not run as a %@ event", SportKindInfo.DisplayName(Sport), SportEventInfo.DisplayName(shape).ToLowerInvariant());

    public void PickShape(SportEventShape shape)
    {
        // Shapes the current sport doesn't allow are ignored rather than passed on.
        if (ShapeAllowed(shape)) _studio.SportsEvents.SetShape(shape);
    }

    /// <summary>What the strip beside the shape picker says about the event being built.</summary>
    public string? ShapeCaption
    {
        get
        {
            var settings = _studio.SportsEventSettings;
            // Each branch returns null while its event has no name. For example, a golf event
            // named Open in round 2 reads "Open · Round 2". A tournament drops a missing or empty
            // division name, so no trailing separator is left.
            return Shape switch
            {
                SportEventShape.Field when SportEventInfo.IsHoleByHole(Sport) =>
                    settings.Golf.Name.Length > 0 ? $"{settings.Golf.Name} · {L10n.Get("Round %lld", (long)settings.Golf.Round)}" : null,
                SportEventShape.Field =>
                    settings.Meet.Name.Length > 0 ? $"{settings.Meet.Name} · {L10n.Get("%lld events", (long)settings.Meet.Races.Count)}" : null,
                SportEventShape.Tournament =>
                    settings.Tournament.Name.Length > 0
                        ? string.Join(" · ", new[] { settings.Tournament.Name, settings.Tournament.SelectedDivision?.Name }.Where(x => !string.IsNullOrEmpty(x)))
                        : null,
                _ => null,
            };
        }
    }

    // ---- Banner graphic, per event shape -----------------------------------------

    /// <summary>A running board, the whole field live, or the draw with winners filled in.</summary>
    public void ToggleBannerGraphic()
    {
        // Only a field shape with golf gets the leaderboard. Head-to-head falls to the bracket
        // along with tournaments, since the last arm catches every other shape.
        var graphic = Shape switch
        {
            SportEventShape.Field when Sport == SportKind.Golf => SportsEventGraphic.GolfLeaderboard,
            SportEventShape.Field => SportsEventGraphic.ResultsBoard,
            _ => SportsEventGraphic.Bracket,
        };
        _studio.SportsEvents.Toggle(graphic);
    }

    public string BannerEyebrow => Shape == SportEventShape.HeadToHead
        ? L10n.Get("Sports Pack")
        : L10n.Get("Sports Pack · %@", SportKindInfo.DisplayName(Sport));

    /// <summary>
    /// Arms are tried top-down, so the golf and wrestling rows must stay ahead of the catch-all row
    /// for their shape. The final arm repeats the head-to-head text for any unlisted shape.
    /// </summary>
    public (string Forward, string Back, string Play) Banner => (Shape, Sport) switch
    {
        (SportEventShape.HeadToHead, _) => (L10n.Get("Every play."), L10n.Get("Every angle."), L10n.Get("Replay End")),
        (SportEventShape.Field, SportKind.Golf) => (L10n.Get("Every hole."), L10n.Get("Every putt."), L10n.Get("Leaderboard")),
        (SportEventShape.Field, _) => (L10n.Get("Every lane."), L10n.Get("Every touch."), L10n.Get("Results Board")),
        (SportEventShape.Tournament, SportKind.Wrestling) => (L10n.Get("Every mat."), L10n.Get("Every point."), L10n.Get("Bracket")),
        (SportEventShape.Tournament, _) => (L10n.Get("Every touch."), L10n.Get("Every strip."), L10n.Get("Bracket")),
        _ => (L10n.Get("Every play."), L10n.Get("Every angle."), L10n.Get("Replay End")),
    };

    // ---- Cards -------------------------------------------------------------------

    public IReadOnlyList<SportsCard> Cards
    {
        get
        {
            // The list keeps insertion order, so the order of the Add calls below is the order of
            // the cards.
            var cards = new List<SportsCard>();
            // Add localizes both texts but keeps the id as given. The same card, such as
            // sports.replay, therefore has one id in every shape.
            void Add(string id, string title, string subtitle) => cards.Add(new SportsCard(id, L10n.Get(title), L10n.Get(subtitle)));

            // Pending role requests come first in every shape. This reads RoleRequests, which
            // builds a fresh list each time.
            if (RoleRequests.Count > 0)
                Add("sports.roles", "Role Requests", "Phones and tablets asking for a Sports role");

            // Head-to-head builds its own list and returns early. The other shapes start with
            // their event cards and then share the tail below.
            if (Shape == SportEventShape.HeadToHead)
            {
                if (HasScoreboard)
                    Add("sports.scoreboard", "Scoreboard", "Scores, period and clock, and the scorebug on program");
                if (More)
                    Add("sports.ticker", "Score Ticker", "The live score crawling across program");
                Add("sports.replay", "Replay", "Mark it live, then play it back");
                if (HasReplayModule && More)
                    Add("sports.review", "Play Review", "Challenges and official reviews");
                if (_unlocked("commercialBreak") || HasScoreboard)
                    Add("sports.flow", "Game Flow", "Timeouts, breaks and the end of the half");
                if (More)
                    Add("sports.saved", "Saved Replays", "This game's marked plays");
                // Hold a Frame stays listed below More while a frame is held, so an active hold
                // keeps its card.
                if (Replay.IsHoldingFrame || More)
                    Add("sports.hold", "Hold a Frame", "Freeze the finish");
                if (ShowsBooth)
                    Add("sports.booth", "Booth", "Talkback and the remote commentators");
                if (More && HasScoreboard)
                    Add("sports.multistrip", "Multi-View", "Several cameras on program at once");
                if (ShowsPads)
                    Add("sports.pads", "Sound Pads", "One tap fires a clip into the program mix");
                if (HasScoreboard && More)
                    Add("sports.players", "Player Graphics", "Put a name to the number");
                return cards;
            }

            // Event cards are added before the shared ones. The local Add is passed in so they
            // land in the same list.
            AddEventCards(Add);

            if (More)
                Add("sports.ticker", "Score Ticker", "The live score crawling across program");
            Add("sports.replay", "Replay", "Mark it live, then play it back");
            if (HasReplayModule && More)
                Add("sports.review", "Play Review", "Challenges and official reviews");
            if (More)
                Add("sports.saved", "Saved Replays", "This game's marked plays");
            if (Replay.IsHoldingFrame || More)
                Add("sports.hold", "Hold a Frame", "Freeze the finish");
            if (_unlocked("commercialBreak") || HasScoreboard)
                Add("sports.flow", "Game Flow", "Timeouts, breaks and the end of the half");
            if (ShowsBooth)
                Add("sports.booth", "Booth", "Talkback and the remote commentators");
            // Outside head-to-head, Multi-View appears only for tournaments, never for field
            // events.
            if (Shape == SportEventShape.Tournament && More && HasScoreboard)
                Add("sports.multistrip", "Multi-View", "Several cameras on program at once");
            if (ShowsPads)
                Add("sports.pads", "Sound Pads", "One tap fires a clip into the program mix");
            return cards;
        }
    }

    private void AddEventCards(Action<string, string, string> add)
    {
        // This test must stay ahead of the plain Field branch, which would otherwise catch
        // hole-by-hole sports too.
        if (Shape == SportEventShape.Field && SportEventInfo.IsHoleByHole(Sport))
        {
            add("sports.golf.leaderboard", "Leaderboard", "");
            add("sports.golf.featured", "Featured Group", "");
            add("sports.golf.groups", "Groups on Course", "Where each pairing is and which camera has it");
            add("sports.golf.oncamera", "Featured on Camera", "Who the player bug names");
            if (More) add("sports.golf.graphics", "On-Air Graphics", "Ticker, bug and boards");
            if (Full) add("sports.golf.field", "Field & Scores", "Players, pairings and where scores come from");
        }
        else if (Shape == SportEventShape.Field)
        {
            add("sports.field.heat", "Event", "");
            add("sports.field.lanes", "Lanes", "Touch a lane to mark its finish by hand");
            add("sports.field.sheet", "Heat Sheet", "Swimmers, lanes and seed times for the whole meet");
            add("sports.field.standings", "Event Standings", "All heats so far, ranked by time");
            if (More) add("sports.field.graphics", "On-Air Graphics", "What the race puts on screen");
        }
        else if (Shape == SportEventShape.Tournament)
        {
            var tournament = _studio.SportsEventSettings.Tournament;
            // Fencing gets its Bout card after Strips; every other sport gets it first. Only one
            // of the two lines adds it.
            if (Sport != SportKind.Fencing) add("sports.tour.bout", "Bout", "");
            add("sports.tour.overview", "Tournament", "");
            // The division card appears only when there is more than one division.
            if (tournament.Divisions.Count > 1) add("sports.tour.divisions", "Event", "");
            add("sports.tour.strips", "Strips", "");
            if (Sport == SportKind.Fencing) add("sports.tour.bout", "Bout", "");
            if (Full) add("sports.tour.roster", "Roster", "");
            // Pool Results needs a selected division that uses pools. With no division selected
            // the test is false.
            if (tournament.SelectedDivision?.UsesPools ?? false) add("sports.tour.pools", "Pool Results", "Seeding for the direct elimination");
            if (More) add("sports.tour.bracket", "Bracket", "");
            if (Sport == SportKind.Wrestling) add("sports.tour.teams", "Team Scores", "Advancement and bonus points");
            if (Full) add("sports.tour.import", "Import", "");
            if (More) add("sports.tour.graphics", "On-Air Graphics", "Bout bug, bracket and cards");
        }
    }

    // ---- Role requests -----------------------------------------------------------

    /// <summary>Companion devices asking for a Sports role.</summary>
    public IReadOnlyList<RoleRequestRow> RoleRequests =>
        _studio.Companion?.Modes is { } modes
            ? [.. modes.SportsRoleRequests.Select(r => new RoleRequestRow(r.Key, L10n.Get("%@ asks to be the %@", DeviceName(r.Key), SportsCompanionBridge.RoleName(r.Value))))]
            : [];

    /// <summary>
    /// Falls back to the device id in hyphenated "D" form when the device isn't listed or has no
    /// assigned name.
    /// </summary>
    private string DeviceName(Guid id) =>
        _studio.Companion?.Manager.Devices.FirstOrDefault(d => d.DeviceId == id)?.AssignedName ?? id.ToString("D");

    /// <summary>
    /// Counts by rebuilding RoleRequests, so the number matches the list at the moment it is read.
    /// </summary>
    public string RolesSummary => L10n.Get("%lld waiting", RoleRequests.Count);

    // ---- Roster ------------------------------------------------------------------

    public bool ShowsAddPlayer => Full;

    /// <summary>
    /// Goes through the player graphics controller and returns its bool unchanged.
    /// </summary>
    public bool AddPlayer(ScoreSide side, string number, string? first, string? last, string? position) =>
        Teams.AddPlayer(side, number, first, last, position);
}
