using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.TranscriptFinding;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Puts two takes of the same script side by side. It shows how long each ran, the phrases each
/// transcript used, the cues each recorded, and what changed between them. This is the panel a
/// producer reads between takes.
///
/// Takes are compared by what was said, not by their raw rows. The comparison is deterministic: the
/// same two takes always come back with the same differences in the same order.
/// </summary>
public static class TakeComparison
{
    /// <summary>One take, reduced to what a producer compares.</summary>
    public sealed record Take(string Name, double Duration, IReadOnlyList<string> Rows, IReadOnlyList<string> Cues);

    /// <summary>A thing that changed between the two takes.</summary>
    public abstract record Difference
    {
        public sealed record DurationDelta(double Delta) : Difference;
        public sealed record Added(IReadOnlyList<string> Phrases) : Difference;
        public sealed record Dropped(IReadOnlyList<string> Phrases) : Difference;
        public sealed record CueOrder(
            IReadOnlyList<string> OnlyInFirst, IReadOnlyList<string> OnlyInSecond) : Difference;
        /// <summary>
        /// The same cues in a different order, so a reshuffled set reads as reordering rather than as
        /// a disagreement.
        /// </summary>
        public sealed record CueSequence(
            IReadOnlyList<string> First, IReadOnlyList<string> Second) : Difference;
    }

    /// <summary>
    /// The changes between two takes. These are the difference in length and the significant phrases
    /// only one take used, sorted and at most <paramref name="phraseLimit"/> each way. They also cover
    /// the cues only one take recorded, or the same cues in a different order.
    /// </summary>
    public static IReadOnlyList<Difference> Differences(Take first, Take second, int phraseLimit = 8)
    {
        // Entries always come out in the same order: duration, added, dropped, then cues.
        var diffs = new List<Difference>();

        var delta = second.Duration - first.Duration;
        // The comparison is exact, so any nonzero gap is reported, however small. A positive delta
        // means the second take ran longer, for example 92.5 − 90 = 2.5.
        if (delta != 0)
        {
            diffs.Add(new Difference.DurationDelta(delta));
        }

        // Phrases are compared as sets, so how often a word was said does not matter, only whether
        // each take used it.
        var before = SignificantPhrases(first.Rows);
        var after = SignificantPhrases(second.Rows);
        // Sorting before Take keeps the ordinal-first phrases rather than the most frequent ones,
        // so the cut is the same on every run. A phraseLimit of zero or below yields nothing, and
        // then no Added entry is made.
        var added = after.Except(before).OrderBy(x => x, StringComparer.Ordinal).Take(phraseLimit).ToList();
        var dropped = before.Except(after).OrderBy(x => x, StringComparer.Ordinal).Take(phraseLimit).ToList();
        if (added.Count > 0)
        {
            diffs.Add(new Difference.Added(added));
        }
        if (dropped.Count > 0)
        {
            diffs.Add(new Difference.Dropped(dropped));
        }

        // Differing cue sets are reported once; only the same set in another order is a sequence change.
        var onlyInFirst = first.Cues.Except(second.Cues).Distinct()
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        var onlyInSecond = second.Cues.Except(first.Cues).Distinct()
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        // Except compares as sets, so repeated cues do not count here. Cues A, A, B against A, B
        // give no set difference and fall through to a sequence change.
        if (onlyInFirst.Count > 0 || onlyInSecond.Count > 0)
        {
            diffs.Add(new Difference.CueOrder(onlyInFirst, onlyInSecond));
        }
        else if (!first.Cues.SequenceEqual(second.Cues) && first.Cues.Count > 0)
        {
            diffs.Add(new Difference.CueSequence(first.Cues, second.Cues));
        }

        return diffs;
    }

    /// <summary>
    /// The meaningful words across a take's rows, with stop-words left out.
    /// </summary>
    public static ISet<string> SignificantPhrases(IEnumerable<string> rows)
        => new HashSet<string>(rows.SelectMany(r => StopWords.Tokens(r)));

