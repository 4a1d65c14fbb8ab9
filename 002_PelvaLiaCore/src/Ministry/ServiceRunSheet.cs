using PelvaLia.Core.Recording;

namespace PelvaLia.Core.Ministry;

/// <summary>
/// Turns a service recording's chapters into a run sheet: each songs and
/// sermon segment together with how long it lasts and where the next begins.
/// A chapter starts when one ends and runs to the next chapter, so only the
/// last one needs the full length: the finished recording's, or — while the
/// pastor is still taping and there isn't one yet — the median of the earlier
/// ones rather than a wrong, too-long guess. Markers need not be chapters and
/// so don't come in here.
/// </summary>
public static class ServiceRunSheet
{
    public sealed record Segment(double Start, double Duration, string Title);

    /// <summary>The segments, in the order of <paramref name="chapters"/>.</summary>
    public static IReadOnlyList<Segment> Segments(
        IReadOnlyList<ServiceChapter> chapters, double? totalDuration)
    {
        if (chapters.Count == 0)
        {
            // With no chapters there are no lengths to take a median of.
            return [];
        }
        var durations = new List<double>();
        for (int i = 0; i < chapters.Count - 1; i++)
        {
            // Each chapter but the last lasts until the next one starts. Starts of 0, 300 and 1500
            // give 300 and 1200.
            durations.Add(chapters[i + 1].Start - chapters[i].Start);
        }
        var last = chapters[^1];
        // The last chapter runs to the total only when the total lies past its start. Otherwise it
        // takes the median of the earlier lengths, and 0 when that gives none, as with a single
        // chapter.
        durations.Add(totalDuration is { } total && total > last.Start
            ? total - last.Start
            : RecordingChapters.Median(durations) ?? 0);
        var result = new List<Segment>();
        for (int i = 0; i < chapters.Count; i++)
        {
            result.Add(new Segment(chapters[i].Start, durations[i], chapters[i].Title));
        }
        return result;
    }

    /// <summary>A length as autodetected chapters give it: whole seconds.</summary>
    public static string Length(double seconds) =>
        RecordingMarkerService.Stamp(Math.Floor(seconds));

    /// <summary>The run sheet as plain text, the way it's written into a
    /// service's Notes: when it starts, how long it lasts, what it is — one
    /// row per segment, the times in one column either side.</summary>
    public static string PlainText(IReadOnlyList<Segment> segments)
    {
        if (segments.Count == 0)
        {
            return "";
        }
        // Starts are padded to the widest stamp so the length column lines up, e.g. "5:00" padded
        // to the width of "1:05:00".
        int width = segments.Max(s => Stamp(s.Start).Length);
        return string.Join(
            "\n",
            segments.Select(s => $"{Stamp(s.Start).PadRight(width)}  {Length(s.Duration)}  {s.Title}"));
    }

    /// <summary>A start time on the recording's own clock, in whole seconds.</summary>
    private static string Stamp(double seconds) =>
        RecordingMarkerService.Stamp(Math.Floor(seconds));

    /// <summary>The segments' combined length.</summary>
    public static double Total(IReadOnlyList<Segment> segments) =>
        segments.Sum(s => s.Duration);

    /// <summary>What a service writes into its Notes: the run sheet, and the
    /// whole thing's length after it. Null when there's nothing to say — the
    /// sermon running to the end of the recording is no reason to overwrite
    /// the minister's own notes.</summary>
    public static string? NotesBody(IReadOnlyList<Segment> segments)
    {
        // A lone segment only says the recording ran to its end, so the minister's notes are left
        // alone.
        if (segments.Count <= 1)
        {
            return null;
        }
        return PlainText(segments) + "\n\nTotal: " + Length(Total(segments));
    }
}
