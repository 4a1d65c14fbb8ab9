using System.Collections.Generic;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// No-op metrics sink. Every call is ignored, and <see cref="IsRecording"/>
/// tells callers that no metrics file exists.
/// </summary>
public sealed class NullScriptureMetricsSink : IScriptureMetricsSink {
    /// <summary>
    /// The class holds no state, so this single shared instance can serve every caller.
    /// </summary>
    public static readonly NullScriptureMetricsSink Instance = new();

    /// <summary>
    /// Whether a metrics file is being recorded; always false here.
    /// </summary>
    public bool IsRecording => false;

    /// <summary>
    /// Each event method below ignores its arguments, so any values, including null, are accepted
    /// without error.
    /// </summary>
    public void Arm(string book, int chapter, int verse, bool explicitVerse, ScriptureMetricsArmSource source, string calloutApp) { }
    public void ArmCleared() { }
    public void VerseShown(string book, int chapter, int verse, ScriptureMetricsTrigger trigger, int? runLength) { }
    public void VerseHidden(ScriptureMetricsEndReason reason) { }
    public void NoOverlay() { }
    public void ObservePartial(IReadOnlyList<string> words) { }
    public void Bank(IReadOnlyList<string> words) { }
    public void Finish() { }
}
