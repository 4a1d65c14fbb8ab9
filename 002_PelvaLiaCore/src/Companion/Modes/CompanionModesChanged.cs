namespace PelvaLia.Core.Companion.Modes;

/// <summary>
/// What one answer changed in a device's modes.
/// </summary>
public sealed record CompanionModesChanged(
    Guid DeviceId,
    IReadOnlySet<CompanionMode> Added,
    IReadOnlySet<CompanionMode> Removed);
