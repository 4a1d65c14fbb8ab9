using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>
/// The Game Flow panel's behavior. It reads the studio's live flow,
/// runs the controls and cards, and saves when a setting changes.
///
/// The window, the sliders, and the toggles stay out: they are shell.
/// This is the whole of what the panel *does* (Game Flow panel,
/// designs/settings.md §14 screen 12).
/// </summary>
public sealed class SportsGameFlowViewModel
{
    readonly Studio _studio;

    /// Read when asked, so a change in Settings reaches the open
    /// window. Window design §5.6: one level sets every window.
    readonly Func<ControlLevel> _level;

    /// Asked rather than stored: a pack unlocked 40 minutes into a
    /// taping must open in this sitting (§9). The catalog is answered
    /// in settings.json's own spelling.
    readonly Func<string, bool> _unlocked;

    public SportsGameFlowViewModel(
        Studio studio,
        Func<ControlLevel>? level = null,
        Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        // With no level given, every Full-only control shows.
        _level = level ?? (() => ControlLevel.Full);
        // With no resolver given, pack checks go to the studio each time they are asked.
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
    }

    GameFlowController? Flow => _studio.SportsFlow;
    SportsGameFlowSettings Settings => _studio.SportsGameFlowSettings;

    public bool IsAttached => Flow is not null;

    /// Full is a master switch: the same controls without them (§5.6).
    public bool ShowsMore => _level() >= ControlLevel.Full;

    /// TIMEOUT HOME on the face is Full and Scoreboard (design ch.11).
    public bool HasScoreboard => _unlocked("sportsScoreboard");

    /// BREAK on the face is Full and Commercial Break.
    public bool HasCommercialBreak => _unlocked("commercialBreak");

    /// The sponsor controls need both packs: there is nothing to draw
    /// the rotation *on* without the Commercial Break.
    public bool HasSponsorManager => _unlocked("sponsorManager");

    // ----- Cards -------------------------------------------------------

    public string SideName(ScoreSide side) =>
        side == ScoreSide.First
            ? _studio.SportsScoreboardSettings.FirstShortName
            : _studio.SportsScoreboardSettings.SecondShortName;

    public string TimeoutLabel(ScoreSide side) => L10n.Get("Timeout %@", SideName(side));

    public bool TimeoutLit(ScoreSide side) => Flow?.Card == GameCardKind.Timeout(side);

    /// <summary>
    /// Halftime is lit from IsHalftimeOn, not from Card, so this differs from the Timeout and Final
    /// checks.
    /// </summary>
    public bool HalftimeLit => Flow?.IsHalftimeOn == true;
    public bool FinalLit => Flow?.Card == GameCardKind.Final;

    /// Pressing a card whose preview setting is on opens the preview
    /// instead of taking it (settings.md §14 screen 12).
    public GameFlowPress PressTimeout(ScoreSide side)
    {
        // Flow is read once into a local, so the whole press acts on a single flow instance.
        if (Flow is not { } flow)
        {
            return GameFlowPress.Unavailable;
        }

        // The lit check comes before the preview setting. Pressing a card already on program
        // always resumes play and never opens a preview.
        if (TimeoutLit(side))
        {
            flow.ResumePlay();
            return GameFlowPress.Done;
        }
        if (!Settings.PreviewBeforeTake)
        {
            flow.Timeout(side);
            return GameFlowPress.Done;
        }
        flow.ShowPreview(GameFlowPreview.ForCard(GameCardKind.Timeout(side)));
        return GameFlowPress.Previewed;
    }

    public GameFlowPress PressHalftime()
    {
        if (Flow is not { } flow)
        {
            return GameFlowPress.Unavailable;
        }
        if (HalftimeLit)
        {
            flow.ResumePlay();
            return GameFlowPress.Done;
        }
        if (!Settings.PreviewBeforeTake)
        {
            flow.Halftime();
            return GameFlowPress.Done;
        }
        flow.ShowPreview(GameFlowPreview.ForCard(GameCardKind.Halftime));
        return GameFlowPress.Previewed;
    }

