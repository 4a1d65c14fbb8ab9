using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>Backs the Sports pane in Settings — INSTANT REPLAY.</summary>
public sealed class SportsSettingsViewModel
{
    /// <summary>
    /// Enum.GetValues orders by underlying value, so the groups appear in that order.
    /// </summary>
    public IReadOnlyList<SportsSettingsGroup> Groups { get; } = Enum.GetValues<SportsSettingsGroup>();
    public IReadOnlyList<ReplayIndicatorMode> IndicatorModes { get; } = Enum.GetValues<ReplayIndicatorMode>();
    public IReadOnlyList<PlayReviewRuleSet> RuleSets { get; } = Enum.GetValues<PlayReviewRuleSet>();
    public const string GroupPreference = "settings.sportsGroup";

    /// <summary>Lists the serial ports the machine sees now — supplied by the app, which owns the UI thread both read on.</summary>
    public Func<IReadOnlyList<string>> AvailableSerialPorts { get; set; } = () => Array.Empty<string>();

    /// <summary>
    /// The discard arm covers Clean Feed and any group not listed. A newly added group reads as
    /// Clean Feed until it is given its own title here.
    /// </summary>
    public static string Title(SportsSettingsGroup g) => L10n.Get(g switch
    {
        SportsSettingsGroup.InstantReplay => "Instant Replay",
        SportsSettingsGroup.ReplayLook => "Replay Look",
        SportsSettingsGroup.PlayReview => "Play Review",
        SportsSettingsGroup.Scoreboard => "Scoreboard",
        SportsSettingsGroup.BoardReaders => "Board Readers",
        SportsSettingsGroup.MultiView => "Multi-View",
        SportsSettingsGroup.GameCards => "Game Cards",
        SportsSettingsGroup.CameraAutomation => "Camera Automation",
        SportsSettingsGroup.CrowdAndPads => "Crowd and Sound Pads",
        SportsSettingsGroup.Commentary => "Commentary",
        _ => "Clean Feed",
    });

    /// <summary>
    /// Play Review, Board Readers, Camera Automation, Crowd and Pads, and any new group all share
    /// the fallback glyph.
    /// </summary>
    public static string Glyph(SportsSettingsGroup g) => g switch
    {
        SportsSettingsGroup.InstantReplay => "\uE7A7",
        SportsSettingsGroup.ReplayLook => "\uE714",
        SportsSettingsGroup.Scoreboard => "\uE7C8",
        SportsSettingsGroup.MultiView => "\uF0E2",
        SportsSettingsGroup.GameCards => "\uE8A1",
        SportsSettingsGroup.Commentary => "\uE7F6",
        _ => "\uE9A9",
    };

    /// <summary>The section kept from the last launch.</summary>
    public SportsSettingsGroup Selected
    {
        // A missing or unrecognised stored name falls back to Instant Replay. Enum.TryParse also
        // accepts a number string.
        get => Enum.TryParse(
            _studio.Preferences.GetString(GroupPreference), out SportsSettingsGroup s)
            ? s : SportsSettingsGroup.InstantReplay;
        // The group is stored by member name. Renaming a member loses the stored choice, which
        // then falls back to Instant Replay.
        set => _studio.Preferences.SetString(GroupPreference, value.ToString());
    }

    public SportsSettingsViewModel(Studio studio) { _studio = studio; }
    private readonly Studio _studio;
    private SportsReplaySettings Replay => _studio.SportsReplaySettings;
    private SportsScoreboardSettings Board => _studio.SportsScoreboardSettings;
    private SportsGameFlowSettings Flow => _studio.SportsGameFlowSettings;
    private SportsCommentarySettings Commentary => _studio.SportsCommentarySettings;
    private SportsCleanFeedSettings Clean => _studio.SportsCleanFeedSettings;
    private SportsMultiStripSettings Strips => _studio.SportsMultiStripSettings;

    /// <summary>Setting a value writes settings.json and tells the live controller.</summary>
    private void Edit(Action change, bool resyncReplay = false)
    {
        // The change is applied first and then saved and announced. That way the controllers only
        // ever see the new value. Any edit is saved even when the lambda ends up doing nothing.
        change();
        _studio.SportsSettingsChanged();
        // Only runs for settings the replay engine must pick up at once. When no replay controller
        // exists, the resync is skipped, but the save above has already happened.
        if (resyncReplay) _studio.SportsReplay?.Sync(null);
    }

    /// <summary>
    /// Math.Clamp throws ArgumentException when lo is above hi, so every range passed here must
    /// have Min no greater than Max.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) => Math.Clamp(v, lo, hi);

    // -- REPLAY --------------------------------------------------------------

    /// <summary>Off leaves every camera recording flat out, as before.</summary>
    public bool ReplayEnabled
    {
        get => Replay.IsEnabled;
        set => Edit(() => Replay.IsEnabled = value, resyncReplay: true);
    }

    /// <summary>Whole seconds, the field only taking digits.</summary>
    public double BufferSeconds
    {
        get => Replay.BufferSeconds;
        // Math.Round rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14. The result is
        // then clamped to the buffer range.
        set => Edit(() => Replay.BufferSeconds = Clamp(Math.Round(value),
            SportsReplaySettings.BufferRange.Min, SportsReplaySettings.BufferRange.Max), resyncReplay: true);
    }

    /// <summary>Tenths of a second, the smallest step the field takes.</summary>
    public double KeyframeSeconds
    {
        get => Replay.KeyframeSeconds;
        set => Edit(() => Replay.KeyframeSeconds = Clamp(value,
            SportsReplaySettings.KeyframeRange.Min, SportsReplaySettings.KeyframeRange.Max), resyncReplay: true);
    }

    /// <summary>Where replays and their proxies are written — null follows the project.</summary>
    public string? ReplaysFolder => Replay.ReplaysFolderPath;
    public void ChooseReplaysFolder(string path) => Edit(() => Replay.ReplaysFolderPath = path);
    public void ClearReplaysFolder() => Edit(() => Replay.ReplaysFolderPath = null);

    /// <summary>Nudged a little at a time, like every other setting, so the stepper just fires.</summary>
    public double SlowMotionRate
    {
        get => Replay.SlowMotionRate;
        // Snaps to steps of 0.05. For example, 0.37 / 0.05 = 7.4, which rounds to 7, giving 0.35.
        set => Edit(() => Replay.SlowMotionRate = Clamp(Math.Round(value / 0.05) * 0.05,
            SportsReplaySettings.SlowMotionRange.Min, SportsReplaySettings.SlowMotionRange.Max));
    }

    public double CrowdVolume
    {
        get => Replay.CrowdVolume;
        set => Edit(() => Replay.CrowdVolume = Clamp(value, 0, 1));
    }

    public int AngleCount
    {
        get => Replay.AngleCount;
        set => Edit(() => Replay.AngleCount = Math.Clamp(value,
            SportsReplaySettings.AngleRange.Min, SportsReplaySettings.AngleRange.Max));
    }

    public double ScrubSecondsPerTurn
    {
        get => Replay.ScrubSecondsPerTurn;
        // Snaps to half seconds. For example, 2.3 / 0.5 = 4.6, which rounds to 5, giving 2.5. The
        // floor of 0.5 means zero is never stored.
        set => Edit(() => Replay.ScrubSecondsPerTurn = Clamp(Math.Round(value / 0.5) * 0.5, 0.5, 10));
    }

