/*
 * A rejection reason is a kind plus an optional group letter and severity, built through the
 * static factories. As a record struct it compares equal only when all three values match.
 * DisplayText and LogSuffix map each kind to fixed wording for two audiences and insert the letter
 * or severity only for the kinds that carry one.
 */
namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Why a camera feed was rejected from AUTO candidacy — a closed set of reasons;
/// <see cref="DisplayText"/> is the dashboard caption and <see cref="LogSuffix"/> the
/// recorder's reject-list text.
/// </summary>
public readonly record struct FilterReason(FilterReasonKind Kind, string? Letter = null, double Severity = 0)
{
    /// <summary>
    /// Each factory is a get-only property that builds a fresh value on every access. Comparing
    /// against one matches on Kind, Letter and Severity, which here are null and 0.
    /// </summary>
    public static FilterReason Unassigned => new(FilterReasonKind.Unassigned);
    public static FilterReason GraphicContent => new(FilterReasonKind.GraphicContent);
    public static FilterReason NoFrames => new(FilterReasonKind.NoFrames);
    public static FilterReason DarkFeed => new(FilterReasonKind.DarkFeed);
    public static FilterReason LowFps => new(FilterReasonKind.LowFps);
    public static FilterReason EmptyZone => new(FilterReasonKind.EmptyZone);
    public static FilterReason CompanionNotShooting => new(FilterReasonKind.CompanionNotShooting);
    /// <summary>
    /// The letter is stored as given and concatenated into both captions, so "B" gives "Group B at
    /// 0% (never selected)". A null letter concatenates as an empty string.
    /// </summary>
    public static FilterReason ZeroPercentGroup(string letter) => new(FilterReasonKind.ZeroPercentGroup, letter);
    public static FilterReason StaticVisuals => new(FilterReasonKind.StaticVisuals);
    public static FilterReason PtzHover => new(FilterReasonKind.PtzHover);
    public static FilterReason ReachScan => new(FilterReasonKind.ReachScan);
    public static FilterReason Muted => new(FilterReasonKind.Muted);
    public static FilterReason Stale => new(FilterReasonKind.Stale);
    /// <summary>
    /// Severity is rendered two ways. DisplayText truncates Severity × 100 to an int, so 0.456
    /// reads 45%, while LogSuffix formats it to two decimals, giving 0.46.
    /// </summary>
    public static FilterReason CameraMoving(double severity) => new(FilterReasonKind.CameraMoving, Severity: severity);
    public static FilterReason SportsRule => new(FilterReasonKind.SportsRule);
    public static FilterReason LateFrames => new(FilterReasonKind.LateFrames);
    /// <summary>
    /// LowFpsRecovering has no arm of its own in either switch. It is rendered by their default
    /// arms, which also cover any kind not listed there.
    /// </summary>
    public static FilterReason LowFpsRecovering => new(FilterReasonKind.LowFpsRecovering);
    /// <summary>
    /// Like ZeroPercentGroup, this carries its letter into both captions, and two such reasons with
    /// different letters are not equal.
    /// </summary>
    public static FilterReason RecordingRequired(string letter) => new(FilterReasonKind.RecordingRequired, letter);

    /// <summary>The dashboard's reason caption.</summary>
    public string DisplayText => Kind switch
    {
        FilterReasonKind.Unassigned => "Not assigned to a group",
        FilterReasonKind.GraphicContent => "Marked as graphic content (GFX)",
        FilterReasonKind.NoFrames => "No frames received",
        FilterReasonKind.DarkFeed => "Feed too dark / black",
        FilterReasonKind.LowFps => "Frame rate below minimum",
        FilterReasonKind.EmptyZone => "Stage zone empty",
        FilterReasonKind.CompanionNotShooting => "Shutter not held — operator not broadcasting",
        FilterReasonKind.ZeroPercentGroup => "Group " + Letter + " at 0% (never selected)",
        FilterReasonKind.StaticVisuals => "Static visuals — no motion detected",
        FilterReasonKind.PtzHover => "Operator adjusting PTZ",
        FilterReasonKind.ReachScan => "Reach scan or capability test in progress",
        FilterReasonKind.Muted => "Muted by operator (Ctrl-number to toggle)",
        FilterReasonKind.Stale => "Not on the network right now",
        FilterReasonKind.CameraMoving => "Camera is moving — mounted shot disturbed (" + (int)(Severity * 100) + "%)",
        FilterReasonKind.SportsRule => "Sports camera rules: not a group for this moment of the game",
        FilterReasonKind.LateFrames => "Frames arriving late",
        FilterReasonKind.RecordingRequired => "Group " + Letter + " camera requires active recording",
        _ => "Frame rate back above minimum — returns after Caught Up For",
    };

    /// <summary>The recorder's reject-list suffix.</summary>
    public string LogSuffix => Kind switch
    {
        FilterReasonKind.Unassigned => "unassigned",
        FilterReasonKind.GraphicContent => "GFX source",
        FilterReasonKind.NoFrames => "no frame, not always-available",
        FilterReasonKind.DarkFeed => "black/unhealthy feed",
        FilterReasonKind.LowFps => "low FPS",
        FilterReasonKind.EmptyZone => "stage zone empty",
        FilterReasonKind.CompanionNotShooting => "companion shutter not held",
        FilterReasonKind.ZeroPercentGroup => "group " + Letter + " at 0%",
        FilterReasonKind.StaticVisuals => "static visuals (no override)",
        FilterReasonKind.PtzHover => "operator hovering PTZ controls",
        FilterReasonKind.ReachScan => "reach scan / capability test in progress",
        FilterReasonKind.Muted => "muted by operator",
        FilterReasonKind.Stale => "stale — no matching live camera",
        FilterReasonKind.CameraMoving => "mounted camera moving (severity " + Severity.ToString("0.00") + ")",
        FilterReasonKind.SportsRule => "sports camera rule",
        FilterReasonKind.LateFrames => "frames arriving late",
        FilterReasonKind.RecordingRequired => "group " + Letter + " camera not recording",
        _ => "low FPS, recovering",
    };
}
