namespace PelvaLia.Core.Producers;

/// <summary>What the remote panel shows while a producer has no studio:
/// typing the number, waiting for the studio, or a failure. Once a session
/// runs, the panel shows what the studio reports instead, so the
/// session kinds carry nothing (+ spec/producer-session.md)?.</summary>
public enum RemoteStudioPhaseKind
{
    Idle,
    Registering,
    ShowNumber,
    WaitingForStudio,
    /// <summary>
    /// IsSession takes every kind from Connecting through Controlling, so these four must stay
    /// together and in this order; a kind added between them would count as a session.
    /// </summary>
    Connecting,
    AwaitingStudio,
    PendingApproval,
    Controlling,
    Declined,
    Revoked,
    SentAway,
    /// <summary>
    /// Reduce reaches this from any phase, even Revoked, because the failure event is checked
    /// first.
    /// </summary>
    Failed,
}

/// <summary>The remote panel's state. Only the pending, sent-away and failure
/// kinds carry text and only the failure kind carries the final flag
/// (+ spec/producer-session.md)?.</summary>
public sealed record RemoteStudioPhase(RemoteStudioPhaseKind Kind, string Text = "", bool Final = false)
{
    /// <summary>Not in studio mode (the placeholder state).</summary>
    public static readonly RemoteStudioPhase Idle = new(RemoteStudioPhaseKind.Idle);

    /// <summary>A kind that carries nothing.</summary>
    public static RemoteStudioPhase Of(RemoteStudioPhaseKind kind) => new(kind);

    /// <summary>Waiting for approval, with the studio's fingerprint to show.</summary>
    public static RemoteStudioPhase Pending(string fingerprint) =>
        new(RemoteStudioPhaseKind.PendingApproval, fingerprint);

    /// <summary>The host said to come back shortly: terminal, never retried.</summary>
    public static RemoteStudioPhase SentAway(string message) =>
        new(RemoteStudioPhaseKind.SentAway, message);

    /// <summary>A terminal failure with its text (+ spec/producer-session.md)?.</summary>
    public static RemoteStudioPhase Failed(string message, bool final = false) =>
        new(RemoteStudioPhaseKind.Failed, message, final);

    /// <summary>Whether the panel is showing the session rather than connecting.</summary>
    public bool IsSession => Kind is >= RemoteStudioPhaseKind.Connecting and <= RemoteStudioPhaseKind.Controlling;

    /// <summary>The reconnect affordance: offered where the banner would be alone,
    /// withdrawn the instant a weak connection comes back (+ spec/producer-session.md)?.</summary>
    public static bool OffersReconnect(RemoteStudioPhase phase, bool remembersStudio, bool linkLost) =>
        phase.Kind switch
        {
            RemoteStudioPhaseKind.Connecting => linkLost,
            RemoteStudioPhaseKind.Declined => true,
            RemoteStudioPhaseKind.SentAway => true,
            RemoteStudioPhaseKind.Failed => true,
            // Nothing says the studio is gone while the app trusts it and the link
            // is down (+ producer-session.md dogfood-2).
            RemoteStudioPhaseKind.Idle => remembersStudio && linkLost,
            _ => false,
        };

    /// <summary>The panel's state given one bridge event; a revoke is permanent,
    /// a lost session reconnects, a clean leave resets (+ spec/producer-session.md)?.
    /// Events that do not fit the current state leave it as it is.</summary>
    public static RemoteStudioPhase Reduce(RemoteStudioPhase phase, RemoteStudioEvent e)
    {
        // Only a failure and a leave are above the revoke.
        if (e.Kind == RemoteStudioEventKind.Failed) return Failed(e.Text, e.Flag);
        // A leave resets to Idle even from Revoked or Failed. These two checks must stay above the
        // revoke guard, or a revoked panel could never be cleared.
        if (e.Kind == RemoteStudioEventKind.Left) return Idle;
        // Once revoked, every other event, including Opened or Welcome, keeps the panel revoked.
        if (phase.Kind == RemoteStudioPhaseKind.Revoked) return phase;
        // Revoked, SentAway and Declined apply from any phase. Every other arm is gated on the
        // current phase, and a mismatch falls through and keeps it. Joined with Flag set skips
        // approval; without it, the panel shows Text as the fingerprint. Disconnected sends a live
        // session back to Connecting, not to Idle. LinkLost has no arm, so it never changes the
        // phase.
        return e.Kind switch
        {
            RemoteStudioEventKind.Revoked => Of(RemoteStudioPhaseKind.Revoked),
            RemoteStudioEventKind.SentAway => SentAway(e.Text),
            RemoteStudioEventKind.Declined => Of(RemoteStudioPhaseKind.Declined),
            RemoteStudioEventKind.Opened when phase.Kind is RemoteStudioPhaseKind.Idle or
                RemoteStudioPhaseKind.Declined or RemoteStudioPhaseKind.Failed => Of(RemoteStudioPhaseKind.Registering),
            RemoteStudioEventKind.Registered when phase.Kind == RemoteStudioPhaseKind.Registering =>
                Of(RemoteStudioPhaseKind.ShowNumber),
            RemoteStudioEventKind.NumberExpired when phase.Kind is RemoteStudioPhaseKind.ShowNumber or
                RemoteStudioPhaseKind.WaitingForStudio =>
                Of(RemoteStudioPhaseKind.Registering),
            RemoteStudioEventKind.StudioNumberPending when phase.Kind == RemoteStudioPhaseKind.ShowNumber =>
                Of(RemoteStudioPhaseKind.WaitingForStudio),
            RemoteStudioEventKind.StudioNumberChanged when phase.Kind == RemoteStudioPhaseKind.WaitingForStudio =>
                Of(RemoteStudioPhaseKind.ShowNumber),
            RemoteStudioEventKind.Seated when phase.Kind is RemoteStudioPhaseKind.ShowNumber or
                RemoteStudioPhaseKind.WaitingForStudio => Of(RemoteStudioPhaseKind.Connecting),
            RemoteStudioEventKind.Connected when phase.Kind == RemoteStudioPhaseKind.Connecting =>
                Of(RemoteStudioPhaseKind.AwaitingStudio),
            RemoteStudioEventKind.Joined when phase.Kind is RemoteStudioPhaseKind.Connecting or
                RemoteStudioPhaseKind.AwaitingStudio or RemoteStudioPhaseKind.PendingApproval =>
                e.Flag ? Of(RemoteStudioPhaseKind.AwaitingStudio) : Pending(e.Text),
            RemoteStudioEventKind.Welcome when phase.Kind is RemoteStudioPhaseKind.Connecting or
                RemoteStudioPhaseKind.AwaitingStudio or RemoteStudioPhaseKind.PendingApproval or
                RemoteStudioPhaseKind.Controlling => Of(RemoteStudioPhaseKind.Controlling),
            RemoteStudioEventKind.Disconnected when phase.Kind is RemoteStudioPhaseKind.Controlling or
                RemoteStudioPhaseKind.AwaitingStudio or RemoteStudioPhaseKind.PendingApproval =>
                Of(RemoteStudioPhaseKind.Connecting),
            _ => phase,
        };
    }
}
