using System.Text.RegularExpressions;

namespace PelvaLia.Core.Creators;

using PelvaLia.Core.Localization;
using PelvaLia.Core.Companion.Director;
using PelvaLia.Core.Platform;

/// <summary>
/// Wire names, display names, descriptions and transforms for each prompter rig.
/// </summary>
public static class PrompterRigs
{
    /// <summary>The stable wire name for this rig (localization may change <c>.DisplayName()</c>).</summary>
    public static string Raw(this PrompterRig r)
    {
        // These strings are persisted; changing one makes saved settings load as the default rig.
        switch (r)
        {
            case PrompterRig.Flat:
                return "flat";
            case PrompterRig.Beamsplitter:
                return "beamsplitter";
            case PrompterRig.BeamsplitterInverted:
                return "beamsplitterInverted";
            default:
                // Every value not listed, Custom included, maps to "custom".
                return "custom";
        }
    }

    /// <summary>Maps a wire name back to a rig; unknown names give the default rig.</summary>
    public static PrompterRig FromRaw(string? raw) =>
        Enum.GetValues<PrompterRig>().FirstOrDefault(r => r.Raw() == raw);

    public static string DisplayName(this PrompterRig r) => r switch
    {
        PrompterRig.Flat => L10n.Get("Flat / no glass"),
        PrompterRig.Beamsplitter => L10n.Get("Beamsplitter"),
        PrompterRig.BeamsplitterInverted => L10n.Get("Beamsplitter, inverted"),
        _ => L10n.Get("Custom"),
    };

    /// <summary>
    /// What the rig is, in one line.
    /// </summary>
    public static string Detail(this PrompterRig r) => r switch
    {
        PrompterRig.Flat => L10n.Get("Reading straight off the screen."),
        PrompterRig.Beamsplitter => L10n.Get("Mirrored for 45° glass."),
        PrompterRig.BeamsplitterInverted => L10n.Get(
            "Mirrored and turned around, for a screen mounted upside down under the glass."),
        _ => L10n.Get("Set rotation and flips by hand."),
    };

    /// <summary>
    /// A rig to a transform: left-right mirrors for glass, and a half turn
    /// more for a screen mounted upside down.
    /// </summary>
    public static (double Rotation, bool MirrorX, bool MirrorY) Transform(this PrompterRig r) =>
        r switch
        {
            PrompterRig.Beamsplitter => (Rotation: 0, MirrorX: true, MirrorY: false),
            PrompterRig.BeamsplitterInverted => (Rotation: 180, MirrorX: true, MirrorY: false),
            _ => (Rotation: 0, MirrorX: false, MirrorY: false),
        };
}



/// <summary>
/// How the teleprompter is laid out and driven, persisted through <see cref="IPreferences"/>.
/// </summary>
public sealed class TeleprompterViewOptions
{
    public double FontSize { get; set; } = 44;
    public PrompterRig Rig { get; set; }
    public double Rotation { get; set; }
    public bool MirrorX { get; set; }
    public bool MirrorY { get; set; }
    public bool ShowTestCard { get; set; }
    public bool FloatOnTop { get; set; } = true;

    /// <summary>
    /// Whether the word the reader is on is highlighted.
    /// </summary>
    public bool HighlightWords { get; set; }
    public int CountdownSeconds { get; set; } = 3;

    /// <summary>The transform the Rig paints with: the preset's numbers, or the hand dials.</summary>
    public (double Rotation, bool MirrorX, bool MirrorY) ActiveTransform =>
        Rig == PrompterRig.Custom ? (Rotation, MirrorX, MirrorY) : Rig.Transform();

    /// <summary>
    /// Whether the script position follows speech, or runs at a fixed
    /// pace (<see cref="ManualWpm"/>) that the arrow keys nudge.
    /// </summary>
    public bool FollowSpeech { get; set; } = true;
    public double ManualWpm { get; set; } = 140;

