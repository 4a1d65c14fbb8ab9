using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// Pure decisions behind live Scripture follow-through (CONNECT-specific).
/// </summary>
public static class ScriptureFollowThrough
{
    /// <summary>How many non-distinctive opening words of a verse a lead-in may skip past.</summary>
    public const int MaxSkippedOpeners = 2;

    public const int MaxUncorroboratedAdvances = 2;

    /// <summary>
    /// Where <paramref name="verseWords"/> begins inside <paramref name="window"/>: the most verse words the
    /// end of the window lines up with. The recognizer merges speech into one chunk, so the verse's opening
    /// words may be missed or misheard while the rest of it is being spoken.
    /// </summary>
    public static LeadIn GetLeadIn(
        IReadOnlyList<string> window,
        IReadOnlyList<string> verseWords,
        System.Func<string, bool> isDistinctive,
        System.Func<string, string, bool> matches)
    {
        // With nothing heard or no verse words there is no lead-in. None has Length 0, which
        // ShouldAdvance always rejects.
        if (window.Count == 0 || verseWords.Count == 0) return LeadIn.None;

        // Where the window's own ending already runs into the verse, that wins first.
        int aligned = AlignmentLength(window, verseWords, matches);
        // An alignment that starts at the verse's very first word skips nothing, so the opener is
        // that first word.
        if (aligned > 0) return new LeadIn(aligned, 0, verseWords[0]);

        // Otherwise skip up to MaxSkippedOpeners opening words that are not distinctive, and align from
        // the next one, which has to be distinctive itself.
        int limit = System.Math.Min(MaxSkippedOpeners, verseWords.Count - 1);
        // limit is at most Count - 1, so at least one verse word always remains after skipping,
        // and a one-word verse gets no skipping at all. A three-word verse allows two skips and a
        // two-word verse one.
        for (int skipped = 0; skipped < limit; skipped++)
        {
            // A distinctive opening word is never skipped, and no word after it is tried either.
            if (isDistinctive(verseWords[skipped])) break;

            // Because skipped stays below Count - 1, this list holds at least one word, so reading
            // inside[0] cannot run past the end.
            var inside = verseWords.Skip(skipped + 1).ToList();
            string opener = inside[0];
            // For "and the LORD spake", skipping "and" leaves "the", which is not distinctive, so
            // the loop goes on. Skipping "the" as well leaves "LORD", which aligns with
            // SkippedOpeners 2.
            if (!isDistinctive(opener)) continue;

            int length = AlignmentLength(window, inside, matches);
            // skipped + 1 is the number of words dropped, one more than the loop index.
            if (length > 0) return new LeadIn(length, skipped + 1, opener);
        }
        return LeadIn.None;
    }

    /// <summary>The most verse words the end of <paramref name="window"/> lines up with, at most 8, else 0.</summary>
    private static int AlignmentLength(
        IReadOnlyList<string> window, IReadOnlyList<string> verseWords, System.Func<string, string, bool> matches)
    {
        // The longest overlap is tried first, so the first agreement found is the longest. The
        // window's last length words must match the verse's first length words in order. For
        // window "said unto them the" against verse "unto them the Lord", length 4 fails and
        // length 3 agrees, giving 3.
        for (int length = System.Math.Min(System.Math.Min(window.Count, verseWords.Count), 8); length >= 1; length--)
        {
            int offset = window.Count - length;
            bool agree = true;
            for (int i = 0; i < length; i++)
                if (!matches(window[offset + i], verseWords[i]))
                {
                    agree = false;
                    break;
                }
            if (agree) return length;
        }
        return 0;
    }

    /// <summary>
    /// Whether an anchored lead-in is strong enough to advance the verse to the fresh matches.
    ///
    /// <para>Any lead-in advances while <b>anticipating</b> the next verse. Otherwise it needs three words
    /// running, or a lead-in reached by skipping openers, or a distinctive word among the words it aligned,
    /// so a stop word drifting past does not turn the page.</para>
    /// </summary>
    public static bool ShouldAdvance(
        LeadIn lead,
        IReadOnlyList<string> verseWords,
        bool anticipating,
        System.Func<string, bool> isDistinctive)
    {
        // An empty alignment never advances, even while anticipating.
        if (lead.Length < 1) return false;
        if (anticipating) return true;
        if (lead.Length >= 3) return true;
        if (lead.SkippedOpeners > 0) return true;
        // SkippedOpeners is 0 by this point, so the aligned words are the verse's own first words
        // and verseWords can be checked directly.
        return lead.Length == 2
            ? verseWords.Take(2).Any(isDistinctive)
            : isDistinctive(verseWords[0]);
    }

