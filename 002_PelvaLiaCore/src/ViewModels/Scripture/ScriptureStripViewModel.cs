using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Scripture;

/// <summary>The display modes of the Scripture Manager (spec §3.2, §4.9).</summary>
public enum StripMode
{
    /// <summary>Recognition works, the operator displays each reference by hand (spec §5.1).</summary>
    ManualDisplay,
    /// <summary>A reference is broadcast as soon as it is recognized or called out (spec §5.2).</summary>
    DisplayImmediately,
    /// <summary>A reference is broadcast when its reading begins on the air (spec §5.3).</summary>
    WaitForRecital,
}

/// <summary>Which of the single control's states a scripture condition resolves to (spec §9).</summary>
public enum StripState
{
    Hidden,
    Recognized,
    IntegratedCallout,
    Displaying,
    Waiting,
}

/// <summary>
/// The Scripture Manager placed under the program output. It recognizes scripture and broadcasts it;
/// it never assigns a Bible to the user (spec §1). Its condition, displayed state and settings are
/// stored in the shared studio and the settings file and interpreted here alone — no code outside the
/// scripture subsystem may decide what the strip shows (spec §3.1, §15).
/// </summary>
public sealed class ScriptureStripViewModel : ObservableObject, IDisposable
{
    private readonly ShellViewModel _shell;
    private readonly ScriptureService _service;

    public ScriptureStripViewModel(ShellViewModel shell, ScriptureService service)
    {
        _shell = shell;
        _service = service;

        Studio.PropertyChanged += OnStudioChanged;
        shell.Level.Changed += Refresh;
    }

    private Studio Studio => _shell.Studio;
    private ScriptureAutoDetector Detector => Studio.ScriptureDetector;
    private ScriptureCalloutCoordinator Callouts => Studio.ScriptureCallouts;
    private AppSettings Settings => Studio.Settings;
    private bool MinistryUnlocked => _shell.ModuleUnlocked("ministry");

    /// <summary>Fired after every refresh. The window pushes the same state to the presenter output.</summary>
    public event Action? Changed;

