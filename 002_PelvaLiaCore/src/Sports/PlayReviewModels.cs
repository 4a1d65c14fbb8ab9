using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Sports;

public static class PlayReviewRuleSetInfo
{
    /// <summary>A ruleset's name as it reads on the control bar.</summary>
    public static string DisplayName(this PlayReviewRuleSet r) =>
        PelvaLia.Core.Localization.L10n.Get(r switch
        {
            PlayReviewRuleSet.Automatic => "Follow the Sport",
            PlayReviewRuleSet.SoccerVAR => "Soccer (VAR)",
            _ => r.ToString(),
        });

    /// <summary>
    /// The ruleset a tool actually follows.  Automatic takes its rules from the game's sport:
    /// football and basketball a challenge flag, baseball and softball an official review, soccer the
    /// video-assistant referee, any other sport the staff's own rules.
    /// </summary>
    public static PlayReviewRuleSet Resolved(this PlayReviewRuleSet r, SportKind sport)
    {
        // An explicit ruleset wins whatever the sport is.
        if (r != PlayReviewRuleSet.Automatic) return r;
        return sport switch
        {
            SportKind.Football => PlayReviewRuleSet.Football,
            SportKind.Basketball => PlayReviewRuleSet.Basketball,
            SportKind.Baseball or SportKind.Softball => PlayReviewRuleSet.Baseball,
            SportKind.Soccer => PlayReviewRuleSet.SoccerVAR,
            _ => PlayReviewRuleSet.Custom,
        };
    }
}

/// <summary>The rules a staff writes when nothing that already exists fits.</summary>
public sealed class PlayReviewCustomRules : ITolerant
{
    public int ChallengesPerTeam { get; set; }

    public bool KeepChallengeWhenWon { get; set; }

    public List<PlayReviewRuling> Rulings { get; set; } = [];

    /// <summary>
    /// Keeps properties this type does not know, so they survive a save.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    /// <summary>Fills in whatever an older file did not say.</summary>
    public PlayReviewCustomRules Normalized()
    {
        // Changes this instance in place and returns it, so callers share the filled-in list.
        if (Rulings.Count == 0)
        {
            Rulings = [PlayReviewRuling.CallStands, PlayReviewRuling.CallConfirmed, PlayReviewRuling.CallOverturned];
        }
        return this;
    }
}

/// <summary>
/// How many reviews a team gets, and which rulings a review can end with — the rules of the sport.
/// </summary>
public sealed record PlayReviewRules(
    int TeamChallenges,
    bool KeepChallengeWhenWon,
    int BonusWhenAllWon,
    int? MaxChallenges,
    bool LostChallengeCostsTimeout,
    bool NeedsTimeoutToChallenge,
    IReadOnlyList<PlayReviewRuling> Rulings)
{
    public bool HasTeamChallenges => TeamChallenges > 0;

    public static PlayReviewRules For(PlayReviewRuleSet ruleSet, SportKind sport, PlayReviewCustomRules custom) =>
        ruleSet.Resolved(sport) switch
        {
            PlayReviewRuleSet.Football => new(
                TeamChallenges: 2,
                KeepChallengeWhenWon: false,
                BonusWhenAllWon: 1,
                MaxChallenges: null,
                LostChallengeCostsTimeout: true,
                NeedsTimeoutToChallenge: true,
                Rulings: [PlayReviewRuling.CallStands, PlayReviewRuling.CallConfirmed, PlayReviewRuling.CallOverturned]),
            PlayReviewRuleSet.Basketball => new(
                TeamChallenges: 1,
                KeepChallengeWhenWon: true,
                BonusWhenAllWon: 0,
                MaxChallenges: 2,
                LostChallengeCostsTimeout: true,
                NeedsTimeoutToChallenge: true,
                Rulings: [PlayReviewRuling.CallStands, PlayReviewRuling.CallOverturned]),
            PlayReviewRuleSet.Baseball => new(
                TeamChallenges: 1,
                KeepChallengeWhenWon: true,
                BonusWhenAllWon: 0,
                MaxChallenges: null,
                LostChallengeCostsTimeout: false,
                NeedsTimeoutToChallenge: false,
                Rulings: [PlayReviewRuling.CallConfirmed, PlayReviewRuling.CallStands, PlayReviewRuling.CallOverturned]),
            PlayReviewRuleSet.SoccerVAR => new(
                TeamChallenges: 0,
                KeepChallengeWhenWon: false,
                BonusWhenAllWon: 0,
                MaxChallenges: null,
                LostChallengeCostsTimeout: false,
                NeedsTimeoutToChallenge: false,
                Rulings: [PlayReviewRuling.DecisionStands, PlayReviewRuling.DecisionOverturned]),
            _ => new(
                TeamChallenges: Math.Max(0, custom.ChallengesPerTeam),
                KeepChallengeWhenWon: custom.KeepChallengeWhenWon,
                BonusWhenAllWon: 0,
                MaxChallenges: null,
                LostChallengeCostsTimeout: false,
                NeedsTimeoutToChallenge: false,
                Rulings: custom.Rulings.Count == 0
                    ? [PlayReviewRuling.CallStands, PlayReviewRuling.CallOverturned]
                    : custom.Rulings),
        };
}

