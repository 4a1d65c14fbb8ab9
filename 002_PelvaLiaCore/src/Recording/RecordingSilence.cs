namespace PelvaLia.Core.Recording;

/// <summary>
/// Finds the stretches of a recording nobody is talking in — the ums, the reading
/// pauses, the dead air — so they can be sped up or cut.
///
/// Driven by the transcription rather than by loudness, deliberately. A transcript
/// already has the break hours ago: Whisper writes a new line after every pause, and
/// the gap between one line ending and the next starting is exactly the silence. What
/// the transcript cannot do is decide that a gap *is* dead air rather than a kind
/// thing said quietly. That decision takes the levels the recorder measures as it
/// writes, which is why <see cref="Stretch"/> still carries a confidence.
///
/// It lives in Core and works on data alone so that both the recorder and a reloaded
/// take description can compute it, and so one of them can never tell the editor
/// something the other would not agree with.
/// </summary>
public static class RecordingSilence
{
    /// <summary>
    /// A gap becomes a silence when it is this many times longer than the speaker
    /// usually waits between lines. The median is the yardstick because in a talking
    /// video the normal gap is a breath, and several careful pauses in one piece of
    /// content must not be able to drag the yardstick up until the silences stop
    /// being found. Exposed so a caller that already holds a median — the trim
    /// suggester does, for chapters — prices silence off the same measurement rather
    /// than remeasuring and quietly disagreeing.
    /// </summary>
    public static double? SilenceThreshold(IReadOnlyList<double> gaps, double multiplier = 8)
    {
        // Fewer than three positive gaps gives no threshold. Zero gaps from lines starting
        // together do not count toward the three, but they still go into the median.
        if (gaps.Count(g => g > 0) < 3) return null;
        // For example, a median gap of 2.5 s with the default multiplier of 8 makes a gap count as
        // silence from 20 s.
        return RecordingChapters.Median(gaps) is { } typical
            ? typical * multiplier
            : null;
    }

    /// <summary>
    /// A level just above the quieter half of the speaking, or null when there is
    /// nothing to measure it against. Taking the middle of the speaking rather than
    /// its quietest point is the point: the ordinary consonants are quieter than the
    /// loud ones, and a floor set just above the lowest level in the recording calls
    /// most of the speech dead air.
    /// </summary>
    public static double? QuietFloor(IReadOnlyList<double> speechLevels, double marginDb = 18)
    {
        var sorted = speechLevels.OrderBy(x => x).ToList();
        // For an even count this takes the upper of the two middle levels. For example, -30, -20,
        // -10 and -5 dBFS give -10 - 18 = -28 dBFS. No speech levels give no floor.
        return sorted.Count == 0 ? null : sorted[sorted.Count / 2] - marginDb;
    }

    /// <summary>
    /// The level the recorder measured over each line's own span. Read back out rather
    /// than written into the transcript, so the transcript stays what Whisper said
    /// and the workspace that edits it pays nothing — there is a measurement for a
    /// recording and none for an imported transcript, and defaulting the missing one
    /// to silence would flag things nobody had measured.
    /// </summary>
    public static IReadOnlyList<double> SpeechLevels(
        IReadOnlyList<TranscriptRow> rows,
        IReadOnlyList<LevelSample> levels,
        double totalDuration)
    {
        // Whitespace-only rows are not speech. Sorting by start keeps every line-to-line gap
        // non-negative.
        var spoken = rows.Where(r => r.Text.Trim().Length > 0).OrderBy(r => r.Start).ToList();
        if (spoken.Count == 0) return [];

        var typical = RecordingChapters.Median(
            spoken.Zip(spoken.Skip(1), (a, b) => b.Start - a.Start).ToList());
        var measured = new List<double>();
        for (var i = 0; i < spoken.Count; i++)
        {
            // The last line is measured up to the end of the recording.
            var end = i + 1 < spoken.Count ? spoken[i + 1].Start : totalDuration;
            // Each line is measured for at most one median line spacing after it starts, so a long
            // pause after a line adds no levels. With no median, the whole span to the next line
            // is used.
            var until = typical is { } t ? Math.Min(end, spoken[i].Start + t) : end;
            // Sample windows are matched by start time on a half-open span, so a window starting
            // exactly at the next boundary belongs to the next span.
            measured.AddRange(levels
                .Where(l => l.At >= spoken[i].Start && l.At < until)
                .Select(l => l.DbFs));
        }
        return measured;
    }

    /// <summary>
    /// How sure the recording is that a stretch is dead air.
    /// </summary>
    public enum Confidence
    {
        /// <summary>Every level measured over the stretch sits under the quiet floor.</summary>
        Quiet,
        /// <summary>Nothing was measured, or a level read from this stretch was above the quiet floor. Not trimmed by default.</summary>
        Unverified,
    }

    /// <param name="Confidence">
    /// Whether the level recorded over this stretch says it was really quiet, or was
    /// measured while somebody was speaking.
    ///
    /// Worth carrying because a transcript that has fallen apart produces exactly this
    /// picture — long gaps between its claimed words while the audio was solid the
    /// whole time — and acting on it confidently would cut the recording down to the
    /// few moments somebody happened to speak, each one padded back out to look
    /// finished.
    /// </param>
    public sealed record Stretch(double Start, double End, Confidence Confidence)
    {
        public double Duration => End - Start;
    }

