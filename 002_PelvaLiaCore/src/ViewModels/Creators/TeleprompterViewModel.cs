using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Creators;

/// <summary>
/// The Teleprompter workspace (AVQT-continuous prompting: Part 06). A thin layer over the
/// engine adding script loading, hold and the on-screen controls.
/// </summary>
public sealed class TeleprompterViewModel
{
    public const double WpmStep = 10d;

    public TeleprompterViewModel(Studio studio)
    {
        _studio = studio;
        // Options come from the saved preferences on every construction, so the view model holds
        // no state of its own across instances.
        Options = TeleprompterViewOptions.Load(studio.Preferences);

        // The engine is built when the app starts, before the saved preference is read, so the
        // saved values are pushed into it once here (defaults are usable but not yours).
        Engine.ManualWordsPerMinute = Options.ManualWpm;
        Engine.SetSpeechAdvance(Options.FollowSpeech);
    }

    private readonly Studio _studio;
    public IReadOnlyList<PrompterRig> Rigs { get; } = Enum.GetValues<PrompterRig>();

    private void Save()
    {
        Options.Save(_studio.Preferences);
        // Every option setter persists first and then raises Changed, so a redraw always sees the
        // stored value.
        Changed?.Invoke();
    }

    /// <summary>The engine being driven (parts 01 to 04).</summary>
    public TeleprompterEngine Engine => _studio.Teleprompter;

    /// <summary>The viewer option block (part 06).</summary>
    public TeleprompterViewOptions Options { get; }

    /// <summary>Raised when state the workspace shows changes, so it redraws.</summary>
    public event Action? Changed;

    // ----- script -----

    public bool HasScript => Engine.Script is { IsEmpty: false };

    public string? ScriptTitle => Engine.Script?.Title;

    /// <summary>The status line of the display panel.</summary>
    public string Status => !HasScript ? L10n.Get("No script loaded")
        : !Engine.IsRunning ? L10n.Get("Stopped")
        : Engine.Advance switch
        {
            PrompterAdvance.Held       => L10n.Get("Held"),
            PrompterAdvance.Listening  => L10n.Get("Following speech"),
            PrompterAdvance.OffScript  => L10n.Get("Off script"),
            PrompterAdvance.Manual     => L10n.Get("Scrolling"),
            _                          => L10n.Get("Running")
        };

    /// <summary>The floating readback of the interpreter's state, wired from the engine's
    /// actual state, not painted.</summary>
    public string Badge => !Engine.IsRunning ? L10n.Get("STOPPED")
        : Engine.Advance switch
        {
            PrompterAdvance.Listening => L10n.Get("LISTENING"),
            PrompterAdvance.OffScript => L10n.Get("OFF SCRIPT"),
            PrompterAdvance.Held      => L10n.Get("HOLD"),
            PrompterAdvance.Manual    => L10n.Get("MANUAL"),
            _                         => L10n.Get("STOPPED")
        };

    /// <summary>
    /// These are brush resource keys; each state here must match its Badge text, and anything
    /// unlisted falls back to the stopped look.
    /// </summary>
    public string BadgeBrush => !Engine.IsRunning ? "InkSecondaryBrush"
        : Engine.Advance switch
        {
            PrompterAdvance.Listening => "StatusPreviewBrush",
            PrompterAdvance.OffScript => "WarningBrush",
            PrompterAdvance.Held      => "StatusWarningBrush",
            PrompterAdvance.Manual    => "StatusLiveBrush",
            _                         => "InkSecondaryBrush"
        };

    /// <summary>
    /// Builds a new list on every read, and an empty one when no script is loaded.
    /// </summary>
    public IReadOnlyList<string> Sentences => Engine.Script?.Sentences.Select(s => s.Text).ToList() ?? new List<string>();

    public int CurrentSentence => Engine.CurrentSentence;

    public bool IsHeld => Engine.IsHeld;

    public string HoldButton => IsHeld ? L10n.Get("Resume") : L10n.Get("Hold");
    public string HoldHelp => L10n.Get("Hold the script where it is, or let it carry on");

    public void ToggleHold() { Engine.ToggleHold(); Changed?.Invoke(); }
    public void Restart()    { Engine.Restart();    Changed?.Invoke(); }

    // Nudge sentence scrolling, with keyboard shortcuts (up and down arrows for one line,
    // Home for the top) and tooltips on each button.