/// <summary>What one team has thrown and won, and what the rules leave it.</summary>
public sealed class PlayReviewLedger
{
    public Tally First { get; set; } = new();

    public Tally Second { get; set; } = new();

    /// <summary>
    /// Any side other than First reads the Second tally.
    /// </summary>
    public Tally TallyOf(ScoreSide side) => side == ScoreSide.First ? First : Second;

    /// <summary>
    /// Challenges left to throw, not counting a timeout: a team that kept a challenge it won still
    /// has that one to throw.  Null when the rules have no team challenges at all.
    /// </summary>
    public int? Remaining(ScoreSide side, PlayReviewRules rules)
    {
        // Worked example for football (2 challenges, none kept, bonus 1): after 2 thrown and 2
        // won, 2 count against it, 1 is earned back, so 2 + 1 - 2 = 1 is left.
        if (!rules.HasTeamChallenges) return null;
        var tally = TallyOf(side);
        var lost = tally.Thrown - tally.Won;
        // When a won challenge is kept, only lost ones use up the allowance. Otherwise every throw
        // does.
        var keptAgainstIt = rules.KeepChallengeWhenWon ? lost : tally.Thrown;
        // The bonus is given once, after Won reaches the team allowance. It never grows with
        // further wins.
        var earnedBack = rules.BonusWhenAllWon > 0 && tally.Won >= rules.TeamChallenges
            ? rules.BonusWhenAllWon
            : 0;
        var left = Math.Max(0, rules.TeamChallenges + earnedBack - keptAgainstIt);
        // The cap counts every throw, won or lost. In basketball (1 kept when won, cap 2), two won
        // throws leave min(1, 2 - 2) = 0.
        if (rules.MaxChallenges is { } cap)
        {
            left = Math.Min(left, Math.Max(0, cap - tally.Thrown));
        }
        return left;
    }

    /// <summary>What stops a team throwing another challenge, or null when it may throw.</summary>
    public LedgerRefusal? Refusal(ScoreSide side, PlayReviewRules rules, int? timeoutsLeft)
    {
        if (Remaining(side, rules) is not { } left) return LedgerRefusal.NoTeamChallenges;
        if (left <= 0) return LedgerRefusal.NoChallengesLeft;
        // A null timeout count never refuses; only a known count of zero or less does.
        if (rules.NeedsTimeoutToChallenge && timeoutsLeft is { } timeouts && timeouts <= 0)
        {
            return LedgerRefusal.NoTimeoutsLeft;
        }
        return null;
    }

    /// <summary>
    /// Keeps the outcome.  Returns whether the call also costs a timeout — the rules, not the
    /// caller, decide what a lost challenge gives away.
    /// </summary>
    public bool Record(ScoreSide side, PlayReviewOutcome outcome, PlayReviewRules rules)
    {
        var tally = TallyOf(side);
        // Every outcome counts as thrown, and only Overturned counts as won. Nothing here checks
        // Refusal first.
        tally.Thrown++;
        if (outcome == PlayReviewOutcome.Overturned) tally.Won++;
        // Only an Upheld outcome can cost a timeout, and only under rules that say so.
        return outcome == PlayReviewOutcome.Upheld && rules.LostChallengeCostsTimeout;
    }

