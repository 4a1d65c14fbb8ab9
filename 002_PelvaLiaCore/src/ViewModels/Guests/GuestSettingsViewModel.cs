using PelvaLia.Core.Guests;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Guests;

/// <summary>Remote Guests settings for the Settings window – the guest-server URL,
/// the room name, and the Studio key.</summary>
/// <remarks>Every write goes straight to the shared <see cref="RemoteGuestService"/>.</remarks>
public sealed class GuestSettingsViewModel
{
    public GuestSettingsViewModel(Studio studio)
    {
        this.studio = studio;
    }

    /// <summary>
    /// Read through the studio on every access rather than cached, so it always reflects the
    /// service Studio currently holds.
    /// </summary>
    private RemoteGuestService Service => studio.Guests;

    public static string SectionTitle => L10n.Get("Remote Guests");
    public static string ServerLabel => L10n.Get("Guest server");
    public static string ServerCaption => L10n.Get(
        "Where PelvaLia asks for guest tokens. Change this only if the guest server moves.");
    public static string KeyLabel => L10n.Get("Studio key");
    public static string KeyPrompt => L10n.Get("Paste the key from the guest server");
    public static string KeyCaption => L10n.Get(
        "Authorizes this Mac to create invite links and join as the host. Stored in the macOS Keychain. "
        + "It is on the guest server at /etc/livekit/studio.key.");
    public static string RoomLabel => L10n.Get("Room");
    public static string NdiLabel => L10n.Get("Send each guest over NDI");
    public static string ProjectorLabel => L10n.Get("Show guests on SnapPresenter's projectors");

    /// <summary>The guest server URL.</summary>
    public string Server
    {
        get => Service.BrokerBaseUrl;
        // Stored as given, with no trimming or validation. Only the key is trimmed, in SetKey.
        set => Service.BrokerBaseUrl = value;
    }

    /// <summary>The room name.</summary>
    public string Room
    {
        get => Service.RoomName;
        // Same for the room name: the service receives the text unchanged.
        set => Service.RoomName = value;
    }

    /// <summary>Whether a Studio key is stored.</summary>
    public bool HasKey => Service.StudioKey.Length > 0;

    /// <summary>Save the key field, trimmed.</summary>
    public void SetKey(string key) => Service.StudioKey = key.Trim();

    public bool SendEachGuestOverNdi
    {
        get => Service.SendsGuestNdiFeeds;
        set => Service.SendsGuestNdiFeeds = value;
    }

    public bool ShowOnProjectors
    {
        get => Service.CuesSnapPresenterProjectors;
        set => Service.CuesSnapPresenterProjectors = value;
    }

    /// <summary>How many seconds the guest server gets to answer a request.
    /// Clamped to at least one second.</summary>
    public double RequestTimeoutSeconds
    {
        get => Service.RequestTimeoutSeconds;
        // Values below one second are raised to one, e.g. 0.25 or -5 both store 1.0. Larger values
        // pass through.
        set => Service.RequestTimeoutSeconds = System.Math.Max(1, value);
    }

    /// <summary>How long an invite link stays valid, in hours. Clamped to at
    /// least one hour.</summary>
    public int InviteHours
    {
        get => Service.InviteHours;
        // The same floor applies to invites: 0 or -2 store 1 hour, while 48 stays 48.
        set => Service.InviteHours = System.Math.Max(1, value);
    }

    private readonly Studio studio;
}
