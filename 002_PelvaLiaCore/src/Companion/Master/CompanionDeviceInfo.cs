namespace PelvaLia.Core.Companion.Master;

/// <summary>How a paired companion phone is shown on a Master Operator card: its assigned name,
/// move group + camera number, and whether it is connected and active.
/// 
/// <para><paramref name="DeviceId"/> identifies the phone; <paramref name="StableSourceId"/> is its
/// stable source id. <paramref name="DeviceName"/> and <paramref name="DeviceModel"/> are optional
/// display details.</para></summary>
public sealed record CompanionDeviceInfo(
    Guid DeviceId,
    string AssignedName,
    Guid StableSourceId,
    string GroupLetter,
    int CameraNumber,
    bool IsConnected,
    bool IsActive,
    string DeviceName = "",
    string DeviceModel = "");
