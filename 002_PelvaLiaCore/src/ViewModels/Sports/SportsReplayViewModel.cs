using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Sports;

// The operator desk's instant replay: mark the start and the end of what just happened, then
// replay it on program, slow or from the other angles.
public sealed class SportsReplayViewModel
{
    private readonly Studio _studio;

    // The role's own bar decides what this desk shows; without one, the desk shows everything.
    private readonly Func<ControlLevel> _level;

    public SportsReplayViewModel(
        Studio studio,
        Func<ControlLevel>? level = null,
        Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        // With no level callback every control shows, since each Shows* check compares against
        // Full or lower.
        _level = level ?? (() => ControlLevel.Full);
        // No callback: the studio's own.
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
    }

    public bool ShowsMore => _level() >= ControlLevel.More;
    public bool ShowsFull => _level() >= ControlLevel.Full;

    private readonly Func<string, bool> _unlocked;
    /// <summary>
    /// The reel shows when either module is unlocked.
    /// </summary>
    public bool ShowsHighlightReel => _unlocked("commercialBreak") || _unlocked("sportsScoreboard");

    private ReplayController? Replay => _studio.SportsReplay;
    /// <summary>
    /// Monotonic time, so a wall-clock change can't shift the recording and wait countdowns.
    /// </summary>
    private double Now => _studio.Clock.Monotonic.TotalSeconds;

    public bool IsAttached => Replay != null;
    public bool IsPlaying => Replay?.IsPlaying ?? false;
    public bool IsPreparing => Replay?.IsPreparing ?? false;

    /// <summary>Frozen on program now, waiting for the operator to let it go.</summary>
    public bool IsHoldingFrame => Replay?.IsHoldingFrame ?? false;

    /// <summary>Preparing, playing, or holding a frame.</summary>
    public bool IsBusy => IsPreparing || IsPlaying || IsHoldingFrame;

    // Start/End is play rhythm. Fencing names its start action (Fence!).
    public string MarkStartLabel =>
        _studio.SportsScoreboardSettings.Sport == SportKind.Fencing
            ? L10n.Get("Fence!")
            : L10n.Get("Mark Start");
    public string MarkStartHelp => L10n.Get(
        "Mark Start: the play begins now, and program cuts to the start shot. Option-click marks without cutting. [ or ⌃⌥W");
    public string MarkEndHelp => L10n.Get(
        "Mark End: the play ends now — or this is the moment to see. Press it any time; the newest End counts. Never changes program. ] or ⌃⌥E");
    public string StopRecordingHelp => L10n.Get(
        "Stop recording this play without saving a clip. Mark End saves one.");

    /// <summary>A beginning has been marked and its play is recording — Mark End will save the clip.</summary>
    public bool StartLit => Replay?.IsStartLit(Now) ?? false;

    /// <summary>There's a play to show.</summary>
    public bool EndLit => Replay?.IsEndLit(Now) ?? false;

    /// <summary>Start/End (<c>[</c> / <c>]</c>): <c>[</c> marks a play's beginning (and, by default, cuts program to the start shot); <c>]</c> marks its end.</summary>
    public void MarkStart(bool cut = true) => Replay?.MarkStartFromDesk(cut);
    public void MarkEnd() => Replay?.MarkEndFromDesk();
    public void StopRecording() => Replay?.StopRecording(GameEventSource.OperatorDesk);

    /// <summary>Replay (<c>⌃⌥Y</c>): the latest saved replay from its End; Start (<c>⌃⌥⇧R</c>): from its Start. A no-op while a frame is held.</summary>
    public Task ReplayStartAsync() => CanReplay
        ? Replay!.ReplayAsync(ReplayWhich.Start)
        : Task.CompletedTask;
    public Task ReplayEndAsync() => CanReplay
        ? Replay!.ReplayAsync(ReplayWhich.End)
        : Task.CompletedTask;

    /// <summary>
    /// Replays are refused while a frame is held, so a replay can't take program from under a hold.
    /// </summary>
    public bool CanReplay => IsAttached && !IsHoldingFrame;

    public string ReplayStartHelp => L10n.Get(
        "Replay Start: the latest saved replay from its beginning. Press again to start it over. ⌃⌥⇧R");
    public string ReplayEndHelp => L10n.Get(
        "Replay End: the latest saved replay from a few seconds before its End (Settings › Sports › Replay Seconds › Before the End). With none saved yet, the last few seconds. Press again to start it over. ⌃⌥Y");

