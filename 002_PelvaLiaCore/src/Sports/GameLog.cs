using System.Globalization;
using System.Text.Json.Serialization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>One moment in a game, as the scoreboard's log shows it.
///
/// A score is recorded as the two running totals (what the board shows after the point), not only
/// as a delta.</summary>
public enum GameLogEventKind
{
    Score,
    Marker,
    Card,
    Replay,
}

public sealed class GameLogEvent
{
    public GameLogEventKind Kind { get; set; }
    /// <summary>Wall-clock time of the event.</summary>
    public DateTime At { get; set; }
    /// <summary>The player's number, when the operator entered one, e.g. "23".</summary>
    public string? PlayerNumber { get; set; }
    /// <summary>Marker text, or the card's colour.</summary>
    public string Label { get; set; } = "";
    /// <summary>Score / card.</summary>
    public ScoreSide? Side { get; set; }
    /// <summary>Score event: what this entry added.</summary>
    public int? Points { get; set; }
    /// <summary>Score event: the running totals afterwards.</summary>
    public int? FirstScore { get; set; }
    public int? SecondScore { get; set; }
}

/// <summary>One clip the archiver saved, noted against the game.</summary>
public sealed class ArchivedClip
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Path { get; set; } = "";
    public string CameraName { get; set; } = "";
    public double DurationSeconds { get; set; }
    public List<string> PlayerNumbers { get; set; } = new();
}

/// <summary>One game, from the scoreboard window opening to its saving.</summary>
public sealed class GameLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public SportKind Sport { get; set; }
    public string FirstName { get; set; } = "";
    public string SecondName { get; set; } = "";
    public Guid? FirstTeamID { get; set; }
    public Guid? SecondTeamID { get; set; }
    /// <summary>When the window opened: what the sidebar's date is, and the name's.</summary>
    public DateTime StartedAt { get; set; }
    /// <summary>When the first take started, for the clips that were saved during the game.</summary>
    public DateTime? RecordingStartedAt { get; set; }
    public List<GameLogEvent> Events { get; set; } = new();
    public List<ArchivedClip> Clips { get; set; } = new();
    public int FirstScore { get; set; }
    public int SecondScore { get; set; }
    public bool IsFinal { get; set; }

    /// <summary>The name the sidebar shows and the search matches first.</summary>
    [JsonIgnore]
    public string Title =>
        L10n.Get("%@ vs %@ · %@ · %@", FirstName, SecondName,
            SportKindInfo.DisplayName(Sport), AbbreviatedDay(StartedAt));

    /// <summary>The local day in the app's language, month abbreviated.</summary>
    public static string AbbreviatedDay(DateTime date)
    {
        var culture = CultureInfo.GetCultureInfo(L10n.Locale);
        // UTC and unspecified times are converted to local; local times pass through unchanged.
        var local = date.ToLocalTime();
        // English gets month, day, year; every other language gets day, month, year, both with the
        // culture's month abbreviation.
        return local.ToString(
            culture.TwoLetterISOLanguageName == "en" ? "MMM d, yyyy" : "d MMM yyyy",
            culture);
    }

    /// <summary>True when the game holds neither events nor clips.</summary>
    [JsonIgnore]
    public bool IsEmpty => Events.Count == 0 && Clips.Count == 0;

    /// <summary>What the sidebar filters by. Case-insensitive, and empty matches everything — so the
    /// filter can be left bound without ever hiding the history by accident.</summary>
    public bool Matches(string query, IEnumerable<string>? playerNames = null)
    {
        // Only spaces and tabs are trimmed. Both the query and the haystack are lowered with the
        // invariant culture, which makes the match case-insensitive.
        var q = query.Trim(' ', '\t').ToLowerInvariant();
        if (q.Length == 0)
        {
            return true;
        }

        // The title is included, so the sport's name and the shown day can be searched too.
        var haystack = new List<string> { Title, FirstName, SecondName, SportKindInfo.DisplayName(Sport) };
        if (playerNames != null)
        {
            haystack.AddRange(playerNames);
        }

        foreach (var logEvent in Events)
        {
            haystack.Add(logEvent.Label);
            // The "#" form lets "#23" find that player's moments. A plain "23" still matches by
            // containment.
            haystack.Add(logEvent.PlayerNumber is { } number ? "#" + number : "");
        }

        foreach (var clip in Clips)
        {
            haystack.AddRange(clip.PlayerNumbers.Select(n => "#" + n));
            haystack.Add(clip.CameraName);
        }

        // Ordinal comparison on the already-lowered text keeps the match independent of the
        // current culture.
        return haystack.Any(h => h.ToLowerInvariant().Contains(q, StringComparison.Ordinal));
    }
}
