using System.Net.Sockets;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// Stable identity of a VISCA-over-IP receiver: transport kind plus host and port.
///
/// A camera may expose multiple devices/channels on the same host and number them differently.
/// Channel selection must therefore travel with a command, not be stored on the shared physical
/// connection. The protocol identity intentionally excludes that routing choice.
/// </summary>
public sealed record ViscaEndpoint(string Host, int Port, bool IsUdp)
{
    /// <summary>Stable topology identity, independent of VISCA channel / CAM_ID routing.</summary>
    public string Key => $"{(IsUdp ? "udp" : "tcp")}://{Host}:{Port}";
}

/// <summary>Shared serial settings.</summary>
public static class SerialSettings
{
    /// <summary>Supported baud rates.</summary>
    public static readonly int[] Bauds = [2400, 4800, 9600, 19200, 38400, 57600, 115200];

    /// <summary>Coerces unknown persisted/network values to VISCA's factory default, 9600 baud.</summary>
    public static int NormalizeBaud(int baud) => Bauds.Contains(baud) ? baud : 9600;

    /// <summary>Accepts Windows COM names and Win32 device-namespace paths, but not arbitrary UVC IDs.</summary>
    public static bool IsUsableDevicePath(string path)
    {
        string value = path.Trim();
        if (value.StartsWith(@"\\.\", StringComparison.Ordinal)) value = value[4..];
        // Needs "COM" plus at least one ASCII digit and nothing else: "COM3" and "\\.\COM10" pass,
        // "COM" and "COMx1" fail.
        return value.Length > 3 && value.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
               value[3..].All(char.IsAsciiDigit);
    }
}

/// <summary>UDP: one stationary local port, send to host:port from that port.</summary>
public sealed partial class UdpViscaTransport : IViscaTransport
{
    private readonly string _host;
    private readonly int _port;
    private readonly bool _listen;
    private readonly object _gate = new();
    private UdpClient? _client;
    private bool _disposed;

    public UdpViscaTransport(string host, int port, bool listen)
    {
        (_host, _port, _listen) = (host, port, listen);
    }

    public event Action<byte[]>? Reply;

    /// <summary>
    /// Opens the local port on the first send and keeps it, so every datagram leaves from the
    /// same port; a listening transport starts its receive loop then. Sends after disposal, and
    /// failed sends, are dropped.
    /// </summary>
    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        UdpClient client;
        lock (_gate)
        {
            if (_disposed) return;
            if (_client is null)
            {
                _client = new UdpClient(0);
                if (_listen) _ = ReceiveLoop(_client);
            }
            client = _client;
        }
        try { await client.SendAsync(data, _host, _port, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    private async Task ReceiveLoop(UdpClient client)
    {
        try
        {
            // The loop ends only when ReceiveAsync throws, which includes disposal of the client.
            while (true)
            {
                var result = await client.ReceiveAsync().ConfigureAwait(false);
                // Empty datagrams are never raised as replies.
                if (result.Buffer.Length > 0) Reply?.Invoke(result.Buffer);
            }
        }
        catch { /* socket disposed */ }
    }

    public void Dispose()
    {
        UdpClient? client;
        lock (_gate)
        {
            // The flag is set and the client detached under the lock, then disposed outside it.
            _disposed = true;
            client = _client; _client = null;
        }
        client?.Dispose();
    }
}

/// <summary>TCP: persistent connection; sends made while connecting are queued and flushed on connect.</summary>
public sealed class TcpViscaTransport : IViscaTransport
{
    private readonly string _host;
    private readonly int _port;
    private readonly object _gate = new();
    private TcpClient? _client;
    private NetworkStream? _stream;
    private readonly List<byte[]> _pending = [];
    private bool _connecting, _disposed;

    public TcpViscaTransport(string host, int port)
    {
        (_host, _port) = (host, port);
    }

    public event Action<byte[]>? Reply { add { } remove { } } // TCP carries no reply path

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        NetworkStream? stream;
        lock (_gate)
        {
            // After disposal, sends are dropped silently.
            if (_disposed) return;
            stream = _stream;
            if (stream is null)
            {
                // While disconnected, every send is queued. Only the first one starts a connect;
                // the others return at once.
                _pending.Add(data);
                if (_connecting) return;
                _connecting = true;
            }
            else if (_connecting)
            {
                // While the queue is still being flushed, sends join it to keep their order.
                _pending.Add(data);
                return;
            }
        }
        if (stream is not null) { await WriteAsync(stream, data, ct).ConfigureAwait(false); return; }
        await ConnectAndFlush(ct).ConfigureAwait(false);
    }

    private async Task ConnectAndFlush(CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true }; // no Nagle delay
        try
        {
            await client.ConnectAsync(_host, _port, ct).ConfigureAwait(false);
            var stream = client.GetStream();
            byte[][] queued;
            lock (_gate)
            {
                // A disposal that lands during the connect discards the new client instead of
                // installing it.
                if (_disposed) { client.Dispose(); return; }
                _client = client; _stream = stream;
                // The queue is copied under the lock and written outside it, keeping send order.
                queued = [.. _pending]; _pending.Clear();
            }
            while (true)
            {
                foreach (var data in queued) await WriteAsync(stream, data, ct).ConfigureAwait(false);
                lock (_gate)
                {
                    if (_pending.Count == 0 || !ReferenceEquals(_stream, stream)) { _connecting = false; break; }
                    queued = [.. _pending]; _pending.Clear();
                }
            }
        }
        catch
        {
            // On failure the queue is kept, so the next send starts a new connect and flushes the
            // older data along with its own.
            lock (_gate) _connecting = false;
            client.Dispose();
        }
    }

    private async Task WriteAsync(NetworkStream stream, byte[] data, CancellationToken ct)
    {
        try { await stream.WriteAsync(data, ct).ConfigureAwait(false); }
        catch
        {
            // A failed write clears the stream only if it is still current, so the next send
            // reconnects. The failed bytes are not re-queued.
            lock (_gate)
                if (ReferenceEquals(_stream, stream)) { _stream = null; _client?.Dispose(); _client = null; }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true; _pending.Clear();
            _stream = null; _client?.Dispose(); _client = null;
        }
    }
}

/// <summary>
/// Serial: one link per engine, opened lazily on first send and closed on dispose.
/// </summary>
public sealed class SerialViscaTransport : IViscaTransport
{
    private readonly ISerialLinkFactory _factory;
    private readonly string _devicePath;
    private readonly int _baud;
    private ISerialLink? _link;
    private bool _opened;

    public SerialViscaTransport(ISerialLinkFactory factory, string devicePath, int baud)
    {
        (_factory, _devicePath, _baud) = (factory, devicePath, baud);
    }

    public event Action<byte[]>? Reply { add { } remove { } } // serial carries no reply path

    public Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        // The flag is set before Open, so opening is attempted at most once per transport.
        if (!_opened)
        {
            _opened = true;
            // Unsupported baud values open the port at 9600.
            _link = _factory.Open(_devicePath, SerialSettings.NormalizeBaud(_baud));
        }
        _link?.Write(data); // best-effort: an unopenable port leaves the engine inert, not faulted
        return Task.CompletedTask;
    }

    public void Dispose() { _link?.Dispose(); _link = null; }
}

/// <summary>Picks the IP transport for an endpoint: UDP or TCP.</summary>
public sealed class DefaultViscaTransportFactory : IViscaTransportFactory
{
    /// <summary>
    /// listenForReplies reaches only the UDP transport; TCP has no reply path.
    /// </summary>
    public IViscaTransport Create(ViscaEndpoint endpoint, bool listenForReplies) =>
        endpoint.IsUdp
            ? new UdpViscaTransport(endpoint.Host, endpoint.Port, listenForReplies)
            : new TcpViscaTransport(endpoint.Host, endpoint.Port);
}
