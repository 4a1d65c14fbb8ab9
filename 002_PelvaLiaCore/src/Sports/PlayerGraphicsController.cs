using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The team library and the player graphic on program: loads and saves the library, assigns
/// teams to the scoreboard's sides, turns a graphic code (<see cref="PlayerGraphicRequest"/>)
/// into the content the sports layer draws, and keeps this game's credited points for the box
/// score.
/// </summary>
public sealed class PlayerGraphicsController
{
    /// <summary>How long the graphic takes to fade in or out.</summary>
    public const double FadeSeconds = 0.3;

    private readonly TeamLibraryStore _store;
    private readonly Func<double> _now;
    private readonly Func<SportsScoreboardSettings> _settings;
    private readonly Func<Scoreboard?> _board;
    private readonly Action<ScoreSide, int> _adjustScore;
    private readonly Action<ScoreSide, string> _noteScorer;
    private readonly Dictionary<(ScoreSide Side, string Number), int> _points = new();

    private TeamLibrary? _library;
    private PlayerGraphicRequest? _request;
    private bool _hasScoreboard;
    private double _shownAt;
    private double? _hiddenAt;
    private PlayerGraphicContent? _leaving;

    public PlayerGraphicsController(TeamLibraryStore store, Func<double> now, Func<SportsScoreboardSettings> settings,
        Func<Scoreboard?> board, Action<ScoreSide, int> adjustScore, Action<ScoreSide, string> noteScorer)
    {
        _store = store;
        _now = now;
        _settings = settings;
        _board = board;
        _adjustScore = adjustScore;
        _noteScorer = noteScorer;
    }

