using System.Globalization;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Owns the broadcast timing: the game lifecycle, breaks, timeout and halftime cards, sponsor rotation
/// and its log. Nothing here knows what a window or a media element is; the host is reached through
/// <see cref="IGameFlowHost"/>.
/// </summary>
public sealed class GameFlowController
{
    private readonly IGameFlowHost _host;
    private double? _commercialStartedMono;
    private bool _tickPending;
    private double _cardShownAt;
    private string? _resumedBase;
    private Guid? _commercialClipId;
    private DateTime _gameStartedAt;
    /// <summary>
    /// Per placement: the sponsor on air, the wall-clock time it went live (for the log) and the
    /// monotonic time it opened (for its duration).
    /// </summary>
    private readonly Dictionary<SponsorPlacement, (Guid sponsorId, string sponsorName, DateTime liveAt, double openedAtMono)> _onAir = new();
    /// <summary>
    /// Wall-clock time each commercial last started, keyed by commercial id, handed to the planner.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _commercialPlayedAt = new();
    private List<BreakSegment> _breakFinished = new();
    private List<SponsorExposure> _log = new();
    private int _gameNumber = 1;

    public GameFlowController(IGameFlowHost host, SponsorStore store)
    {
        _host = host;
        Store = store;
        _gameStartedAt = host.UtcNow;
        Machine = new GameStateMachine(SportKindInfo.Definition(SportKind.Football));
        ReloadSponsors();
    }

    public SponsorStore Store { get; }

    // MARK: - Sponsors

    #region Sponsor admin

    /// <summary>The library the admin edits, loaded from the store.</summary>
    public SponsorLibrary Sponsors { get; private set; } = new();

    /// <summary>What the last load or save failed with, or null. While this is set,
    /// `EditSponsors` refuses to save, so a bad file is never overwritten.</summary>
    public string? SponsorProblem { get; private set; }

    public void ReloadSponsors()
    {
        // On a failed load the previous library stays in place.
        try { Sponsors = Store.Load(); SponsorProblem = null; }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { SponsorProblem = L10n.Get("The sponsor list could not be read: %@", error.Message); }
    }

    /// <summary>Applies an edit and saves.</summary>
    public void EditSponsors(Action<SponsorLibrary> change)
    {
        // While a load or save problem stands, no edit is applied or saved, so a bad file is never
        // overwritten.
        if (SponsorProblem != null) return;
        change(Sponsors);
        try { Store.Save(Sponsors); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { SponsorProblem = L10n.Get("The sponsor list could not be saved: %@", error.Message); }
    }

    /// <summary>Removes a sponsor and the files nothing else refers to. Scanning after the
    /// save is what keeps a file that was still shared alive.</summary>
    public void DeleteSponsor(Guid id)
    {
        if (SponsorProblem != null
            || Sponsors.Sponsors.FirstOrDefault(s => s.Id == id) is not { } gone) return;
        // A commercial of the deleted sponsor must not stay on screen.
        if (PlayingCommercial?.SponsorId == id) StopCommercials();
        EditSponsors(lib => lib.Sponsors.RemoveAll(s => s.Id == id));
        // When the save failed, the file on disk still lists the deleted sponsor, so none of its
        // files are removed.
        if (SponsorProblem != null) return;
        foreach (var path in Store.UnreferencedFiles(gone, Sponsors.Sponsors))
        {
            // A file that cannot be deleted is left on disk.
            try { File.Delete(path); }
            catch (IOException) { }
        }
    }

    /// <summary>The sponsor's logo on disk, or null.</summary>
    public string? LogoPath(Sponsor sponsor)
        => sponsor.LogoFilename is { } name && _host.FileExists(Path.Combine(Store.LogosFolder, name))
            ? Path.Combine(Store.LogosFolder, name) : null;

    /// <summary>A commercial's file in the commercials folder.</summary>
    public string CommercialPath(SponsorCommercial c) => Path.Combine(Store.CommercialsFolder, c.Filename);

    /// <summary>The commercial's thumbnail on disk, or null.</summary>
    public string? ThumbnailPath(SponsorCommercial c)
        => c.ThumbnailFilename is { } name
        && _host.FileExists(Path.Combine(Store.ThumbnailsFolder, name))
            ? Path.Combine(Store.ThumbnailsFolder, name) : null;

    #endregion

    // MARK: - Game log

    #region Game log

    /// <summary>Postings on the game log so far.</summary>
    public int ExposureCount { get; private set; }

    /// <summary>The game's exposure log; a saved log for the same game is picked up on first use.</summary>
    public List<SponsorExposure> Log
    {
        get
        {
            // Any read of Log, including those made while logging a placement, may first load a
            // saved log.
            ResumeSavedLogIfNeeded();
            return _log;
        }
    }

    private string GameNameBase
    {
        get
        {
            var sb = _host.Scoreboard;
            // An empty full name falls back to the short name, here and on the cards.
            var first = sb.FirstName.Length == 0 ? sb.FirstShortName : sb.FirstName;
            var second = sb.SecondName.Length == 0 ? sb.SecondShortName : sb.SecondName;
            // The invariant culture keeps the date part of the log's file name independent of the
            // system locale.
            return $"{_gameStartedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} {first} vs {second}";
        }
    }

    public string GameName => MakeGameName(GameNameBase, _gameNumber);

    /// <summary>
    /// Game 1 carries no suffix, so its name is the bare base name.
    /// </summary>
    private static string MakeGameName(string baseName, int number)
        => number <= 1 ? baseName : L10n.Get("%@ (Game %lld)", baseName, (long)number);

    private void ResumeSavedLogIfNeeded()
    {
        // Once this game has postings, no saved log replaces them.
        if (_log.Count > 0) return;
        var baseName = GameNameBase;
        // The check runs once per base name. A changed team name or date checks again for a saved
        // log.
        if (_resumedBase == baseName) return;
        _resumedBase = baseName;
        var number = 1;
        while (Store.LogExists(MakeGameName(baseName, number + 1))) number++;
        _gameNumber = number;
        List<SponsorExposure>? saved = null;
        try { saved = Store.LoadLog(GameName); }
        // An unreadable saved log is kept; this game goes on under the next free number.
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException) { _gameNumber = number + 1; }
        if (saved is not { Count: > 0 }) return;
        _log = saved;
        ExposureCount = saved.Count;
    }

