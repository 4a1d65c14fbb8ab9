namespace PelvaLia.Core.ViewModels.Guests;

using System;

/// <summary>One row of the Guests panel.</summary>
public sealed record GuestRowItem(
    string Id,
    Guid SourceId,
    string Name,
    string Status,
    bool IsConnected,
    bool HasVideo,
    bool IsOnAir,
    bool IsMuted,
    bool CanPromote,
    string PromoteHelp,
    string SlotLabel);
