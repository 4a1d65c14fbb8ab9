namespace PelvaLia.Core.Sports;

/// <summary>The sports a game can be; <see cref="SportDefinition.AllSports"/> lists them in this order.</summary>
public enum SportKind
{
    Football,
    Basketball,
    Fencing,
    Volleyball,
    Soccer,
    Wrestling,
    IceHockey,
    Swimming,
    Baseball,
    Softball,
    Lacrosse,
    Track,
    Golf,
    Fighting,
}

/// <summary>What a sport calls its two sides, or whether it runs in lanes.</summary>
public enum SportSides
{
    HomeAway,
    LeftRight,
    Lanes,
}

/// <summary>Which way a sport's game clock runs, if it has one.</summary>
public enum SportClock
{
    None,
    CountsUp,
    CountsDown,
}

/// <summary>One side of a head-to-head game: home or left is First.</summary>
public enum ScoreSide
{
    First,
    Second,
}

/// <summary>The side a game event (a timeout) belongs to.</summary>
public enum GameSide
{
    First,
    Second,
}

/// <summary>Where the scorebug (or another corner graphic) sits on the frame.</summary>
public enum ScorebugCorner
{
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

/// <summary>The shape of an event: one game, a field of competitors, or a bracket.</summary>
public enum SportEventShape
{
    HeadToHead,
    Field,
    Tournament,
}

/// <summary>The event graphics a field or tournament can put on air.</summary>
public enum SportsEventGraphic
{
    EventTitle,
    LaneStrip,
    ResultsBoard,
    Standings,
    CompetitorCard,
    BoutBug,
    Bracket,
    PoolResults,
    TeamScores,
    GolfTicker,
    GolfPlayerBug,
    GolfLeaderboard,
    GolfHoleCard,
    /// <summary>Golf context graphics the golf card counts; no control of their own.</summary>
    InContextOfEvent,
    InContextOfRound,
    FirstTimeScoreInRound,
}

/// <summary>Where a fencer or wrestler stands in a tournament right now.</summary>
public enum CompetitorStatusKind
{
    NotSeeded,
    Waiting,
    Called,
    OnStrip,
    Won,
    Out,
    Champion,
}

/// <summary>Why a bracket result could not be entered.</summary>
public enum AdvanceProblem
{
    NoSuchMatch,
    NotInMatch,
    NotReady,
    NextAlreadyDecided,
}

/// <summary>Where a heat of a field event stands.</summary>
public enum FieldHeatState
{
    Seeded,
    Racing,
    Final,
}

/// <summary>How marks rank: times lowest first, distances and points highest first.</summary>
public enum FieldOrder
{
    LowestFirst,
    HighestFirst,
}

/// <summary>One competitor's result in a heat.</summary>
public enum FieldResultStatus
{
    Pending,
    Finished,
    DidNotStart,
    DidNotFinish,
    Disqualified,
}

/// <summary>The fields a board reader or scoreboard camera reads, in the editor's order.</summary>
public enum BoardField
{
    FirstScore,
    SecondScore,
    Clock,
    Period,
    ShotClock,
    FirstLamp,
    SecondLamp,
}

/// <summary>What a scoring-machine event reports.</summary>
public enum ScoreEventKind
{
    Scored,
    LampOn,
    LampOff,
}

/// <summary>The scoreboard values a control can bind to.</summary>
public enum ScoreFieldKind
{
    Score,
    Period,
    Clock,
    ClockRunning,
    ShotClock,
    Down,
    Distance,
    BallOn,
    Possession,
    TimeoutsLeft,
    YellowCards,
    RedCards,
    Lamp,
}

/// <summary>The cards the game flow shows.</summary>
public enum GameCardType
{
    Timeout,
    Halftime,
    Final,
}

/// <summary>What the game-flow preview shows.</summary>
public enum GameFlowPreviewKind
{
    Card,
    BreakScreen,
}

/// <summary>The steps of the halftime sequence.</summary>
public enum HalftimeStep
{
    Card,
    Sponsors,
    Countdown,
    Hold,
}

/// <summary>One stretch of a break's timeline.</summary>
public enum BreakSegmentKind
{
    Commercial,
    Sponsors,
    ReturnToLive,
}

/// <summary>How a commercial pod is capped: by number of clips or by running time.</summary>
public enum CommercialPodLimit
{
    Clips,
    Seconds,
}

/// <summary>Where a sponsor appears.</summary>
public enum SponsorPlacement
{
    Bug,
    Card,
    BreakSlide,
    Commercial,
}

/// <summary>What sits on a held still frame.</summary>
public enum HeldFrameKind
{
    Spotlight,
    PhotoFinish,
    Telestration,
}

/// <summary>How the replay badge is drawn.</summary>
public enum ReplayIndicatorMode
{
    None,
    Text,
    Image,
    Gif,
    Animation,
}

/// <summary>The toggles beside the replay button.</summary>
public enum ReplayPill
{
    Slow,
    Angles,
}

/// <summary>What a replay press does given what is already playing.</summary>
public enum ReplayPress
{
    Start,
    Queue,
    ReplacePlaying,
    RestartPlaying,
}

/// <summary>Why the replay buffer could not be kept.</summary>
public enum ReplayRefusal
{
    Memory,
    Encoder,
}

/// <summary>Which mark a replay runs from: the action's start or its end.</summary>
public enum ReplayWhich
{
    Start,
    End,
}

/// <summary>The marks dropped into the replay buffer.</summary>
public enum SportsMarkerKind
{
    ActionStart,
    End,
}

/// <summary>How the camera director treats a cut.</summary>
public enum SportsCutKind
{
    Normal,
    Hold,
    Prefer,
}

/// <summary>What a start-shot entry names.</summary>
public enum StartShotKind
{
    AnyReady,
    Camera,
    Group,
}

/// <summary>A staff member's job.</summary>
public enum SportsStaffRole
{
    HeadCoach,
    AssistantCoach,
    Official,
}

/// <summary>The player and team graphics.</summary>
public enum PlayerGraphicKind
{
    LowerThird,
    Coach,
    Official,
    Reveal,
    BoxScore,
    PlayersHeadToHead,
    TeamsHeadToHead,
}

/// <summary>Why a player graphic could not be built.</summary>
public enum PlayerGraphicFailureKind
{
    NoPlayer,
    NoStaff,
}

/// <summary>The layers the sports graphics draw, placed by <see cref="Graphics.SportsLayerPlan"/>.</summary>
public enum SportsLayerKind
{
    Event,
    Player,
    SponsorBug,
    FlowCard,
    ReplayBadge,
    TileScorebugs,
    Scorebug,
    BreakScreen,
    Commercial,
}

/// <summary>The review rules a game follows; Automatic takes them from the sport.</summary>
public enum PlayReviewRuleSet
{
    Automatic,
    Football,
    Basketball,
    Baseball,
    SoccerVAR,
    Custom,
}

/// <summary>What a ruling does to the call on the field.</summary>
public enum PlayReviewOutcome
{
    Upheld,
    Overturned,
}

/// <summary>The review screen's tiles; a grid's value is its tile count.</summary>
public enum PlayReviewLayout
{
    Single = 1,
    Two = 2,
    Four = 4,
}

/// <summary>Why a team cannot challenge.</summary>
public enum LedgerRefusal
{
    NoTeamChallenges,
    NoChallengesLeft,
    NoTimeoutsLeft,
}

/// <summary>The raw (wire and file) spelling of the sports enums.</summary>
public static class SportsEnumRaw
{
    public static string Raw(this SportKind k) => Json.SwiftEnumRaw.Raw(k);
    public static string Raw(this SportSides s) => Json.SwiftEnumRaw.Raw(s);
}
