/*
 * Records and enums that describe one listening session's scripture metrics: timed transcript
 * words, arm events, on-air episodes, and the settings at start and end. A session collects these
 * in its lists as it runs. An episode is created with its show time and is later closed by setting
 * HiddenAt and EndReason. Wire turns an enum member into camelCase text for output.
 */
namespace PelvaLia.Core.Scripture;

public sealed record ScriptureMetricsVerse(string Book, int Chapter, int Verse)
{
    /// <summary>
    /// Key is built as "Book Chapter:Verse", so ("John", 3, 16) yields "John 3:16".
    /// </summary>
    public string Key => $"{Book} {Chapter}:{Verse}";
    /// <summary>
    /// ChapterRef builds a new record on each read, but records compare by value, so two verses
    /// from the same chapter give equal ChapterRefs.
    /// </summary>
    public ScriptureMetricsChapter ChapterRef => new(Book, Chapter);
}

public sealed record ScriptureMetricsChapter(string Book, int Chapter);

public sealed record ScriptureMetricsWord(string W, double T);

public enum ScriptureMetricsTrigger
{
    Explicit, Ordinal, Phrase, Movement, AutoTag,
    SpokenReference, SkipTokenMomentum, FollowAhead, CalloutLeadIn, ArmedChapterMatch, RecentCallOutMatch,
    WholeBibleMatch, AssumedContinuation, NetworkCalloutDisplay, OperatorPill,
}
public enum ScriptureMetricsArmSource
{
    ExplicitVerse, ExplicitChapter, ExplicitNumber, OrdinalCue, Phrase,
    SpokenReference, LateVerseCue, NetworkCallout,
}
public enum ScriptureMetricsEndReason
{
    SpokenSwitch, Dealt, Dwell,
    Replaced, AutoHide, OperatorDismissed, OperatorTookOver, CalloutCleared, FeatureOff, SessionEnded,
}

public static class ScriptureMetricsWire
{
    public static string Wire(this Enum value)
    {
        string s = value.ToString();
        // Only the first character is lowered, so ScriptureMetricsEndReason.AutoHide becomes
        // "autoHide" and Explicit becomes "explicit".
        return char.ToLowerInvariant(s[0]) + s[1..];
    }
}

public sealed record ScriptureMetricsArm(
    ScriptureMetricsVerse Verse,
    bool ExplicitVerse,
    ScriptureMetricsArmSource Source,
    double T,
    string CalloutApp);

/// <summary>An actual on-air show→hide interval. Mutable so that it can be
/// closed in place.</summary>
public sealed class ScriptureMetricsEpisode
{
    public required ScriptureMetricsVerse Verse { get; init; }
    public required ScriptureMetricsTrigger Trigger { get; init; }
    public required double ShownAt { get; init; }
    /// <summary>
    /// HiddenAt and EndReason stay null while the episode is still on air.
    /// </summary>
    public double? HiddenAt { get; set; }
    public ScriptureMetricsEndReason? EndReason { get; set; }
    public int? TriggerRunLength { get; init; }
    public ScriptureMetricsArm? Arm { get; init; }
}

/// <summary>
/// EffectiveTriggerWords: a TriggerWords of 2 yields 4, while 6 stays 6.
/// </summary>
public sealed record ScriptureMetricsSettings(
    int TriggerWords,
    int ArmedTriggerWords,
    bool RequireUnique,
    bool FastReferenceDisplay,
    double DwellSeconds,
    bool StickyCallOuts,
    bool AutoDisplay)
{
    /// <summary>Trigger word count clamped to ≥ 4 regardless of the setting.</summary>
    public int EffectiveTriggerWords => Math.Max(4, TriggerWords);
}

/// <summary>One listening session. Mutable: built up across a session's life.</summary>
public sealed class ScriptureMetricsSession
{
    public DateTimeOffset StartedAt { get; init; }
    public required ScriptureMetricsSettings SettingsAtStart { get; init; }
    public required ScriptureMetricsSettings SettingsAtEnd { get; set; }

    public List<ScriptureMetricsWord> Transcript { get; } = new();
    public List<ScriptureMetricsArm> Arms { get; } = new();
    public List<ScriptureMetricsEpisode> Episodes { get; } = new();
    public int NoOverlayFailures { get; set; }
    public double EndedAt { get; set; }

    /// <summary>
    /// Only the three lists count here, so NoOverlayFailures, EndedAt and the settings are ignored.
    /// </summary>
    public bool IsEmpty => Transcript.Count == 0 && Arms.Count == 0 && Episodes.Count == 0;
}