    public double PaneRefreshSeconds
    {
        get => Replay.PaneRefreshSeconds;
        set => Edit(() => Replay.PaneRefreshSeconds = Clamp(value, 0.1, 2));
    }

    public bool MarkStartOnMachineStart
    {
        get => Replay.MarkStartOnMachineStart;
        set => Edit(() => Replay.MarkStartOnMachineStart = value);
    }

    public bool MarkEndOnLamp
    {
        get => Replay.MarkEndOnLamp;
        set => Edit(() => Replay.MarkEndOnLamp = value);
    }

    public bool MarkEndOnClockStop
    {
        get => Replay.MarkEndOnClockStop;
        set => Edit(() => Replay.MarkEndOnClockStop = value);
    }

    public double PhoneSeconds
    {
        get => Replay.PhoneSlowMotionSeconds;
        // Whole seconds from 1 to 10.
        set => Edit(() => Replay.PhoneSlowMotionSeconds = Clamp(Math.Round(value), 1, 10));
    }

    public static readonly int[] PhoneFrameRates = { 60, 120, 240 };

    public int PhoneFrameRate
    {
        get => Replay.PhoneSlowMotionFPS;
        // A rate not in the list becomes 120 rather than the nearest one. Both 100 and 200 are
        // stored as 120.
        set => Edit(() => Replay.PhoneSlowMotionFPS = PhoneFrameRates.Contains(value) ? value : 120);
    }

    public double PhoneWaitSeconds
    {
        get => Replay.PhoneSlowMotionWaitSeconds;
        // Snaps to steps of 5 and never goes below 5. For example, 12 gives 2.4, which rounds to
        // 2, giving 10. An input of 2 rounds to 0 and is clamped to 5.
        set => Edit(() => Replay.PhoneSlowMotionWaitSeconds = Clamp(Math.Round(value / 5) * 5, 5, 60));
    }

    /// <summary>
    /// Which sport the window panel is editing, kept apart from the settings so
    /// tapping between fencing and soccer does not first change the project.
    /// Starts on the current sport, moves to match the next scorebug the operator picks.
    /// </summary>
    public SportKind WindowSport { get; set; }

    /// <summary>Put the panel back onto the project's sport when the pane opens.</summary>
    public void SyncWindowSport() => WindowSport = Board.Sport;

    /// <summary>
    /// Resolved again on every read from WindowSport, so it follows whichever sport the panel is
    /// on.
    /// </summary>
    public ReplayMarkWindow Window => Replay.MarkWindow(WindowSport);

    public double BeforeStart
    {
        get => Window.BeforeStart;
        set => SetWindow(w => w.BeforeStart = value);
    }

    public double BeforeEnd
    {
        get => Window.BeforeEnd;
        set => SetWindow(w => w.BeforeEnd = value);
    }

    public double AfterEnd
    {
        get => Window.AfterEnd;
        set => SetWindow(w => w.AfterEnd = value);
    }

    /// <summary>Saved as one window, a copy of the current one with the change applied.</summary>
    private void SetWindow(Action<ReplayMarkWindow> change)
    {
        // The edit lands on a new instance, never on the one Window returned. AfterStart is
        // carried over unchanged because no property here edits it.
        var w = new ReplayMarkWindow(Window.BeforeStart, Window.AfterStart, Window.BeforeEnd, Window.AfterEnd);
        change(w);
        // The window is stored under WindowSport, not the project's sport. Editing another sport's
        // window leaves the running sport's window as it was.
        Edit(() => Replay.SetMarkWindow(w, WindowSport));
    }

    public string ResetWindowTitle => L10n.Get("Reset %@ to Defaults", SportKindInfo.DisplayName(WindowSport));

    /// <summary>
    /// Replaces the whole window, AfterStart included, with that sport's defaults.
    /// </summary>
    public void ResetWindow() => Edit(() => Replay.SetMarkWindow(ReplayMarkWindow.Defaults(WindowSport), WindowSport));

    // -- How the operator tells it is a replay -------------------------

    public ReplayIndicatorMode IndicatorMode
    {
        get => Replay.IndicatorMode;
        set => Edit(() => Replay.IndicatorMode = value);
    }

    public string IndicatorText
    {
        get => Replay.IndicatorText;
        set => Edit(() => Replay.IndicatorText = value);
    }

    public string IndicatorColor
    {
        get => Replay.IndicatorColorHex;
        set => Edit(() => Replay.IndicatorColorHex = value);
    }

    public ScorebugCorner IndicatorCorner
    {
        get => Replay.IndicatorCorner;
        set => Edit(() => Replay.IndicatorCorner = value);
    }

    public double IndicatorWidth
    {
        get => Replay.IndicatorWidthFraction;
        set => Edit(() => Replay.IndicatorWidthFraction = Clamp(value, 0.05, 0.5));
    }

    public string IndicatorImage
    {
        get => Replay.IndicatorImagePath;
        set => Edit(() => Replay.IndicatorImagePath = value);
    }

    public string IndicatorAnimation
    {
        get => Replay.IndicatorAnimationPath;
        set => Edit(() => Replay.IndicatorAnimationPath = value);
    }

    public string IntroClip
    {
        get => Replay.IntroClipPath;
        set => Edit(() => Replay.IntroClipPath = value);
    }

    public string OutroClip
    {
        get => Replay.OutroClipPath;
        set => Edit(() => Replay.OutroClipPath = value);
    }

    // -- SCOREBOARD -----------------------------------------------------------
    // The Sports tab: the sport, the team colours, and where the bug sits.

    public IReadOnlyList<SportKind> Sports => SportDefinition.AllSports;

    public SportKind Sport
    {
        get => Board.Sport;
        // This setter does not go through Edit. The sport change is left to SportsEvents.SetSport,
        // and picking the sport already in use does nothing at all.
        set { if (value != Board.Sport) _studio.SportsEvents.SetSport(value); }
    }

    public ScorebugStyle Style
    {
        get => Board.Style;
        set => Edit(() =>
        {
            Board.Style = value;
            // Picking a style by hand clears any custom design, so the chosen style is what shows.
            Board.CustomDesignID = null; // A hand change leaves any custom design
        });
    }

    public ScorebugCorner Corner
    {
        get => Board.Corner;
        set => Edit(() => Board.Corner = value);
    }

    public double Width
    {
        get => Board.WidthFraction;
        set => Edit(() => Board.WidthFraction = Clamp(value,
            SportsScoreboardSettings.WidthRange.Min, SportsScoreboardSettings.WidthRange.Max));
    }

    public double LampHoldSeconds
    {
        get => Board.LampHoldSeconds;
        set => Edit(() => Board.LampHoldSeconds = Clamp(value,
            SportsScoreboardSettings.HoldRange.Min, SportsScoreboardSettings.HoldRange.Max));
    }

    public double ReplayAfterLampSeconds
    {
        get => Board.ReplayAfterLampSeconds;
        set => Edit(() => Board.ReplayAfterLampSeconds = Clamp(value,
            SportsScoreboardSettings.HoldRange.Min, SportsScoreboardSettings.HoldRange.Max));
    }

    public double ScoreFlashSeconds
    {
        get => Board.ScoreFlashSeconds;
        set => Edit(() => Board.ScoreFlashSeconds = Clamp(value,
            SportsScoreboardSettings.FlashRange.Min, SportsScoreboardSettings.FlashRange.Max));
    }

