using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The replay-review director. It opens a review on the play just played, writes each camera angle out of
/// the replay buffer, sends proxies to the review tablets, runs the review clock and records each ruling.
/// </summary>
public sealed partial class PlayReviewController
{
    /// <summary>
    /// One review in progress. The controller holds at most one, as Current, and Finish drops it.
    /// </summary>
    public sealed class Active
    {
        public required Guid Id { get; init; }

        public required PlayReviewCaller Caller { get; init; }

        public string CallerName { get; init; } = "";

        public required DateTime StartedAt { get; init; }

        public List<PlayReviewAngle> Angles { get; set; } = [];

        /// <summary>
        /// Replaced with a fresh clock when the clock starts, so only its length matters before
        /// then.
        /// </summary>
        public PlayReviewClock Clock { get; set; }

        public bool ClockStarted { get; set; }

        public double Duration { get; set; }

        /// <summary>
        /// Seconds from the window start to the marked action start. Null when there was no mark or
        /// the mark falls after the window ends.
        /// </summary>
        public double? MarkOffset { get; set; }

        /// <summary>angle index → the proxy file made for the tablets.</summary>
        public Dictionary<int, string> Proxies { get; } = [];

        /// <summary>
        /// Set once, so MakeProxies runs at most once per review.
        /// </summary>
        public bool ProxiesStarted { get; set; }

        public int ProxiesMade { get; set; }

        /// <summary>True until every angle has been written and the review is ready.</summary>
        public bool IsPackaging => CurrentStage is not PlayReviewController.Stage.Ready;

        /// <summary>
        /// Starts as Writing(0, 0), so IsPackaging is true from construction until StartAsync sets
        /// Ready.
        /// </summary>
        public PlayReviewController.Stage CurrentStage { get; set; } = new PlayReviewController.Stage.Writing(0, 0);

        /// <summary>
        /// Before the clock starts this reads as the full length. The clock starts when one
        /// reviewer acknowledges every angle, or at once when no tablet is connected.
        /// </summary>
        public double ClockRemaining(double now) => ClockStarted ? Clock.Remaining(now) : Clock.LengthSeconds;

        public bool ClockExpired(double now) => ClockStarted && Clock.IsExpired(now);
    }

    /// <summary>Writing the play out is a distinct, visible step.</summary>
    public abstract record Stage
    {
        public sealed record Ready() : Stage();

        public sealed record Writing(int Done, int Total) : Stage();
    }

    private IPlayReviewHost _host;
    private readonly Dictionary<Guid, PlayReviewReviewer> _reviewers = [];
    private IPlayReviewMirror? _mirror;
    private Guid? _overrideId;
    /// <summary>The programme selected before the review put its own picture on, so stopping puts that back.</summary>
    private Guid? _restoreOverride;
    private readonly List<PlayReviewLogEntry> _log = [];
    /// <summary>
    /// Replaced per review in StartAsync and cancelled in Finish. WithDeadline links to it, so
    /// finishing a review cancels any pending write or proxy.
    /// </summary>
    private CancellationTokenSource _cts = new();

    /// <summary>The ruling on the indicator and the time it comes off.</summary>
    public sealed record ShownRuling(string Title, double Until);

    public PlayReviewController(IPlayReviewHost host)
    {
        _host = host;
        Ledger = new PlayReviewLedger();
    }

    // ---------------------------------------------------------------------------------------
    // State
    // ---------------------------------------------------------------------------------------

    public Active? Current { get; private set; }

    public IReadOnlyDictionary<Guid, PlayReviewReviewer> Reviewers => _reviewers;

    /// <summary>The reviewer the PC is currently mirroring.</summary>
    public Guid? MirroredDeviceId { get; private set; }

    /// <summary>The review's mirror, so the monitor window can draw it.</summary>
    public IPlayReviewMirror? PcMirror => _mirror;

    /// <summary>Whether the review is on the programme output.</summary>
    public bool IsOnProgram { get; private set; }

    public PlayReviewLedger Ledger { get; private set; }

    public IReadOnlyList<PlayReviewLogEntry> Log => _log;

    /// <summary>The reason the last request was refused, in words an operator can act on.</summary>
    public string? LastProblem { get; private set; }

    /// <summary>The ruling showing over the indicator, if it is still current.</summary>
    public ShownRuling? CurrentRuling { get; private set; }

    public bool IsActive => Current != null;

    // ---------------------------------------------------------------------------------------
    // Rules
    // ---------------------------------------------------------------------------------------