    /// <param name="DbFs">Level over this measurement window, in dB relative to full scale.</param>
    public sealed record LevelSample(double At, double DbFs);

    /// <summary>
    /// Every stretch with no speech in it, as it was measured while recording
    /// arrived — including the lead-in before the first line and the tail after the
    /// last.
    ///
    /// The threshold is in gaps rather than seconds on purpose, and it uses the
    /// middle gap rather than the average: recordings of different people run at very
    /// different speeds, and a pause that is normal when reading aloud is dead air at
    /// conversation pace. A gap is dead air when the speaker clearly did not mean to
    /// take the time — several times longer than the lines around it are spaced.
    /// </summary>
    public static IReadOnlyList<Stretch> Stretches(
        IReadOnlyList<TranscriptRow> rows,
        double totalDuration,
        IReadOnlyList<LevelSample>? levels = null,
        double multiplier = 8,
        double marginDb = 18)
    {
        levels ??= [];
        // A zero or negative duration yields no stretches, even when there are lines.
        if (totalDuration <= 0) return [];

        var spoken = rows.Where(r => r.Text.Trim().Length > 0).OrderBy(r => r.Start).ToList();
        // The floor comes from every row, because SpeechLevels applies its own filter for spoken
        // lines.
        var floor = QuietFloor(SpeechLevels(rows, levels, totalDuration), marginDb);
        // With nothing said, the whole recording is one stretch.
        if (spoken.Count == 0) return [Make(0, totalDuration, levels, floor)];

        // The spacing of the lines rather than of single words — "Guest: Yeah. Yeah."
        // should read as one pause between two pauses, not three.
        var lineGaps = spoken.Zip(spoken.Skip(1), (a, b) => b.Start - a.Start).ToList();
        var typicalLine = RecordingChapters.Median(lineGaps);

        // A line is measured only while its speaker might still have been saying it.
        // Once that has passed, every later level belongs to something nobody said,
        // and counting it would call that window speech whenever the quiet floor
        // takes a little noise to tell apart.
        double SpeechEnd(int i)
        {
            var next = i + 1 < spoken.Count ? spoken[i + 1].Start : totalDuration;
            // With no median spacing, a line is given no length, so the tail stretch starts at the
            // last line's own start.
            return typicalLine is { } gap
                ? Math.Min(next, spoken[i].Start + gap)
                : spoken[i].Start;
        }
        var speechEnd = SpeechEnd(spoken.Count - 1);

        var result = new List<Stretch>();
        var multiplierThreshold = SilenceThreshold(lineGaps, multiplier);

        // Too few lines to know what a normal gap is. Nothing between runs we are sure
        // of, but the lead-in before the first line and whatever runs past the end of
        // the last line are dead air by this file's reckoning too.
        if (multiplierThreshold is not { } threshold)
        {
            // Without a threshold, the lead-in and the tail are added at any length. Even a tenth
            // of a second counts.
            if (spoken[0].Start > 0) result.Add(Make(0, spoken[0].Start, levels, floor));
            if (totalDuration > speechEnd) result.Add(Make(speechEnd, totalDuration, levels, floor));
            return result;
        }

        // The lead-in is tested against the threshold by itself. With a 20 s threshold, a first
        // line at 19 s adds nothing.
        if (spoken[0].Start >= threshold) result.Add(Make(0, spoken[0].Start, levels, floor));
        for (var i = 0; i < lineGaps.Count; i++)
        {
            // The gap is tested start to start, but the stretch begins where the earlier line is
            // taken to have ended.
            if (lineGaps[i] < threshold) continue;
            var from = SpeechEnd(i);
            var to = spoken[i + 1].Start;
            // SpeechEnd never passes the next start, so this only drops zero-length stretches.
            if (to > from) result.Add(Make(from, to, levels, floor));
        }
        // The tail is measured from the end of the last line's speech, not from its start.
        if (totalDuration - speechEnd >= threshold) result.Add(Make(speechEnd, totalDuration, levels, floor));
        return result;
    }

    private static Stretch Make(double start, double end, IReadOnlyList<LevelSample> levels, double? floor) =>
        new(start, end, ConfidenceFor(start, end, levels, floor));

    /// <summary>
    /// Whether the levels measured over a stretch agree with calling it quiet. Every
    /// window has to be under the floor — a stretch with a single loud window in it
    /// is not called quiet.
    /// </summary>
    public static Confidence ConfidenceFor(double start, double end, IReadOnlyList<LevelSample> levels, double? floor)
    {
        // Without a floor there is nothing to compare against, so no stretch can be Quiet.
        if (floor is not { } f) return Confidence.Unverified;
        var windows = levels.Where(l => l.At >= start && l.At < end).ToList();
        if (windows.Count == 0) return Confidence.Unverified;
        // A level exactly at the floor still counts as quiet.
        return windows.All(l => l.DbFs <= f) ? Confidence.Quiet : Confidence.Unverified;
    }

    /// <summary>How much of a recording this would cut. Unverified stretches are only
    /// the time, not the saving — they are not cut by default.</summary>
    public static double TimeSaved(IEnumerable<Stretch> stretches, Confidence confidence = Confidence.Quiet) =>
        stretches.Where(s => s.Confidence == confidence).Sum(s => s.Duration);
}
