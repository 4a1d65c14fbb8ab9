namespace PelvaLia.Core.Captions;
/// <summary>
/// The live-caption accumulator: paging, where committed utterances live,
/// the silence fade, recognizer error handling and the stall watchdog.
/// A test instantiates it directly with an injected settings object.
/// </summary>
internal sealed class CaptionsEngineCore
{
    /// <summary>
    /// The fade, line counts, confidence threshold and throttle all read this object on every
    /// update, so replacing it takes effect from the next recognition result.
    /// </summary>
    public LiveCaptionsSettings Settings { get; set; } = new();
    public CaptionsEngineTiming Timing { get; set; } = new(1.5, 15.0, 20.0);

    public string RecognizerFullText { get; private set; } = "";
    public string CurrentLine { get; private set; } = "";
    /// <summary>Committed utterances still on screen, oldest first.</summary>
    public List<string> CommittedLines { get; } = new();
    public int SessionGeneration { get; private set; }

    /// <summary>Diagnostics: results the recognizer has delivered.</summary>
    public int RecognitionUpdatesReceived { get; private set; }
    /// <summary>Uptime timestamp of the most recent recognition update.</summary>
    public double? LastRecognitionUpdateAt { get; private set; }

    /// <summary>
    /// An index into the words of RecognizerFullText: every word before it is off screen. Every
    /// commit resets it to zero.
    /// </summary>
    private int dismissedWordCount;
    /// <summary>Words already aged out of the transcript by any of paging lines,
    /// rolling blocks, or the silence fade.</summary>
    public int DismissedWordCount => dismissedWordCount;
    public double? SilenceFadeDeadline { get; private set; }
    public double? LastEmitAt { get; private set; }
    /// <summary>
    /// Starts at negative infinity so the first TryRecoverableRestart always passes: now minus it
    /// is positive infinity, never under the throttle.
    /// </summary>
    public double LastNoSpeechRestartAt { get; private set; } = double.NegativeInfinity;
    /// <summary>
    /// Cleared by the next cancellation that ClassifyError ignores, whichever condition caused the
    /// ignore.
    /// </summary>
    public bool SuppressNextCancellationError { get; set; }

    /// <summary>
    /// Opens a session: every update belongs to exactly one generation, so a
    /// late callback from a session that ended while tearing down cannot
    /// resurrect captions into the next one.
    /// </summary>
    public int BeginSession() => ++SessionGeneration;

    /// <summary>
    /// Clears only the transcript, fade and emit state; the session generation, update counters and
    /// restart stamp are kept.
    /// </summary>
    public void Reset()
    {
        RecognizerFullText = "";
        CurrentLine = "";
        CommittedLines.Clear();
        dismissedWordCount = 0;
        SilenceFadeDeadline = null;
        LastEmitAt = null;
    }

    /// <summary>
    /// A pure check where every gate must pass. For example, with a StallSeconds of 15, a session
    /// started at t=100 is never restarted before t=115.
    /// </summary>
    public static bool ShouldRestartStalledRecognizer(
        bool isRunning, double? sessionStartedAt, double? lastBufferAt,
        double? lastAudibleAt, double? lastRecognitionAt, double lastRestartAt, double now,
        CaptionsEngineTiming timing)
    {
        // Hold fire while the tap and recognizer are still coming up.
        if (!isRunning || sessionStartedAt is not { } started
            || (now - started) < timing.StallSeconds)
        {
            return false;
        }

        // A stall counts only while audio buffers have arrived within the freshness window.
        if (lastBufferAt is not { } bufferAt || (now - bufferAt) > timing.FreshnessSeconds) return false;
        // The audio must also have been audible recently, so a quiet input with no results is not
        // taken for a stall.
        if (lastAudibleAt is not { } audibleAt || (now - audibleAt) > timing.FreshnessSeconds) return false;
        // Cooldown measured from lastRestartAt, so back-to-back restarts are spaced at least
        // WatchdogCooldownSeconds apart.
        if ((now - lastRestartAt) < timing.WatchdogCooldownSeconds) return false;

        // Restart only when the recognizer has been silent far longer than its
        // own stable pauses allow.
        return lastRecognitionAt is not { } recognizedAt || (now - recognizedAt) >= timing.StallSeconds;
    }

