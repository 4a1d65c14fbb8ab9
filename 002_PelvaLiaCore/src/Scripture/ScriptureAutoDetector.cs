/*
 * Watches live transcript text for spoken scripture and drives a verse overlay through the host
 * interface. Attach routes a source's Progress and Final text into Ingest. Ingest tracks
 * recognizer segments and timing, then at most once per ProcessIntervalSeconds calls Process.
 * Process tries, in order, spoken-reference arming, skip cues, follow-ahead from the shown verse,
 * lead-in to the armed verse, and index matches, and stops at the first stage that shows a verse.
 * ApplyVerse is the only caller of the host's ShowVerse, and it updates the shared current and
 * armed state. Tick must be called regularly by the host so assumed continuation and dwell-based
 * auto-hide run against the injected clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelvaLia.Core.Scripture;

public sealed class ScriptureAutoDetector
{
    public ScriptureDetectorSettings Settings { get; }

    /// <summary>
    /// Defaults to the null sink's shared Instance, so every metrics call below can run without a
    /// null check.
    /// </summary>
    public IScriptureMetricsSink Metrics { get; set; } = NullScriptureMetricsSink.Instance;

    private readonly SpokenReferenceParser _parser = new();

    /// <summary>
    /// All timing fields hold clock seconds. NegativeInfinity means "never happened", so the first
    /// elapsed-time comparison against it yields +infinity.
    /// </summary>
    private double _lastIngestAt = double.NegativeInfinity;
    private double _lastProcessAt = double.NegativeInfinity;
    private double _armedAt = double.NegativeInfinity;
    /// <summary>
    /// Replaced wholesale by ScriptureFollowThrough.RecordCallOut and PruneCallOuts rather than
    /// edited in place. It holds the book and chapter pairs named within the sticky window.
    /// </summary>
    private List<ScriptureFollowThrough.RecentCallOut> _recentCallOuts = new();
    /// <summary>
    /// Holds up to the last 12 positive gaps between Ingest calls, oldest dropped first.
    /// ContinuationTick feeds them to RecognizerLagAllowance.
    /// </summary>
    private readonly List<double> _recentIngestGaps = new();
    private double _lastAppliedAt = double.NegativeInfinity;
    private double _lastContinuationTickAt = double.NegativeInfinity;
    /// <summary>
    /// Holds up to the last 8 positive gaps between successful matches. AutoHideDeferral reads them
    /// in both DwellTick and IsBeingRead.
    /// </summary>
    private readonly List<double> _recentMatchGaps = new();
    private double _lastMatchAt = double.NegativeInfinity;

    /// <summary>
    /// Words banked from earlier recognizer segments, capped at 24. Process prefixes them to each
    /// new transcript so a match can span a segment boundary.
    /// </summary>
    private List<string> _committedWords = new();
    private List<string> _committedRefTokens = new();
    /// <summary>
    /// The longest form of the current segment seen so far. TrackSegment banks it once a shorter,
    /// non-prefix transcript shows that a new segment began.
    /// </summary>
    private List<string> _segmentMaxWords = new();
    private List<string> _segmentMaxRefTokens = new();
    public IReadOnlyList<string> SegmentMaxWords => _segmentMaxWords;

    /// <summary>
    /// Passed to the host as status text while the state is Building. Failed uses the next
    /// constant, and the other states clear the text.
    /// </summary>
    public const string IndexBuildingText =
        "Preparing scripture matching — spoken references work now, recited verses once this finishes.";
    public const string IndexFailedText =
        "Scripture matching is unavailable: the KJV text could not be loaded. Spoken references still work.";

    /// <summary>
    /// Only the last 12 words, and the last 12 reference tokens, are handed to the matchers and the
    /// parser.
    /// </summary>
    private const int WindowSize = 12;
    private const int RecentIngestGapCount = 12;
    private const int RecentMatchGapCount = 8;

    private readonly IScriptureDetectorHost _host;
    private readonly Func<double> _clock;

    private KJVMatchIndex? _index;

    /// <summary>
    /// Set when an Ingest arrives more than PauseThresholdSeconds after the previous one. It lowers
    /// ArmedReferenceThreshold by one, and is cleared when a different book or chapter is armed or
    /// the arm is cleared.
    /// </summary>
    private bool _pausedBeforeCurrentBurst;

    private BibleBook? _armedBook;
    private int _armedChapter;
    private int _armedVerse;
    /// <summary>
    /// Spoken references store "Abbr|chapter" here. ArmFromCallout and consecutive ApplyVerse store
    /// "Abbr chapter:verse".
    /// </summary>
    private string? _armedKey;
    private bool _armedExplicitVerse;
    /// <summary>
    /// Set on every arm and cleared by Disarm. It gates whole-Bible search permission and
    /// ContinuationTick.
    /// </summary>
    private bool _armIsAnchored;
    /// <summary>
    /// Counts verses advanced by ContinuationTick since the last Ingest. Ingest resets it to 0, and
    /// ContinuationTick stops at 2.
    /// </summary>
    private int _uncorroboratedAdvances;
    /// <summary>
    /// The last reference parsed from speech. Because the same reference is reparsed while it stays
    /// in the window, this makes WaitForRecital hiding and Immediate display fire once per change.
    /// </summary>
    private string? _lastSpokenRefKey;

    /// <summary>
    /// Set by ApplyVerse and cleared by HideOverlay. The host is asked to hide only while it is
    /// set.
    /// </summary>
    private bool _detectorOwnsOverlay;
    private string? _currentVerseKey;
    private BibleBook? _currentBook;
    private int _currentChapter;
    private int _currentVerse;
    private bool _hintedNoOverlay;
    /// <summary>
    /// Learns words per second from how long each shown verse stayed up before a different verse
    /// replaced it.
    /// </summary>
    private ScriptureFollowThrough.ReadingRate _readingRate;
    /// <summary>
    /// Passed to ShouldDeferAutoHide so it knows whether this verse's hide was already deferred.
    /// ApplyVerse resets it.
    /// </summary>
    private bool _autoHideDeferred;

    /// <summary>
    /// Set by ApplyVerse and cleared by HideOverlay and AdoptManualNavigation. ContinuationTick
    /// does nothing while it is false.
    /// </summary>
    private bool _continuationRunning;
    /// <summary>
    /// Clock time at which DwellTick hides the verse; null when no auto-hide is scheduled.
    /// DwellEndsAt mirrors it.
    /// </summary>
    private double? _dwellFireAt;

    private IScriptureTranscriptSource? _source;
    private Action<string>? _progressHandler;

    public event Action<string>? VerseShown;
    public event Action? VerseHidden;

    /// <summary>
    /// When set, ScheduleDwell uses it in place of AutoDwellSeconds, still floored at
    /// MinimumDwellSeconds.
    /// </summary>
    public double? CalloutDwellSecondsOverride { get; set; }

    /// <summary>
    /// Set by both callout entry points and cleared only by Teardown. While set, Ingest with
    /// detection off leaves the display alone, and dwell auto-hide needs CalloutAutoRemoveEnabled.
    /// </summary>
    public bool CalloutDriven { get; private set; }

    public ScriptureIndexState IndexState { get; private set; } = ScriptureIndexState.Idle;

    public double? DwellEndsAt { get; private set; }

    public bool IsHeld { get; private set; }

    public string? CurrentVerseKey => _currentVerseKey;
    public string? ArmedKey => _armedKey;
    public BibleBook? ArmedBook => _armedBook;
    public int ArmedChapter => _armedChapter;
    public int ArmedVerse => _armedVerse;
    public bool DetectorOwnsOverlay => _detectorOwnsOverlay;

    /// <summary>
    /// The clock must return seconds, since every elapsed value is compared with settings expressed
    /// in seconds.
    /// </summary>
    public ScriptureAutoDetector(IScriptureDetectorHost host, ScriptureDetectorSettings settings, Func<double> clock)
    {
        _host = host;
        Settings = settings;
        _clock = clock;
    }

    /// <summary>
    /// Detaches any earlier source first, so a handler is never left on two sources. One stored
    /// delegate serves both events, which lets Detach remove exactly it.
    /// </summary>
    public void Attach(IScriptureTranscriptSource source)
    {
        Detach();
        _source = source;
        _progressHandler = text => Ingest(text);
        source.Progress += _progressHandler;
        source.Final += _progressHandler;
    }

    public void Detach()
    {
        if (_source != null && _progressHandler != null)
        {
            _source.Progress -= _progressHandler;
            _source.Final -= _progressHandler;
        }
        _source = null;
        _progressHandler = null;
    }

    /// <summary>
    /// A null index means loading failed, so the state becomes Failed; any other value makes it
    /// Ready.
    /// </summary>
    public void SetIndex(KJVMatchIndex? index)
    {
        _index = index;
        SetIndexState(index == null ? ScriptureIndexState.Failed : ScriptureIndexState.Ready);
    }

    /// <summary>
    /// Returns at once unless the state is Idle. If Ingest has already moved the state to Building
    /// through EnsureIndexStarted, nothing is built here, and NeedsIndexBuild reports that case.
    /// Loading and building run on the thread pool, and an empty verse list ends in Failed.
    /// </summary>
    public async Task EnsureIndexAsync(BibleLoader loader)
    {
        if (IndexState != ScriptureIndexState.Idle)
        {
            return;
        }

        SetIndexState(ScriptureIndexState.Building);
        var index = await Task.Run(() =>
        {
            var verses = loader.LoadVerses("KJV");
            if (verses.Count == 0)
            {
                return null;
            }
            var built = new KJVMatchIndex();
            built.Build(verses);
            return built;
        });
        SetIndex(index);
    }

    /// <summary>
    /// Idle and Ready both map to an empty status string, which clears any earlier message.
    /// </summary>
    private void SetIndexState(ScriptureIndexState state)
    {
        IndexState = state;
        _host.SetIndexStatus(state switch
        {
            ScriptureIndexState.Building => IndexBuildingText,
            ScriptureIndexState.Failed => IndexFailedText,
            _ => "",
        });
    }

    /// <summary>
    /// Builds nothing itself. It only moves Idle to Building, which makes NeedsIndexBuild true.
    /// </summary>
    private void EnsureIndexStarted()
    {
        if (IndexState == ScriptureIndexState.Idle)
        {
            SetIndexState(ScriptureIndexState.Building);
        }
    }

    /// <summary>The KJV match index once it is built; null before then or when it failed.</summary>
    public KJVMatchIndex? Index => _index;

    public bool NeedsIndexBuild => IndexState == ScriptureIndexState.Building && _index == null;

    /// <summary>
    /// Arms an explicit verse without showing it. A verse below 1 is clamped to 1, and the key and
    /// text lookup use the clamped value, while the log and pill label use the verse as given. The
    /// hide check runs before the arm changes, so it compares against the verse currently on
    /// screen.
    /// </summary>
    public void ArmFromCallout(BibleBook book, int chapter, int verse, double dwellSeconds, string? calloutApp = null)
    {
        double now = _clock();
        int effectiveVerse = Math.Max(1, verse);
        HideForNewReferenceIfWaiting($"{book.Abbreviation} {chapter}:{effectiveVerse}");
        CalloutDriven = true;
        CalloutDwellSecondsOverride = dwellSeconds;
        _armedBook = book;
        _armedChapter = chapter;
        _armedVerse = effectiveVerse;
        _armedExplicitVerse = true;
        _armIsAnchored = true;
        _armedKey = $"{book.Abbreviation} {chapter}:{effectiveVerse}";
        _armedAt = now;
        NoteCallOut(book, chapter, now);
        _pausedBeforeCurrentBurst = false;
        _host.Log($"SCR: ARMED {book.Abbreviation} {chapter}:{verse} (network callout)");
        Metrics.Arm(book.Abbreviation, chapter, effectiveVerse, true, ScriptureMetricsArmSource.NetworkCallout, calloutApp);
        _host.SetRecognizedReference($"{book.Name} {chapter}:{verse}", true,
            _host.GetKjvVerseText(book, chapter, effectiveVerse));
    }

    /// <summary>
    /// Acts only in WaitForRecital mode. When a different reference arrives while a verse is shown,
    /// it hides that verse so the new one appears only once it is recited. For example, with "X
    /// 3:16" shown, the key "X 3:17" hides it with reason Replaced.
    /// </summary>
    private void HideForNewReferenceIfWaiting(string key)
    {
        if (Settings.AutoDisplayMode != ScriptureAutoDisplayMode.WaitForRecital)
        {
            return;
        }
        if (_currentVerseKey == null || key == _currentVerseKey)
        {
            return;
        }
        _host.Log($"SCR: new reference {key} — hiding {_currentVerseKey} until its recital");
        HideOverlay(ScriptureMetricsEndReason.Replaced);
    }

    /// <summary>
    /// Does nothing unless a callout drove the display. Otherwise it runs a full Teardown, which
    /// also disarms and drops banked words.
    /// </summary>
    public void ClearCalloutDisplay()
    {
        if (!CalloutDriven)
        {
            return;
        }
        Teardown(ScriptureMetricsEndReason.CalloutCleared);
    }

    /// <summary>
    /// Arms the way ArmFromCallout does, then shows the verse at once. Empty text falls back to the
    /// KJV lookup, and an empty version falls back to the "KJV" label.
    /// </summary>
    public void DisplayCallout(BibleBook book, int chapter, int verse, string text, string version, double dwellSeconds,
        string? calloutApp = null)
    {
        double now = _clock();
        int effectiveVerse = Math.Max(1, verse);
        CalloutDriven = true;
        CalloutDwellSecondsOverride = dwellSeconds;
        _armedBook = book;
        _armedChapter = chapter;
        _armedVerse = effectiveVerse;
        _armedExplicitVerse = true;
        _armIsAnchored = true;
        _armedAt = now;
        NoteCallOut(book, chapter, now);
        Metrics.Arm(book.Abbreviation, chapter, effectiveVerse, true, ScriptureMetricsArmSource.NetworkCallout, calloutApp);

        ApplyVerse(
            book,
            chapter,
            effectiveVerse,
            $"{book.Abbreviation} {chapter}:{effectiveVerse}",
            trigger: ScriptureMetricsTrigger.NetworkCalloutDisplay,
            overrideText: text.Length == 0 ? null : text,
            overrideVersion: version.Length == 0 ? null : version);
    }

    /// <summary>
    /// With detection off, this tears down only detector-driven state and leaves callout displays
    /// alone. It finishes any metrics recording and ignores the text.
    /// </summary>
    public void Ingest(string recognizedText)
    {
        if (!Settings.AutoDetectEnabled)
        {
            if (!CalloutDriven && (_detectorOwnsOverlay || _armedBook != null))
            {
                Teardown(ScriptureMetricsEndReason.FeatureOff);
            }
            if (Metrics.IsRecording)
            {
                Metrics.Finish();
            }
            return;
        }

        // Index building is flagged lazily on the first transcript after detection is enabled.
        EnsureIndexStarted();

        List<string> segmentWords = SpokenScripture.Words(recognizedText);

        // Segment tracking runs even for calls that the throttle below skips, so no segment is
        // lost between processing passes.
        TrackSegment(segmentWords, SpokenScripture.RefTokens(recognizedText));

        Metrics.ObservePartial(segmentWords);

        var now = _clock();
        // The first Ingest always counts as following a pause, because the gap from
        // NegativeInfinity is infinite.
        if (now - _lastIngestAt > Settings.PauseThresholdSeconds)
        {
            _pausedBeforeCurrentBurst = true;
        }
        if (!double.IsNegativeInfinity(_lastIngestAt))
        {
            double gap = now - _lastIngestAt;
            if (gap > 0)
            {
                _recentIngestGaps.Add(gap);
                if (_recentIngestGaps.Count > RecentIngestGapCount)
                {
                    _recentIngestGaps.RemoveAt(0);
                }
            }
        }
        _lastIngestAt = now;
        // Any new transcript counts as corroboration, so ContinuationTick may again assume up to
        // two verses.
        _uncorroboratedAdvances = 0;

        // Throttle: with an interval of 0.5, ingests at 10.0, 10.3 and 10.6 process only at 10.0
        // and 10.6.
        if (now - _lastProcessAt < Settings.ProcessIntervalSeconds)
        {
            return;
        }
        _lastProcessAt = now;
        // A partly built index is never consulted. With a null index, Process still handles spoken
        // references and skip cues.
        KJVMatchIndex? index = IndexState == ScriptureIndexState.Ready ? _index : null;
        Process(recognizedText, index, now);
    }

    /// <summary>
    /// Recognizers resend growing partials of one segment, so the longest is kept. With [a,b,c,d]
    /// stored, [a,b] is treated as a prefix and ignored. [x,y] banks the stored segment and
    /// replaces it. An equal or longer list always replaces it, and an empty list is ignored.
    /// </summary>
    private void TrackSegment(List<string> words, List<string> refTokens)
    {
        if (refTokens.Count == 0)
        {
            return;
        }
        if (_segmentMaxRefTokens.Count > 0 &&
            refTokens.Count < _segmentMaxRefTokens.Count &&
            !_segmentMaxRefTokens.Take(refTokens.Count).SequenceEqual(refTokens))
        {
            BankSegment();
        }
        if (refTokens.Count >= _segmentMaxRefTokens.Count)
        {
            _segmentMaxRefTokens = refTokens;
            _segmentMaxWords = words;
        }
    }

    /// <summary>
    /// Reports the segment to metrics and appends it to the committed lists, then keeps the last 24
    /// entries of each. The two lists are trimmed separately.
    /// </summary>
    private void BankSegment()
    {
        Metrics.Bank(_segmentMaxWords);
        _committedWords.AddRange(_segmentMaxWords);
        _committedRefTokens.AddRange(_segmentMaxRefTokens);
        _segmentMaxWords = new List<string>();
        _segmentMaxRefTokens = new List<string>();
        if (_committedWords.Count > 24)
        {
            _committedWords.RemoveRange(0, _committedWords.Count - 24);
        }
        if (_committedRefTokens.Count > 24)
        {
            _committedRefTokens.RemoveRange(0, _committedRefTokens.Count - 24);
        }
    }

    /// <summary>
    /// Being locked or disabled tears everything down and finishes metrics. Enabling resets the
    /// no-overlay hint, so the operator is warned again if the overlay is still missing.
    /// </summary>
    public void ApplyEnabledState(bool ministryUnlocked = true)
    {
        if (!ministryUnlocked)
        {
            Teardown(ScriptureMetricsEndReason.FeatureOff);
            Metrics.Finish();
            return;
        }
        if (Settings.AutoDetectEnabled)
        {
            _hintedNoOverlay = false;
            EnsureIndexStarted();
        }
        else
        {
            Teardown(ScriptureMetricsEndReason.FeatureOff);
            Metrics.Finish();
        }
    }

    /// <summary>
    /// Shows the armed reference on operator request. It needs a book and a positive chapter and
    /// verse, so a chapter-only arm at verse 0 does nothing.
    /// </summary>
    public void DisplayRecognizedReferenceNow()
    {
        var book = _armedBook;
        if (book == null || _armedChapter <= 0 || _armedVerse <= 0)
        {
            return;
        }
        ApplyVerse(book, _armedChapter, _armedVerse, $"{book.Abbreviation} {_armedChapter}:{_armedVerse}",
            trigger: ScriptureMetricsTrigger.OperatorPill);
    }

    /// <summary>
    /// Each stage that shows a verse returns, so the order below sets priority. The matching stages
    /// after the index check run only once the index is Ready.
    /// </summary>
    private void Process(string text, KJVMatchIndex? index, double now)
    {
        var settings = Settings;
        var words = _committedWords.Concat(SpokenScripture.Words(text)).ToList();
        if (settings.DebugOverlayEnabled)
        {
            string prefix = _armedBook is { } armedBook ? $"[armed {armedBook.Abbreviation} {_armedChapter}:{_armedVerse}] " : "";
            var refTokens = _committedRefTokens.Concat(SpokenScripture.RefTokens(text)).ToList();
            _host.SetDebugHeardText(prefix + string.Join(' ', refTokens.Skip(Math.Max(0, refTokens.Count - 12))));
        }
        // Fewer than 3 words, banked plus new, produce only the debug text.
        if (words.Count < 3)
        {
            return;
        }
        var usingWords = words.Skip(words.Count - Math.Min(WindowSize, words.Count)).ToList();

        var refTokensAligned = _committedRefTokens.Concat(SpokenScripture.RefTokens(text)).ToList();
        List<string> parseTokens = refTokensAligned.Skip(Math.Max(0, refTokensAligned.Count - WindowSize)).ToList();
        // With ListenForCallouts off, speech never arms anything. Clearing _lastSpokenRefKey when
        // no reference parses makes a later repeat count as a new change.
        var refParsed = settings.ListenForCallouts ? _parser.ParseLatest(parseTokens) : null;
        if (refParsed == null)
        {
            _lastSpokenRefKey = null;
        }
        if (refParsed != null)
        {
            var p = refParsed;
            // The arm key uses only book and chapter, so the pause flag survives a verse change
            // within the same chapter.
            string armKey = $"{p.Book.Abbreviation}|{p.Chapter}";
            if (armKey != _armedKey)
            {
                _pausedBeforeCurrentBurst = false;
            }
            // Logging and metrics run only when the armed reference actually changes, because each
            // pass reparses the same window.
            if (p.Book.Abbreviation != _armedBook?.Abbreviation || p.Chapter != _armedChapter || p.Verse != _armedVerse)
            {
                _host.Log($"SCR: ARMED {p.Book.Abbreviation} {p.Chapter}:{p.Verse}{(p.HasExplicitVerse ? "" : " (chapter only)")}");
                Metrics.Arm(p.Book.Abbreviation, p.Chapter, p.Verse, p.HasExplicitVerse, ScriptureMetricsArmSource.SpokenReference, null);
            }
            _armedBook = p.Book;
            _armedChapter = p.Chapter;
            _armedVerse = p.Verse;
            _armedExplicitVerse = p.HasExplicitVerse;
            _armIsAnchored = true;
            _armedKey = armKey;
            _armedAt = now;
            // Every parse refreshes the call-out's timestamp, keeping its chapter inside the
            // sticky window.
            NoteCallOut(p.Book, p.Chapter, now);
            string refKey = $"{p.Book.Abbreviation} {p.Chapter}:{p.Verse}";
            bool refChanged = refKey != _lastSpokenRefKey;
            _lastSpokenRefKey = refKey;
            if (refChanged)
            {
                HideForNewReferenceIfWaiting(refKey);
            }
            // The pill is updated only for a reference that is not already on screen. Immediate
            // mode also shows it, but only for an explicit verse and only the first time it is
            // parsed.
            if (refKey != _currentVerseKey)
            {
                _host.SetRecognizedReference($"{p.Book.Name} {p.Chapter}:{p.Verse}", false,
                    _host.GetKjvVerseText(p.Book, p.Chapter, p.Verse));
                if (refChanged && p.HasExplicitVerse && settings.AutoDisplayMode == ScriptureAutoDisplayMode.Immediate)
                {
                    ApplyVerse(p.Book, p.Chapter, p.Verse, refKey,
                        trigger: ScriptureMetricsTrigger.SpokenReference);
                }
            }
        }
        else if (settings.ListenForCallouts && _armedBook is { } lateBook && _armedChapter > 0 &&
                 _parser.LastStandaloneVerseCue(parseTokens, 0) is { } cue &&
                 cue >= 1 && cue <= lateBook.VerseCount(_armedChapter))
        {
            // Late verse cue: no full reference is in the window, but a chapter is armed and a
            // bare verse number falls within it. With chapter 3 holding 36 verses, a cue of 16
            // arms 3:16 and a cue of 40 is rejected. It re-arms only when the verse differs or the
            // previous arm was chapter-only.
            if (cue != _armedVerse || !_armedExplicitVerse)
            {
                _armedVerse = cue;
                _armedExplicitVerse = true;
                _armIsAnchored = true;
                _armedAt = now;
                NoteCallOut(lateBook, _armedChapter, now);
                _host.Log($"SCR: ARMED {lateBook.Abbreviation} {_armedChapter}:{cue} (late verse cue)");
                Metrics.Arm(lateBook.Abbreviation, _armedChapter, cue, true, ScriptureMetricsArmSource.LateVerseCue, null);
                string cueKey = $"{lateBook.Abbreviation} {_armedChapter}:{cue}";
                if (cueKey != _currentVerseKey)
                {
                    _host.SetRecognizedReference($"{lateBook.Name} {_armedChapter}:{cue}", false,
                        _host.GetKjvVerseText(lateBook, _armedChapter, cue));
                }
            }
        }

        // The skip target uses the shown verse's chapter, or the armed chapter when nothing is
        // shown. An in-range target stops processing even when it is already on screen.
        if (_parser.ParseSkipTarget(parseTokens) is { } skip)
        {
            var skipBook = _currentBook ?? _armedBook;
            int skipChapter = _currentBook != null ? _currentChapter : _armedChapter;
            if (skipBook != null && skipChapter >= 1 && skip >= 1 && skip <= skipBook.VerseCount(skipChapter))
            {
                string skipKey = $"{skipBook.Abbreviation} {skipChapter}:{skip}";
                if (skipKey != _currentVerseKey)
                {
                    ApplyVerse(skipBook, skipChapter, skip, skipKey,
                        trigger: ScriptureMetricsTrigger.SkipTokenMomentum);
                }
                return;
            }
        }

        if (index == null)
        {
            return;
        }

        // Follow-ahead compares the recent words with the openings of the next verses after the
        // shown one. The first candidate that passes ShouldAdvance wins and ends processing.
        if (_currentVerseKey != null && _currentVerse > 0 && _currentBook is { } current && _currentChapter > 0)
        {
            var currentWords = SpokenScripture.Words(_host.GetKjvVerseText(current, _currentChapter, _currentVerse));
            bool anticipating = ScriptureReadingProgress.IsAnticipatingNext(usingWords, currentWords, SpokenWordMatch.Matches);
            foreach (var candidate in NextVerseCandidates(current, _currentChapter, _currentVerse))
            {
                var candidateWords = SpokenScripture.Words(_host.GetKjvVerseText(candidate.Book, candidate.Chapter, candidate.Verse));
                if (candidateWords.Count == 0)
                {
                    continue;
                }
                var lead = ScriptureFollowThrough.GetLeadIn(usingWords, candidateWords, index.IsDistinctiveOpener, SpokenWordMatch.Matches);
                if (!ScriptureFollowThrough.ShouldAdvance(lead, candidateWords, anticipating, index.IsDistinctiveOpener))
                {
                    continue;
                }
                string candidateKey = $"{candidate.Book.Abbreviation} {candidate.Chapter}:{candidate.Verse}";
                _host.Log($"SCR: follow-ahead -> {candidateKey} (lead={lead.Length})");
                if (candidateKey != _currentVerseKey)
                {
                    ApplyVerse(candidate.Book, candidate.Chapter, candidate.Verse, candidateKey,
                        trigger: ScriptureMetricsTrigger.FollowAhead,
                        runLength: lead.Length);
                }
                return;
            }
        }

        // Lead-in runs when nothing is shown, or a fresh callout should replace what is shown, and
        // auto display is on. An explicit verse advances on 2 or more matched words, any skipped
        // openers, or one matched distinctive opener. A chapter-only arm uses ShouldAdvance
        // without anticipation.
        if ((_currentVerseKey == null || FreshCallOutTakeover) && settings.AutoDisplayEnabled &&
            _armedBook is { } leadInBook && _armedChapter > 0 && _armedVerse > 0)
        {
            int armedChapterVerses = leadInBook.VerseCount(_armedChapter);
            foreach (int candidateVerse in new[] { _armedVerse, _armedVerse + 1, _armedVerse + 2 })
            {
                // Candidates past the chapter's end are skipped. With verse 35 armed in a 36-verse
                // chapter, only verses 35 and 36 are tried.
                if (candidateVerse < 1 || candidateVerse > armedChapterVerses)
                {
                    continue;
                }
                var candidateWords = SpokenScripture.Words(_host.GetKjvVerseText(leadInBook, _armedChapter, candidateVerse));
                if (candidateWords.Count == 0)
                {
                    continue;
                }
                var lead = ScriptureFollowThrough.GetLeadIn(usingWords, candidateWords, index.IsDistinctiveOpener, SpokenWordMatch.Matches);
                bool advance;
                if (_armedExplicitVerse)
                {
                    advance = lead.Length >= 2 ||
                              lead.SkippedOpeners > 0 ||
                              (lead.Length == 1 && index.IsDistinctiveOpener(candidateWords[0]));
                }
                else
                {
                    advance = ScriptureFollowThrough.ShouldAdvance(lead, candidateWords, false,
                        index.IsDistinctiveOpener);
                }
                if (!advance)
                {
                    continue;
                }
                ApplyVerse(leadInBook, _armedChapter, candidateVerse, $"{leadInBook.Abbreviation} {_armedChapter}:{candidateVerse}",
                    trigger: ScriptureMetricsTrigger.CalloutLeadIn,
                    runLength: lead.Length);
                return;
            }
        }

        // Unarmed searches need a run of at least 4 words, whatever AutoMinWords says.
        int minWords = Math.Max(4, settings.AutoMinWords);
        KJVMatchIndex.Match? match = null;
        ScriptureMetricsTrigger matchTrigger = ScriptureMetricsTrigger.ArmedChapterMatch;

        // The cursor bounds follow the shown verse when it is in the armed book and no fresh
        // callout is pending. They move one ahead when the reader has outstayed it. For example,
        // with 3:16 shown in the armed chapter, low and high are 16, or 17 if outstayed. Otherwise
        // chapter and low are 0 and high is the armed verse.
        if (_armedBook is { } book)
        {
            bool outstayed = CurrentVerseOutstayedReader(now);
            int cursorChapter = 0;
            int cursorVerseLow = 0;
            if (_currentVerseKey != null && _currentBook?.Abbreviation == book.Abbreviation && !FreshCallOutTakeover)
            {
                cursorChapter = _currentChapter;
                cursorVerseLow = outstayed ? _currentVerse + 1 : _currentVerse;
            }
            int cursorVerseHigh = _currentVerseKey != null && _currentBook?.Abbreviation == book.Abbreviation &&
                                  _currentChapter == _armedChapter && !FreshCallOutTakeover
                ? (outstayed ? _currentVerse + 1 : _currentVerse)
                : _armedVerse;
            match = index.FindInChapter(usingWords, book.Abbreviation, _armedChapter, ArmedReferenceThreshold(), cursorChapter, cursorVerseLow, cursorVerseHigh);
        }

        // The sticky window is converted from minutes to seconds, and expired call-outs are
        // dropped before deciding how widely to search.
        double stickyWindow = settings.StickyCallOutMinutes * 60;
        _recentCallOuts = ScriptureFollowThrough.PruneCallOuts(_recentCallOuts, now, stickyWindow);

        bool wholeBibleAllowed = ScriptureFollowThrough.WholeBibleSearchAllowed(
            settings.StickyCallOuts, _armIsAnchored, _armedBook != null);
        bool freeRunWanted = wholeBibleAllowed &&
                             (!settings.StickyCallOuts || _recentCallOuts.Count == 0) &&
                             (settings.ListenForAnyVerse || _armedBook != null || _recentCallOuts.Count > 0 ||
                              _currentVerseKey != null);

        // Without a whole-Bible search, each other recent call-out chapter is searched. The
        // longest run wins, and on a tie the earlier entry stays.
        if (match == null && !freeRunWanted)
        {
            foreach (var entry in _recentCallOuts)
            {
                if (entry.BookAbbr == _armedBook?.Abbreviation && entry.Chapter == _armedChapter)
                {
                    continue;
                }
                var stickyMatch = index.FindInChapter(usingWords, entry.BookAbbr, entry.Chapter, minWords, 0, 0, 0);
                if (stickyMatch != null && stickyMatch.RunLength > (match?.RunLength ?? 0))
                {
                    match = stickyMatch;
                    matchTrigger = ScriptureMetricsTrigger.RecentCallOutMatch;
                }
            }
        }

        if (match == null && freeRunWanted)
        {
            matchTrigger = ScriptureMetricsTrigger.WholeBibleMatch;
            match = index.FindRecitation(usingWords, minWords, settings.AutoRequireDistinctive);
        }
        // A match whose book abbreviation is unknown to BibleData is discarded.
        if (match == null || BibleData.BookByAbbreviation(match.BookAbbr) is not { } newBook)
        {
            return;
        }

        // Cadence is recorded for every found match, including ones then held by the guard or
        // already shown. IsBeingRead depends on it.
        RecordMatchCadence(now);

        bool backedByLongerRun = ScriptureFollowThrough.MatchContradictsContinuation(match.RunLength, settings.AutoMinWords);
        // No-rewind guard: a match behind the shown verse in the same book is held, and only the
        // dwell restarts. For example, with 3:16 shown, a match on 3:14 is held unless a fresh
        // callout is pending or MatchContradictsContinuation accepts its run length.
        if (_currentVerseKey != null && !FreshCallOutTakeover && !backedByLongerRun &&
            match.BookAbbr == _currentBook?.Abbreviation &&
            (match.Chapter < _currentChapter || (match.Chapter == _currentChapter && match.Verse < _currentVerse)))
        {
            _host.Log($"SCR: no-rewind guard held {match.BookAbbr} {match.Chapter}:{match.Verse} behind {_currentVerseKey}");
            ScheduleDwell(now);
            return;
        }

        var key = $"{match.BookAbbr} {match.Chapter}:{match.Verse}";
        // Re-matching the verse already shown only extends its dwell.
        if (key == _currentVerseKey)
        {
            ScheduleDwell(now);
            return;
        }
        // With auto display off, matches can only move a verse that is already shown; they never
        // show the first one.
        if (_currentVerseKey == null && !settings.AutoDisplayEnabled)
        {
            return;
        }

        ApplyVerse(newBook, match.Chapter, match.Verse, key, trigger: matchTrigger, runLength: match.RunLength);
    }

    /// <summary>
    /// True when an arm happened after the last apply and points elsewhere. An explicit verse
    /// compares the full key, and a chapter-only arm compares book and chapter. Equal timestamps
    /// count as not fresh.
    /// </summary>
    private bool FreshCallOutTakeover
    {
        get
        {
            var armed = _armedBook;
            if (armed == null || !(_armedAt > _lastAppliedAt))
            {
                return false;
            }
            return _armedExplicitVerse
                ? $"{armed.Abbreviation} {_armedChapter}:{_armedVerse}" != _currentVerseKey
                : armed.Abbreviation != _currentBook?.Abbreviation || _armedChapter != _currentChapter;
        }
    }

    /// <summary>
    /// Without a placed overlay, this logs and records metrics, and shows the hint once until
    /// ApplyEnabledState resets it. Empty verse text aborts before any state changes.
    /// </summary>
    private void ApplyVerse(BibleBook book, int chapter, int verse, string key,
        ScriptureMetricsTrigger trigger,
        int? runLength = null,
        string? overrideText = null, string? overrideVersion = null)
    {
        double now = _clock();
        if (!_host.PreparePlacedOverlay())
        {
            _host.Log("SCR: applyVerse " + key + " — NO scripture overlay in active scene");
            Metrics.NoOverlay();
            if (!_hintedNoOverlay)
            {
                _hintedNoOverlay = true;
                _host.HintNoOverlay();
            }
            return;
        }
        string verseText = overrideText ?? _host.GetKjvVerseText(book, chapter, verse);
        if (verseText.Length == 0)
        {
            return;
        }
        // When moving to a different verse, the reading rate learns from the prior verse's word
        // count and how long it stayed up.
        string? priorKey = _currentVerseKey;
        if (priorKey != null && priorKey != key && _currentBook is { } priorBook &&
            _currentChapter > 0 && _currentVerse > 0)
        {
            int priorWordCount = SpokenScripture.Words(
                _host.GetKjvVerseText(priorBook, _currentChapter, _currentVerse)).Count;
            _readingRate.Record(priorWordCount, now - _lastAppliedAt);
        }
        _host.ShowVerse(
            new ScriptureVerseDisplay($"{book.Name} {chapter}:{verse}", verseText, overrideVersion ?? "KJV",
                book.Abbreviation, chapter, verse),
            Settings.OverlayFadeSeconds);
        // A consecutive advance drags the arm along, so the armed-chapter match keeps following
        // the reader. IsConsecutive receives the prior chapter's verse count.
        BibleBook? priorBookForAdvance = _currentBook;
        if (priorBookForAdvance != null && priorBookForAdvance.Id == book.Id &&
            ScriptureSequence.IsConsecutive(_currentChapter, _currentVerse, chapter, verse,
                priorBookForAdvance.VerseCount(_currentChapter)))
        {
            _armedBook = book;
            _armedChapter = chapter;
            _armedVerse = verse;
            _armedKey = key;
            _armedAt = now;
            _armIsAnchored = true;
        }
        _detectorOwnsOverlay = true;
        _currentVerseKey = key;
        _currentBook = book;
        _currentChapter = chapter;
        _currentVerse = verse;
        // Updated even when the same key is reapplied, which restarts both the reading-rate timing
        // and the FreshCallOutTakeover comparison.
        _lastAppliedAt = now;
        _autoHideDeferred = false;
        _continuationRunning = true;
        _host.SetRecognizedReference(null, false, null);
        _host.SetOnScreenReference($"{book.Name} {chapter}:{verse}");
        ScheduleDwell(now);
        // Metrics and VerseShown fire only when the key changes, not when the same verse is
        // reapplied.
        if (key != priorKey)
        {
            Metrics.VerseShown(book.Abbreviation, chapter, verse, trigger, runLength);
            VerseShown?.Invoke(key);
        }
    }

    /// <summary>
    /// The operator moved the overlay while the detector owned it. This adopts the new position as
    /// both current and armed, so later matching continues from there. It stops dwell and
    /// continuation, and ownership stays with the detector.
    /// </summary>
    public void AdoptManualNavigation(BibleBook book, int chapter, int verse)
    {
        if (!_detectorOwnsOverlay)
        {
            return;
        }
        double now = _clock();
        _dwellFireAt = null;
        DwellEndsAt = null;
        Metrics.VerseHidden(ScriptureMetricsEndReason.OperatorTookOver);
        _currentBook = book;
        _currentChapter = chapter;
        _currentVerse = verse;
        _currentVerseKey = $"{book.Abbreviation} {chapter}:{verse}";
        _armedBook = book;
        _armedChapter = chapter;
        _armedVerse = verse;
        _armedExplicitVerse = true;
        _armedAt = now;
        _lastAppliedAt = now;
        _continuationRunning = false;
    }

    /// <summary>
    /// Always clears the current verse, dwell and hold. The host is asked to hide, and VerseHidden
    /// raised, only when the detector owned the overlay and the host reports it visible.
    /// </summary>
    public void HideOverlay(ScriptureMetricsEndReason reason)
    {
        if (_currentVerseKey != null)
        {
            Metrics.VerseHidden(reason);
        }
        _dwellFireAt = null;
        DwellEndsAt = null;
        IsHeld = false;
        _host.SetHeld(false);
        _host.SetOnScreenReference(null);
        _continuationRunning = false;
        bool wasDetectorVerse = _detectorOwnsOverlay;
        _detectorOwnsOverlay = false;
        _currentVerseKey = null;
        _currentBook = null;
        _currentChapter = 0;
        _currentVerse = 0;
        if (!wasDetectorVerse || !_host.IsPlacedOverlayVisible())
        {
            return;
        }
        _host.HideOverlay(Settings.OverlayFadeSeconds);
        VerseHidden?.Invoke();
    }

    /// <summary>
    /// Beyond hiding and disarming, this ends callout mode. It resets _lastProcessAt so the next
    /// Ingest is processed immediately, and drops banked words.
    /// </summary>
    private void Teardown(ScriptureMetricsEndReason reason)
    {
        HideOverlay(reason);
        Disarm();
        CalloutDriven = false;
        CalloutDwellSecondsOverride = null;
        _lastProcessAt = double.NegativeInfinity;
        _committedWords = new List<string>();
        _committedRefTokens = new List<string>();
    }

    private void NoteCallOut(BibleBook book, int chapter, double now)
    {
        _recentCallOuts = ScriptureFollowThrough.RecordCallOut(
            _recentCallOuts, book.Abbreviation, chapter, now, Settings.StickyCallOutMinutes * 60);
    }

    /// <summary>
    /// Clears the armed reference and the pause flag, and removes the recognized-reference pill.
    /// </summary>
    private void Disarm()
    {
        _armedBook = null;
        _armedChapter = 0;
        _armedVerse = 0;
        _armedKey = null;
        _armIsAnchored = false;
        _pausedBeforeCurrentBurst = false;
        Metrics.ArmCleared();
        _host.SetRecognizedReference(null, false, null);
    }

    /// <summary>
    /// False when nothing valid is shown. Otherwise ScriptureFollowThrough judges the verse's word
    /// count against its time on screen and the learned rate.
    /// </summary>
    private bool CurrentVerseOutstayedReader(double now)
    {
        if (_currentBook is not { } book || _currentChapter <= 0 || _currentVerse <= 0)
        {
            return false;
        }
        int wordCount = SpokenScripture.Words(
            _host.GetKjvVerseText(book, _currentChapter, _currentVerse)).Count;
        return ScriptureFollowThrough.CurrentVerseOutstayed(wordCount, now - _lastAppliedAt, _readingRate.WordsPerSecond);
    }

    /// <summary>
    /// Mirrors the ingest-gap bookkeeping, but for successful matches, keeping up to 8 positive
    /// gaps.
    /// </summary>
    private void RecordMatchCadence(double now)
    {
        if (!double.IsNegativeInfinity(_lastMatchAt))
        {
            double gap = now - _lastMatchAt;
            if (gap > 0)
            {
                _recentMatchGaps.Add(gap);
                if (_recentMatchGaps.Count > RecentMatchGapCount)
                {
                    _recentMatchGaps.RemoveAt(0);
                }
            }
        }
        _lastMatchAt = now;
    }

    /// <summary>
    /// With fast display off, the threshold is 4. Otherwise quick is at least 3, and one word more
    /// is needed unless a pause preceded the burst. For example, AutoArmedMinWords 5 gives 5 after
    /// a pause and 6 otherwise.
    /// </summary>
    private int ArmedReferenceThreshold()
    {
        if (!Settings.AutoFastReferenceDisplay)
        {
            return 4;
        }
        int quick = Math.Max(3, Settings.AutoArmedMinWords);
        return _pausedBeforeCurrentBurst ? quick : quick + 1;
    }

    private sealed record VerseRef(BibleBook Book, int Chapter, int Verse);

    /// <summary>
    /// With a 20-verse chapter, verse 5 gives 6, 7 and 8, and verse 19 gives 20. Verse 20 gives
    /// verse 1 of the next chapter if one exists. Candidates never cross into another book, so the
    /// final verse of a book gives an empty list.
    /// </summary>
    private static List<VerseRef> NextVerseCandidates(BibleBook book, int chapter, int verse)
    {
        var list = new List<VerseRef>();
        if (chapter <= 0 || verse <= 0)
        {
            return list;
        }
        int versesInChapter = book.VerseCount(chapter);
        if (verse + 1 <= versesInChapter)
        {
            list.Add(new VerseRef(book, chapter, verse + 1));
        }
        else if (chapter + 1 <= book.ChapterCount)
        {
            list.Add(new VerseRef(book, chapter + 1, 1));
        }
        if (verse + 2 <= versesInChapter)
        {
            list.Add(new VerseRef(book, chapter, verse + 2));
        }
        if (verse + 3 <= versesInChapter)
        {
            list.Add(new VerseRef(book, chapter, verse + 3));
        }
        return list;
    }

    /// <summary>
    /// Continuation runs before dwell, so an assumed advance reschedules the dwell before it could
    /// fire.
    /// </summary>
    public void Tick(double? secondsSinceAudibleSpeech)
    {
        double now = _clock();
        ContinuationTick(now, secondsSinceAudibleSpeech);
        DwellTick(now);
    }

    /// <summary>
    /// Throttled by its own timestamp at ProcessIntervalSeconds, independent of Ingest.
    /// </summary>
    private void ContinuationTick(double now, double? secondsSinceAudibleSpeech)
    {
        if (!_continuationRunning)
        {
            return;
        }
        if (now - _lastContinuationTickAt < Settings.ProcessIntervalSeconds)
        {
            return;
        }
        _lastContinuationTickAt = now;

        if (!Settings.AutoDetectEnabled || !Settings.AutoDisplayEnabled ||
            _currentVerseKey == null || !_armIsAnchored)
        {
            return;
        }
        if (_currentBook is not { } current || _currentChapter <= 0 || _currentVerse <= 0)
        {
            return;
        }

        int wordCount = SpokenScripture.Words(_host.GetKjvVerseText(current, _currentChapter, _currentVerse)).Count;
        // An unknown silence length is passed to ShouldAssumeContinuation as double.MaxValue.
        double silence = secondsSinceAudibleSpeech ?? double.MaxValue;
        if (!ScriptureFollowThrough.ShouldAssumeContinuation(
                now - _lastAppliedAt,
                wordCount,
                _readingRate.WordsPerSecond,
                now - _lastIngestAt,
                silence,
                ScriptureFollowThrough.RecognizerLagAllowance(_recentIngestGaps, Settings.PauseThresholdSeconds),
                Settings.PauseThresholdSeconds))
        {
            return;
        }

        // At most two verses are assumed without fresh transcript in between.
        if (_uncorroboratedAdvances >= 2)
        {
            return;
        }

        // Only the first candidate, the next verse or the next chapter's first verse, is ever
        // assumed.
        var next = NextVerseCandidates(current, _currentChapter, _currentVerse).FirstOrDefault();
        if (next == null)
        {
            return;
        }

        _uncorroboratedAdvances++;
        _host.Log($"SCR: assumed continuation -> {next.Book.Abbreviation} {next.Chapter}:{next.Verse}");
        ApplyVerse(next.Book, next.Chapter, next.Verse, $"{next.Book.Abbreviation} {next.Chapter}:{next.Verse}",
            trigger: ScriptureMetricsTrigger.AssumedContinuation);
    }

    /// <summary>
    /// Clears any schedule first. A held verse, or a callout display with auto-remove off, gets no
    /// auto-hide. For example, an override of 5 with a minimum of 8 schedules 8 seconds.
    /// </summary>
    private void ScheduleDwell(double now)
    {
        _dwellFireAt = null;
        DwellEndsAt = null;
        if (IsHeld || (CalloutDriven && !Settings.CalloutAutoRemoveEnabled))
        {
            return;
        }
        double dwell = Math.Max(Settings.MinimumDwellSeconds,
            CalloutDwellSecondsOverride ?? Settings.AutoDwellSeconds);
        _dwellFireAt = now + dwell;
        DwellEndsAt = _dwellFireAt;
    }

    /// <summary>
    /// When due, ShouldDeferAutoHide may push the hide out by AutoHideDeferral. The deferral flag
    /// it receives stays set until ApplyVerse shows another verse.
    /// </summary>
    private void DwellTick(double now)
    {
        if (_dwellFireAt is not { } fire || now < fire)
        {
            return;
        }
        if (ScriptureFollowThrough.ShouldDeferAutoHide(_autoHideDeferred, now - _lastIngestAt, Settings.PauseThresholdSeconds))
        {
            _autoHideDeferred = true;
            double extension = ScriptureFollowThrough.AutoHideDeferral(_recentMatchGaps, Settings.PauseThresholdSeconds);
            _dwellFireAt = now + extension;
            DwellEndsAt = _dwellFireAt;
            return;
        }
        HideOverlay(ScriptureMetricsEndReason.AutoHide);
    }

    /// <summary>
    /// Before any match, _lastMatchAt is NegativeInfinity, so the elapsed time is infinite and this
    /// returns false.
    /// </summary>
    public bool IsBeingRead(double? now = null)
    {
        double t = now ?? _clock();
        return (t - _lastMatchAt) <= ScriptureFollowThrough.AutoHideDeferral(_recentMatchGaps, Settings.PauseThresholdSeconds);
    }

    /// <summary>
    /// Applies only to detector-owned verses. A held verse has no auto-hide until ReleaseHeldVerse
    /// schedules a full dwell from the release time.
    /// </summary>
    public void HoldDisplayedVerse()
    {
        if (!_detectorOwnsOverlay)
        {
            return;
        }
        _dwellFireAt = null;
        DwellEndsAt = null;
        IsHeld = true;
        _host.SetHeld(true);
    }

    public void ReleaseHeldVerse()
    {
        if (!IsHeld)
        {
            return;
        }
        IsHeld = false;
        _host.SetHeld(false);
        ScheduleDwell(_clock());
    }

    public void DismissDisplayedVerse()
    {
        HideOverlay(ScriptureMetricsEndReason.OperatorDismissed);
    }
}