    private void OnStudioChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it refreshes as well; otherwise
        // only properties whose names start with "Scripture" (ordinal, case-sensitive) reach the
        // strip.
        if (e.PropertyName is null || e.PropertyName.StartsWith("Scripture", StringComparison.Ordinal))
        {
            Refresh();
        }
    }

    public void Refresh()
    {
        // An empty name tells bindings that every property changed. Almost every member here is
        // computed from the studio and settings on each read, so this one notification covers them
        // all.
        OnPropertyChanged(string.Empty);
        Changed?.Invoke();
    }

    public string? RecognizedReference => Studio.ScriptureRecognizedReference;

    /// <summary>The recognized reference is the active callout's reference while that callout is not
    /// showing (spec §4.5, §14). The strip is the same control in either case; this exposes which one
    /// it is so nothing picks a heading twice.</summary>
    public bool IsCallout
    {
        get
        {
            var callout = Callouts.ActiveCallout;
            // True only while the recognized reference equals the active callout's reference and
            // that callout is not showing.
            return callout is not null && !Callouts.IsShowing && RecognizedReference is { } r && r == callout.Reference;
        }
    }

    /// <summary>The reference shown integrated inside the window, distinct from the visible
    /// program-output preview (spec §9.1). Null while callout integration is off.</summary>
    public string? IntegratedReference => Settings.ScriptureCalloutIntegrationEnabled
        ? Studio.ScriptureIntegratedReference
        : null;

    public string? OnScreenReference => Studio.ScriptureOnScreenReference;

    /// <summary>Tucked away into its dock button under WordOnTop (spec §9.2); this only applies while
    /// the More control level is visible.</summary>
    public bool IsCollapsed => Settings.ScriptureStripCollapsed && _shell.Level.IsVisible(ControlLevel.More);

    /// One of the strip's resolved display states (spec §9). Every control state is derived here from
    /// the recognition, the detector and the settings alone; nothing outside this subsystem decides what
    /// the strip shows (spec §3.1, §15).
    public StripState State
    {
        get
        {
            // The order sets priority: a recognized reference outranks an integrated callout,
            // which outranks the on-screen verse. While a reference is recognized, the strip
            // reports Recognized even if a verse is on the air.
            if (RecognizedReference is not null) return StripState.Recognized;
            if (IntegratedReference is not null) return StripState.IntegratedCallout;
            if (OnScreenReference is not null) return StripState.Displaying;
            // Waiting needs both Ministry and auto-detect; otherwise the strip is Hidden and
            // IsActive is false.
            return MinistryUnlocked && Settings.ScriptureAutoDetectEnabled
                ? StripState.Waiting
                : StripState.Hidden;
        }
    }

    /// The strip is shown only while it is not tucked away and has something to show (spec §9.1, §9.2).
    public bool IsActive => !IsCollapsed && State != StripState.Hidden;

    public string Title => State switch
    {
        StripState.Recognized =>
            IsCallout ? L10n.Get("SnapBridge Callout: %@", RecognizedReference!) : L10n.Get("Recognized %@", RecognizedReference!),
        StripState.IntegratedCallout => L10n.Get("SnapBridge Callout: %@", IntegratedReference!),
        StripState.Displaying => L10n.Get("Displaying %@", OnScreenReference!),
        StripState.Waiting => L10n.Get("Scripture Auto-Display — waiting for a reference"),
        _ => "",
    };

    /// Preview text shown in the strip (spec §9.1): the recognized verse text when reconcilable, the
    /// callout text for an integrated callout, and nothing while displaying — the program output and
    /// preview already show the reference.
    public string Preview
    {
        get
        {
            if (State == StripState.Recognized && RecognizedReference is { } r)
            {
                // A reference that does not parse falls through. The callout branch cannot match
                // while State is Recognized, so the preview is "".
                var parsed = BibleData.ParseReference(r);
                // Verse text is always looked up in "KJV", not in a callout's version.
                if (parsed is not null) return _service.Bible.GetVerseText(parsed.Book, parsed.Chapter, parsed.Verse, "KJV");
            }
            if (State == StripState.IntegratedCallout && Callouts.ActiveCallout is { } callout && !Callouts.IsShowing)
            {
                return callout.Text;
            }
            return "";
        }
    }

    /// The integrated callout's reference and version line (spec §9.1).
    public string IntegratedSubtitle
    {
        get
        {
            var callout = Callouts.ActiveCallout;
            return callout is null ? "" : $"{callout.Reference} · {callout.Version}";
        }
    }

    /// Why recognition is not ready (loading or unavailable), or null once it is (spec §9.1).
    public string? IndexStatus =>
        Settings.ScriptureAutoDetectEnabled && Detector.IndexState != ScriptureIndexState.Ready
        && Studio.ScriptureIndexStatus is { Length: > 0 } status
            ? status : null;

    public bool ListenForAnyVerse
    {
        get => Settings.ScriptureListenForAnyVerse;
        set
        {
            Settings.ScriptureListenForAnyVerse = value;
            // Turning "any verse" off always turns callout listening on. Turning it on leaves
            // callout listening as it was.
            if (!value) Settings.ScriptureListenForCallouts = true;
            Commit();
        }
    }

    public string ListenLabel => L10n.Get(ListenForAnyVerse ? "Listen for Any Verse" : "Wait for Callouts");
    public string ListenHelp => L10n.Get(ListenForAnyVerse
        ? "Show any verse the speaker reads, even when no reference was called out"
        : "Show only passages that were called out first: named aloud, or sent from WordOnTop, SnapSermons or SnapPresenter");

    public StripMode Mode
    {
        get
        {
            // With auto-display off the mode is Manual Display, whatever
            // ScriptureCalloutDisplayOnReceive holds.
            if (!Settings.ScriptureAutoDisplayEnabled) return StripMode.ManualDisplay;
            return Settings.ScriptureCalloutDisplayOnReceive ? StripMode.DisplayImmediately : StripMode.WaitForRecital;
        }
    }

    public static string ModeLabel(StripMode m) => L10n.Get(m switch
    {
        StripMode.ManualDisplay => "Manual Display",
        StripMode.DisplayImmediately => "Display Immediately",
        _ => "Wait for Recital",
    });

    public static string ModeHelp(StripMode m) => L10n.Get(m switch
    {
        StripMode.ManualDisplay => "Nothing shows until you click Display",
        StripMode.DisplayImmediately => "Show recognized scripture and callouts as soon as they arrive",
        _ => "Take the current verse down and show the new one when its reading begins",
    });

    public void SetMode(StripMode mode)
    {
        Settings.ScriptureAutoDisplayEnabled = mode != StripMode.ManualDisplay;
        // Manual Display leaves ScriptureCalloutDisplayOnReceive untouched, so returning to
        // auto-display restores the earlier choice between immediate and recital.
        if (mode != StripMode.ManualDisplay)
            Settings.ScriptureCalloutDisplayOnReceive = mode == StripMode.DisplayImmediately;
        // Commit runs before Display so the detector has the new settings when the recognized
        // reference is sent.
        Commit();
        // Switching to Display Immediately while a reference is already recognized sends it to the
        // program output now (spec §13.3, §13.4, §16).
        if (mode == StripMode.DisplayImmediately && RecognizedReference is not null) Display();
    }

    /// True while the displayed verse is held on the program output past its dwell (spec §13.4).
    public bool IsHeld => Studio.ScriptureHeld;

    public double? DwellEndsAt => Detector.DwellEndsAt;

    /// The studio's monotonic clock, in seconds (spec §13.4).
    private double Now => Studio.Clock.Monotonic.TotalSeconds;

    /// <summary>Caption under the Hold button (spec §13.4): "Holding" while held, a live countdown to
    /// "Hold?" while the verse is auto-fading, and "Hold?" once it has settled — a calm, local
    /// affordance, never an alert.</summary>
    public string? HoldText
    {
        get
        {
            if (OnScreenReference is null) return null;
            if (IsHeld) return L10n.Get("Holding");
            if (DwellEndsAt is not { } end) return null;
            // The countdown shows only while nobody is reading the verse; during a reading the
            // caption stays "Hold?".
            if (!Detector.IsBeingRead(Now))
            {
                // Clamped at zero and rounded up, so 2.3 s left reads "3 sec" and an overrun reads
                // "0 sec".
                var remaining = Math.Max(0, end - Now);
                return L10n.Get("%lld sec - Hold?", (int)Math.Ceiling(remaining));
            }
            return L10n.Get("Hold?");
        }
    }

    public string? HoldHelp => OnScreenReference is { } r
        ? L10n.Get(IsHeld
            ? "Holding %@ on the program output. Click to let it fade again once reading stops."
            : "Keep %@ on the program output until you release it", r)
        : null;

    /// <summary>How long until the live hold caption should next change (spec §13.4): the countdown
    /// shows whole seconds ("N sec - Hold?"), so the host can sleep exactly to the next whole second
    /// instead of polling. Null when the caption holds its text on its own and needs no refresh at
    /// all.</summary>
    public double? NextHoldRefreshSeconds
    {
        get
        {
            if (IsHeld || DwellEndsAt is not { } end || OnScreenReference is null) return null;
            var remaining = end - Now;
            // Once the dwell has run out, no further refresh is scheduled.
            if (remaining <= 0) return null;
            // Land just after the countdown ticks over; a later read re-projects from the real time left.
            var fraction = remaining - Math.Floor(remaining);
            return fraction > 0 ? fraction : 1;
        }
    }

    /// <summary>Holds the displayed verse on the program output, or releases a hold (spec §13.4).</summary>
    public void ToggleHold()
    {
        // The detector decides the outcome. Refresh follows because a hold may not raise a studio
        // property change.
        if (IsHeld) Detector.ReleaseHeldVerse();
        else Detector.HoldDisplayedVerse();
        Refresh();
    }

    public string DisplayLabel => L10n.Get("action.display");

    public string DisplayHelp => RecognizedReference is { } r ? L10n.Get("Display %@ now", r) : "";

    public void Display()
    {
        // Only an integrated callout is shown by making it visible. Every other state, Waiting and
        // Hidden included, goes to the detector.
        if (State == StripState.IntegratedCallout)
            Callouts.SetActiveCalloutVisible(true);
        else
            Detector.DisplayRecognizedReferenceNow();
        Refresh();
    }

    public bool CanToggleCallout => State == StripState.IntegratedCallout;
    public bool IsCalloutShowing => Callouts.IsShowing;

    public string CalloutToggleHelp => IntegratedReference is { } r
        ? L10n.Get("Hide or show %@ in PelvaLia and SnapPresenter", r) : "";

    public void ToggleCallout()
    {
        Callouts.ToggleActiveCalloutVisibility();
        Refresh();
    }

    public void Dismiss()
    {
        // Clearing the recognized reference drops State to the next condition. The collapse flag
        // is only set under the More level, because IsCollapsed ignores it elsewhere.
        if (State == StripState.Recognized)
        {
            Studio.ScriptureRecognizedReference = null;
            if (_shell.Level.IsVisible(ControlLevel.More))
            {
                Settings.ScriptureStripCollapsed = true;
                Commit();
            }
        }
        else if (State == StripState.IntegratedCallout)
        {
            Callouts.DismissActiveCallout();
        }
        else
        {
            // This runs in every state but Recognized and IntegratedCallout, including Waiting.
            Detector.DismissDisplayedVerse();
        }
        Refresh();
    }

    /// <summary>
    /// Mirrors Dismiss, except that Displaying gets its own text.
    /// </summary>
    public string DismissHelp => State == StripState.Displaying && OnScreenReference is { } onScreen
        ? L10n.Get("Release any hold and take %@ off the program output", onScreen)
        : !_shell.Level.IsVisible(ControlLevel.More)
            ? L10n.Get("Dismiss this recognized reference")
            : L10n.Get("Dismiss this reference and tuck the scripture strip into its button under WordOnTop");
    public string DisableCalloutsHelp => L10n.Get("Stop receiving scripture callouts from WordOnTap and SnapPresenter");
    public string TurnOffHelp => L10n.Get("Turn off Scripture Auto-Display");

    public void DisableCallouts()
    {
        // With integration off, IntegratedReference is null, so the strip can no longer resolve to
        // IntegratedCallout. Collapse is set here regardless of control level.
        Settings.ScriptureCalloutIntegrationEnabled = false;
        Callouts.DismissActiveCallout();
        Settings.ScriptureStripCollapsed = true;
        Commit();
    }

    public void TurnOffAutoDisplay()
    {
        Settings.ScriptureAutoDetectEnabled = false;
        Commit();
    }

    // ------------------------------------------------------------------
    // Recent callouts (spec §9.3)
    // ------------------------------------------------------------------

    /// A small recent-callout list, shown only when integration is on and at least two callouts are
    /// within the retention window.
    public bool ShowsRecentCallouts =>
        Settings.ScriptureCalloutIntegrationEnabled && RecentCallouts.Count >= 2;

    public string RecentCalloutsLabel => L10n.Get("Recent callouts");

    public IReadOnlyList<ScriptureAnnouncement> RecentCallouts =>
        Callouts.RecentCalloutsWithin(Settings.ScriptureRecentCalloutsMinutes * 60d);

    public string CalloutLabel(ScriptureAnnouncement a) => $"{a.Reference} · {a.Version}";

    public bool IsActiveShowing(ScriptureAnnouncement a) =>
        Callouts.ActiveCallout == a && Callouts.IsShowing;

    public void DisplayRecent(ScriptureAnnouncement a)
    {
        Callouts.DisplayRecentCallout(a);
        Refresh();
    }

    // ------------------------------------------------------------------
    // Collapsed dock button under WordOnTop (spec §9.2)
    // ------------------------------------------------------------------

    /// Whether the feature receives scripture at all: callouts arrive with Ministry, and with SnapPresenter.
    private bool ReceivesScripture => MinistryUnlocked || _shell.ModuleUnlocked("snappresenter");

    /// The dock button under WordOnTop shows with Ministry, or while scripture is received but the strip
    /// is tucked away or callouts are off (spec §9.2).
    public bool DockShown => MinistryUnlocked
        || (ReceivesScripture && (IsCollapsed || !Settings.ScriptureCalloutIntegrationEnabled));
    public bool DockAutoDetectOff => MinistryUnlocked && !Settings.ScriptureAutoDetectEnabled;
    public bool DockCalloutsOff => !Settings.ScriptureCalloutIntegrationEnabled;
    /// What the tucked-away scripture strip would show if it were open (spec §9.2, §9.3): the recognized
    /// reference, otherwise the integrated callout while callouts are on.
    public string? DockWaiting =>
        IsCollapsed
            ? RecognizedReference ?? (!DockCalloutsOff ? Studio.ScriptureIntegratedReference : null)
            : null;
    /// "SCRIPTURE AUTO-DISPLAY — on": auto-display is on and there is nothing for the button to report.
    public bool DockAutoDisplayOn => MinistryUnlocked && !DockAutoDetectOff && !DockCalloutsOff && !IsCollapsed;
    /// Auto-Display or callouts are switched off.
    public bool DockOff => DockAutoDetectOff || DockCalloutsOff;

    /// The dock button's tooltip, stating the state and exactly what one click changes (spec §9.2).
    public string DockTooltip
    {
        get
        {
            // Whenever DockShown is true, either this branch applies or at least one of the lines
            // below is added, so a shown button always has a tooltip.
            if (DockAutoDisplayOn)
                return L10n.Get("SCRIPTURE AUTO-DISPLAY — on. References the speaker reads are recognized and offered in the scripture strip above the program output. Click to turn it off.");
            var lines = new List<string>();
            if (DockWaiting is { } waiting) lines.Add(L10n.Get("%@ is waiting in the hidden scripture strip.", waiting));
            if (DockAutoDetectOff)
                lines.Add(L10n.Get("SCRIPTURE AUTO-DISPLAY — off. Click to turn it on, so references the speaker reads are recognized and offered in the scripture strip above the program output."));
            if (DockCalloutsOff)
                lines.Add(L10n.Get("SCRIPTURE CALLOUTS — off. Click to receive scripture from WordOnTap and SnapPresenter again."));
            if (IsCollapsed)
                lines.Add(L10n.Get("SCRIPTURE STRIP — hidden. Click to bring it back above the program output, where recognized references and callouts wait for you."));
            // One line per condition that applies, joined by newlines.
            return string.Join("\n", lines);
        }
    }

    /// When everything is on, a click turns Auto-Display off. Otherwise it turns Auto-Display (with
    /// Ministry) and callouts back on and brings the strip back above the program output (spec §9.2).
    public void DockClick()
    {
        // Turning off touches only auto-detect. Turning back on restores auto-detect only with
        // Ministry, and always restores callouts and un-collapses the strip.
        if (DockAutoDisplayOn)
        {
            Settings.ScriptureAutoDetectEnabled = false;
        }
        else
        {
            if (MinistryUnlocked && !Settings.ScriptureAutoDetectEnabled)
                Settings.ScriptureAutoDetectEnabled = true;
            Settings.ScriptureCalloutIntegrationEnabled = true;
            Settings.ScriptureStripCollapsed = false;
        }
        Commit();
    }

    /// <summary>
    /// Settings are saved and pushed to the scripture settings and the callout coordinator first.
    /// The detector's enabled state is applied next, and Refresh comes last so the strip reads the
    /// state after all of them. Setting changes made here refresh even without a studio property
    /// change.
    /// </summary>
    private void Commit()
    {
        Studio.SettingsChanged();
        ScriptureSettingsBinding.Apply(Studio.ScriptureSettings, Settings);
        ScriptureSettingsBinding.Apply(Callouts, Settings);
        Detector.ApplyEnabledState(MinistryUnlocked);
        Refresh();
    }

    /// <summary>Releases every subscription this strip holds, so a replaced strip leaves nothing
    /// calling into it (spec §1.4).</summary>
    public void Dispose()
    {
        // Detaches exactly the two handlers attached in the constructor; Changed subscribers are
        // left to their owners.
        Studio.PropertyChanged -= OnStudioChanged;
        _shell.Level.Changed -= Refresh;
    }
}
