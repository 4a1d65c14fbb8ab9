/*
 * Sends OSC packets over UDP and turns the camera's replies into readable state. UdpOscTransport
 * opens its socket on the first Send, resolving the host and preferring IPv4. It then runs a
 * background receive loop that raises Packet only for datagrams from that address. ObsbotOscClient
 * encodes messages onto any IOscTransport, decodes incoming packets in Handle, stores known
 * replies in its readback properties and raises Changed. Replies come back asynchronously on the
 * receive loop, so readback lags behind Connect or RefreshReadback. ObsbotFieldOfViewInfo turns
 * the reported field-of-view value into degrees.
 */
namespace PelvaLia.Core.Ptz.Brands;

using System.Net;
using System.Net.Sockets;

public sealed partial class UdpOscTransport : IOscTransport
{
    /// <summary>
    /// Raised on the receive loop with a fresh copy of each datagram. The copy matters because the
    /// receive buffer is reused for the next read.
    /// </summary>
    public event Action<byte[]>? Packet;

    /// <summary>
    /// Host and port are only stored here; DNS resolution waits until the first Send.
    /// </summary>
    string _host;

    int _port;

    /// <summary>
    /// Serialises Send, and the Open inside it, with Dispose, so the socket is not replaced or
    /// disposed partway through a send.
    /// </summary>
    readonly object _gate = new();

    /// <summary>
    /// Null until the first successful Open and again after Dispose. ReceiveLoop compares its own
    /// socket against this field to tell whether it is still current.
    /// </summary>
    Socket? _socket;

    IPEndPoint? _target;

    /// <summary>
    /// Set once Open fails, after which every Send returns immediately without trying to resolve
    /// again.
    /// </summary>
    bool _failed;

    bool _disposed;

    public UdpOscTransport(string host, int port = ObsbotOsc.Port)
    {
        _host = host;
        _port = port;
    }

    /// <summary>
    /// Runs only under _gate, from Send. A DNS or socket error (SocketException or
    /// ArgumentException) returns false; other exceptions propagate to the caller of Send.
    /// </summary>
    bool Open()
    {
        try
        {
            var addresses = IPAddress.TryParse(_host, out var literal)
                ? [literal]
                : Dns.GetHostAddresses(_host);
            // If the lookup returns an IPv6 and an IPv4 address, the IPv4 one wins. An empty
            // result makes expected null, so Open fails.
            var expected = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? addresses.FirstOrDefault();
            if (expected is null)
                return false;

            var socket = new Socket(expected.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // Binding to the wildcard address with port 0 lets the OS choose a local port. Replies
            // to our sends come back to that port on this same socket.
            socket.Bind(new IPEndPoint(
                expected.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any,
                0));
            _socket = socket;
            _target = new IPEndPoint(expected, _port);

            // The receive loop is started without being awaited and ends on its own once the
            // socket closes.
            _ = ReceiveLoop(socket, expected);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return false;
        }
    }

    async Task ReceiveLoop(Socket socket, IPAddress expected)
    {
        var buffer = new byte[2048];
        // ReceiveFromAsync needs a remote-endpoint placeholder of the socket's address family.
        EndPoint any = new IPEndPoint(
            expected.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);

        // Once Dispose has set _disposed or the socket has been replaced, the inner filter stops
        // matching. The exception then reaches the outer catch and the loop ends.
        try
        {
            while (true)
            {
                try
                {
                    var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any).ConfigureAwait(false);
                    // Zero-byte reads and senders without an IP endpoint are skipped.
                    if (result.ReceivedBytes <= 0 || result.RemoteEndPoint is not IPEndPoint sender)
                        continue;
                    // Only the sender's address is checked, not its port, so replies from any port
                    // on the camera's host are passed on.
                    if (sender.Address.Equals(expected))
                        Packet?.Invoke(buffer.AsSpan(0, result.ReceivedBytes).ToArray());
                }
                catch (Exception ex) when (ex is not ObjectDisposedException && !_disposed && ReferenceEquals(socket, _socket))
                {
                    // A transient socket error or a throwing handler drops this datagram only.
                }
            }
        }
        catch
        {
            // The socket closed — nothing left to read.
        }
    }

    /// <summary>
    /// Sends one datagram. The socket opens on the first send; a host that does not resolve is
    /// not tried again, and a send error drops the packet.
    /// </summary>
    public void Send(byte[] packet)
    {
        lock (_gate)
        {
            // Once disposed or after a failed Open, packets are dropped silently.
            if (_disposed || _failed) return;
            if (_socket is null && !Open())
            {
                _failed = true;
                return;
            }
            // Open sets _socket and _target together, so both are non-null here.
            try { _socket!.SendTo(packet, _target!); }
            catch (SocketException) { }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Setting _disposed before closing the socket lets the receive loop's filter see it
            // and exit instead of swallowing the error.
            _disposed = true;
            _socket?.Dispose();
            _socket = null;
        }
    }
}