    /// <summary>
    /// The first number with no saved log. With logs for the base name and "(Game 2)", this gives
    /// 3.
    /// </summary>
    private int NextFreeGameNumber(string baseName)
    {
        var number = 1;
        while (Store.LogExists(MakeGameName(baseName, number))) number++;
        return number;
    }

    /// <summary>Closes every placement, saves the log and writes the game's report; returns its path.</summary>
    public string WriteReport(ISponsorReportWriter writer)
    {
        // Placements still on air are closed first, so their exposure is counted in the saved log
        // and the report.
        CloseAll(_host.Now);
        Store.SaveLog(Log, GameName);
        var path = Path.Combine(Store.LogsFolder, SponsorStore.SafeName(GameName) + ".pdf");
        // The logs folder is created before the writer opens the report path.
        Directory.CreateDirectory(Store.LogsFolder);
        writer.Write(path, GameName, _gameStartedAt, SponsorReport.Lines(Sponsors.Sponsors, Log), Log);
        return path;
    }

    /// <summary>Saves the current log and starts a fresh game of the given sport.</summary>
    public void NewGame(SportKind sport)
    {
        // A commercial on air and its queue end with the old game.
        EndBreakVisuals();
        CloseAll(_host.Now);
        // An empty log is never saved, so a game with no postings does not claim a game number.
        if (Log.Count > 0) TrySaveLog();
        Machine = new GameStateMachine(SportKindInfo.Definition(sport));
        BreakPhase = null;
        Card = null;
        HalftimeSteps = null;
        Preview = null;
        _breakFinished = new();
        _log = new();
        ExposureCount = 0;
        _gameStartedAt = _host.UtcNow;
        // The number is chosen and _resumedBase set to this base, so the next read of Log does not
        // pull an earlier saved game of the same teams into the new one.
        _gameNumber = NextFreeGameNumber(GameNameBase);
        _resumedBase = GameNameBase;
    }

