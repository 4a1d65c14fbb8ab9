using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.State;

/// <summary>The sports pack actions a companion's Command Deck or the pack sheet runs: replay,
/// score, clock and scorebug, the game-flow cards, breaks, player graphics, the held frame,
/// Multi-View, the official review and talkback. Each reports only why it could not, through its callback.</summary>
public partial class Studio
{
    // ---- replay ----

    private void ReplayAction(string arg, Action<string> done)
    {
        if (SportsReplay is not { } rp) { done(L10n.Get("The replay buffer is not running.")); return; }
        _ = rp.ReplayAsync(ReplayWhich.End);
    }

    /// <summary>Replays the end of the last action with the pill's options, slowed.</summary>
    private void SlowReplayAction(string arg, Action<string> done)
    {
        if (SportsReplay is not { } rp) { done(L10n.Get("The replay buffer is not running.")); return; }
        var o = rp.Settings().PillOptions with { Slow = true };
        _ = rp.ReplayAsync(ReplayWhich.End, o);
    }

    private void StopReplayAction(string arg, Action<string> done) => SportsReplay?.Stop();

    /// <summary>Marks the end of a moment and tells the companions at once, even when the state
    /// diff alone would not.</summary>
    private void MarkMomentAction(string arg, Action<string> done)
    {
        if (SportsReplay is not { } rp) { done(L10n.Get("The replay buffer is not running.")); return; }
        rp.MarkEnd(GameEventSource.OperatorDesk);
        _sportsCompanion?.BroadcastIfChanged(force: true);
    }

    /// <summary>With no saved replays the reel is not played empty; the reason is reported.</summary>
    private void HighlightReelAction(string arg, Action<string> done)
    {
        var rp = SportsReplay;
        if (rp is null || rp.SavedReplays is not { Count: > 0 }) { done(L10n.Get("No replays have been saved yet.")); return; }
        rp.PlayHighlightReel();
    }

    private void HoldFrameAction(string arg, Action<string> done)
    {
        if (SportsReplay is not { } rp) { done(L10n.Get("The replay buffer is not running.")); return; }
        _ = rp.ToggleHeldFrameAsync(arg == "spotlight" ? HeldFrameKind.Spotlight : HeldFrameKind.PhotoFinish);
    }

    private bool HoldFrameActionAccepts(string arg) => SportsReplay?.IsHoldingFrame == true;

    // ---- score, clock and scorebug ----

    private void HomePlusOneAction(string arg, Action<string> done) => SportsScoreboard.AdjustScore(ScoreSide.First, 1);
    private void AwayPlusOneAction(string arg, Action<string> done) => SportsScoreboard.AdjustScore(ScoreSide.Second, 1);
    private void HomeMinusOneAction(string arg, Action<string> done) => SportsScoreboard.AdjustScore(ScoreSide.First, -1);
    private void AwayMinusOneAction(string arg, Action<string> done) => SportsScoreboard.AdjustScore(ScoreSide.Second, -1);

    /// <summary>Flips the scorebug; its state lets the deck show the toggle on or off.</summary>
    private void ScorebugAction(string arg, Action<string> done) =>
        SportsScoreboard.SetScorebugFromPane(!SportsScoreboard.IsScorebugVisible);

    private bool ScorebugActionAccepts(string arg) => SportsScoreboard.IsScorebugVisible;

    private void ClockAction(string arg, Action<string> done) => SportsScoreboard.ToggleManualClock();

    private bool ClockActionAccepts(string arg) => SportsScoreboard.IsManualClockRunning;

    /// <summary>Resets the shot clock to the full length the scoreboard settings give.</summary>
    private void ShotClockResetAction(string arg, Action<string> done) =>
        SportsScoreboard.ResetShotClock(SportsScoreboardSettings.ShotClockFullSeconds);

    /// <summary>"second.2" credits two points to the away side and queues the replay.</summary>
    private void ScoringPlayAction(string arg, Action<string> done)
    {
        var parts = (arg ?? "").Split('.');
        if (ActionSide(parts[0]) is not { } side || parts.Length < 2 || !int.TryParse(parts[1], out var points))
        {
            done(L10n.Get("Choose a side and the points."));
            return;
        }
        SportsTeams.Credit(side, "", points);
    }

    private static ScoreSide? ActionSide(string? arg) => arg switch
    {
        "first" => ScoreSide.First,
        "second" => ScoreSide.Second,
        _ => null,
    };

    // ---- game flow ----

    private void HalftimeAction(string arg, Action<string> done)
    {
        if (SportsFlow is not { } flow) { done(L10n.Get("Halftime is not available.")); return; }
        if (flow.IsHalftimeOn) flow.ResumePlay(); else flow.Halftime();
    }

    private bool HalftimeActionAccepts(string arg) => SportsFlow?.IsHalftimeOn == true;

    /// <summary>Starts a break, or goes back to live from the commercials.</summary>
    private void CommercialBreakAction(string arg, Action<string> done)
    {
        if (SportsFlow is not { } flow) { done(L10n.Get("Commercial breaks are not available.")); return; }
        if (flow.IsInBreak || flow.IsPlayingCommercial) { flow.StopCommercials(); flow.EndBreak(); }
        else flow.StartBreak();
    }

