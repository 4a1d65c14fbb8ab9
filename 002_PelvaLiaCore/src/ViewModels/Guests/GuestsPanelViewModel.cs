namespace PelvaLia.Core.ViewModels.Guests;

using PelvaLia.Core.Cameras;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;

/// <summary>
/// The host side of the remote guests panel, read off
/// <see cref="RemoteGuestService"/>: connecting to the guest server,
/// making invites, who is in the green room, who is on screen, what
/// the producer can do with each of them, and the words the panel
/// shows.
/// </summary>
public sealed partial class GuestsPanelViewModel : IDisposable
{
    private readonly Studio _studio;
    private string? _message;
    private bool _messageIsError;
    private bool _isInviting;

    /// <summary>
    /// Listens to the studio's guest service for changes.
    /// </summary>
    public GuestsPanelViewModel(Studio studio)
    {
        _studio = studio;
        // The service keeps this view model reachable through this handler until Dispose removes
        // it.
        Service.Changed += OnChanged;
    }

    public RemoteGuestService Service => _studio.Guests;

    /// <summary>Fires whenever <see cref="Service"/> does.</summary>
    public event Action? Changed;
    private void OnChanged() => Changed?.Invoke();
    public void Dispose() => Service.Changed -= OnChanged;

    // --- The service, as this page reads it ----------------------

    public bool IsConnected => Service.IsConnected;
    public bool IsConnecting => Service.IsConnecting;
    /// <summary>
    /// Whether an invite is being registered.
    /// </summary>
    public bool IsInviting => _isInviting;

    /// <summary>
    /// The service's last error, read straight off the service.
    /// </summary>
    public string? Error => Service.LastError;

    /// <summary>
    /// The panel's own message line, such as an invite that could not
    /// be made. Kept apart from <see cref="Error"/>.
    /// </summary>
    public string? Message => _message;
    public bool MessageIsError => _messageIsError;
    public string? LastInviteUrl => Service.LastInviteUrl;

    /// <summary>
    /// Whether anybody is on screen to be cleared.
    /// </summary>
    public bool CanClearScreen => Service.Directory.OnAir.Any();

    // --- Words ---------------------------------------------------

    public static string Title => L10n.Get("Remote Guests");
    public static string NotConnectedText => L10n.Get("Not connected to the guest server.");
    public static string InviteTooltip => L10n.Get(
        "Creates a link to send a guest. It expires, so make a fresh one for each service.");
    public static string NobodyYetText => L10n.Get("Nobody has joined yet. Send someone the invite link.");
    public static string OnScreenTitle => L10n.Get("On screen");
    public static string GreenRoomTitle => L10n.Get("Green room");
    public static string NobodyOnScreenText => L10n.Get("Nobody is on screen.");
    public static string GreenRoomEmptyText => L10n.Get("The green room is empty.");

    // --- Actions -------------------------------------------------

    public async Task ConnectAsync()
    {
        // Only the panel's own message is cleared here. Connection failures are read through
        // Error, which the service owns.
        _message = null;
        await Service.ConnectAsync();
        // Raised after the await so the panel rereads the connection state once the attempt has
        // finished, whatever the service itself raised.
        OnChanged();
    }

    public async Task DisconnectAsync()
    {
        await Service.DisconnectAsync();
        OnChanged();
    }

    /// <summary>
    /// Registers an invite for the given slot, or for a newly added
    /// slot when none is given.
    ///
    /// Returns the invite URL, or <c>null</c> if it could not be made.
    /// </summary>
    public async Task<string?> InviteAsync(int? slotNumber = null)
    {
        // The flag is set and announced before any await, so the panel shows the inviting state
        // while the invite is being made.
        _isInviting = true;
        _message = null;
        OnChanged();
        try
        {
            // With no slot given, a slot is added before the invite is requested. If the invite
            // then fails, that slot stays.
            var number = slotNumber ?? Service.AddSlot().Number;
            var url = await Service.CreateInviteAsync(number);
            _messageIsError = false;
            _message = L10n.Get("Invite link copied. Send it to your guest.");
            return url;
        }
        catch (GuestBrokerException e)
        {
            _messageIsError = true;
            _message = e.Text;
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _messageIsError = true;
            _message = e.Message;
            return null;
        }
        finally
        {
            // This runs on every path, including cancellation, so the inviting state never
            // outlives the call.
            _isInviting = false;
            OnChanged();
        }
    }

