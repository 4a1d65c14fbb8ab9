using System;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Scripture;

/// <summary>
/// The Ministry-pack auto-display card (KJV only). Listening, display, matching,
/// sharing and troubleshooting rows. Each setter writes the setting and re-applies
/// it to the scripture services.
/// </summary>
public sealed class ScriptureAutoDisplaySettingsViewModel
{
    /// <summary>Run diagnostics supplied by the host — see <see cref="ISpeechDiagnostics"/>.
    /// Static, like <see cref="Delay"/>.</summary>
    public static ISpeechDiagnostics? Diagnostics { get; set; }

    /// <summary>The state of the speech recognizer, as shown by <see cref="HealthText"/>.</summary>
    public enum Health
    {
        /// <summary>The recognizer could not be started; the error message is shown
        /// when there is one.</summary>
        Error,
        /// <summary>The Main Mix is muted, so recognition receives no audio.</summary>
        Muted,
        /// <summary>Recognition is running.</summary>
        Running,
        /// <summary>Recognition has been switched on and is starting.</summary>
        Starting,
        /// <summary>Recognition is stopped.</summary>
        Stopped,
    }

    private readonly ShellViewModel _shell;
    public ScriptureAutoDisplaySettingsViewModel(ShellViewModel shell) { _shell = shell; }

    /// <summary>
    /// Studio and settings are read through the shell on every access and never cached here.
    /// </summary>
    private Studio Studio => _shell.Studio;
    private AppSettings S => Studio.Settings;
    /// <summary>
    /// Control levels are also read live, so every Shows… property follows the current level.
    /// </summary>
    private bool IsMore => _shell.Level.IsVisible(ControlLevel.More);
    private bool IsFull => _shell.Level.IsVisible(ControlLevel.Full);

    public event Action? Changed;

    /// <summary>
    /// The order matters. The studio is notified first, then the scripture settings and callouts
    /// are re-bound. Next the detector's enabled state is re-applied with the ministry unlock
    /// state. Changed fires last, so listeners read the updated state.
    /// </summary>
    private void Apply()
    {
        Studio.SettingsChanged();
        ScriptureSettingsBinding.Apply(Studio.ScriptureSettings, S);
        ScriptureSettingsBinding.Apply(Studio.ScriptureCallouts, S);
        Studio.ScriptureDetector.ApplyEnabledState(_shell.ModuleUnlocked("ministry"));
        Changed?.Invoke();
    }

    /// <summary>Card title "Scripture Auto-Display (KJV)".</summary>
    public string SectionTitle => L10n.Get("Scripture Auto-Display (KJV)");

    /// <summary>The top-level toggle is More: a beginner does not switch speech
    /// recognition on — but once it is running the rest of the card controls how
    /// it is used, so they stay visible (<see cref="ShowsDetail"/>).</summary>
    public bool ShowsToggle => IsMore;

    public string ToggleLabel => L10n.Get("Scripture Auto-Display");

    /// <summary>Makes clear that no Live Captions overlay is needed.</summary>
    public string ToggleCaption => L10n.Get("Listens to the microphone and shows the scripture on your placed Scripture overlay. King James Version only. No Live Captions overlay needed.");

    public bool Enabled
    {
        get => S.ScriptureAutoDetectEnabled;
        // Writing the setting alone would leave the detector unchanged. Apply also re-applies its
        // enabled state.
        set { S.ScriptureAutoDetectEnabled = value; Apply(); }
    }

    /// <summary>What to say about the recognizer, given its state. An error shows its
    /// message, or nothing when there is none.</summary>
    public static string HealthText(Health h, string? error = null, int buffers = 0, int updates = 0)
        => h switch
        {
            Health.Error => error ?? "",
            Health.Muted => L10n.Get(
                "Main Mix is muted, so Scripture recognition is receiving no audio."),
            Health.Running => L10n.Get(
                "Recognizer running · %lld audio buffers · %lld text updates",
                buffers, updates),
            Health.Starting => L10n.Get("Starting speech recognizer…"),
            _ => L10n.Get("Speech recognizer is stopped."),
        };
    /// <summary>
    /// The detail rows need recognition on and the More level. Turning Enabled off hides them
    /// without changing their settings.
    /// </summary>
    public bool ShowsDetail => Enabled && IsMore;