    /// <summary>
    /// Stored values are clamped on the way in: font 20 to 120, countdown 1 to 10 seconds (a stored
    /// 3.7 becomes 3), and pace 40 to 400 wpm, the range AdjustManualRate keeps. Rotation is taken
    /// as stored.
    /// </summary>
    public static TeleprompterViewOptions Load(IPreferences p) => new()
    {
        FontSize = Math.Clamp(p.GetDouble("teleprompter.fontSize", 44), 20, 120),
        Rig = PrompterRigs.FromRaw(p.GetString("teleprompter.rig")),
        Rotation = p.GetDouble("teleprompter.rotation", 0),
        MirrorX = p.GetBool("teleprompter.mirrorX", false),
        MirrorY = p.GetBool("teleprompter.mirrorY", false),
        ShowTestCard = p.GetBool("teleprompter.showTestCard", false),
        FloatOnTop = p.GetBool("teleprompter.floatOnTop", true),
        HighlightWords = p.GetBool("teleprompter.highlightWords", false),
        CountdownSeconds = (int)Math.Clamp(p.GetDouble("teleprompter.countdownSeconds", 3), 1, 10),
        FollowSpeech = p.GetBool("teleprompter.followSpeech", true),
        ManualWpm = Math.Clamp(p.GetDouble("teleprompter.manualWPM", 140), 40, 400),
    };

    /// <summary>
    /// Keys must match Load exactly, or that setting falls back to its default on the next load.
    /// </summary>
    public void Save(IPreferences p)
    {
        p.SetDouble("teleprompter.fontSize", FontSize);
        // The rig is stored by wire name, so a change of language still reads it back.
        p.SetString("teleprompter.rig", Rig.Raw());
        p.SetDouble("teleprompter.rotation", Rotation);
        p.SetBool("teleprompter.mirrorX", MirrorX);
        p.SetBool("teleprompter.mirrorY", MirrorY);
        p.SetBool("teleprompter.showTestCard", ShowTestCard);
        p.SetBool("teleprompter.floatOnTop", FloatOnTop);
        p.SetBool("teleprompter.highlightWords", HighlightWords);
        // This is stored as a double because Load reads it with GetDouble.
        p.SetDouble("teleprompter.countdownSeconds", CountdownSeconds);
        p.SetBool("teleprompter.followSpeech", FollowSpeech);
        p.SetDouble("teleprompter.manualWPM", ManualWpm);
    }
}

/// <summary>
/// What a keystroke is for on the prompter. Pure so that the view routes
/// <c>KeyDown</c> through this rather than holding the decisions itself.
/// </summary>
public static class TeleprompterKeys
{
    /// <summary>Returns whether the engine wanted the key.</summary>
    public static bool Apply(TeleprompterEngine engine, PrompterKey key)
    {
        switch (key)
        {
            case PrompterKey.Hold:
                engine.ToggleHold();
                return true;
            case PrompterKey.Faster:
                // Arrows move one sentence and page keys three.
                engine.Nudge(-1);
                return true;
            case PrompterKey.Slower:
                engine.Nudge(1);
                return true;
            case PrompterKey.Back:
                engine.Nudge(-3);
                return true;
            case PrompterKey.Forward:
                engine.Nudge(3);
                return true;
            case PrompterKey.Top:
                // Home goes to the top and, like any jump, keeps speech from moving the position
                // for the handback time.
                engine.Restart();
                return true;
            default:
                return false;
        }
    }
}

/// <summary>
/// Everything about taking a prompted take that belongs to the host: checking
/// the output folder, opening capture, and reporting back.
/// </summary>
public sealed class TeleprompterTakeHost
{
    /// <summary>True while takes are blocked because something else is being produced.</summary>
    public Func<bool> IsRecordingOrWarmingUp { get; set; } = () => false;

    /// <summary>Prepares an output folder when none is bound, so the shot cannot disappear.</summary>
    public Func<bool> EnsureRecordingFolder { get; set; } = () => true;

    /// <summary>Switches the record control to its waiting state, or back.</summary>
    public Action<bool> SetWarmingUp { get; set; } = _ => { };

    /// <summary>Opens capture and the writer; returns null on success, or the reason it could not start.</summary>
    public Func<Task<string?>> Prepare { get; set; } = () => Task.FromResult<string?>(null);

    /// <summary>The take is for real now.</summary>
    public Action Commit { get; set; } = () => { };

