namespace PelvaLia.Core.Companion.Modes;

/// <summary>
/// A device asking to become a mode, or to hand control over, waiting for the
/// presenter to say yes.
/// </summary>
public sealed class PendingModeRequest
{
    /// <summary>
    /// Each instance gets a fresh Id, so two requests from the same device stay distinct.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid DeviceId { get; init; }

    /// <summary>
    /// What the device is asking to *add* to its screen.
    /// </summary>
    public List<CompanionMode> Modes { get; set; } = new();

    /// <summary>Whether answering this must settle control as well as
    /// modes.</summary>
    public bool AsksForControl { get; set; }

    /// <summary>
    /// This is not required. When left unset, it reads as DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset RequestedAt { get; init; }
}