public sealed class ObsbotOscClient : IDisposable
{
    readonly IOscTransport _transport;
    /// <summary>
    /// Tells Disconnect whether anything was ever sent. Without it, Disconnect would open a socket
    /// only to say goodbye.
    /// </summary>
    bool _sent;

    public ObsbotOscClient(IOscTransport transport)
    {
        _transport = transport;
        _transport.Packet += OnPacket;
    }

    /// <summary>
    /// Uses the transport's default port, ObsbotOsc.Port.
    /// </summary>
    public ObsbotOscClient(string host) : this(new UdpOscTransport(host))
    {
    }

    /// <summary>
    /// Changes only when a ConnectedResp reply arrives (true only if its first int is 1) or when
    /// Disconnect runs.
    /// </summary>
    public bool IsConnected { get; private set; }

    public IReadOnlyList<OscArg> DeviceInfo { get; private set; } = [];

    /// <summary>Readback published on the reply port.</summary>
    public int? PanDegrees { get; private set; }

    public int? PitchDegrees { get; private set; }

    /// <summary>
    /// Null until the first ZoomInfo reply arrives.
    /// </summary>
    public int? ZoomPercent { get; private set; }

    public ObsbotFieldOfView? FieldOfView { get; private set; }

    public event Action? Changed;

    public void Send(OscMessage message)
    {
        // Set even if the transport then drops the packet.
        _sent = true;
        _transport.Send(message.Encoded());
    }

    /// <summary>Shutter needs only its denominator over OSC.</summary>
    public bool SetShutterSpeed(int denominator)
    {
        // SetShutterSpeed(60) is sent and returns true. SetShutterSpeed(70) returns false and
        // nothing is sent.
        if (!ObsbotOsc.ShutterDenominators.Contains(denominator))
            return false;
        Send(ObsbotOsc.SetShutterSpeed(denominator));
        return true;
    }

    /// <summary>
    /// GetDeviceInfo follows Connected. Only the ConnectedResp and DeviceInfo replies, handled
    /// later, update the properties.
    /// </summary>
    public void Connect()
    {
        Send(ObsbotOsc.Connected());
        Send(ObsbotOsc.GetDeviceInfo());
    }

    public void Disconnect()
    {
        if (!_sent)
            return;
        Send(ObsbotOsc.Disconnected());
        IsConnected = false;
    }

    /// <summary>
    /// The answers come back later through Handle, which updates ZoomPercent, FieldOfView and the
    /// gimbal angles.
    /// </summary>
    public void RefreshReadback()
    {
        Send(ObsbotOsc.GetZoomInfo());
        Send(ObsbotOsc.GetGimbalPosInfo());
    }

    void OnPacket(byte[] bytes)
    {
        // Packets that do not decode are ignored, with no Changed event.
        var message = OscMessage.Decode(bytes);
        if (message is not null)
            Handle(message);
    }

    /// <summary>
    /// Public so tests or other code can feed in messages directly. Changed fires only for a known
    /// address whose reply passes its length check.
    /// </summary>
    public void Handle(OscMessage message)
    {
        var ints = message.Ints.ToList();
        switch (message.Address)
        {
            case "/OBSBOT/WebCam/General/ConnectedResp":
                // A reply with no int arguments uses -1, so it counts as not connected.
                IsConnected = ints.FirstOrDefault(-1) == 1;
                break;
            case "/OBSBOT/WebCam/General/ZoomInfo":
                // A short reply leaves the previous values in place and raises no Changed.
                if (ints.Count < 2)
                    return;
                ZoomPercent = ints[0];
                // A value outside the enum clears FieldOfView but still updates ZoomPercent.
                FieldOfView = Enum.IsDefined(typeof(ObsbotFieldOfView), ints[1])
                    ? (ObsbotFieldOfView)ints[1] : null;
                break;
            case "/OBSBOT/WebCam/General/GetGimbalPosInfoResp":
                if (ints.Count < 3)
                    return;
                // The first int is not read; pitch comes from the second and pan from the third.
                PitchDegrees = ints[1];
                PanDegrees = ints[2];
                break;
            case "/OBSBOT/WebCam/General/DeviceInfo":
                // Keeps every argument as decoded, not just the integers.
                DeviceInfo = message.Args;
                break;
            default:
                return;
        }
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Unsubscribing first stops late packets from reaching a client whose transport is being
        // disposed.
        _transport.Packet -= OnPacket;
        _transport.Dispose();
    }
}

/// <summary>
/// Any value other than Wide or Medium, including an undefined cast, maps to 65.
/// </summary>
public static class ObsbotFieldOfViewInfo
{
    /// <summary>Horizontal field of view the OSC protocol reports in the ZoomInfo reply.</summary>
    public static int Degrees(this ObsbotFieldOfView f) => f switch
    {
        ObsbotFieldOfView.Wide => 86,
        ObsbotFieldOfView.Medium => 78,
        _ => 65,
    };
}
