namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>
/// One member card in the side panel. <see cref="GroupBadge"/> is the group
/// letter (or empty when ungrouped); <see cref="GroupColorHex"/> paints that
/// badge.
/// </summary>
public sealed record GreenRoomItem(
    Guid Id,
    string Name,
    string GroupBadge,
    string GroupColorHex);