    public PlayReviewRules Rules()
    {
        var s = _host.Settings.Clamped();
        return PlayReviewRules.For(s.RuleSet, _host.Sport, s.Custom);
    }

    public int? Remaining(ScoreSide side) => Ledger.Remaining(side, Rules());

    public string CallerName(PlayReviewCaller caller) => caller.Side switch
    {
        ScoreSide.First => _host.Scoreboard.FirstShortName,
        ScoreSide.Second => _host.Scoreboard.SecondShortName,
        _ => L10n.Get("Officials"),
    };

    /// <summary>Why a team cannot call a challenge right now, or null when it can.</summary>
    public string? RefusalText(ScoreSide side)
    {
        var timeouts = _host.Board.Side(side).TimeoutsLeft;
        var name = CallerName(PlayReviewCaller.Team(side));
        return Ledger.Refusal(side, Rules(), timeouts) switch
        {
            LedgerRefusal.NoChallengesLeft => L10n.Get("%@ has no challenges left.", name),
            LedgerRefusal.NoTimeoutsLeft => L10n.Get("%@ has no timeouts left, so cannot challenge.", name),
            LedgerRefusal.NoTeamChallenges => L10n.Get(
                "These rules have no team challenges; use Official Review."),
            _ => null,
        };
    }

    public void NewGame()
    {
        Ledger = new PlayReviewLedger();
        _log.Clear();
    }

    // ---------------------------------------------------------------------------------------
    // Starting
    // ---------------------------------------------------------------------------------------

    /// <summary>Why a review cannot be started right now, or null when it can.</summary>
    public string? StartRefusal(PlayReviewCaller caller)
    {
        // Checked in this order: unlocked, one review at a time, the team's allowance, then
        // replay.
        if (!_host.PlayReviewUnlocked) return L10n.Get("Play Review is part of Sports Replay.");
        if (Current != null) return L10n.Get("A review is already under way.");
        if (caller.Side is { } side)
        {
            // Only team callers carry a side, so official reviews skip the challenge and timeout
            // checks.
            if (RefusalText(side) is { } text) return text;
        }

        // One attempt to bring replay in sync before refusing.
        if (!_host.ReplayRunning) _host.SyncReplay();
        if (!_host.ReplayRunning) return L10n.Get("Instant replay is switched off, so there is nothing to review.");
        return null;
    }

    /// <summary>Thrown when a step runs past the review clock.</summary>
    public sealed class StepTimedOut(double seconds)
        : Exception(L10n.Get(
            "it took longer than the review clock (%@)",
            PlayReviewClock.Text(seconds))) { }

    /// <summary>
    /// A reviewer is quiet while they have not been heard from for longer than the settings' quiet window,
    /// or, never heard from, when they were opened and have no angle yet.
    /// </summary>
    public bool IsQuiet(PlayReviewReviewer reviewer) =>
        reviewer.LastHeard is { } heard
            ? _host.Now - heard > _host.Settings.Clamped().QuietSeconds
            : reviewer.AnglesReceived.Count == 0 && reviewer.Opened;

    /// <summary>Put the review's own picture over the programme, saving what was there for afterwards.</summary>
    public void PutOnProgram()
    {
        if (Current == null || IsOnProgram) return;
        _host.StopReplayAndHeldFrame();
        var id = Guid.NewGuid();
        // Read before the review's own override starts, so what is saved is the selection that was
        // on before.
        _restoreOverride = _host.CommandOverrideSourceId;
        _host.StartReviewImageOverride(id);
        _overrideId = id;
        IsOnProgram = true;
    }

    public void TakeOffProgram()
    {
        // Either the flag or a remembered id is enough to go on; both are cleared below.
        if (!IsOnProgram && _overrideId == null) return;
        if (_overrideId is { } id)
            _host.ClearReviewImageOverride(id);
        _overrideId = null;
        IsOnProgram = false;
        // Restored only when no other override has been chosen since, so a newer selection is left
        // alone.
        if (_restoreOverride is { } back && _host.CommandOverrideSourceId == null)
            _host.ToggleCameraOverride(back);
        _restoreOverride = null;
    }

    /// <summary>The id of the review's own picture override while it is on programme.</summary>
    public Guid? ProgramOverrideId => _overrideId;

    /// <summary>
    /// Records the reason and returns it, so callers can write `return Refuse(...)`.
    /// </summary>
    private string? Refuse(string reason)
    {
        LastProblem = reason;
        return reason;
    }
}
