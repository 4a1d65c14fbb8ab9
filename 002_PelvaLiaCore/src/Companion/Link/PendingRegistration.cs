using PelvaLia.Core.Companion.Modes;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// One device registration still waiting for Accept or Reject. Names are user-controlled bytes
/// from the device, not trustworthy identifiers.
/// </summary>
public sealed class PendingRegistration
{
    /// <summary>
    /// A fresh Id per request, separate from DeviceId, so repeated requests from one device stay
    /// distinct.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public DateTimeOffset RequestTime { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// LinkId, SupportsDeviceKey, Verified and IsEncrypted stay settable after creation; the other
    /// fields are fixed at init.
    /// </summary>
    public Guid LinkId { get; set; }
    public bool IsLandscape { get; init; } = true;
    public string DeviceModel { get; init; } = "";
    public bool IsMonitorOnly { get; init; }
    public bool SupportsDeviceKey { get; set; }
    public bool Verified { get; set; }
    public IReadOnlyList<CompanionMode> RequestedModes { get; init; } = Array.Empty<CompanionMode>();
    public bool IsEncrypted { get; set; }
}

/// <summary>A blocked registration request, with why and when it was blocked.</summary>
public sealed record BlockedRequest(Guid DeviceId, string DeviceName, BlockReason Reason, double BlockedAt);
