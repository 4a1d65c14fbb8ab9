using System.Text.Json.Serialization;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// One instrumentation report for a session.
///
/// Counts only -- no sermon text is stored. Verses are named the way the
/// history names them, Book C:V.
/// </summary>
public sealed class ScriptureMetricsReport
{
    public DateTimeOffset StartedAt { get; init; }
    public double DurationMinutes { get; init; }

    /// <summary>
    /// Settings as they were when the session began. Settings can change
    /// during a session, so SettingsAtEnd is kept alongside.
    /// </summary>
    public required ScriptureMetricsSettings SettingsAtStart { get; init; }

    /// <summary>The settings in force when the session ended.</summary>
    public required ScriptureMetricsSettings SettingsAtEnd { get; init; }

    /// <summary>
    /// True when the missed-verse scan ran during this session. When it is
    /// off, every missed-verse number in the report is zero, and a reader must
    /// be able to tell "nothing was missed" from "nobody was looking".
    /// </summary>
    public bool MissedScanRan { get; init; }

    /// <summary>
    /// The JSON key is "summary", not "Totals", so renaming this property leaves the serialized
    /// report unchanged, and readers of the file must look for "summary".
    /// </summary>
    [JsonPropertyName("summary")]
    public required Summary Totals { get; init; }

    /// <summary>Every verse shown, with how it was shown and how long it stayed.</summary>
    public required List<EpisodeResult> Episodes { get; init; }

    /// <summary>Every callout heard, whether or not a verse followed.</summary>
    public required List<ArmResult> CallOuts { get; init; }

    /// <summary>Recitations that never made it to the screen.</summary>
    public required List<MissedResult> Missed { get; init; }

    /// <summary>
    /// This returns the same Summary object as Totals. It is ignored during serialization so the
    /// totals are written once, not twice under two keys.
    /// </summary>
    [JsonIgnore]
    public Summary SummaryJson => Totals;

    /// <summary>
    /// This is a positional record, so its JSON property names come from these parameter names.
    /// Renaming a parameter changes the keys in saved reports.
    /// </summary>
    public sealed record EpisodeResult(
        string Verse, string Trigger, double ShownAt, double OnScreenSeconds, string EndReason,
        bool CalledOut, string CalloutSource, double? SecondsFromCallOut,
        int? TriggerRunLength,
        int VerseWords, int WordsHeard, int PercentHeard, int LongestHeardRun,
        bool ReadAloud, double? FirstHeardAt, double? LastHeardAt,
        double? DisplayLatencySeconds, bool RemovedWhileBeingRead,
        double? LingeredAfterReadingSeconds, string Step, int VersesSkipped,
        // Seconds until this verse was shown again, if it was.
        double? ReshownAfterSeconds, bool Flash);

    /// <summary>
    /// One callout, together with whether a verse was displayed after it.
    /// </summary>
    /// <param name="Verse">The verse the callout named.</param>
    /// <param name="ExplicitVerse">
    /// The callout gave both a verse number and a reference.
    /// </param>
    /// <param name="Source">Where the callout was heard.</param>
    /// <param name="CalloutApp">The process the speech came in on.</param>
    public sealed record ArmResult(
        string Verse, bool ExplicitVerse, string Source, string CalloutApp,
        double At, bool Displayed, string DisplayedVerse, double? SecondsToDisplay);

    /// <summary>
    /// A verse that was recited but never reached the screen. LikelyCause is
    /// a guess, not a certainty.
    /// </summary>
    public sealed record MissedResult(
        string Verse, double At, int WordsSpoken, int WordSets, bool UniqueInKJV,
        string LikelyCause, string Heard);

    /// <summary>
    /// These are per-trigger display counts, stored as the values of Summary.DisplaysByTrigger.
    /// Setters are public so the counts can be incremented while episodes are tallied.
    /// </summary>
    public sealed class TriggerStats
    {
        public int Displayed { get; set; }
        public int ReadAloud { get; set; }
    }

    public sealed class Summary
    {
        public int TranscriptWords { get; set; }
        public int VersesDisplayed { get; set; }
        public int DistinctVersesDisplayed { get; set; }
        public int ReadAloud { get; set; }
        public int NeverReadAloud { get; set; }
        public int DisplaysCalledOut { get; set; }
        public int CallOuts { get; set; }
        public int CallOutsSpoken { get; set; }
        public int CallOutsFromApps { get; set; }
        public int CallOutsDisplayed { get; set; }
        public int CallOutsNeverDisplayed { get; set; }
        public double? MedianSecondsFromCallOut { get; set; }
        public double? MedianPercentHeard { get; set; }
        public double? MedianDisplayLatencySeconds { get; set; }
        public double? P90DisplayLatencySeconds { get; set; }
        public double? MaxDisplayLatencySeconds { get; set; }
        public int ShownBeforeReadingBegan { get; set; }

        /// <summary>
        /// How long a verse typically stayed up before something ended it.
        /// </summary>
        public double? MedianOnScreenSeconds { get; set; }
        public int RemovedWhileBeingRead { get; set; }

        public int Reshows { get; set; }
        public int Flashes { get; set; }
        public int SequentialSteps { get; set; }
        public int SkippedAheadSteps { get; set; }
        public int VersesSkipped { get; set; }
        public int BackwardSteps { get; set; }
        public int RepeatSteps { get; set; }
        public int PassageChanges { get; set; }
        public double? PercentChronological { get; set; }
        /// <summary>
        /// Read these counts together with MissedScanRan. When the scan was off they are zero even
        /// if verses were missed.
        /// </summary>
        public int MissedRecitations { get; set; }
        public int MissedUniqueRecitations { get; set; }
        public int MissedWordSets { get; set; }
        public int NoOverlayFailures { get; set; }
        /// <summary>
        /// Keys are compared ordinally, so triggers serialize in a fixed byte order that does not
        /// depend on insertion order or the machine's culture. Keys differing only in case stay
        /// separate entries.
        /// </summary>
        public SortedDictionary<string, TriggerStats> DisplaysByTrigger { get; set; } =
            new(StringComparer.Ordinal);
    }
}
