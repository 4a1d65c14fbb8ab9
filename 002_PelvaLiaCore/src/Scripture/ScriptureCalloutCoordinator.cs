using System.Linq;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// Platform-neutral source-ranked scripture callout state machine. It drives one
/// ScriptureAutoDetector and reports every step through IScriptureCalloutHost, so
/// no UI toolkit is touched here.
/// </summary>
public sealed class ScriptureCalloutCoordinator
{
    /// <summary>Source rank of a callout; unknown sources rank 10.</summary>
    public static int ScriptureRank(string? source) => source switch
    {
        "Word On Tap" or "WordOnTap" or "WordOnTop" or "WordOnTop-Preacher" or "WordOnTopElite" or "Word On Top Elite" => 30,
        "SnapSermons" => 40,                                // ranks above WordOnTap
        "PelvaLia" or "SnapPresenter" => 20,
        _ => 10,
    };

    public static bool IsWordOnTopSource(string? source) => ScriptureRank(source) == 30;

    public enum Mode { Ignore, DisplayNow, ArmAndWait }

    /// <summary>Static display-policy gate; default on.</summary>
    public bool CalloutIntegrationEnabled { get; set; } = true;

    /// <summary>When true, the natural display timeout also clears the Presenter callout.</summary>
    public bool AutoRemoveClearsPresenter { get; set; }

    /// <summary>Fade window for recent callouts (minutes). Default 15.</summary>
    public double RecentCalloutsMinutes { get; set; } = 15.0;

    /// <summary>Newest switchable Bible verse callouts, newest-first.</summary>
    public List<ScriptureAnnouncement> RecentCallouts { get; private set; } = new();

    public ScriptureAnnouncement? ActiveCallout { get; private set; }

    /// <summary>Rank of the callout driving the display (0 = no key scripture yet).</summary>
    public int ActiveRank { get; private set; }

    /// <summary>Injectable wall-clock for recent-callout timestamps.</summary>
    public Func<DateTimeOffset> WallClock { get; set; } = () => DateTimeOffset.UtcNow;

    public bool IsShowing { get; private set; }

    /// <summary>Seconds of callout silence before a lower-ranked source may take over key scripture.</summary>
    public double RankResetSeconds { get; set; } = 120.0;

    public const int SeenCap = 32;
    private readonly IScriptureCalloutHost _host;
    private readonly ScriptureAutoDetector _detector;
    private readonly ScriptureDetectorSettings _settings;
    private readonly Func<double> _clock;
    private readonly List<Guid> _seen = new();
    private double? _rankUpdatedAt;
    private bool _isOperatorInitiatedHide;

    public ScriptureCalloutCoordinator(
        IScriptureCalloutHost host,
        ScriptureAutoDetector detector,
        ScriptureDetectorSettings settings,
        Func<double> clock)
    {
        _host = host;
        _detector = detector;
        _settings = settings;
        _clock = clock;

        detector.VerseShown += _ => VerseWentOnScreen();
        detector.VerseHidden += VerseWentOffScreen;
    }

    /// <summary>Pure display-policy gate: integration switch → display timing.
    /// displayOnReceive true (Immediate) → always display on receive; false (WaitForRecital) →
    /// arm and wait only when captions run, auto-detect is on and the version is KJV.</summary>
    public static Mode DecideMode(
        bool integrationEnabled, bool displayOnReceive,
        bool captionsRunning, bool autoDetectEnabled, bool versionIsKjv)
    {
        if (!integrationEnabled) return Mode.Ignore;
        if (displayOnReceive) return Mode.DisplayNow;
        return captionsRunning && autoDetectEnabled && versionIsKjv ? Mode.ArmAndWait : Mode.DisplayNow;
    }

    /// <summary>Resolves a callout's book by full name, then by abbreviation.</summary>
    private static BibleBook? ResolveBook(string name) =>
        BibleData.BookByName(name) ?? BibleData.BookByAbbreviation(name);

