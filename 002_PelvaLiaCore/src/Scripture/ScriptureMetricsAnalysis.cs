/*
 * Builds a metrics report from a recorded session that holds timestamped transcript words,
 * displayed-verse episodes and call-outs (arms), then renders that report as text and as one CSV
 * row. Analyze drives the work. For each episode it takes a window of transcript words around the
 * display and aligns the verse against it with Align, judges the result with WasReadAloud, and
 * classifies the move from the previous display with Step. It then totals the episodes using
 * Percentile, pairs each arm with the first fitting display, and scans the whole transcript with
 * RecitedRuns for recitations that were never shown, labelling each with LikelyCause. TextReport
 * and CsvRow only read the finished report, and no state is shared between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// Turns a recorded session into the metrics report, its text rendering and a CSV row.
/// </summary>
public static class ScriptureMetricsAnalysis
{
    /// <summary>
    /// Aligns `verse` against `heard` (the transcript, in order), allowing insertions and
    /// deletions, and reports how much of the verse was actually spoken.
    /// </summary>
    /// <remarks>
    /// The alignment is LOCAL: scores never fall below zero, the best-scoring cell ends the
    /// aligned stretch, and the traceback stops where the score runs out.
    ///
    /// Scoring is +2 for a verse word aligned to an equal heard word, −1 for a verse word
    /// aligned to a different heard word, −1 for a verse word the reader skipped, and −1 for a
    /// heard word that is not in the verse.
    /// </remarks>
    public static Alignment? Align(
        IReadOnlyList<string> verse,
        IReadOnlyList<string> heard,
        System.Func<string, string, bool> matches)
    {
        // Transcript words index the rows and verse words the columns; if either list is empty
        // there is nothing to align, and the null result makes callers treat the verse as not
        // read.
        int n = heard.Count;
        int m = verse.Count;
        if (n == 0 || m == 0) return null;

        // The matrix is stored row-major in one flat array, with an extra zero row and zero column
        // that act as the floor the local alignment starts from.
        int cols = m + 1;
        int[] dp = new int[(n + 1) * cols];
        // Match results are cached per cell so the traceback can test equality without calling
        // `matches` again.
        bool[] eq = new bool[(n + 1) * cols];

        // Only a strictly greater score moves the best cell, so on ties the earliest cell in
        // row-major order (smallest i, then smallest j) wins.
        int best = 0, backI = 0, backJ = 0;
        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= m; j++)
            {
                bool equal = matches(heard[i - 1], verse[j - 1]);
                eq[i * cols + j] = equal;
                int afterMatch = dp[(i - 1) * cols + j - 1] + (equal ? 2 : -1);
                // Moving down a row uses up a heard word with no verse word, and moving along a
                // row skips a verse word; each costs 1.
                int afterDeletion = dp[(i - 1) * cols + j] - 1;
                int afterInsertion = dp[i * cols + j - 1] - 1;

                // Clamping at zero makes the alignment local, so a stretch that scores badly
                // restarts instead of dragging down later matches. Example: verse "in the
                // beginning", heard "um in the beginning": the "um" row stays at zero, the
                // diagonal then scores 2, 4, 6, and the best cell is i=4, j=3.
                int value = System.Math.Max(0, System.Math.Max(afterMatch, System.Math.Max(afterDeletion, afterInsertion)));
                dp[i * cols + j] = value;
                if (value > best)
                {
                    best = value;
                    backI = i;
                    backJ = j;
                }
            }
        }
        // An equal pair always scores at least 2, so a best of zero means no heard word matched
        // any verse word.
        if (best <= 0) return null;

        // Traceback from the best cell until dp[i][j] runs out.
        int x = backI, y = backJ;
        // A cell reached by a mismatch, a skip or an extra word scores below the cell it came
        // from, so the best cell is always an equal pair. Its heard index therefore serves as the
        // last matched word and as the starting value for the first one.
        int matched = 0, run = 0, longest = 0, firstIndex = backI - 1;
        // The walk stops when the score reaches zero, which is where the local alignment began, or
        // when it hits the matrix edge.
        while (x > 0 && y > 0 && dp[x * cols + y] > 0)
        {
            int value = dp[x * cols + y];
            bool equal = eq[x * cols + y];
            // The diagonal is tried first, then up, then left; when several predecessors give the
            // same score, this order decides which path gets counted.
            if (value == dp[(x - 1) * cols + y - 1] + (equal ? 2 : -1))
            {
                if (equal)
                {
                    matched++;
                    run++;
                    longest = System.Math.Max(longest, run);
                    // The walk goes backwards, so the last equal step seen is the earliest matched
                    // heard word.
                    firstIndex = x - 1;
                }
                else
                {
                    // Any step that is not an equal diagonal breaks the run. Counting a run
                    // backwards gives the same length as counting it forwards.
                    run = 0;
                }
                x--; y--;
            }
            else if (value == dp[(x - 1) * cols + y] - 1)
            {
                run = 0;
                x--;
            }
            else
            {
                run = 0;
                y--;
            }
        }
        // The indexes are relative to the `heard` list the caller passed in, and the caller adds
        // its own offset to them.
        return new Alignment(matched, longest, firstIndex, backI - 1);
    }

    /// <summary>
    /// Whether a verse was actually read aloud: at least the trigger-word count of its words heard,
    /// and at least three of them heard in a row.
    /// </summary>
    public static bool WasReadAloud(Alignment? alignment, int verseWordCount, int triggerWords) =>
        alignment is not null
        && verseWordCount > 0
        && alignment.Matched >= System.Math.Min(triggerWords, verseWordCount)
        && alignment.LongestRun >= System.Math.Min(3, verseWordCount);

    /// <summary>How a displayed verse is classified relative to the last one that was.</summary>
    public static (string Step, int VersesSkipped) Step(
        ScriptureMetricsVerse? prev,
        ScriptureMetricsVerse next,
        System.Func<ScriptureMetricsChapter, int> versesInChapter)
    {
        // With no previous display there is nothing to compare against.
        if (prev is null) return ("first", 0);
        // A change of book always counts as a new passage, whatever the chapters are.
        if (prev.Book != next.Book) return ("otherPassage", 0);
        if (prev.Chapter == next.Chapter)
        {
            // Within one chapter the difference in verse numbers decides the step. Example: from
            // verse 3 to verse 7 is skippedAhead with 3 skipped; from verse 3 to verse 1 is
            // backward by 2.
            int diff = next.Verse - prev.Verse;
            if (diff == 0) return ("repeat", 0);
            if (diff == 1) return ("sequential", 0);
            return diff > 1 ? ("skippedAhead", diff - 1) : ("backward", -diff);
        }
        // Into the next chapter, the verses left in the old chapter plus those before the new
        // verse give the gap. Example: from 29 of 31 to verse 1 gives 31-29+1-1=2 skipped. From 31
        // of 31 to verse 1 gives 0, which is sequential.
        if (next.Chapter == prev.Chapter + 1)
        {
            int inChapter = versesInChapter(prev.ChapterRef);
            // If the chapter length comes back as zero or less, or the span comes out negative,
            // the move falls through to the checks below and ends as otherPassage.
            if (inChapter > 0)
            {
                int span = inChapter - prev.Verse + next.Verse - 1;
                if (span == 0) return ("sequential", 0);
                if (span > 0) return ("skippedAhead", span);
            }
        }
        // A step back of one chapter is counted as backward without a skipped count; any other
        // chapter jump is a passage change.
        if (next.Chapter == prev.Chapter - 1) return ("backward", 0);
        return ("otherPassage", 0);
    }

    /// <summary>
    /// The number of transcript words spoken at or before time `t`, given words in time order — a
    /// binary search over their timestamps.
    /// </summary>
    public static int WordCountAtOrBefore(double t, IReadOnlyList<ScriptureMetricsWord> words)
    {
        // This is an upper-bound search: `lo` ends at the first word whose time is after `t`,
        // which equals the number of words at or before it. Example: times [1, 2, 2, 5] with t=2
        // give 3, and an empty list gives 0.
        int lo = 0, hi = words.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (words[mid].T <= t) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }
    /// <summary>Linear-interpolated percentile (p in [0,1]) of the values; null when empty.</summary>
    public static double? Percentile(IReadOnlyList<double> values, double p)
    {
        if (values.Count == 0) return null;
        // The values are sorted on a copy, so the caller's list order is untouched.
        var sorted = values.OrderBy(v => v).ToArray();
        // Example: [10, 20, 30, 40] at p=0.5 gives rank 1.5, so the result is 20+(30-20)*0.5=25.
        // At p=0.9 the rank is 2.7, giving 37. A single value returns itself.
        var rank = p * (sorted.Length - 1);
        int lo = (int)System.Math.Floor(rank), hi = (int)System.Math.Ceiling(rank);
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (rank - lo);
    }

    // MARK: - Missed verses

    /// <summary>
    /// Maximal runs of consecutive n-word transcript windows that match the same verse. A window
    /// the KJV contains in exactly one verse counts as unique; otherwise matches are limited to
    /// the chapters in context. Runs lying inside a longer run of another verse are dropped, and
    /// the rest are returned in transcript order.
    /// </summary>
    public static List<MissedRun> RecitedRuns(
        IReadOnlyList<string> words,
        int n,
        ISet<ScriptureMetricsChapter> context,
        ScriptureMetricsLookup lookup,
        IReadOnlyList<List<ScriptureMetricsVerse>>? precomputedHits = null)
    {
        // With no precomputed hits, every window is looked up through `lookup`.
        precomputedHits ??= System.Array.Empty<List<ScriptureMetricsVerse>>();
        // The scan is skipped, returning an empty list, when the window size is not positive, the
        // transcript is shorter than one window, or the lookup has no VersesContaining delegate.
        if (n <= 0 || words.Count < n || lookup.VersesContaining is null) return new();
        // Each verse with a run still growing maps to that run; the run is extended while
        // consecutive windows keep matching the verse.
        var open = new Dictionary<ScriptureMetricsVerse, OpenRun>();
        List<MissedRun> runs = new();
        // The end word is the last word of the last matching window. Example: windows starting at
        // 5, 6 and 7 with n=4 cover words 5 to 10, a length of 6.
        void close(ScriptureMetricsVerse v, OpenRun r) =>
            runs.Add(new MissedRun(v, r.Start, r.Last + n - 1, r.Unique));

        for (int i = 0; i <= words.Count - n; i++)
        {
            var window = new string[n];
            for (int k = 0; k < n; k++) window[k] = words[i + k];

            var matches = new List<ScriptureMetricsVerse>();
            bool uniqueMatch = false;
            // Precomputed hits are used by window index while they last, and the lookup is called
            // for the rest.
            List<ScriptureMetricsVerse>? hits = i < precomputedHits.Count ? precomputedHits[i] : lookup.VersesContaining(window);
            // A window found in exactly one verse is accepted even outside the context chapters.
            if (hits is not null && hits.Count == 1)
            {
                matches = hits.ToList();
                uniqueMatch = true;
            }
            else if (context.Count > 0)
            {
                // With zero or several hits, only verses in the context chapters are kept. When
                // the lookup gave null, the chapter-scoped delegate is used if it exists. With an
                // empty context, non-unique windows match nothing.
                if (hits is not null) matches = hits.Where(v => context.Contains(v.ChapterRef)).ToList();
                else if (lookup.VersesContainingInChapters is { } scoped)
                    matches = scoped(window, context);
            }

            // An ambiguous window still extends a run already open for one of its verses, even
            // outside the context, so a recitation is not split by one shared phrase.
            if (hits is not null && hits.Count > 1)
                foreach (var v in hits)
                    if (open.ContainsKey(v) && !matches.Contains(v)) matches.Add(v);

            var matchSet = new HashSet<ScriptureMetricsVerse>(matches);
            // The open runs are copied with ToList before any removal, because entries leave the
            // dictionary inside the loop. A verse that misses one window closes its run, and a
            // later match starts a new run.
            foreach (var (v, r) in open.ToList())
                if (!matchSet.Contains(v)) { close(v, r); open.Remove(v); }
            foreach (var v in matches)
            {
                // A run counts as unique if any of its windows matched uniquely.
                if (open.TryGetValue(v, out var r)) { r.Last = i; r.Unique |= uniqueMatch; }
                else open[v] = new OpenRun { Start = i, Last = i, Unique = uniqueMatch };
            }
        }
        // Runs still open at the end of the transcript are closed with their last window.
        foreach (var (v, r) in open) close(v, r);
        // Longest runs come first; ties go to the earlier start and then to ordinal verse key,
        // which makes the pruning order fixed.
        var sorted = runs.OrderByDescending(r => r.Length)
            .ThenBy(r => r.StartWord).ThenBy(r => r.Verse.Key, System.StringComparer.Ordinal).ToList();
        List<MissedRun> kept = new();
        foreach (var r in sorted)
            if (!kept.Any(k => k.Verse != r.Verse && k.StartWord <= r.StartWord && k.EndWord >= r.EndWord))
                kept.Add(r);
        // The kept runs go back into transcript order for the report.
        return kept.OrderBy(r => r.StartWord).ToList();
    }

    // MARK: - Analysis

    /// <summary>
    /// Reads a session back into a report: a result per display, a result per call-out, the
    /// recitations that were never displayed, and the totals.
    /// </summary>
    public static ScriptureMetricsReport Analyze(
        ScriptureMetricsSession s,
        ScriptureMetricsLookup lookup,
        int recentWordWindow,
        IReadOnlyList<List<ScriptureMetricsVerse>>? precomputedHits = null)
    {
        // Every figure uses the settings in force at the end of the session.
        var settings = s.SettingsAtEnd;
        int triggerWords = settings.EffectiveTriggerWords;
        // The word list is parallel to the transcript, so an index into one also gives the
        // timestamp in the other.
        List<string> wordsList = s.Transcript.Select(w => w.W).ToList();
        // The end time is the latest of the recorded end, the last word and the last display. It
        // stands in for the hide time of displays that were never hidden and sets the session
        // duration.
        var end = System.Math.Max(
            s.EndedAt,
            System.Math.Max(s.Transcript.Count > 0 ? s.Transcript[^1].T : 0.0,
                s.Episodes.Count > 0 ? s.Episodes[^1].ShownAt : 0.0));

        var summary = new ScriptureMetricsReport.Summary
        {
            TranscriptWords = s.Transcript.Count,
            NoOverlayFailures = s.NoOverlayFailures,
        };
        var episodes = new List<ScriptureMetricsReport.EpisodeResult>();
        ScriptureMetricsEpisode? previous = null;

        foreach (var ep in s.Episodes)
        {
            var verseWords = lookup.VerseWords(ep.Verse);
            // A display still on screen at the end is treated as hidden at the end time.
            double hidden = ep.HiddenAt ?? end;
            int shownAt = WordCountAtOrBefore(ep.ShownAt, s.Transcript);
            // The window reaches back one verse length plus the recent-word window, and forward
            // one verse length past the hide time, so reading that started before the display or
            // ran past it is still caught. Example: shown at word 100, a 12-word verse and a
            // window of 20 give from=68; hidden at word 130 gives to=142, capped at the word
            // count.
            int from = System.Math.Max(0, shownAt - (verseWords.Count + recentWordWindow));
            int to = System.Math.Min(wordsList.Count, WordCountAtOrBefore(hidden, s.Transcript) + verseWords.Count);
            var alignment = from < to ? ScriptureMetricsAnalysis.Align(verseWords, wordsList.GetRange(from, to - from), lookup.WordsMatch) : null;
            bool readAloud = ScriptureMetricsAnalysis.WasReadAloud(alignment, verseWords.Count, triggerWords);
            // Alignment indexes are relative to the sliced range, so `from` is added before the
            // timestamps are read.
            double? firstAt = alignment is not null ? s.Transcript[from + alignment.FirstIndex].T : null;
            double? lastAt = alignment is not null ? s.Transcript[from + alignment.LastIndex].T : null;
            // The previous display is the one before it in session order, whether or not it was
            // read.
            var (step, skipped) = ScriptureMetricsAnalysis.Step(previous?.Verse, ep.Verse, lookup.VersesInChapter);
            // Only a repeat whose previous display was hidden, and not by being replaced, counts
            // as re-shown. The gap runs from that hide to this show, and a gap shorter than the
            // dwell is a flash.
            double? reshownAfter =
                step == "repeat" && previous?.HiddenAt is { } ph && previous.EndReason != ScriptureMetricsEndReason.Replaced
                    ? ep.ShownAt - ph : null;
            bool flash = reshownAfter is { } rs && rs < settings.DwellSeconds;

            var arm = ep.Arm;
            // A display counts as called out when its arm came at or before the show time, in the
            // same book, and in the arm's chapter or the next one.
            bool calledOut = arm is not null && arm.T <= ep.ShownAt
                && arm.Verse.Book == ep.Verse.Book
                && (ep.Verse.Chapter == arm.Verse.Chapter || ep.Verse.Chapter == arm.Verse.Chapter + 1);
            int matched = alignment?.Matched ?? 0;
            int verseCount = verseWords.Count;
            // When the verse was not read, the heard count, percentage and run are all reported as
            // zero. Example percentage: 9 of 12 words gives 75, and 1 of 8 (12.5) rounds away from
            // zero to 13.
            int spoken = readAloud ? matched : 0;
            int percent = readAloud && verseCount > 0 ? (int)System.Math.Round((double)matched / verseCount * 100, System.MidpointRounding.AwayFromZero) : 0;
            int runLength = readAloud ? alignment?.LongestRun ?? 0 : 0;

            // On-screen time is never negative. Latency is show time minus the first heard word,
            // so a negative value means the verse appeared before reading began. The verse counts
            // as cut short when its last heard word came after the hide time; a null last time
            // compares as false.
            episodes.Add(new ScriptureMetricsReport.EpisodeResult(
                ep.Verse.Key,
                ScriptureMetricsWire.Wire(ep.Trigger),
                ep.ShownAt,
                System.Math.Max(0, hidden - ep.ShownAt),
                ScriptureMetricsWire.Wire(ep.EndReason ?? ScriptureMetricsEndReason.SessionEnded),
                calledOut,
                calledOut ? arm!.CalloutApp ?? ScriptureMetricsWire.Wire(arm.Source) : null,
                calledOut ? ep.ShownAt - arm!.T : null,
                ep.TriggerRunLength,
                verseCount,
                spoken,
                percent,
                runLength,
                readAloud,
                readAloud ? firstAt : null,
                readAloud ? lastAt : null,
                readAloud && firstAt is { } fa ? ep.ShownAt - fa : null,
                readAloud && lastAt > hidden,
                readAloud && lastAt is { } la ? System.Math.Max(0, hidden - la) : null,
                step,
                skipped,
                reshownAfter,
                flash));
            // This is set after the result is added, so the next display is compared with this
            // one.
            previous = ep;
        }

        summary.VersesDisplayed = episodes.Count;
        summary.DistinctVersesDisplayed = episodes.Select(r => r.Verse).Distinct().Count();
        summary.ReadAloud = episodes.Count(r => r.ReadAloud);
        summary.NeverReadAloud = episodes.Count - summary.ReadAloud;
        summary.DisplaysCalledOut = episodes.Count(r => r.CalledOut);
        foreach (var r in episodes)
        {
            // Stats for a trigger are created the first time that trigger appears.
            if (!summary.DisplaysByTrigger.TryGetValue(r.Trigger, out var t))
                summary.DisplaysByTrigger[r.Trigger] = t = new ScriptureMetricsReport.TriggerStats();
            t.Displayed++;
            if (r.ReadAloud) t.ReadAloud++;
            // "first" steps fall under no case and are left out of all step totals.
            switch (r.Step)
            {
                case "sequential": summary.SequentialSteps++; break;
                case "skippedAhead": summary.SkippedAheadSteps++; summary.VersesSkipped += r.VersesSkipped; break;
                case "backward": summary.BackwardSteps++; break;
                case "repeat": summary.RepeatSteps++; break;
                case "otherPassage": summary.PassageChanges++; break;
            }
            if (r.ReshownAfterSeconds is not null) summary.Reshows++;
            if (r.Flash) summary.Flashes++;
            if (r.RemovedWhileBeingRead) summary.RemovedWhileBeingRead++;
        }

        // Read-aloud displays always have an alignment, so each one has a latency value.
        var shown = episodes.Where(r => r.ReadAloud).ToList();
        var latencies = shown.Select(r => r.DisplayLatencySeconds!.Value).ToList();
        summary.MedianPercentHeard = Percentile(shown.Select(r => (double)r.PercentHeard).ToList(), 0.5);
        summary.MedianDisplayLatencySeconds = Percentile(latencies, 0.5);
        summary.P90DisplayLatencySeconds = Percentile(latencies, 0.9);
        summary.MaxDisplayLatencySeconds = latencies.Count > 0 ? latencies.Max() : null;
        // A negative latency means the verse was on screen before its first word was heard.
        summary.ShownBeforeReadingBegan = latencies.Count(l => l < 0);
        summary.MedianOnScreenSeconds = Percentile(episodes.Select(r => r.OnScreenSeconds).ToList(), 0.5);

        // Only sequential, skipped-ahead and backward moves count toward the chronological
        // percentage; repeats and passage changes are left out. Example: 7 of 9 gives 777.8 per
        // mille, rounded to 778, then 77.8.
        int traceMoves = summary.SequentialSteps + summary.SkippedAheadSteps + summary.BackwardSteps;
        // With no such moves the percentage is never assigned.
        if (traceMoves > 0)
            summary.PercentChronological = System.Math.Round(
                (double)summary.SequentialSteps / traceMoves * 1000, System.MidpointRounding.AwayFromZero) / 10;

        var arms = new List<ScriptureMetricsReport.ArmResult>();
        for (int i = 0; i < s.Arms.Count; i++)
        {
            var arm = s.Arms[i];
            // Each arm is answered only by displays before the next arm; the last arm has no end
            // time.
            double until = i + 1 < s.Arms.Count ? s.Arms[i + 1].T : double.MaxValue;
            // The first display in session order inside that window, in the arm's book and in its
            // chapter or the next one, is taken as the answer.
            var answer = s.Episodes.FirstOrDefault(e =>
                e.ShownAt >= arm.T && e.ShownAt < until
                && e.Verse.Book == arm.Verse.Book
                && (e.Verse.Chapter == arm.Verse.Chapter || e.Verse.Chapter == arm.Verse.Chapter + 1));
            arms.Add(new ScriptureMetricsReport.ArmResult(
                arm.ExplicitVerse ? arm.Verse.Key : $"{arm.Verse.Book} {arm.Verse.Chapter}",
                arm.ExplicitVerse,
                ScriptureMetricsWire.Wire(arm.Source),
                arm.CalloutApp,
                arm.T,
                answer is not null,
                answer?.Verse.Key,
                answer is not null ? answer.ShownAt - arm.T : null));
        }
        summary.CallOuts = arms.Count;
        // Every source other than a network call-out is counted as spoken.
        summary.CallOutsSpoken = s.Arms.Count(a => a.Source != ScriptureMetricsArmSource.NetworkCallout);
        summary.CallOutsFromApps = s.Arms.Count(a => a.Source == ScriptureMetricsArmSource.NetworkCallout);
        summary.CallOutsDisplayed = arms.Count(a => a.Displayed);
        summary.CallOutsNeverDisplayed = arms.Count - summary.CallOutsDisplayed;
        summary.MedianSecondsFromCallOut = Percentile(arms.Where(a => a.Displayed).Select(a => a.SecondsToDisplay!.Value).ToList(), 0.5);

        // The context chapters for the KJV scan: each arm's chapter and the one after, and the
        // chapters of displayed verses.
        var kjvChapters = new HashSet<ScriptureMetricsChapter>();
        foreach (var arm in s.Arms)
        {
            kjvChapters.Add(arm.Verse.ChapterRef);
            kjvChapters.Add(new ScriptureMetricsChapter(arm.Verse.Book, arm.Verse.Chapter + 1));
        }
        foreach (var ep in s.Episodes) kjvChapters.Add(ep.Verse.ChapterRef);

        // The effective trigger-word count sets the window size for the scan.
        var runs = RecitedRuns(wordsList, triggerWords, kjvChapters, lookup, precomputedHits);
        var missed = new List<ScriptureMetricsReport.MissedResult>();
        foreach (var run in runs)
        {
            // A run's time span runs from its first word's timestamp to its last word's.
            double t0 = s.Transcript[run.StartWord].T, t1 = s.Transcript[run.EndWord].T;
            // The run counts as displayed when the same verse was on screen at any point from its
            // first word until one dwell after its last word.
            if (s.Episodes.Any(e => e.Verse == run.Verse && e.ShownAt <= t1 + settings.DwellSeconds && (e.HiddenAt ?? end) >= t0))
                continue;
            missed.Add(new ScriptureMetricsReport.MissedResult(
                run.Verse.Key,
                t0,
                run.Length,
                run.Length - triggerWords + 1,
                run.Unique,
                LikelyCause(run, t0, t1, s, settings),
                string.Join(' ', wordsList.GetRange(run.StartWord, run.Length))));
        }
        summary.MissedRecitations = missed.Count;
        summary.MissedUniqueRecitations = missed.Count(m => m.UniqueInKJV);
        summary.MissedWordSets = missed.Sum(m => m.WordSets);

        return new ScriptureMetricsReport
        {
            StartedAt = s.StartedAt,
            DurationMinutes = System.Math.Round(end / 60.0 * 10, System.MidpointRounding.AwayFromZero) / 10,
            SettingsAtStart = s.SettingsAtStart,
            SettingsAtEnd = settings,
            MissedScanRan = lookup.VersesContaining is not null,
            Totals = summary,
            Episodes = episodes,
            CallOuts = arms,
            Missed = missed,
        };
    }

    // MARK: - Likely cause for a missed run

    /// <summary>
    /// Best effort, checked in this order: another verse on screen, Sticky Call-Outs holding
    /// matching to another chapter, words not unique to one verse while uniqueness is required,
    /// or auto-display switched off.
    /// </summary>
    public static string LikelyCause(MissedRun run, double t0, double t1, ScriptureMetricsSession s, ScriptureMetricsSettings settings)
    {
        // The first display in session order whose time overlaps the run wins; a display never
        // hidden counts as on screen for good.
        var on = s.Episodes.FirstOrDefault(e => e.ShownAt <= t1 && (e.HiddenAt ?? double.MaxValue) >= t0);
        if (on is not null) return $"another verse was on screen ({on.Verse.Key})";
        if (settings.StickyCallOuts)
        {
            // The governing arm is the last one at or before the run's start. It blocks the run
            // when the run's verse lies outside that arm's book, chapter and following chapter.
            var active = s.Arms.LastOrDefault(a => a.T <= t0);
            if (active is not null && (active.Verse.Book != run.Verse.Book
                || (run.Verse.Chapter != active.Verse.Chapter && run.Verse.Chapter != active.Verse.Chapter + 1)))
                return $"Sticky Call-Outs held matching to {active.Verse.Book} {active.Verse.Chapter}";
        }
        // The causes are tried in a fixed order, and only the first that applies is reported.
        if (!run.Unique && settings.RequireUnique) return "the words are not unique to one verse";
        if (!settings.AutoDisplay) return "auto-display was off";
        // This fallback applies when none of the recorded settings or displays explain the miss.
        return "not matched live";
    }

    // MARK: - Rendering

    private static readonly System.Globalization.CultureInfo Us =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Finite whole values below 1e15 print with one decimal (12 gives "12.0"); every other value
    /// uses round-trip format (12.5 gives "12.5").
    /// </summary>
    public static string SwiftDouble(double v) =>
        double.IsFinite(v) && v == System.Math.Floor(v) && System.Math.Abs(v) < 1e15
            ? v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The column order must match the argument order in CsvRow; both list 23 fields.
    /// </summary>
    public const string CsvHeader = "started,minutes,triggerWords,armedTriggerWords,requireUnique,fastReferenceDisplay,dwellSeconds,stickyCallOuts,versesDisplayed,readAloud,neverRead,callOuts,callOutsDisplayed,medianPercentHeard,medianLatency,p90Latency,removedWhileBeingRead,flashes,backwardSteps,versesSkipped,percentChronological,missedRecitations,missedWordSets";

    /// <summary>
    /// These fixed lowercase words keep the output independent of bool.ToString casing.
    /// </summary>
    private static string Bool(bool v) => v ? "true" : "false";
    private static string OnOff(bool v) => v ? "on" : "off";

    /// <summary>The human-readable report.</summary>
    public static string TextReport(ScriptureMetricsReport r)
    {
        // Missing values print as a dash. Percentages round away from zero and show a dash when
        // the whole is zero. Times are right-aligned to width 7, for example "   12.5".
        string secs(double? v) => v is { } x ? x.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " s" : "—";
        string pct(int part, int whole) => whole > 0
            ? $"{(int)System.Math.Round((double)part / whole * 100, System.MidpointRounding.AwayFromZero)}%" : "—";
        string f7(double l) => l.ToString("F1", System.Globalization.CultureInfo.InvariantCulture).PadLeft(7);

        var t = r.Totals;
        var lines = new List<string>();
        // The US culture fixes the month name and the AM/PM marker.
        lines.Add($"AutoScripture Metrics — {r.StartedAt.ToString("MMM d, yyyy, h:mm tt", Us)} ({SwiftDouble(r.DurationMinutes)} min)");
        var settings = r.SettingsAtEnd;
        lines.Add($"Settings: trigger {settings.TriggerWords} words, after a call-out {settings.ArmedTriggerWords}, require unique {OnOff(settings.RequireUnique)}, fast reference display {OnOff(settings.FastReferenceDisplay)}, dwell {SwiftDouble(settings.DwellSeconds)} s, Sticky Call-Outs {OnOff(settings.StickyCallOuts)}, auto-display {OnOff(settings.AutoDisplay)}");
        // The note appears only when the start and end settings compare unequal.
        if (r.SettingsAtStart != r.SettingsAtEnd) lines.Add("(settings changed during the session; figures use the settings at the end)");
        lines.Add("");
        lines.Add($"1. Verses displayed: {t.VersesDisplayed} ({t.DistinctVersesDisplayed} different) from {t.TranscriptWords} transcribed words");
        lines.Add($"2. Read aloud after display: {t.ReadAloud} of {t.VersesDisplayed} ({pct(t.ReadAloud, t.VersesDisplayed)}); never read: {t.NeverReadAloud}");
        lines.Add($"3. Call-outs: {t.CallOuts} ({t.CallOutsSpoken} spoken, {t.CallOutsFromApps} from apps); displayed {t.CallOutsDisplayed}, never displayed {t.CallOutsNeverDisplayed}; median call-out to display {secs(t.MedianSecondsFromCallOut)}");
        lines.Add($"4. Displays that followed a call-out: {t.DisplaysCalledOut} of {t.VersesDisplayed}");
        // The median percentage is truncated, not rounded; for example, 87.5 prints as 87.
        lines.Add($"5. Words of the verse heard in the transcript: median {(t.MedianPercentHeard is { } p ? $"{(int)p}%" : "—")}");
        lines.Add($"6. Display speed (shown minus first heard word): median {secs(t.MedianDisplayLatencySeconds)}, 90th percentile {secs(t.P90DisplayLatencySeconds)}, slowest {secs(t.MaxDisplayLatencySeconds)}; shown before reading began {t.ShownBeforeReadingBegan}");
        lines.Add($"7. Smoothness: median on screen {secs(t.MedianOnScreenSeconds)}; taken down while still being read {t.RemovedWhileBeingRead}; re-shown after being taken down {t.Reshows}, of which flashes (within the dwell) {t.Flashes}");
        lines.Add($"8. Order: sequential {t.SequentialSteps}, skipped ahead {t.SkippedAheadSteps} ({t.VersesSkipped} verses skipped), backward {t.BackwardSteps}, repeat {t.RepeatSteps}, passage changes {t.PassageChanges}; chronological {(t.PercentChronological is { } c ? SwiftDouble(c) + "%" : "—")}");
        // The missed figures are shown only when the scan ran.
        lines.Add(r.MissedScanRan
            ? $"9. Recited but never displayed: {t.MissedRecitations} runs ({t.MissedUniqueRecitations} unique to one verse), {t.MissedWordSets} sets of {settings.EffectiveTriggerWords} consecutive words"
            : $"9. Recited but never displayed: not scanned (the KJV index was not ready)");
        if (t.NoOverlayFailures > 0)
            lines.Add($"10. Verses that could not show because the scene had no Scripture overlay: {t.NoOverlayFailures}");

        // Triggers are sorted by ordinal so the section order is stable from run to run.
        var byTrigger = t.DisplaysByTrigger.OrderBy(kv => kv.Key, System.StringComparer.Ordinal).ToList();
        if (byTrigger.Count > 0)
        {
            lines.Add("");
            lines.Add("By trigger:");
            for (int i = 0; i < byTrigger.Count; i++)
                lines.Add($"  {i + 1}. {byTrigger[i].Key}: {byTrigger[i].Value.Displayed} shown, {byTrigger[i].Value.ReadAloud} read aloud");
        }
        if (r.Episodes.Count > 0)
        {
            lines.Add("");
            lines.Add("Displays:");
            for (int i = 0; i < r.Episodes.Count; i++)
            {
                var ep = r.Episodes[i];
                // Verses that were not read show a flag in place of word and latency figures.
                string heaInfo = ep.ReadAloud ? $"{ep.WordsHeard}/{ep.VerseWords} words heard, latency {secs(ep.DisplayLatencySeconds)}" : "NOT READ";
                var flags = new List<string>();
                if (ep.CalledOut) flags.Add("called out");
                if (ep.RemovedWhileBeingRead) flags.Add("cut short");
                if (ep.Flash) flags.Add("flash");
                lines.Add($"  {i + 1}. {f7(ep.ShownAt)} s  {ep.Verse}  [{ep.Trigger}]  {ep.Step}  {heaInfo}, up {secs(ep.OnScreenSeconds)}, ended {ep.EndReason}{(flags.Count == 0 ? "" : " — " + string.Join(", ", flags))}");
            }
        }
        if (r.CallOuts.Count > 0)
        {
            lines.Add("");
            lines.Add("Call-outs:");
            for (int i = 0; i < r.CallOuts.Count; i++)
            {
                var a = r.CallOuts[i];
                string result = a.Displayed ? "displayed " + a.DisplayedVerse + " after " + secs(a.SecondsToDisplay) : "NEVER DISPLAYED";
                // A call-out is labelled by its app when one was recorded, and by its source
                // otherwise.
                lines.Add($"  {i + 1}. {f7(a.At)} s  {a.Verse} via {a.CalloutApp ?? a.Source} — {result}");
            }
        }
        if (r.Missed.Count > 0)
        {
            lines.Add("");
            lines.Add("Recited but never displayed:");
            for (int i = 0; i < r.Missed.Count; i++)
            {
                var m = r.Missed[i];
                // Runs that were never unique in the KJV are marked so they can be weighed against
                // unique ones.
                lines.Add($"  {i + 1}. {f7(m.At)} s  {m.Verse}  {m.WordsSpoken} words{(m.UniqueInKJV ? "" : " (not unique)")} — {m.LikelyCause}: \"{m.Heard}\"");
            }
        }
        // Lines are joined with "\n" whatever the platform, and the output ends with a newline.
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// The time is converted to UTC and written to whole seconds with a Z suffix; fractions of a
    /// second are dropped.
    /// </summary>
    public static string Iso(System.DateTimeOffset d) =>
        d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The one-row-per-session CSV row for the aggregation sheet. Missed fields are empty when the scan did not run.</summary>
    public static string CsvRow(ScriptureMetricsReport r)
    {
        // Optional figures print with two decimals, or as an empty field when they are absent.
        string N(double? v) => v is { } x ? x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "";
        var t = r.Totals;
        var settings = r.SettingsAtEnd;
        string _s = ",";
        // The two missed-recitation fields are left empty when the scan did not run, so they are
        // not read as zero.
        return string.Join(_s, Iso(r.StartedAt), SwiftDouble(r.DurationMinutes),
            settings.TriggerWords.ToString(System.Globalization.CultureInfo.InvariantCulture), settings.ArmedTriggerWords.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Bool(settings.RequireUnique), Bool(settings.FastReferenceDisplay), SwiftDouble(settings.DwellSeconds),
            Bool(settings.StickyCallOuts),
            t.VersesDisplayed, t.ReadAloud, t.NeverReadAloud, t.CallOuts, t.CallOutsDisplayed,
            N(t.MedianPercentHeard), N(t.MedianDisplayLatencySeconds), N(t.P90DisplayLatencySeconds),
            t.RemovedWhileBeingRead, t.Flashes, t.BackwardSteps, t.VersesSkipped,
            N(t.PercentChronological), r.MissedScanRan ? t.MissedRecitations.ToString(System.Globalization.CultureInfo.InvariantCulture) : "", r.MissedScanRan ? t.MissedWordSets.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
    }

    // MARK: - Nested types

    /// <summary>How a verse aligned against the transcript: words matched, longest consecutive run, and the first and last transcript indexes.</summary>
    public sealed record Alignment(int Matched, int LongestRun, int FirstIndex, int LastIndex);

    /// <summary>A maximal run of transcript words forming a recited span of one verse.</summary>
    public sealed record MissedRun(ScriptureMetricsVerse Verse, int StartWord, int EndWord, bool Unique)
    {
        /// <summary>
        /// Both ends are inclusive, so a run on words 5 to 10 has length 6.
        /// </summary>
        public int Length => EndWord - StartWord + 1;
    }

    /// <summary>
    /// This is a class, so the run fetched with TryGetValue is the same object as the dictionary
    /// entry, and changing it updates the entry in place.
    /// </summary>
    private sealed class OpenRun { public int Start; public int Last; public bool Unique; }
}