    public double ShotClockFull
    {
        get => Board.ShotClockFullSeconds;
        set => Edit(() => Board.ShotClockFullSeconds = Clamp(Math.Round(value), 5, 60));
    }

    public double ShotClockShort
    {
        get => Board.ShotClockShortSeconds;
        set => Edit(() => Board.ShotClockShortSeconds = Clamp(Math.Round(value), 5, 60));
    }

    public double PlayerGraphicSeconds
    {
        get => Board.PlayerGraphicSeconds;
        set => Edit(() => Board.PlayerGraphicSeconds = Clamp(value,
            SportsScoreboardSettings.GraphicRange.Min, SportsScoreboardSettings.GraphicRange.Max));
    }

    public double PlayerGraphicFade
    {
        get => Board.PlayerGraphicFadeSeconds;
        set => Edit(() => Board.PlayerGraphicFadeSeconds = Clamp(value,
            SportsScoreboardSettings.FadeRange.Min, SportsScoreboardSettings.FadeRange.Max));
    }

    /// <summary>The matches for the running sport, in the order the operator set them.</summary>
    public IReadOnlyList<SportsTeam> Teams =>
        _studio.SportsTeams.Library.Teams.Where(t => t.Sport == Board.Sport).ToList();

    public Guid? FirstTeam => Board.FirstTeamID;
    public Guid? SecondTeam => Board.SecondTeamID;

    /// <summary>
    /// The id may be null, and Assign receives it as given.
    /// </summary>
    public void AssignTeam(ScoreSide side, Guid? id)
        => Edit(() => _studio.SportsTeams.Assign(id, side));

    /// <summary>Trimmed, then made upper case to suit the bug and the match feed.</summary>
    public string FirstShortName
    {
        get => Board.FirstShortName;
        set => Edit(() => Board.FirstShortName = Short(value, "HOME"));
    }

    public string SecondShortName
    {
        get => Board.SecondShortName;
        set => Edit(() => Board.SecondShortName = Short(value, "AWAY"));
    }

    public string FirstColor
    {
        get => Board.FirstColorHex;
        set => Edit(() => Board.FirstColorHex = value);
    }

    public string SecondColor
    {
        get => Board.SecondColorHex;
        set => Edit(() => Board.SecondColorHex = value);
    }

    /// <summary>
    /// The text is trimmed first and then cut to 15 characters. Blank input uses the fallback,
    /// anything else is upper-cased. For example, "  Lions  " becomes "LIONS", and "   " becomes
    /// "HOME".
    /// </summary>
    private static string Short(string v, string fallback)
    {
        var s = v.Trim();
        if (s.Length > 15) s = s.Substring(0, 15);
        return s.Length == 0 ? fallback : s.ToUpperInvariant();
    }

    // -- MULTI-VIEW -----------------------------------------------------------
    // Sports tab: the tiles of the grid and the delay behind each angle.

    public IReadOnlyList<SportsStrip> Views => Strips.Strips;

    /// <summary>A new view, named for its place in the list.</summary>
    public SportsStrip AddView()
    {
        // The number is the count before adding, plus one. After a removal, names can repeat:
        // removing View 2 of three means the next view is View 3 again.
        var strip = new SportsStrip(L10n.Get("View %@", (Strips.Strips.Count + 1).ToString()), "");
        Edit(() => Strips.Strips.Add(strip));
        return strip;
    }

    /// <summary>
    /// An unknown id removes nothing, but the list is still saved.
    /// </summary>
    public void RemoveView(Guid id) => Edit(() => Strips.Strips.RemoveAll(s => s.Id == id));

    public void RenameView(Guid id, string name) => Edit(() =>
    {
        var s = Strips.Strips.FirstOrDefault(x => x.Id == id);
        // A blank or whitespace-only name leaves the old name. Anything else is stored trimmed.
        if (s != null && name.Trim().Length > 0) s.Name = name.Trim();
    });

    public void SetViewPiste(Guid id, string piste) => Edit(() =>
    {
        var s = Strips.Strips.FirstOrDefault(x => x.Id == id);
        // Unlike the name, the piste may be set to blank.
        if (s != null) s.Piste = piste.Trim();
    });

    public void SetViewCamera(Guid id, Guid? camera) => Edit(() =>
    {
        var s = Strips.Strips.FirstOrDefault(x => x.Id == id);
        if (s != null) s.CameraID = camera;
    });

    public double ZoomSeconds
    {
        get => Strips.ZoomSeconds;
        set => Edit(() => Strips.ZoomSeconds = Clamp(value,
            SportsMultiStripSettings.ZoomRange.Min, SportsMultiStripSettings.ZoomRange.Max));
    }

    /// <summary>Each tile taken from its own scorebug draw rather than one geometric layout.</summary>
    public bool TileScorebugs
    {
        get => Strips.ShowTileScorebugs;
        set => Edit(() => Strips.ShowTileScorebugs = value);
    }

    /// <summary>On, the voices follow the tile under the operator's pointer; off, they follow the sport.</summary>
    public bool AudioFollowsTile
    {
        get => Strips.AudioFollowsTile;
        set => Edit(() => Strips.AudioFollowsTile = value);
    }

    public double ReadyWaitSeconds
    {
        get => Strips.ReadyWaitSeconds;
        set => Edit(() => Strips.ReadyWaitSeconds = Clamp(value,
            SportsMultiStripSettings.ReadyWaitRange.Min, SportsMultiStripSettings.ReadyWaitRange.Max));
    }

    public double BudgetShare
    {
        get => Strips.FrameBudgetShare;
        set => Edit(() => Strips.FrameBudgetShare = Clamp(value,
            SportsMultiStripSettings.BudgetShareRange.Min, SportsMultiStripSettings.BudgetShareRange.Max));
    }

    /// <summary>
    /// Null until the strips controller has measured a ceiling.
    /// </summary>
    public string MeasuredLine => _studio.SportsStrips.MeasuredCeiling is int n
        ? L10n.Get("Measured on this Mac: up to %lld views.", n)
        : L10n.Get("Measured once the grid is first on program.");

    // -- GAME FLOW ------------------------------------------------------------
    // Generated timeout cards and two-part sport timing.

    public double TimeoutCardSeconds
    {
        get => Flow.TimeoutCardSeconds;
        set => Edit(() => Flow.TimeoutCardSeconds = Clamp(value,
            SportsGameFlowSettings.CardRange.Min, SportsGameFlowSettings.CardRange.Max));
    }

    public double CardFadeSeconds
    {
        get => Flow.CardFadeSeconds;
        set => Edit(() => Flow.CardFadeSeconds = Clamp(value,
            SportsGameFlowSettings.FadeRange.Min, SportsGameFlowSettings.FadeRange.Max));
    }

    public bool PresentedBy
    {
        get => Flow.PresentedByOnCards;
        set => Edit(() => Flow.PresentedByOnCards = value);
    }

    public ScorebugCorner? TimeoutCorner
    {
        get => Flow.TimeoutCardCorner;
        set => Edit(() => Flow.TimeoutCardCorner = value);
    }

    public bool PreviewBeforeTake
    {
        get => Flow.PreviewBeforeTake;
        set => Edit(() => Flow.PreviewBeforeTake = value);
    }

    /// <summary>The DSJ pucks, driven from here as well as the board editor.</summary>
    public SportsGameFlowViewModel Timing => new(_studio, null, null);

    // --- COMMENTARY — INSTANT REPLAY ---------------------------------