    /// <summary>The library, read from disk on first use. A file that cannot be read gives an
    /// empty library and <see cref="LibraryProblem"/>.</summary>
    public TeamLibrary Library
    {
        get
        {
            if (_library is null)
            {
                try { _library = _store.Load(); LibraryProblem = null; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
                {
                    _library = new TeamLibrary();
                    LibraryProblem = L10n.Get("The team library could not be read: %@", e.Message);
                }
            }
            return _library;
        }
    }

    public string? LibraryProblem { get; private set; }

    /// <summary>The last thing worth telling the operator: why a code showed nothing, or a credit.</summary>
    public string? LastMessage { get; private set; }

    private string Folder => Path.GetDirectoryName(Path.GetFullPath(_store.FileName)) ?? ".";
    public string HeadshotsFolder => Path.Combine(Folder, "Headshots");
    public string LogosFolder => Path.Combine(Folder, "Logos");

    public SportsTeam? TeamById(Guid? id) => id is { } v ? Library.Teams.FirstOrDefault(t => t.Id == v) : null;

    /// <summary>Changes the library and saves it.</summary>
    public void Edit(Action<TeamLibrary> change)
    {
        change(Library);
        try { _store.Save(Library); LibraryProblem = null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LibraryProblem = L10n.Get("The team library could not be saved: %@", e.Message);
        }
    }

    /// <summary>The team's logo file, or null when it has none or the file is gone.</summary>
    public string? LogoPath(SportsTeam team)
    {
        if (team.LogoFilename is not { Length: > 0 } name) return null;
        var path = Path.Combine(LogosFolder, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Puts a library team (or none) on a side of the scoreboard, with its names and colour.</summary>
    public void Assign(Guid? id, ScoreSide side)
    {
        var s = _settings();
        var team = TeamById(id);
        if (side == ScoreSide.First)
        {
            s.FirstTeamID = team?.Id;
            if (team is null) return;
            s.FirstName = team.Name;
            s.FirstShortName = ShortName(team);
            s.FirstColorHex = team.PrimaryColorHex;
        }
        else
        {
            s.SecondTeamID = team?.Id;
            if (team is null) return;
            s.SecondName = team.Name;
            s.SecondShortName = ShortName(team);
            s.SecondColorHex = team.PrimaryColorHex;
        }
    }

    private static string ShortName(SportsTeam team)
    {
        var name = (team.ShortName.Length > 0 ? team.ShortName : team.Name).Trim().ToUpperInvariant();
        return name.Length > SportsScoreboardSettings.ShortNameLimit ? name[..SportsScoreboardSettings.ShortNameLimit] : name;
    }

    private SportsTeam? TeamOn(ScoreSide side)
        => TeamById(side == ScoreSide.First ? _settings().FirstTeamID : _settings().SecondTeamID);

    /// <summary>Adds a player to the roster of the team on that side; false without a team or a number.</summary>
    public bool AddPlayer(ScoreSide side, string number, string? first, string? last, string? position)
    {
        var wanted = number.Trim();
        if (wanted.Length == 0 || TeamOn(side) is not { } team)
        {
            LastMessage = L10n.Get("Pick a team for that side first");
            return false;
        }
        Edit(_ => team.Players.Add(new SportsPlayer
        {
            Number = wanted,
            FirstName = first?.Trim() ?? "",
            LastName = last?.Trim() ?? "",
            Position = position?.Trim() ?? "",
        }));
        LastMessage = null;
        return true;
    }

    // ---- On program ---------------------------------------------------------

    public bool IsShowing => _request is not null && _hiddenAt is null;
    public bool IsShowingTeams => IsShowing && _request!.Kind == PlayerGraphicKind.TeamsHeadToHead;
    public bool IsShowingBoxScore => IsShowing && _request!.Kind == PlayerGraphicKind.BoxScore;

    /// <summary>Shows the graphic a code names; false, with <see cref="LastMessage"/>, when it names nothing.</summary>
    public bool Show(string code, bool hasScoreboard = true)
    {
        if (PlayerGraphicRequest.Parse(code) is not { } request)
        {
            LastMessage = PlayerGraphicRequest.NotACode(code);
            return false;
        }
        _hasScoreboard = hasScoreboard;
        switch (Build(request))
        {
            case PlayerGraphicFailure failure:
                LastMessage = failure.Message(code);
                return false;
            case PlayerGraphicContent:
                _request = request;
                _shownAt = _now();
                _hiddenAt = null;
                _leaving = null;
                LastMessage = null;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Fades the graphic out.</summary>
    public void Hide()
    {
        if (_request is null || _hiddenAt is not null) return;
        _leaving = Build(_request) as PlayerGraphicContent;
        _hiddenAt = _now();
    }

    /// <summary>What the sports layer draws now, and its opacity; null when nothing shows.</summary>
    public (PlayerGraphicContent Content, double Opacity)? Snapshot(double now)
    {
        if (_request is null) return null;
        if (_hiddenAt is { } gone)
        {
            var left = 1 - (now - gone) / FadeSeconds;
            if (left <= 0 || _leaving is null) { _request = null; _hiddenAt = null; _leaving = null; return null; }
            return (_leaving, Math.Min(left, Opacity(gone)));
        }
        // Built every frame, so a score or a credit shows as soon as it changes.
        return Build(_request) is PlayerGraphicContent content ? (content, Opacity(now)) : null;
    }

    private double Opacity(double now) => PlayerGraphicContext.Opacity(now, _shownAt, 0, FadeSeconds);

    /// <summary>Credits points to the player wearing a number: the score moves and the archive notes the scorer.</summary>
    public void Credit(ScoreSide side, string number, int points)
    {
        var wanted = number.Trim();
        _points[(side, wanted)] = _points.GetValueOrDefault((side, wanted)) + points;
        _adjustScore(side, points);
        if (wanted.Length > 0) _noteScorer(side, wanted);
        var who = TeamOn(side)?.PlayersWearing(wanted).FirstOrDefault();
        LastMessage = who is null
            ? L10n.Get("%lld to #%@", (long)points, wanted)
            : L10n.Get("%lld to #%@ %@", (long)points, wanted, who.DisplayName);
    }

    /// <summary>This game's credited points by roster player; credits to a number nobody wears are left out.</summary>
    public IReadOnlyDictionary<Guid, int> Points => _points
        .Select(kv => (Player: TeamOn(kv.Key.Side)?.PlayersWearing(kv.Key.Number).FirstOrDefault(), kv.Value))
        .Where(x => x.Player is not null)
        .GroupBy(x => x.Player!.Id)
        .ToDictionary(g => g.Key, g => g.Sum(x => x.Value));

    /// <summary>A new game clears the credited points and takes the graphic down.</summary>
    public void NewGame()
    {
        _points.Clear();
        _request = null;
        _hiddenAt = null;
        _leaving = null;
        LastMessage = null;
    }

    // ---- Building the content -------------------------------------------------

    private object Build(PlayerGraphicRequest r)
    {
        var first = TeamOn(ScoreSide.First) ?? Placeholder(ScoreSide.First);
        var second = TeamOn(ScoreSide.Second) ?? Placeholder(ScoreSide.Second);
        var active = _board()?.Possession ?? ScoreSide.First;
        switch (r.Kind)
        {
            case PlayerGraphicKind.LowerThird or PlayerGraphicKind.Reveal:
            {
                if (PlayerLookup.Resolve(r.Number, r.Side, active, first, second) is not { } hit)
                    return new PlayerGraphicFailure(PlayerGraphicFailureKind.NoPlayer, r.Number);
                var card = Card(hit.Side, hit.Player, hit.Side == ScoreSide.First ? first : second);
                return r.Kind == PlayerGraphicKind.LowerThird
                    ? new PlayerGraphicContent.LowerThird(card)
                    : new PlayerGraphicContent.Reveal(card);
            }
            case PlayerGraphicKind.PlayersHeadToHead:
            {
                if (PlayerLookup.Resolve(r.Number, ScoreSide.First, active, first, second) is not { } a)
                    return new PlayerGraphicFailure(PlayerGraphicFailureKind.NoPlayer, r.Number);
                if (PlayerLookup.Resolve(r.Second, ScoreSide.Second, active, first, second) is not { } b)
                    return new PlayerGraphicFailure(PlayerGraphicFailureKind.NoPlayer, r.Second);
                return new PlayerGraphicContent.Players(Card(a.Side, a.Player, first), Card(b.Side, b.Player, second));
            }
            case PlayerGraphicKind.Coach:
            {
                var side = r.Side ?? active;
                var team = side == ScoreSide.First ? first : second;
                var coaches = team.Staff.Where(m => m.Role != SportsStaffRole.Official).ToList();
                if (r.Index < 1 || r.Index > coaches.Count)
                    return new PlayerGraphicFailure(PlayerGraphicFailureKind.NoStaff);
                var coach = coaches[r.Index - 1];
                return new PlayerGraphicContent.Staff(coach.Name, coach.Role.DisplayName(), team.Name, team.PrimaryColorHex, LogoPath(team) ?? "");
            }
            case PlayerGraphicKind.Official:
            {
                var officials = new[] { first, second }.SelectMany(t => t.Staff)
                    .Where(m => m.Role == SportsStaffRole.Official).GroupBy(m => m.Id).Select(g => g.First()).ToList();
                if (r.Index < 1 || r.Index > officials.Count)
                    return new PlayerGraphicFailure(PlayerGraphicFailureKind.NoStaff);
                var official = officials[r.Index - 1];
                return new PlayerGraphicContent.Staff(official.Name, official.Role.DisplayName(), "", "#333333", "");
            }
            case PlayerGraphicKind.TeamsHeadToHead:
                return new PlayerGraphicContent.Teams(TeamCardOf(ScoreSide.First, first), TeamCardOf(ScoreSide.Second, second));
            case PlayerGraphicKind.BoxScore:
                return new PlayerGraphicContent.BoxScore(
                    TeamCardOf(ScoreSide.First, first), Lines(ScoreSide.First, first),
                    TeamCardOf(ScoreSide.Second, second), Lines(ScoreSide.Second, second));
            default:
                return new PlayerGraphicFailure(PlayerGraphicFailureKind.NoPlayer, r.Number);
        }
    }

    /// <summary>A side with no library team still shows the scoreboard's names and colour.</summary>
    private SportsTeam Placeholder(ScoreSide side)
    {
        var s = _settings();
        return side == ScoreSide.First
            ? new SportsTeam { Name = s.FirstName.Length > 0 ? s.FirstName : s.FirstShortName, ShortName = s.FirstShortName, PrimaryColorHex = s.FirstColorHex }
            : new SportsTeam { Name = s.SecondName.Length > 0 ? s.SecondName : s.SecondShortName, ShortName = s.SecondShortName, PrimaryColorHex = s.SecondColorHex };
    }

    private PlayerCard Card(ScoreSide side, SportsPlayer p, SportsTeam team)
    {
        string? headshot = p.HeadshotFilename is { Length: > 0 } name && File.Exists(Path.Combine(HeadshotsFolder, name))
            ? Path.Combine(HeadshotsFolder, name) : null;
        int? points = _points.TryGetValue((side, p.Number), out var n) ? n : null;
        return new PlayerCard(p.Number, p.DisplayName, p.Position, team.Name, team.PrimaryColorHex, headshot, LogoPath(team), points);
    }

    private TeamCard TeamCardOf(ScoreSide side, SportsTeam team)
    {
        var score = _hasScoreboard ? _board()?.Side(side).Score ?? 0 : 0;
        var s = _settings();
        var shortName = side == ScoreSide.First ? s.FirstShortName : s.SecondShortName;
        return new TeamCard(team.Name, shortName, team.PrimaryColorHex, LogoPath(team), score);
    }

    /// <summary>Every player credited this game, most points first, then the roster's order.</summary>
    private List<BoxScoreLine> Lines(ScoreSide side, SportsTeam team)
        => _points.Where(kv => kv.Key.Side == side)
            .Select(kv => new BoxScoreLine(kv.Key.Number,
                team.PlayersWearing(kv.Key.Number).FirstOrDefault()?.DisplayName ?? "", kv.Value))
            .OrderByDescending(l => l.Points)
            .ThenBy(l => team.Players.FindIndex(p => p.Number == l.Number) is var i and >= 0 ? i : int.MaxValue)
            .ToList();
}
