using System.Globalization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>The game log as chapters: what an LLM needs to know what each stretch of a recording was,
/// and what the YouTube description needs to become seek points.</summary>
public static class GameChapters
{
    /// <summary>YouTube ignores chapters shorter than ten seconds, so moments closer than that are
    /// joined into one chapter.</summary>
    public const double YouTubeMinimumChapterSeconds = 10;

    /// <summary>One chapter per moment worth a seek point, as the block YouTube reads as chapters (the
    /// first at 0:00, each at least ten seconds after the last): the same text an LLM is handed.
    ///
    /// Offsets run from the recording's start, because YouTube applies them to the video; a log
    /// without one falls back to the window's own clock.</summary>
    public static string Text(GameLog log)
    {
        // Offsets count from the first take when there is one; otherwise from the window opening.
        var origin = log.RecordingStartedAt ?? log.StartedAt;
        var chapters = new List<(double Seconds, string Text)> { (0, L10n.Get("Start")) };
        foreach (var logEvent in log.Events)
        {
            double seconds = (logEvent.At - origin).TotalSeconds;
            // Events before the recording began cannot be seek points and are left out.
            if (seconds < 0)
            {
                continue;
            }

            string line;
            switch (logEvent.Kind)
            {
                case GameLogEventKind.Score:
                    var side = logEvent.Side == ScoreSide.Second ? log.SecondName : log.FirstName;
                    var number = logEvent.PlayerNumber is { } player ? " #" + player : "";
                    // For example "Home #23 +2 (10–8)"; missing values print as 0.
                    line = $"{side}{number} +{logEvent.Points ?? 0} ({logEvent.FirstScore ?? 0}–{logEvent.SecondScore ?? 0})";
                    break;
                case GameLogEventKind.Marker:
                    // A marker with neither text nor player adds no chapter.
                    if (logEvent.Label.Length == 0 && logEvent.PlayerNumber == null)
                    {
                        continue;
                    }

                    line = string.Join(" ", new[]
                    {
                        logEvent.Label,
                        logEvent.PlayerNumber is { } marked ? "#" + marked : "",
                    }.Where(s => s.Length > 0));
                    break;
                case GameLogEventKind.Card:
                    line = logEvent.Label;
                    break;
                default:
                    continue;
            }

            // The list always starts with "Start", so a last chapter exists. Gaps are measured
            // from the chapter's start, not the previous event: events at 0, 6 and 12 s give two
            // chapters, at 0 and 12.
            if (chapters.Count > 0 && seconds - chapters[^1].Seconds < YouTubeMinimumChapterSeconds)
            {
                chapters[^1] = (chapters[^1].Seconds, chapters[^1].Text + " · " + line);
            }
            else
            {
                chapters.Add((seconds, line));
            }
        }

        return string.Join("\n", chapters.Select(c => Stamp(c.Seconds) + " " + c.Text));
    }

    /// <summary><c>0:00</c> under an hour, <c>1:23:45</c> past one — the form YouTube's description reader takes.</summary>
    public static string Stamp(double seconds)
    {
        // Fractions are cut off: 59.9 prints 0:59 and 3725 prints 1:02:05.
        int total = (int)seconds;
        return total < 3600
            ? string.Create(CultureInfo.InvariantCulture, $"{total / 60}:{total % 60:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{total / 3600}:{total % 3600 / 60:00}:{total % 60:00}");
    }
}
