namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// The HTTP exchanges a brand camera makes: the raw status and body of a GET or a POST, for
/// the caller to decode. <see cref="CameraHttpClient"/> is the real one.
/// </summary>
public interface ICameraHttpClient
{
    Task<CameraHttpResponse> GetAsync(string pathAndQuery, CancellationToken ct = default);

    Task<CameraHttpResponse> PostAsync(string pathAndQuery, byte[]? body, string? contentType,
                                       CancellationToken ct = default);
}

/// <summary>One open byte stream to a camera's line-based control port.</summary>
public interface ILineConnection : IDisposable
{
    Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct);

    /// <summary>The count of bytes read; 0 when the camera closed the stream.</summary>
    Task<int> ReceiveAsync(Memory<byte> buffer, CancellationToken ct);
}

/// <summary>Dials line connections; <see cref="TcpLineConnectionFactory"/> is the real one.</summary>
public interface ILineConnectionFactory
{
    Task<ILineConnection> ConnectAsync(string host, int port, CancellationToken ct);
}

/// <summary>Why a <see cref="CameraTcpLineClient"/> call failed.</summary>
public enum CameraTcpErrorKind
{
    /// <summary>Nothing is connected.</summary>
    NotConnected,
    /// <summary>The connect or the send failed.</summary>
    Failed,
    /// <summary>The camera or the client closed the connection.</summary>
    Closed,
    /// <summary>The camera did not answer in time.</summary>
    Timeout,
}

/// <summary>Opens a connection to a Mevo; <see cref="MevoTlsTransport"/> is the real one.</summary>
public interface IMevoTransport
{
    Task<IMevoConnection> OpenAsync(MevoTarget target, CancellationToken ct);
}

/// <summary>One open Mevo connection: whole sends, and reads of whatever bytes arrived.</summary>
public interface IMevoConnection : IDisposable
{
    Task SendAsync(byte[] frame, CancellationToken ct);

    /// <summary>The next bytes received; throws <see cref="MevoException"/> Closed when the stream ends.</summary>
    Task<byte[]> ReceiveAsync(CancellationToken ct);
}

/// <summary>Finds Mevo cameras on the network; <see cref="MevoMdnsDiscovery"/> is the real one.</summary>
public interface IMevoDiscovery
{
    /// <summary>Raised whenever the list changes, on any thread.</summary>
    event Action? Changed;

    IReadOnlyList<MevoDiscoveredCamera> Cameras { get; }

    void Start();

    void Stop();
}

/// <summary>Why a Mevo exchange failed.</summary>
public enum MevoErrorKind
{
    NotConnected,
    Closed,
    Timeout,
    Busy,
    ProtocolError,
    AuthorizationRejected,
    CommandFailed,
    Unsupported,
}

/// <summary>The Mevo panel's connection state.</summary>
public enum MevoLink { Idle, Connecting, Connected, Failed }

/// <summary>Sends OSC packets to a camera and raises the ones it sends back.</summary>
public interface IOscTransport : IDisposable
{
    /// <summary>One whole datagram received from the camera.</summary>
    event Action<byte[]>? Packet;

    void Send(byte[] packet);
}

/// <summary>The field of view an OBSBOT reports, by its OSC value.</summary>
public enum ObsbotFieldOfView { Wide = 0, Medium = 1, Narrow = 2 }
