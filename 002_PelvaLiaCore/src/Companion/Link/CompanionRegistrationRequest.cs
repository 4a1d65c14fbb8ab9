using PelvaLia.Core.Companion.Modes;


namespace PelvaLia.Core.Companion.Link;


/// <summary>A companion registration validated at the link protocol boundary.</summary>
public sealed record CompanionRegistrationRequest(Guid LinkId, Guid DeviceId, string DeviceName,
    bool IsLandscape, bool IsMonitorOnly, string DeviceModel, IReadOnlyList<CompanionMode> RequestedModes,
    bool SupportsDeviceKey, bool Verified, bool Encrypted, Guid? ParentDeviceId,
    string Lens, string BaseDeviceName);