    public bool GuestVoicesInProgram
    {
        get => Commentary.GuestVoicesInProgram;
        set => Edit(() => Commentary.GuestVoicesInProgram = value);
    }

    public bool SendReturnFeed
    {
        get => Commentary.SendReturnFeed;
        set => Edit(() => Commentary.SendReturnFeed = value);
    }

    /// <summary>
    /// The booth monitor's virtual-cable device — nothing by default, since the
    /// cables a mixer speaks are the venue's choice (task.md, "Commentary").
    /// </summary>
    public string? BoothOutput
    {
        get => Commentary.BoothOutputName;
        set => Edit(() => Commentary.BoothOutputName = value);
    }

    public double BoothLevel
    {
        get => Commentary.BoothProgramLevel;
        set => Edit(() => Commentary.BoothProgramLevel = Clamp(value, 0, 1));
    }

    public string? TalkbackInput
    {
        get => Commentary.TalkbackInputName;
        set => Edit(() => Commentary.TalkbackInputName = value);
    }

    public double TalkbackLevel
    {
        get => Commentary.TalkbackLevel;
        set => Edit(() => Commentary.TalkbackLevel = Clamp(value, 0, 1));
    }

    public double TalkbackDuckDB
    {
        get => Commentary.TalkbackDuckDB;
        set => Edit(() => Commentary.TalkbackDuckDB = Clamp(value,
            SportsCommentarySettings.DuckRange.Min, SportsCommentarySettings.DuckRange.Max));
    }

    public bool TalkbackToRemote
    {
        get => Commentary.TalkbackToRemote;
        set => Edit(() => Commentary.TalkbackToRemote = value);
    }

    /// <summary>
    /// The audio for the commentators, with no overlays, for a separate remote commentary wall
    /// at another site.
    /// </summary>
    public bool CleanNdi
    {
        get => Clean.NdiEnabled;
        set => Edit(() => Clean.NdiEnabled = value);
    }

    /// <summary>The name Clean Feed appears under on the other Macs on the network.</summary>
    public string CleanNdiName
    {
        get => Clean.NdiName;
        // A blank name falls back to the default name instead of being stored empty.
        set => Edit(() => Clean.NdiName = value.Trim().Length > 0 ? value.Trim() : "PelvaLia Clean");
    }

    /// <summary>
    /// Records every clean feed to its own file as it arrives, independent of the project,
    /// which a commentator's machine is not running.
    /// </summary>
    public bool CleanRecord
    {
        get => Clean.RecordEnabled;
        set => Edit(() => Clean.RecordEnabled = value);
    }

    // --- PLAY REVIEW ------------------------------------------

    private PlayReviewSettings Review => _studio.SportsReviewSettings;

    public PlayReviewRuleSet ReviewRuleSet
    {
        get => Review.RuleSet;
        set => Edit(() => Review.RuleSet = value);
    }

    public SportKind ScoreboardSport => Board.Sport;

    /// <summary>
    /// The choice's name, naming what Automatic would follow — this sport's own
    /// rules are the point, so the grouping has to say so to the
    /// person reading it (task.md, Sports, Play Review).
    /// </summary>
    public string RuleSetName(PlayReviewRuleSet set) => set == PlayReviewRuleSet.Automatic
        ? L10n.Get("Follow the Sport (%@)",
            PlayReviewRuleSetInfo.DisplayName(PlayReviewRuleSetInfo.Resolved(
                PlayReviewRuleSet.Automatic, Board.Sport)))
        : PlayReviewRuleSetInfo.DisplayName(set);

    /// <summary>The rules in force, resolved from the choice and the sport.</summary>
    private PlayReviewRules Rules => PlayReviewRules.For(Review.RuleSet, Board.Sport, Review.Custom);

    /// <summary>Custom is editable, so its numbers are the operator's own.</summary>
    public bool IsCustomRules =>
        PlayReviewRuleSetInfo.Resolved(Review.RuleSet, Board.Sport) == PlayReviewRuleSet.Custom;

    /// <summary>
    /// The rules written out, since the same menu tells a team how often they
    /// may ask and an operator what a ruling means — and those two are not the
    /// same question.
    /// </summary>
    public string RulesSummary
    {
        get
        {
            var rules = Rules;
            var rulings = string.Join(", ", rules.Rulings.Select(r => r.Title));
            // Without team challenges, no challenge terms are listed, only the rulings.
            if (!rules.HasTeamChallenges)
                return L10n.Get("Only the officials review; teams cannot challenge. Rulings: %@.", rulings);
            // For example, two per team with challenges kept when won reads: "Challenges: 2 per
            // team, kept when won. Rulings: …".
            var parts = new List<string> { L10n.Get("%lld per team", rules.TeamChallenges) };
            if (rules.BonusWhenAllWon > 0) parts.Add(L10n.Get("one more when all are won"));
            if (rules.KeepChallengeWhenWon) parts.Add(L10n.Get("kept when won"));
            if (rules.MaxChallenges is int cap) parts.Add(L10n.Get("at most %lld", cap));
            if (rules.LostChallengeCostsTimeout) parts.Add(L10n.Get("a lost one costs a timeout"));
            return L10n.Get("Challenges: %@. Rulings: %@.", string.Join(", ", parts), rulings);
        }
    }

    public int ChallengesPerTeam
    {
        get => Review.Custom.ChallengesPerTeam;
        // From 0 to 10. This always writes the custom rules, whichever rule set is in force.
        set => Edit(() => Review.Custom.ChallengesPerTeam = Math.Clamp(value, 0, 10));
    }

    public bool KeepChallengeWhenWon
    {
        get => Review.Custom.KeepChallengeWhenWon;
        set => Edit(() => Review.Custom.KeepChallengeWhenWon = value);
    }

    public IReadOnlyList<PlayReviewRuling> CustomRulings => Review.Custom.Rulings;
    public void RenameRuling(int index, string title) => Edit(() =>
    {
        // An index out of range changes nothing, but the rulings are still saved.
        if (index >= 0 && index < Review.Custom.Rulings.Count) Review.Custom.Rulings[index].Title = title;
    });
    public void SetRulingOutcome(int index, PlayReviewOutcome outcome) => Edit(() =>
    {
        if (index >= 0 && index < Review.Custom.Rulings.Count)
            Review.Custom.Rulings[index].Outcome = outcome;
    });
    // Never the last one, since a list with nothing in it has nothing to offer.
    public bool CanRemoveRuling => Review.Custom.Rulings.Count > 1;
    public void RemoveRuling(int index) => Edit(() =>
    {
        // Checks the count again so the last ruling stays, even if the caller ignores
        // CanRemoveRuling.
        if (Review.Custom.Rulings.Count > 1 && index >= 0 && index < Review.Custom.Rulings.Count)
            Review.Custom.Rulings.RemoveAt(index);
    });
    /// <summary>
    /// The id is a new GUID in upper case. A new ruling starts as Upheld.
    /// </summary>
    public void AddRuling() => Edit(() => Review.Custom.Rulings.Add(
        new PlayReviewRuling(Guid.NewGuid().ToString().ToUpperInvariant(), L10n.Get("New Ruling"), PlayReviewOutcome.Upheld)));

    // -- THE OFFICIAL'S SCREEN ---------------------------------------

    public bool ReviewClockOnAir
    {
        get => Review.ClockOnAir;
        set => Edit(() => Review.ClockOnAir = value);
    }