    /// <summary>The take did not start, and what was opened for it should be put away again.</summary>
    public Action CancelPrepared { get; set; } = () => { };

    /// <summary>The take has started.</summary>
    public Action DidStartRecording { get; set; } = () => { };

    public Action<string> ShowError { get; set; } = _ => { };
    /// <summary>Marks the rolling take; null while the app cannot mark takes.</summary>
    public Func<TeleprompterTakeResult>? MarkTake { get; set; }
}

/// <summary>
/// Starting a take from the prompter: the countdown that gives the reader time to get
/// ready, the hold that keeps the prompter still while it runs, and the opening of
/// capture alongside it.
/// </summary>
public sealed class TeleprompterTake
{
    private readonly TeleprompterEngine _engine;
    private readonly TeleprompterTakeHost _host;
    private readonly IAppTimer _timer;
    private Task<string?>? _prep;
    private bool _wasHeld;
    private bool _cancelled;
    private bool _finishing;

    public TeleprompterTake(TeleprompterEngine engine, TeleprompterTakeHost host, ITimerFactory timers)
    {
        _engine = engine;
        _host = host;
        _timer = timers.Create(Tick);
    }

    /// <summary>Seconds left before the take starts, or null when there is no countdown.</summary>
    public int? Remaining { get; private set; }

    /// <summary>Marks the take that is rolling through the host and reports the outcome.</summary>
    public void MarkTake(Action<TeleprompterTakeResult> done) =>
        done(_host.MarkTake?.Invoke() ?? TeleprompterTakeResult.NotRolling);
    public bool IsCountingDown => Remaining.HasValue;
    public event Action? Changed;

    public void Start(int countdownSeconds)
    {
        if (IsCountingDown || _host.IsRecordingOrWarmingUp()) return;
        // No engine or host state has been touched yet, so returning here leaves nothing to undo.
        if (!_host.EnsureRecordingFolder())
        {
            return;
        }

        // This is read before Hold, so an abandoned take leaves held a prompter the operator had
        // already held.
        _wasHeld = _engine.IsHeld;
        _cancelled = false;
        _finishing = false;
        _engine.Hold();
        _host.SetWarmingUp(true);
        // Zero or less still counts down one second. With 3, the ticks show 2 and 1, and the third
        // tick finishes.
        Remaining = Math.Max(1, countdownSeconds);
        // Capture starts opening now, alongside the countdown. Finish waits on this same task, so
        // the take begins only when both the countdown and the preparation are done.
        _prep = _host.Prepare();
        _timer.Start(TimeSpan.FromSeconds(1));
        Changed?.Invoke();
        _prep.ContinueWith(t =>
        {
            // Capture opens in the middle; do not wait for the countdown to notice a failure
            if (t.IsFaulted || t.Result is not null) Cancel();
        }, TaskContinuationOptions.ExecuteSynchronously);
    }

    public void Cancel()
    {
        if (!IsCountingDown) return;
        _cancelled = true;
        _timer.Stop();
        Finish();
    }

    private void Tick()
    {
        if (Remaining is not { } r) return;
        // The timer is armed one second at a time and re-armed on each tick until the count
        // reaches zero.
        r--;
        if (r > 0)
        {
            Remaining = r;
            _timer.Start(TimeSpan.FromSeconds(1));
            Changed?.Invoke();
            return;
        }
        _timer.Stop();
        Finish();
    }

    private void Finish()
    {
        if (_finishing) return;
        _finishing = true;
        // This runs once the preparation settles, which may be after the countdown has ended.
        // Remaining stays set until then, so IsCountingDown stays true while capture is still
        // opening.
        _prep!.ContinueWith(t =>
        {
            Remaining = null;
            _prep = null;

            // A preparation failure wins over a cancel. An error from Prepare is therefore shown
            // even though it also triggered Cancel.
            string? failure = t.IsFaulted ? t.Exception!.GetBaseException().Message : t.Result;
            if (failure is not null)
            {
                Abandon();
                _host.ShowError(failure);
            }
            else if (_cancelled)
            {
                Abandon();
            }
            else
            {
                // On success the prompter always resumes, even if it was held before the
                // countdown.
                _host.Commit();
                _host.DidStartRecording();
                _engine.Resume();
            }

            Changed?.Invoke();
        }, TaskContinuationOptions.ExecuteSynchronously);
    }

