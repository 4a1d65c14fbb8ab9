namespace PelvaLia.Core.Control;

/// <summary>
/// Tuning knobs for the control server. The owner supplies a port and a grant with a duration.
/// </summary>
public sealed class ControlServerOptions
{
    /// <summary>
    /// Used unless overridden. With AllowEphemeralPort off, which is the default, a taken port gets
    /// no OS-assigned fallback.
    /// </summary>
    public ushort DefaultPort { get; init; } = 8770;

    /// <summary>
    /// Bind an OS-assigned port when the configured one is taken. Off by default.
    /// </summary>
    public bool AllowEphemeralPort { get; init; }

    /// <summary>Maximum grant duration. The UI sheet caps at 4h.</summary>
    public TimeSpan MaxSessionDuration { get; init; } = TimeSpan.FromHours(4);

    /// <summary>Minimum grant duration. The UI slider stops at 60s.</summary>
    public TimeSpan MinSessionDuration { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a request keeps waiting for the owner's click before it times out.
    /// </summary>
    public TimeSpan ApprovalTimeout { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>Auto-expiry tick.</summary>
    public TimeSpan ExpiryCheckInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Action-log retention.</summary>
    public int MaxActionLog { get; init; } = 200;

    /// <summary>How many of the most recent actions a grant's status carries.</summary>
    public int RecentActionsInSession { get; init; } = 20;

    /// <summary>Hard cap on a request, in bytes.</summary>
    public int MaxRequestBytes { get; init; } = 262144;

    /// <summary>Bytes asked for per read.</summary>
    public int ReceiveChunkBytes { get; init; } = 65536;

    /// <summary>
    /// Default camera-move travel time when `seconds` is absent — 0.4s.
    /// </summary>
    public double DefaultMoveSeconds { get; init; } = 0.4;

    /// <summary>Camera move travel-time clamp floor — 0.1s.</summary>
    public double MinMoveSeconds { get; init; } = 0.1;

    /// <summary>Camera move travel-time clamp ceiling — 3s.</summary>
    public double MaxMoveSeconds { get; init; } = 3.0;

    /// <summary>Lower crawl-speed clamp.</summary>
    public double MinCrawlSeconds { get; init; } = 1.0;

    /// <summary>Upper crawl-speed clamp.</summary>
    public double MaxCrawlSeconds { get; init; } = 60.0;

    /// <summary>Default chyron-message hold when `seconds` is absent — 2s.</summary>
    public double DefaultMessageSeconds { get; init; } = 2.0;

    /// <summary>Chyron-message hold clamp floor — 0.5s.</summary>
    public double MinMessageSeconds { get; init; } = 0.5;

    /// <summary>Chyron-message hold clamp ceiling — 10s.</summary>
    public double MaxMessageSeconds { get; init; } = 10.0;

    /// <summary>
    /// Diagnostics tail cap.
    /// </summary>
    public int DiagnosticsMaxLines { get; init; } = 400;

    /// <summary>
    /// Default diagnostics tail length: 60 of the 400 lines DiagnosticsMaxLines allows.
    /// </summary>
    public int DiagnosticsDefaultLines { get; init; } = 60;

    /// <summary>
    /// Diagnostics read cap before the newest-lines split: the last 256 KB of the file.
    /// </summary>
    public long DiagnosticsTailBytes { get; init; } = 262_144;

    /// <summary>
    /// Diagnostics log path. A test passes any temp file.
    /// Use <see cref="DiagnosticsLogPathProvider"/> to re-read at request time.
    /// </summary>
    public string? DiagnosticsLogPath { get; init; }

    /// <summary>Resolve the diagnostics log path per-request when the target may move. Overrides <see cref="DiagnosticsLogPath"/>.</summary>
    public Func<string>? DiagnosticsLogPathProvider { get; init; }

    /// <summary>Refresh cadence for the hello and session_started watches.</summary>
    public double WatchRefreshSeconds { get; init; } = 1.0;

    /// <summary>Sink for the per-request audit lines. Null leaves them in the in-memory ring only.</summary>
    public Action<string>? AuditSink { get; init; }

    /// <summary>
    /// The app's name and version values. A test host takes the defaults below.
    /// </summary>
    public string AppName { get; init; } = "PelvaLia";
    /// <summary>
    /// "?" stands for an unknown version or build. A host that knows its own values sets these.
    /// </summary>
    public string Version { get; init; } = "?";
    public string Build { get; init; } = "?";
}