    /// <summary>Cut program to the next camera on a playing replay.</summary>
    public bool ShowsNextAngle => ShowsMore && IsPlaying;
    public bool CanNextAngle => Replay?.CanCutToNextAngle ?? false;
    public string NextAngleHelp => L10n.Get(CanNextAngle
        ? "Next Angle: cut to the next camera's view of this replay, at the same moment"
        : "Next Angle: this replay was saved from one camera only");
    public void NextAngle() => Replay?.NextAngle();

    public string StopHelp => L10n.Get("Stop the replay and return to live");
    public void Stop() => Replay?.Stop();

    public string ScrubHelp => L10n.Get("Drag to move through the replay");

    /// <summary>How far through the replay playback is.</summary>
    public double PlaybackFraction => Replay?.PlaybackFraction() ?? 0.0;

    /// <summary>Drag the scrub: this reaches the desk's instant-replay playback.</summary>
    public void Seek(double fraction) => Replay?.Seek(Math.Clamp(fraction, 0, 1));

    /// <summary>Each pill reads the settings the next replay will use and, while one is playing, the live override.</summary>
    public bool SlowOn => Replay is { } r ? (r.IsPlaying ? r.LiveSlow : r.Settings().ReplaySlow) : false;
    /// <summary>
    /// While a replay plays, the pill shows the live override. Otherwise it shows the setting the
    /// next replay will start with.
    /// </summary>
    public bool AnglesOn => Replay is { } r ? (r.IsPlaying ? r.LiveAngles : r.Settings().ReplayAngles) : false;

    public string DialHelp => L10n.Get(
        "Turn to scrub the replay; the middle plays and pauses");

    public void TogglePause() => Replay?.TogglePause();

    public bool CanResetTrim => Replay?.CanResetTrim ?? false;
    public void ResetTrim() => Replay?.ResetTrim();

    public string SlowHelp => L10n.Get(
        "Slow: slow motion. Changes the replay on program at once. ⌃⌥⇧M");
    public string AnglesHelp => L10n.Get(
        "Angles: the other cameras after the live one. Adds or drops them from the replay on program at once. ⌃⌥A");

    public void ToggleSlow() => Replay?.TogglePill(ReplayPill.Slow);
    public void ToggleAngles() => Replay?.TogglePill(ReplayPill.Angles);

    /// <summary>
    /// What's stopping replays right now, in plain words, with the one action that fixes it.
    /// </summary>
    public string? ProblemText => Replay?.Problem?.Message;
    public ReplayFix? ProblemFix => Replay?.Problem?.Fix;
    /// <summary>
    /// Does nothing when there's no controller, no problem, or a problem without a fix.
    /// </summary>
    public Task FixAsync() => Replay is { } r && r.Problem?.Fix is { } fix
        ? r.PerformAsync(fix)
        : Task.CompletedTask;

    /// <summary>How well the cameras can replay right now, in one line: how many are buffered, the shortest buffered span, and how many are not buffered.</summary>
    public string BufferLine
    {
        get
        {
            var controller = Replay;
            if (controller is null || !controller.IsRunning)
                return L10n.Get("Instant replay is off");
            // Status is read fresh on every access. A null Refusal marks a camera as usable.
            var status = controller.Host.Buffer.Status();
            var cameras = controller.Host.BufferedCameras();
            var usable = status.Values.Where(s => s.Refusal == null).ToList();
            // Any status entry with a refusal counts as not buffered. The camera count in the line
            // comes from BufferedCameras, a separate list.
            var excluded = status.Count - usable.Count;
            // Floors the shortest span among the cameras with no refusal, so the line never
            // promises more seconds than every usable camera holds. Spans of 12.7 and 30.0 read
            // "12 sec". With no usable camera it reads 0.
            var fullness = usable.Count == 0 ? 0 : (int)Math.Floor(usable.Min(s => s.SpanSeconds));
            return excluded <= 0
                ? L10n.Get("%lld cameras · %lld sec ready", cameras.Count, fullness)
                : L10n.Get("%lld cameras · %lld sec · %lld not buffered", cameras.Count, fullness, excluded);
        }
    }

    /// <summary>
    /// The operator desk's own Start Shot: what the list would cut to now. Null below the More
    /// level.
    /// </summary>
    public StartShotLineState? StartShot => ShowsMore
        ? StartShotLine.Read(_studio)
        : null;