    /// <summary>Fold a recognition result in. <paramref name="generation"/> is the
    /// session it was delivered for; a stale one is dropped without disturbing
    /// the newer session's timers. <paramref name="bestText"/> is the recognizer's
    /// own combined transcription; <paramref name="segments"/> carry the
    /// per-word confidence needed to drop unsure words when low-confidence
    /// filtering is on, and <paramref name="isFinal"/> marks an utterance the
    /// recognizer has closed.</summary>
    public UpdateResult OnRecognition(int generation, string bestText,
        IReadOnlyList<Segment>? segments, bool isFinal, double now)
    {
        // A stale generation is rejected before any counter, timestamp, line or deadline changes.
        if (generation != SessionGeneration)
        {
            return new UpdateResult(false, "", false, null);
        }

        RecognitionUpdatesReceived++;
        LastRecognitionUpdateAt = now;

        string raw = bestText;
        // Filtering applies only when MinimumConfidence is positive; a segment with a confidence
        // of exactly 0 is kept, not treated as unsure.
        if (Settings.MinimumConfidence > 0 && !isFinal && segments != null)
        {
            // Confidence filtering only refines interim results: a final
            // result is the recognizer's settled verdict, and rebuilding it
            // from segments can drop words and mutate the finished sentence.
            raw = string.Join(' ', segments
                .Where(s => s.Confidence >= Settings.MinimumConfidence || s.Confidence == 0)
                .Select(s => s.Text));
        }
        string text = Settings.FiltersProfanity ? ProfanityFilter.Mask(raw) : raw;
        // This stores the filtered, masked text, so OnSilenceFade counts the same words that
        // Undismissed skips.
        RecognizerFullText = text;

        var unseen = Undismissed(text);

        if (isFinal)
        {
            // Only words not yet dismissed are committed; an utterance whose words were all
            // dismissed commits as an empty string.
            CommitLine(string.Join(' ', unseen));
            CurrentLine = "";
            ScheduleSilenceFade(now);
            // A final result always asks the host to restart and hands back the full text as
            // committed.
            return new UpdateResult(true, text, true, text);
        }

        // Throttle display updates so a fast-talking recognizer doesn't thrash
        // the overlay's measurement on every intermediate result.
        if (LastEmitAt is { } emitted && (now - emitted) < Settings.StabilizationDelayMs / 1000.0)
        {
            // A throttled result is accepted but changes neither CurrentLine, LastEmitAt nor the
            // fade deadline. With a 250 ms delay, results 0.1 s and 0.2 s after an emit are
            // skipped.
            return new UpdateResult(true, text, false, null);
        }
        LastEmitAt = now;

        // Recomputed on each update, so changes to width, font size, line count or reading speed
        // apply at once.
        int windowCharacters = CaptionLineShaper.MaxWindowCharacters(
            Settings.WidthFraction, Settings.FontSize, Settings.MaxVisibleLines,
            Settings.ReadingSpeed);
        if (!Settings.RollingPartialText)
        {
            // Page to the next line only once the one on screen would scroll out
            // by waiting: the dismissed words never reach the screen, and the
            // next page starts with a sentence's opener.
            var (page, dismissed) = CaptionLineShaper.Page(unseen, windowCharacters);
            // Page sees only the unseen words, so its count adds to the earlier dismissals rather
            // than replacing them.
            dismissedWordCount += dismissed;
            CurrentLine = page;
        }
        else
        {
            // Rolling glides one word at a time instead; whole words scroll out
            // of the wrapping window, never a half-finished pixel line.
            var (rolling, dismissed) = CaptionLineShaper.Roll(unseen, windowCharacters);
            dismissedWordCount += dismissed;
            CurrentLine = rolling;
        }

        ScheduleSilenceFade(now);
        return new UpdateResult(true, text, false, null);
    }

    private List<string> Undismissed(string text)
    {
        // Unseen = after the words already read and no longer shown, whatever
        // aged them out: paging's dismissed prefix or a rolled-away word.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Math.Min covers a revised transcript shorter than the dismissed count: with 12 dismissed
        // and 9 words now, nothing is unseen.
        return words.Skip(Math.Min(dismissedWordCount, words.Length)).ToList();
    }