    public string ReviewBugText
    {
        get => Review.BugText;
        set => Edit(() => Review.BugText = value);
    }

    /// <summary>Rounded to the 15 seconds a review is run on, clamped to what is allowed.</summary>
    public double ReviewClockSeconds
    {
        get => Review.ClockSeconds;
        // Snaps to steps of 15 seconds. For example, 100 / 15 = 6.67, which rounds to 7, giving
        // 105. The result is then clamped.
        set => Edit(() => Review.ClockSeconds = Math.Clamp(Math.Round(value / 15) * 15,
            PlayReviewSettings.ClockRange.Min, PlayReviewSettings.ClockRange.Max));
    }

    /// <summary>Minutes and seconds, so the setting reads as a clock rather than a count of seconds.</summary>
    public static string ClockText(double seconds) => PlayReviewClock.Text(seconds);

    /// <summary>How long the ruling holds the screen before the normal going-live.</summary>
    public double RulingOnAirSeconds
    {
        get => Review.RulingOnAirSeconds;
        set => Edit(() => Review.RulingOnAirSeconds = Math.Clamp(Math.Round(value),
            PlayReviewSettings.RulingRange.Min, PlayReviewSettings.RulingRange.Max));
    }

    public double ReviewPreRollSeconds
    {
        get => Review.PreRollSeconds;
        set => Edit(() => Review.PreRollSeconds = Math.Clamp(Math.Round(value / 0.5) * 0.5,
            PlayReviewSettings.PreRollRange.Min, PlayReviewSettings.PreRollRange.Max));
    }

    public double ReviewLookbackSeconds
    {
        get => Review.LookbackSeconds;
        set => Edit(() => Review.LookbackSeconds = Math.Clamp(Math.Round(value),
            PlayReviewSettings.LookbackRange.Min, PlayReviewSettings.LookbackRange.Max));
    }

    public int ReviewAngles
    {
        get => Review.MaxAngles;
        set => Edit(() => Review.MaxAngles = Math.Clamp(value,
            PlayReviewSettings.AnglesRange.Min, PlayReviewSettings.AnglesRange.Max));
    }

    public int ProxyLongSide
    {
        get => Review.ProxyLongSide;
        // A size not in the list becomes 960 rather than the nearest size.
        set => Edit(() => Review.ProxyLongSide = PictureSizes.Contains(value) ? value : 960);
    }

    public static readonly int[] PictureSizes = { 640, 960, 1280, 1920 };

    /// <summary>
    /// The lookup key is built for each size, so "1280 wide" is its own string.
    /// </summary>
    public static string PictureSizeName(int size) => L10n.Get($"{size} wide");

    /// <summary>Divided, not multiplied, the way the bytes are counted.</summary>
    public double ProxyBudgetMB
    {
        get => Review.ProxyBudgetMB;
        set => Edit(() => Review.ProxyBudgetMB = Math.Clamp(Math.Round(value),
            PlayReviewSettings.BudgetRange.Min, PlayReviewSettings.BudgetRange.Max));
    }

    public double ProxyKeyframeSeconds
    {
        get => Review.ProxyKeyframeSeconds;
        set => Edit(() => Review.ProxyKeyframeSeconds = Math.Clamp(Math.Round(value / 0.05) * 0.05,
            PlayReviewSettings.KeyframeRange.Min, PlayReviewSettings.KeyframeRange.Max));
    }

    public double ChunkKB
    {
        get => Review.ChunkKB;
        // Snaps to steps of 256 and is stored as a whole number. For example, 700 / 256 = 2.73,
        // which rounds to 3, giving 768.
        set => Edit(() => Review.ChunkKB = (int)Math.Clamp(Math.Round(value / 256) * 256, PlayReviewSettings.ChunkRange.Min, PlayReviewSettings.ChunkRange.Max));
    }

    public double StateReportSeconds
    {
        get => Review.StateReportSeconds;
        // Snaps to hundredths of a second, then clamped.
        set => Edit(() => Review.StateReportSeconds = Math.Clamp(Math.Round(value / 0.01) * 0.01, PlayReviewSettings.ReportRange.Min,
            PlayReviewSettings.ReportRange.Max));
    }

    public double QuietSeconds
    {
        get => Review.QuietSeconds;
        set => Edit(() => Review.QuietSeconds = Math.Clamp(Math.Round(value),
            PlayReviewSettings.QuietRange.Min, PlayReviewSettings.QuietRange.Max));
    }

    // -- recognition ------------------------------------------

    /// <summary>
    /// Whether the scoring machine's stream drives the clock and lamps any more. Started only
    /// when this is on, so a fencing venue running no machine opens nothing.
    /// </summary>
    public bool MachineEnabled
    {
        get => Board.CyranoEnabled;
        set => Edit(() => Board.CyranoEnabled = value);
    }

    public string MachineHost
    {
        get => Board.CyranoHost;
        // Surrounding spaces are trimmed away before the host is stored.
        set => Edit(() => Board.CyranoHost = value.Trim());
    }

    public string MachinePiste
    {
        get => Board.CyranoPiste;
        set => Edit(() => Board.CyranoPiste = value.Trim());
    }

    /// <summary>Clamped, so a stray keystroke never asks the timer to listen on a port nothing can use.</summary>
    public int MachinePort
    {
        get => Board.CyranoPort;
        // An input of 0 is stored as 1, and anything above 65535 is stored as 65535.
        set => Edit(() => Board.CyranoPort = Math.Clamp(value, 1, 65535));
    }

    /// <summary>A PING is guessed if no REPONSE arrives in this long.</summary>
    public double HelloSeconds
    {
        get => Board.CyranoHelloSeconds;
        set => Edit(() => Board.CyranoHelloSeconds = Clamp(Math.Round(value),
            SportsScoreboardSettings.HelloRange.Min, SportsScoreboardSettings.HelloRange.Max));
    }

    public static (double Min, double Max) HelloRange => SportsScoreboardSettings.HelloRange;

    /// <summary>What the link is doing, and when it was last heard from.</summary>
    public string MachineStatus => _studio.SportsMachines.MachineStatus;

    /// <summary>
    /// Null until a message has arrived. ToLocalTime treats an Unspecified time as UTC. "T" is the
    /// long time pattern of the current culture.
    /// </summary>
    public string? LastHeardLine => _studio.SportsMachines.LastMachineMessageAt is DateTime at
        ? L10n.Get("Last heard %@", at.ToLocalTime().ToString("T", System.Globalization.CultureInfo.CurrentCulture))
        : null;

    public string? SerialPort
    {
        get => Board.SerialPort;
        set => Edit(() => Board.SerialPort = value);
    }

    public int SerialBaud
    {
        get => Board.SerialBaud;
        // The baud rate is kept between 300 and 4,000,000.
        set => Edit(() => Board.SerialBaud = Math.Clamp(value, 300, 4_000_000));
    }

    /// <summary>
    /// Connects to the port above and captures to a file. Everything between here and the
    /// file already exists: the reassembler cuts the stream at each frame, the decoders decide
    /// on every one, and the controller drives the clock. What was missing was anything that
    /// read the port, which is all this is.
    /// </summary>
    public void StartCapture() => _studio.SportsMachines.StartSerialCapture();
    public void StopCapture() => _studio.SportsMachines.StopSerialCapture();
    public string SerialStatus => _studio.SportsMachines.SerialStatus;