    // --- The lists -----------------------------------------------

    public IReadOnlyList<GuestRowItem> OnAir => new List<GuestRowItem>(
        Service.Directory.OnAir.Select(Row));
    public IReadOnlyList<GuestRowItem> Greenroom => new List<GuestRowItem>(
        Service.Directory.Greenroom.Select(Row));
    public bool HasGuests => Service.Directory.Guests.Count > 0;

    private GuestRowItem Row(RemoteGuest g) => new(
        g.Id, g.SourceId, g.DisplayName,
        StatusLine(g), g.IsConnected, g.HasVideo,
        IsOnAir: g.Stage == GuestStage.OnAir, IsMuted: g.IsMutedByHost,
        CanPromote: g.IsConnected && g.HasVideo,
        PromoteHelp(g),
        Service.Slots.SlotBoundTo(g.Id)?.DisplayNumber);

    /// <summary>
    /// The status line shown for a guest.
    /// </summary>
    public static string StatusLine(RemoteGuest g)
    {
        // The checks run in order and the first match wins. A dropped guest reads "Dropped off"
        // even when muted or without a camera.
        if (!g.IsConnected) return L10n.Get("Dropped off");
        if (!g.HasVideo) return L10n.Get("No camera yet");
        if (g.IsMutedByHost) return L10n.Get("Muted by you");
        if (!g.HasAudio) return L10n.Get("No microphone");
        return L10n.Get("Ready");
    }

    /// <summary>
    /// Why a guest can or cannot be put on screen.
    /// </summary>
    public static string PromoteHelp(RemoteGuest g)
    {
        // Checked in the same order as CanPromote, so the help text names the first condition that
        // blocks promotion.
        if (!g.IsConnected) return L10n.Get("This guest has dropped off the call.");
        if (!g.HasVideo) return L10n.Get("This guest has not started their camera yet.");
        return L10n.Get("Put this guest on screen");
    }

    /// <summary>
    /// The latest preview frame for a guest.
    /// </summary>
    public IVideoFrame? PreviewFrame(string guestId) => Service.PreviewFrame(guestId);

    // --- Asking for a Display/Hide Lower Third per guest ---------

    public static string DisplayLowerThirdTitle => L10n.Get("Display Lower Third");
    public static string HideLowerThirdTitle => L10n.Get("Hide Lower Third");
    public static string LowerThirdUpText => L10n.Get("Lower third up");

    /// <summary>
    /// Every schedule with its label, using the studio's guest
    /// timings, for the lower-third menu.
    /// </summary>
    public IReadOnlyList<(GuestLowerThird.Schedule Schedule, string Label)> ScheduleChoices =>
        new List<(GuestLowerThird.Schedule, string)>(
            GuestLowerThirdSchedules.All.Select(s =>
                (s, GuestLowerThirdSchedules.Label(s, _studio.GuestTimings))));

    /// <summary>
    /// Whether this slot's lower third is visible right now.
    /// </summary>
    public bool IsLowerThirdUp(int slotNumber)
    {
        // The overlay is found by the name derived from the slot number. A slot with no such
        // overlay counts as not up.
        var overlay = _studio.Overlays.FirstOrDefault(o =>
            o.Name == GuestLowerThird.NameFor(slotNumber));
        return overlay != null && _studio.IsOverlayVisible(overlay);
    }

    /// <summary>
    /// Shows a slot's lower third with the chosen schedule.
    /// </summary>
    public void ShowLowerThird(Guid slotId, GuestLowerThird.Schedule schedule)
    {
        // The change goes through the studio rather than Service, so the panel is told directly.
        _studio.ShowGuestSlotLowerThird(slotId, schedule);
        OnChanged();
    }

    /// <summary>Hides a slot's lower third.</summary>
    public void HideLowerThird(Guid slotId)
    {
        _studio.HideGuestSlotLowerThird(slotId);
        OnChanged();
    }
}