    public string ListenTitle => L10n.Get("Listen For");
    public string AnyVerseLabel => L10n.Get("Any scripture being read");
    public string AnyVerseCaption => L10n.Get("Recognizes a verse from the words alone, with no reference named first.");
    public string CalloutsLabel => L10n.Get("Call-outs");
    public string CalloutsCaption => L10n.Get("A reference the speaker names aloud (“John 3:16”), or one sent from SnapSermons, WordOnTop or SnapPresenter.");

    /// <summary>
    /// Neither setter checks the other switch. AnyVerseEnabled and CalloutsEnabled are what keep
    /// the last one from being turned off through the card.
    /// </summary>
    public bool ListenForAnyVerse
    {
        get => S.ScriptureListenForAnyVerse;
        set { S.ScriptureListenForAnyVerse = value; Apply(); }
    }
    public bool ListenForCallouts
    {
        get => S.ScriptureListenForCallouts;
        set { S.ScriptureListenForCallouts = value; Apply(); }
    }

    /// <summary>The any-verse switch can only be turned off while call-outs are on, so
    /// at least one kind of listening stays on.</summary>
    public bool AnyVerseEnabled => !ListenForAnyVerse || ListenForCallouts;

    /// <summary>The call-outs switch can only be turned off while any-verse listening
    /// is on.</summary>
    public bool CalloutsEnabled => !ListenForCallouts || ListenForAnyVerse;

    public string ShareTitle => L10n.Get("Share");
    public string SendHeardLabel => L10n.Get("Send heard scripture to SnapPresenter and WordOnTop");

    public string SendHeardCaption => L10n.Get("Verses PelvaLia hears are announced to SnapPresenter and WordOnTop too. Nothing is sent back for scripture they send here, or while SnapPresenter is recognizing on its own.");
    public bool SendHeardToPeers
    {
        get => S.ScriptureSendHeardToPeers;
        set { S.ScriptureSendHeardToPeers = value; Apply(); }
    }

    public string DisplayTitle => L10n.Get("Display");

    /// <summary>"Show it", not "Mode" — the choice's label and caption already say
    /// what each option does.</summary>
    public string ShowItLabel => L10n.Get("Show it");
    public ScriptureAutoDisplayMode Mode
    {
        // Three modes come from two settings. With display off the mode is Off, whatever
        // DisplayOnReceive holds. Otherwise DisplayOnReceive picks Immediate or WaitForRecital.
        get => S.ScriptureAutoDisplayEnabled
            ? (S.ScriptureCalloutDisplayOnReceive ? ScriptureAutoDisplayMode.Immediate : ScriptureAutoDisplayMode.WaitForRecital)
            : ScriptureAutoDisplayMode.Off;
        set
        {
            S.ScriptureAutoDisplayEnabled = value != ScriptureAutoDisplayMode.Off;
            // Choosing Off leaves DisplayOnReceive alone, so switching display back on restores
            // the timing chosen before.
            if (value != ScriptureAutoDisplayMode.Off)
                S.ScriptureCalloutDisplayOnReceive = value == ScriptureAutoDisplayMode.Immediate;
            Apply();
        }
    }
    public static string ModeLabel(ScriptureAutoDisplayMode m) => L10n.Get(m switch
    {
        ScriptureAutoDisplayMode.Immediate => "As soon as it’s recognized",
        ScriptureAutoDisplayMode.WaitForRecital => "When it’s being read",
        _ => "When I confirm it",
    });
    public static string ModeCaption(ScriptureAutoDisplayMode m) => L10n.Get(m switch
    {
        ScriptureAutoDisplayMode.Immediate => "A named reference or call-out goes up the moment it arrives; a verse recognized from its words goes up as soon as it matches.",
        ScriptureAutoDisplayMode.WaitForRecital => "A named reference or call-out waits until the speaker starts reading it. The verse on screen comes down when a new one is named.",
        _ => "Nothing goes up on its own. The recognized verse waits under the program output until you put it up.",
    });

    public string DwellLabel => L10n.Get("Keep on screen after speaker moves on");
    public double DwellSeconds
    {
        get => S.ScriptureAutoDwellSeconds;
        // Only whole seconds from 2 to 30 are kept. Math.Round rounds halves to even, so 2.5 stays
        // 2 and 3.5 becomes 4.
        set { S.ScriptureAutoDwellSeconds = Math.Clamp(Math.Round(value), 2, 30); Apply(); }
    }
    public string DwellText => L10n.Get("%ds", (int)DwellSeconds);

    public string MatchingTitle => L10n.Get("Matching");