    // --- BOARD READERS -------------------------------------------------

    private SportsBoardReaderSettings Reader => _studio.SportsBoardReaderSettings;

    /// <summary>
    /// Off by default, because a venue the camera is not aimed at should not notice. The
    /// grid is also running through a sport with no scoreboard.
    /// </summary>
    public bool ReaderEnabled
    {
        get => Reader.IsEnabled;
        set => Edit(() => Reader.IsEnabled = value);
    }

    public IReadOnlyList<BoardVenue> Venues => Reader.Venues;
    public BoardVenue? ActiveVenue => Reader.ActiveVenue;

    public void SelectVenue(Guid id) => Edit(() => Reader.ActiveVenueID = id);

    /// <summary>
    /// Nothing is picked by Auto-Detect, so the one in use is bound to the venue the
    /// operator is standing at, not whatever the search found first.
    /// </summary>
    public void AddVenue() => Edit(() =>
    {
        // The name counts existing venues plus one. The new venue becomes the active one straight
        // away.
        var venue = new BoardVenue { Name = L10n.Get("Venue %lld", Reader.Venues.Count + 1) };
        Reader.Venues.Add(venue);
        Reader.ActiveVenueID = venue.Id;
    });

    /// <summary>
    /// Removing the last venue leaves the project with none, and an empty library binds to
    /// nothing.
    /// </summary>
    public void RemoveVenue() => Edit(() =>
    {
        var venue = Reader.ActiveVenue;
        // With no active venue, the lambda returns early, but Edit still saves and notifies.
        if (venue == null) return;
        Reader.Venues.RemoveAll(v => v.Id == venue.Id);
        // The first remaining venue becomes active. When the list is now empty, ActiveVenueID
        // becomes null.
        Reader.ActiveVenueID = Reader.Venues.FirstOrDefault()?.Id;
    });

    /// <summary>The name is what the venue is chosen by.</summary>
    public void RenameVenue(string name) => Edit(() =>
    {
        var venue = Reader.ActiveVenue;
        // The name is stored as typed, blank included. With no active venue, nothing changes.
        if (venue != null) venue.Name = name;
    });

    /// <summary>Remembered, so the next time the project is opened at this venue the same camera is already serving the grid.</summary>
    public void SetVenueCamera(Guid? camera) => Edit(() =>
    {
        var venue = Reader.ActiveVenue;
        if (venue != null) venue.CameraID = camera;
    });

    /// <summary>
    /// Reads 0 when no venue is active.
    /// </summary>
    public string BoxesDrawn => L10n.Get("%lld boxes drawn", Reader.ActiveVenue?.Regions.Count ?? 0);

    /// <summary>
    /// Read where the editor is opened and not held, so a reading changed by
    /// the light and a zoom made later are both in the preview the operator works from.
    /// </summary>
    public BoardRegionEditorViewModel? OpenBoxEditor()
    {
        // Returns null when no venue is active. The editor keeps the venue object it was opened
        // on, even if ActiveVenue changes later.
        var venue = Reader.ActiveVenue;
        if (venue == null) return null;
        return new BoardRegionEditorViewModel(venue, SportKindInfo.Definition(Board.Sport), () =>
        {
            // The camera is looked up on every frame request, so a camera assigned after the
            // editor opened is used. With no camera, or no frame yet, the result is null.
            if (venue.CameraID is not Guid id) return null;
            return _studio.Source(id)?.LatestFrame?.ReadCpuCopy();
        }, () => _studio.SportsBoardOcr, f => BoardFieldInfo.DisplayName(f,
            Board.FirstShortName, Board.SecondShortName));
    }

    /// <summary>
    /// Putting a changed copy back is what the whole thing is for — the edits only become
    /// a venue when the boxes in the project are the document they were made on.
    /// </summary>
    public void SaveVenue(BoardVenue edited) => Edit(() =>
    {
        // The edited copy replaces the venue with the same id. If that venue was removed
        // meanwhile, the copy is dropped and nothing is added.
        var i = Reader.Venues.FindIndex(v => v.Id == edited.Id);
        if (i >= 0) Reader.Venues[i] = edited;
    });

    /// <summary>
    /// Reads the lamps against what is in the boxes this moment and stops the Mac taking
    /// them lit for the operator. Under a Clock-Only box the Mac has no lamps, so
    /// asking it for a baseline is asking the wrong program.
    /// </summary>
    public string CalibrateLampsOff()
    {
        // The calibration runs before the save, so the baseline it records is part of what gets
        // saved. Nothing here resyncs the replay.
        var result = _studio.SportsMachines.CalibrateLampsOff();
        _studio.SportsSettingsChanged();
        return result;
    }

    public double ReadSeconds
    {
        get => Reader.ReadSeconds;
        // Snaps to tenths of a second, then clamped.
        set => Edit(() => Reader.ReadSeconds = Clamp(Math.Round(value / 0.1) * 0.1,
            SportsBoardReaderSettings.ReadRange.Min, SportsBoardReaderSettings.ReadRange.Max));
    }

    public int StableReads
    {
        get => Reader.StableReads;
        set => Edit(() => Reader.StableReads = Math.Clamp(value, 1, 6));
    }

    public int MaxScore
    {
        // Each sport keeps its own maximum. Writing sets the entry for the project's sport only.
        get => Reader.MaxScoreSetting(Board.Sport);
        set => Edit(() => Reader.MaxScores[Board.Sport] =
            Math.Clamp(value, SportsBoardReaderSettings.MaxScoreRange.Min, SportsBoardReaderSettings.MaxScoreRange.Max));
    }

    /// <summary>
    /// A value of 0 or below reads as no limit.
    /// </summary>
    public string MaxScoreText => MaxScore > 0
        ? L10n.Get("Highest score on the board: %lld", MaxScore)
        : L10n.Get("Highest score on the board: no limit");
    public string StableReadsText => L10n.Get("A score must read the same %lld times in a row", StableReads);

    // -- WHEN THE VENUE HAS MOVED -------------------------------------

    /// <summary>How often a check is taken — two a second, not every frame.</summary>
    public double DriftCheckSeconds
    {
        get => Reader.DriftCheckSeconds;
        // Snaps to half seconds, then clamped.
        set => Edit(() => Reader.DriftCheckSeconds = Clamp(Math.Round(value / 0.5) * 0.5,
            SportsBoardReaderSettings.DriftCheckRange.Min, SportsBoardReaderSettings.DriftCheckRange.Max));
    }

    public int DriftChecks
    {
        get => Reader.DriftChecks;
        set => Edit(() => Reader.DriftChecks = Math.Clamp(value, 1, 10));
    }

    public string DriftChecksText => L10n.Get("Warn after the board is off %lld checks in a row", DriftChecks);

    /// <summary>Step the field in these jumps rather than letting it take any value.</summary>
    public double DriftTolerance
    {
        get => Reader.DriftTolerance;
        // Snaps to thousandths, then clamped.
        set => Edit(() => Reader.DriftTolerance = Clamp(Math.Round(value / 0.001) * 0.001,
            SportsBoardReaderSettings.DriftToleranceRange.Min, SportsBoardReaderSettings.DriftToleranceRange.Max));
    }

