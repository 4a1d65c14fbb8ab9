using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PelvaLia.Core.Control;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// The control API's port and network reach, with the running server's live
/// status — kept separate from the UI so the validation and the address it
/// reports can be tested without a window.
/// </summary>
public sealed class ControlApiSettingsViewModel
{
    private readonly Studio _studio;
    private readonly ControlServer? _server;
    private readonly ControlSessions? _sessions;

    /// <summary>
    /// Whether a panel may take the studio on air. Saved as a preference
    /// (not a profile setting), so switching profiles cannot switch it off.
    /// </summary>
    public const string PanelOnAirKey = "control.panel.onAir";

    /// <summary>
    /// Server and sessions may be null. IsAvailable is then false, rebinds are skipped, the panel
    /// reads as off and its key as null.
    /// </summary>
    public ControlApiSettingsViewModel(Studio studio, ControlServer? server, ControlSessions? sessions)
    { _studio = studio; _server = server; _sessions = sessions; }

    private AppSettings S => _studio.Settings;

    /// <summary>False when no server was given.</summary>
    public bool IsAvailable => _server is not null;

    public string PortText => S.ControlServerPort.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether a port is acceptable, without saving it: nothing else yet happens,
    /// so a half-typed three-digit number cannot take the server offline. A port
    /// below 1024 is refused because PelvaLia would then need administrator
    /// rights for no reason a volunteer could ever want.
    /// </summary>
    public static string? ValidatePort(string text, out int port)
    {
        // Trim accepts a pasted " 8080 ". 80 and 70000 are both refused; 1024 and 65535 are
        // accepted.
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out port)
            && port is >= 1024 and <= 65_535)
            return null;
        return L10n.Get("Pick a port between 1024 and 65535.");
    }

    /// <summary>
    /// Saves the port and rebinds, so a change landing stops an agent that was
    /// using the old one — which is the point of showing the port at all.
    /// Returns the reason nothing happened, or null on success.
    /// </summary>
    public string? ApplyPort(string text)
    {
        var reason = ValidatePort(text, out var port);
        // Invalid text changes nothing: no setting is written and no rebind is requested.
        if (reason is not null) return reason;

        S.ControlServerPort = port;
        _studio.SettingsChanged();
        _server?.RebindAsync();
        return null;
    }

    public bool AllowsLan
    {
        get => S.ControlServerAllowsLAN;
        set
        {
            S.ControlServerAllowsLAN = value;
            _studio.SettingsChanged();
            _server?.RebindAsync();
        }
    }

    /// <summary>What the server is actually doing, for the sentence under the toggles.</summary>
    public string StatusLine
    {
        get
        {
            var host = _studio.ControlMonitor?.BoundHost is { Length: > 0 } h
                ? h
                : S.ControlServerAllowsLAN ? "0.0.0.0" : "127.0.0.1";

            // The live socket's port while listening; otherwise the monitor's
            // port when it has one, and the saved setting failing that.
            int port = _server?.IsListening == true
                ? _server.BoundPort
                : _studio.ControlMonitor?.Port is > 0 and var p ? p : S.ControlServerPort;
            var portText = port.ToString(CultureInfo.InvariantCulture);

            // "Not listening" covers both a failed bind and having no server at all.
            return _server?.IsListening == true
                ? L10n.Get("Listening on %@:%@.", host, portText)
                : L10n.Get("Not listening on %@:%@ — another program may already have that port.", host, portText);
        }
    }

    public static string PortHelp => L10n.Get(
        "Where the MCP server, the AI Director and any other client reach this app. "
        + "Changing it ends any control session running at the time. Point a client at it with PELVALIA_CONTROL_URL.");

    public static string LanHelp => L10n.Get(
        "Off, the control API answers only this computer. On, any computer on the network can reach "
        + "it — which is what an MCP client on another machine needs. Every command that changes "
        + "anything still needs a session you approve here, and that session expires within four "
        + "hours and can be revoked at any time. Windows may ask to allow PelvaLia through the "
        + "firewall the first time.");

    /// <summary>Whether the Stream Deck bridge key authorises control right now.</summary>
    public bool PanelEnabled => _sessions?.IsPanelControlEnabled ?? false;

    /// <summary>The current key, or null while it is off.</summary>
    public string? PanelKey => _sessions?.PanelKey;

    /// <summary>
    /// Turning it on generates a fresh key, replacing anything already pasted
    /// into Stream Deck, so it has to be revealed and copied again.
    /// </summary>
    public void SetPanelEnabled(bool on)
    {
        // With no sessions, turning it on or off does nothing, and PanelEnabled stays false.
        if (_sessions is null) return;
        // Regenerates even when the bridge is already on, so any earlier key stops working.
        if (on) _sessions.RegeneratePanelKey();
        else _sessions.DisablePanelControl();
    }

    /// <summary>
    /// Replaces the key now, so one that ended up somewhere it should not
    /// works for nothing. Returns the new key, null while the bridge is off.
    /// </summary>
    public string? RegeneratePanelKey() => PanelEnabled ? _sessions?.RegeneratePanelKey() : null;

    /// <summary>A field's display for a key, however much of it there is.</summary>
    public static string Masked(string key) => new('•', 24);

    public static string PanelHelp => L10n.Get(
        "For a Stream Deck or similar. A panel works the instant a key is pressed — no approval "
        + "banner, no four-hour limit — because the person pressing it is the operator. It "
        + "authenticates with the key below instead of a session, so nothing else on this computer "
        + "can drive the studio without it. Every button press still lands in the same audit trail.");

    /// <summary>
    /// Going live from a panel — on by default, because taking a scene to air is
    /// the reason anyone puts a key on one, and leaving it off reads as the
    /// panel doing nothing. Switching it off keeps cuts, scenes and overlays on
    /// the panel and leaves going live to the app itself.
    /// </summary>
    public bool PanelAllowsOnAir
    {
        // True when nothing has been saved yet.
        get => _studio.Preferences.GetBool(PanelOnAirKey, true);
        set => _studio.Preferences.SetBool(PanelOnAirKey, value);
    }

    public static string PanelOnAirHelp => L10n.Get(
        "On by default — going live is usually the reason a panel exists. "
        + "Turn it off to leave the panel with camera cuts, scenes and overlays only.");

    /// <summary>
    /// The URL another machine should use, for the window to show so a volunteer
    /// need not work out this machine's address themselves. Null when the server
    /// is local-only — there is nothing for anything off this machine to reach.
    /// </summary>
    public string? LanUrl(string? address = null)
    {
        // Local-only always yields null, even when an address is passed in.
        if (!S.ControlServerAllowsLAN) return null;
        // An address passed in is used as given, and the interfaces are not looked at.
        address ??= LanAddress();
        if (address is null) return null;

        // The live port while listening, otherwise the saved one. Unlike StatusLine, the monitor's
        // port is not consulted.
        var port = _server?.IsListening == true ? _server.BoundPort : S.ControlServerPort;
        return L10n.Get("Other machines: PELVALIA_CONTROL_URL=http://%@:%@/rpc",
            address, port.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The computer's own address on the network, for the line above. Picks the
    /// first IPv4 address on a working interface that is not loopback — there is
    /// no better single answer, and the operating system already learnt it.
    /// </summary>
    public static string? LanAddress()
    {
        try
        {
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
            {
                // An interface that is not up is skipped, since its address would not answer.
                if (network.OperationalStatus != OperationalStatus.Up) continue;
                if (network.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                foreach (var address in network.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(address.Address)) continue;
                    return address.Address.ToString();
                }
            }
        }
        catch (NetworkInformationException) { }
        return null;
    }
}