    public string StickyLabel => L10n.Get("Sticky Call-Outs");

    /// <summary>Names the passages that stay reachable, with the minutes figure so the
    /// user can tell how lenient it is.</summary>
    public string StickyCaption => L10n.Get("Once the passage is settled — by a spoken reference, a call-out from SnapSermons, WordOnTop or SnapPresenter, or simply two verses read in a row — only that passage and the other passages called out in the last %lld minutes can display. No verse from anywhere else in the Bible. Before anything is called out, matching works as usual.",
        (int)S.ScriptureStickyCallOutMinutes);
    public bool Sticky
    {
        get => S.ScriptureStickyCallOuts;
        set { S.ScriptureStickyCallOuts = value; Apply(); }
    }
    /// <summary>
    /// The minutes control appears only at the Full level, and only while sticky matching is on.
    /// </summary>
    public bool ShowsStickyMinutes => IsFull && Sticky;
    public int StickyMinutes
    {
        get => (int)S.ScriptureStickyCallOutMinutes;
        // Integer division rounds down to a multiple of five before clamping to 5–240. For example
        // 17 becomes 15, 3 becomes 0 and then 5, and 250 becomes 240.
        set { S.ScriptureStickyCallOutMinutes = Math.Clamp(value / 5 * 5, 5, 240); Apply(); }
    }
    public string StickyMinutesLabel => L10n.Get("Remember call-outs for %lld minutes", StickyMinutes);

    public bool ShowsFullMatching => IsFull;

    public string FastLabel => L10n.Get("Show quickly after a spoken reference");
    public bool Fast
    {
        get => S.ScriptureAutoFastReferenceDisplay;
        set { S.ScriptureAutoFastReferenceDisplay = value; Apply(); }
    }
    /// <summary>The word-count threshold for the fast path, clamped to 2–6 words.</summary>
    public int ArmedWords
    {
        get => S.ScriptureAutoArmedMinWords;
        set { S.ScriptureAutoArmedMinWords = Math.Clamp(value, 2, 6); Apply(); }
    }

    public string ArmedWordsLabel => L10n.Get("Show after %lld recited words of the named passage", ArmedWords);
    public string FastCaption => L10n.Get("When the speaker calls out a reference (e.g. “John 3:16”) and starts reading, it appears this fast — at exactly this word count if they pause first, one word later if they read straight through.");

    public int MinWords
    {
        get => S.ScriptureAutoMinWords;
        // Out-of-range counts are pulled in rather than rejected: 3 is stored as 4 and 15 as 12.
        set { S.ScriptureAutoMinWords = Math.Clamp(value, 4, 12); Apply(); }
    }

    /// <summary>Backed by <c>ScriptureAutoMinWords</c>: the number of matching words
    /// needed to move to a different verse.</summary>
    public string MinWordsLabel => L10n.Get("Move on a different verse after %lld recited words", MinWords);

    public string MinWordsCaption => L10n.Get("The reader is assumed to be carrying on to the next verse, so no evidence is needed to follow them. This is the weight of evidence needed to conclude they are somewhere else instead — at this many matching words the display jumps straight there, forwards or back. It is also what starts a display when no reference was ever spoken.");

    public string DistinctiveLabel => L10n.Get("Only when the words match a unique verse");
    public string DistinctiveCaption => L10n.Get("Suppresses false pop-ups from common phrases that appear across many verses.");
    /// <summary>Backed by <c>ScriptureAutoRequireDistinctive</c>.</summary>
    public bool RequireDistinctive
    {
        get => S.ScriptureAutoRequireDistinctive;
        set { S.ScriptureAutoRequireDistinctive = value; Apply(); }
    }
    public bool ShowsTroubleshooting => IsFull;
    public string TroubleshootingTitle => L10n.Get("Troubleshooting");

    /// <summary>Names what the watchdog does. Backed by <c>RecognizerWatchdogEnabled</c>.</summary>
    public string WatchdogLabel => L10n.Get("Restart speech recognition when it stops hearing words");
    public bool Watchdog
    {
        get => S.RecognizerWatchdogEnabled;
        set { S.RecognizerWatchdogEnabled = value; Apply(); }
    }
    /// <summary>Both the silence timeout and the restart cooldown are rounded to steps
    /// of five seconds.</summary>
    public double StallSeconds
    {
        get => S.RecognizerStallSeconds;
        // This rounds to the nearest five, and a .5 step goes to the even multiple (Math.Round's
        // default). So 12 gives 10, 13 gives 15, 12.5 gives 10 and 17.5 gives 20. The result is
        // then clamped to 5–120.
        set { S.RecognizerStallSeconds = Math.Clamp(Math.Round(value / 5.0) * 5.0, 5.0, 120.0); Apply(); }
    }