    public void Nudge(int sentences) { Engine.Nudge(sentences); Changed?.Invoke(); }

    public string BackHelp    => L10n.Get("Back one line (↑)");
    public string ForwardHelp => L10n.Get("Forward one line (↓)");
    public string TopHelp     => L10n.Get("Back to the top (Home)");

    public void Anchor(int sentence) { Engine.Anchor(sentence); Changed?.Invoke(); }

    public bool HandleKey(PrompterKey key)
    {
        // Changed fires only for keys the engine used; false lets the caller pass the key
        // elsewhere.
        var used = TeleprompterKeys.Apply(Engine, key);
        if (used) Changed?.Invoke();
        return used;
    }

    /// <summary>Follow speech (parts 03 and 04), bound for the toolbar toggle. Saved as part of
    /// the viewer options.</summary>
    public bool FollowSpeech
    {
        // Reads the engine rather than Options, so the toggle shows what the engine is actually
        // doing.
        get => Engine.SpeechAdvanceEnabled;
        set
        {
            // The engine is switched before the option is saved, so Changed fires after both
            // agree.
            Engine.SetSpeechAdvance(value);
            Options.FollowSpeech = value;
            Save();
        }
    }

    public static readonly (double, double) WpmRange = (40, 400);

    /// <summary>Words per minute of the manual fallback path.</summary>
    public double Wpm => Engine.ManualWordsPerMinute;

    /// <summary>
    /// Math.Round rounds halves to even, so 152.5 shows as 152 and 153.5 as 154.
    /// </summary>
    public string WpmLabel => L10n.Get("%lld wpm", (int)Math.Round(Wpm));

    public void AdjustWpm(double delta)
    {
        Engine.AdjustManualRate(delta);
        // Reads the rate back from the engine rather than adding delta to the option, so the saved
        // value is whatever the engine settled on and the two never disagree.
        Options.ManualWpm = Engine.ManualWordsPerMinute;
        Save();
    }

    public bool HighlightWords { get => Options.HighlightWords;
        set { Options.HighlightWords = value; Save(); } }

    /// <summary>The settle delay (part 01B): the pause between you stopping speaking and the
    /// prompt picking up.</summary>
    public double HandbackSeconds
    {
        get => Engine.Timings.HandbackSeconds;
        // Negative input is stored as 0. This setter writes the preference directly and raises no
        // Changed, unlike the option setters.
        set { Engine.Timings.HandbackSeconds = Math.Max(0, value);
              _studio.Preferences.SetDouble("teleprompter.handbackSeconds", Engine.Timings.HandbackSeconds); }
    }

    /// <summary>How long speech must continue off the loaded script before the prompt stops
    /// advancing, and its warning is raised (AVQT-continuous). At least 1 second.</summary>
    public double OffScriptSeconds
    {
        get => Engine.Timings.OffScriptSeconds;
        // Anything under one second is stored as 1, so 0.5 becomes 1; like the handback delay, it
        // raises no Changed.
        set { Engine.Timings.OffScriptSeconds = Math.Max(1, value);
              _studio.Preferences.SetDouble("teleprompter.offScriptSeconds", Engine.Timings.OffScriptSeconds); }
    }

    // ----- the read rig (a straight monitor, or a half silvered mirror for an autocue) -----

    // 20 to 120 px.
    public static readonly (double, double) FontRange = (20, 120);

    public double FontSize
    {
        get => Options.FontSize;
        // Out of range sizes are clamped, not rejected: 150 becomes 120 and 10 becomes 20.
        set { Options.FontSize = Math.Clamp(value, FontRange.Item1, FontRange.Item2); Save(); }
    }

    public PrompterRig Rig
    {
        get => Options.Rig;
        set { Options.Rig = value; Save(); }
    }

    public bool ShowsCustomRig => Options.Rig == PrompterRig.Custom;

    public double Rotation
    {
        get => Options.Rotation;
        set { Options.Rotation = value; Save(); }
    }

    public bool MirrorX
    {
        get => Options.MirrorX;
        set { Options.MirrorX = value; Save(); }
    }

    public bool MirrorY
    {
        get => Options.MirrorY;
        set { Options.MirrorY = value; Save(); }
    }

    public bool ShowTestCard
    {
        get => Options.ShowTestCard;
        set { Options.ShowTestCard = value; Save(); }
    }