    /// <summary>
    /// The operator's word for what the comparison found, or null when there is nothing to
    /// say — no venue, or the light checks out.
    /// </summary>
    public string? DriftNotice => Reader.IsEnabled
        && Reader.ActiveVenue is { Regions.Count: > 0 }
        && _studio.SportsMachines.Drift.Kind != BoardDriftKind.OnTarget
        ? BoardDriftTracker.Message(_studio.SportsMachines.Drift)
        : null;

    /// <summary>
    /// Only a board that has moved can be realigned. Any other drift kind keeps the button off.
    /// </summary>
    public bool CanRealign => _studio.SportsMachines.Drift.Kind == BoardDriftKind.Moved;

    public void RealignBoxes()
    {
        // The realigned boxes are saved after the move, using the same save-and-notify step that
        // Edit uses.
        _studio.SportsMachines.RealignBoxes();
        _studio.SportsSettingsChanged();
    }

    /// <summary>
    /// What the grid last read, shown in the board's own words and marked where it came
    /// out unsure, so the operator can see the scoring is working.
    /// </summary>
    public IReadOnlyList<(string Name, string Reading, bool Unsure)> LatestReadings
    {
        get
        {
            var rows = new List<(string, string, bool)>();
            // Rows follow the declared order of BoardField, not the dictionary's order. Fields
            // with no reading yet are left out.
            foreach (var @field in Enum.GetValues<BoardField>())
            {
                if (!_studio.SportsScoreboard.LatestReadings.TryGetValue(@field, out var r)) continue;
                // A reading is marked unsure only when it falls strictly below the floor. A
                // confidence equal to the floor counts as sure.
                rows.Add((BoardFieldInfo.DisplayName(@field, Board.FirstShortName, Board.SecondShortName),
                    Describe(r), r.Confidence < Reader.ConfidenceFloor));
            }
            return rows;
        }
    }

    public static string Describe(BoardReading r)
    {
        // The first field that is set wins, in this order: lamp, number, clock, text, then a dash
        // when none is set.
        if (r.LampLit is bool lit) return L10n.Get(lit ? "lit" : "off");
        // Invariant culture keeps digit grouping and local digits out of the score.
        if (r.Number is int n) return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A clock that gives no text shows as empty rather than null.
        if (r.Seconds is double s) return ScoreboardController.ClockText(s) ?? "";
        return r.Text is string t ? "“" + t + "”" : "—";
    }

    // -- FOLLOW THE GAME -----------------------------------

    private SportsCameraSettings Cameras => _studio.SportsCameraSettings;

    public static readonly string[] GroupLetters = { "A", "B", "C", "D" };

    /// <summary>
    /// Off by default, because a venue that never set up a fencing clock should not
    /// notice the cameras. The other commands do different things at a fencing event,
    /// so switching a camera during a bout would be the wrong move.
    /// </summary>
    public bool FollowTheGame
    {
        get => Cameras.IsEnabled;
        set => Edit(() => Cameras.IsEnabled = value);
    }

    public bool InPlayGroup(string letter) => Cameras.LivePlayGroups.Contains(letter);
    public bool StoppageGroup(string letter) => Cameras.StoppageGroups.Contains(letter);

    public void SetInPlayGroup(string letter, bool on) => Edit(() =>
    {
        // Letters are added or removed one at a time, and the same edit is used for both group
        // lists.
        if (on) Cameras.LivePlayGroups.Add(letter); else Cameras.LivePlayGroups.Remove(letter);
    });

    public void SetStoppageGroup(string letter, bool on) => Edit(() =>
    {
        if (on) Cameras.StoppageGroups.Add(letter); else Cameras.StoppageGroups.Remove(letter);
    });

    /// <summary>Working a blade — fencing only, since it hangs off the reference lock.</summary>
    public bool HoldFencing
    {
        get => Cameras.HoldDuringFencingAction;
        set => Edit(() => Cameras.HoldDuringFencingAction = value);
    }

    /// <summary>The longest a hold lasts however the action reads.</summary>
    public double FencingHoldMax
    {
        get => Cameras.FencingHoldMaxSeconds;
        set => Edit(() => Cameras.FencingHoldMaxSeconds = Clamp(Math.Round(value),
            SportsCameraSettings.HoldRange.Min, SportsCameraSettings.HoldRange.Max));
    }

    public static (double Min, double Max) HoldRange => SportsCameraSettings.HoldRange;

    // --- AIM AT PLAY -----------------------------------------------------------

    public bool ObsbotTracks
    {
        get => Cameras.ObsbotTrackDuringPlay;
        set => Edit(() => Cameras.ObsbotTrackDuringPlay = value);
    }

    /// <summary>Any of it, show capture included — a title card can sit behind the field too.</summary>
    public IReadOnlyList<(Guid Id, string Name)> CameraChoices =>
        _studio.Cameras.Where(c => c.Group.IsAssigned() && !c.IsGraphicContent)
            .Select(c => (c.Id, _studio.Settings.CameraDisplayName(c.Id))).ToList();

    public bool FollowsCrop(Guid id) => Cameras.FollowCropSourceIDs.Contains(id);

    public void SetFollowCrop(Guid id, bool on) => Edit(() =>
    {
        if (on) Cameras.FollowCropSourceIDs.Add(id); else Cameras.FollowCropSourceIDs.Remove(id);
    });

    // --- START SHOT -----------------------------------------------------

    /// <summary>The title bar names the sport the list is for, so Tab changes what it shows too.</summary>
    public string StartShotTitle => L10n.Get("Start Shot — %@", SportKindInfo.DisplayName(Board.Sport));

    public IReadOnlyList<StartShotEntry> StartShots => Cameras.StartShot(Board.Sport);

    /// <summary>What an entry says, dressed to the operator.</summary>
    public string StartShotLabel(StartShotEntry entry)
    {
        // A camera id that is not among the current cameras is named as not connected. A missing
        // group letter reads as "Group " with nothing after it.
        var named = entry.Kind switch
        {
            StartShotKind.Camera => entry.CameraId is Guid id
                && _studio.Cameras.Any(c => c.Id == id)
                ? _studio.Settings.CameraDisplayName(id)
                : L10n.Get("a camera that is not connected"),
            StartShotKind.Group => L10n.Get("Group %@", entry.GroupLetter ?? ""),
            _ => L10n.Get("Any Ready Camera"),
        };
        return named;
    }

    private void EditStartShots(Action<List<StartShotEntry>> change) => Edit(() =>
    {
        // The list is copied and then edited. If the edit leaves it empty, the sport's key is
        // removed instead of storing an empty list. Edits always target the project's sport, never
        // WindowSport.
        var list = StartShots.ToList();
        change(list);
        var sport = SportsReplaySettings.SportRaw(Board.Sport);
        if (list.Count == 0) Cameras.StartShots.Remove(sport);
        else Cameras.StartShots[sport] = list;
    });

    public void MoveStartShot(int index, int to) => EditStartShots(l =>
    {
        // The two entries are swapped rather than one being moved and the rest shifted. Adjacent
        // moves come out the same either way, but moving 0 to 2 in [A, B, C] gives [C, B, A]. An
        // out-of-range index leaves the list unchanged.
        if (index < 0 || to < 0 || index >= l.Count || to >= l.Count) return;
        (l[index], l[to]) = (l[to], l[index]);
    });

    public void RemoveStartShot(int index) => EditStartShots(l =>
    {
        if (index >= 0 && index < l.Count) l.RemoveAt(index);
    });

    /// <summary>
    /// An entry already in the list, by its own equality, is not added a second time.
    /// </summary>
    public void AddStartShot(StartShotEntry entry) => EditStartShots(
        l => { if (!l.Contains(entry)) l.Add(entry); });

