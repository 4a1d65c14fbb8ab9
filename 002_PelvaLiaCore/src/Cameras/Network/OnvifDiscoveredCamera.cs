namespace PelvaLia.Core.Cameras.Network;

/// <summary>
/// One ONVIF camera that answered a WS-Discovery probe. <see cref="DeviceServiceUrl"/> is the
/// preferred entry of <see cref="XAddrs"/>; <see cref="Host"/> and <see cref="Port"/> come from it.
/// </summary>
public sealed record OnvifDiscoveredCamera(
    IReadOnlyList<string> XAddrs,
    IReadOnlyList<string> Scopes,
    string Name,
    string Hardware,
    string Host,
    int Port,
    string DeviceServiceUrl);