    private void TrySaveLog()
    {
        try { Store.SaveLog(_log, GameName); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    #endregion

    // MARK: - Game state, breaks, cards

    #region Flow

    /// <summary>The game's state machine; the rule checks for each transition live there.</summary>
    public GameStateMachine Machine { get; private set; }

    public BreakPhase? BreakPhase { get; private set; }
    public GameCardKind? Card { get; private set; }

    /// <summary>The commercials still to play in this break.</summary>
    public List<CommercialPick> CommercialQueue { get; private set; } = new();

    /// <summary>The commercial on air, or null.</summary>
    public CommercialPick? PlayingCommercial { get; private set; }

    /// <summary>When the playing commercial started shrinking into the corner, or null.</summary>
    public double? CommercialShrinkStartedAt { get; private set; }

    /// <summary>Set when the break ends once the current commercial has finished.</summary>
    public bool LiveAfterCurrent { get; private set; }

    public bool IsPlayingCommercial => PlayingCommercial != null;

    public bool IsCommercialInCorner => CommercialShrinkStartedAt != null;

    /// <summary>The planned half-time sequence; null when none is running.</summary>
    public HalftimeSequence? HalftimeSteps { get; private set; }

    public bool IsInBreak => BreakPhase is { ReturnStartedAt: null };

    public bool IsHalftimeOn => Card?.Type == GameCardType.Halftime || HalftimeSteps != null;

    /// <summary>Half-time is the HALFTIME card and, when enabled, the staged sequence.
    /// Overriding from a later state is allowed: the operator has the final word.</summary>
    public void Halftime()
    {
        Machine.Handle(GameEvent.Override(GameState.Halftime), GameEventSource.OperatorDesk);
        Show(GameCardKind.Halftime);
        // With the flag off the card is all there is.
        HalftimeSteps = _host.Flow.HalftimeAsSteps ? new(_host.CommercialBreakUnlocked, _host.Now) : null;
        _host.NoteCard(L10n.Get("Halftime"), false);
    }

    public void ConfirmFinal()
    {
        DropHalftimeSteps();
        Machine.Handle(GameEvent.Override(GameState.Final), GameEventSource.OperatorDesk);
        Show(GameCardKind.Final);
        _host.NoteCard(L10n.Get("Final"), true);
    }

    #endregion

    // MARK: - Breaks

    #region Flow — break

    public void ToggleTimeout(ScoreSide side)
    {
        // The same side's timeout toggles off; the other side's timeout replaces it.
        if (Card == GameCardKind.Timeout(side)) ResumePlay();
        else Timeout(side);
    }

    /// <summary>Starts a sponsor break, from wherever the game is — the operator drives the timing.</summary>
    public void StartBreak()
    {
        // During half-time the break is the sequence's sponsor stage.
        if (HalftimeSteps is { } halftime)
        {
            // During half-time, a break request jumps to the sequence's sponsor stage instead.
            if (halftime.Step != HalftimeStep.Sponsors) GoToHalftimeStep(HalftimeStep.Sponsors);
            return;
        }
        // Without the feature there is nothing to play, so asking for a break is a no-op.
        if (!_host.CommercialBreakUnlocked
            || BreakPhase is { ReturnStartedAt: null } || CommercialShrinkStartedAt != null) return;
        // If the machine rejects a break from its current state, the break is forced.
        if (!Machine.Handle(GameEvent.StartBreak, GameEventSource.OperatorDesk))
            Machine.Handle(GameEvent.Override(GameState.CommercialBreak), GameEventSource.OperatorDesk);
        // The break screen is up, so its preview no longer pends.
        if (Preview is { Kind: GameFlowPreviewKind.BreakScreen }) Preview = null;
        // The timeline shows only this break's finished segments.
        _breakFinished = new();
        BreakPhase = new(_host.Now);
        HideCard();
        StartCommercials();
    }

    /// <summary>The break's state: both times, the countdown and its outcome — for a host's
    /// status line.</summary>
    public BreakStatus? GetBreakStatus(double now, SportsGameFlowSettings flow)
    {
        if (BreakPhase is not { } phase) return null;
        var onHalftime = HalftimeSteps?.Step == HalftimeStep.Sponsors;
        double counted;
        bool held;
        if (HalftimeSteps is { } steps && onHalftime)
        {
            var total = steps.Seconds(flow);
            // A stage length of zero means no countdown. Otherwise held seconds extend it: a
            // 120-second stage held for 15 seconds counts 135.
            counted = total > 0 ? total + steps.Clock.HeldSeconds(now) : 0;
            held = steps.IsHeld;
        }
        else
        {
            // Held time lengthens the break: a 120-second break held for 15 seconds counts 135.
            counted = flow.BreakLengthSeconds + phase.Countdown.HeldSeconds(now);
            held = phase.HeldAt != null;
        }
        var elapsed = Math.Max(0, now - phase.StartedAt);
        (BreakClip Clip, double Elapsed)? video = null;
        if (PlayingCommercial is { } playing)
        {
            var label = CommercialLabel(playing);
            video = (new BreakClip(label.Title, label.Detail, playing.Commercial.DurationSeconds),
                     Math.Max(0, now - (_commercialStartedMono ?? now)));
        }
        var upcoming = CommercialQueue.Select(pick => new BreakClip(
            CommercialLabel(pick).Title, CommercialLabel(pick).Detail,
            pick.Commercial.DurationSeconds)).ToList();
        var slide = _onAir.TryGetValue(SponsorPlacement.BreakSlide, out var s)
            ? Sponsors.Sponsors.FirstOrDefault(x => x.Id == s.sponsorId) : null;
        var timeline = BreakTimeline.Build(
            elapsed, counted, flow.ReturnSeconds, _breakFinished,
            video, upcoming, L10n.Get("Sponsor slides"), phase.ReturnStartedAt != null);
        string title;
        string detail;
        string? upNext;
        double? slideSecondsLeftIn;
        if (phase.ReturnStartedAt != null)
        {
            title = L10n.Get("Back to live"); detail = ""; upNext = null; slideSecondsLeftIn = null;
        }
        else if (video != null)
        {
            var v = video.Value;
            title = L10n.Get("Commercial · %@", v.Clip.Title);
            detail = v.Clip.Detail;
            if (LiveAfterCurrent) upNext = L10n.Get("Back to live");
            else upNext = upcoming.Count > 0
                ? L10n.Get("Commercial · %@", upcoming[0].Title)
                : L10n.Get("Sponsor slides");
            slideSecondsLeftIn = null;
        }
        else if (slide != null)
        {
            title = L10n.Get("Sponsor slide · %@", slide.Name);
            detail = slide.Tagline;
            // With 10-second slides and the current one open for 4 seconds, 6 remain. The value is
            // null when slides never rotate.
            slideSecondsLeftIn = _onAir.TryGetValue(SponsorPlacement.BreakSlide, out var onAir)
                && flow.BreakSlideSeconds > 0
                ? Math.Max(0, flow.BreakSlideSeconds - (now - onAir.openedAtMono)) : null;
            var next = PeekNextSlide(slide, flow);
            var left = timeline.Remaining ?? double.PositiveInfinity;
            // Only when the slide change comes before the break's own countdown runs out.
            upNext = next is { } p && p.Id != slide.Id
                  && (slideSecondsLeftIn ?? double.PositiveInfinity) < left
                ? L10n.Get("Sponsor slide · %@", p.Name)
                : onHalftime ? L10n.Get("Return countdown") : L10n.Get("Back to live");
        }
        else
        {
            title = L10n.Get("Break screen"); detail = ""; slideSecondsLeftIn = null;
            upNext = onHalftime ? L10n.Get("Return countdown") : L10n.Get("Back to live");
        }
        return new(timeline, held,
                   onHalftime ? counted > 0 : flow.AutoReturnAtBreakEnd,
                   onHalftime, phase.ReturnStartedAt != null, title, detail, upNext,
                   slideSecondsLeftIn);
    }

    private Sponsor? PeekNextSlide(Sponsor current, SportsGameFlowSettings flow)
    {
        if (!_host.SponsorManagerUnlocked) return null;
        // Played history plus what is on screen now — nothing recorded, so probing the next
        // slide never charges a sponsor.
        var history = Log.ToList();
        if (_onAir.TryGetValue(SponsorPlacement.BreakSlide, out var shown))
            history.Add(new SponsorExposure(shown.sponsorId, shown.sponsorName,
                SponsorPlacement.BreakSlide, shown.liveAt, flow.BreakSlideSeconds));
        return SponsorRotation.Next(Sponsors.Sponsors, SponsorPlacement.BreakSlide, history,
                                    current.Id, _host.UtcNow, flow.SeparationSeconds);
    }

    /// <summary>Whether the running break or half-time sequence is held.</summary>
    public bool IsHeld => HalftimeSteps is { } halftime ? halftime.IsHeld : BreakPhase?.HeldAt != null;

    /// <summary>Extends or shortens the break while it runs, whichever phase it is in.</summary>
    public void SetHold(bool held)
    {
        var now = _host.Now;
        // The half-time sequence owns the hold while it runs; the break countdown is left alone.
        if (HalftimeSteps is { } halftime) { if (held) halftime.Hold(now); else halftime.Release(now); }
        else if (BreakPhase is { ReturnStartedAt: null } phase)
        {
            var countdown = phase.Countdown;
            if (held) countdown.Hold(now); else countdown.Release(now);
            // Copied back so IsHeld and the status line, which read the phase, reflect the
            // countdown.
            phase.HeldAt = countdown.HeldAt;
            phase.HeldTotal = countdown.HeldTotal;
        }
    }

    public void ToggleHold() => SetHold(!IsHeld);

    /// <summary>Walks the half-time sequence to its next stage; when there is none left, the
    /// game resumes.</summary>
    public void SkipHalftimeStep()
    {
        if (HalftimeSteps == null) return;
        var from = HalftimeSteps.Step;
        var advanced = HalftimeSteps.Advance(_host.Now);
        // Advance fails past the last stage, and the game resumes.
        if (!advanced) { ResumePlay(); return; }
        // Leave before enter: leaving the sponsor stage clears BreakPhase, which entering it sets
        // afresh.
        LeaveHalftimeStep(from);
        EnterHalftimeStep(HalftimeSteps.Step);
    }

    /// <summary>Jumps the half-time sequence to the given stage.</summary>
    public bool GoToHalftimeStep(HalftimeStep target)
    {
        if (HalftimeSteps == null) return false;
        var from = HalftimeSteps.Step;
        if (!HalftimeSteps.Go(target, _host.Now)) return false;
        // Going to the current stage does not leave and re-enter it, so a running break is not
        // restarted.
        if (from != target) { LeaveHalftimeStep(from); EnterHalftimeStep(target); }
        return true;
    }

    private void EnterHalftimeStep(HalftimeStep step)
    {
        if (step is HalftimeStep.Hold or HalftimeStep.Countdown)
        {
            if (Card != GameCardKind.Halftime) Show(GameCardKind.Halftime);
        }
        else
        {
            HideCard();
            _breakFinished = new();
            BreakPhase = new(_host.Now);      // sponsors begin now, on the sequence's clock
            // A clip still shrinking into the corner keeps playing; a new plan would replace it.
            if (CommercialShrinkStartedAt == null) StartCommercials();
        }
    }

    /// <summary>Leaving the sponsor stage ends what half-time owns of the break state.</summary>
    private void LeaveHalftimeStep(HalftimeStep step)
    {
        if (step == HalftimeStep.Sponsors) EndBreakVisuals();
    }

    private void EndBreakVisuals()
    {
        // Cleared before stopping the clip: PlayNextCommercial with an empty queue would otherwise
        // resume the state machine or skip a half-time stage a second time.
        LiveAfterCurrent = false;
        if (PlayingCommercial != null) StopCommercials();
        BreakPhase = null;
    }

    /// <summary>Ends the half-time sequence and whatever break it owns.</summary>
    private void DropHalftimeSteps()
    {
        if (HalftimeSteps == null) return;
        // Only the sponsor stage owns break state.
        if (HalftimeSteps.Step == HalftimeStep.Sponsors) EndBreakVisuals();
        HalftimeSteps = null;
    }

    #endregion

    // MARK: - Preview

    #region Preview

    /// <summary>The card waiting under the preview — break screen or game card, at most one at a time.</summary>
    public GameFlowPreview? Preview { get; private set; }

    /// <summary>Puts a card under the preview without sending it. A new preview replaces an old one.</summary>
    public void ShowPreview(GameFlowPreview graphic) => Preview = graphic;
    public void CancelPreview() => Preview = null;

    /// <summary>Sends the previewed card to the program and clears the preview. Each kind takes the
    /// same path as its standalone button.</summary>
    public void TakePreview()
    {
        if (Preview is not { } graphic) return;
        // Cleared first, so the preview is gone even when the action turns out to be a no-op.
        Preview = null;
        if (graphic.Kind == GameFlowPreviewKind.BreakScreen) { StartBreak(); return; }
        switch (graphic.Card.Type)
        {
            case GameCardType.Timeout: Timeout(graphic.Card.Side); break;
            case GameCardType.Halftime: Halftime(); break;
            default: ConfirmFinal(); break;
        }
    }

    #endregion

    // MARK: - Commercials

    #region Commercials

    /// <summary>Where the picture finishes once the clip shrinks into the corner — null when
    /// nothing is shrinking.</summary>
    public RectD? CommercialCornerRect(double now, SportsGameFlowSettings flow)
    {
        if (CommercialShrinkStartedAt is not { } since || PlayingCommercial == null) return null;
        var progress = flow.ReturnSeconds > 0
            ? Math.Min(1, Math.Max(0, (now - since) / flow.ReturnSeconds)) : 1;
        return BreakGeometry.PictureRect(
            flow.LivePictureCorner, flow.LivePictureFraction, 1 - progress);
    }

    /// <summary>Lets the playing clip finish, drops the queue and goes live afterwards.
    /// Ignored when there is no clip.</summary>
    public void GoLiveAfterThisCommercial()
    {
        if (PlayingCommercial == null) return;
        // With the queue empty, the clip's end takes the LiveAfterCurrent path in
        // PlayNextCommercial.
        CommercialQueue = new();
        LiveAfterCurrent = true;
    }

    /// <summary>Plans the break's commercials from the sponsors whose files exist, then plays
    /// the first one.</summary>
    private void StartCommercials()
    {
        var flow = _host.Flow;
        // No commercials are planned when they are disabled, when neither feature is unlocked, or
        // during a replay.
        if (!flow.CommercialsEnabled
            || (!_host.SponsorManagerUnlocked && !_host.CommercialBreakUnlocked)
            || _host.ReplayPlayingOrPreparing) return;
        // A copy that keeps only commercials whose files exist, so the planner never picks a
        // missing file; the library itself is left untouched.
        var priced = Sponsors.Sponsors.Select(sp => new Sponsor
        {
            Id = sp.Id, Name = sp.Name, LogoFilename = sp.LogoFilename, Tagline = sp.Tagline,
            GuaranteedPerGame = sp.GuaranteedPerGame, Weight = sp.Weight, Placements = sp.Placements,
            IsActive = sp.IsActive,
            Commercials = sp.Commercials.Where(c => _host.FileExists(CommercialPath(c))).ToList()
        }).ToList();
        CommercialQueue = CommercialPod.Plan(
            priced, Log, _commercialPlayedAt,
            flow.CommercialLimit, flow.CommercialsPerBreak,
            flow.CommercialSecondsPerBreak, _host.UtcNow);
        PlayNextCommercial();
    }

    /// <summary>Closes out the commercial on air and plays the next queued one. Each play is its
    /// own exposure, so the log counts plays rather than files.</summary>
    private void PlayNextCommercial()
    {
        var now = _host.Now;
        // A segment is recorded only when the clip, its start and the break are all known. Its
        // offset and length are relative to the break start and clamped at zero.
        if (PlayingCommercial is { } finished && _commercialStartedMono is { } startedAt && BreakPhase is { } phase)
        {
            var label = CommercialLabel(finished);
            _breakFinished.Add(new BreakSegment(BreakSegmentKind.Commercial, label.Title, label.Detail,
                Math.Max(0, startedAt - phase.StartedAt), Math.Max(0, now - startedAt)));
        }
        // The commercial placement is closed on every call. An interrupted or stopped clip is
        // therefore still logged for the seconds it actually played.
        _commercialStartedMono = null;
        ClosePlacement(SponsorPlacement.Commercial, now);
        if (CommercialQueue.Count == 0)
        {
            if (PlayingCommercial != null) _host.EndCommercial();
            PlayingCommercial = null;
            _commercialClipId = null;
            CommercialShrinkStartedAt = null;
            if (LiveAfterCurrent)
            {
                LiveAfterCurrent = false;
                // During the half-time sponsor stage, the end of the last clip moves the sequence
                // on instead of resuming the game.
                if (HalftimeSteps?.Step == HalftimeStep.Sponsors) { SkipHalftimeStep(); return; }
                // BreakPhase is already null when EndBreak resumed the game during the shrink, so
                // the machine is resumed only once.
                if (BreakPhase != null)
                {
                    BreakPhase = null;
                    Machine.Handle(GameEvent.Resume, GameEventSource.OperatorDesk);
                }
            }
            return;
        }
        var pick = CommercialQueue[0];
        CommercialQueue.RemoveAt(0);
        // A sponsor deleted since the queue was planned is skipped. The recursion ends because
        // every call removes one queued pick.
        if (Sponsors.Sponsors.FirstOrDefault(s => s.Id == pick.SponsorId) is not { } sponsor)
        {
            PlayNextCommercial();
            return;
        }
        // Each play gets a fresh id, so a finish event from an earlier play of the same file
        // cannot advance the queue.
        var clipId = Guid.NewGuid();
        _commercialClipId = clipId;
        PlayingCommercial = pick;
        _commercialPlayedAt[pick.Commercial.Id] = _host.UtcNow;
        _commercialStartedMono = now;
        _onAir[SponsorPlacement.Commercial] = (sponsor.Id, sponsor.Name, _host.UtcNow, now);
        // An untitled clip is announced under its sponsor's name.
        _host.StartCommercial(clipId, pick.Commercial.Title.Length == 0 ? sponsor.Name : pick.Commercial.Title,
            CommercialPath(pick.Commercial), 1, 1);
    }

    /// <summary>The sponsor's name and the clip's title, for status lines.</summary>
    private (string Title, string Detail) CommercialLabel(CommercialPick pick)
    {
        var sponsorName = Sponsors.Sponsors.FirstOrDefault(s => s.Id == pick.SponsorId)?.Name ?? "";
        var clipTitle = pick.Commercial.Title;
        if (sponsorName.Length == 0)
            return (clipTitle.Length == 0 ? L10n.Get("Commercial") : clipTitle, "");
        // The detail stays empty when the clip title only repeats the sponsor's name.
        return (sponsorName, clipTitle == sponsorName ? "" : clipTitle);
    }

    /// <summary>Called when a video ends; returns whether it was the commercial on air.</summary>
    public bool HandleVideoFinished(Guid clipId)
    {
        // Finish events for any other video, or for an earlier commercial, are ignored.
        if (_commercialClipId != clipId) return false;
        PlayNextCommercial();
        return true;
    }

    /// <summary>Drops the queue and ends the commercial on air.</summary>
    public void StopCommercials()
    {
        if (PlayingCommercial == null) return;
        CommercialQueue = new();
        PlayNextCommercial();
    }

    /// <summary>
    /// Skips the commercial that is playing and goes on to the next one. The interrupted clip still
    /// gets its own log entry for what it played.
    /// </summary>
    public void SkipCommercial()
    {
        if (PlayingCommercial == null) return;
        PlayNextCommercial();
    }

    #endregion

    // MARK: - Ending the break, game cards

    #region Flow — cards

    /// <summary>
    /// Ends the commercial break and goes back to live.
    ///
    /// <para>If a commercial is playing, it keeps playing while it shrinks into the corner and the
    /// queue is dropped; otherwise the return starts now. During half-time this ends the sponsor
    /// stage of the sequence.</para>
    /// </summary>
    public void EndBreak()
    {
        if (HalftimeSteps is { } halftime)
        {
            if (halftime.Step == HalftimeStep.Sponsors) SkipHalftimeStep();
            return;
        }
        // A playing clip keeps running while it shrinks into the corner. The break and the state
        // machine end now, so when the clip finishes, the empty queue and cleared LiveAfterCurrent
        // only clean up the clip.
        if (PlayingCommercial != null && CommercialShrinkStartedAt == null)
        {
            CommercialQueue = new();
            LiveAfterCurrent = false;
            CommercialShrinkStartedAt = _host.Now;
            if (_commercialClipId is { } clipId)
                _host.SetCommercialVolume(clipId,
                    Math.Max(0, Math.Min(1, _host.Flow.CommercialCornerVolume)));
            BreakPhase = null;
            Machine.Handle(GameEvent.Resume, GameEventSource.OperatorDesk);
            return;
        }
        // Without a break, or with the return already running, there is nothing to end.
        if (BreakPhase is not { ReturnStartedAt: null } phase) return;
        // The return countdown starts here; the snapshot clears BreakPhase once the return has run
        // out.
        phase.ReturnStartedAt = _host.Now;
        Machine.Handle(GameEvent.Resume, GameEventSource.OperatorDesk);
    }

    public void Timeout(ScoreSide side)
    {
        // A timeout ends half-time and any sponsor stage it owns first.
        DropHalftimeSteps();
        Machine.Handle(GameEvent.TimeoutBy(side == ScoreSide.First ? GameSide.First : GameSide.Second),
                       GameEventSource.OperatorDesk);
        Show(GameCardKind.Timeout(side));
        _host.NoteCard(L10n.Get("Timeout"), false);
    }

    public void ToggleHalftime()
    {
        if (IsHalftimeOn) ResumePlay();
        else Halftime();
    }

    /// <summary>Brings the game back to live, ending the half-time sequence and taking the card
    /// off screen. From live itself the state machine is left alone.</summary>
    public void ResumePlay()
    {
        DropHalftimeSteps();
        if (Machine.State != GameState.Live) Machine.Handle(GameEvent.Resume, GameEventSource.OperatorDesk);
        HideCard();
    }

    private void Show(GameCardKind kind)
    {
        // Showing the previewed card clears that preview.
        if (Preview is { } graphic && graphic.Kind == GameFlowPreviewKind.Card && graphic.Card == kind)
            Preview = null;
        // The previous card's sponsor is logged before the new card restarts the fade clock.
        ClosePlacement(SponsorPlacement.Card, _host.Now);
        Card = kind;
        _cardShownAt = _host.Now;
    }

    /// <summary>Takes the card off screen, if one is up. Safe to call when none is.</summary>
    public void HideCard()
    {
        ClosePlacement(SponsorPlacement.Card, _host.Now);
        Card = null;
    }

    #endregion

    // MARK: - Sponsor placements

    #region Placements

    private Sponsor? Open(SponsorPlacement placement, double now, double separation)
    {
        var liveAt = _host.UtcNow;
        var next = SponsorRotation.Next(Sponsors.Sponsors, placement, Log,
            _onAir.TryGetValue(placement, out var current) ? current.sponsorId : null,
            liveAt, separation);
        // No entry is made when rotation finds no sponsor, so that placement logs nothing.
        if (next != null) _onAir[placement] = (next.Id, next.Name, liveAt, now);
        return next;
    }

    private void ClosePlacement(SponsorPlacement placement, double now)
    {
        // Nothing is logged when the placement is not on air. This is what lets every snapshot
        // close placements repeatedly.
        if (!_onAir.Remove(placement, out var entry)) return;
        // Duration comes from the monotonic clock, clamped at zero. The wall-clock liveAt only
        // dates the entry.
        Log.Add(new SponsorExposure(entry.sponsorId, entry.sponsorName, placement, entry.liveAt,
            Math.Max(0, now - entry.openedAtMono)));
        ExposureCount = Log.Count;
        // Saved after every closed placement; a failed save leaves the log in memory only.
        TrySaveLog();
    }

    private void CloseAll(double now)
    {
        foreach (var placement in Enum.GetValues<SponsorPlacement>())
            ClosePlacement(placement, now);
    }

    /// <summary>Keeps the sponsor on air until its slot is over, then moves to the next one.
    /// A slot of zero or less never rotates.</summary>
    private Sponsor? Rotate(SponsorPlacement placement, double now, double slot, SportsGameFlowSettings s)
    {
        if (!_host.SponsorManagerUnlocked) return null;
        // With a 15-second slot, a sponsor open for 10 seconds stays, and at 15 seconds the next
        // one opens. A slot of zero or less keeps the current sponsor for as long as the placement
        // is open.
        if (_onAir.TryGetValue(placement, out var current)
            && (now - current.openedAtMono < slot || slot <= 0))
            return Sponsors.Sponsors.FirstOrDefault(sp => sp.Id == current.sponsorId);
        // Closed before opening so the outgoing exposure is already in the log when the next
        // sponsor is chosen.
        ClosePlacement(placement, now);
        return Open(placement, now, s.SeparationSeconds);
    }

    /// <summary>The sponsor a placement shows or would show next, without recording anything.</summary>
    private Sponsor? PeekSponsor(SponsorPlacement placement, SportsGameFlowSettings flow)
    {
        if (!_host.SponsorManagerUnlocked) return null;
        if (_onAir.TryGetValue(placement, out var entry)
            && Sponsors.Sponsors.FirstOrDefault(s => s.Id == entry.sponsorId) is { } shown)
            return shown;
        return SponsorRotation.Next(Sponsors.Sponsors, placement, Log, null, _host.UtcNow, flow.SeparationSeconds);
    }

    #endregion

    // MARK: - Snapshots

    #region Snapshots

    /// <summary>What the previewed card would look like on air, or null when nothing is previewed.</summary>
    public GameFlowSnapshot? PreviewSnapshot(SportsGameFlowSettings flow, SportsScoreboardSettings scoreboard, Scoreboard board)
    {
        if (Preview is not { } graphic) return null;
        var snapshot = new GameFlowSnapshot();
        if (graphic.Kind == GameFlowPreviewKind.BreakScreen)
        {
            var sponsor = PeekSponsor(SponsorPlacement.BreakSlide, flow);
            RectD? picture = flow.ShowLivePictureInBreak
                ? BreakGeometry.PictureRect(flow.LivePictureCorner, flow.LivePictureFraction, 0)
                : null;
            snapshot.BreakScreen = new BreakSnapshot(flow.BreakTitle, sponsor?.Name, sponsor?.Tagline ?? "",
                sponsor == null ? null : LogoPath(sponsor), picture, 1);
        }
        else
        {
            var sponsor = flow.PresentedByOnCards ? PeekSponsor(SponsorPlacement.Card, flow) : null;
            snapshot.Card = CardSnapshot(graphic.Card, null, sponsor, 1, flow, scoreboard, board);
        }
        return snapshot;
    }

    private GameCardSnapshot CardSnapshot(GameCardKind card, string? subtitleOverride, Sponsor? sponsor,
        double opacity, SportsGameFlowSettings flow, SportsScoreboardSettings sb, Scoreboard board)
    {
        string title;
        var subtitle = "";
        switch (card.Type)
        {
            case GameCardType.Timeout:
                title = L10n.Get("TIMEOUT");
                subtitle = card.Side == ScoreSide.First
                    ? (sb.FirstName.Length == 0 ? sb.FirstShortName : sb.FirstName)
                    : (sb.SecondName.Length == 0 ? sb.SecondShortName : sb.SecondName);
                if (board.Side(card.Side).TimeoutsLeft is { } left)
                    subtitle = subtitle + " · " + L10n.Get("%lld left", (long)left);
                break;
            case GameCardType.Halftime:
                title = L10n.Get("HALFTIME");
                break;
            default:
                title = L10n.Get("FINAL");
                break;
        }
        if (subtitleOverride != null) subtitle = subtitleOverride;
        ScorebugCorner? scorebug = sb.ScorebugVisible ? sb.Corner : null;
        var corner = flow.TimeoutCardCorner ?? TimeoutCardPlacement.Automatic(scorebug);
        return new GameCardSnapshot(
            title, subtitle, card.Type != GameCardType.Timeout,
            sb.FirstName.Length == 0 ? sb.FirstShortName : sb.FirstName,
            sb.SecondName.Length == 0 ? sb.SecondShortName : sb.SecondName,
            sb.FirstColorHex, sb.SecondColorHex,
            board.First.Score, board.Second.Score,
            sponsor?.Name, sponsor == null ? null : LogoPath(sponsor),
            opacity, corner, new SportsGraphicTheme(sb.ActiveDesign));
    }

    /// <summary>Advances what runs on the clock: the half-time stages and the automatic return at
    /// the end of a break. State changes are posted to the host, one at a time.</summary>
    public void Tick(double now, SportsGameFlowSettings flow)
    {
        // Only one posted state change is in flight at a time; ticks that arrive before it runs do
        // nothing, so a change is never posted twice.
        if (_tickPending) return;
        if (HalftimeSteps is { } steps)
        {
            if (!steps.IsDue(now, flow)) return;
            // When the sponsor stage is due while a clip plays, the clip is not cut. Emptying the
            // queue lets it end; a later tick, with no clip playing, advances the stage.
            if (steps.Step == HalftimeStep.Sponsors && PlayingCommercial != null)
            {
                // The clip on air plays out; nothing queued after it starts.
                if (CommercialQueue.Count > 0)
                {
                    _tickPending = true;
                    _host.Post(() =>
                    {
                        _tickPending = false;
                        // The sequence may have been dropped or replaced before the posted call
                        // runs; acting only on the same instance keeps a stale tick from touching
                        // a newer half-time.
                        if (ReferenceEquals(HalftimeSteps, steps)) CommercialQueue = new();
                    });
                }
                return;
            }
            _tickPending = true;
            _host.Post(() =>
            {
                _tickPending = false;
                if (ReferenceEquals(HalftimeSteps, steps)) SkipHalftimeStep();
            });
            return;
        }
        if (!flow.AutoReturnAtBreakEnd
            || BreakPhase is not { ReturnStartedAt: null } phase
            || PlayingCommercial != null
            || CommercialShrinkStartedAt != null
            || !phase.Countdown.IsDue(now, flow.BreakLengthSeconds)) return;
        _tickPending = true;
        _host.Post(() =>
        {
            _tickPending = false;
            if (ReferenceEquals(BreakPhase, phase)) EndBreak();
        });
    }

    /// <summary>What is on air right now: break screen, game card and sponsor bug. Null when
    /// nothing is.</summary>
    public GameFlowSnapshot? Snapshot(double now, SportsGameFlowSettings flow, SportsScoreboardSettings scoreboard, Scoreboard board)
    {
        var snapshot = new GameFlowSnapshot();
        // Drawing a snapshot is what advances the clock-driven changes.
        Tick(now, flow);
        var phase = BreakPhase;
        // While a clip plays, no break screen is drawn and the slide placement is closed in the
        // else branch.
        if (phase != null && _host.CommercialBreakUnlocked && PlayingCommercial == null)
        {
            var returning = BreakGeometry.ReturnProgress(phase, now, flow.ReturnSeconds);
            // When the return has finished, the phase is cleared on the host's turn, guarded
            // against a newer break, and the slide's exposure ends now.
            if (returning is >= 1)
            {
                _host.Post(() =>
                {
                    if (ReferenceEquals(BreakPhase, phase)) BreakPhase = null;
                });
                ClosePlacement(SponsorPlacement.BreakSlide, now);
            }
            else
            {
                // Slides rotate only before the return; during it the slide is closed and the
                // screen shows no sponsor.
                var sponsor = returning == null
                    ? Rotate(SponsorPlacement.BreakSlide, now, flow.BreakSlideSeconds, flow) : null;
                if (returning != null) ClosePlacement(SponsorPlacement.BreakSlide, now);
                RectD? picture = flow.ShowLivePictureInBreak
                    ? BreakGeometry.PictureRect(flow.LivePictureCorner, flow.LivePictureFraction, returning ?? 0)
                    : null;
                // Without a live picture the screen fades with the return: at 0.4 progress the
                // opacity is 0.6.
                snapshot.BreakScreen = new BreakSnapshot(flow.BreakTitle, sponsor?.Name, sponsor?.Tagline ?? "",
                    sponsor == null ? null : LogoPath(sponsor), picture,
                    picture == null ? 1 - (returning ?? 0) : 1);
            }
        }
        else
        {
            ClosePlacement(SponsorPlacement.BreakSlide, now);
        }

        if (Card is { } card && _host.SportsScoreboardUnlocked)
        {
            // Only timeout cards have a hold; other cards pass zero.
            var hold = card.Type == GameCardType.Timeout ? flow.TimeoutCardSeconds : 0;
            var opacity = PlayerGraphicContext.Opacity(now, _cardShownAt, hold, flow.CardFadeSeconds);
            if (opacity > 0)
            {
                // A slot of zero keeps one sponsor for the whole time the card is up.
                var sponsor = flow.PresentedByOnCards ? Rotate(SponsorPlacement.Card, now, 0, flow) : null;
                string? subtitle = null;
                if (card.Type == GameCardType.Halftime && HalftimeSteps is { Step: HalftimeStep.Countdown } steps)
                {
                    subtitle = steps.Remaining(now, flow) is { } left
                        ? L10n.Get("Play resumes in %@", BreakTimeline.Clock(left))
                        : L10n.Get("Play resumes shortly");
                }
                snapshot.Card = CardSnapshot(card, subtitle, sponsor, opacity, flow, scoreboard, board);
            }
            else if (hold > 0 && now - _cardShownAt > hold)
            {
                ClosePlacement(SponsorPlacement.Card, now);
                _host.Post(() =>
                {
                    if (Card == card) Card = null;
                });
            }
        }

        // The bug stays off under the break screen or a full-screen card. Timeout cards are not
        // full screen, so the bug can share the screen with them.
        if (flow.SponsorBugEnabled && snapshot.BreakScreen == null && snapshot.Card?.FullScreen != true
            && Rotate(SponsorPlacement.Bug, now, flow.SponsorBugSeconds, flow) is { } bug)
        {
            snapshot.Bug = new SponsorBugSnapshot(bug.Name, LogoPath(bug), flow.SponsorBugCorner, flow.SponsorBugFraction);
        }
        else
        {
            ClosePlacement(SponsorPlacement.Bug, now);
        }
        // Null when nothing at all is on air.
        return snapshot.IsEmpty ? null : snapshot;
    }

    #endregion
}