    /// <summary>
    /// Whether the verse on screen has been up longer than reading its words at <paramref name="rate"/>
    /// words per second would take. False while the rate is unknown or not positive.
    /// </summary>
    public static bool CurrentVerseOutstayed(int wordsInCurrentVerse, double secondsOnScreen, double? rate) =>
        rate is > 0 && wordsInCurrentVerse > 0 && secondsOnScreen > 0 &&
        secondsOnScreen > wordsInCurrentVerse / rate.Value;

    /// <summary>
    /// Whether to assume the reading has continued past the verse on screen: only while speech has been
    /// audible within <paramref name="audiblePresenceWindow"/>, only once the recognizer has produced no text
    /// for at least <paramref name="recognizerLagAllowance"/>, and only once the verse has outstayed its
    /// reading time (see <see cref="CurrentVerseOutstayed"/>).
    /// </summary>
    public static bool ShouldAssumeContinuation(
        double secondsOnScreen,
        int wordsInCurrentVerse,
        double? rate,
        double secondsSinceRecognizerText,
        double secondsSinceAudibleSpeech,
        double recognizerLagAllowance,
        double audiblePresenceWindow)
    {
        // Either guard alone rules out continuation: silence past the presence window, or
        // recognizer text newer than the lag allowance. Only then is the reading time checked. At
        // 2.5 words per second, a 20-word verse outstays after 8 s.
        if (secondsSinceAudibleSpeech > audiblePresenceWindow) return false;
        if (secondsSinceRecognizerText < recognizerLagAllowance) return false;
        return CurrentVerseOutstayed(wordsInCurrentVerse, secondsOnScreen, rate);
    }

    /// <summary>
    /// How long the recognizer may legitimately lag behind audible speech (see
    /// <see cref="ShouldAssumeContinuation"/>): the longest recent ingest gap, so a synchronous engine
    /// (ONNX, whisper.cpp), whose warm chunks take longer than Moonshine's, gets a longer allowance. Floored at
    /// <paramref name="pauseThreshold"/>, which is also the answer while no gap is known.
    /// </summary>
    public static double RecognizerLagAllowance(
        IReadOnlyList<double> recentIngestGaps, double pauseThreshold)
    {
        var known = recentIngestGaps.Where(g => g > 0).ToList();
        // Non-positive gaps count as unknown and are discarded. With a threshold of 1.0, gaps 0.4
        // and 1.8 give 1.8, and gaps 0.4 and 0.6 give 1.0.
        return known.Count == 0 ? pauseThreshold : System.Math.Max(pauseThreshold, known.Max());
    }

    /// <summary>
    /// Whether a run of identical fresh matches has gone on long enough to mean the preacher has gone back to
    /// a verse and is reading it through again, and so is no longer the continuation its opening words might
    /// have looked like.
    ///
    /// <para>A trigger below one counts as one.</para>
    /// </summary>
    public static bool MatchContradictsContinuation(int runLength, int triggerWords) =>
        runLength >= System.Math.Max(1, triggerWords);

    /// <summary>
    /// Whether the search is allowed to scan the whole Bible at all — withheld when sticky call-outs are on
    /// and an anchored arm holds a reference to follow.
    /// </summary>
    public static bool WholeBibleSearchAllowed(
        bool stickyCallOutsEnabled, bool armIsAnchored, bool hasArmedReference) =>
        !(stickyCallOutsEnabled && armIsAnchored && hasArmedReference);

    /// <summary>Whether the ministry Scripture defaults should be applied now: ministry is unlocked and they were not applied yet.</summary>
    public static bool MinistryScriptureDefaultsDue(bool ministryUnlocked, bool alreadyApplied) =>
        ministryUnlocked && !alreadyApplied;

    /// <summary>
    /// A call-out just landed: remember it first (deduped by chapter and pruned to the window), for the rank
    /// tie-break. A <i>chapter</i> is what has to repeat rather than a verse.
    /// </summary>
    public static List<RecentCallOut> RecordCallOut(
        IEnumerable<RecentCallOut> list, string bookAbbr, int chapter, double now, double windowSeconds)
    {
        // Any earlier entry for the same book and chapter is dropped, so a repeated chapter
        // appears once, with its newest time. Book abbreviations compare by exact string equality.
        var kept = list.Where(c => c.BookAbbr != bookAbbr || c.Chapter != chapter).ToList();
        // Newest first, so the list stays ordered by call-out time as long as now never goes
        // backwards.
        kept.Insert(0, new RecentCallOut(bookAbbr, chapter, now));
        // Pruning against the same now drops stale entries, while the fresh entry (age 0) always
        // survives a non-negative window.
        return PruneCallOuts(kept, now, windowSeconds);
    }