    public string StartShotHelp => L10n.Get(
        "Set the list in Settings › Sports › Camera Automation.");
    public string CutToStartShotLabel => L10n.Get("Cut to Start Shot");
    public string CutToStartShotHelp => L10n.Get("Cut program to the start shot now");

    public void CutToStartShot()
    {
        // A missing controller and a refused cut both take this branch and show the same notice.
        // Program is left as it is either way. The notice lasts the "sports.noticeSeconds"
        // preference, 3 s when unset.
        if (Replay?.Host.CutToStartShot() != true)
            _studio.ShowTransientMessage(
                L10n.Get("Start shot unavailable: no camera in the list is ready, so program stays where it is."),
                _studio.Preferences.GetDouble("sports.noticeSeconds", 3));
        else if (StartShotLine.Read(_studio) is { CutMessage: { } note } && note != null)
            _studio.ShowTransientMessage(note, _studio.Preferences.GetDouble("sports.noticeSeconds", 3));
    }

    /// <summary>One full counterclockwise turn of the dial rewinds this much on the timeline — and one full clockwise turn fast-forwards the same.</summary>
    public double ScrubSecondsPerTurn => _studio.SportsReplaySettings.ScrubSecondsPerTurn;

    public void TurnDial(double previousDegrees, double degrees) =>
        Replay?.Scrub(ReplayController.DialSeconds(previousDegrees, degrees, ScrubSecondsPerTurn));

    public string DialIdleHelp => L10n.Get("Click to play the latest replay from its beginning; hold to load it paused on its first frame and scrub");

    /// <summary>Hold the angle dial while idle: load the latest saved replay and pause on its first frame; turning then scrubs it; Space resumes from there.</summary>
    public Task LoadLatestPausedAsync() => CanReplay
        ? Replay!.LoadLatestPausedAsync()
        : Task.CompletedTask;

    /// <summary>The replay is on program right now, paused wherever the dial left it.</summary>
    public bool IsPaused { get { var r = Replay; return r is { IsPlaying: true, IsClipRunning: false }; } }

    /// <summary>1 at its End, 0 at its Start.</summary>
    public double RingRemaining => 1 - Math.Clamp(PlaybackFraction, 0, 1);

    /// <summary>
    /// Counts every marker the controller holds. It is 0 when no controller is attached.
    /// </summary>
    public int MarkedThisSession => Replay?.Markers.Count ?? 0;
    public string MarkedLine => L10n.Get("%lld marked this session", MarkedThisSession);

    /// <summary>
    /// The one line under the controls: what's being prepared, recording, ready, or broken, in
    /// the words the operator acts on.
    /// </summary>
    public string Summary
    {
        get
        {
            var controller = Replay;
            if (controller == null)
                return L10n.Get("Instant replay is off");
            // The checks run in priority order. A playing replay outranks a wait, a wait outranks
            // plain preparing, and a recording play outranks a standing problem. Reordering
            // changes which line the operator sees.
            if (controller.IsPlaying)
                return L10n.Get("Replay on program");
            if (controller.WaitingUntil is { } until)
            {
                // The countdown shows only while still preparing. Ceiling turns 0.3 s into 1
                // rather than 0, and Max turns an overdue wait into 0.
                if (controller.IsPreparing)
                    return L10n.Get("Replay waits %lld s for the play to finish recording",
                        (int)Math.Ceiling(Math.Max(0, until - Now)));
            }
            if (controller.IsPreparing)
                return L10n.Get("Preparing a replay");
            if (StartLit)
            {
                // Seconds of buffer left for the play being recorded. With BufferSeconds 30 and a
                // Start marked 12.4 s ago: 30 − 12.4 = 17.6, which shows as 18. With no
                // LatestStart the elapsed time is 0, so the full buffer shows. Max keeps it from
                // going negative.
                var remaining = Math.Max(0,
                    controller.Settings().BufferSeconds - (Now - (controller.LatestStart?.Time ?? Now)));
                return L10n.Get("Recording · %lld s left", (int)Math.Ceiling(remaining));
            }
            if (controller.Problem?.Message is { } problem)
                return problem;
            if (!controller.IsRunning)
                return L10n.Get("Instant replay is off");
            return L10n.Get("%lld marked · ready", MarkedThisSession);
        }
    }

    /// <summary>Toggle a Spotlight frame hold on program; does nothing while a replay is preparing or playing, unless a frame is already held.</summary>
    public Task FreezeSpotlightAsync() => CanHold || IsHoldingFrame
        ? Replay!.ToggleHeldFrameAsync(HeldFrameKind.Spotlight)
        : Task.CompletedTask;