    private void Abandon()
    {
        // What Prepare opened is put away before the record control leaves its waiting state.
        _host.CancelPrepared();
        _host.SetWarmingUp(false);

        // A prompter that came up already held stays held
        if (!_wasHeld) _engine.Resume();
    }
}

/// <summary>
/// <c>IPrompterSource</c> over <see cref="TeleprompterEngine"/>: the bridge the
/// prompter screens read through.
/// </summary>
public sealed class TeleprompterPrompterSource : IPrompterSource
{
    private readonly TeleprompterEngine _engine;

    public TeleprompterPrompterSource(TeleprompterEngine engine) => _engine = engine;

    public string? ScriptTitle => _engine.Script?.Title;
    /// <summary>
    /// A new list is built on every read.
    /// </summary>
    public IReadOnlyList<string> Sentences => _engine.Script?.Sentences
        .Select(s => s.Text).ToList() ?? new List<string>();
    public int CurrentSentence => _engine.CurrentSentence;

    /// <summary>The advance state as its wire name.</summary>
    public string Advance => _engine.Advance switch
    {
        PrompterAdvance.Listening => "listening",
        PrompterAdvance.OffScript => "offScript",
        PrompterAdvance.Held => "held",
        PrompterAdvance.Manual => "manual",
        _ => "idle",
    };

    public bool IsRunning => _engine.IsRunning;
    public int PositionGeneration => _engine.PositionGeneration;

    /// <summary>
    /// How far through the current sentence the reader is, estimated from the matched token.
    /// </summary>
    public double ReadingFractionInCurrentSentence
    {
        get
        {
            var script = _engine.Script;
            if (script is null) return 0.0;
            return script.ReadingFraction(_engine.CurrentSentence, _engine.MatchedToken);
        }
    }

    /// <summary>The playhead's glide: the observed gap between advances.</summary>
    public double GlideSeconds => _engine.GlideSeconds;

    public void AnchorToSentence(int index) => _engine.Anchor(index);
}

/// <summary>The engine's two long durations.</summary>
public sealed class TeleprompterTimings
{
    /// <summary>How long a jump away holds before speech moves the position again.</summary>
    public double HandbackSeconds { get; set; } = 4;

    /// <summary>How long the reader must be off the script before the state says so.</summary>
    public double OffScriptSeconds { get; set; } = 12;

    /// <summary>How often off-script is checked.</summary>
    public double BadgeTickSeconds => Math.Max(0.1, OffScriptSeconds / 12.0);
}

/// <summary>
/// The prompter's place over time, fed recognized speech or driven at a manual pace.
///
/// The matcher decides where the reader is; this decides how it gets
/// there, when to wait, and when to report the reader off script.
/// </summary>
public sealed class TeleprompterEngine : IDisposable
{
    /// <summary>
    /// While following speech, the last tokens of a sentence still count as that
    /// sentence, so the page does not jump the moment a sentence ends.
    /// </summary>
    public const int SentenceEndLead = 3;

    /// <summary>
    /// How much of recent speech the matcher considers.
    /// </summary>
    public const int TailWindow = 14;

    /// <summary>
    /// How far ahead it will look, so it does not latch onto a word that
    /// happens to appear again later in the script.
    /// </summary>
    public const int LookaheadTokens = 60;

    /// <summary>How many words have to match, in order, before the point moves.</summary>
    public const int MinimumRun = 3;

    /// <summary>How far back the reader is tolerated to drift before going off script.</summary>
    public const int LingerTokens = 40;

    private readonly IClock _clock;
    private readonly ITimerFactory _timers;
    private readonly IAppTimer _manualTimer;

    private bool _heldByOperator;
    private TimeSpan? _manualHoldUntil;
    private TimeSpan? _lastMatchAt;
    private List<string> _heardTail = new();
    private string _lastIngestedText = "";
    private int _lastIngestedTokenCount;
    private TimeSpan? _lastBumpAt;
    private double? _observedSecondsPerAdvance;