    private void CommitLine(string text)
    {
        if (text.Length == 0)
        {
            // A silence-faded utterance restoring an empty result must not leave
            // its old dismissed-word count behind to eat the next utterance.
            dismissedWordCount = 0;
            return;
        }

        int windowCharacters = CaptionLineShaper.MaxWindowCharacters(
            Settings.WidthFraction, Settings.FontSize, Settings.MaxVisibleLines,
            Settings.ReadingSpeed);
        CommittedLines.AddRange(CaptionLineShaper.CommitLines(text, windowCharacters));

        // Only the most recent utterances stay on screen; older ones scroll off.
        int maxVisible = Math.Max(1, Settings.MaxVisibleLines);
        // A MaxVisibleLines of zero or less still keeps one line. With 3 allowed and 5 committed,
        // the oldest 2 are removed.
        if (CommittedLines.Count > maxVisible)
        {
            CommittedLines.RemoveRange(0, CommittedLines.Count - maxVisible);
        }

        // The next utterance is counted from its first word.
        dismissedWordCount = 0;
    }

    private void ScheduleSilenceFade(double now)
    {
        // A zero or negative setting disables the fade.
        SilenceFadeDeadline = Settings.AutoFadeAfterSilenceSeconds > 0
            ? now + Settings.AutoFadeAfterSilenceSeconds
            : null;
    }

    /// <summary>Clears the transcript if the silence deadline has passed; returns
    /// whether anything was cleared.</summary>
    public bool OnSilenceFade(double now)
    {
        if (SilenceFadeDeadline is not { } deadline || now < deadline) return false;

        // Age the entire transcript out so a lingering or stabilized earlier
        // sentence cannot reappear after the recognizer restarts.
        dismissedWordCount = RecognizerFullText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        CurrentLine = "";
        CommittedLines.Clear();
        // Cleared so the fade fires once; the next accepted update schedules a new one.
        SilenceFadeDeadline = null;
        return true;
    }

    public RecognizerErrorAction ClassifyError(string description,
        bool isRunning, bool isStarting)
    {
        // Matching is a case-insensitive substring test on the description.
        string lowered = description.ToLowerInvariant();

        // An idle or silence timeout only means no speech is buffered yet.
        if (lowered.Contains("no speech detected"))
        {
            return RecognizerErrorAction.RecoverableRestart;
        }

        // Cancellation arrives when this app cancels the task itself (the
        // suppression flag vouches for that) and also while the session is not
        // running or still coming up. Neither of those deserves restarting.
        if (lowered.Contains("cancel"))
        {
            // Any ignored cancellation clears the suppression flag, even one ignored only because
            // the session was not running.
            if (SuppressNextCancellationError || !isRunning || isStarting)
            {
                SuppressNextCancellationError = false;
                return RecognizerErrorAction.Ignore;
            }
            // A cancellation during a running, started session is handled like a no-speech
            // timeout.
            return RecognizerErrorAction.RecoverableRestart;
        }

        // Anything not matched above is reported, not retried.
        return RecognizerErrorAction.Report;
    }

    /// <summary>Whether enough time has passed since the last recognizer restart
    /// to do another one; if so, the restart time is recorded. The throttle stops
    /// a "no speech" error firing a flurry of quick restarts.</summary>
    public bool TryRecoverableRestart(double now)
    {
        // With a 5 s throttle and a restart at t=40, a request at t=43 is refused and one at t=45
        // is allowed.
        if (now - LastNoSpeechRestartAt < Timing.RecoverableRestartThrottleSeconds)
        {
            return false;
        }

        LastNoSpeechRestartAt = now;
        return true;
    }

    /// <summary>Records that a recognizer restart happened at <paramref name="now"/>.</summary>
    public void StampRestart(double now) => LastNoSpeechRestartAt = now;

    /// <summary>One recognized word as the engine sees it: its text and the
    /// recognizer's confidence in it.</summary>
    public sealed record Segment(string Text, double Confidence);

    /// <summary>What <see cref="OnRecognition"/> decided, for the host shell to act on.</summary>
    public sealed record UpdateResult(
        bool Accepted,
        string FullText,
        bool RestartNow,
        string? CommittedFullText);
}
