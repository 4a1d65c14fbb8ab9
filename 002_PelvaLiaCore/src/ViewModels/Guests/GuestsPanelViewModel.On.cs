namespace PelvaLia.Core.ViewModels.Guests;

using PelvaLia.Core.Guests;
using PelvaLia.Core.Localization;

/// <summary>
/// The per-guest actions: put on screen, take off, mute or unmute,
/// and remove, all through <see cref="RemoteGuestService"/>.
/// </summary>
public sealed partial class GuestsPanelViewModel
{
    /// <summary>
    /// Puts a guest on screen. Returns <c>false</c> and sets
    /// <see cref="Message"/> to the reason when the service refuses.
    /// </summary>
    public bool Promote(string guestId)
    {
        // A null refusal means the guest was put on screen.
        var refusal = Service.Promote(guestId);
        if (refusal != null)
        {
            _messageIsError = true;
            _message = refusal.Explanation;
            OnChanged();
            return false;
        }
        // Success clears any earlier message, including a previous refusal.
        _message = null;
        OnChanged();
        return true;
    }

    public void Demote(string guestId) => Service.Demote(guestId);

    /// <summary>
    /// Takes everybody off screen.
    /// </summary>
    public void ClearScreen() => Service.DemoteAll();

    /// <summary>
    /// Flips whether the host has muted this guest.
    /// </summary>
    public void ToggleMute(string guestId)
    {
        var guest = Service.Directory.Guest(guestId);
        // An unknown guest counts as unmuted, so toggling asks the service to mute it.
        Service.SetMuted(guestId, !(guest?.IsMutedByHost ?? false));
    }

    /// <summary>Removes a guest.</summary>
    public void Remove(string guestId) => Service.Remove(guestId);
}
