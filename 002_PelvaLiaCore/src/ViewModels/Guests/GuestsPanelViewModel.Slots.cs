namespace PelvaLia.Core.ViewModels.Guests;

using PelvaLia.Core.Guests;
using PelvaLia.Core.Localization;

/// <summary>
/// The slot table: the guests the producer has asked for, and who, if
/// anybody, is in each slot.
/// </summary>
public sealed partial class GuestsPanelViewModel
{
    /// <summary>
    /// Every slot as a row, in the order
    /// <see cref="RemoteGuestService.Slots"/> keeps them.
    /// </summary>
    public IReadOnlyList<GuestSlotItem> Slots => new List<GuestSlotItem>(
        Service.Slots.Slots.Select(SlotItem));

    public int SlotCount => Service.Slots.Slots.Count;

    private GuestSlotItem SlotItem(GuestSlot s)
    {
        var guest = Service.GuestInSlot(s);
        // No guest and no invite time reads "Not invited yet". An invite but no guest reads as
        // waiting. Otherwise the guest's status line is used.
        var connection = guest == null
            ? s.InvitedAt == null
                ? L10n.Get("Not invited yet")
                : L10n.Get("Invited — waiting for them to join")
            : StatusLine(guest);
        return new GuestSlotItem(
            s.Id, s.Number, s.DisplayNumber, s.PlaceholderName,
            s.Invitee.Subtitle, connection,
            guest?.Id,
            IsConnected: guest?.IsConnected == true,
            HasVideo: guest?.HasVideo == true,
            IsOnAir: guest?.Stage == GuestStage.OnAir,
            IsMuted: guest?.IsMutedByHost == true,
            // With no guest in the slot, it cannot be put on screen.
            CanPromote: guest is { IsConnected: true, HasVideo: true },
            HasName: s.Invitee.Name.Length > 0,
            LowerThirdUp: IsLowerThirdUp(s.Number),
            HasConflicts: s.HasConflicts,
            IsExpected: guest == null);
    }

    public GuestSlot? SlotById(Guid id) => Service.Slots.Slot(id);

    // --- And acting on them --------------------------------------

    public GuestSlot AddSlot() => Service.AddSlot();

    public void RemoveSlot(Guid id) => Service.RemoveSlot(id);

    /// <summary>
    /// Applies an edit to a slot and hands the updated slot to the
    /// service. Does nothing for an unknown slot.
    /// </summary>
    public void EditSlot(Guid id, Action<GuestSlot> edit)
    {
        var slot = Service.Slots.Slot(id);
        // For an unknown id the edit is never run and the service is not told.
        if (slot == null) return;
        // The edit changes the slot in place before UpdateSlot sees it. If the edit throws,
        // UpdateSlot is skipped.
        edit(slot);
        Service.UpdateSlot(slot);
    }

    /// <summary>One slot's open disagreements.</summary>
    public IReadOnlyList<GuestFieldConflict> ConflictsOf(Guid slotId) =>
        Service.Slots.Slot(slotId)?.Conflicts ?? Array.Empty<GuestFieldConflict>();
}
