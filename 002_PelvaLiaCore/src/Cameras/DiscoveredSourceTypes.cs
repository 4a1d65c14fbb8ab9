/*
 * Immutable records for discovered devices: local cameras with a type and availability flag, and
 * displays with a device key.
 */
namespace PelvaLia.Core.Cameras;

/// <summary>Platform-neutral discovered device.</summary>
public sealed record DiscoveredLocalCamera(
    System.Guid Id,
    string Name,
    string DeviceId,
    LocalCameraType Type,
    bool IsAvailable);

public sealed record DiscoveredDisplay(
    System.Guid Id,
    string Name,
    string DeviceKey);