    public void HandleCallout(ScriptureAnnouncement announcement)
    {
        if (!_host.MinistryUnlocked) return;
        // Duplicates are dropped first. An Id is recorded only after the rank check, so a callout
        // refused for low rank can be taken later once the rank resets.
        if (_seen.Contains(announcement.Id)) return;
        // Presenter relays every WordOnTap callout to the mesh, so a
        // WordOnTap callout must be processed exactly once — the relayed copy.
        if (IsWordOnTopSource(announcement.Source) && _host.SnapPresenterOnMesh)
        {
            _host.Log($"CALLOUT: ignored {announcement.Source} {announcement.Reference} — SnapPresenter relays it");
            return;
        }

        // Seconds from the injected clock, used only for the rank-reset window; recent-callout
        // ages use WallClock instead.
        var now = _clock();

        // Lower-rank reset: silence past the reset window releases key scripture to any source.
        if (_rankUpdatedAt is double last && now - last > RankResetSeconds)
            ResetRank();

        var rank = ScriptureRank(announcement.Source);
        // Equal rank may replace the active callout, so two rank-30 sources can take turns; a
        // rank-20 callout is refused while rank 30 holds.
        if (rank < ActiveRank)
        {
            _host.Log($"CALLOUT: ignored lower-rank {announcement.Source} scripture while rank {ActiveRank} owns display");
            return;
        }
        _seen.Add(announcement.Id);
        // Keeps the newest 32 Ids, dropping the oldest. The 33rd new Id evicts the first, which
        // could then be handled again.
        if (_seen.Count > SeenCap) _seen.RemoveRange(0, _seen.Count - SeenCap);

        // ListenForCallouts off also yields Ignore. The KJV check ignores case, so "kjv" counts.
        var mode = DecideMode(
            CalloutIntegrationEnabled && _settings.ListenForCallouts,
            _settings.AutoDisplayMode == ScriptureAutoDisplayMode.Immediate,
            _host.CaptionsRunning,
            _settings.AutoDetectEnabled,
            string.Equals(announcement.Version, "KJV", StringComparison.OrdinalIgnoreCase));

        // Ignored callouts stop before the book-name lookup.
        if (mode == Mode.Ignore) return;

        // An unknown book leaves its Id recorded as seen, so the same callout is not retried, and
        // the rank stays unchanged.
        var book = ResolveBook(announcement.Book);
        if (book is null)
        {
            _host.Log($"CALLOUT: unknown book '{announcement.Book}' — ignoring {announcement.Reference}");
            return;
        }

        // The previous callout is replaced without being cleared here.
        ActiveCallout = announcement;
        _host.SetActiveIntegratedReference(announcement.Reference);
        // Recent-callouts list: newest first, deduped by reference and version, pruned to the fade window.
        RecentCallouts.RemoveAll(c => c.Reference == announcement.Reference && c.Version == announcement.Version);
        RecentCallouts.Insert(0, announcement);
        // Reassigns a new filtered list, so references to the old RecentCallouts list go stale.
        // With the default 15 minutes the window is 900 seconds.
        RecentCallouts = RecentCalloutsWithin(RecentCalloutsMinutes * 60.0);

        // Commit the rank only once the callout is actually handled.
        ActiveRank = rank;
        _rankUpdatedAt = now;
        // Cleared so the next VerseShown for this callout announces it; VerseWentOnScreen skips
        // while IsShowing is true.
        IsShowing = false;
        // Fade lasts at least one second; 0 or a negative setting becomes 1.
        var duration = Math.Max(1.0, _settings.CalloutFadeSeconds);
        switch (mode)
        {
            case Mode.DisplayNow:
                // With auto-display Off the callout is still active and in the recent list for the
                // operator to re-show, but nothing is put on screen.
                if (_settings.AutoDisplayMode == ScriptureAutoDisplayMode.Off)
                    _host.Log($"CALLOUT: held for operator {announcement.Reference} ({announcement.Version})");
                else
                    _detector.DisplayCallout(book, announcement.Chapter, announcement.StartVerse,
                        announcement.Text, announcement.Version, duration, announcement.Source);
                break;
            case Mode.ArmAndWait:
                // Nothing is shown now; the detector waits to hear the verse spoken.
                _detector.ArmFromCallout(book, announcement.Chapter, announcement.StartVerse,
                    duration, announcement.Source);
                break;
        }
    }

    /// <summary>Remote clear: only a source ranked at least as high as the one that
    /// owns key scripture may clear it — a low-rank Stop must not blank a
    /// higher-rank display.</summary>
    public void HandleRemoteClear(string? source = null)
    {
        if (ActiveCallout is null) return;
        // A null or unknown source ranks 10, so it cannot clear a rank-30 callout. Once the rank
        // is reset to 0, any source may clear.
        if (ScriptureRank(source) < ActiveRank) return;

        _detector.ClearCalloutDisplay();
        _host.SetActiveIntegratedReference(null);
        ActiveCallout = null;
        IsShowing = false;
        ResetRank();
    }