    /// <summary>The call-outs still inside the tie-break window.</summary>
    public static List<RecentCallOut> PruneCallOuts(
        IEnumerable<RecentCallOut> list, double now, double windowSeconds) =>
        list.Where(c => now - c.At <= windowSeconds).ToList();

    /// <summary>
    /// The pause guard: defer the current verse's hide one window so mid-verse speech resolves before it can
    /// hide. Once per verse only, and only while the last ingest is more recent than
    /// <paramref name="pauseThreshold"/>. Returns whether to defer now.
    /// </summary>
    public static bool ShouldDeferAutoHide(
        bool alreadyDeferred, double secondsSinceLastIngest, double pauseThreshold) =>
        !alreadyDeferred && secondsSinceLastIngest < pauseThreshold;

    /// <summary>
    /// How far to defer a verse's auto-hide at a pause guard: this session's own average seconds between
    /// strong, verified matches — the engine's pace, so Moonshine, whisper.cpp and ONNX each hide at their own
    /// moment rather than one shared constant standing in for all of them. Falls back to
    /// <paramref name="pauseThreshold"/> while no gap is known.
    /// </summary>
    public static double AutoHideDeferral(
        IReadOnlyList<double> recentMatchGaps, double pauseThreshold)
    {
        var known = recentMatchGaps.Where(g => g > 0).ToList();
        // This is the plain mean of the positive gaps and, unlike RecognizerLagAllowance, it has
        // no floor at pauseThreshold, so a fast session can defer for less than the threshold.
        // Gaps 2 and 4 give 3.
        return known.Count == 0 ? pauseThreshold : known.Sum() / known.Count;
    }

    /// <summary>
    /// What one lead-in turned out to be: how many verse words the window's end aligned with, how many
    /// opening words of the verse were skipped to reach them, and the verse word the alignment starts at.
    /// </summary>
    public readonly record struct LeadIn(int Length, int SkippedOpeners, string? Opener)
    {
        /// <summary>
        /// Length 0 makes ShouldAdvance reject this value.
        /// </summary>
        public static readonly LeadIn None = new(0, 0, null);
    }

    /// <summary>
    /// Accumulates genuine speech duration against words heard, for a speaking rate in words per second.
    /// </summary>
    public struct ReadingRate
    {
        /// <summary>The band of words per second taken as real reading pace; outside it a measurement is dropped.</summary>
        public const double PlausibleMin = 0.5;
        /// <summary>
        /// 30 words in 2 s is 15 per second and is dropped, and so is 1 word in 4 s, at 0.25.
        /// </summary>
        public const double PlausibleMax = 8.0;

        /// <summary>
        /// These totals hold only the chunks that passed Record's checks.
        /// </summary>
        int _words;
        double _seconds;

        /// <summary>
        /// Adds one chunk. Zero words or zero speech seconds are not information and are ignored, and so is a
        /// chunk whose own rate falls outside the plausible band.
        /// </summary>
        public void Record(int wordsRead, double seconds)
        {
            if (wordsRead <= 0 || seconds <= 0) return;

            double rate = wordsRead / seconds;
            // The band is checked per chunk, so one implausible chunk cannot skew the running
            // totals.
            if (rate < PlausibleMin || rate > PlausibleMax) return;

            _words += wordsRead;
            _seconds += seconds;
        }

        /// <summary>
        /// Unmeasurable until both halves are known: <c>null</c> for an empty accumulator, or one whose rate
        /// lies outside the plausible band.
        /// </summary>
        public readonly double? WordsPerSecond
        {
            get
            {
                // Null until at least one chunk has been accepted.
                if (_words <= 0 || _seconds <= 0) return null;
                double rate = _words / _seconds;
                return rate >= PlausibleMin && rate <= PlausibleMax ? rate : null;
            }
        }
    }

    /// <summary>A chapter the preacher recently called out — its book, the chapter, and when.</summary>
    public sealed record RecentCallOut(string BookAbbr, int Chapter, double At);
}