    public GameFlowPress PressFinal()
    {
        if (Flow is not { } flow)
        {
            return GameFlowPress.Unavailable;
        }
        if (FinalLit)
        {
            flow.ResumePlay();
            return GameFlowPress.Done;
        }
        // FINAL is too important to leave armed as a reflex
        // (Game Flow safeguards, designs/features/13-sports.md ch.13).
        if (Settings.PreviewBeforeTake)
        {
            flow.ShowPreview(GameFlowPreview.ForCard(GameCardKind.Final));
            return GameFlowPress.Previewed;
        }
        // With preview off, FINAL never goes straight to air. The caller must ask the question in
        // FinalAlertTitle and FinalAlertMessage, then call ConfirmFinal.
        return GameFlowPress.NeedsFinalConfirmation;
    }

    public string FinalAlertTitle => L10n.Get("Is the game over?");

    public string FinalAlertMessage =>
        L10n.Get("FINAL goes on program with the score as it stands.");

    public void ConfirmFinal() => Flow?.ConfirmFinal();

    public void ResumePlay() => Flow?.ResumePlay();

    // Rows 2 and 3 (Full).

    public bool CardIsUp => Flow?.Card is not null;

    // ----- Halftime steps (Logo, Stats, Community, Back) ---------------

    public HalftimeSequence? Steps => Flow?.HalftimeSteps;
    public bool ShowsSteps => Steps is not null;

    public IReadOnlyList<HalftimeStep> StepChips =>
        Steps?.Steps ?? Array.Empty<HalftimeStep>();

    public HalftimeStep? CurrentStep => Steps?.Step;

    /// The "live now" chip is Basic too: in steps mode it is what
    /// answers where the break is (§5.6's double coding).
    public bool ShowsLiveChip => Steps is not null;

    public void GoToStep(HalftimeStep step) => Flow?.GoToHalftimeStep(step);

    // ----- Commercial break card (window design §9.6) -------------------

    public bool IsHeld => Flow?.IsHeld == true;
    public string HoldHelp => IsHeld
        ? L10n.Get("Let this step's time run again")
        : L10n.Get("Hold this step until you release it");

    public void ToggleHold() => Flow?.ToggleHold();

    public BreakStatus? BreakNow
    {
        get
        {
            // Below Full this is null even while a break runs, and then nothing ticks the break
            // from here.
            if (!ShowsMore || Flow?.BreakPhase is null)
            {
                return null;
            }
            // Reading this property advances the flow. Tick runs on every get, so each read of
            // BreakNow can move the break on. One `now` feeds both Tick and GetBreakStatus, so the
            // status shown matches the state just ticked.
            var now = _studio.Clock.Monotonic.TotalSeconds;
            var settings = _studio.SportsGameFlowSettings;
            Flow.Tick(now, settings);
            return Flow.GetBreakStatus(now, settings);
        }
    }

    public static string BreakTitle(BreakStatus status) => status.IsHalftime
        ? L10n.Get("Halftime Break")
        : L10n.Get("Break Timeline");

    public static string BreakCountdown(BreakStatus status)
    {
        var timeline = status.Timeline;
        if (status.IsReturning)
        {
            return L10n.Get("Returning");
        }
        // The returning state is checked first. A timeline with no remaining time is waiting for
        // Skip, not counting down.
        if (timeline.Remaining is not { } remaining)
        {
            return L10n.Get("Until Skip");
        }
        // Once the countdown has run past zero, the overrun shows in place of the remaining time.
        if (timeline.Overrun > 0)
        {
            return L10n.Get("+%@ over", BreakTimeline.Clock(timeline.Overrun));
        }
        return status.IsHalftime
            ? L10n.Get("Next in %@", BreakTimeline.Clock(remaining))
            : L10n.Get("Live in %@", BreakTimeline.Clock(remaining));
    }

    public static string BreakNowText(BreakStatus status)
    {
        if (status.SlideRemaining is not { } slide)
        {
            return status.NowTitle;
        }
        return status.NowTitle + " · " + L10n.Get("%@ left", BreakTimeline.Clock(slide));
    }

