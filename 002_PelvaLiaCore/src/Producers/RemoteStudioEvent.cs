namespace PelvaLia.Core.Producers;

/// <summary>Events the bridge feeds the remote panel; the pure reducer folds
/// them into RemoteStudioPhase. A sum type is not expressible here, so each
/// kind names the payload it carries (+ spec/producer-session.md)?.</summary>
public enum RemoteStudioEventKind
{
    Opened,
    Registered,
    NumberExpired,
    StudioNumberPending,
    StudioNumberChanged,
    Seated,
    Connected,
    /// <summary>
    /// Reduce has no arm for this kind, so it never changes the phase.
    /// </summary>
    LinkLost,
    /// <summary>A retry of the lost link is scheduled; like LinkLost, Reduce has no arm for it.</summary>
    RetryScheduled,
    /// <summary>Rejoining a remembered studio after the link dropped.</summary>
    Rejoining,
    /// <summary>Opening the room connection again.</summary>
    Connecting,
    Welcome,
    /// <summary>
    /// Flag is the approval and Text is the fingerprint, which Reduce shows only when Flag is
    /// false.
    /// </summary>
    Joined,
    SentAway,
    Revoked,
    Declined,
    Disconnected,
    /// <summary>
    /// Flag marks the failure as final; Reduce passes both the text and the flag through unchanged.
    /// </summary>
    Failed,
    Left,
}

/// <summary>The event payload: Joined carries the auto-approval flag and Failed
/// the final flag (+ spec/producer-session.md)?.</summary>
public sealed record RemoteStudioEvent(RemoteStudioEventKind Kind, string Text = "", bool Flag = false)
{
    /// <summary>A kind that is neither carrying text nor the flag.</summary>
    public static RemoteStudioEvent Of(RemoteStudioEventKind kind) => new(kind);

    /// <summary>The studio reported it is being joined, approved or awaiting review.</summary>
    public static RemoteStudioEvent Joined(bool approved, string fingerprint) =>
        new(RemoteStudioEventKind.Joined, fingerprint, approved);

    /// <summary>The host said to come back shortly: terminal (+ spec/producer-session.md)?.</summary>
    public static RemoteStudioEvent SentAway(string message) => new(RemoteStudioEventKind.SentAway, message);

    /// <summary>A failure reported from the bridge's error reporter.</summary>
    public static RemoteStudioEvent Failed(string message, bool final) =>
        new(RemoteStudioEventKind.Failed, message, final);
}
