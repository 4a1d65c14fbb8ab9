/*
 * Turns a plain transcript of "[H:MM:SS] text" lines into a WebVTT caption file. ParseRows reads
 * the lines into timed rows, Cues gives each row an end time, and WebVTT writes the header plus
 * one escaped cue block per cue that has a duration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PelvaLia.Core.Captions;

public static class TranscriptWebVTT
{
    private const string PartialMarker = "[partial]";

    public static List<TranscriptRow> ParseRows(string transcript)
    {
        var rows = new List<TranscriptRow>();
        // Lines are split on \n and then trimmed of \r, so both LF and CRLF transcripts parse.
        foreach (var raw in transcript.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim(' ', '\t', '\r');
            if (line.Length == 0 || line.StartsWith('#') || !line.StartsWith('[')) { continue; }
            var close = line.IndexOf(']');
            if (close < 0) { continue; }
            var seconds = SecondsFromStamp(line[1..close]);
            if (seconds is not double start) { continue; }
            var body = line[(close + 1)..].Trim(' ', '\t');
            // Rows marked as partial, and rows with no text after the stamp, are dropped.
            if (body.StartsWith(PartialMarker, StringComparison.Ordinal) || body.Length == 0)
            {
                continue;
            }
            // A row with the same start as the one before it is merged into that row with a space,
            // so consecutive lines sharing a stamp become one cue.
            if (rows.Count > 0 && rows[^1].Start == start)
            {
                body = rows[^1].Text + " " + body;
                rows.RemoveAt(rows.Count - 1);
            }
            rows.Add(new TranscriptRow(start, body));
        }
        return rows;
    }

    public static double? SecondsFromStamp(string stamp)
    {
        var parts = stamp.Split(':');
        // NumberStyles.None rejects signs and spaces; minutes and seconds must be under 60 but
        // hours have no cap, so "1:02:03" gives 3723 and "0:60:00" gives null.
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            || minutes >= 60 || seconds >= 60)
        {
            return null;
        }
        return hours * 3600 + minutes * 60 + seconds;
    }

    public sealed record Cue(double Start, double End, string Text);

    public static List<Cue> Cues(IReadOnlyList<TranscriptRow> rows, double? recordingDuration)
    {
        if (rows.Count == 0) { return []; }
        // The last cue runs to the recording end when that comes after its start, otherwise for
        // the median gap between starts; if the median is null, GetValueOrDefault gives it zero
        // length.
        var finalLength = recordingDuration is double d && d > rows[^1].Start
            ? d - rows[^1].Start
            : AdaptiveInterval.Median(
                AdaptiveInterval.Gaps(rows.Select(r => r.Start).ToList())).GetValueOrDefault();
        var cues = new List<Cue>();
        for (var i = 0; i < rows.Count; i++)
        {
            // Every other cue ends where the next row begins.
            var end = i + 1 < rows.Count ? rows[i + 1].Start : rows[i].Start + finalLength;
            cues.Add(new Cue(rows[i].Start, end, rows[i].Text));
        }
        return cues;
    }

    public static string WebVTT(IEnumerable<Cue> cues)
    {
        var output = new StringBuilder("WEBVTT\n");
        // Cues whose End is not after Start are left out, including a zero-length final cue.
        foreach (var cue in cues.Where(c => c.End > c.Start))
        {
            output.Append('\n')
                .Append(Timestamp(cue.Start)).Append(" --> ")
                .Append(Timestamp(cue.End)).Append('\n')
                .Append(Escaped(cue.Text)).Append('\n');
        }
        return output.ToString();
    }

    public static string WebVTT(string transcript, double? recordingDuration) =>
        WebVTT(Cues(ParseRows(transcript), recordingDuration));

    public static string Timestamp(double seconds)
    {
        // Floors to whole seconds and clamps negatives to zero, so 3723.9 becomes "01:02:03.000";
        // the milliseconds field is always zero.
        var total = Math.Max(0, (int)Math.Floor(seconds));
        return string.Create(CultureInfo.InvariantCulture,
            $"{total / 3600:00}:{total % 3600 / 60:00}:{total % 60:00}.000");
    }

    /// <summary>
    /// The &amp; is replaced first so the entities added for &lt; and &gt; are not escaped a second
    /// time.
    /// </summary>
    private static string Escaped(string text) =>
        text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