    /// <summary>Keep the script window above the others so it stays beside the video while
    /// recording (Part 06).</summary>
    public bool FloatOnTop
    {
        get => Options.FloatOnTop;
        set { Options.FloatOnTop = value; Save(); }
    }

    /// <summary>How long the countdown runs before the take starts, in seconds (Part 06). Whole
    /// seconds only, bounded 1 to 10.</summary>
    public int CountdownSeconds
    {
        get => Options.CountdownSeconds;
        // Clamped to the whole seconds range, so 0 becomes 1 and 15 becomes 10.
        set { Options.CountdownSeconds = Math.Clamp(value, CountdownRange.Item1, CountdownRange.Item2); Save(); }
    }

    public static readonly (int, int) CountdownRange = (1, 10);

    // ----- loading -----

    public IReadOnlyList<TeleprompterScript> Recents => _studio.TeleprompterScripts.Recents;

    /// <summary>The title a recents menu shows.</summary>
    public string MenuTitle(TeleprompterScript script) => TeleprompterRecents.MenuTitle(script, 6);

    public string? LastError { get; private set; }

    public void Load(TeleprompterScript script)
    {
        _studio.LoadTeleprompterScript(script);
        // A successful load clears any earlier import or paste error.
        LastError = null;
        Changed?.Invoke();
    }

    /// <summary>Loads a plain text, markdown, or .docx file (Part 05). False when the file could
    /// not be read, with <see cref="LastError"/> saying why.</summary>
    public bool LoadFile(string path, IDocumentTextExtractor? extractor = null)
    {
        // A file with no words, and one that is missing, locked or not readable, becomes LastError.
        try { Load(TeleprompterImport.Script(path, extractor ?? DocumentTextExtractor.Default)); return true; }
        catch (Exception error) when (error is ScriptImportException or IOException or UnauthorizedAccessException)
        { LastError = error.Message; Changed?.Invoke(); return false; }
    }

    /// <summary>Pastes clipboard text into a script. False when there is nothing usable, with a
    /// short reason in <see cref="LastError"/>.</summary>
    public bool Paste(string? clipboardText)
    {
        var (script, reason) = TeleprompterImport.FromClipboard(clipboardText);
        // A null script means nothing usable was pasted, and reason says why; the current script
        // stays loaded.
        if (script == null)
        {
            LastError = reason;
            Changed?.Invoke();
            return false;
        }

        Load(script);
        return true;
    }

    /// <summary>Removes all the recent scripts at once.</summary>
    public void ClearRecents()
    {
        _studio.TeleprompterScripts.Clear();
        Changed?.Invoke();
    }

    // ----- recording a take (Part 06: one button, a countdown, then the take) -----

    /// <summary>Where the take stands, so the button can read out its job; the same button
    /// stops the take.</summary>
    public PrompterTakeState TakeState
        => _studio.TeleprompterTake.IsCountingDown ? PrompterTakeState.CountingDown
         : _studio.TeleprompterTakeHost.IsRecordingOrWarmingUp() ? PrompterTakeState.Recording
         : PrompterTakeState.Idle;

    /// <summary>
    /// A countdown is tested before recording, so while counting down the button always reads
    /// Cancel.
    /// </summary>
    public string TakeButton => TakeState switch
    {
        PrompterTakeState.CountingDown => L10n.Get("Cancel"),
        PrompterTakeState.Recording => L10n.Get("Stop Take"),
        _ => L10n.Get("Record Take")
    };

    public string TakeHelp => TakeState == PrompterTakeState.Idle
        ? L10n.Get("Count down, then start recording and the prompter together")
        : L10n.Get("The same button cancels a countdown in progress, or stops a take that is already recording.");

    public string CountdownHelp => L10n.Get("How long the countdown runs before the take starts recording");

    /// <summary>Whole seconds left on the countdown, or null when none.</summary>
    public int? Remaining => _studio.TeleprompterTake.Remaining;

    public void PressTake()
    {
        // The state is worked out afresh at the moment of the press, so one button cancels, stops
        // or starts depending on what is happening right then.
        switch (TakeState)
        {
            case PrompterTakeState.CountingDown:
                _studio.TeleprompterTake.Cancel();
                break;
            case PrompterTakeState.Recording:
                _studio.StopRecording();
                break;
            default:
                _studio.TeleprompterTake.Start(CountdownSeconds);
                break;
        }
        // Raised in every branch, since each one changes what the button reads.
        Changed?.Invoke();
    }
}