    public bool StartShotContains(StartShotEntry entry) => StartShots.Contains(entry);

    /// <summary>The menu offers fallbacks once one exists, so adding one reads differently from setting the first.</summary>
    public string StartShotMenuTitle => StartShots.Count == 0
        ? L10n.Get("Choose the Start Shot…")
        : L10n.Get("Add a Fallback…");

    /// <summary>
    /// On at every fencing bout, off at a volleyball match — the same cameras are aimed
    /// at fencers and players, so turning this on by default would be Control Room
    /// deciding for a venue it has never seen.
    /// </summary>
    public bool StartShotOnMachineStart
    {
        get => Cameras.StartShotOnMachineStart;
        set => Edit(() => Cameras.StartShotOnMachineStart = value);
    }

    // --- CROWD AND SOUND PADS ------------------------------------

    /// <summary>The studio's own copy, so the pads board shows what this same list holds.</summary>
    public SportsAudioSettings Audio => _studio.SportsAudio;

    /// <summary>
    /// This path does not go through Edit. SportsSettingsChanged is not called and the replay is
    /// not resynced. The studio's own audio object is changed in place and then handed to
    /// SaveSportsAudio.
    /// </summary>
    private void EditAudio(Action<SportsAudioSettings> change)
    {
        var edited = _studio.SportsAudio;
        change(edited);
        _studio.SaveSportsAudio(edited);
    }

    // -- CROWD ---------------------------------------------------------

    public bool DuckingEnabled
    {
        get => Audio.DuckingEnabled;
        set => EditAudio(a => a.DuckingEnabled = value);
    }

    public double DuckDepthDB
    {
        get => Audio.DuckDepthDB;
        // Whole decibels from -30 to 0.
        set => EditAudio(a => a.DuckDepthDB = Clamp(Math.Round(value), -30, 0));
    }

    public double DuckThresholdDB
    {
        get => Audio.ThresholdDB;
        // Whole decibels from -70 to -10.
        set => EditAudio(a => a.ThresholdDB = Clamp(Math.Round(value), -70, -10));
    }

    public double DuckAttackSeconds
    {
        get => Audio.AttackSeconds;
        // Hundredths of a second. The floor of 0.01 means the attack is never zero.
        set => EditAudio(a => a.AttackSeconds = Clamp(Math.Round(value / 0.01) * 0.01, 0.01, 2));
    }

    public double DuckHoldSeconds
    {
        get => Audio.HoldSeconds;
        // Tenths of a second. Zero is allowed, meaning no hold.
        set => EditAudio(a => a.HoldSeconds = Clamp(Math.Round(value / 0.1) * 0.1, 0, 5));
    }

    public double DuckReleaseSeconds
    {
        get => Audio.ReleaseSeconds;
        // Tenths of a second with a floor of 0.05. An input of 0.04 rounds to 0 and is clamped to
        // 0.05, so 0.05 is only reached through the clamp.
        set => EditAudio(a => a.ReleaseSeconds = Clamp(Math.Round(value / 0.1) * 0.1, 0.05, 6));
    }

    // -- PADS ----------------------------------------------------------

    public double PadResponseSeconds
    {
        get => Audio.PadResponseSeconds;
        // Hundredths of a second from 0.08 to 1.
        set => EditAudio(a => a.PadResponseSeconds = Clamp(Math.Round(value / 0.01) * 0.01, 0.08, 1));
    }

    /// <summary>No audio monitor yet, so a coach's Control Room never routes pads anywhere.</summary>
    public bool HearPads
    {
        get => Audio.HearPadsOnThisMac;
        set => EditAudio(a => a.HearPadsOnThisMac = value);
    }

    public IReadOnlyList<SoundPad> Pads => Audio.Pads;

    private void EditPad(Guid id, Action<SoundPad> change) => EditAudio(a =>
    {
        var pad = a.Pads.FirstOrDefault(p => p.Id == id);
        // An unknown id changes no pad, but the audio is still saved.
        if (pad != null) change(pad);
    });

    public void RenamePad(Guid id, string name) => EditPad(id, p => p.Name = name);
    public void SetPadHidden(Guid id, bool hidden) => EditPad(id, p => p.IsHidden = hidden);
    public void SetPadLoops(Guid id, bool loops) => EditPad(id, p => p.Loops = loops);
    public void SetPadVolume(Guid id, double volume) => EditPad(id, p => p.Volume = Clamp(volume, 0, 1));

    /// <summary>
    /// Moves by one slot, which is all the list's arrow buttons will ever ask for.
    /// A stale index does nothing.
    /// </summary>
    public void MovePad(int index, int to) => EditAudio(a =>
    {
        // This is a swap, with the same effect as MoveStartShot. A stale index returns early, but
        // the audio is still saved.
        if (index < 0 || to < 0 || index >= a.Pads.Count || to >= a.Pads.Count) return;
        (a.Pads[index], a.Pads[to]) = (a.Pads[to], a.Pads[index]);
    });

    /// <summary>
    /// Built-in pads are never removed, even when their id is passed.
    /// </summary>
    public void RemovePad(Guid id) => EditAudio(a => a.Pads.RemoveAll(p => p.Id == id && !p.IsBuiltIn));

    /// <summary>Only meaningful on a built-in pad — a custom one has nothing to reset to.</summary>
    public void ResetPad(Guid id) => EditAudio(a =>
    {
        var i = a.Pads.FindIndex(p => p.Id == id);
        // The pad is swapped for its stock copy in the same slot, so its place in the list is
        // kept.
        if (i >= 0 && a.Pads[i].IsBuiltIn) a.Pads[i] = SoundPadLibrary.Reset(a.Pads[i]);
    });

    /// <summary>Disabled rather than silent when there is nothing to restore, since most built-in pads never diverge.</summary>
    public bool CanResetPad(SoundPad pad)
    {
        if (!pad.IsBuiltIn) return false;
        var stock = SoundPadLibrary.Reset(pad);
        // Visibility is not among the compared fields. Hiding a pad alone leaves reset disabled.
        return stock.Name != pad.Name || stock.Volume != pad.Volume
            || stock.Loops != pad.Loops || stock.Path != pad.Path;
    }

    /// <summary>Each file becomes its own custom pad, named for what it is rather than where it lived.</summary>
    public void AddPadSounds(IEnumerable<string> files) => EditAudio(a =>
    {
        // Files are not checked against each other, so the same file given twice makes two pads.
        // The cleaned stem is used unless it comes out empty, in which case the raw stem is used.
        foreach (var file in files)
            a.Pads.Add(new SoundPad
            {
                Name = SoundPadLibrary.CleanTitle(
                    SoundPadLibrary.StemOf(file)).Length > 0
                    ? SoundPadLibrary.CleanTitle(SoundPadLibrary.StemOf(file))
                    : SoundPadLibrary.StemOf(file),
                Path = file,
            });
    });

    /// <summary>
    /// A built-in pad with an empty path shows only "Built-in". Every other pad shows its file
    /// name.
    /// </summary>
    public string PadSource(SoundPad pad) => pad.IsBuiltIn
        ? pad.Path.Length == 0 ? L10n.Get("Built-in") : L10n.Get("Built-in · %@", System.IO.Path.GetFileName(pad.Path))
        : System.IO.Path.GetFileName(pad.Path);
}
