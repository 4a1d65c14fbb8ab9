namespace PelvaLia.Core.Scripture;

/// <summary>What the spoken-scripture detector needs from the studio: the KJV text it matches
/// against, the placed Scripture overlay, and the status lines the strip shows.</summary>
public interface IScriptureDetectorHost
{
    /// <summary>The KJV text of one verse; empty when the verse is missing.</summary>
    string GetKjvVerseText(BibleBook book, int chapter, int verse);
    /// <summary>Makes sure a Scripture overlay is placed in the active scene; false when there is none.</summary>
    bool PreparePlacedOverlay();
    bool IsPlacedOverlayVisible();
    void ShowVerse(ScriptureVerseDisplay verse, double fadeSeconds);
    void HideOverlay(double fadeSeconds);
    void SetRecognizedReference(string reference, bool fromCallout, string preview);
    void SetOnScreenReference(string reference);
    void SetHeld(bool held);
    void SetIndexStatus(string status);
    void SetDebugHeardText(string text);
    /// <summary>Tells the operator there is no scene to place the overlay in.</summary>
    void HintNoOverlay();
    void Log(string message);
}

/// <summary>What the callout coordinator needs from the studio: the gates that decide whether a
/// callout is acted on, and where its display and clearing are announced.</summary>
public interface IScriptureCalloutHost
{
    bool MinistryUnlocked { get; }
    bool CaptionsRunning { get; }
    bool SnapPresenterOnMesh { get; }
    /// <summary>The callout reference now driving the detector; null clears it.</summary>
    void SetActiveIntegratedReference(string? reference);
    void AnnounceDisplayed(Guid calloutId, string reference);
    void AnnounceFaded(Guid calloutId, string reference);
    /// <summary>Asks the app that sent the callout to take it down.</summary>
    void ClearPresenter(Guid calloutId, string reference, string source);
    void PresenterCalloutDisplayed(ScriptureAnnouncement callout);
    void Log(string message);
}

/// <summary>Where the detector reports what it armed, showed and hid, for the metrics files.</summary>
public interface IScriptureMetricsSink
{
    /// <summary>Whether a metrics session is being recorded.</summary>
    bool IsRecording { get; }
    void Arm(string book, int chapter, int verse, bool explicitVerse, ScriptureMetricsArmSource source, string? calloutApp);
    void ArmCleared();
    void VerseShown(string book, int chapter, int verse, ScriptureMetricsTrigger trigger, int? runLength);
    void VerseHidden(ScriptureMetricsEndReason reason);
    void NoOverlay();
    void ObservePartial(IReadOnlyList<string> words);
    void Bank(IReadOnlyList<string> words);
    void Finish();
}

/// <summary>How a verse is put up once it is recognized.</summary>
public enum ScriptureAutoDisplayMode
{
    /// <summary>Nothing goes up on its own; the operator confirms.</summary>
    Off,
    /// <summary>Up the moment it is recognized.</summary>
    Immediate,
    /// <summary>Up when the speaker starts reading it.</summary>
    WaitForRecital,
}

/// <summary>Where the detector's verse-matching index is.</summary>
public enum ScriptureIndexState
{
    Idle,
    Building,
    Ready,
    Failed,
}