    /// <summary>
    /// The card stays visible while a frame is held, even below the More level, so a hold can
    /// always be released from here.
    /// </summary>
    public bool ShowsHoldCard => IsHoldingFrame || ShowsMore;

    /// <summary>
    /// The held frame's own prompt.
    /// </summary>
    public string HoldSummary => IsHoldingFrame
        ? L10n.Get("Frame held on program")
        : L10n.Get("Ready");

    /// <summary>
    /// Excludes preparing and playing but not holding. The hold actions add IsHoldingFrame
    /// themselves, so a second press while held toggles the hold off.
    /// </summary>
    public bool CanHold => IsAttached && !IsPreparing && !IsPlaying;

    /// <summary>
    /// Toggle a Photo Finish frame hold on program; pressed while a frame is held, it toggles
    /// the hold.
    /// </summary>
    public Task PhotoFinishAsync() => CanHold || IsHoldingFrame
        ? Replay!.ToggleHeldFrameAsync(HeldFrameKind.PhotoFinish)
        : Task.CompletedTask;

    /// <summary>Release the held frame. No-op when nothing is held.</summary>
    public void ReleaseHeldFrame() => Replay?.ReleaseHeldFrame();

    /// <summary>How many replays are saved, or that there are none yet.</summary>
    public string SavedSummary =>
        Replay is { SavedReplays.Count: > 0 } r
            ? L10n.Get("%lld saved", r.SavedReplays.Count)
            : L10n.Get("No replays yet");

    /// <summary>
    /// Saved shows at most this many rows, newest CreatedAt first. A camera name is cut at its
    /// first " (", so "Cam 2 (wide)" shows as "Cam 2". The time range starts at CreatedAt minus the
    /// clip's length.
    /// </summary>
    public const int SavedReplayRows = 8;

    /// <summary>The most recent saved replays, newest first, shortened to the rows one looks at.</summary>
    public IReadOnlyList<SavedReplayRow> Saved =>
        Replay is { } r
            ? r.SavedReplays.OrderByDescending(s => s.CreatedAt).Take(SavedReplayRows)
                .Select(s => new SavedReplayRow(
                    s,
                    Camera: s.CameraName.Contains(" (")
                        ? s.CameraName[..s.CameraName.IndexOf(" (", StringComparison.Ordinal)]
                        : s.CameraName,
                    Detail: $"{Length(s.DurationSeconds)} · {s.CreatedAt.AddSeconds(-s.DurationSeconds):t}–{s.CreatedAt:t}")).ToList()
            : [];

    /// <summary>A clip's length the way an operator reads a clock.</summary>
    public static string Length(double seconds)
    {
        // The 60-second check uses the unrounded length. 59.6 s reads "60 s", 75.4 s reads "1:15",
        // and 600 s reads "10:00".
        var whole = (int)Math.Round(seconds);
        return seconds < 60
            ? L10n.Get("%lld s", whole)
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{whole / 60}:{whole % 60:00}");
    }

    /// <summary>Where the replays are being saved, if a folder is set and exists.</summary>
    public string? ReplaysFolderPath
    {
        get
        {
            var path = _studio.SportsReplaySettings.ReplaysFolderPath;
            // An empty path or a folder that no longer exists both give null.
            return path?.Length > 0 && Directory.Exists(path) ? path : null;
        }
    }

    /// <summary>Playing a saved replay is blocked while preparing, playing, or holding a frame.</summary>
    public bool CanPlaySaved => IsAttached && !IsBusy;

    /// <summary>Put a saved replay back on program.</summary>
    public void PlaySaved(SavedReplay replay)
    {
        // The guard is checked again at call time, because the desk can turn busy between drawing
        // the button and the click.
        if (CanPlaySaved)
            Replay!.PlayAgain(replay);
    }

    /// <summary>
    /// Play the saved replays as one highlight reel on program.
    /// </summary>
    public bool CanHighlightReel => CanPlaySaved && Replay is { SavedReplays.Count: > 0 };

    public void PlayHighlightReel()
    {
        // Checked again here for the same reason, and because the saved list may have emptied.
        if (CanHighlightReel)
            Replay!.PlayHighlightReel();
    }
}

public sealed record SavedReplayRow(SavedReplay Replay, string Camera, string Detail);
