namespace PelvaLia.Core.Companion.Master;

/// <summary>Exposes paired devices without giving Master Mode a route to remove pairing.</summary>
public interface ICompanionDeviceDirectory
{
    IReadOnlyCollection<CompanionDeviceInfo> Devices { get; }
    /// <summary>
    /// The return is nullable, so callers must handle an id with no paired device.
    /// </summary>
    CompanionDeviceInfo? Get(Guid deviceId);
}
