using System;

namespace PelvaLia.Core.ViewModels.Guests;

/// <summary>One guest slot row of the Guests panel.</summary>
public sealed record GuestSlotItem(
    Guid Id,
    int Number,
    string Label,
    string Name,
    string Subtitle,
    string Status,
    string GuestId,
    bool IsConnected,
    bool HasVideo,
    bool IsOnAir,
    bool IsMuted,
    bool CanPromote,
    bool HasName,
    bool LowerThirdUp,
    bool HasConflicts,
    bool IsExpected);