    public double RestartCooldownSeconds
    {
        get => S.RecognizerRestartCooldownSeconds;
        // The same five-second rounding applies here, clamped to 5–300: 2 gives 5 and 302 gives
        // 300.
        set { S.RecognizerRestartCooldownSeconds = Math.Clamp(Math.Round(value / 5.0) * 5.0, 5.0, 300.0); Apply(); }
    }
    public string StallLabel => L10n.Get("Restart after no words for");
    public string CooldownLabel => L10n.Get("Wait between restarts");
    public string WatchdogCaption => L10n.Get("Used by Scripture Auto-Display and the teleprompter's Follow Speech. When the room sounds like speech but no words come back, recognition is restarted — which also drops the phrase it was working on. If music or room noise keeps triggering restarts, lengthen the wait or turn this off.");

    /// <summary>
    /// The heard-words toggle needs recognition on as well as the Full level.
    /// </summary>
    public bool ShowsDebugToggle => IsFull && Enabled;
    public string DebugLabel => L10n.Get("Show heard words on the preview");
    public string DebugCaption => L10n.Get("Overlays the words the recognizer hears on the program preview so you can confirm the microphone is being picked up. Preview only — never shown on your outputs.");

    /// <summary>Turning the overlay off also clears whatever it was showing — otherwise
    /// re-enabling it would reveal a stale line from however long ago.</summary>
    public bool DebugOverlay
    {
        get => S.ScriptureDebugOverlayEnabled;
        set
        {
            S.ScriptureDebugOverlayEnabled = value;
            // The text is cleared before Apply, so Changed listeners already see it empty.
            if (!value) Studio.ScriptureDebugHeardText = "";
            Apply();
        }
    }
    /// <summary>
    /// This is hidden when no diagnostics host is set, matching the early return in both test
    /// methods.
    /// </summary>
    public bool ShowsDiagnostics => IsFull && Enabled && Diagnostics != null;

    /// <summary>True while a diagnostic run is in flight, so the button can say it is
    /// working.</summary>
    public bool IsTestingRecognizer { get; private set; }
    public bool IsTestingAudio { get; private set; }

    /// <summary>The verdict, or null when nothing has been run or a run is in flight.
    /// Kept on the view model so the end of a run can raise <see cref="Changed"/>.</summary>
    public string? RecognizerResult { get; private set; }
    public string? AudioResult { get; private set; }

    public string TestRecognizerLabel => L10n.Get(IsTestingRecognizer ? "Testing…" : "Test Speech Recognizer");
    public string TestAudioLabel => L10n.Get(IsTestingAudio ? "Listening…" : "Test Scripture Audio");

    /// <summary>True for a success message, false for a failure one — decided by the
    /// prefix, because the runner returns a sentence, not a severity.</summary>
    public static bool IsPass(string? result) => result?.StartsWith("Passed", StringComparison.Ordinal) ?? false;

    /// <summary>Runs the recognizer test and keeps its verdict.</summary>
    public async Task TestRecognizerAsync()
    {
        // A second press while a run is in flight is ignored. So is any call when no diagnostics
        // host is set.
        if (Diagnostics is not { } d || IsTestingRecognizer) return;
        IsTestingRecognizer = true;
        // The old verdict is cleared and Changed raised before awaiting, so the view shows the
        // busy label instead of a stale result.
        RecognizerResult = null;
        Changed?.Invoke();
        // The finally resets the flag and notifies even if the runner throws. The exception still
        // reaches the caller.
        try { RecognizerResult = await SpeechDiagnosticsRunner.TestRecognizerAsync(d); }
        finally { IsTestingRecognizer = false; Changed?.Invoke(); }
    }

    /// <summary>Checks whether audio is reaching recognition now, waiting with
    /// <see cref="Delay"/>.</summary>
    public async Task TestAudioAsync()
    {
        if (Diagnostics is not { } d || IsTestingAudio) return;
        IsTestingAudio = true;
        AudioResult = null;
        Changed?.Invoke();
        // The current silence timeout is passed to the runner along with Delay, so a test clock
        // substituted for Delay shortens the check.
        try { AudioResult = await SpeechDiagnosticsRunner.TestAudioAsync(d, S.RecognizerStallSeconds, Delay); }
        finally { IsTestingAudio = false; Changed?.Invoke(); }
    }

