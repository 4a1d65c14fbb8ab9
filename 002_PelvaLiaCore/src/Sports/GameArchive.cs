using System.IO;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The set of game logs the user has recorded, plus the log of the game in progress.
///
/// Points count for the scoreboard the moment the score event arrives. Only the
/// scorer attribution is delayed, and only ever by one event.
/// </summary>
public sealed class GameArchive
{
    private readonly Func<DateTime> _utcNow;
    private readonly Func<SportsScoreboardSettings> _settings;
    private readonly Func<DateTime?> _recordingStart;

    /// <summary>Who the next score event was named for, until that event lands.</summary>
    private (ScoreSide Side, string Number)? _pendingScorer;

    /// <summary>Plays named since the last clip. They credit the clip records that
    /// follow, so a clip's numbers describe what its score counted as.</summary>
    private List<string> _numbersSinceLastClip = [];

    /// <summary>
    /// Reloads the archive on construction, so Games and Unreadable are filled before any event
    /// arrives.
    /// </summary>
    public GameArchive(GameArchiveStore store, Func<DateTime> utcNow,
                       Func<SportsScoreboardSettings> settings, Func<DateTime?> recordingStart)
    {
        Store = store;
        _utcNow = utcNow;
        _settings = settings;
        _recordingStart = recordingStart;
        Reload();
    }

    public GameArchiveStore Store { get; }

    /// <summary>All game logs, newest first.</summary>
    public List<GameLog> Games { get; private set; } = [];

    /// <summary>The game being recorded right now; null until something happens.</summary>
    public GameLog Current { get; private set; }

    /// <summary>Logs found on disk but unreadable; 0 when nothing was found.</summary>
    public int Unreadable { get; private set; }

    public string LastProblem { get; private set; }

    public void Reload()
    {
        (Games, Unreadable) = Store.LoadAll();
    }

    /// <summary>
    /// Creates the log lazily on the first event. Settings are read once here, so later setting
    /// changes do not rename a game in progress. An empty full team name falls back to the short
    /// name.
    /// </summary>
    private void EnsureGame()
    {
        if (Current != null)
        {
            return;
        }
        var settings = _settings();
        Current = new GameLog
        {
            Sport = settings.Sport,
            StartedAt = _utcNow(),
            RecordingStartedAt = _recordingStart(),
            FirstName = settings.FirstName.Length == 0 ? settings.FirstShortName : settings.FirstName,
            SecondName = settings.SecondName.Length == 0 ? settings.SecondShortName : settings.SecondName,
            FirstTeamID = settings.FirstTeamID,
            SecondTeamID = settings.SecondTeamID,
        };
    }

    /// <summary>
    /// Games changes only after the store write succeeds. A failed write keeps the event in Current
    /// and reports it through LastProblem. Replacing by Id keeps one entry per game, with a new
    /// game first.
    /// </summary>
    private void Save()
    {
        var log = Current;
        if (log == null)
        {
            return;
        }
        try
        {
            Store.Save(log);
            var index = Games.FindIndex(g => g.Id == log.Id);
            if (index >= 0)
            {
                Games[index] = log;
            }
            else
            {
                Games.Insert(0, log);
            }
            LastProblem = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LastProblem = L10n.Get("The game log could not be saved: %@", ex.Message);
        }
    }

    /// <summary>Called before the matching score event arrives.</summary>
    public void NoteScorer(ScoreSide side, string number)
    {
        // Only spaces and tabs are trimmed. A blank number clears any scorer already pending.
        var clean = number.Trim(' ', '\t');
        _pendingScorer = clean.Length == 0 ? null : (side, clean);
    }

    /// <summary>
    /// Called once with the score change decoded. The pending scorer is credited
    /// only when it was named for the same side.
    /// </summary>
    public void NoteScore(ScoreSide side, int points, Scoreboard board)
    {
        EnsureGame();
        string number = null;
        // The pending scorer is dropped even when it was named for the other side, so it can never
        // credit a later score.
        if (_pendingScorer is { } pending && pending.Side == side)
        {
            number = pending.Number;
        }
        _pendingScorer = null;

        Current.FirstScore = board.First.Score;
        Current.SecondScore = board.Second.Score;
        // Fills in the recording start if recording began after this log was created.
        Current.RecordingStartedAt ??= _recordingStart();
        Current.Events.Add(new GameLogEvent
        {
            Kind = GameLogEventKind.Score,
            At = _utcNow(),
            Side = side,
            Points = points,
            FirstScore = board.First.Score,
            SecondScore = board.Second.Score,
            PlayerNumber = number,
        });
        // Only credited numbers reach the next clip.
        if (number != null)
        {
            _numbersSinceLastClip.Add(number);
        }
        Save();
    }

    public void NoteMarker(SportsMarker marker)
    {
        EnsureGame();
        // An End marker without a label reads "Play" unless its source is the scoring machine; every other
        // unlabeled marker gets an empty label.
        var label = marker.Label.Length != 0 ? marker.Label
            : marker.Kind == SportsMarkerKind.End && marker.Source != GameEventSource.ScoringMachine ? L10n.Get("Play") : "";
        Current.Events.Add(new GameLogEvent
        {
            Kind = GameLogEventKind.Marker,
            At = _utcNow(),
            PlayerNumber = marker.PlayerNumber,
            Label = label,
        });
        if (!string.IsNullOrEmpty(marker.PlayerNumber))
        {
            _numbersSinceLastClip.Add(marker.PlayerNumber);
        }
        Save();
    }

    public void NoteClip(SavedReplay replay)
    {
        EnsureGame();
        var unique = new HashSet<string>();
        // Removes repeats and keeps first-seen order, because HashSet.Add returns false for a
        // repeat: ["7", "12", "7"] becomes ["7", "12"].
        var numbers = _numbersSinceLastClip.Where(unique.Add).ToList();
        // Each named play credits only the next clip.
        _numbersSinceLastClip = [];
        Current.Clips.Add(new ArchivedClip
        {
            Id = replay.Id,
            Path = replay.Path,
            CameraName = replay.CameraName,
            CreatedAt = replay.CreatedAt,
            DurationSeconds = replay.DurationSeconds,
            PlayerNumbers = numbers,
        });
        // Dated by the clip's creation time, not by the time it was noted.
        Current.Events.Add(new GameLogEvent
        {
            Kind = GameLogEventKind.Replay,
            At = replay.CreatedAt,
            Label = replay.CameraName,
        });
        Save();
    }

    public void NoteCard(string label, bool final)
    {
        EnsureGame();
        Current.Events.Add(new GameLogEvent { Kind = GameLogEventKind.Card, At = _utcNow(), Label = label });
        // A later card without the final flag never clears IsFinal.
        if (final)
        {
            Current.IsFinal = true;
        }
        Save();
    }

    /// <summary>Finish the current log so the next event starts a fresh one.</summary>
    public void NewGame()
    {
        // An empty log is not written. Pending state is cleared so a scorer or play from the old
        // game never credits the new one.
        if (Current is { IsEmpty: false })
        {
            Save();
        }
        Current = null;
        _pendingScorer = null;
        _numbersSinceLastClip = [];
    }
}
