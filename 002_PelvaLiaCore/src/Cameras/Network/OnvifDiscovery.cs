/*
 * Finds ONVIF cameras on the local network by multicasting a WS-Discovery Probe and parsing the
 * ProbeMatch replies that arrive within a time window. DiscoverAsync builds one probe with a fresh
 * message id and sends it on a single UDP socket through each IPv4 address of every up,
 * non-loopback, multicast-capable interface. It then reads replies on that same socket until the
 * listen time elapses or the caller cancels. Each datagram goes through ParseProbeMatches, which
 * turns each ProbeMatch element into a camera record, using ScopeValue for the name and hardware
 * scopes.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PelvaLia.Core.Cameras.Network;

/// <summary>
/// WS-Discovery access helpers for ONVIF cameras on the local LAN.
/// </summary>
public static class OnvifDiscovery
{
    /// <summary>Standard WS-Discovery multicast IPv4 group.</summary>
    public const string MulticastAddress = "239.255.255.250";

    /// <summary>Standard WS-Discovery UDP port.</summary>
    public const int Port = 3702;

    /// <summary>
    /// Separators for the XAddrs and Scopes lists, whose entries are whitespace-separated and may
    /// be split across lines.
    /// </summary>
    private static readonly char[] Space = [' ', '\n', '\t', '\r'];

    /// <summary>
    /// Builds a WS-Discovery Probe envelope targeting NetworkVideoTransmitter
    /// nodes. SOAP namespaces are matched by local name when parsed.
    /// </summary>
    public static byte[] Probe(string messageId) => Encoding.UTF8.GetBytes(
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
        "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" " +
        "xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
        "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" " +
        "xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
        $"<e:Header><w:MessageID>uuid:{messageId}</w:MessageID>" +
        "<w:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>" +
        "<w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action></e:Header>" +
        "<e:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></e:Body></e:Envelope>");

    /// <summary>
    /// Parses a Probe Match reply. Returns an empty list for unrelated or
    /// malformed XML. Device-service URL order is preserved from match.
    /// The preferred device service URL favours non-IPv6 transports first.
    /// </summary>
    public static IReadOnlyList<OnvifDiscoveredCamera> ParseProbeMatches(string xml)
    {
        XElement? root;
        try
        {
            // Malformed XML throws XmlException, caught below so a stray datagram yields no
            // cameras instead of an exception.
            root = XDocument.Parse(xml).Root;
        }
        catch (XmlException)
        {
            return [];
        }
        if (root is null) return [];

        var found = new List<OnvifDiscoveredCamera>();
        // Matching on local name finds ProbeMatch elements at any depth, whatever namespace prefix
        // the sender used.
        foreach (var match in root
            .DescendantsAndSelf()
            .Where(e => e.Name.LocalName == "ProbeMatch"))
        {
            // Gives the trimmed text of the first direct child with that local name, or an empty
            // string when it is absent, so a missing XAddrs yields zero addresses.
            string Text(string name) =>
                match.Elements().FirstOrDefault(o => o.Name.LocalName == name)?.Value.Trim() ?? "";

            var xAddrs = Text("XAddrs").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            var scopes = Text("Scopes").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            var primary = xAddrs.FirstOrDefault(x => TryParseUri(x) is { } u && u.HostNameType != UriHostNameType.IPv6)
                ?? xAddrs.FirstOrDefault();
            // A match with no XAddrs at all is skipped.
            if (primary is null) continue;
            var parsed = TryParseUri(primary);
            // A fallback entry that is not an absolute URI, or that has no host, is skipped.
            if (parsed is null || string.IsNullOrEmpty(parsed.Host)) continue;
            // Uri.Host keeps the brackets around an IPv6 literal, so they are stripped here.
            var hostValue = parsed.Host.Trim('[', ']');
            found.Add(new OnvifDiscoveredCamera(
                xAddrs, scopes,
                ScopeValue("name", scopes) ?? hostValue,
                ScopeValue("hardware", scopes) ?? "",
                hostValue,
                parsed.IsDefaultPort ? 80 : parsed.Port,
                primary));
        }
        return found;
    }

    /// <summary>
    /// Decodes one scope value (e.g. <c>name</c>, <c>hardware</c>,
    /// <c>Profile</c>) from the ONVIF scopes list, if present.
    /// </summary>
    public static string? ScopeValue(string key, IReadOnlyList<string> scopes)
    {
        var prefix = $"onvif://www.onvif.org/{key}/";
        var value = scopes.FirstOrDefault(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        if (value is null) return null;
        // Everything after the prefix, including any further slashes, becomes the value.
        var raw = value.Substring(prefix.Length);
        // Percent-decoding turns "Front%20Door" into "Front Door"; if it throws
        // UriFormatException, the undecoded text is returned.
        try { return Uri.UnescapeDataString(raw); }
        catch (UriFormatException) { return raw; }
    }

    /// <summary>
    /// Only absolute URIs count; relative or malformed strings give null.
    /// </summary>
    internal static Uri? TryParseUri(string s) => Uri.TryCreate(s, UriKind.Absolute, out var u) ? u : null;

    /// <summary>
    /// Collects ONVIF camera replies by multicasting a Probe on every
    /// IPv4 LAN interface and listening for the requested number of
    /// seconds. All sockets are cleaned up.
    /// </summary>
    public static async Task<IReadOnlyList<OnvifDiscoveredCamera>> DiscoverAsync(
        double listenSeconds, CancellationToken ct = default)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Binding to an ephemeral port gives replies a unicast return port, and the same socket
        // receives them below.
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        // A TTL of 4 lets the probe pass a few routers instead of stopping at the first hop.
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
        var destination = new IPEndPoint(IPAddress.Parse(MulticastAddress), Port);
        var probe = Probe(Guid.NewGuid().ToString().ToLowerInvariant());

        foreach (var address in InterfaceAddresses())
        {
            try
            {
                // Switching the outgoing multicast interface before each send makes the same probe
                // leave once through each local IPv4 address.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                // Only SocketException is swallowed; cancelling ct during a send throws out of
                // DiscoverAsync.
                await socket.SendToAsync(probe, SocketFlags.None, destination, ct).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                // One unusable interface must not stop discovery on others.
            }
        }

        var found = new List<OnvifDiscoveredCamera>();
        var seen = new HashSet<string>();
        // Large enough for any UDP datagram, so replies are not truncated.
        var buffer = new byte[65535];
        using var listen = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A negative listen time is clamped to zero, which cancels at once and returns an empty
        // list.
        listen.CancelAfter(TimeSpan.FromSeconds(Math.Max(0, listenSeconds)));
        while (!listen.IsCancellationRequested)
        {
            int received;
            try
            {
                // Expiry of the listen time and caller cancellation both end the loop normally
                // with what was found; a socket error only skips to the next read.
                received = await socket.ReceiveAsync(buffer, SocketFlags.None, listen.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            if (received <= 0) continue;
            // Results are keyed by host, so the first record per host is kept and later replies
            // from that host are dropped.
            foreach (var camera in ParseProbeMatches(Encoding.UTF8.GetString(buffer, 0, received)))
                if (seen.Add(camera.Host))
                    found.Add(camera);
        }
        return found;
    }

    private static IEnumerable<IPAddress> InterfaceAddresses()
    {
        NetworkInterface[] interfaces;
        // If interfaces cannot be listed, no probes are sent, but the listen window still runs.
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { yield break; }
        foreach (var nic in interfaces)
        {
            // Down interfaces, loopback and interfaces without multicast support cannot carry the
            // probe to the LAN.
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (!nic.SupportsMulticast) continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    yield return unicast.Address;
        }
    }
}
