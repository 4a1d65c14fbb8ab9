namespace PelvaLia.Core.Sports;

/// <summary>A reviewer device and the connection it is reached on.</summary>
public sealed record ReviewDevice(Guid DeviceId, string Name, Guid ConnectionId);
