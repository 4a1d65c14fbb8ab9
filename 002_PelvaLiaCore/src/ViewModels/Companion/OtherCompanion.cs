namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// Another companion device the palette can address, identified by its device id and shown by its name.
/// </summary>
public sealed record OtherCompanion(Guid DeviceId, string Name);