    /// <summary>The filled callout verse arrived on screen.</summary>
    private void VerseWentOnScreen()
    {
        // Announces once per display; repeated VerseShown events while showing are ignored.
        if (ActiveCallout is not { } current || IsShowing) return;
        IsShowing = true;
        _host.AnnounceDisplayed(current.Id, current.Reference);
        _host.PresenterCalloutDisplayed(current);
    }

    /// <summary>The filled callout verse left the screen. Called as a VerseHidden
    /// handler; IsShowing already proves the verse was displayed.</summary>
    private void VerseWentOffScreen()
    {
        // A hide with no prior show, or with no active callout, is ignored.
        if (ActiveCallout is not { } current || !IsShowing) return;
        IsShowing = false;
        // The verse leaving the screen releases key scripture, so any source may take the next
        // callout.
        ResetRank();
        _host.AnnounceFaded(current.Id, current.Reference);
        // Operator-initiated hides, or the auto-remove setting, also clear the
        // Presenter callout. The callout record stays alive either way.
        if (!ScriptureDismissPolicy.ShouldClearPresenter(_isOperatorInitiatedHide, AutoRemoveClearsPresenter)) return;
        _host.ClearPresenter(current.Id, current.Reference, current.Source);
    }

    /// <summary>Sets the active callout's visibility: true → display it, but only
    /// when the verse is not already up (re-displaying would restart the fade);
    /// false → the operator hides the verse. The callout record is kept, so it
    /// stays eligible for re-display.</summary>
    public void SetActiveCalloutVisible(bool visible)
    {
        if (ActiveCallout is not { } callout) return;
        if (visible)
        {
            if (IsShowing) return;
            // A book that no longer resolves makes re-display silently do nothing.
            if (ResolveBook(callout.Book) is not { } book) return;
            _detector.DisplayCallout(book, callout.Chapter, callout.StartVerse, callout.Text,
                callout.Version, Math.Max(1.0, _settings.CalloutFadeSeconds), callout.Source);
            return;
        }
        if (!IsShowing) return;
        // The flag is set only for the duration of this call. A VerseHidden raised inside it
        // counts as operator-initiated, and finally resets the flag even if the clear throws.
        _isOperatorInitiatedHide = true;
        try { _detector.ClearCalloutDisplay(); } finally { _isOperatorInitiatedHide = false; }
    }

    /// <summary>Toggle — equivalent to setting visibility to the inverse of the current state.</summary>
    public void ToggleActiveCalloutVisibility() => SetActiveCalloutVisible(!IsShowing);

    /// <summary>Recent callouts still within the given window, newest-first.
    /// Returns a filtered copy.</summary>
    public List<ScriptureAnnouncement> RecentCalloutsWithin(double seconds)
        => RecentCallouts.Where(c => (WallClock() - c.Timestamp).TotalSeconds <= seconds).ToList();

    /// <summary>Promote a recent callout to the active callout and display it. When a
    /// different callout is chosen, the current one is hidden first.</summary>
    public void DisplayRecentCallout(ScriptureAnnouncement callout)
    {
        // Compares by Id, so a copy of the active callout counts as the same one.
        if (callout != ActiveCallout)
        {
            // Hides while the old callout is still active, so the off-screen handler fades and
            // clears the old one.
            SetActiveCalloutVisible(false);
            // Rank, the seen Ids and the recent list are left unchanged by this switch.
            ActiveCallout = callout;
            _host.SetActiveIntegratedReference(callout.Reference);
        }
        // If this callout is already showing this does nothing, so the fade is not restarted.
        SetActiveCalloutVisible(true);
    }

    /// <summary>Retire the active callout: clear anything it left up plus its
    /// reference selection, and release key scripture.</summary>
    public void DismissActiveCallout()
    {
        if (ActiveCallout is null) return;
        _detector.ClearCalloutDisplay();
        _host.SetActiveIntegratedReference(null);
        ActiveCallout = null;
        IsShowing = false;
        ResetRank();
    }

    /// <summary>Release key scripture to any source.</summary>
    private void ResetRank()
    {
        // Rank 0 lets every source through, since the lowest rank is 10.
        ActiveRank = 0;
        _rankUpdatedAt = null;
    }
}
