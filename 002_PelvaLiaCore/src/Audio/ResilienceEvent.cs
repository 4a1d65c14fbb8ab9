namespace PelvaLia.Core.Audio;

/// <summary>
/// What happened with a capture device: entered bounded grace, recovered the
/// preferred input, fell back after grace expiry, was replaced by a user pick,
/// or was resumed on the same or a different device.
/// </summary>
public abstract record ResilienceEvent
{
    /// <summary>Bounded grace started for a device that went missing.</summary>
    public sealed record EnteredGrace(string DeviceName, TimeSpan ExpiresAt) : ResilienceEvent;

    /// <summary>Preferred input came back within grace — capture kept.</summary>
    public sealed record RecoveredFromGrace(string DeviceName) : ResilienceEvent;

    /// <summary>Grace expired with the device still absent — fell back to another device.</summary>
    public sealed record GraceExpiredFellBack(string DeviceName, string FellTo) : ResilienceEvent;

    /// <summary>User picked a new input manually during grace — the original
    /// device's return wait is abandoned in favour of the pick.</summary>
    public sealed record GraceCancelledByUserPick(string AbandonedName, string PickedName) : ResilienceEvent;

    /// <summary>Resume outcome — the selected endpoint differs from the original one.</summary>
    public sealed record BootResumedDifferentDevice(string OriginalName, string ActualName) : ResilienceEvent;

    /// <summary>
    /// Resume outcome where the selected endpoint is the original one. It carries a single name,
    /// whereas BootResumedDifferentDevice needs both the original and the actual name because they
    /// differ.
    /// </summary>
    public sealed record BootResumedSameDevice(string DeviceName) : ResilienceEvent;
}