    private bool CommercialBreakActionAccepts(string arg) => SportsFlow is { } f && (f.IsInBreak || f.IsPlayingCommercial);

    private void TimeoutAction(string arg, Action<string> done)
    {
        if (SportsFlow is not { } flow) { done(L10n.Get("Timeouts are not available.")); return; }
        if (ActionSide(arg) is not { } side) { done(L10n.Get("Choose a side.")); return; }
        flow.ToggleTimeout(side);
    }

    private bool TimeoutActionAccepts(string arg) =>
        SportsFlow?.Card is { Type: GameCardType.Timeout } card && ActionSide(arg) is { } side && card.Side == side;

    /// <summary>Shows the player with the code, or takes the graphic down when one is up.</summary>
    private void PlayerGraphicAction(string arg, Action<string> done)
    {
        var graphics = SportsTeams;
        if (graphics.IsShowing || string.IsNullOrWhiteSpace(arg)) { graphics.Hide(); return; }
        if (!graphics.Show(arg.Trim())) done(graphics.LastMessage ?? L10n.Get("Nothing to show for that code."));
    }

    private bool PlayerGraphicActionAccepts(string arg) => SportsTeams.IsShowing;

    private void GameCardAction(string arg, Action<string> done)
    {
        if (SportsFlow is not { } flow) { done(L10n.Get("Game cards are not available.")); return; }
        if (arg == "final") flow.ConfirmFinal(); else flow.ResumePlay();
    }

    /// <summary>"show.halftime" previews a graphic; "take" puts the preview on program; "cancel" drops it.</summary>
    private void GamePreviewAction(string arg, Action<string> done)
    {
        if (SportsFlow is not { } flow) { done(L10n.Get("Game preview is not available.")); return; }
        switch (arg)
        {
            case "take":
                if (flow.Preview is null) { done(L10n.Get("Nothing is in the preview.")); return; }
                flow.TakePreview();
                break;
            case "cancel":
                flow.CancelPreview();
                break;
            default:
                if (arg?.StartsWith("show.", StringComparison.Ordinal) == true && GameFlowPreview.FromApiName(arg[5..]) is { } preview)
                    flow.ShowPreview(preview);
                else done(L10n.Get("Choose a graphic to preview."));
                break;
        }
    }

    // ---- Multi-View, review and talkback ----

    private void MultiStripAction(string arg, Action<string> done)
    {
        if (SportsStrips.IsOnAir) SportsStrips.Hide();
        else SportsStrips.Show(SportsMultiStripSettings);
    }

    private bool MultiStripActionAccepts(string arg) => SportsStrips.IsOnAir;

    /// <summary>Starts an official's review, or calls off the one running.</summary>
    private void OfficialReviewAction(string arg, Action<string> done)
    {
        if (SportsReview is not { } review) { done(L10n.Get("Play review is not available.")); return; }
        if (review.IsActive) { review.Cancel(); return; }
        if (review.StartRefusal(PlayReviewCaller.Official) is { } refusal) { done(refusal); return; }
        _ = review.StartAsync(PlayReviewCaller.Official);
    }

    private bool OfficialReviewActionAccepts(string arg) => SportsReview?.IsActive == true;

    private void TalkbackAction(string arg, Action<string> done)
    {
        if (SportsCommentary is not { BoothIsOn: true } commentary)
        {
            done(L10n.Get("Set the booth headphones and a talkback microphone in Settings first."));
            return;
        }
        commentary.SetTalking(!commentary.IsTalking);
    }

    private bool TalkbackActionAccepts(string arg) => SportsCommentary?.IsTalking == true;

    /// <summary>Slides the selected score ticker onto program, or off, as the Score Ticker card does.</summary>
    private void TickerAction(string arg, Action<string> done)
    {
        var ticker = new ViewModels.Sports.SportsTickerViewModel(this, id => ModuleUnlocked(id));
        if (!ticker.HasTicker) { done(L10n.Get("Create a score ticker first.")); return; }
        ticker.ToggleOnProgram();
    }

    private bool TickerActionAccepts(string arg) => new ViewModels.Sports.SportsTickerViewModel(this, id => ModuleUnlocked(id)).IsOnProgram;

    // ---- the graphics snapshots one sports frame is built from ----

    private (PlayerGraphicContent, double)? SportsPlayerGraphic(double t) =>
        SportsTeams.Snapshot(t) is { } shot ? (shot.Content, shot.Opacity) : null;

    private ScorebugSnapshot? SportsScorebug(SportsScoreboardSettings settings, bool unlocked,
        SportsGraphicTheme theme, double t) => SportsScoreboard.Snapshot(t, unlocked);

    private SportsEventGraphicsSnapshot? SportsEventGraphics(double t) =>
        SportsEvents.Snapshot(t, SportsScoreboardSettings.PlayerGraphicFadeSeconds,
            new SportsGraphicTheme(SportsScoreboardSettings.ActiveDesign));

    private GameFlowSnapshot? SportsFlowGraphics(GameFlowController flow, SportsGameFlowSettings settings, double t) =>
        flow.Snapshot(t, settings, SportsScoreboardSettings, SportsScoreboard.Board);

    private ReplayIndicatorSnapshot? SportsReplayIndicator(double t) => SportsReplay?.IndicatorSnapshot();
}
