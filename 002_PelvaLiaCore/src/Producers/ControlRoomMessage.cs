namespace PelvaLia.Core.Producers;

// A message received over the control room channel: text chat with an optional image,
// a studio announcement, or a private voice note. PeerId and PeerName identify the
// sending peer; IsPrivate marks a message that was not broadcast.
public sealed record ControlRoomMessage(string Id, string From, string FromRole, DateTime Date, string Text)
{
    // Image attached by the sender.
    public byte[]? ImageData { get; init; }
    public bool IsPrivate { get; init; }
    public string PeerId { get; init; }
    public string PeerName { get; init; }
    // Voice-note audio attached by the sender.
    public byte[]? Audio { get; init; }
    public double? Duration { get; init; }

    /// <summary>
    /// The check is an exact, case-sensitive match, so any other spelling or casing of FromRole
    /// counts as not from the studio.
    /// </summary>
    public bool IsFromStudio => FromRole == "studio";
}