    public TeleprompterEngine(IClock clock, ITimerFactory timers, TeleprompterTimings? timings = null)
    {
        _clock = clock;
        _timers = timers;
        Timings = timings ?? new TeleprompterTimings();
        _manualTimer = timers.Create(ManualStep);
    }

    public TeleprompterTimings Timings { get; }
    public TeleprompterScript? Script { get; private set; }
    public int MatchedToken { get; private set; }

    /// <summary>
    /// Whether the prompter follows speech, or is being driven by hand.
    /// </summary>
    public bool SpeechAdvanceEnabled { get; private set; } = true;

    /// <summary>The pace of the manual scroll.</summary>
    public double ManualWordsPerMinute { get; set; } = 140;

    /// <summary>Live pace adjustments; the speed offset scales the manual pace.</summary>
    public TeleprompterOptions Opts { get; } = new();

    public PrompterAdvance Advance { get; private set; }
    public bool IsRunning { get; private set; }

    /// <summary>Incremented whenever the matched word changes. The View redraws on it.</summary>
    public int PositionGeneration { get; private set; }

    /// <summary>Whether the operator is holding the prompter.</summary>
    public bool IsHeld => _heldByOperator;

    /// <summary>
    /// Fires after any observable state change.
    /// </summary>
    public event Action? Changed;

    private TimeSpan Now => _clock.Monotonic;

    /// <summary>
    /// The sentence the reader is in: the sentence the matched token is in, except
    /// for the last few words of one while following speech.
    /// </summary>
    public int CurrentSentence
    {
        get
        {
            var script = Script;
            if (script is null || script.Sentences.Count == 0) return 0;
            // In manual mode the lead is zero, so the sentence changes exactly at its first token.
            return TeleprompterMatch.DisplaySentence(
                script, MatchedToken, SpeechAdvanceEnabled ? SentenceEndLead : 0);
        }
    }

    /// <summary>
    /// Loads a script and resets the reader to the top.
    /// Loading is not starting.
    /// </summary>
    public void Load(TeleprompterScript script)
    {
        Script = script;
        MatchedToken = 0;
        _heardTail = new List<string>();
        _lastIngestedText = "";
        _lastIngestedTokenCount = 0;
        _lastMatchAt = null;
        _manualHoldUntil = null;
        _heldByOperator = false;
        // Loading counts as an advance. It bumps the generation so views redraw, and it feeds the
        // time since the last advance into the glide estimate.
        BumpPosition();
        // Loading does not change IsRunning, so a running prompter goes straight to Listening, or
        // Manual with its scroll running, on the new script.
        RefreshAdvanceState();
        RestartManualScrollIfNeeded();
        Changed?.Invoke();
    }

    public void Start()
    {
        if (Script is null) return;
        IsRunning = true;
        // The off-script clock starts at Start, not at Load.
        _lastMatchAt = Now;
        RefreshAdvanceState();
        RestartManualScrollIfNeeded();
        Changed?.Invoke();
    }

    public void Stop()
    {
        // An operator hold survives Stop, so Start afterwards still reports Held.
        IsRunning = false;
        _manualTimer.Stop();
        Advance = PrompterAdvance.Idle;
        Changed?.Invoke();
    }

    /// <summary>Holds when running, resumes when held.</summary>
    public void ToggleHold()
    {
        if (_heldByOperator)
        {
            Resume();
            return;
        }
        Hold();
    }

    /// <summary>
    /// Hold still until told otherwise. The hold stops both the manual
    /// scroll and speech from moving the text.
    /// </summary>
    public void Hold()
    {
        _heldByOperator = true;
        _manualTimer.Stop();
        RefreshAdvanceState();
        Changed?.Invoke();
    }

    /// <summary>Release a hold.</summary>
    public void Resume()
    {
        _heldByOperator = false;
        // Time spent held does not count toward going off script.
        _lastMatchAt = Now;
        RefreshAdvanceState();
        RestartManualScrollIfNeeded();
        Changed?.Invoke();
    }