    /// The plan below the now line, said as what will happen.
    public string BreakPlanNote(BreakStatus status)
    {
        var length = BreakTimeline.Clock(Settings.BreakLengthSeconds);
        if (status.IsHalftime)
        {
            // With no ReturnAt, this halftime step only ends on Skip.
            return status.Timeline.ReturnAt is null
                ? L10n.Get("Waits for Skip, then the return countdown.")
                : L10n.Get("Moves to the return countdown when this runs out.");
        }
        return status.AutoReturn
            ? L10n.Get("Planned %@ · goes back to live by itself", length)
            : L10n.Get("Planned %@ · Back to Live when ready", length);
    }

    public static string BreakHoldHelp(BreakStatus status) => status.IsHeld
        ? L10n.Get("Let the countdown run again")
        : L10n.Get("Hold the countdown: what is playing keeps playing, the return waits");

    /// The natural (2) label: the card's own next action, not Hold/Skip.
    public string SkipHelp
    {
        get
        {
            if (Steps is not { } sequence)
            {
                return "";
            }
            // The steps are copied on every read, so the label follows the sequence as it stands
            // now.
            var steps = sequence.Steps.ToList();
            // The last step has no next one, so the label offers to resume play instead.
            HalftimeStep? next = sequence.Index + 1 < steps.Count ? steps[sequence.Index + 1] : null;
            return next is { } target
                ? L10n.Get("Go on to the %@ now", HalftimeStepInfo.DisplayName(target))
                : L10n.Get("Resume play now");
        }
    }

    public void Skip() => Flow?.SkipHalftimeStep();

    // ----- Commercial Break ---------------------------------------------

    public bool InBreak => Flow?.IsInBreak == true;

    public string BreakButton =>
        InBreak ? L10n.Get("Back to Live") : L10n.Get("Commercial Break");
    public string BreakCaption => L10n.Get("Commercial Break");
    public string BreakDetail => InBreak
        ? L10n.Get("On a break now")
        : L10n.Get("Sponsors and commercials while play stops");

    /// <summary>
    /// While a commercial plays in the corner, the break button does nothing. ToggleBreak checks
    /// this again before acting.
    /// </summary>
    public bool CanToggleBreak =>
        IsAttached && HasCommercialBreak && Flow?.IsCommercialInCorner != true;

    public void ToggleBreak()
    {
        if (!CanToggleBreak)
        {
            return;
        }
        // CanToggleBreak has already required IsAttached, so Flow is not null here.
        if (Flow!.IsInBreak)
        {
            Flow.EndBreak();
        }
        else
        {
            Flow.StartBreak();
        }
    }

    // ----- Commercial card ----------------------------------------------

    public bool IsPlayingCommercial => Flow?.IsPlayingCommercial == true;

    /// The setting's default shows as an offer; a click arms it for
    /// one commercial (Game Flow panel, Commercials mode).
    public bool ShowsLiveAfterThis =>
        IsPlayingCommercial && Flow is { IsCommercialInCorner: false, LiveAfterCurrent: false };

    public void LiveAfterThisCommercial() => Flow?.GoLiveAfterThisCommercial();

    public void SkipCommercial() => Flow?.SkipCommercial();

    // ----- Preview row --------------------------------------------------

    public GameFlowPreview? Preview => Flow?.Preview;

    public bool ShowsPreview => ShowsMore && Preview is not null;

    public string? PreviewName => Preview?.DisplayName;

    /// Take Preview takes the gate for a Final (settings.md §14
    /// screen 12: Take Preview needs confirmation for a FINAL).
    public GameFlowPress TakePreview()
    {
        if (Flow?.Preview is not { } preview)
        {
            return GameFlowPress.Unavailable;
        }
        // A previewed FINAL is not taken here. The caller confirms and then calls
        // ConfirmFinalFromPreview, which takes it. Any other preview is taken at once.
        if (preview.Kind == GameFlowPreviewKind.Card && preview.Card.Type == GameCardType.Final)
        {
            return GameFlowPress.NeedsFinalConfirmation;
        }
        Flow.TakePreview();
        return GameFlowPress.Done;
    }

    public void ConfirmFinalFromPreview() => Flow?.TakePreview();

    public void CancelPreview() => Flow?.CancelPreview();

    // ----- Settings -----------------------------------------------------

    public bool PreviewBeforeTake
    {
        get => Settings.PreviewBeforeTake;
        set => Edit(s => s.PreviewBeforeTake = value);
    }