    /// <summary>How the test waits between its two measurements. Static with a default
    /// so the view model keeps its constructor, while a test can substitute the clock to
    /// run the multi-second check in milliseconds.</summary>
    public static Func<double, System.Threading.CancellationToken, Task>
        Delay { get; set; } = (seconds, ct) => Task.Delay(TimeSpan.FromSeconds(seconds), ct);

    public string ReceiveLabel => L10n.Get("Receive from WordOnTap and SnapPresenter");

    public string ReceiveCaption => L10n.Get("Accept scripture from WordOnTap and SnapPresenter. While SnapPresenter is running, WordOnTap's verses arrive through it; on its own, WordOnTap reaches PelvaLia directly.");

    public bool ReceiveCallouts
    {
        get => S.ScriptureCalloutIntegrationEnabled;
        set
        {
            S.ScriptureCalloutIntegrationEnabled = value;
            // Turning integration off dismisses any active call-out and collapses the strip.
            // Turning it back on leaves the strip collapsed.
            if (!value)
            {
                Studio.ScriptureCallouts.DismissActiveCallout();
                S.ScriptureStripCollapsed = true;
            }
            Apply();
        }
    }

    public string DisplayOnReceiveLabel => L10n.Get("Display immediately on receive (off = wait for recitation)");

    public string DisplayOnReceiveCaption => L10n.Get("When off, the callout is armed and appears the moment the preacher starts reciting it. Falls back to immediate display when Live Captions aren't running or the callout isn't KJV.");

    /// <summary>
    /// This writes the same setting the Mode getter reads. While display is on, changing it
    /// switches Mode between Immediate and WaitForRecital.
    /// </summary>
    public bool DisplayOnReceive
    {
        get => S.ScriptureCalloutDisplayOnReceive;
        set { S.ScriptureCalloutDisplayOnReceive = value; Apply(); }
    }

    public string AutoRemoveLabel => L10n.Get("Automatically remove after reading stops");

    public bool AutoRemove
    {
        get => S.ScriptureCalloutAutoRemoveEnabled;
        set { S.ScriptureCalloutAutoRemoveEnabled = value; Apply(); }
    }

    /// <summary>
    /// The caption follows AutoRemove, and its seconds figure is the fade setting truncated to a
    /// whole number.
    /// </summary>
    public string AutoRemoveCaption => AutoRemove
        ? L10n.Get("PelvaLia removes the scripture %lld seconds after reading stops, and brings it back when recitation resumes.",
            (int)S.ScriptureCalloutFadeSeconds)
        : L10n.Get("Manual removal is the default. Use the Remove control under Program Output when the scripture should come off both displays.");

    public double FadeSeconds
    {
        get => S.ScriptureCalloutFadeSeconds;
        // Only whole seconds from 1 to 60 are kept, so 0.4 rounds to 0 and is raised to 1.
        set { S.ScriptureCalloutFadeSeconds = Math.Clamp(Math.Round(value), 1, 60); Apply(); }
    }

    public string FadeHelp => L10n.Get("How long after reading stops the scripture fades off");

    public string ClearPresenterLabel => L10n.Get("Also clear it in SnapPresenter");

    /// <summary>Whether automatic removal also clears SnapPresenter's screen.</summary>
    public bool ClearsPresenter
    {
        get => S.ScriptureAutoRemoveClearsPresenter;
        set { S.ScriptureAutoRemoveClearsPresenter = value; Apply(); }
    }

    public string ClearPresenterCaption => L10n.Get(ClearsPresenter
        ? "SnapPresenter's screen clears at the same moment."
        : "The verse stays up in SnapPresenter so the congregation can keep reading. Removing it by hand still clears both.");

    public int RecentMinutes
    {
        get => (int)S.ScriptureRecentCalloutsMinutes;
        // This uses the same rounding as StickyMinutes but is capped at 120: 64 becomes 60 and 4
        // becomes 5.
        set { S.ScriptureRecentCalloutsMinutes = Math.Clamp(value / 5 * 5, 5, 120); Apply(); }
    }
    public string RecentMinutesLabel => L10n.Get("List callouts from the last %lld minutes", RecentMinutes);
}