    /// <summary>
    /// Nudge by whole sentences.
    /// </summary>
    public void Nudge(int sentences)
    {
        var script = Script;
        if (script is null || script.Sentences.Count == 0) return;
        // This counts from the displayed sentence, which includes the sentence-end lead while
        // following speech. The result is clamped to the first and last sentence.
        Anchor(Math.Clamp(CurrentSentence + sentences, 0, script.Sentences.Count - 1));
    }

    /// <summary>
    /// Put the reader at the start of a sentence, and let speech take over again after the handback time.
    /// </summary>
    public void Anchor(int sentence)
    {
        var script = Script;
        if (script is null || script.Sentences.Count == 0) return;
        var index = Math.Clamp(sentence, 0, script.Sentences.Count - 1);
        MatchedToken = script.Sentences[index].FirstToken;
        // Words heard before the jump are dropped so they cannot match from the new position.
        _heardTail = new List<string>();
        // Speech may not move the position for HandbackSeconds, 4 by default, after a jump.
        _manualHoldUntil = Now + TimeSpan.FromSeconds(Timings.HandbackSeconds);
        _lastMatchAt = Now;
        BumpPosition();
        RefreshAdvanceState();
        Changed?.Invoke();
    }

    public void Restart() => Anchor(0);

    /// <summary>Turning this off switches to the manual scroll.</summary>
    public void SetSpeechAdvance(bool enabled)
    {
        SpeechAdvanceEnabled = enabled;
        RefreshAdvanceState();
        RestartManualScrollIfNeeded();
        Changed?.Invoke();
    }

    /// <summary>Changes the manual pace, within 40 to 400 words per minute.</summary>
    public void AdjustManualRate(double delta)
        => ManualWordsPerMinute = Math.Clamp(ManualWordsPerMinute + delta, 40, 400);

    /// <summary>
    /// The transcript hands us cumulative text. When it extends what came before,
    /// only the new tokens are added to the tail; otherwise all of its tokens are.
    /// </summary>
    public void Ingest(string recognizedText)
    {
        var script = Script;
        // Speech is ignored when stopped, in manual mode, when held, or when the script has no
        // tokens. None of these refresh the off-script clock.
        if (!IsRunning || !SpeechAdvanceEnabled || _heldByOperator || script is null || script.Tokens.Count == 0) return;

        var tokens = TeleprompterScript.NormalizedTokens(recognizedText);
        // Cumulative text: after "we begin" (2 tokens) comes "we begin today", so only "today" is
        // added. Text that is not an exact ordinal extension of the last, such as a revised
        // earlier word, appends all of its tokens again.
        if (_lastIngestedText.Length > 0 && recognizedText.StartsWith(_lastIngestedText, StringComparison.Ordinal))
            _heardTail.AddRange(tokens.Skip(_lastIngestedTokenCount));
        else
            _heardTail.AddRange(tokens);
        _lastIngestedText = recognizedText;
        _lastIngestedTokenCount = tokens.Count;

        // Only the newest 14 tokens are kept, so the matcher never sees older speech.
        if (_heardTail.Count > TailWindow)
            _heardTail.RemoveRange(0, _heardTail.Count - TailWindow);

        // After a jump away the position is somebody's choice: do not move it
        if (_manualHoldUntil is { } until && Now < until)
        {
            // During the handback a match only proves the reader is on script, which keeps
            // off-script from firing. The position itself does not move.
            var hold = BestMatch(script);
            if (hold is not null) _lastMatchAt = Now;
            RefreshAdvanceState();
            Changed?.Invoke();
            return;
        }
        _manualHoldUntil = null;

        var match = BestMatch(script);
        if (match is { } m)
        {
            // The position only moves forward. A match behind the current token never pulls it
            // back.
            if (m > MatchedToken) { MatchedToken = m; BumpPosition(); }
            _lastMatchAt = Now;
        }
        else if (IsLingeringOnScript(script))
        {
            // Rereading up to 40 tokens behind counts as on script for the off-script clock,
            // without moving the position.
            _lastMatchAt = Now;
        }

        RefreshAdvanceState();
        Changed?.Invoke();
    }

    private bool IsLingeringOnScript(TeleprompterScript script)
    {
        var back = Math.Max(0, MatchedToken - LingerTokens);
        // At the first token there is nothing behind to linger over, so back equals MatchedToken
        // and this is false.
        if (back >= MatchedToken) return false;
        return TeleprompterMatch.NextToken(_heardTail, script.Tokens, back, LingerTokens, MinimumRun) is not null;
    }