    public void Reset()
    {
        // New Tally objects replace the old ones, so a Tally fetched earlier from TallyOf no
        // longer feeds this ledger.
        First = new();
        Second = new();
    }

    /// <summary>One team's challenges, won and lost.</summary>
    public sealed class Tally
    {
        public int Thrown { get; set; }

        public int Won { get; set; }
    }
}

/// <summary>The time under review, counted from zero.</summary>
public readonly record struct PlayReviewClock(double StartedAt, double LengthSeconds)
{
    /// <summary>
    /// A time before StartedAt reads as zero elapsed, not negative.
    /// </summary>
    public double Elapsed(double now) => Math.Max(0, now - StartedAt);

    public double Remaining(double now) => Math.Max(0, LengthSeconds - Elapsed(now));

    /// <summary>
    /// A length of zero or less never expires.
    /// </summary>
    public bool IsExpired(double now) => LengthSeconds > 0 && Elapsed(now) >= LengthSeconds;

    /// <summary>m:ss, rounded up so it never reads 0:00 while time is left.</summary>
    public static string Text(double seconds)
    {
        // Examples: 59.2 s rounds up to 60 and reads "1:00", 0.3 s reads "0:01", and negative time
        // reads "0:00". The invariant culture keeps the digits and colon fixed.
        var whole = Math.Max(0, (int)Math.Ceiling(seconds));
        return string.Create(CultureInfo.InvariantCulture, $"{whole / 60}:{whole % 60:00}");
    }
}

/// <summary>One freehand stroke, in points of the tile it is drawn on.</summary>
public sealed record PlayReviewStroke(
    int Angle,
    string ColorHex,
    double Width,
    IReadOnlyList<PointD> Points);

/// <summary>The tile grid of each cell layout, in canvas points.</summary>
public static class PlayReviewLayoutInfo
{
    public static RectD[] Tiles(this PlayReviewLayout layout, double canvasWidth, double canvasHeight)
    {
        // Any layout other than Single and Two gets the 2×2 grid, ordered left to right, then top
        // to bottom.
        return layout switch
        {
            PlayReviewLayout.Single => [new RectD(0, 0, canvasWidth, canvasHeight)],
            PlayReviewLayout.Two =>
            [
                new RectD(0, 0, canvasWidth / 2, canvasHeight),
                new RectD(canvasWidth / 2, 0, canvasWidth / 2, canvasHeight),
            ],
            _ =>
            [
                new RectD(0, 0, canvasWidth / 2, canvasHeight / 2),
                new RectD(canvasWidth / 2, 0, canvasWidth / 2, canvasHeight / 2),
                new RectD(0, canvasHeight / 2, canvasWidth / 2, canvasHeight / 2),
                new RectD(canvasWidth / 2, canvasHeight / 2, canvasWidth / 2, canvasHeight / 2),
            ],
        };
    }

    /// <summary>
    /// The rectangle of an aspect that fits inside one, centred — a tile holds the media
    /// contained.
    /// </summary>
    public static RectD Fit(double aspectWidth, double aspectHeight, RectD rect)
    {
        // Degenerate sizes return the rectangle unchanged instead of dividing by zero.
        if (aspectWidth <= 0 || aspectHeight <= 0 || rect.Width <= 0 || rect.Height <= 0) return rect;
        // Example: 16:9 in 800×600 gives scale min(50, 66.7) = 50, so the result is 800×450,
        // centred 75 points from the top.
        var scale = Math.Min(rect.Width / aspectWidth, rect.Height / aspectHeight);
        var width = aspectWidth * scale;
        var height = aspectHeight * scale;
        return new RectD(
            rect.MidX - (width / 2),
            rect.MidY - (height / 2),
            width,
            height);
    }
}
