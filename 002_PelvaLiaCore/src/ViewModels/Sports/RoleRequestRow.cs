namespace PelvaLia.Core.ViewModels.Sports;

/// One asking device, as the panel draws it.
public sealed record RoleRequestRow(Guid DeviceId, string Text);