    /// <summary>One matcher call from the current position.</summary>
    private int? BestMatch(TeleprompterScript script)
        => TeleprompterMatch.NextToken(_heardTail, script.Tokens, MatchedToken, LookaheadTokens, MinimumRun);

    /// <summary>
    /// At 140 wpm this is 60 / 140, about 0.43 s per token. The floor of 1 guards a zero or
    /// negative pace, since ManualWordsPerMinute's setter does not clamp.
    /// </summary>
    private double SecondsPerWord => 60.0 / Math.Max(ManualWordsPerMinute * (1 + Opts.SpeedOffset), 1);

    private void RestartManualScrollIfNeeded()
    {
        // Stopping first means repeated calls never leave two schedules running.
        _manualTimer.Stop();
        if (!IsRunning || SpeechAdvanceEnabled || _heldByOperator || Script is null) return;
        _manualTimer.Start(TimeSpan.FromSeconds(SecondsPerWord));
    }

    private void ManualStep()
    {
        var script = Script;
        if (!IsRunning || SpeechAdvanceEnabled || _heldByOperator || script is null) return;
        // The position stops at Tokens.Count, one past the last token. The timer keeps re-arming
        // while the manual scroll is on.
        if (MatchedToken < script.Tokens.Count)
        {
            MatchedToken += 1;
            BumpPosition();
            Changed?.Invoke();
        }
        _manualTimer.Start(TimeSpan.FromSeconds(SecondsPerWord));
    }

    /// <summary>
    /// Measures the gap between advances so the glide can take that long, capped
    /// at the slowest glide (2 × the manual seconds-per-word).
    /// </summary>
    private void BumpPosition()
    {
        var now = Now;
        // The first bump only records its time, because a gap needs two bumps.
        if (_lastBumpAt is { } previous)
        {
            // This is an exponential average with the gap capped. With a prior of 0.5 s and a gap
            // of 0.8 s, the estimate becomes 0.5 × 0.7 + 0.8 × 0.3 = 0.59 s. At 140 wpm the cap is
            // about 0.86 s, so one long pause cannot stretch later glides much.
            var gap = Math.Min((now - previous).TotalSeconds, SlowestGlideSeconds);
            _observedSecondsPerAdvance = _observedSecondsPerAdvance is { } prior
                ? prior * 0.7 + gap * 0.3
                : gap;
        }
        _lastBumpAt = now;
        // This is incremented on every bump, including Load and Anchor, even when the token is
        // unchanged.
        PositionGeneration += 1;
    }

    private double SlowestGlideSeconds => SecondsPerWord * 2.0;

    /// <summary>The duration the playhead should take to reach the point: the observed gap, not a clock.</summary>
    public double GlideSeconds => Math.Min(_observedSecondsPerAdvance ?? SecondsPerWord, SlowestGlideSeconds);

    private void RefreshAdvanceState()
    {
        // Precedence is Idle, then Held, then Manual. Only a speech-following prompter can be off
        // script.
        if (!IsRunning || Script is null) { Advance = PrompterAdvance.Idle; return; }
        if (_heldByOperator) { Advance = PrompterAdvance.Held; return; }
        if (!SpeechAdvanceEnabled) { Advance = PrompterAdvance.Manual; return; }

        // With no match time recorded the state stays Listening. Off-script appears only when this
        // runs, through Ingest, Tick or a control change.
        if (_lastMatchAt is { } t && (Now - t).TotalSeconds > Timings.OffScriptSeconds)
            Advance = PrompterAdvance.OffScript;
        else
            Advance = PrompterAdvance.Listening;
    }

    /// <summary>
    /// Re-evaluates the advance state; raises <see cref="Changed"/> when it changed.
    /// </summary>
    public void Tick()
    {
        // Changed fires only when the state differs, unlike the other entry points, which always
        // raise it.
        var advance = Advance;
        RefreshAdvanceState();
        if (advance != Advance) Changed?.Invoke();
    }

    public void Dispose() => _manualTimer.Dispose();
}