    // ----- The summary line ---------------------------------------------

    /// The footer names the most urgent thing (window design §9.8):
    /// halftime beats a break beats a card beats play.
    public string Summary
    {
        get
        {
            // With no flow attached, the footer reads as in play.
            if (Flow is not { } flow)
            {
                return L10n.Get("In play");
            }
            // The checks run from the most urgent down, as the class comment above says. A running
            // halftime sequence hides a break, a preview or a card.
            if (flow.HalftimeSteps is { } sequence)
            {
                return L10n.Get("Halftime · %@", HalftimeStepInfo.ShortName(sequence.Step));
            }
            if (flow.IsInBreak)
            {
                return L10n.Get("Commercial break on program");
            }
            if (flow.Preview is { } preview)
            {
                return L10n.Get("%@ in preview", preview.DisplayName);
            }
            // Every card type other than Timeout and Halftime reads as Final.
            return flow.Card is { } card
                ? card.Type switch
                {
                    GameCardType.Timeout => L10n.Get("Timeout %@ on program", SideName(card.Side)),
                    GameCardType.Halftime => L10n.Get("Halftime on program"),
                    _ => L10n.Get("Final on program"),
                }
                : L10n.Get("In play");
        }
    }

    public double BreakLengthSeconds
    {
        get => Settings.BreakLengthSeconds;
        set => Edit(s => s.BreakLengthSeconds = Clamp(value, BreakLength));
    }

    public bool AutoReturn
    {
        get => Settings.AutoReturnAtBreakEnd;
        set => Edit(s => s.AutoReturnAtBreakEnd = value);
    }

    public bool HalftimeAsSteps
    {
        get => Settings.HalftimeAsSteps;
        set => Edit(s => s.HalftimeAsSteps = value);
    }

    public double HalftimeCardSeconds
    {
        get => Settings.HalftimeCardSeconds;
        set => Edit(s => s.HalftimeCardSeconds = Clamp(value, HalftimeCard));
    }

    public double HalftimeSponsorSeconds
    {
        get => Settings.HalftimeSponsorSeconds;
        set => Edit(s => s.HalftimeSponsorSeconds = Clamp(value, HalftimeSponsors));
    }

    public double HalftimeReturnSeconds
    {
        get => Settings.HalftimeReturnSeconds;
        set => Edit(s => s.HalftimeReturnSeconds = Clamp(value, HalftimeReturn));
    }

    /// The slider's own title carries the order of the two when both
    /// occupy it (window design §9.5's one decision): with the
    /// Commercial Break the sponsors come first, without it halftime
    /// is the card and the return.
    public string SponsorsSliderTitle => HasCommercialBreak
        ? L10n.Get("Sponsors and commercials")
        : L10n.Get("Halftime length");

    public static readonly (double Min, double Max, double Step) BreakLength = (30, 900, 5);
    public static readonly (double Min, double Max, double Step) HalftimeCard = (0, 120, 5);
    public static readonly (double Min, double Max, double Step) HalftimeSponsors = (0, 1800, 30);
    public static readonly (double Min, double Max, double Step) HalftimeReturn = (0, 120, 5);

    /// "1:30" and "5 s" both read through this; the sliders show the
    /// same clock the countdowns do.
    public static string Clock(double seconds) => ScoreboardController.ClockText(seconds) ?? "0:00";

    /// <summary>
    /// Snaps to the slider's step first, then clamps to the range. With BreakLength (30, 900, 5),
    /// 47 becomes 45, 10 becomes 30 and 1000 becomes 900. Math.Round rounds halves to even by
    /// default, so 32.5 gives 30 and 37.5 gives 40. Every Min here is a multiple of its Step, so a
    /// clamped value still sits on the step grid.
    /// </summary>
    static double Clamp(double value, (double Min, double Max, double Step) range) =>
        Math.Clamp(Math.Round(value / range.Step) * range.Step, range.Min, range.Max);

    void Edit(Action<SportsGameFlowSettings> change)
    {
        // The setting changes before the studio is told, so SportsSettingsChanged sees the new
        // value. The change is made on the studio's own settings object, read fresh on each
        // access.
        change(Settings);
        _studio.SportsSettingsChanged();
    }
}