    /// <summary>A one-line account of a difference, for the panel and the report.</summary>
    public static string Describe(Difference d) => d switch
    {
        Difference.DurationDelta x =>
            $"Second take is {RecordingMarkerService.Stamp(Math.Abs(x.Delta))} {(x.Delta > 0 ? "longer" : "shorter")}",
        Difference.Added x => "Only in the second take: " + string.Join(", ", x.Phrases),
        Difference.Dropped x => "Only in the first take: " + string.Join(", ", x.Phrases),
        Difference.CueOrder x => "Different cues used — " + string.Join("; ",
            new[]
            {
                x.OnlyInFirst.Count > 0 ? "first only: " + string.Join(", ", x.OnlyInFirst) : null,
                x.OnlyInSecond.Count > 0 ? "second only: " + string.Join(", ", x.OnlyInSecond) : null,
            }.Where(p => p is not null)),
        Difference.CueSequence x =>
            "Same cues, different order — was " + string.Join(" → ", x.First) +
            ", now " + string.Join(" → ", x.Second),
        _ => "",
    };

    /// <summary>
    /// The cue labels a take recorded, in the order the sidecar lists them, with blank labels skipped.
    /// </summary>
    public static IReadOnlyList<string> Cues(RecordingSidecar sidecar)
        => sidecar.MarkersOf(MarkerKind.Cue).Select(m => m.Label.Trim()).Where(l => l.Length > 0).ToList();

    /// <summary>
    /// How long a take ran, in seconds. This is the sidecar's span when it is positive. Otherwise it is
    /// the latest transcript row start, or zero when there are no rows.
    /// </summary>
    public static double Duration(RecordingSidecar? sidecar, IReadOnlyList<TranscriptRow> rows)
    {
        if (sidecar?.EndedAt is { } end)
        {
            var span = (end - sidecar.StartedAt).TotalSeconds;
            // A zero or negative span, such as an end stamped before the start, falls back to the
            // transcript.
            if (span > 0)
            {
                return span;
            }
        }
        // This uses the last row's start rather than its end, so the final row's own length is
        // left out. Rows starting at 0, 4.5 and 12 give 12.
        return rows.Select(r => r.Start).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Reduces a take to what a producer compares: its transcript rows' text, its length, and the cues
    /// it recorded. Either the transcript or the sidecar may be missing.
    /// </summary>
    public static Take BuildTake(string name, string? transcript, string? sidecarJson)
    {
        var sidecar = sidecarJson is null ? null : RecordingSidecar.FromJson(sidecarJson);
        // A missing transcript becomes an empty row list, which makes every phrase of the other
        // take look added. Gaps reports this so it is not read as a real change.
        var rows = transcript is null ? Array.Empty<TranscriptRow>() : RecordingArchiveIndex.ParseRows(transcript);
        return new Take(
            name,
            Duration(sidecar, rows),
            rows.Select(r => r.Text).ToList(),
            sidecar is null ? Array.Empty<string>() : Cues(sidecar));
    }

    /// <summary>
    /// What the comparison cannot account for, said rather than hidden. A take with no transcript
    /// compares as saying nothing, so every phrase of the other take would look added. A take with no
    /// recorded cues has no record of its order.
    /// </summary>
    public static IReadOnlyList<string> Gaps(Take first, Take second)
    {
        var gaps = new List<string>();
        if (first.Rows.Count == 0 || second.Rows.Count == 0)
        {
            var missing = first.Rows.Count == 0 && second.Rows.Count == 0
                ? "Neither take has a transcript"
                : first.Rows.Count == 0 ? "The first take has no transcript" : "The second take has no transcript";
            gaps.Add(missing + " — nothing said can be compared.");
        }
        if (first.Cues.Count == 0 || second.Cues.Count == 0)
        {
            // Missing cues are not the same as an unchanged order, so the comparison says so.
            var missing = first.Cues.Count == 0 && second.Cues.Count == 0
                ? "Neither take recorded its cues"
                : first.Cues.Count == 0 ? "The first take recorded no cues" : "The second take recorded no cues";
            gaps.Add(missing + " — the camera and scene order cannot be compared.");
        }
        return gaps;
    }
}
