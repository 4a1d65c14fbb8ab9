using System.Globalization;

namespace PelvaLia.Core.Recording;

/// <summary>
/// One take as noted by the operator during a recording: started at a marked
/// frame, optionally ended, optionally circled, carrying the label typed into
/// the take log.
/// </summary>
public sealed record LoggedTake(
    int Number,
    int StartFrame,
    string StartTimecode,
    int? EndFrame,
    string? EndTimecode,
    bool Circled,
    string Note)
{
    /// <summary>
    /// An end frame before the start clamps to 0 rather than going negative. The duration is null
    /// while the take has no end.
    /// </summary>
    public int? DurationFrames => EndFrame is { } end ? Math.Max(0, end - StartFrame) : null;
}

/// <summary>Turns the raw marker list into a take log and supervisor report.</summary>
public static class TakeLog
{
    /// <summary>Number the next TAKE START should get.</summary>
    public static int NextTakeNumber(IEnumerable<RecordingMarker> existing) =>
        existing.Count(m => m.Kind == MarkerKind.TakeStart) + 1;

    /// <summary>True while a take is rolling — more starts than ends.</summary>
    public static bool IsTakeRolling(IEnumerable<RecordingMarker> markers)
    {
        // The markers are materialised once so the sequence is enumerated only one time for both
        // counts.
        var all = markers.ToList();
        return all.Count(m => m.Kind == MarkerKind.TakeStart) > all.Count(m => m.Kind == MarkerKind.TakeEnd);
    }

    /// <summary>
    /// Reconstructs the take log from the flat marker list. A take is circled if a
    /// TakeCircled marker landed between its start and end (inclusive).
    /// </summary>
    public static IReadOnlyList<LoggedTake> Takes(IEnumerable<RecordingMarker> markers)
    {
        // OrderBy is stable, so markers sharing a frame keep their input order. This decides
        // whether a start or an end on the same frame is seen first.
        var all = markers.OrderBy(m => m.Frame).ToList();
        var takes = new List<LoggedTake>();
        RecordingMarker? pendingStart = null;
        var number = 0;
        // Circle markers are collected up front so each take can test its own frame range against
        // all of them.
        var circledFrames = all.Where(m => m.Kind == MarkerKind.TakeCircled).Select(m => m.Frame).ToList();

        foreach (var m in all)
        {
            switch (m.Kind)
            {
                case MarkerKind.TakeStart:
                    // A new take start while one is still open: close it implicitly.
                    if (pendingStart is { } open)
                        takes.Add(new LoggedTake(++number, open.Frame, open.Timecode, null, null,
                            circledFrames.Any(c => c >= open.Frame && c < m.Frame), open.Label));
                    pendingStart = m;
                    break;
                // A TakeEnd with no open take matches no case and is ignored. Numbers are assigned
                // when a take closes, which follows start order here.
                case MarkerKind.TakeEnd when pendingStart is { } start:
                    takes.Add(new LoggedTake(
                        ++number, start.Frame, start.Timecode,
                        m.Frame, m.Timecode,
                        circledFrames.Any(c => c >= start.Frame && c <= m.Frame),
                        m.Label.Length == 0 ? start.Label : m.Label));
                    pendingStart = null;
                    break;
            }
        }
        // A take still rolling at the end has no upper bound, so any circle at or after its start
        // counts.
        if (pendingStart is { } still)
            takes.Add(new LoggedTake(++number, still.Frame, still.Timecode, null, null,
                circledFrames.Any(c => c >= still.Frame), still.Label));
        return takes;
    }

    /// <summary>Human-readable take log for the script supervisor.</summary>
    public static string SupervisorReport(IReadOnlyList<LoggedTake> takes, string recordingName, string frameRateLabel)
    {
        var lines = new List<string> { "SCRIPT SUPERVISOR REPORT", recordingName, $"Timecode {frameRateLabel} fps", "" };
        if (takes.Count == 0)
        {
            lines.Add("No takes were logged.");
            return string.Join("\n", lines);
        }
        var circled = takes.Count(t => t.Circled);
        // For example, "1 take, 0 circled" or "3 takes, 2 circled".
        lines.Add($"{takes.Count} take{(takes.Count == 1 ? "" : "s")}, {circled} circled");
        lines.Add("");
        lines.Add("  #   START        END          CIRCLED  NOTE");
        foreach (var t in takes)
            lines.Add(string.Create(CultureInfo.InvariantCulture,
                $"  {t.Number,-3} {t.StartTimecode,-12} {t.EndTimecode ?? "— rolling —",-12} {(t.Circled ? "   *   " : "       ")} {t.Note}"));
        lines.Add("");
        lines.Add("* = circled (printed) take");
        return string.Join("\n", lines);
    }
}
